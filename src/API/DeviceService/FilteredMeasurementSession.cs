/*
 * Repeats device measurements through a custom filter until the filter's convergence coefficient
 * reaches full value, the 15-second session limit passes, or the session is cancelled. It handles
 * either one device or a vlm/vls pair measured in step. Each loop pass calls MeasureNext once per
 * unit. MeasureNext runs a device measurement, keeps the returned accumulation time in that unit's
 * state object, and adds accepted samples to the filter. Unrecoverable failures end the session at
 * once. Progress is clamped, never decreases, and on timeout the last filtered result is returned
 * only if convergence is at least 0.6.
 */
using System;
using System.Diagnostics;
using System.Threading;
using API.Bluetooth;
using API.CommandProtocol;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using static Libraries.TelmeZaAlgorithms.TelmeZaAlgorithms;

namespace API.DeviceService
{

    public sealed class FilteredMeasurementSession
    {

        /// <summary>
        /// Lowest convergence accepted when the session times out; anything lower turns the timeout
        /// into an insufficient-convergence failure.
        /// </summary>
        private const double MIN_ACCEPTABLE_CONVERGENCE_COEFFICIENT = 0.6;
        /// <summary>
        /// Convergence needed to finish early. NormalizeCoefficient clamps to 1, so this test
        /// passes exactly when the filter reported 1 or more.
        /// </summary>
        private const double FULL_CONVERGENCE_COEFFICIENT = 1.0;
        /// <summary>
        /// Limit on elapsed time, checked once per loop pass after a measurement returns, so a
        /// measurement already running can go past it.
        /// </summary>
        private const int SESSION_TIMEOUT_SECONDS = 15;
        /// <summary>
        /// Shared settings for every Measure call: calibrated values, with the angle and laser
        /// value averaged.
        /// </summary>
        private static readonly MeasureSettings MEASURE_SETTINGS = new MeasureSettings
        {
            CalibrateValues = true,
            AverageAngle = true,
            AverageLaserValue = true
        };

        public async UniTask<VLResult<FilteredMeasurementResult, Failure>> RunSingle(
            Device device,
            ICustomFilter filter,
            uint? initialAccumulationTime,
            uint? angleFilterLevel,
            Action<double> onProgress,
            CancellationToken cancellationToken)
        {
            // Argument checks run before the filter is cleared or the device is used, so a null
            // argument throws ArgumentNullException rather than failing inside Clear.
            ValidateTarget(device, filter);
            // Clearing removes points from any earlier session, so they do not count toward this
            // session's convergence.
            filter.Clear();
            UnitMeasurementState state = new UnitMeasurementState(
                device,
                filter,
                initialAccumulationTime,
                angleFilterLevel);

            Stopwatch stopwatch = Stopwatch.StartNew();
            double reportedProgress = 0;
            // Sends 0 first so the callback has a baseline before the first measurement completes.
            onProgress?.Invoke(reportedProgress);

            while (!cancellationToken.IsCancellationRequested)
            {
                VLResult<bool, Failure> measurementResult =
                    await MeasureNext(state, cancellationToken);
                // A failure that DeviceOperations counts as recoverable falls through: progress,
                // timeout and frame-wait steps still run, and the next pass retries with the same
                // state.
                if (!measurementResult.TryPick(out _, out Failure failure)
                    && !DeviceOperations.IsRecoverableMeasurementFailure(device, failure))
                {
                    return failure;
                }

                reportedProgress = ReportProgress(
                    state.ConvergenceCoefficient,
                    reportedProgress,
                    onProgress);

                // HasMeasurement is required because convergence can reach 1 before the filter has
                // produced a filtered measurement; CreateResult would then return unset fields.
                if (state.HasMeasurement
                    && state.ConvergenceCoefficient >= FULL_CONVERGENCE_COEFFICIENT)
                {
                    return state.CreateResult();
                }

                // The timeout is checked after the convergence test, so a sample that converges on
                // the last pass still succeeds outright.
                if (stopwatch.Elapsed.TotalSeconds >= SESSION_TIMEOUT_SECONDS)
                {
                    return ValidateSingleResult(state);
                }

                // SuppressCancellationThrow turns cancellation during the frame wait into a true
                // result instead of an exception; that case and the while condition both end in
                // CancelledFailure.
                if (await UniTask.NextFrame(cancellationToken).SuppressCancellationThrow())
                {
                    break;
                }
            }

            return CancelledFailure();
        }

