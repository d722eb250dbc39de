/*
 * Runs repeated live-alignment readings on a VLM/VLS pair and turns each pair of readings into a
 * live alignment result. The constructor fixes the measurement vectors and a starting accumulation
 * time per unit. Each MeasureNext call measures both units at once with the current accumulation
 * time, adopts the time the units report back, and passes both readings to the shared
 * LiveAlignment algorithm. A latched flag carries any accumulation-time change forward until a
 * call succeeds, so the caller is told about every change even when it happened during a call that
 * failed.
 */
using System;
using System.Threading;
using API.CommandProtocol;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms.LiveAlignment;
using static API.DeviceService.DeviceOperations;

namespace API.DeviceService
{
    public sealed class LiveAlignmentSession
    {
        /// <summary>
        /// Lower bound applied by NormalizeAccumulationTime, so a requested time of 0 for either
        /// unit becomes this value.
        /// </summary>
        private const uint MINIMUM_ACCUMULATION_TIME = 1;
        /// <summary>
        /// Shared by every MeasureNext call: values are calibrated and both angle and laser value
        /// are averaged, unlike the probe settings SmartSpin uses to search for an accumulation
        /// time.
        /// </summary>
        private static readonly MeasureSettings MEASURE_SETTINGS = new()
        {
            CalibrateValues = true,
            AverageAngle = true,
            AverageLaserValue = true
        };

        /// <summary>
        /// Holds the LiveAlignment instance passed in; every reading pair goes through its
        /// CalculateLiveResult together with the same measurement vectors given at construction.
        /// </summary>
        private readonly LiveAlignment _algorithm;
        private readonly (MeasurementVector Mm, MeasurementVector Rr) _measurementVectors;
        /// <summary>
        /// Set when the units report an accumulation time other than the one requested. It is
        /// cleared only when an update is returned, so a change seen on a call that later fails is
        /// still reported by the next successful call.
        /// </summary>
        private bool _hasPendingAccumulationTimeChange;

        public LiveAlignmentSession(
            LiveAlignment algorithm,
            (MeasurementVector Mm, MeasurementVector Rr) measurementVectors,
            (uint Mm, uint Rr) accumulationTime)
        {
            // A null algorithm is rejected here, before any measurement can run.
            _algorithm = algorithm ?? throw new ArgumentNullException(nameof(algorithm));
            _measurementVectors = measurementVectors;
            // Example: a requested (0, 5) is stored as (1, 5), because each element is raised to
            // at least MINIMUM_ACCUMULATION_TIME.
            ReferenceAccumulationTime = NormalizeAccumulationTime(accumulationTime);
            CurrentAccumulationTime = ReferenceAccumulationTime;
        }

        /// <summary>
        /// Fixed at construction and never changed afterwards. CurrentAccumulationTime starts equal
        /// to it and then follows the times the units report.
        /// </summary>
        public (uint Mm, uint Rr) ReferenceAccumulationTime { get; }

        public (uint Mm, uint Rr) CurrentAccumulationTime { get; private set; }

