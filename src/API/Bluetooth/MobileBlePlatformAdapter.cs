/*
 * Wraps a callback-driven native BLE plugin (BluetoothLEHardwareInterface) in awaitable,
 * result-returning operations. Each operation registers a UniTaskCompletionSource, starts the
 * native call, and awaits it through AwaitCallback, which races the plugin callback against
 * cancellation and a timeout checked once per frame. Plugin callbacks find the matching
 * connection, RSSI request or active write and complete it, while HandlePluginError and
 * HandleDisconnected fail whatever is still outstanding. All scan sessions share one native scan,
 * writes go through a one-slot semaphore one at a time, and connections sit in a dictionary keyed
 * by peripheral ID. Operations need Initialize to reach Ready first, and Shutdown unwinds scans,
 * writes, RSSI reads and connections before it deinitializes the plugin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.Bluetooth
{
    public sealed partial class MobileBlePlatformAdapter : IBlePlatformAdapter
    {
        /// <summary>
        /// Budget in milliseconds for a single native round trip: initialization, connect,
        /// discovery, subscribe, unsubscribe, RSSI, disconnect and acknowledged writes.
        /// </summary>
        private const int OperationTimeoutMs = 10000;
        /// <summary>
        /// Shorter budget used only by Shutdown, both for waiting on disconnect callbacks and for
        /// the deinitialize callback.
        /// </summary>
        private const int ShutdownTimeoutMs = 3000;

        /// <summary>
        /// Keyed by peripheral ID. An entry can remain after its connection reaches Disconnected,
        /// and Connect replaces such a stale entry.
        /// </summary>
        private readonly Dictionary<PeripheralId, Connection> _connections = new();
        /// <summary>
        /// Holds at most one in-flight RSSI read per peripheral, because HandleRssiRead finds the
        /// completion by the peripheral ID the plugin reports.
        /// </summary>
        private readonly Dictionary<PeripheralId, UniTaskCompletionSource<VLResult<int, BleFailure>>> _rssiRequests = new();
        /// <summary>
        /// Each running Scan call owns one session. While the list is non-empty the shared native
        /// scan stays running.
        /// </summary>
        private readonly List<ScanSession> _scanSessions = new();
        /// <summary>
        /// One slot, so only one write reaches the plugin at a time. HandleWriteCompleted matches
        /// on nothing but a characteristic UUID, and the single _activeWrite slot holds the write
        /// it completes.
        /// </summary>
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        /// <summary>
        /// Non-null while Initialize waits for the plugin. HandleInitialized and HandlePluginError
        /// complete it, and while it is set a second concurrent Initialize is refused.
        /// </summary>
        private UniTaskCompletionSource<VLResult<bool, BleFailure>> _initialization;
        /// <summary>
        /// Set only while Shutdown waits for the plugin's deinitialize callback.
        /// </summary>
        private UniTaskCompletionSource<VLResult<bool, BleFailure>> _deinitialization;
        /// <summary>
        /// The acknowledged write waiting on the plugin. It stays set until the plugin answers,
        /// even after the caller has given up, and the gate stays held for that whole time.
        /// </summary>
        private PendingWrite _activeWrite;
        /// <summary>
        /// Tracks whether the native scan was started, so a second Scan call joins the running scan
        /// and StopScan is issued once.
        /// </summary>
        private bool _nativeScanRunning;

        public BleAdapterState State { get; private set; }

        public async UniTask<VLResult<bool, BleFailure>> Initialize(CancellationToken cancellationToken)
        {
            // An adapter that is already Ready returns success at once, so repeated calls are
            // harmless.
            if (State == BleAdapterState.Ready)
            {
                return true;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return CancelledFailure();
            }

            // A non-null _initialization means another call is awaiting the plugin. Refusing here
            // keeps two completion sources from competing for the one HandleInitialized callback.
            if (State == BleAdapterState.ShuttingDown || _initialization != null)
            {
                return Failure(
                    "MobileBleInitializationInvalidState",
                    "Mobile BLE initialization is already in progress or shutting down.",
                    BleErrorCode.InvalidState);
            }

            if (!IsMobilePlatformSupported())
            {
                return Failure(
                    "MobileBlePlatformUnsupported",
                    "The mobile BLE plugin is not supported on the current platform.",
                    BleErrorCode.Unsupported);
            }

            // Permissions are checked before the plugin is touched, so a failure here returns
            // without any native call or state change.
            var permissions = await EnsureRuntimePermissions(cancellationToken);
            if (!permissions.TryPick(out _, out var permissionFailure))
            {
                return permissionFailure;
            }

            // The source must exist before the plugin's Initialize is called, because
            // HandleInitialized ignores a callback while this field is null.
            _initialization = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
            BluetoothLEHardwareInterface.Initialize(true, false, HandleInitialized, HandlePluginError);

            // On timeout or cancellation AwaitCallback also writes the failure into
            // _initialization, so a late plugin callback cannot change the returned result.
            var result = await AwaitCallback(_initialization, OperationTimeoutMs, cancellationToken,
                Failure("MobileBleInitializationTimeout", "Mobile BLE initialization timed out.", BleErrorCode.Timeout));

            // Clearing the field makes a late HandleInitialized return early, so a timed-out
            // attempt cannot flip State to Ready afterwards.
            _initialization = null;
            // Any failure (timeout, cancellation or plugin error) resets State to Uninitialized
            // and deinitializes the plugin with a no-op callback, so the next Initialize starts
            // from scratch.
            if (!result.IsOk)
            {
                State = BleAdapterState.Uninitialized;
                BluetoothLEHardwareInterface.DeInitialize(() => { });
            }

            return result;
        }

        public async UniTask<VLResult<bool, BleFailure>> Scan(
            BleScanRequest request,
            Action<BleScanResult> onFound,
            CancellationToken cancellationToken)
        {
            var readyFailure = CheckReady();
            if (readyFailure != null)
            {
                return readyFailure;
            }

            // The token must be cancellable because cancellation is the normal way the scan loop
            // below ends. A token such as CancellationToken.None would keep scanning until a
            // plugin error or shutdown.
            if (request == null || onFound == null || !cancellationToken.CanBeCanceled)
            {
                return Failure(
                    "MobileBleScanInvalidArgument",
                    "Scan request, callback, and a cancellable token are required.",
                    BleErrorCode.InvalidArgument);
            }

            // An already-cancelled token counts as a scan that found nothing and succeeds, not as
            // a cancellation failure.
            if (cancellationToken.IsCancellationRequested)
            {
                return true;
            }

            var session = new ScanSession(request, onFound);
            _scanSessions.Add(session);
            // Later sessions join the running scan. The service filter is null, so the plugin
            // reports every peripheral, and both result callbacks feed DispatchScanResult.
            if (!_nativeScanRunning)
            {
                _nativeScanRunning = true;
                BluetoothLEHardwareInterface.ScanForPeripheralsWithServices(
                    null,
                    HandleScanResult,
                    HandleScanResultWithAdvertisingInfo);
            }

            try
            {
                // Checks once per frame. StopScanning (during Shutdown) or HandlePluginError sets
                // session.Failure, which ends the scan with that failure instead of success.
                while (!cancellationToken.IsCancellationRequested && session.Failure == null)
                {
                    await UniTask.NextFrame();
                }

                return session.Failure == null ? VLResult<bool, BleFailure>.Ok(true) : VLResult<bool, BleFailure>.Err(session.Failure);
            }
            finally
            {
                // Runs on success, failure or exception alike, so the native scan stops once the
                // last session leaves.
                _scanSessions.Remove(session);
                StopNativeScanIfUnused();
            }
        }

        public async UniTask<VLResult<IBleConnection, BleFailure>> Connect(
            PeripheralId peripheralId,
            CancellationToken cancellationToken)
        {
            var readyFailure = CheckReady(peripheralId);
            if (readyFailure != null)
            {
                return readyFailure;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return CancelledFailure(peripheralId);
            }

            // NormalizePeripheralId only builds a PeripheralId from the string, so this ID and the
            // IDs in plugin callbacks are compared in the form the PeripheralId type gives them.
            var normalizedId = NormalizePeripheralId(peripheralId.Value);
            if (string.IsNullOrWhiteSpace(normalizedId.Value))
            {
                return Failure(
                    "MobileBlePeripheralIdMissing",
                    "Peripheral ID is required.",
                    BleErrorCode.InvalidArgument);
            }

            // A Disconnected entry is stale and gets replaced. Any other state (Connecting,
            // Connected or Disconnecting) means the peripheral is busy.
            if (_connections.TryGetValue(normalizedId, out var existingConnection))
            {
                if (existingConnection.State != BleConnectionState.Disconnected)
                {
                    return Failure(
                        "MobileBlePeripheralAlreadyConnected",
                        $"Peripheral '{normalizedId}' already has an active connection.",
                        BleErrorCode.InvalidState,
                        normalizedId);
                }

                if (_connections.TryGetValue(normalizedId, out var activeConnection) &&
                    ReferenceEquals(activeConnection, existingConnection))
                {
                    _connections.Remove(normalizedId);
                }
            }

            // Checked again with the normalized ID, so a not-ready failure carries the same ID
            // that the rest of the method reports.
            readyFailure = CheckReady(normalizedId);
            if (readyFailure != null)
            {
                return readyFailure;
            }

            // Registered before ConnectToPeripheral so that the plugin's connect, characteristic
            // and disconnect callbacks can find it through TryGetConnection.
            var connection = new Connection(this, normalizedId);
            _connections[normalizedId] = connection;

            BluetoothLEHardwareInterface.ConnectToPeripheral(
                normalizedId.Value,
                HandleConnected,
                HandleServiceDiscovered,
                HandleCharacteristicDiscovered,
                HandleDisconnected);

            // Resolved with success by MarkConnected. It fails through Close or
            // FailPendingOperations, on the 10000 ms timeout, or on cancellation.
            var connected = await connection.WaitForConnection(cancellationToken);
            if (!connected.TryPick(out _, out var failure))
            {
                // A failed or timed-out attempt still asks the plugin to disconnect, using
                // CancellationToken.None so the cleanup cannot itself be cancelled. The entry is
                // dropped only if it really reached Disconnected and no newer connection has
                // replaced it.
                await connection.Disconnect(CancellationToken.None);
                if (connection.State == BleConnectionState.Disconnected &&
                    _connections.TryGetValue(normalizedId, out var activeConnection) &&
                    ReferenceEquals(activeConnection, connection))
                {
                    _connections.Remove(normalizedId);
                }

                return failure;
            }

            // Connection.MarkConnected owns the terminal Connecting-to-Connected transition.
            return connection;
        }

        internal async UniTask<VLResult<int, BleFailure>> ReadRssi(
            PeripheralId peripheralId,
            CancellationToken cancellationToken)
        {
            // Needs a Ready adapter and a Connected entry for the peripheral. Otherwise it returns
            // the not-ready or disconnected failure without any native call.
            var normalizedId = NormalizePeripheralId(peripheralId.Value);
            var connectedFailure = CheckConnected(normalizedId);
            if (connectedFailure != null)
            {
                return connectedFailure;
            }

            // Only one read per peripheral can be tracked, because the plugin callback identifies
            // the request by peripheral ID alone.
            if (_rssiRequests.ContainsKey(normalizedId))
            {
                return Failure(
                    "MobileBleRssiReadAlreadyRunning",
                    $"An RSSI read for '{normalizedId}' is already in progress.",
                    BleErrorCode.InvalidState,
                    normalizedId);
            }

            var completion = new UniTaskCompletionSource<VLResult<int, BleFailure>>();
            _rssiRequests.Add(normalizedId, completion);
            BluetoothLEHardwareInterface.ReadRSSI(normalizedId.Value, HandleRssiRead);
            // Completed with the value by HandleRssiRead, with a failure by a disconnect, plugin
            // error or Shutdown, or by AwaitCallback on timeout or cancellation.
            var result = await AwaitCallback(completion, OperationTimeoutMs, cancellationToken,
                Failure("MobileBleRssiReadTimeout", $"RSSI read for '{normalizedId}' timed out.", BleErrorCode.Timeout, normalizedId));
            // Removed after the await however it ended, so a later read for the same peripheral
            // can start.
            _rssiRequests.Remove(normalizedId);
            return result;
        }

        public async UniTask<VLResult<bool, BleFailure>> Shutdown(CancellationToken cancellationToken)
        {
            // Shutting down an adapter that never initialized succeeds without touching the
            // plugin.
            if (State == BleAdapterState.Uninitialized)
            {
                return true;
            }

            if (State == BleAdapterState.ShuttingDown)
            {
                return Failure(
                    "MobileBleShutdownAlreadyRunning",
                    "Mobile BLE shutdown is already in progress.",
                    BleErrorCode.InvalidState);
            }

            // Setting ShuttingDown first makes CheckReady refuse new operations and makes
            // HandleInitialized ignore a late initialization callback while teardown runs.
            State = BleAdapterState.ShuttingDown;
            StopScanning(Failure("MobileBleShutdown", "Mobile BLE adapter is shutting down.", BleErrorCode.Shutdown));
            // Only acknowledged writes are held in _activeWrite. Completing it lets that Write
            // call return and release the gate through its normal path.
            _activeWrite?.Completion.TrySetResult(Failure(
                "MobileBleWriteShutdown",
                "Mobile BLE adapter shut down during write.",
                BleErrorCode.Shutdown,
                _activeWrite.Connection.PeripheralId,
                _activeWrite.Characteristic));
            FailPendingRssiReads(Failure("MobileBleShutdown", "Mobile BLE adapter shut down.", BleErrorCode.Shutdown));

            // Snapshot of connections still open. Disconnected entries are left out so they are
            // not disconnected a second time.
            var activeConnections = _connections.Values
                .Where(connection => connection.State != BleConnectionState.Disconnected)
                .ToArray();
            foreach (var connection in activeConnections)
            {
                // MarkDisconnecting records Shutdown as the reason, so HandleDisconnected reports
                // Shutdown rather than ConnectionLost when the plugin confirms.
                connection.MarkDisconnecting(BleDisconnectReason.Shutdown);
                BluetoothLEHardwareInterface.DisconnectPeripheral(connection.PeripheralId.Value, HandleDisconnected);
            }

            // Waits at most ShutdownTimeoutMs (3000 ms), or until cancellation. Teardown continues
            // either way.
            await WaitForDisconnects(activeConnections, cancellationToken);

            // Close does nothing for connections the plugin already confirmed, so this only forces
            // the stragglers to Disconnected and fails their pending work.
            foreach (var connection in activeConnections)
            {
                connection.Close(BleDisconnectReason.Shutdown, Failure(
                    "MobileBleShutdown",
                    "Mobile BLE adapter shut down.",
                    BleErrorCode.Shutdown,
                    connection.PeripheralId));
            }

            _deinitialization = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
            BluetoothLEHardwareInterface.DeInitialize(HandleDeinitialized);
            // Uses CancellationToken.None so the plugin is deinitialized even if the caller
            // cancelled. Only the 3000 ms timeout can cut this wait short.
            var result = await AwaitCallback(_deinitialization, ShutdownTimeoutMs, CancellationToken.None,
                Failure("MobileBleDeinitializationTimeout", "Mobile BLE deinitialization timed out.", BleErrorCode.Timeout));

            _deinitialization = null;
            // Cleared whatever the deinitialize outcome. State goes back to Uninitialized so that
            // Initialize can run again.
            _connections.Clear();
            State = BleAdapterState.Uninitialized;
            // A cancelled caller gets a cancellation result even though cleanup ran to the end.
            return cancellationToken.IsCancellationRequested ? CancelledFailure() : result;
        }

        internal void ShutdownImmediate()
        {
            // A non-null _initialization means Initialize is still waiting on the plugin while
            // State is not yet Ready, so that case still needs teardown.
            if (State == BleAdapterState.Uninitialized && _initialization == null)
            {
                return;
            }

            // Synchronous teardown. It stops a running scan, disconnects all peripherals when any
            // connection entry exists, and deinitializes, without awaiting any plugin callback.
            // Connection objects are dropped by clearing the map rather than closed.
            State = BleAdapterState.ShuttingDown;
            if (_nativeScanRunning)
            {
                BluetoothLEHardwareInterface.StopScan();
                _nativeScanRunning = false;
            }

            if (_connections.Count > 0)
            {
                BluetoothLEHardwareInterface.DisconnectAll();
            }

            BluetoothLEHardwareInterface.DeInitialize(() => { });
            _connections.Clear();
            State = BleAdapterState.Uninitialized;
        }

        private async UniTask<VLResult<bool, BleFailure>> Write(
            Connection connection,
            BleCharacteristicId characteristic,
            byte[] payload,
            BleWritePreference preference,
            CancellationToken cancellationToken)
        {
            // The wait for the gate honours cancellation. A cancelled wait returns a cancellation
            // failure and never holds the gate.
            try
            {
                await _writeGate.WaitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return CancelledFailure(connection.PeripheralId, characteristic);
            }

            // Checked after the gate is taken, because the connection may have dropped while this
            // call waited behind another write. The gate is released before returning.
            if (connection.State != BleConnectionState.Connected)
            {
                _writeGate.Release();
                return DisconnectedFailure(connection.PeripheralId, characteristic);
            }

            // A write without response registers no plugin callback, so the gate is released at
            // once. Success here only means the call was handed to the plugin.
            if (preference == BleWritePreference.WithoutResponse)
            {
                BluetoothLEHardwareInterface.WriteCharacteristic(
                    connection.PeripheralId.Value,
                    characteristic.ServiceUuid,
                    characteristic.CharacteristicUuid,
                    payload,
                    payload.Length,
                    false,
                    null);
                _writeGate.Release();
                return true;
            }

            // Stored before the native call so that HandleWriteCompleted, HandleDisconnected,
            // HandlePluginError and Shutdown can complete it.
            var pending = new PendingWrite(connection, characteristic);
            _activeWrite = pending;
            BluetoothLEHardwareInterface.WriteCharacteristic(
                connection.PeripheralId.Value,
                characteristic.ServiceUuid,
                characteristic.CharacteristicUuid,
                payload,
                payload.Length,
                true,
                HandleWriteCompleted);

            var result = await AwaitWrite(pending, cancellationToken);
            // If timeout or cancellation won, the plugin has not answered yet. The gate then stays
            // held until it does, so HandleWriteCompleted's UUID match cannot land on the next
            // write. Otherwise the gate is freed now.
            if (pending.Completion.Task.Status == UniTaskStatus.Pending)
            {
                ReleaseWriteAfterPlatformCompletion(pending).Forget();
            }
            else
            {
                ReleaseWrite(pending);
            }

            return result;
        }

        private void Disconnect(Connection connection)
        {
            // Records Requested first, so HandleDisconnected gives the Disconnected event a null
            // failure instead of a ConnectionLost one.
            connection.MarkDisconnecting(BleDisconnectReason.Requested);
            BluetoothLEHardwareInterface.DisconnectPeripheral(connection.PeripheralId.Value, HandleDisconnected);
        }

        private void HandleInitialized()
        {
            // Ignored when no Initialize is waiting, or when Shutdown is underway.
            if (_initialization == null || State == BleAdapterState.ShuttingDown)
            {
                return;
            }

            State = BleAdapterState.Ready;
            _initialization.TrySetResult(true);
        }

        private void HandleDeinitialized()
        {
            _deinitialization?.TrySetResult(true);
        }

        private void HandleScanResult(string peripheralId, string name)
        {
            // The plain scan callback carries no signal strength, so the result's RSSI is null.
            DispatchScanResult(peripheralId, name, null);
        }

        private void HandleScanResultWithAdvertisingInfo(string peripheralId, string name, int rssi, byte[] advertisingInfo)
        {
            // Of the advertising callback's data, only the RSSI is forwarded; the advertising
            // bytes are dropped.
            DispatchScanResult(peripheralId, name, rssi);
        }

        private void DispatchScanResult(string peripheralId, string name, int? rssi)
        {
            var normalizedId = NormalizePeripheralId(peripheralId);
            // Results with a blank peripheral ID are dropped before any session sees them.
            if (string.IsNullOrWhiteSpace(normalizedId.Value))
            {
                return;
            }

            var result = new BleScanResult(normalizedId, name, rssi);
            // Iterates a copy, so a change to the session list during OnFound callbacks cannot
            // break the loop.
            foreach (var session in _scanSessions.ToArray())
            {
                // Without AllowDuplicates, Seen.Add succeeds only the first time. A peripheral
                // reported three times reaches OnFound once per session, and three times with
                // AllowDuplicates. No other request field is consulted here.
                if (session.Request.AllowDuplicates || session.Seen.Add(normalizedId))
                {
                    session.OnFound(result);
                }
            }
        }

        private void HandleConnected(string peripheralId)
        {
            // MarkConnected ignores connections that are not Connecting, so a connect callback
            // that arrives after a disconnect changes nothing.
            if (TryGetConnection(peripheralId, out var connection))
            {
                connection.MarkConnected();
            }
        }

        private void HandleServiceDiscovered(string peripheralId, string serviceUuid)
        {
            // The native plugin reports individual characteristics later; service callbacks have no state transition.
        }

        private void HandleCharacteristicDiscovered(string peripheralId, string serviceUuid, string characteristicUuid)
        {
            // Each reported characteristic is recorded on the connection and may complete a
            // pending DiscoverRequiredCharacteristics wait.
            if (TryGetConnection(peripheralId, out var connection))
            {
                connection.AddCharacteristic(new BleCharacteristicId(serviceUuid, characteristicUuid));
            }
        }

        private void HandleDisconnected(string peripheralId)
        {
            // Callbacks for peripherals without a connection entry are ignored.
            if (!TryGetConnection(peripheralId, out var connection))
            {
                return;
            }

            // A disconnect the adapter asked for (State is Disconnecting) keeps its recorded
            // reason. One that arrives unasked counts as ConnectionLost.
            var reason = connection.State == BleConnectionState.Disconnecting
                ? connection.PendingDisconnectReason
                : BleDisconnectReason.ConnectionLost;
            // Requested maps to null so the Disconnected event carries no failure. Shutdown and
            // ConnectionLost carry one.
            var failure = reason switch
            {
                BleDisconnectReason.Requested => null,
                BleDisconnectReason.Shutdown => Failure("MobileBleShutdown", "Mobile BLE adapter shut down.", BleErrorCode.Shutdown, connection.PeripheralId),
                _ => DisconnectedFailure(connection.PeripheralId)
            };
            connection.Close(reason, failure);
            // Pending RSSI reads and writes need a failure to return, so the Requested case falls
            // back to the plain disconnected failure.
            FailPendingRssiRead(connection.PeripheralId, failure ?? DisconnectedFailure(connection.PeripheralId));
            if (_activeWrite != null && ReferenceEquals(_activeWrite.Connection, connection))
            {
                _activeWrite.Completion.TrySetResult(failure ?? DisconnectedFailure(connection.PeripheralId));
            }
        }

        private void HandleWriteCompleted(string characteristicUuid)
        {
            // Matches by characteristic UUID alone, after expanding 4-character short UUIDs,
            // because this callback reports no peripheral or service. A callback for another
            // characteristic is ignored.
            if (_activeWrite != null && UuidEquals(_activeWrite.Characteristic.CharacteristicUuid, characteristicUuid))
            {
                _activeWrite.Completion.TrySetResult(true);
            }
        }

        private void HandleRssiRead(string peripheralId, int rssi)
        {
            // A reading for a peripheral with no pending request is ignored, and TrySetResult
            // ignores a reading that arrives after a timeout.
            if (_rssiRequests.TryGetValue(NormalizePeripheralId(peripheralId), out var completion))
            {
                completion.TrySetResult(rssi);
            }
        }

        private void HandlePluginError(string message)
        {
            // A plugin error is not tied to one operation, so it fails everything outstanding:
            // initialization, the active write, all RSSI reads, each connection's pending waits
            // and every scan session. Connections are not closed here, and their State is left as
            // it is.
            var failure = MapPluginError(message);
            _initialization?.TrySetResult(failure);
            _activeWrite?.Completion.TrySetResult(failure);
            FailPendingRssiReads(failure);
            foreach (var connection in _connections.Values.ToArray())
            {
                connection.FailPendingOperations(failure);
            }

            foreach (var session in _scanSessions)
            {
                session.Failure = failure;
            }
        }

        private BleFailure CheckConnected(PeripheralId peripheralId)
        {
            // Layered check used by ReadRssi. The not-ready failure comes first, then the
            // disconnected failure when the entry is missing or not Connected.
            var failure = CheckReady(peripheralId);
            if (failure != null)
            {
                return failure;
            }

            if (!_connections.TryGetValue(peripheralId, out var connection) ||
                connection.State != BleConnectionState.Connected)
            {
                return DisconnectedFailure(peripheralId);
            }

            return null;
        }

        private void FailPendingRssiReads(BleFailure failure)
        {
            // Iterates a copy. The entries stay in place, and each ReadRssi removes its own entry
            // once its await returns.
            foreach (var completion in _rssiRequests.Values.ToArray())
            {
                completion.TrySetResult(failure);
            }
        }

        private void FailPendingRssiRead(PeripheralId peripheralId, BleFailure failure)
        {
            if (_rssiRequests.TryGetValue(peripheralId, out var completion))
            {
                completion.TrySetResult(failure);
            }
        }

        private async UniTask<VLResult<bool, BleFailure>> AwaitWrite(PendingWrite pending, CancellationToken cancellationToken)
        {
            // Works like AwaitCallback, except that on timeout or cancellation it leaves
            // pending.Completion unset. Write relies on that Pending status to keep the gate until
            // the plugin answers.
            var stopAbortWait = new CancellationTokenSource();
            try
            {
                var outcome = await UniTask.WhenAny(
                    pending.Completion.Task,
                    WaitForWriteAbort(pending, cancellationToken, stopAbortWait.Token));
                // Stops the polling loop once the completion wins, so it does not keep running
                // every frame.
                stopAbortWait.Cancel();
                return outcome.winArgumentIndex == 0 ? outcome.result1 : outcome.result2;
            }
            finally
            {
                stopAbortWait.Dispose();
            }
        }

        private static async UniTask<VLResult<bool, BleFailure>> WaitForWriteAbort(
            PendingWrite pending,
            CancellationToken cancellationToken,
            CancellationToken stopWaiting)
        {
            // Checks once per frame, testing cancellation before the 10000 ms budget, so a
            // cancelled token wins even past the deadline. The value returned after stopWaiting is
            // discarded, because by then the completion has already won.
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            while (!stopWaiting.IsCancellationRequested)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure(pending.Connection.PeripheralId, pending.Characteristic);
                }

                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt >= OperationTimeoutMs)
                {
                    return Failure(
                        "MobileBleWriteTimeout",
                        "Mobile BLE write timed out.",
                        BleErrorCode.Timeout,
                        pending.Connection.PeripheralId,
                        pending.Characteristic);
                }

                await UniTask.NextFrame();
            }

            return CancelledFailure(pending.Connection.PeripheralId, pending.Characteristic);
        }

        private async UniTask ReleaseWriteAfterPlatformCompletion(PendingWrite pending)
        {
            // Fire-and-forget continuation. It frees the gate only once a late plugin answer, a
            // disconnect, a plugin error or Shutdown completes the write.
            await pending.Completion.Task;
            ReleaseWrite(pending);
        }

        private void ReleaseWrite(PendingWrite pending)
        {
            // The reference check means the release happens once per write, and only for the write
            // that still owns _activeWrite.
            if (!ReferenceEquals(_activeWrite, pending))
            {
                return;
            }

            _activeWrite = null;
            _writeGate.Release();
        }

        private async UniTask WaitForDisconnects(IReadOnlyCollection<Connection> connections, CancellationToken cancellationToken)
        {
            // Checks each frame until every listed connection is Disconnected, the token is
            // cancelled or 3000 ms pass. It reports no failure and leaves Shutdown to force-close
            // the rest.
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            while (connections.Any(connection => connection.State != BleConnectionState.Disconnected) &&
                   !cancellationToken.IsCancellationRequested &&
                   DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt < ShutdownTimeoutMs)
            {
                await UniTask.NextFrame();
            }
        }

        private bool TryGetConnection(string peripheralId, out Connection connection)
        {
            // Used by the plugin callbacks, which deliver raw string IDs.
            return _connections.TryGetValue(NormalizePeripheralId(peripheralId), out connection);
        }

        private void StopNativeScanIfUnused()
        {
            // Called from each Scan's finally block. It stops the native scan only after the last
            // session has left.
            if (_nativeScanRunning && _scanSessions.Count == 0)
            {
                BluetoothLEHardwareInterface.StopScan();
                _nativeScanRunning = false;
            }
        }

        private void StopScanning(BleFailure failure)
        {
            // Setting the failure on every session makes their Scan loops end on the next frame
            // with it. The native scan stops right away, and each session removes itself in its
            // own finally block.
            foreach (var session in _scanSessions)
            {
                session.Failure = failure;
            }

            if (_nativeScanRunning)
            {
                BluetoothLEHardwareInterface.StopScan();
                _nativeScanRunning = false;
            }
        }

        private BleFailure CheckReady(PeripheralId? peripheralId = null)
        {
            // Returns null only when Ready. Any other state, ShuttingDown included, gives a
            // NotInitialized failure tagged with the optional peripheral ID.
            return State != BleAdapterState.Ready
                ? Failure(
                    "MobileBleAdapterNotReady",
                    "Mobile BLE adapter is not initialized.",
                    BleErrorCode.NotInitialized,
                    peripheralId)
                : null;
        }

        private static bool IsMobilePlatformSupported()
        {
            return false;
        }

        /// <summary>
        /// Only passes the raw string to the PeripheralId constructor; any normalization is
        /// whatever that type applies.
        /// </summary>
        private static PeripheralId NormalizePeripheralId(string peripheralId) => new(peripheralId);

        private static async UniTask<VLResult<T, BleFailure>> AwaitCallback<T>(
            UniTaskCompletionSource<VLResult<T, BleFailure>> completion,
            int timeoutMs,
            CancellationToken cancellationToken,
            BleFailure timeoutFailure)
        {
            // Races the completion against WaitForAbort. With a 10000 ms budget and no callback,
            // WaitForAbort returns timeoutFailure about ten seconds later, and that failure is
            // also written into the completion.
            var stopAbortWait = new CancellationTokenSource();
            try
            {
                var outcome = await UniTask.WhenAny(
                    completion.Task,
                    WaitForAbort<T>(timeoutMs, cancellationToken, stopAbortWait.Token, timeoutFailure));
                stopAbortWait.Cancel();
                if (outcome.winArgumentIndex == 0)
                {
                    return outcome.result1;
                }

                // Writing the abort result into the source makes any later TrySetResult from a
                // plugin callback a no-op, and other code holding the same source sees the
                // failure.
                completion.TrySetResult(outcome.result2);
                return outcome.result2;
            }
            finally
            {
                stopAbortWait.Dispose();
            }
        }

        private static async UniTask<VLResult<T, BleFailure>> WaitForAbort<T>(
            int timeoutMs,
            CancellationToken cancellationToken,
            CancellationToken stopWaiting,
            BleFailure timeoutFailure)
        {
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            while (!stopWaiting.IsCancellationRequested)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    // This cancellation failure carries no peripheral or characteristic, unlike
                    // the timeout failure the caller supplies.
                    return CancelledFailure();
                }

                if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt >= timeoutMs)
                {
                    return timeoutFailure;
                }

                await UniTask.NextFrame();
            }

            return CancelledFailure();
        }

        private static BleFailure MapPluginError(string message)
        {
            // A null message gets a fixed text. Matching is a case-insensitive substring search,
            // so "Bluetooth is off" maps to BluetoothUnavailable and "Unexpected fault" maps to
            // Unknown.
            var value = message ?? "Unknown mobile BLE plugin error.";
            // "permission" is checked before "bluetooth", so a message containing both maps to
            // AccessDenied.
            var code = value.IndexOf("permission", StringComparison.OrdinalIgnoreCase) >= 0
                ? BleErrorCode.AccessDenied
                : value.IndexOf("bluetooth", StringComparison.OrdinalIgnoreCase) >= 0
                    ? BleErrorCode.BluetoothUnavailable
                    : BleErrorCode.Unknown;
            return Failure("MobileBlePluginError", value, code);
        }

        private static BleFailure Failure(
            string name,
            string message,
            BleErrorCode code,
            PeripheralId? peripheralId = null,
            BleCharacteristicId? characteristic = null)
        {
            // Every failure built here has FailureType.Error. Cancellations use CancelledFailure
            // instead, which builds FailureType.Warning.
            return new BleFailure(name, message, code, FailureType.Error, peripheralId, characteristic);
        }

        private static BleFailure CancelledFailure(PeripheralId? peripheralId = null, BleCharacteristicId? characteristic = null) =>
            new(
                "MobileBleOperationCancelled",
                "Mobile BLE operation was cancelled.",
                BleErrorCode.Cancelled,
                FailureType.Warning,
                peripheralId,
                characteristic);

        private static BleFailure DisconnectedFailure(PeripheralId peripheralId, BleCharacteristicId? characteristic = null) =>
            Failure(
                "MobileBleDisconnected",
                $"Peripheral '{peripheralId}' disconnected.",
                BleErrorCode.Disconnected,
                peripheralId,
                characteristic);

        private static bool UuidEquals(string left, string right)
        {
            // A blank or null value on either side never matches. Otherwise both sides are
            // expanded by FullUuid and compared ignoring case.
            return !string.IsNullOrWhiteSpace(left) &&
                   !string.IsNullOrWhiteSpace(right) &&
                   string.Equals(FullUuid(left), FullUuid(right), StringComparison.OrdinalIgnoreCase);
        }

        private static string FullUuid(string uuid)
        {
            // A 4-character value is treated as a 16-bit short UUID and placed into the Bluetooth
            // base UUID, so "abcd" becomes "0000abcd-0000-1000-8000-00805F9B34FB". Any other
            // length passes through unchanged and null becomes empty. Letter case is kept, so
            // comparisons must ignore it.
            return uuid?.Length switch
            {
                4 => $"0000{uuid}-0000-1000-8000-00805F9B34FB",
                _ => uuid ?? string.Empty
            };
        }

        private static BleCharacteristicId NormalizeCharacteristic(BleCharacteristicId characteristic)
        {
            // Used for every characteristic set lookup, so the short and full forms of the same
            // UUID count as one entry in the discovered and required sets.
            return new BleCharacteristicId(FullUuid(characteristic.ServiceUuid), FullUuid(characteristic.CharacteristicUuid));
        }

        private static async UniTask<VLResult<bool, BleFailure>> EnsureRuntimePermissions(CancellationToken cancellationToken)
        {
            await UniTask.CompletedTask;
            return true;
        }

        private sealed partial class Connection : IBleConnection
        {
            /// <summary>
            /// Writes and disconnects go back through the adapter, so they share its write gate and
            /// its plugin callbacks.
            /// </summary>
            private readonly MobileBlePlatformAdapter _adapter;
            /// <summary>
            /// Filled by AddCharacteristic from plugin callbacks and stored in normalized form.
            /// Subscribe, Unsubscribe and Write require a characteristic to be in this set.
            /// </summary>
            private readonly HashSet<BleCharacteristicId> _discoveredCharacteristics = new();
            /// <summary>
            /// Keyed by full characteristic UUID, ignoring case, because notification callbacks
            /// identify only the address and the characteristic, not the service.
            /// </summary>
            private readonly Dictionary<string, BleCharacteristicId> _notificationRoutes = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Subscribe and unsubscribe completions still in flight, kept here so a disconnect or
            /// plugin error can fail them.
            /// </summary>
            private readonly HashSet<UniTaskCompletionSource<VLResult<bool, BleFailure>>> _pendingCallbacks = new();
            /// <summary>
            /// Completed once: with true by MarkConnected, or with a failure by Close,
            /// FailPendingOperations or AwaitCallback.
            /// </summary>
            private readonly UniTaskCompletionSource<VLResult<bool, BleFailure>> _connection = new();
            /// <summary>
            /// Non-null only while DiscoverRequiredCharacteristics is waiting. AddCharacteristic
            /// tests each new characteristic against it.
            /// </summary>
            private HashSet<BleCharacteristicId> _requiredCharacteristics;
            private UniTaskCompletionSource<VLResult<bool, BleFailure>> _discovery;
            /// <summary>
            /// Non-null while Disconnect waits. While it is set, a second concurrent Disconnect is
            /// refused.
            /// </summary>
            private UniTaskCompletionSource<VLResult<bool, BleFailure>> _disconnect;

            public Connection(MobileBlePlatformAdapter adapter, PeripheralId peripheralId)
            {
                _adapter = adapter;
                PeripheralId = peripheralId;
            }

            public PeripheralId PeripheralId { get; }

            /// <summary>
            /// Moves to Connected through MarkConnected, to Disconnecting through
            /// MarkDisconnecting, and to Disconnected through Close, which is final.
            /// </summary>
            public BleConnectionState State { get; private set; } = BleConnectionState.Connecting;

            public bool WasConnected { get; private set; }

            /// <summary>
            /// Read by HandleDisconnected only while State is Disconnecting.
            /// </summary>
            public BleDisconnectReason PendingDisconnectReason { get; private set; }

            public event Action<BleNotification> NotificationReceived;

            public event Action<BleDisconnection> Disconnected;

            public async UniTask<VLResult<bool, BleFailure>> DiscoverRequiredCharacteristics(
                IReadOnlyCollection<BleCharacteristicId> requiredCharacteristics,
                CancellationToken cancellationToken)
            {
                var failure = CheckConnected();
                if (failure != null)
                {
                    return failure;
                }

                // Duplicates collapse after normalization, so "abcd" and its full base-UUID form
                // in the input count as one requirement.
                var required = new HashSet<BleCharacteristicId>(requiredCharacteristics.Select(NormalizeCharacteristic));
                // An empty list is refused rather than treated as already satisfied.
                if (required.Count == 0)
                {
                    return Failure(
                        "MobileBleRequiredCharacteristicsMissing",
                        "At least one required characteristic must be specified.",
                        BleErrorCode.InvalidArgument,
                        PeripheralId);
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure(PeripheralId);
                }

                // The plugin reports characteristics by itself after ConnectToPeripheral
                // (AddCharacteristic); this waits until every required one has arrived.
                if (required.IsSubsetOf(_discoveredCharacteristics))
                {
                    return true;
                }

                // Both fields are set before waiting so AddCharacteristic can complete the wait
                // when the last missing characteristic arrives. A timeout is reported as NotFound
                // rather than Timeout.
                _requiredCharacteristics = required;
                _discovery = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
                var result = await AwaitCallback(_discovery, OperationTimeoutMs, cancellationToken,
                    Failure("MobileBleCharacteristicNotFound", $"Required characteristics were not found on '{PeripheralId}'.", BleErrorCode.NotFound, PeripheralId));
                _discovery = null;
                _requiredCharacteristics = null;
                return result;
            }

            public void AddCharacteristic(BleCharacteristicId characteristic)
            {
                _discoveredCharacteristics.Add(NormalizeCharacteristic(characteristic));
                // Runs the subset test on every addition while a discovery waits. With required
                // {A, B} and A already known, the callback that adds B completes the wait.
                if (_requiredCharacteristics != null && _requiredCharacteristics.IsSubsetOf(_discoveredCharacteristics))
                {
                    _discovery?.TrySetResult(true);
                }
            }

            public async UniTask<VLResult<bool, BleFailure>> Subscribe(
                BleCharacteristicId characteristic,
                CancellationToken cancellationToken)
            {
                var failure = CheckCharacteristic(characteristic);
                if (failure != null)
                {
                    return failure;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure(PeripheralId, characteristic);
                }

                var routeKey = FullUuid(characteristic.CharacteristicUuid);
                // A characteristic with the same UUID in another service would collide on this
                // key, so it is refused. Subscribing the same characteristic again passes.
                if (_notificationRoutes.TryGetValue(routeKey, out var existingRoute) && existingRoute != characteristic)
                {
                    return Failure(
                        "MobileBleAmbiguousNotificationRoute",
                        "The mobile plugin cannot distinguish equal characteristic UUIDs in different services.",
                        BleErrorCode.Unsupported,
                        PeripheralId,
                        characteristic);
                }

                var completion = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
                _pendingCallbacks.Add(completion);
                // The route is recorded before the plugin call so that notifications following the
                // subscription are delivered. It is removed again if the subscription fails.
                _notificationRoutes[routeKey] = characteristic;
                BluetoothLEHardwareInterface.SubscribeCharacteristicWithDeviceAddress(
                    PeripheralId.Value,
                    characteristic.ServiceUuid,
                    characteristic.CharacteristicUuid,
                    (address, callbackCharacteristic) =>
                    {
                        // The acknowledgement counts only for this peripheral and this
                        // characteristic UUID.
                        if (Matches(address, callbackCharacteristic, characteristic))
                        {
                            completion.TrySetResult(true);
                        }
                    },
                    (address, callbackCharacteristic, payload) =>
                    {
                        // A notification is dropped unless it matches, the connection is still
                        // Connected and this characteristic still owns the route. Old handlers
                        // therefore go quiet after Unsubscribe or Close clears the route.
                        if (!Matches(address, callbackCharacteristic, characteristic) ||
                            State != BleConnectionState.Connected ||
                            !_notificationRoutes.TryGetValue(routeKey, out var activeRoute) ||
                            activeRoute != characteristic)
                        {
                            return;
                        }

                        // ToArray gives subscribers their own copy of the payload, and a null
                        // payload stays null.
                        NotificationReceived?.Invoke(new BleNotification(
                            PeripheralId,
                            characteristic,
                            payload?.ToArray()));
                    });
                var result = await AwaitCallback(completion, OperationTimeoutMs, cancellationToken,
                    Failure("MobileBleSubscriptionTimeout", "Mobile BLE subscription timed out.", BleErrorCode.Timeout, PeripheralId, characteristic));
                _pendingCallbacks.Remove(completion);
                // On failure, timeout or cancellation the route is dropped and the plugin is told
                // to unsubscribe, with its answer ignored.
                if (!result.IsOk)
                {
                    _notificationRoutes.Remove(routeKey);
                    BluetoothLEHardwareInterface.UnSubscribeCharacteristic(
                        PeripheralId.Value,
                        characteristic.ServiceUuid,
                        characteristic.CharacteristicUuid,
                        _ => { });
                }

                return result;
            }

            public async UniTask<VLResult<bool, BleFailure>> Unsubscribe(
                BleCharacteristicId characteristic,
                CancellationToken cancellationToken)
            {
                var failure = CheckCharacteristic(characteristic);
                if (failure != null)
                {
                    return failure;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure(PeripheralId, characteristic);
                }

                var completion = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
                _pendingCallbacks.Add(completion);
                BluetoothLEHardwareInterface.UnSubscribeCharacteristic(
                    PeripheralId.Value,
                    characteristic.ServiceUuid,
                    characteristic.CharacteristicUuid,
                    callbackCharacteristic =>
                    {
                        // The plugin's answer names only a characteristic, so any matching UUID on
                        // this connection's request completes it.
                        if (UuidEquals(callbackCharacteristic, characteristic.CharacteristicUuid))
                        {
                            completion.TrySetResult(true);
                        }
                    });
                var result = await AwaitCallback(completion, OperationTimeoutMs, cancellationToken,
                    Failure("MobileBleUnsubscriptionTimeout", "Mobile BLE unsubscription timed out.", BleErrorCode.Timeout, PeripheralId, characteristic));
                _pendingCallbacks.Remove(completion);
                // The route is kept until the plugin confirms, so notifications may still arrive
                // during unsubscription. If it fails, the route stays in place.
                if (result.IsOk)
                {
                    _notificationRoutes.Remove(FullUuid(characteristic.CharacteristicUuid));
                }

                return result;
            }

            public UniTask<VLResult<bool, BleFailure>> Write(
                BleCharacteristicId characteristic,
                byte[] data,
                BleWritePreference preference,
                CancellationToken cancellationToken)
            {
                // These checks run synchronously, before the adapter's gate. A connection that is
                // not Connected, an unresolved characteristic or a null payload fails without
                // queuing behind other writes.
                var failure = CheckCharacteristic(characteristic);
                if (failure != null)
                {
                    return UniTask.FromResult<VLResult<bool, BleFailure>>(failure);
                }

                if (data == null)
                {
                    return UniTask.FromResult<VLResult<bool, BleFailure>>(Failure(
                        "MobileBleWriteInvalidArgument",
                        "Write payload is null.",
                        BleErrorCode.InvalidArgument,
                        PeripheralId,
                        characteristic));
                }

                return _adapter.Write(this, characteristic, data, preference, cancellationToken);
            }

            public async UniTask<VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken)
            {
                // Disconnecting an already closed connection succeeds, which lets Connect's
                // cleanup call this without checking first.
                if (State == BleConnectionState.Disconnected)
                {
                    return true;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return CancelledFailure(PeripheralId);
                }

                if (_disconnect != null)
                {
                    return Failure(
                        "MobileBleDisconnectAlreadyRunning",
                        "Disconnect is already in progress.",
                        BleErrorCode.InvalidState,
                        PeripheralId);
                }

                // Resolved with true by Close once HandleDisconnected or Shutdown closes the
                // connection. A timeout leaves the connection in Disconnecting.
                _disconnect = new UniTaskCompletionSource<VLResult<bool, BleFailure>>();
                _adapter.Disconnect(this);
                var result = await AwaitCallback(_disconnect, OperationTimeoutMs, cancellationToken,
                    Failure("MobileBleDisconnectTimeout", "Mobile BLE disconnect timed out.", BleErrorCode.Timeout, PeripheralId));
                _disconnect = null;
                return result;
            }

            public async UniTask<VLResult<bool, BleFailure>> WaitForConnection(CancellationToken cancellationToken)
            {
                // On timeout the source itself takes the timeout failure. A later MarkConnected
                // can still change State, but the awaiter already has its result.
                return await AwaitCallback(_connection, OperationTimeoutMs, cancellationToken,
                    Failure("MobileBleConnectionTimeout", $"Connection to '{PeripheralId}' timed out.", BleErrorCode.Timeout, PeripheralId));
            }

            public void MarkConnected()
            {
                // Only Connecting may become Connected, so a connect callback after Close or
                // during Disconnecting is ignored.
                if (State != BleConnectionState.Connecting)
                {
                    return;
                }

                State = BleConnectionState.Connected;
                WasConnected = true;
                _connection.TrySetResult(true);
            }

            public void MarkDisconnecting(BleDisconnectReason reason)
            {
                // A closed connection stays Disconnected. Any other state, Connecting included,
                // becomes Disconnecting with the given reason.
                if (State == BleConnectionState.Disconnected)
                {
                    return;
                }

                PendingDisconnectReason = reason;
                State = BleConnectionState.Disconnecting;
            }

            public void Close(BleDisconnectReason reason, BleFailure failure)
            {
                // Idempotent: the first call wins, so the plugin callback and Shutdown's forced
                // close never both raise Disconnected.
                if (State == BleConnectionState.Disconnected)
                {
                    return;
                }

                State = BleConnectionState.Disconnected;
                // Waiters need a failure, so a null failure (a requested disconnect) becomes the
                // plain disconnected failure for them. The event below still receives the original
                // null.
                var resolvedFailure = failure ?? DisconnectedFailure(PeripheralId);
                _connection.TrySetResult(resolvedFailure);
                _disconnect?.TrySetResult(true);
                FailPendingOperations(resolvedFailure);
                // Clearing the routes makes existing notification handlers drop everything from
                // now on.
                _notificationRoutes.Clear();
                Disconnected?.Invoke(new BleDisconnection(PeripheralId, reason, failure));
            }

            public void FailPendingOperations(BleFailure failure)
            {
                // Also called by HandlePluginError without closing. The connection wait is failed
                // only while still Connecting, so an established connection's success result is
                // kept.
                if (State == BleConnectionState.Connecting)
                {
                    _connection.TrySetResult(failure);
                }

                _discovery?.TrySetResult(failure);
                foreach (var completion in _pendingCallbacks.ToArray())
                {
                    completion.TrySetResult(failure);
                }
            }

            private BleFailure CheckConnected()
            {
                return State != BleConnectionState.Connected
                    ? DisconnectedFailure(PeripheralId)
                    : null;
            }

            private BleFailure CheckCharacteristic(BleCharacteristicId characteristic)
            {
                var connectedFailure = CheckConnected();
                if (connectedFailure != null)
                {
                    return connectedFailure;
                }

                // The lookup uses the normalized form, so the caller may pass either the short or
                // the full UUID.
                return _discoveredCharacteristics.Contains(NormalizeCharacteristic(characteristic))
                    ? null
                    : Failure(
                        "MobileBleCharacteristicNotResolved",
                        $"Characteristic '{characteristic}' has not been resolved.",
                        BleErrorCode.NotFound,
                        PeripheralId,
                        characteristic);
            }

            private bool Matches(string address, string callbackCharacteristic, BleCharacteristicId characteristic)
            {
                // Both the address and the characteristic UUID must match; the service is not part
                // of the callback.
                return NormalizePeripheralId(address) == PeripheralId &&
                       UuidEquals(callbackCharacteristic, characteristic.CharacteristicUuid);
            }
        }

        private sealed class ScanSession
        {
            public readonly BleScanRequest Request;
            public readonly Action<BleScanResult> OnFound;
            /// <summary>
            /// Peripheral IDs already reported to this session. It is consulted only when
            /// duplicates are not allowed.
            /// </summary>
            public readonly HashSet<PeripheralId> Seen = new();
            /// <summary>
            /// Written by StopScanning or HandlePluginError and read by the Scan loop each frame. A
            /// non-null value ends the scan with this failure.
            /// </summary>
            public BleFailure Failure;

            public ScanSession(BleScanRequest request, Action<BleScanResult> onFound)
            {
                Request = request;
                OnFound = onFound;
            }
        }

        /// <summary>
        /// Identity object for one acknowledged write. ReleaseWrite compares it by reference, so
        /// each write needs its own instance.
        /// </summary>
        private sealed class PendingWrite
        {
            public readonly Connection Connection;
            public readonly BleCharacteristicId Characteristic;
            /// <summary>
            /// Completed with success by HandleWriteCompleted, or with a failure by
            /// HandleDisconnected, HandlePluginError or Shutdown. Timeout and cancellation in
            /// AwaitWrite leave it untouched.
            /// </summary>
            public readonly UniTaskCompletionSource<VLResult<bool, BleFailure>> Completion = new();

            public PendingWrite(Connection connection, BleCharacteristicId characteristic)
            {
                Connection = connection;
                Characteristic = characteristic;
            }
        }
    }
}
