/*
 * Value types passed into and out of SmartSpinMeasurementSession.Run: the settings it reads, the
 * progress snapshots it reports, and the final measurements with the accumulation time used. All
 * three are read-only structs whose properties are set once in the constructor.
 */
using API.CommandProtocol;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;

namespace API.DeviceService
{
    /// <summary>
    /// Validate rejects a negative polling interval and a supplied accumulation time that is 0 for
    /// either unit.
    /// </summary>
    public readonly struct SmartSpinMeasurementSettings
    {
        public SmartSpinMeasurementSettings(
            (uint Mm, uint Rr)? initialAccumulationTime,
            bool useLdm,
            byte filterLevel,
            int pollingIntervalMilliseconds)
        {
            InitialAccumulationTime = initialAccumulationTime;
            UseLdm = useLdm;
            FilterLevel = filterLevel;
            PollingIntervalMilliseconds = pollingIntervalMilliseconds;
        }

        /// <summary>
        /// When null, Run searches for the time on each unit and reports it through its callback.
        /// The first element is the VLM time and the second the VLS time.
        /// </summary>
        public (uint Mm, uint Rr)? InitialAccumulationTime { get; }

        public bool UseLdm { get; }

        /// <summary>
        /// Sent unchanged to both units in the filter command that follows the measurement.
        /// </summary>
        public byte FilterLevel { get; }

        /// <summary>
        /// Setting it to 0 means state is never polled, so the measurement ends only through a stop
        /// request or cancellation.
        /// </summary>
        public int PollingIntervalMilliseconds { get; }
    }

    /// <summary>
    /// Raw counts and arc never decrease between reports. Filtered counts can drop after quality
    /// filtering, and DownloadProgress stays within 0 to 1.
    /// </summary>
    public readonly struct SmartSpinMeasurementState
    {
        public SmartSpinMeasurementState(
            short vlmPointsCount,
            short vlsPointsCount,
            ushort vlmFilteredPointsCount,
            ushort vlsFilteredPointsCount,
            double arcAngle,
            double downloadProgress)
        {
            VlmPointsCount = vlmPointsCount;
            VlsPointsCount = vlsPointsCount;
            VlmFilteredPointsCount = vlmFilteredPointsCount;
            VlsFilteredPointsCount = vlsFilteredPointsCount;
            ArcAngle = arcAngle;
            DownloadProgress = downloadProgress;
        }

        public short VlmPointsCount { get; }

        public short VlsPointsCount { get; }

        public ushort VlmFilteredPointsCount { get; }

        public ushort VlsFilteredPointsCount { get; }

        public double ArcAngle { get; }

        public double DownloadProgress { get; }
    }

    public readonly struct SmartSpinMeasurementResult
    {
        public SmartSpinMeasurementResult(
            BothUnitsMeasurementsSoA measurements,
            (uint Mm, uint Rr) accumulationTime)
        {
            Measurements = measurements;
            AccumulationTime = accumulationTime;
        }

        public BothUnitsMeasurementsSoA Measurements { get; }

        /// <summary>
        /// Either the supplied time or the searched one, with the VLM value first.
        /// </summary>
        public (uint Mm, uint Rr) AccumulationTime { get; }
    }
}