        public async UniTask<VLResult<(FilteredMeasurementResult vlm, FilteredMeasurementResult vls), Failure>> RunPair(
            Device vlm,
            Device vls,
            ICustomFilter vlmFilter,
            ICustomFilter vlsFilter,
            (uint vlm, uint vls)? initialAccumulationTime,
            uint? angleFilterLevel,
            Action<double> onProgress,
            CancellationToken cancellationToken)
        {
            // Besides null checks, this enforces device types and separate filters before any
            // state is built.
            ValidatePair(vlm, vls, vlmFilter, vlsFilter);
            vlmFilter.Clear();
            vlsFilter.Clear();

            UnitMeasurementState vlmState = new UnitMeasurementState(
                vlm,
                vlmFilter,
                initialAccumulationTime?.vlm,
                angleFilterLevel);
            UnitMeasurementState vlsState = new UnitMeasurementState(
                vls,
                vlsFilter,
                initialAccumulationTime?.vls,
                angleFilterLevel);

            Stopwatch stopwatch = Stopwatch.StartNew();
            double reportedProgress = 0;
            onProgress?.Invoke(reportedProgress);

            // Both devices are measured concurrently and both results are awaited, so the slower
            // device sets the pace of each pass.
            while (!cancellationToken.IsCancellationRequested)
            {
                (VLResult<bool, Failure> vlmMeasurement, VLResult<bool, Failure> vlsMeasurement) =
                    await UniTask.WhenAll(
                        MeasureNext(vlmState, cancellationToken),
                        MeasureNext(vlsState, cancellationToken));

                // The vlm failure is checked first, so when both units fail unrecoverably only
                // vlm's failure is returned.
                if (!vlmMeasurement.TryPick(out _, out Failure vlmFailure)
                    && !DeviceOperations.IsRecoverableMeasurementFailure(vlm, vlmFailure))
                {
                    return vlmFailure;
                }

                if (!vlsMeasurement.TryPick(out _, out Failure vlsFailure)
                    && !DeviceOperations.IsRecoverableMeasurementFailure(vls, vlsFailure))
                {
                    return vlsFailure;
                }

                // Example: vlm at 0.8 and vls at 0.4 give 0.6. Both inputs are already clamped to
                // [0,1], so the average is too.
                double combinedProgress =
                    (vlmState.ConvergenceCoefficient + vlsState.ConvergenceCoefficient) / 2;
                reportedProgress = ReportProgress(combinedProgress, reportedProgress, onProgress);

                // Each unit must reach full convergence on its own and also hold a filtered
                // measurement.
                if (vlmState.HasMeasurement
                    && vlsState.HasMeasurement
                    && vlmState.ConvergenceCoefficient >= FULL_CONVERGENCE_COEFFICIENT
                    && vlsState.ConvergenceCoefficient >= FULL_CONVERGENCE_COEFFICIENT)
                {
                    return (vlmState.CreateResult(), vlsState.CreateResult());
                }

                if (stopwatch.Elapsed.TotalSeconds >= SESSION_TIMEOUT_SECONDS)
                {
                    return ValidatePairResult(vlmState, vlsState);
                }

                if (await UniTask.NextFrame(cancellationToken).SuppressCancellationThrow())
                {
                    break;
                }
            }

            return CancelledFailure();
        }

