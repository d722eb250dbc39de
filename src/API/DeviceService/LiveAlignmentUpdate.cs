/*
 * Immutable value that pairs a MeasurementResult with a flag saying whether the accumulation time
 * changed for this update.
 */
using Libraries.TelmeZaAlgorithms;

namespace API.DeviceService
{

    public readonly struct LiveAlignmentUpdate
    {
        public MeasurementResult Result { get; }
        public bool AccumulationTimeChanged { get; }

        public LiveAlignmentUpdate(
            MeasurementResult result,
            bool accumulationTimeChanged)
        {
            Result = result;
            AccumulationTimeChanged = accumulationTimeChanged;
        }
    }
}
