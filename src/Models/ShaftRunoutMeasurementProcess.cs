/*
 * Drives a runout session on a ShaftRunout from a dial indicator. StartMeasurement opens the
 * session and launches a background loop that reads values and adds them until a stop is
 * requested, signalling a completion source when it exits. StopMeasurement and CancelMeasurement
 * set the stop flag, wait for that signal, and then keep or discard the session. A read failure
 * ends the loop, cancels the session and is kept in LastFailure.
 */
using System;
using API.AccessoryService;
using API.AccessoryService.DialIndicators;
using Cysharp.Threading.Tasks;
using Libraries;

namespace Models
{
    public sealed class ShaftRunoutMeasurementProcess
    {
        private readonly ShaftRunout _shaftRunout;
        private readonly DialIndicatorDevice _device;

        private UniTaskCompletionSource _completion;
        private bool _stopRequested;

        public bool IsRunning { get; private set; }
        public Failure LastFailure { get; private set; }

        public event Action<bool> OnRunningChanged;

        public ShaftRunoutMeasurementProcess(
            ShaftRunout shaftRunout,
            DialIndicatorDevice device = null)
        {
            _shaftRunout = shaftRunout;
            _device = device;
        }

        /// <summary>
        /// Returns false while a run is active. ShaftRunout.StartMeasurement runs first, so an
        /// invalid position throws before any state here changes.
        /// </summary>
        public bool StartMeasurement(int position)
        {
            if (IsRunning)
                return false;

            _shaftRunout.StartMeasurement(position);
            LastFailure = null;
            _stopRequested = false;
            IsRunning = true;
            _completion = new UniTaskCompletionSource();
            OnRunningChanged?.Invoke(true);
            RunMeasurement().Forget();

            return true;
        }

        /// <summary>
        /// The flag is checked only between reads, so this waits for the read in progress. Returns
        /// false after a read failure; otherwise returns whether the session had samples to store.
        /// </summary>
        public async UniTask<bool> StopMeasurement()
        {
            if (!IsRunning)
                return false;

            _stopRequested = true;
            await _completion.Task;

            if (LastFailure != null)
                return false;

            return _shaftRunout.StopMeasurement();
        }

        /// <summary>
        /// Discards the collected samples once the loop has exited.
        /// </summary>
        public async UniTask<bool> CancelMeasurement()
        {
            if (!IsRunning)
                return false;

            _stopRequested = true;
            await _completion.Task;
            _shaftRunout.CancelMeasurement();

            return true;
        }

        private async UniTaskVoid RunMeasurement()
        {
            try
            {
                while (!_stopRequested)
                {
                    VLResult<float, Failure> result = await ReadValue();
                    if (!result.TryPick(out float value, out Failure failure))
                    {
                        LastFailure = failure;
                        _shaftRunout.CancelMeasurement();
                        return;
                    }

                    _shaftRunout.AddMeasurement(value);
                }
            }
            finally
            {
                // Runs on every exit, including a failure or exception, so waiters are released
                // and IsRunning is reset.
                IsRunning = false;
                OnRunningChanged?.Invoke(false);
                _completion.TrySetResult();
            }
        }

        /// <summary>
        /// Manual mode reads from the mock devices; otherwise the device given to the constructor
        /// is used, falling back to the first connected one.
        /// </summary>
        private async UniTask<VLResult<float, Failure>> ReadValue()
        {
            if (Devices.Instance.IsManual)
                return await Devices.Instance.MockDevices.ReadDialIndicatorValue();

            DialIndicatorsService service = Accessories.Instance.DialIndicators;
            DialIndicatorDevice device = _device;
            if (device == null && service.Connected.Count > 0)
                device = service.Connected[0];

            VLResult<AccessorySample<DialIndicatorValue>, Failure> result =
                await service.ReadValue(device);

            if (!result.TryPick(out AccessorySample<DialIndicatorValue> sample, out Failure failure))
                return failure;

            // Narrowed to float, the sample type ShaftRunout stores.
            return (float)sample.Value.Value;
        }
    }
}