        private static async UniTask<VLResult<bool, Failure>> MeasureNext(
            UnitMeasurementState state,
            CancellationToken cancellationToken)
        {
            // Measure gets the current accumulation time and the recalculate flag. The time it
            // returns is stored below so the next call reuses it.
            VLResult<(MeasureData measureData, uint accumulationTime, CommandStatus status), Failure> result =
                await DeviceOperations.Measure(
                    state.Device,
                    MEASURE_SETTINGS,
                    state.AccumulationTime,
                    state.RecalculateAccumulationTime,
                    true,
                    state.AngleFilterLevel,
                    cancellationToken);
            // On failure the method returns before touching state, so the accumulation time and
            // recalculate flag stay unchanged.
            if (!result.TryPick(out var measurement, out Failure failure))
            {
                return failure;
            }

            state.AccumulationTime = measurement.accumulationTime;
            // Recalculation is requested only until the first successful measurement; after that,
            // the time the device returned is reused.
            state.RecalculateAccumulationTime = false;

            UnitMeasurement unitMeasurement =
                measurement.measureData.ToUnitMeasurement(state.Device.ToVLDevice());
            // A rejected sample returns false rather than a failure, so the loop continues and
            // convergence keeps its previous value.
            if (!CanAddMeasurementToFilter(measurement.status, unitMeasurement))
            {
                return false;
            }

            var (convergenceCoefficient, filteredMeasurement) = state.Filter.AddNewPoint(unitMeasurement);
            state.ConvergenceCoefficient = NormalizeCoefficient(convergenceCoefficient);

            // The filter may not produce a measurement yet. In that case the earlier stored
            // measurement stays, while the coefficient above has already been updated.
            if (filteredMeasurement.TryPick(out UnitMeasurement unitFilteredMeasurement))
            {
                state.SetMeasurement(
                    unitFilteredMeasurement,
                    measurement.accumulationTime,
                    measurement.status);
            }

            return true;
        }

        private static bool CanAddMeasurementToFilter(
            CommandStatus status,
            UnitMeasurement measurement)
        {
            // A sample is accepted only when the command finished without error, its measure
            // status allows a standard measurement, and Cos and Sin give a defined inclinometer
            // direction.
            return status.IsDone
                   && !status.IsError
                   && status.ToMeasureStatus().IsAcceptableForStandardMeasurement
                   && HasDefinedInclinometerDirection(measurement.Cos, measurement.Sin);
        }

        private static VLResult<FilteredMeasurementResult, Failure> ValidateSingleResult(
            UnitMeasurementState state)
        {
            // A missing measurement is checked before convergence, so it takes precedence over low
            // convergence.
            if (!state.HasMeasurement)
            {
                return CreateIncompleteMeasurementFailure();
            }

            if (state.ConvergenceCoefficient < MIN_ACCEPTABLE_CONVERGENCE_COEFFICIENT)
            {
                return CreateInsufficientConvergenceFailure();
            }

            return state.CreateResult();
        }

        private static VLResult<(FilteredMeasurementResult vlm, FilteredMeasurementResult vls), Failure>
            ValidatePairResult(
                UnitMeasurementState vlm,
                UnitMeasurementState vls)
        {
            if (!vlm.HasMeasurement || !vls.HasMeasurement)
            {
                return CreateIncompleteMeasurementFailure();
            }

            // Either unit below 0.6 fails the pair; for example, 0.9 and 0.5 fail even though they
            // average 0.7.
            if (vlm.ConvergenceCoefficient < MIN_ACCEPTABLE_CONVERGENCE_COEFFICIENT
                || vls.ConvergenceCoefficient < MIN_ACCEPTABLE_CONVERGENCE_COEFFICIENT)
            {
                return CreateInsufficientConvergenceFailure();
            }

            return (vlm.CreateResult(), vls.CreateResult());
        }

        private static double ReportProgress(
            double progress,
            double reportedProgress,
            Action<double> onProgress)
        {
            // Example: with 0.5 already reported, a new 0.3 gives 0.5 and no callback. A new 1.4
            // clamps to 1.0 and is reported. Values never go down, and repeated values are not
            // sent again.
            double normalizedProgress = NormalizeCoefficient(progress);
            double effectiveProgress = Math.Max(reportedProgress, normalizedProgress);
            if (effectiveProgress > reportedProgress)
            {
                onProgress?.Invoke(effectiveProgress);
            }

            return effectiveProgress;
        }

        private static double NormalizeCoefficient(double coefficient)
        {
            // Math.Max and Math.Min would let NaN pass through, so it is mapped to 0 here.
            // Positive infinity also gives 0, not 1.
            if (double.IsNaN(coefficient) || double.IsInfinity(coefficient))
            {
                return 0;
            }

            return Math.Max(0, Math.Min(1, coefficient));
        }

        private static void ValidateTarget(
            Device device,
            ICustomFilter filter)
        {
            if (device == null)
            {
                throw new ArgumentNullException(nameof(device));
            }

            if (filter == null)
            {
                throw new ArgumentNullException(nameof(filter));
            }
        }

