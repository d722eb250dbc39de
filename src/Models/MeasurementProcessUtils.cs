/*
 * Runs one continuous measurement with both heads through a SmartSpinMeasurementSession and pushes
 * its live state and final result into a SmartSpinMethod. Settings are built from the method
 * settings and the shared MeasurementSetup. Whenever the session reports a recalculated
 * accumulation time, it is written back to MeasurementSetup, so the next run starts from it. An
 * optional stop event is wired to the session only for the duration of the call.
 */
using System;
using API.DeviceService;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Libraries.TelmeZaAlgorithms.MeasurementMethod;
using UnityEngine.Events;

namespace Models
{
    public static class MeasurementProcessUtils
    {
        public static async UniTask<VLResult<BothUnitsMeasurementsSoA, Failure>> MeasureContinuous(
            SmartSpinMethod smartSpin,
            Libraries.TelmeZaAlgorithms.MeasurementMethod.MethodSettings methodSettings,
            Action<double> gettingDataComplition,
            UnityEvent stopMeasurement
        )
        {
            Devices devices = Devices.Instance;
            MeasurementSetup measurementSetup = MeasurementSetup.Instance;
            // Distance values are requested only when the range check is enabled and both devices
            // support a distance check.
            bool emitDistance =
                methodSettings.IsDistanceRangeEnabled
                && devices.VLM.HasDistanceCheck
                && devices.VLS.HasDistanceCheck;
            (uint, uint)? initialAccumulationTime = measurementSetup.IsRecalculated
                ? (measurementSetup.AccumulationTime.Item1, measurementSetup.AccumulationTime.Item2)
                : null;

            SmartSpinMeasurementSettings settings = new(
                initialAccumulationTime,
                emitDistance,
                (byte)(methodSettings.IsDataFilterEnabled ? 1 : 0),
                (int)(methodSettings.PollingIntervalSeconds * 1000)
            );

            SmartSpinMeasurementSession session = new();
            // Cancels the run when the Measurement object is destroyed.
            var token = Measurement.Instance.GetCancellationTokenOnDestroy();
            // The returned action unregisters the listener and is invoked in finally, so the
            // listener is removed whether the run succeeds, fails or throws.
            Action removeStopListener = stopMeasurement != null
                ? stopMeasurement.OnceEventListener(session.RequestStop)
                : null;
            double downloadProgress = 0;

            try
            {
                VLResult<SmartSpinMeasurementResult, Failure> result = await session.Run(
                    devices.VLM,
                    devices.VLS,
                    settings,
                    accumulationTime =>
                    {
                        measurementSetup.AccumulationTime = (accumulationTime.Item1, accumulationTime.Item2);
                        measurementSetup.IsRecalculated = true;
                    },
                    state =>
                    {
                        if (Measurement.Instance.Stage != MeasurementStage.Measuring)
                            Measurement.Instance.Stage = MeasurementStage.Measuring;

                        smartSpin.EstimatedPointsCount = Math.Max(state.VlmPointsCount, state.VlsPointsCount);
                        smartSpin.FilteredPointsCount = (short)Math.Max(
                            state.VlmFilteredPointsCount,
                            state.VlsFilteredPointsCount
                        );
                        smartSpin.UpdateLiveArcAngle(state.ArcAngle);

                        // Progress is forwarded only when it strictly increases, so repeated or
                        // backward values never reach the callback.
                        if (state.DownloadProgress <= downloadProgress)
                            return;

                        downloadProgress = state.DownloadProgress;
                        gettingDataComplition?.Invoke(downloadProgress);
                    },
                    token
                );

                // On failure, the method's result is cleared, the stage goes back to PreStart, and
                // the failure is returned instead of measurements.
                if (!result.TryPick(out SmartSpinMeasurementResult resultValue, out Failure failure))
                {
                    smartSpin.ApplyMeasurementResult(null, devices.VLM.ToVLDevice(), devices.VLS.ToVLDevice());
                    smartSpin.Clear();
                    Measurement.Instance.Stage = MeasurementStage.PreStart;
                    return failure;
                }

                smartSpin.ApplyMeasurementResult(
                    resultValue.Measurements,
                    devices.VLM.ToVLDevice(),
                    devices.VLS.ToVLDevice()
                );

                return resultValue.Measurements;
            }
            finally
            {
                removeStopListener?.Invoke();
            }
        }
    }
}