        /// <summary>
        /// Takes the current accumulation time, measures both units concurrently, adopts the
        /// reported times, and calculates one live result. Argument errors throw. Measurement and
        /// calculation problems come back as a Failure.
        /// </summary>
        public async UniTask<VLResult<LiveAlignmentUpdate, Failure>> MeasureNext(
            Models.Device vlm,
            Models.Device vls,
            LiveAlignmentMode position,
            uint angleFilterLevel,
            CancellationToken cancellationToken)
        {
            // Throws before any command is sent, so a wrong device pair never reaches the units.
            ValidateDevices(vlm, vls);

            (uint Mm, uint Rr) requestedAccumulationTime = CurrentAccumulationTime;
            // recalculateAccumulationTime is false, so each unit is asked to measure with the
            // given time rather than search for a new one. Both requests are started before either
            // is awaited, so the two units measure in parallel.
            var mmMeasurementTask = Measure(
                vlm,
                MEASURE_SETTINGS,
                requestedAccumulationTime.Mm,
                recalculateAccumulationTime: false,
                strict: false,
                angleFilterLevel: angleFilterLevel,
                cancellationToken);
            var rrMeasurementTask = Measure(
                vls,
                MEASURE_SETTINGS,
                requestedAccumulationTime.Rr,
                recalculateAccumulationTime: false,
                strict: false,
                angleFilterLevel: angleFilterLevel,
                cancellationToken);

            (VLResult<(MeasureData MeasureData, uint Accumulations, CommandStatus CommandStatus), Failure> mmMeasurementResult,
                VLResult<(MeasureData MeasureData, uint Accumulations, CommandStatus CommandStatus), Failure>
                rrMeasurementResult) = await UniTask.WhenAll(mmMeasurementTask, rrMeasurementTask);

            // The VLM failure is checked first, so when both units fail only the VLM failure is
            // returned. In either failure case CurrentAccumulationTime and the pending flag stay
            // as they were.
            if (!mmMeasurementResult.TryPick(out var mmMeasurement, out var mmFailure))
            {
                return mmFailure;
            }

            if (!rrMeasurementResult.TryPick(out var rrMeasurement, out var rrFailure))
            {
                return rrFailure;
            }

            (uint Mm, uint Rr) actualAccumulationTime = (mmMeasurement.Accumulations, rrMeasurement.Accumulations);
            // Example: requested (4, 4) and reported (4, 8) gives true, and
            // CurrentAccumulationTime becomes (4, 8), which the next call then requests.
            bool accumulationTimeChanged = actualAccumulationTime != requestedAccumulationTime;
            CurrentAccumulationTime = actualAccumulationTime;
            // OR-assignment keeps an earlier unreported change latched even when this call's times
            // match the request.
            _hasPendingAccumulationTimeChange |= accumulationTimeChanged;

            var calculationResult = await _algorithm.CalculateLiveResult(
                (vlm.ToVLDevice(), vls.ToVLDevice()),
                (mmMeasurement.MeasureData, rrMeasurement.MeasureData),
                _measurementVectors,
                position);

            // An empty calculation result becomes a warning. The pending accumulation-time flag is
            // left set, so the next successful update still reports the change.
            if (!calculationResult.TryPick(out var alignmentResult))
            {
                return new Failure(
                    "InvalidLiveAlignmentAngle",
                    "The current unit angle cannot be used for live alignment in the selected position.",
                    FailureType.Warning);
            }

            // Read-then-clear, so each accumulation-time change is reported in exactly one
            // returned update.
            bool accumulationTimeChangedNotification = _hasPendingAccumulationTimeChange;
            _hasPendingAccumulationTimeChange = false;
            return new LiveAlignmentUpdate(alignmentResult, accumulationTimeChangedNotification);
        }

        /// <summary>
        /// Applies the per-unit floor separately to each element; a value at or above
        /// MINIMUM_ACCUMULATION_TIME passes through unchanged.
        /// </summary>
        private static (uint Mm, uint Rr) NormalizeAccumulationTime((uint Mm, uint Rr) accumulationTime)
        {
            return (Math.Max(MINIMUM_ACCUMULATION_TIME, accumulationTime.Mm),
                Math.Max(MINIMUM_ACCUMULATION_TIME, accumulationTime.Rr));
        }

        /// <summary>
        /// Checks null devices first and then the device types, so each unit must be in its own
        /// position: VLM first, VLS second.
        /// </summary>
        private static void ValidateDevices(Models.Device vlm, Models.Device vls)
        {
            if (vlm == null)
            {
                throw new ArgumentNullException(nameof(vlm));
            }

            if (vls == null)
            {
                throw new ArgumentNullException(nameof(vls));
            }

            if (vlm.Type != VlDeviceType.Vlm || vls.Type != VlDeviceType.Vls)
            {
                throw new ArgumentException("Live alignment requires VLM and VLS devices in the corresponding positions.");
            }
        }
    }
}
