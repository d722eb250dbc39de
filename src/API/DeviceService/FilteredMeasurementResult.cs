/*
 * Read-only value holding a unit measurement together with its accumulation time, command status
 * and convergence coefficient. The constructor stores all four values unchanged, and no property
 * can be set afterwards.
 */
using API.CommandProtocol;
using Libraries.TelmeZaAlgorithms;

namespace API.DeviceService
{
    public readonly struct FilteredMeasurementResult
    {
        public UnitMeasurement Measurement { get; }
        public uint AccumulationTime { get; }
        public CommandStatus Status { get; }
        public double ConvergenceCoefficient { get; }

        public FilteredMeasurementResult(UnitMeasurement measurement, uint accumulationTime,
            CommandStatus status, double convergenceCoefficient)
        {
            Measurement = measurement;
            AccumulationTime = accumulationTime;
            Status = status;
            ConvergenceCoefficient = convergenceCoefficient;
        }
    }
}
