/*
 * Drives accessory BLE sessions on top of a platform adapter: scanning with a name filter,
 * connecting and checking the profile's characteristics, subscribing to notifications, writing
 * commands, and pairing a written command with the notifications that answer it. Connect must come
 * before Subscribe, and writes go ahead only once the address is in the Subscribed state.
 * Per-address state lives in _states and live connections in _connections. Response waiters live
 * in _pendingResponses and are reached through HandleNotify. Every disconnect, requested or not,
 * goes through ReportDisconnected, which fails pending waiters and raises DeviceDisconnected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using API.Bluetooth;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.AccessoryService
{
    public sealed class BleAccessoryTransport
    {
        private readonly IBlePlatformAdapter _adapter;
        /// <summary>
        /// Lookups by address ignore case.
        /// </summary>
        private readonly Dictionary<string, IBleConnection> _connections = new Dictionary<string, IBleConnection>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, AccessoryConnectionState> _states = new Dictionary<string, AccessoryConnectionState>();
        /// <summary>
        /// Keys come from MakeCharacteristicKey, so at most one waiter exists per address and
        /// notify characteristic.
        /// </summary>
        private readonly Dictionary<string, PendingNotifyResponse> _pendingResponses = new Dictionary<string, PendingNotifyResponse>();
        /// <summary>
        /// Addresses whose disconnect this class started. ReportDisconnected removes the entry and
        /// uses it to pick Requested over ConnectionLost.
        /// </summary>
        private readonly HashSet<string> _requestedDisconnects = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised by ReportDisconnected only when the address wasn't already Disconnected. A
        /// requested disconnect followed by the connection's own Disconnected event is therefore
        /// reported once.
        /// </summary>
        internal event Action<string, AccessoryDisconnectionReason> DeviceDisconnected;

        public BleAccessoryTransport()
        {
            // The platform adapter may be null; ScanStream and Connect then return a
            // platform-not-supported failure.
            _adapter = BlePlatform.Adapter;
        }

        public BleAccessoryTransport(IBlePlatformAdapter adapter)
        {
            _adapter = adapter;
        }

        /// <summary>
        /// Reports each matching device once through onFound and returns when the adapter's scan
        /// task ends. The result is true if at least one device was reported, false if none was, or
        /// the scan's failure.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> ScanStream(
            AccessoryBleProfile profile,
            Action<ScannedAccessoryInfo> onFound,
            CancellationToken cancellationToken)
        {
            if (_adapter == null)
            {
                return PlatformNotSupportedFailure();
            }

            // Rejects tokens that can never be cancelled, such as CancellationToken.None; the same
            // token is passed to the adapter's scan.
            if (!cancellationToken.CanBeCanceled)
            {
                return new AccessoryFailure(
                    "Streaming accessory scan requires a cancellation token.",
                    FailureType.Warning,
                    "AccessoryScanStreamRequiresCancellation");
            }

            // Addresses already reported, compared without regard to case; TryAdd drops a device
            // the adapter reports again.
            var found = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
            // The adapter callback only enqueues here; onFound is called from DrainFoundQueue,
            // inside this method's frame loop.
            var foundQueue = new ConcurrentQueue<ScannedAccessoryInfo>();
            var foundAny = false;

            var request = new BleScanRequest(
                string.IsNullOrWhiteSpace(profile.ServiceUuid) ? null : new[] { profile.ServiceUuid },
                allowDuplicates: false);

            var scanTask = _adapter.Scan(request, result =>
            {
                var address = result.PeripheralId.Value;
                var name = result.Name;
                // Ignores a callback that arrives after cancellation, an empty address, a name
                // that fails the prefix filter, or an address already seen.
                if (cancellationToken.IsCancellationRequested ||
                    string.IsNullOrEmpty(address) ||
                    !MatchesScanFilter(profile, name) ||
                    !found.TryAdd(address, 0))
                {
                    return;
                }

                foundQueue.Enqueue(new ScannedAccessoryInfo(name, address));
            }, cancellationToken);

            // Polls once per frame while the scan runs, passing on queued results as they arrive.
            while (scanTask.Status == UniTaskStatus.Pending)
            {
                DrainFoundQueue();
                await UniTask.NextFrame();
            }

            var scanResult = await scanTask;
            // A final drain picks up results enqueued between the last poll and completion.
            DrainFoundQueue();

            // A scan failure takes precedence: onFound has already run for the devices found, yet
            // the method returns the failure.
            if (!scanResult.TryPick(out var _, out var scanFailure))
            {
                return scanFailure;
            }

            return foundAny;

            void DrainFoundQueue()
            {
                while (foundQueue.TryDequeue(out var info))
                {
                    foundAny = true;
                    onFound?.Invoke(info);
                }
            }
        }

        internal void StopScan()
        {
        }

        /// <summary>
        /// Opens a connection and checks that the profile's write and notify characteristics exist.
        /// If a registered connection for the address is in any state other than Disconnected, it
        /// returns true without reconnecting.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> Connect(
            string address,
            AccessoryBleProfile profile,
            CancellationToken cancellationToken)
        {
            if (_adapter == null)
            {
                return PlatformNotSupportedFailure();
            }

            if (_connections.TryGetValue(address, out var existingConnection) &&
                existingConnection.State != BleConnectionState.Disconnected)
            {
                return true;
            }

            SetState(address, AccessoryConnectionState.Connecting);

            var connectResult = await _adapter.Connect(new PeripheralId(address), cancellationToken);
            if (!connectResult.TryPick(out var connection, out var connectFailure))
            {
                SetState(address, AccessoryConnectionState.Disconnected);
                return connectFailure;
            }
            // Registered before discovery, so a disconnect during discovery still reaches the
            // handlers and ReportDisconnected.
            RegisterConnection(connection);

            var discoveryResult = await connection.DiscoverRequiredCharacteristics(new[]
            {
                new BleCharacteristicId(profile.ServiceUuid, profile.WriteCharacteristicUuid),
                new BleCharacteristicId(profile.ServiceUuid, profile.NotifyCharacteristicUuid)
            }, cancellationToken);
            if (!discoveryResult.TryPick(out var _, out var discoveryFailure))
            {
                // If the connection's Disconnected event fires before the state is set below, the
                // disconnect is reported as Requested. If it fires later, ReportDisconnected finds
                // Disconnected already set and only clears this mark.
                _requestedDisconnects.Add(address);
                await connection.Disconnect(CancellationToken.None);
                SetState(address, AccessoryConnectionState.Disconnected);
                return discoveryFailure;
            }

            SetState(address, AccessoryConnectionState.Connected);
            return true;
        }

        /// <summary>
        /// Turns on notifications for the notify characteristic; it needs a registered connection
        /// in the Connected state. The state becomes Subscribed only when the adapter returns true,
        /// and falls back to Connected on false or on failure.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> Subscribe(string address, AccessoryBleProfile profile)
        {
            if (!TryGetConnection(address, out var connection, out var connectionFailure))
            {
                return connectionFailure;
            }

            SetState(address, AccessoryConnectionState.Subscribing);

            var characteristic = new BleCharacteristicId(profile.ServiceUuid, profile.NotifyCharacteristicUuid);
            var subscribeResult = await connection.Subscribe(characteristic, CancellationToken.None);
            if (!subscribeResult.TryPick(out var subscribed, out var subscribeFailure))
            {
                SetState(address, AccessoryConnectionState.Connected);
                return subscribeFailure;
            }

            SetState(address, subscribed ? AccessoryConnectionState.Subscribed : AccessoryConnectionState.Connected);
            return subscribed;
        }

        /// <summary>
        /// Writes command to the write characteristic without an acknowledgement; timeoutMs cancels
        /// the write through its own token source.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> WriteWithoutResponse(
            string address,
            AccessoryBleProfile profile,
            byte[] command,
            int timeoutMs)
        {
            // The subscription check comes first, so an address with no recorded state (None) gets
            // AccessoryNotSubscribed rather than AccessoryNotConnected.
            if (GetState(address) != AccessoryConnectionState.Subscribed)
            {
                return new AccessoryFailure(
                    "Can't send accessory command before subscription.",
                    FailureType.Warning,
                    "AccessoryNotSubscribed");
            }

            if (!TryGetConnection(address, out var connection, out var connectionFailure))
            {
                return connectionFailure;
            }

            using var timeout = new CancellationTokenSource(timeoutMs);
            var writeResult = await connection.Write(
                new BleCharacteristicId(profile.ServiceUuid, profile.WriteCharacteristicUuid),
                command,
                BleWritePreference.WithoutResponse,
                timeout.Token);

            if (!writeResult.TryPick(out var written, out var writeFailure))
            {
                // The only token passed is the timeout's, so a Cancelled code is reported as
                // AccessoryWriteTimeout; other failures pass through unchanged.
                return writeFailure.Code == BleErrorCode.Cancelled
                    ? new AccessoryFailure(
                        "Accessory write didn't complete.",
                        FailureType.Error,
                        "AccessoryWriteTimeout")
                    : writeFailure;
            }

            return written;
        }

        /// <summary>
        /// Registers a waiter, writes the command, and waits until responseHandler completes or
        /// fails the response, the timeout fires, or the device disconnects. The handler is called
        /// for each notification on the notify characteristic; it returns false to keep waiting and
        /// true once the response is complete. Example: a reply split over two notifications gets
        /// false, then true, and the method returns true.
        /// </summary>
        public async UniTask<VLResult<bool, Failure>> SendAndWaitForNotify(
            string address,
            AccessoryBleProfile profile,
            byte[] command,
            int timeoutMs,
            Func<byte[], VLResult<bool, Failure>> responseHandler)
        {
            if (responseHandler == null)
            {
                return new AccessoryFailure(
                    "Accessory response handler is required.",
                    FailureType.Warning,
                    "AccessoryResponseHandlerMissing");
            }

            var notifyKey = MakeCharacteristicKey(address, profile.NotifyCharacteristicUuid);
            // One waiter per address and notify characteristic; a second concurrent call is
            // refused, not queued.
            if (_pendingResponses.ContainsKey(notifyKey))
            {
                return new AccessoryFailure(
                    "Another accessory command is already waiting for a response.",
                    FailureType.Warning,
                    "AccessoryResponseAlreadyPending");
            }

            var pendingResponse = new PendingNotifyResponse(responseHandler);
            // The waiter is registered before the write, so a notification that arrives right
            // after the write is still routed to it.
            _pendingResponses[notifyKey] = pendingResponse;
            // The timer starts before the write and shares timeoutMs with it, so the write and the
            // response together are bounded by about timeoutMs. It isn't cancelled on success; its
            // Fail then does nothing, because the waiter has already completed.
            CompletePendingResponseOnTimeout(
                pendingResponse,
                timeoutMs,
                new AccessoryFailure(
                    "Accessory command didn't receive a complete response.",
                    FailureType.Error,
                    "AccessoryResponseTimeout")).Forget();

            var writeResult = await WriteWithoutResponse(address, profile, command, timeoutMs);
            if (!writeResult.TryPick(out var _, out var writeFailure))
            {
                // Completing the waiter first makes the timer's later Fail a no-op.
                pendingResponse.Fail(writeFailure);
                _pendingResponses.Remove(notifyKey);
                return writeFailure;
            }

            var result = await pendingResponse.Completion.Task;
            _pendingResponses.Remove(notifyKey);

            return result;
        }

        /// <summary>
        /// Marks the disconnect as requested, closes any registered connection, then reports it. If
        /// the connection's own event has already reported it, the Disconnected state makes this
        /// second report return quietly. With no registered connection, the event still fires
        /// unless the state is already Disconnected.
        /// </summary>
        public async UniTask Disconnect(string address)
        {
            _requestedDisconnects.Add(address);
            if (_connections.TryGetValue(address, out var connection))
            {
                await connection.Disconnect(CancellationToken.None);
            }

            ReportDisconnected(address);
        }

        /// <summary>
        /// Stores the connection under its own peripheral id and routes its notifications to
        /// HandleNotify. The local handlers capture connection, so OnDisconnected can unhook both
        /// handlers from the same instance that raised the event.
        /// </summary>
        private void RegisterConnection(IBleConnection connection)
        {
            var address = connection.PeripheralId.Value;
            _connections[address] = connection;
            connection.NotificationReceived += OnNotificationReceived;
            connection.Disconnected += OnDisconnected;

            void OnNotificationReceived(BleNotification notification)
            {
                HandleNotify(
                    notification.PeripheralId.Value,
                    notification.Characteristic.CharacteristicUuid,
                    notification.Payload);
            }

            void OnDisconnected(BleDisconnection disconnection)
            {
                connection.NotificationReceived -= OnNotificationReceived;
                connection.Disconnected -= OnDisconnected;
                ReportDisconnected(disconnection.PeripheralId.Value);
            }
        }

        /// <summary>
        /// Reached both from Disconnect and from a connection's Disconnected event. If the address
        /// is already Disconnected, it only clears the requested mark, which keeps the event to one
        /// per disconnect. Otherwise it picks the reason, sets Disconnected, fails and removes the
        /// address's waiters, and raises DeviceDisconnected last.
        /// </summary>
        private void ReportDisconnected(string address)
        {
            _connections.Remove(address);
            if (GetState(address) == AccessoryConnectionState.Disconnected)
            {
                _requestedDisconnects.Remove(address);
                return;
            }

            var reason = _requestedDisconnects.Remove(address)
                ? AccessoryDisconnectionReason.Requested
                : AccessoryDisconnectionReason.ConnectionLost;
            SetState(address, AccessoryConnectionState.Disconnected);
            // Waiters are failed before their entries are removed, so calls blocked in
            // SendAndWaitForNotify resume with this failure.
            FailAddressPendingResponses(
                address,
                new AccessoryFailure(
                    "Accessory disconnected while waiting for a response.",
                    FailureType.Warning,
                    "AccessoryDisconnected"));
            RemoveAddressEntries(_pendingResponses, address);
            DeviceDisconnected?.Invoke(address, reason);
        }

        /// <summary>
        /// Succeeds only for a registered connection whose adapter state is Connected; every other
        /// case gives AccessoryNotConnected.
        /// </summary>
        private bool TryGetConnection(string address, out IBleConnection connection, out Failure failure)
        {
            if (_connections.TryGetValue(address, out connection) &&
                connection.State == BleConnectionState.Connected)
            {
                failure = null;
                return true;
            }

            failure = new AccessoryFailure(
                "Accessory is not connected: " + address,
                FailureType.Warning,
                "AccessoryNotConnected");
            return false;
        }

        private void HandleNotify(string address, string characteristicUuid, byte[] bytes)
        {
            var key = MakeCharacteristicKey(address, characteristicUuid);
            // A notification with no waiter on its characteristic is dropped.
            if (_pendingResponses.TryGetValue(key, out var waiter))
            {
                waiter.Push(bytes);
            }
        }

        /// <summary>
        /// Collects the waiters first and fails them afterwards, because completing a waiter may
        /// resume a caller that removes entries from _pendingResponses.
        /// </summary>
        private void FailAddressPendingResponses(string address, Failure failure)
        {
            // Upper-cased like MakeCharacteristicKey. The trailing | keeps address "AA" from
            // matching keys for "AAB".
            var prefix = (address + "|").ToUpperInvariant();
            var waiters = new List<PendingNotifyResponse>();
            foreach (var pair in _pendingResponses)
            {
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    waiters.Add(pair.Value);
                }
            }

            foreach (var waiter in waiters)
            {
                waiter.Fail(failure);
            }
        }

        /// <summary>
        /// Example: "aa:bb" and "ffe1" give "AA:BB|FFE1". Upper-casing makes these keys
        /// case-insensitive, although the dictionary uses the default comparer.
        /// </summary>
        private static string MakeCharacteristicKey(string address, string characteristicUuid)
        {
            return (address + "|" + characteristicUuid).ToUpperInvariant();
        }

        /// <summary>
        /// Copies the matching keys before removing them, since a Dictionary can't be changed while
        /// its keys are enumerated.
        /// </summary>
        private static void RemoveAddressEntries<T>(Dictionary<string, T> dictionary, string address)
        {
            var prefix = (address + "|").ToUpperInvariant();
            var keys = new List<string>();
            foreach (var key in dictionary.Keys)
            {
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    keys.Add(key);
                }
            }

            foreach (var key in keys)
            {
                dictionary.Remove(key);
            }
        }

        /// <summary>
        /// An address never seen reports None.
        /// </summary>
        private AccessoryConnectionState GetState(string address)
        {
            return _states.TryGetValue(address, out var state)
                ? state
                : AccessoryConnectionState.None;
        }

        /// <summary>
        /// A null key would throw in the dictionary; empty addresses are skipped as well.
        /// </summary>
        private void SetState(string address, AccessoryConnectionState state)
        {
            if (!string.IsNullOrEmpty(address))
            {
                _states[address] = state;
            }
        }

        /// <summary>
        /// A blank prefix passes every name. Otherwise the name must contain the prefix anywhere,
        /// compared case-sensitively. Example: "IND" matches "MY-IND-1" but not "ind-1".
        /// </summary>
        private static bool MatchesScanFilter(AccessoryBleProfile profile, string name)
        {
            return string.IsNullOrWhiteSpace(profile.DeviceNamePrefix) ||
                   (!string.IsNullOrEmpty(name) && name.Contains(profile.DeviceNamePrefix));
        }

        /// <summary>
        /// Waits timeoutMs on the Update loop in scaled time, since ignoreTimeScale is false, then
        /// fails the waiter.
        /// </summary>
        private static async UniTask CompletePendingResponseOnTimeout(
            PendingNotifyResponse pendingResponse,
            int timeoutMs,
            Failure failure)
        {
            await UniTask.Delay(
                timeoutMs,
                false,
                PlayerLoopTiming.Update);
            pendingResponse.Fail(failure);
        }

        private static AccessoryFailure PlatformNotSupportedFailure()
        {
            return new AccessoryFailure(
                "Accessory BLE transport is not supported on this platform yet.",
                FailureType.Warning,
                "AccessoryBlePlatformNotSupported");
        }

        /// <summary>
        /// One-shot waiter: the first of handler success, handler failure or Fail settles
        /// Completion. _completed turns every later Push or Fail into a no-op.
        /// </summary>
        private sealed class PendingNotifyResponse
        {
            private readonly Func<byte[], VLResult<bool, Failure>> _responseHandler;
            private bool _completed;

            public UniTaskCompletionSource<VLResult<bool, Failure>> Completion { get; } =
                new UniTaskCompletionSource<VLResult<bool, Failure>>();

            public PendingNotifyResponse(Func<byte[], VLResult<bool, Failure>> responseHandler)
            {
                _responseHandler = responseHandler;
            }

            public void Push(byte[] bytes)
            {
                if (_completed)
                {
                    return;
                }

                // Each payload reaches the handler in arrival order. False with no failure means
                // the response isn't complete yet, so the waiter keeps listening.
                var result = _responseHandler(bytes);
                if (!result.TryPick(out var handled, out var failure))
                {
                    _completed = true;
                    Completion.TrySetResult(failure);
                    return;
                }

                if (handled)
                {
                    _completed = true;
                    Completion.TrySetResult(true);
                }
            }

            public void Fail(Failure failure)
            {
                if (_completed)
                {
                    return;
                }

                _completed = true;
                Completion.TrySetResult(failure);
            }
        }
    }
}
