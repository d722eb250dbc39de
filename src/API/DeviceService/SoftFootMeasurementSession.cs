/*
 * Runs a two-phase measurement loop on one device. First one measurement with recalculation
 * enabled obtains an accumulation time. Measuring then repeats with that fixed time until the stop
 * token is cancelled. Each accepted Center value is scaled down by 1000 and folded into a running
 * minimum and maximum, and the callback gets their difference after every update. Failures are
 * retried only while DeviceOperations classifies them as recoverable and fewer than three occur in
 * a row. The result is the same maximum minus minimum range, or a warning failure when no
 * measurement was accepted.
 */
using System;
using System.Threading;
using API.UnitCommands;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.DeviceService
{
    /// <summary>
    /// Measures soft foot as the range of laser positions seen while measuring.
    /// </summary>
    public sealed class SoftFootMeasurementSession
    {
        /// <summary>
        /// Center is divided by this before it enters the range, so a Center of 1500 contributes
        /// 1.5.
        /// </summary>
        private const double MICROMETERS_PER_MILLIMETER = 1000.0;
        /// <summary>
        /// Shared limit for the estimation retries and the measuring loop: the third failure in a
        /// row ends the run with that failure.
        /// </summary>
        private const int MAX_CONSECUTIVE_MEASUREMENT_FAILURES = 3;
        /// <summary>
        /// Shared by the estimate and every loop measurement so both use the same calibration and
        /// averaging options.
        /// </summary>
        private static readonly MeasureSettings MEASURE_SETTINGS = new MeasureSettings
        {
            CalibrateValues = true,
            AverageAngle = true,
            AverageLaserValue = true
        };

        /// <summary>
        /// Measures repeatedly and reports the laser displacement range after each usable measurement.
        /// Cancelling the supplied token stops measuring but preserves the current result.
        /// </summary>
        public async UniTask<VLResult<double, Failure>> Run(
            Models.Device measurementDevice,
            Action<double> onLaserDisplacementChanged,
            CancellationToken stopToken)
        {
            if (measurementDevice == null)
                throw new ArgumentNullException(nameof(measurementDevice));

            // Determined once before the loop; every later measurement passes this value and does
            // not ask for recalculation.
            VLResult<uint, Failure> accumulationTime =
                await DetermineAccumulationTime(measurementDevice, stopToken);

            if (!accumulationTime.TryPick(out uint firstAccumulationTime, out Failure failure))
                return failure;

            // Seeded with the extreme doubles so the first accepted position becomes both minimum
            // and maximum, giving a range of 0 on the first callback.
            double minimumPosition = double.MaxValue;
            double maximumPosition = double.MinValue;
            // Without this flag a run with no accepted position would return double.MinValue minus
            // double.MaxValue instead of a warning.
            bool hasMeasurement = false;
            int consecutiveFailures = 0;

            // Cancellation is checked here and after the frame delay, so stopping ends the loop
            // but keeps the range gathered so far.
            while (!stopToken.IsCancellationRequested)
            {
                VLResult<
                    (MeasureData Data, uint AccumulationTime, API.CommandProtocol.CommandStatus Status),
                    Failure> measurement =
                        await DeviceOperations.Measure(
                            measurementDevice,
                            MEASURE_SETTINGS,
                            firstAccumulationTime,
                            false, false, null,
                            cancellationToken: stopToken);

                if (!measurement.TryPick(
                    out (MeasureData Data, uint AccumulationTime, API.CommandProtocol.CommandStatus Status) result,
                    out Failure measurementFailure))
                {
                    // A failure caused by stopping is treated as a normal end, so the accumulated
                    // range is still returned rather than the failure.
                    if (stopToken.IsCancellationRequested)
                        break;

                    // Only failures in a row count: any successful response, even one rejected by
                    // CanUseMeasurement, resets this counter.
                    consecutiveFailures++;

                    // An unrecoverable failure ends the run at once; recoverable ones are retried
                    // until the third in a row, and either way the gathered range is discarded.
                    if (!DeviceOperations.IsRecoverableMeasurementFailure(measurementDevice, measurementFailure)
                        || consecutiveFailures >= MAX_CONSECUTIVE_MEASUREMENT_FAILURES)
                    {
                        return measurementFailure;
                    }
                }
                else
                {
                    consecutiveFailures = 0;

                    // Responses that are not done, report an error or fail the
                    // standard-measurement check leave the range and the callback untouched.
                    if (CanUseMeasurement(result.Status))
                    {
                        double positionMillimeters =
                            result.Data.Center / MICROMETERS_PER_MILLIMETER;

                        minimumPosition = Math.Min(
                            minimumPosition,
                            positionMillimeters
                        );

                        maximumPosition = Math.Max(
                            maximumPosition,
                            positionMillimeters
                        );

                        hasMeasurement = true;
                        // Reports the range so far; positions 0.010, 0.035 and 0.020 give 0.035 -
                        // 0.010 = 0.025.
                        onLaserDisplacementChanged?.Invoke(
                            maximumPosition - minimumPosition);
                    }
                }

                // A frame delay avoids flooding BLE with measurement requests.
                bool delayResult = await UniTask
                    .NextFrame(stopToken)
                    .SuppressCancellationThrow();

                // SuppressCancellationThrow yields true when the token was cancelled during the
                // wait, ending the loop without an exception.
                if (delayResult)
                    break;
            }

            if (!hasMeasurement)
            {
                return new Failure(
                    "IncompleteSoftFootMeasurement",
                    "Soft foot measurement did not produce a valid result.",
                    FailureType.Warning);
            }

            return maximumPosition - minimumPosition;
        }

        /// <summary>
        /// Requests one measurement with accumulation time 1 and recalculation on, returning the
        /// accumulation time carried back in the result; recoverable failures are retried up to
        /// three attempts, one frame apart.
        /// </summary>
        private static async UniTask<VLResult<uint, Failure>>
            DetermineAccumulationTime(
            Models.Device measurementDevice,
            CancellationToken cancellationToken)
        {
            int attempts = 0;

            while (true)
            {
                VLResult<
                    (MeasureData Data, uint AccumulationTime, API.CommandProtocol.CommandStatus Status),
                    Failure> estimate =
                        await DeviceOperations.Measure(
                            measurementDevice,
                            MEASURE_SETTINGS,
                            accumulationTime: 1,
                            recalculateAccumulationTime: true, strict: false, angleFilterLevel: null,
                            cancellationToken: cancellationToken);

                if (estimate.TryPick(
                    out (MeasureData Data, uint AccumulationTime, API.CommandProtocol.CommandStatus Status) result,
                    out Failure failure))
                {
                    return result.AccumulationTime;
                }

                attempts++;

                if (!DeviceOperations.IsRecoverableMeasurementFailure(measurementDevice, failure)
                    || attempts >= MAX_CONSECUTIVE_MEASUREMENT_FAILURES)
                {
                    return failure;
                }

                bool retryDelay = await UniTask
                    .NextFrame(cancellationToken)
                    .SuppressCancellationThrow();

                // Cancellation during the retry wait returns the last failure rather than
                // throwing.
                if (retryDelay)
                    return failure;
            }
        }

        private static bool CanUseMeasurement(API.CommandProtocol.CommandStatus status)
        {
            return status.IsDone
                   && !status.IsError
                   && status.ToMeasureStatus().IsAcceptableForStandardMeasurement;
        }
    }
}