        private static void ValidatePair(
            Device vlm,
            Device vls,
            ICustomFilter vlmFilter,
            ICustomFilter vlsFilter)
        {
            ValidateTarget(vlm, vlmFilter);
            ValidateTarget(vls, vlsFilter);
            // Each device must sit in the parameter position that matches its Type.
            if (vlm.Type != VlDeviceType.Vlm
                || vls.Type != VlDeviceType.Vls)
            {
                throw new ArgumentException(
                    "RunPair requires VLM and VLS devices in the corresponding positions.");
            }

            // A shared filter would mix both units' points into one convergence estimate.
            if (ReferenceEquals(vlmFilter, vlsFilter))
            {
                throw new ArgumentException("VLM and VLS must use different filter instances.");
            }
        }

        private static Failure CreateIncompleteMeasurementFailure()
        {
            return new Failure(
                "IncompleteFilteredMeasurement",
                $"The filter did not produce a valid measurement within {SESSION_TIMEOUT_SECONDS} seconds. Repeat the measurement.",
                FailureType.Warning);
        }

        private static Failure CreateInsufficientConvergenceFailure()
        {
            // P0 formats 0.6 as a whole-number percentage, using the current culture.
            return new Failure(
                "InsufficientMeasurementConvergence",
                $"The measurement did not stabilize within {SESSION_TIMEOUT_SECONDS} seconds. " +
                $"At least {MIN_ACCEPTABLE_CONVERGENCE_COEFFICIENT:P0} convergence is required. Repeat the measurement.",
                FailureType.Warning);
        }

        /// <summary>
        /// Cancellation returns a BleFailure with the Cancelled error code, so callers can tell it
        /// apart from measurement failures.
        /// </summary>
        private static BleFailure CancelledFailure()
        {
            return new BleFailure(
                "FilteredMeasurementCancelled",
                "Filtered measurement was cancelled.",
                BleErrorCode.Cancelled,
                FailureType.Warning);
        }

        /// <summary>
        /// Mutable per-unit state shared by the run loop and MeasureNext; each device gets its own
        /// instance for the session.
        /// </summary>
        private sealed class UnitMeasurementState
        {
            /// <summary>
            /// The last filtered measurement, kept together with the accumulation time and status
            /// of the raw sample that produced it.
            /// </summary>
            private UnitMeasurement _measurement;
            private uint _measurementAccumulationTime;
            private CommandStatus _measurementStatus;

            public Device Device { get; }
            public ICustomFilter Filter { get; }
            public uint? AngleFilterLevel { get; }
            public uint AccumulationTime { get; set; }
            public bool RecalculateAccumulationTime { get; set; }
            /// <summary>
            /// Updated only when a sample is accepted into the filter.
            /// </summary>
            public double ConvergenceCoefficient { get; set; }
            public bool HasMeasurement { get; private set; }

            public UnitMeasurementState(
                Device device,
                ICustomFilter filter,
                uint? initialAccumulationTime,
                uint? angleFilterLevel)
            {
                Device = device;
                Filter = filter;
                AngleFilterLevel = angleFilterLevel;
                // An initial time of 0 is raised to 1. With no initial time, 1 is used and the
                // device is asked to recalculate.
                AccumulationTime = initialAccumulationTime.HasValue
                    ? Math.Max(1, initialAccumulationTime.Value)
                    : 1;
                RecalculateAccumulationTime = !initialAccumulationTime.HasValue;
            }

            public void SetMeasurement(
                UnitMeasurement measurement,
                uint accumulationTime,
                CommandStatus status)
            {
                _measurement = measurement;
                _measurementAccumulationTime = accumulationTime;
                _measurementStatus = status;
                HasMeasurement = true;
            }

            /// <summary>
            /// Combines the stored measurement with the current coefficient, which may come from a
            /// later accepted sample than the measurement.
            /// </summary>
            public FilteredMeasurementResult CreateResult()
            {
                return new FilteredMeasurementResult(
                    _measurement,
                    _measurementAccumulationTime,
                    _measurementStatus,
                    ConvergenceCoefficient);
            }
        }
    }
}
