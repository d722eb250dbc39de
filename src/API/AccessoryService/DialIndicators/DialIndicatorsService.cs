/*
 * Manages dial indicators over a BLE transport: scanning, connecting and subscribing,
 * disconnecting, reconnecting after loss, and running read and zero commands. Connected devices
 * live in one list, and both explicit disconnects and transport disconnection events remove
 * entries from it and raise Disconnected. The address of each successful connection is saved
 * through SaveSystem and loaded again at construction, so WasConnectedBefore works across
 * sessions. At most one scan is tracked at a time, and Connect stops any running scan before it
 * connects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using API.SaveSystem;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using UnityEngine;

namespace API.AccessoryService.DialIndicators
{
    public sealed class DialIndicatorsService
    {
        public const int DefaultReadTimeoutMs = 3000;
        public const int DefaultZeroTimeoutMs = 1000;

        private const string ConnectionHistorySaveFileName = "dial_indicator_connection_history";
        private const int ReconnectAttempts = 3;
        private const int ReconnectDelayMs = 1000;

        private readonly BleAccessoryTransport _transport;
        private readonly AccessoryBleProfile _profile;
        /// <summary>
        /// Token source of the scan in progress, or null when none is tracked. StartScan replaces
        /// it, and StopScan or the end of that scan clears it.
        /// </summary>
        private CancellationTokenSource _scanCancellation;

        private readonly List<DialIndicatorDevice> _connected = new List<DialIndicatorDevice>();
        /// <summary>
        /// Ids are trimmed before they are added and compared without case, so "AA:BB" and " aa:bb
        /// " count as one entry.
        /// </summary>
        private readonly HashSet<string> _previouslyConnectedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyList<DialIndicatorDevice> Connected => _connected;
        public event Action<DialIndicatorDevice, AccessoryDisconnectionReason> Disconnected;

        public DialIndicatorsService(BleAccessoryTransport transport, AccessoryBleProfile profile)
        {
            _transport = transport;
            _profile = profile;
            // Transport events are forwarded to the main thread before the connected list is
            // touched.
            _transport.DeviceDisconnected += HandleTransportDisconnection;
            LoadConnectionHistory();
        }

        public bool WasConnectedBefore(string deviceId)
        {
            // Trims the query so it matches the trimmed ids that were stored.
            return !string.IsNullOrWhiteSpace(deviceId) &&
                   _previouslyConnectedIds.Contains(deviceId.Trim());
        }

        public UniTask<VLResult<bool, Failure>> StartScan(Action<DialIndicatorDevice> onFound)
        {
            // A scan only needs a name prefix or a service UUID. Connect needs all three UUIDs.
            if (!HasScanFilter())
            {
                return UniTask.FromResult<VLResult<bool, Failure>>(
                    MissingProfileFailure("Dial indicator scan needs a device name prefix or service UUID."));
            }

            // The previous scan is cancelled and its field cleared before the new source is
            // stored. The old RunScan's finally then sees a different source and leaves the new
            // one alone.
            StopScan();
            var scanCancellation = new CancellationTokenSource();
            _scanCancellation = scanCancellation;
            return RunScan(onFound, scanCancellation);
        }

        public void StopScan()
        {
            // The field is cleared before Cancel, so the finally block of the cancelled scan finds
            // it already replaced or null.
            CancellationTokenSource scanCancellation = _scanCancellation;
            _scanCancellation = null;
            scanCancellation?.Cancel();
            _transport.StopScan();
        }

        /// <summary>
        /// Makes up to three attempts, each after a 1000 ms delay, so even the first try starts
        /// about one second after the call. The result is the first connected device, a
        /// cancellation failure, or the last connect failure.
        /// </summary>
        public async UniTask<VLResult<DialIndicatorDevice, Failure>> ReconnectAfterConnectionLoss(
            DialIndicatorDevice device,
            CancellationToken cancellationToken)
        {
            Failure lastFailure = null;

            for (int attempt = 0; attempt < ReconnectAttempts; attempt++)
            {
                try
                {
                    await UniTask.Delay(ReconnectDelayMs, cancellationToken: cancellationToken);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The when filter converts only cancellation by the caller's token into a
                    // failure. Any other OperationCanceledException propagates.
                    return ReconnectCancelledFailure();
                }

                VLResult<DialIndicatorDevice, Failure> result = await Connect(device, cancellationToken);
                if (result.TryPick(out DialIndicatorDevice connectedDevice, out Failure failure))
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        // The connect succeeded but the caller cancelled in the meantime, so the
                        // device is disconnected instead of being left in Connected.
                        await Disconnect(connectedDevice);
                        return ReconnectCancelledFailure();
                    }

                    return connectedDevice;
                }

                lastFailure = failure;
                if (cancellationToken.IsCancellationRequested)
                    return ReconnectCancelledFailure();
            }

            // Fallback used when no failure object was recorded across the attempts.
            return lastFailure ?? new AccessoryFailure(
                "Failed to reconnect to dial indicator.",
                FailureType.Warning,
                "DialIndicatorReconnectFailed");
        }

        private async UniTask<VLResult<bool, Failure>> RunScan(
            Action<DialIndicatorDevice> onFound,
            CancellationTokenSource scanCancellation)
        {
            try
            {
                return await _transport.ScanStream(
                    _profile,
                    scanned =>
                    {
                        // An address that is already connected reports the existing instance with
                        // its current state. Any other address gets a new device in state None.
                        onFound?.Invoke(FindConnected(scanned.Address) ??
                                        CreateDevice(scanned, AccessoryConnectionState.None));
                    },
                    scanCancellation.Token);
            }
            finally
            {
                // The field is cleared only if it still refers to this scan. A later StartScan may
                // already have stored its own source.
                if (_scanCancellation == scanCancellation)
                    _scanCancellation = null;

                scanCancellation.Dispose();
            }
        }

        public async UniTask<VLResult<DialIndicatorDevice, Failure>> Connect(
            DialIndicatorDevice device,
            CancellationToken cancellationToken)
        {
            if (device == null)
            {
                return new AccessoryFailure(
                    "Dial indicator device is required.",
                    FailureType.Warning,
                    "DialIndicatorDeviceMissing");
            }

            if (!HasConnectionProfile())
            {
                return MissingProfileFailure("Dial indicator connection needs service, write, and notify UUIDs.");
            }

            StopScan();

            // An already-connected address returns the stored instance, which may not be the
            // object passed in, and no second transport connect is made.
            DialIndicatorDevice existing = FindConnected(device.Address);
            if (existing != null)
                return existing;

            // The state moves Connecting → Subscribing → Subscribed, and any failure along the way
            // sets it to Disconnected.
            device.State = AccessoryConnectionState.Connecting;

            VLResult<bool, Failure> connectResult =
                await _transport.Connect(device.Address, _profile, cancellationToken);
            if (!connectResult.TryPick(out bool isConnected, out Failure failure))
            {
                device.State = AccessoryConnectionState.Disconnected;
                return failure;
            }

            if (!isConnected)
            {
                device.State = AccessoryConnectionState.Disconnected;
                return new AccessoryFailure(
                    "Can't connect to dial indicator with address: " + device.Address,
                    FailureType.Warning,
                    "DialIndicatorConnectionFailed");
            }

            device.State = AccessoryConnectionState.Subscribing;
            VLResult<bool, Failure> subscribeResult =
                await _transport.Subscribe(device.Address, _profile);
            if (!subscribeResult.TryPick(out bool isSubscribed, out Failure subscribeFailure))
            {
                // The link is up but notifications are not, so the transport is disconnected. The
                // device is never added to Connected.
                await _transport.Disconnect(device.Address);
                device.State = AccessoryConnectionState.Disconnected;
                return subscribeFailure;
            }

            if (!isSubscribed)
            {
                await _transport.Disconnect(device.Address);
                device.State = AccessoryConnectionState.Disconnected;
                return new AccessoryFailure(
                    "Can't subscribe to dial indicator with address: " + device.Address,
                    FailureType.Warning,
                    "DialIndicatorSubscriptionFailed");
            }

            device.State = AccessoryConnectionState.Subscribed;
            // Devices join the list only once they are fully subscribed, so HandleDisconnection
            // ignores devices that never got this far.
            _connected.Add(device);
            RememberSuccessfulConnection(device.Address);
            return device;
        }

        public async UniTask Disconnect(DialIndicatorDevice device)
        {
            if (device == null)
                return;

            // HandleDisconnection removes a device at most once. Whichever comes first, this call
            // or a transport event, decides the reason that is reported.
            await _transport.Disconnect(device.Address);
            HandleDisconnection(
                device.Address,
                AccessoryDisconnectionReason.Requested);
        }

        public async UniTask Disconnect(IReadOnlyList<DialIndicatorDevice> devices)
        {
            if (devices == null)
                return;

            // Copies the list so the loop is not disturbed when the caller passes Connected
            // itself, which each Disconnect shrinks.
            var devicesToDisconnect = new List<DialIndicatorDevice>(devices);
            var disconnectTasks = new List<UniTask>();

            foreach (var device in devicesToDisconnect)
                disconnectTasks.Add(Disconnect(device));

            // All disconnects run concurrently, and this completes when every one of them has
            // finished.
            await UniTask.WhenAll(disconnectTasks);
        }

        public UniTask<VLResult<AccessorySample<DialIndicatorValue>, Failure>> ReadValue(DialIndicatorDevice device)
        {
            // Uses a 3000 ms timeout and reports in millimetres.
            return ReadValue(device, DefaultReadTimeoutMs, Units.Mm);
        }

        public UniTask<VLResult<AccessorySample<DialIndicatorValue>, Failure>> ReadValue(
            DialIndicatorDevice device,
            int timeoutMs,
            Units unit)
        {
            if (device == null)
            {
                return UniTask.FromResult<VLResult<AccessorySample<DialIndicatorValue>, Failure>>(
                    new AccessoryFailure(
                        "Dial indicator device is required.",
                        FailureType.Warning,
                        "DialIndicatorDeviceMissing"));
            }

            // The command is created and executed inside the device's Dispatcher callback instead
            // of being run directly here.
            return device.Dispatcher.Run(() =>
            {
                var command = new ReadDialIndicatorValueCommand(
                    _transport,
                    _profile,
                    device,
                    timeoutMs,
                    unit);
                return command.Execute();
            });
        }

        /// <summary>
        /// Reads all devices concurrently. Results come back in input order, and a null entry
        /// becomes a failure with a null id instead of throwing.
        /// </summary>
        public async UniTask<IReadOnlyList<AccessoryCommandResult<AccessorySample<DialIndicatorValue>>>> ReadValues(
            IReadOnlyList<DialIndicatorDevice> devices)
        {
            if (devices == null)
            {
                return Array.Empty<AccessoryCommandResult<AccessorySample<DialIndicatorValue>>>();
            }

            var readTasks = new List<UniTask<AccessoryCommandResult<AccessorySample<DialIndicatorValue>>>>(
                devices.Count);

            foreach (DialIndicatorDevice device in devices)
                readTasks.Add(ReadValueWithId(device));

            return await UniTask.WhenAll(readTasks);
        }

        public UniTask<VLResult<bool, Failure>> Zero(DialIndicatorDevice device)
        {
            // Uses a 1000 ms timeout.
            return Zero(device, DefaultZeroTimeoutMs);
        }

        public UniTask<VLResult<bool, Failure>> Zero(DialIndicatorDevice device, int timeoutMs)
        {
            if (device == null)
            {
                return UniTask.FromResult<VLResult<bool, Failure>>(
                    new AccessoryFailure(
                        "Dial indicator device is required.",
                        FailureType.Warning,
                        "DialIndicatorDeviceMissing"));
            }

            return device.Dispatcher.Run(() =>
            {
                var command = new ZeroDialIndicatorCommand(
                    _transport,
                    _profile,
                    device,
                    timeoutMs);
                return command.Execute();
            });
        }

        private bool HasScanFilter()
        {
            return !string.IsNullOrWhiteSpace(_profile.DeviceNamePrefix) ||
                   !string.IsNullOrWhiteSpace(_profile.ServiceUuid);
        }

        private bool HasConnectionProfile()
        {
            return !string.IsNullOrWhiteSpace(_profile.ServiceUuid) &&
                   !string.IsNullOrWhiteSpace(_profile.WriteCharacteristicUuid) &&
                   !string.IsNullOrWhiteSpace(_profile.NotifyCharacteristicUuid);
        }

        /// <summary>
        /// Exact, case-sensitive address match, unlike the case-insensitive history set.
        /// </summary>
        private DialIndicatorDevice FindConnected(string address)
        {
            for (int i = 0; i < _connected.Count; i++)
            {
                if (_connected[i].Address == address)
                    return _connected[i];
            }

            return null;
        }

        private void HandleTransportDisconnection(
            string address,
            AccessoryDisconnectionReason reason)
        {
            // The transport may raise this from any thread, so the handling is forwarded to the
            // main thread without awaiting it.
            HandleDisconnectionOnMainThread(address, reason).Forget();
        }

        private async UniTaskVoid HandleDisconnectionOnMainThread(
            string address,
            AccessoryDisconnectionReason reason)
        {
            // Switches to the main thread so that _connected and the Disconnected subscribers are
            // only touched from the main thread.
            await UniTask.SwitchToMainThread();
            HandleDisconnection(address, reason);
        }

        private void HandleDisconnection(
            string address,
            AccessoryDisconnectionReason reason)
        {
            DialIndicatorDevice device = FindConnected(address);
            // Unknown or already removed addresses are ignored, so Disconnected fires at most once
            // for each connected entry.
            if (device == null)
                return;

            device.State = AccessoryConnectionState.Disconnected;
            _connected.Remove(device);
            Disconnected?.Invoke(device, reason);
        }

        private static DialIndicatorDevice CreateDevice(
            ScannedAccessoryInfo device,
            AccessoryConnectionState state)
        {
            // The scanned address serves as both the device id and its address.
            return new DialIndicatorDevice(device.Address, device.Name, device.Address, state);
        }

        private void LoadConnectionHistory()
        {
            // SaveSystem must be initialised before the history can be loaded.
            SaveSystem.SaveSystem.Initialize();

            // A missing or unreadable save, or a null id list, leaves the history empty.
            if (!SaveSystem.SaveSystem.Load<ConnectionHistoryDto>(ConnectionHistorySaveFileName)
                    .TryPick(out ConnectionHistoryDto history) ||
                history?.DeviceIds == null)
                return;

            foreach (string id in history.DeviceIds)
            {
                if (!string.IsNullOrWhiteSpace(id))
                    _previouslyConnectedIds.Add(id.Trim());
            }
        }

        private void RememberSuccessfulConnection(string deviceId)
        {
            // HashSet.Add returns false for an id that is already known, so the file is written
            // only the first time each id connects.
            if (string.IsNullOrWhiteSpace(deviceId) || !_previouslyConnectedIds.Add(deviceId.Trim()))
                return;

            var history = new ConnectionHistoryDto
            {
                DeviceIds = new List<string>(_previouslyConnectedIds)
            };
            // The whole set is saved each time, not just the new id.
            SaveSystem.SaveSystem.Save(history, ConnectionHistorySaveFileName);
        }

        private static AccessoryFailure MissingProfileFailure(string message)
        {
            return new AccessoryFailure(
                message,
                FailureType.Warning,
                "DialIndicatorBleProfileMissing");
        }

        private static AccessoryFailure ReconnectCancelledFailure()
        {
            return new AccessoryFailure(
                "Dial indicator reconnection was cancelled.",
                FailureType.Warning,
                "DialIndicatorReconnectCancelled");
        }

        private async UniTask<AccessoryCommandResult<AccessorySample<DialIndicatorValue>>> ReadValueWithId(
            DialIndicatorDevice device)
        {
            VLResult<AccessorySample<DialIndicatorValue>, Failure> result = device == null
                ? new AccessoryFailure(
                    "Dial indicator device is required.",
                    FailureType.Warning,
                    "DialIndicatorDeviceMissing")
                : await ReadValue(device);

            // A null device produces a result with a null id.
            return new AccessoryCommandResult<AccessorySample<DialIndicatorValue>>(device?.Id, result);
        }

        [Serializable]
        private sealed class ConnectionHistoryDto
        {
            /// <summary>
            /// Starts as an empty list, but a loaded file can still yield null, which
            /// LoadConnectionHistory checks for.
            /// </summary>
            public List<string> DeviceIds = new List<string>();
        }
    }
}
