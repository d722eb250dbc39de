/*
 * Wraps a BLE platform adapter as a process-wide service that scans for units, tracks which single
 * unit or VLM/VLS pair is selected, and connects, reconnects and disconnects them. Scan hits
 * arrive on the adapter's callback into a concurrent queue and are drained once per frame, so
 * onFound runs inside Scan's own loop and sees each peripheral once. Selection is either
 * SelectedUnit or the registry's active unit set; selecting one clears the other, and the
 * connection paths branch on which is present. Each client is observed once so its connection-lost
 * event is re-raised with the client attached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using API.Bluetooth;
using Cysharp.Threading.Tasks;
using Libraries;


namespace API.DeviceService
{
    /// <summary>
    /// Immutable scan hit; Name is never null, becoming empty when none was supplied.
    /// </summary>
    public readonly struct UnitScanResult
    {
        public PeripheralId PeripheralId { get; }
        public UnitRole Role { get; }
        public string Name { get; }
        public int? Rssi { get; }

        public UnitScanResult(PeripheralId peripheralId, UnitRole role, string name, int? rssi)
        {
            PeripheralId = peripheralId;
            Role = role;
            Name = name ?? string.Empty;
            Rssi = rssi;
        }
    }

    public sealed class UnitBleService
    {
        private readonly IBlePlatformAdapter _adapter;
        /// <summary>
        /// Non-null only while a Scan call runs; it rejects a second concurrent scan and lets
        /// StopScan cancel the current one.
        /// </summary>
        private CancellationTokenSource? _scanCancellation;

        private static UnitBleService? _instance;
        /// <summary>
        /// Created on first access with BlePlatform.Adapter and reused afterwards.
        /// </summary>
        public static UnitBleService Instance =>
            _instance ?? (_instance = new UnitBleService(BlePlatform.Adapter));

        public UnitRegistry Registry { get; }
        public UnitSet? ActiveUnitSet => Registry.ActiveUnitSet;
        public UnitClient? SelectedUnit { get; private set; }
        public bool IsInitialized => _adapter.State == BleAdapterState.Ready;
        /// <summary>
        /// An active set decides readiness; only without one does the selected unit's Ready state
        /// count, and with neither this is false.
        /// </summary>
        public bool IsReady => ActiveUnitSet?.IsReady ?? SelectedUnit?.State == UnitClientState.Ready;

        public event Action<UnitClient, BleDisconnection>? ConnectionLost;
        /// <summary>
        /// Clients whose ConnectionLost is already forwarded, so reselecting a client does not
        /// subscribe twice.
        /// </summary>
        private readonly HashSet<UnitClient> _observedClients = new();

        public UnitBleService(IBlePlatformAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Registry = new UnitRegistry(adapter);
        }

        public UniTask<VLResult<bool, BleFailure>> Initialize(CancellationToken cancellationToken)
            => _adapter.Initialize(cancellationToken);

        public async UniTask<VLResult<bool, BleFailure>> Scan(
            Action<UnitScanResult> onFound,
            CancellationToken cancellationToken)
        {
            if (onFound == null)
            {
                return Failure(
                    "UnitScanInvalidArgument",
                    "A scan result callback is required.",
                    BleErrorCode.InvalidArgument);
            }

            if (_scanCancellation != null)
            {
                return Failure(
                    "UnitScanAlreadyRunning",
                    "A unit scan is already running.",
                    BleErrorCode.InvalidState);
            }

            // Linked so that either the caller's token or StopScan ends the adapter scan.
            CancellationTokenSource scanCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken);
            _scanCancellation = scanCancellation;

            var queuedResults =
                 new ConcurrentQueue<UnitScanResult>();
            // Touched only from PublishQueuedResults inside the scan loop; it limits each
            // peripheral to one onFound call per scan.
            var discoveredPeripherals = new HashSet<PeripheralId>();

            // Runs on the adapter's callback, so it only filters by name and enqueues, leaving
            // callbacks to the caller to the loop.
            void QueueScanResult(BleScanResult result)
            {
                if (TryGetRole(result.Name, out UnitRole role))
                    queuedResults.Enqueue(new UnitScanResult(result.PeripheralId, role, result.Name, result.Rssi));
            }

            void PublishQueuedResults()
            {
                while (queuedResults.TryDequeue(out UnitScanResult result))
                {
                    if (discoveredPeripherals.Add(result.PeripheralId))
                        onFound(result);
                }
            }

            UniTask<VLResult<bool, BleFailure>> scanTask = _adapter.Scan(new BleScanRequest(), QueueScanResult, scanCancellation.Token);

            try
            {
                // NextFrame takes no token here, so the loop ends only when the adapter's scan
                // task completes, which the linked token drives.
                while (scanTask.Status == UniTaskStatus.Pending)
                {
                    PublishQueuedResults();
                    await UniTask.NextFrame();
                }

                VLResult<bool, BleFailure> result = await scanTask;
                // A final drain catches results queued between the last frame and completion.
                PublishQueuedResults();
                return result;
            }
            finally
            {
                // Cancelling stops the adapter scan if the loop left early through an exception;
                // the field is cleared only if it still holds this scan's source.
                scanCancellation.Cancel();
                if (_scanCancellation == scanCancellation)
                    _scanCancellation = null;

                scanCancellation.Dispose();
            }
        }

        public void StopScan()
        {
            _scanCancellation?.Cancel();
        }

        private static bool TryGetRole(string deviceName, out UnitRole role)
        {
            // Matching is a case-insensitive substring test with VLM checked first, so a name
            // containing both maps to Vlm and a null name matches neither.
            if (deviceName?.IndexOf("VLM", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = UnitRole.Vlm;
                return true;
            }

            if (deviceName?.IndexOf("VLS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = UnitRole.Vls;
                return true;
            }

            // The role written here means nothing when false is returned.
            role = UnitRole.Vlm;
            return false;
        }

        /// <summary>
        /// Switches to single-unit mode: the registry's active set is cleared before the client
        /// becomes SelectedUnit.
        /// </summary>
        public UnitClient SelectUnit(UnitRole role, PeripheralId peripheralId)
        {
            UnitClient client = Registry.GetOrCreateClient(peripheralId, role);
            Registry.ClearActiveUnitSet();
            SelectedUnit = client;
            Observe(SelectedUnit);
            return SelectedUnit;
        }

        public UnitSet SelectUnitSet(PeripheralId vlmPeripheralId, PeripheralId vlsPeripheralId)
        {
            UnitSet unitSet = Registry.SelectUnitSet(vlmPeripheralId, vlsPeripheralId);
            SelectedUnit = null;
            Observe(unitSet.Vlm);
            Observe(unitSet.Vls);
            return unitSet;
        }

        public bool TryGetSelectedClient(UnitRole role, out UnitClient client)
        {
            if (ActiveUnitSet != null)
            {
                client = role == UnitRole.Vlm ? ActiveUnitSet.Vlm : ActiveUnitSet.Vls;
                return true;
            }

            if (SelectedUnit?.Role == role)
            {
                client = SelectedUnit;
                return true;
            }

            client = null;
            return false;
        }

        /// <summary>
        /// Chooses the client a connect request uses. With an active set, the set member of that
        /// role is reused if its peripheral matches; a different peripheral is allowed only when
        /// both members are Disconnected, and then replaces the set with a single unit.
        /// </summary>
        private VLResult<UnitClient, BleFailure> SelectClientForConnection(
            UnitRole role,
            PeripheralId peripheralId)
        {
            if (ActiveUnitSet != null)
            {
                UnitClient selectedClient = role == UnitRole.Vlm
                    ? ActiveUnitSet.Vlm
                    : ActiveUnitSet.Vls;

                if (selectedClient.PeripheralId == peripheralId)
                    return selectedClient;

                return ActiveUnitSet.Vlm.State != UnitClientState.Disconnected
                       || ActiveUnitSet.Vls.State != UnitClientState.Disconnected
                    ? SelectionChangeFailure()
                    : SelectUnit(role, peripheralId);
            }

            // Without a set, a same-role request follows the same reuse-or-Disconnected rule,
            // while a different role replaces a non-Ready unit or pairs with a Ready one.
            if (SelectedUnit == null)
                return SelectUnit(role, peripheralId);

            if (SelectedUnit.Role == role)
            {
                if (SelectedUnit.PeripheralId == peripheralId)
                    return SelectedUnit;

                return SelectedUnit.State != UnitClientState.Disconnected
                    ? SelectionChangeFailure()
                    : SelectUnit(role, peripheralId);
            }

            // Example: a Ready VLS is selected and a VLM is requested, so a set is formed with the
            // VLS kept and the new VLM returned.
            if (SelectedUnit.State != UnitClientState.Ready)
                return SelectUnit(role, peripheralId);

            UnitClient retainedClient = SelectedUnit;
            UnitSet pairedSet = role == UnitRole.Vlm
                ? SelectUnitSet(peripheralId, retainedClient.PeripheralId)
                : SelectUnitSet(retainedClient.PeripheralId, peripheralId);

            return role == UnitRole.Vlm ? pairedSet.Vlm : pairedSet.Vls;
        }

        private static BleFailure SelectionChangeFailure() => Failure(
            "UnitSelectionChangeInvalidState",
            "Connected units must be disconnected before changing the selection.",
            BleErrorCode.InvalidState);

        public async UniTask<VLResult<UnitClient, BleFailure>> ConnectUnit(
            UnitRole role,
            PeripheralId peripheralId,
            CancellationToken cancellationToken)
        {
            if (!SelectClientForConnection(role, peripheralId)
                .TryPick(out UnitClient client, out BleFailure failure))
            {
                return failure;
            }

            // Already Ready clients are returned without connecting again.
            if (client.State == UnitClientState.Ready)
                return client;

            VLResult<bool, BleFailure> connect = await client.Connect(cancellationToken);

            if (!connect.TryPick(out _, out BleFailure connectionError))
                return connectionError;

            // Connect can succeed while the client has already left Ready, which is reported as a
            // Disconnected failure.
            return client.State == UnitClientState.Ready
                ? client
                : ConnectionLostBeforeReady(client);
        }

        public async UniTask<VLResult<bool, BleFailure>> ConnectUnitSet(
            PeripheralId vlmPeripheralId,
            PeripheralId vlsPeripheralId,
            CancellationToken cancellationToken)
        {
            // Selection happens before connecting, so the set stays active even if Connect fails.
            UnitSet unitSet = SelectUnitSet(vlmPeripheralId, vlsPeripheralId);
            return await unitSet.Connect(cancellationToken);
        }

        public async UniTask<VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken)
        {
            if (ActiveUnitSet != null)
                return await ActiveUnitSet.Disconnect(cancellationToken);

            if (SelectedUnit != null)
                return await SelectedUnit.Disconnect(cancellationToken);

            // With nothing selected there is nothing to disconnect, which counts as success.
            return true;
        }

        public async UniTask<VLResult<UnitClient, BleFailure>> Reconnect(
            UnitRole role,
            CancellationToken cancellationToken)
        {
            if (!TryGetSelectedClient(role, out UnitClient client))
            {
                return Failure(
                    "UnitReconnectNotSelected",
                    $"No {role} unit is selected.",
                    BleErrorCode.NotFound);
            }

            // Only fully Disconnected clients are reconnected; clients in any other state are
            // rejected.
            if (client.State != UnitClientState.Disconnected)
            {
                return Failure(
                    "UnitReconnectInvalidState",
                    $"Unit '{client.PeripheralId}' is not disconnected.",
                    BleErrorCode.InvalidState,
                    client.PeripheralId);
            }

            VLResult<bool, BleFailure> result = await client.Connect(cancellationToken);

            if (!result.TryPick(out _, out BleFailure failure))
                return failure;

            return client.State == UnitClientState.Ready
                ? client
                : ConnectionLostBeforeReady(client);
        }

        private void Observe(UnitClient client)
        {
            if (!_observedClients.Add(client))
                return;

            // The handler captures client so subscribers learn which unit dropped.
            client.ConnectionLost += disconnection =>
            {
                ConnectionLost?.Invoke(client, disconnection);
                return;
            } ;
        }

        public async UniTask<BluetoothConnectionQulaity> GetConnectionQuality(UnitRole role, CancellationToken cancellationToken)
        {
            // Unselected or non-Ready units report None without reading RSSI.
            if (!TryGetSelectedClient(role, out UnitClient client) || client.State != UnitClientState.Ready)
                return BluetoothConnectionQulaity.None;

            return await GetConnectionQuality(client.PeripheralId, cancellationToken);
        }

        public async UniTask<BluetoothConnectionQulaity> GetConnectionQuality(PeripheralId peripheralId, CancellationToken cancellationToken)
        {
            // RSSI is read only through the mobile adapter; any other adapter yields None.
            if (_adapter is not MobileBlePlatformAdapter mobileAdapter)
                return BluetoothConnectionQulaity.None;

            VLResult<int, BleFailure> rssi = await mobileAdapter.ReadRssi(peripheralId, cancellationToken);

            if (!rssi.TryPick(out int value, out _))
                return BluetoothConnectionQulaity.None;

            // Thresholds are inclusive and checked from strongest down: -71 is Excellent, -75
            // Good, -85 Fair, -95 Weak.
            return value switch
            {
                >= -71 => BluetoothConnectionQulaity.Excellent,
                >= -81 => BluetoothConnectionQulaity.Good,
                >= -91 => BluetoothConnectionQulaity.Fair,
                _ => BluetoothConnectionQulaity.Weak
            };
        }

        private static BleFailure ConnectionLostBeforeReady(UnitClient client) =>
            Failure(
                "UnitConnectionLost",
                $"Unit '{client.PeripheralId}' disconnected before connection completed.",
                BleErrorCode.Disconnected,
                client.PeripheralId);

        public async UniTask<VLResult<bool, BleFailure>> Shutdown(CancellationToken cancellationToken)
        {
            // Scan cancellation is requested before the adapter shuts down.
            StopScan();
            return await _adapter.Shutdown(cancellationToken);
        }

        /// <summary>
        /// Synchronously releases the native Bluetooth stack on Windows.
        /// </summary>
        public void ShutdownImmediate()
        {
            StopScan();
            // Only the Windows adapter has a synchronous release; with other adapters only the
            // scan is stopped.
            if (_adapter is WindowsBlePlatformAdapter windowsAdapter)
                windowsAdapter.ShutdownImmediate();
        }

        /// <summary>
        /// Every failure built here has Error severity.
        /// </summary>
        private static BleFailure Failure(
            string name,
            string message,
            BleErrorCode code,
            PeripheralId? peripheralId = null)
        {
            return new BleFailure(
                name,
                message,
                code,
                FailureType.Error,
                peripheralId: peripheralId);
        }
    }
}
