/*
 * Adapts DialIndicatorsService to the dialog's connection-source interface. It forwards scanning,
 * connecting, disconnecting and connection-history queries, logs failures as warnings, and makes
 * Connect return false on failure. The service's Disconnected event is subscribed in the
 * constructor and re-raised without its reason. Dispose stops scanning and removes that
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using API.AccessoryService;
using API.AccessoryService.DialIndicators;
using Cysharp.Threading.Tasks;
using Libraries;

namespace APP.BasicAlignment.Screens.Accessories
{
    public sealed class DialIndicatorConnectionSource : IAccessoryConnectionSource<DialIndicatorDevice>, IDisposable
    {
        private readonly DialIndicatorsService _service;
        public IReadOnlyList<DialIndicatorDevice> Connected => _service.Connected;

        public event Action<DialIndicatorDevice> Disconnected;

        public DialIndicatorConnectionSource(DialIndicatorsService service)
        {
            _service = service;
            _service.Disconnected += HandleDisconnected;
        }

        public bool WasConnectedBefore(string deviceId)
        {
            return _service.WasConnectedBefore(deviceId);
        }

        public async UniTask StartScan(Action<DialIndicatorDevice> onFound)
        {
            var result = await _service.StartScan(onFound);
            // A failed scan is only logged, so the awaiting caller finishes as if it succeeded.
            if (!result.TryPick(out _, out var failure))
            {
                UnityEngine.Debug.LogWarning(Failure.ToFailureString(failure));
            }
        }

        public void StopScan()
        {
            _service.StopScan();
        }

        public async UniTask<bool> Connect(DialIndicatorDevice device, CancellationToken cancellationToken)
        {
            var result = await _service.Connect(device, cancellationToken);
            if (result.TryPick(out _, out var failure))
            {
                return true;
            }
            UnityEngine.Debug.LogWarning(Failure.ToFailureString(failure));
            return false;
        }

        public UniTask Disconnect(DialIndicatorDevice device)
        {
            return _service.Disconnect(device);
        }

        public void Dispose()
        {
            _service.StopScan();
            _service.Disconnected -= HandleDisconnected;
        }

        /// <summary>
        /// The disconnection reason is dropped because the interface event carries only the device.
        /// </summary>
        private void HandleDisconnected(DialIndicatorDevice device, AccessoryDisconnectionReason _)
        {
            Disconnected?.Invoke(device);
        }
    }
}
