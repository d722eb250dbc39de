/*
 * Connects the two Bluetooth units, VLM and VLS, held by the Devices singleton and keeps them
 * connected afterwards. Connect disconnects everything, stores the new addresses, tries each
 * wanted unit up to three times and returns a failure naming whichever unit did not connect. On
 * success it wires a connection modal to a retry action and a return-to-home action, and
 * subscribes a connection-loss handler that reconnects a dropped unit through ReconnectToDevice.
 * Static fields hold the modal, the current recovery cancellation source and the subscribed
 * handler. BeginConnectionRecovery cancels any earlier session, and IsConnectionRecoveryCurrent
 * lets async work from an older session stop after each await.
 */
using System;
using System.Threading;
using API.Bluetooth;
using API.DeviceService;
using Cysharp.Threading.Tasks;
using Libraries;
using Libraries.TelmeZaAlgorithms;
using Models;
using UI.Widgets.ConnectionModal;
using UnityEngine;

namespace API.DeviceService
{
    public static class DevicesService
    {
        /// <summary>
        /// Replaced on every Connect call: a plain modal until the first connect succeeds, then one
        /// wired to retry and home.
        /// </summary>
        private static ConnectionModal connectionModal;
        /// <summary>
        /// Source of the live recovery session; replacing or clearing it makes every token handed
        /// out earlier stop counting as current.
        /// </summary>
        private static CancellationTokenSource connectionRecoveryCancellation;
        /// <summary>
        /// Kept so the exact delegate can later be removed from UnitBleService.ConnectionLost.
        /// </summary>
        private static Action<UnitClient, BleDisconnection> bluetoothConnectionLossHandler;

        /// <summary>
        /// Returns (VLM connected, VLS connected) and binds each new client to its device model.
        /// Anything other than exactly two entries yields (false, false). Null entries and blank
        /// addresses are skipped, which leaves that flag false. The flags are chosen by
        /// device.Type, not by array position.
        /// </summary>
        private static async UniTask<(bool, bool)> ConnectToDiscoveredDevices(Device[] devices,
            CancellationToken? cancelConnection = null, int connectionAttempts = 3)
        {
            if (devices.Length != 2)
                return (false, false);

            bool isVlmConnected = false;
            bool isVlsConnected = false;

            foreach (Device device in devices)
            {
                // Cancellation is checked before each device, so the second unit is not attempted
                // once cancelled.
                if (cancelConnection?.IsCancellationRequested == true)
                    break;

                if (device == null || string.IsNullOrWhiteSpace(device.Address))
                    continue;

                var peripheralId = new PeripheralId(device.Address);
                UnitClient connectedClient = null;
                bool connected = false;
                int attemptsCount = 0;

                // The do-while always makes at least one attempt; with the default of 3 and every
                // try failing, attemptsCount goes 1, 2, 3 and the loop ends.
                do
                {
                    VLResult<UnitClient, BleFailure> connectionResult = await UnitBleService.Instance.ConnectUnit(
                        ToUnitRole(device.Type),
                        peripheralId,
                        cancelConnection ?? CancellationToken.None);
                    // A failed result leaves connectedClient unset and its failure is discarded;
                    // only success or failure matters here.
                    connected = connectionResult.TryPick(out connectedClient, out _);
                    ++attemptsCount;

                } while (!connected && (cancelConnection?.IsCancellationRequested != true) &&
                         attemptsCount < connectionAttempts);

                // On cancellation a client that has just connected is disconnected instead of
                // bound. The loop then ends and returns the flags set so far, which may still
                // report the first unit as connected.
                if (cancelConnection?.IsCancellationRequested == true)
                {
                    if (connected)
                        await connectedClient.Disconnect(CancellationToken.None);
                    break;
                }

                if (connected)
                    device.BindClient(connectedClient);

                // Any type other than Vlm is recorded as the VLS result.
                if (device.Type == VlDeviceType.Vlm)
                {
                    isVlmConnected = connected;
                }
                else
                {
                    isVlsConnected = connected;
                }

            }

            return (isVlmConnected, isVlsConnected);
        }

        /// <summary>
        /// Every value other than Vlm maps to Vls, including Both.
        /// </summary>
        private static UnitRole ToUnitRole(VlDeviceType deviceType) =>
            deviceType == VlDeviceType.Vlm
                ? UnitRole.Vlm
                : UnitRole.Vls;

        private static VlDeviceType ToDeviceType(UnitRole role) =>
            role == UnitRole.Vlm
                ? VlDeviceType.Vlm
                : VlDeviceType.Vls;

        /// <summary>
        /// Strips ':' and '-', keeps at most the last 10 characters and upper-cases them. For
        /// example, "aa:bb:cc:dd:ee:ff" becomes "aabbccddeeff", which is 12 characters long, so the
        /// result is "BBCCDDEEFF". A blank address gives an empty string.
        /// </summary>
        public static string FormatUnitId(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return string.Empty;

            string normalized = address.Replace(":", string.Empty).Replace("-", string.Empty);
            return normalized.Length <= 10
                ? normalized.ToUpperInvariant()
                : normalized.Substring(normalized.Length - 10).ToUpperInvariant();
        }

        private static void RegisterBluetoothConnectionLossHandler(
            Action<UnitClient, BleDisconnection> handler)
        {
            // Unsubscribing first keeps at most one handler attached to ConnectionLost.
            UnregisterBluetoothConnectionLossHandler();
            bluetoothConnectionLossHandler = handler;
            UnitBleService.Instance.ConnectionLost += bluetoothConnectionLossHandler;
        }

        private static void UnregisterBluetoothConnectionLossHandler()
        {
            if (bluetoothConnectionLossHandler == null)
                return;

            UnitBleService.Instance.ConnectionLost -= bluetoothConnectionLossHandler;
            bluetoothConnectionLossHandler = null;
        }

        /// <summary>
        /// Ends automatic recovery completely: in-flight recovery work is cancelled and dropped
        /// connections are no longer handled.
        /// </summary>
        public static void StopConnectionRecovery()
        {
            CancelConnectionRecovery();
            UnregisterBluetoothConnectionLossHandler();
        }

        private static CancellationToken BeginConnectionRecovery(CancellationToken cancellationToken)
        {
            CancelConnectionRecovery();
            // The linked source is cancelled when either the caller's token or this service
            // cancels it.
            connectionRecoveryCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            return connectionRecoveryCancellation.Token;
        }

        private static void CancelConnectionRecovery()
        {
            // The field is cleared before Cancel runs, so any code triggered by the cancellation
            // already finds no current session.
            CancellationTokenSource recoveryCancellation = connectionRecoveryCancellation;
            connectionRecoveryCancellation = null;
            if (recoveryCancellation == null)
                return;

            recoveryCancellation.Cancel();
            recoveryCancellation.Dispose();
        }

        /// <summary>
        /// True only while the token belongs to the live source and is not cancelled. A newer
        /// retry, StopConnectionRecovery or caller cancellation therefore makes older async work
        /// return early.
        /// </summary>
        private static bool IsConnectionRecoveryCurrent(CancellationToken cancellationToken) =>
            connectionRecoveryCancellation != null &&
            connectionRecoveryCancellation.Token == cancellationToken &&
            !cancellationToken.IsCancellationRequested;

        /// <summary>
        /// A null address means that unit is not wanted. Returns None on success, otherwise a
        /// BluetoothConnectionError naming Vlm, Vls or Both. When both addresses are null, nothing
        /// is attempted and the call still succeeds.
        /// </summary>
        public static async UniTask<VLOption<Failure>> Connect(string vlsAddress, string vlmAddress,
            CancellationToken cancelConnection, Action switchStateToHome)
        {
            connectionModal = new ConnectionModal();
            Devices devices = Devices.Instance;

            // This also stops recovery from any earlier Connect before the addresses are
            // overwritten.
            await Disconnect();
            devices.VLM.Address = vlmAddress;
            devices.VLS.Address = vlsAddress;

            // A null slot marks an unwanted unit. An empty, non-null address still fills its slot
            // but is skipped during connection, so it is reported as failed.
            Device[] discoveredDevices = new Device[2];
            discoveredDevices[0] = devices.VLM.Address != null ? devices.VLM : null;
            discoveredDevices[1] = devices.VLS.Address != null ? devices.VLS : null;

            bool vlmShouldNotConnect = discoveredDevices[0] == null;
            bool vlsShouldNotConnect = discoveredDevices[1] == null;

            // CurrentDevice is set to the single wanted unit; when both or neither are wanted, it
            // is null.
            devices.CurrentDevice =
                !vlmShouldNotConnect && vlsShouldNotConnect ? devices.VLM :
                    vlmShouldNotConnect && !vlsShouldNotConnect ? devices.VLS : null;

            (bool vlmConnected, bool vlsConnected) =
                await ConnectToDiscoveredDevices(discoveredDevices, cancelConnection);

            Debug.Log(vlmConnected & vlsConnected);

            // A unit counts as satisfied when it connected or was not wanted; if neither unit is
            // satisfied, the error names Both.
            if (!(vlmConnected || vlmShouldNotConnect) && !(vlsConnected || vlsShouldNotConnect))
                return new BluetoothConnectionError("Can't connect to both devices", FailureType.Error,
                    VlDeviceType.Both);
            else if (!(vlmConnected || vlmShouldNotConnect) || !(vlsConnected || vlsShouldNotConnect))
            {
                // Reached when exactly one wanted unit failed; if VLM connected or is not wanted,
                // the failed one is VLS, otherwise VLM.
                VlDeviceType device = vlmConnected || vlmShouldNotConnect
                    ? VlDeviceType.Vls
                    : VlDeviceType.Vlm;

                return new BluetoothConnectionError($"Can't connect to {device}", FailureType.Error, device);
            }

            // Captured by the local functions below: the token of the session they belong to, and
            // a flag that keeps the loss handler quiet while a manual retry runs.
            CancellationToken recoveryCancellation;
            bool isManualRetryRunning;

            connectionModal = new ConnectionModal(
                onRetry: () => RetryConnection().Forget(),
                onHome: () => ResetToScan().Forget(),
                styleRes: "ModalConfirm");

            // Starts a new recovery session, which cancels any older retry or reconnect, then
            // reconnects both wanted units and runs startup commands. The modal ends up Failed or
            // fades out. After each await the session is checked again so a newer session wins.
            async UniTaskVoid RetryConnection()
            {
                CancellationToken retryCancellation = BeginConnectionRecovery(cancelConnection);
                // Updating the captured token lets the loss handler follow this new session.
                recoveryCancellation = retryCancellation;
                isManualRetryRunning = true;
                connectionModal.SetStage(ConnectionModal.Stage.Connecting);

                try
                {
                    // The loss handler stays registered so automatic recovery continues after the
                    // retry.
                    await Disconnect(unregisterConnectionLossHandler: false);
                    if (!IsConnectionRecoveryCurrent(retryCancellation))
                        return;

                    (bool vlmConnected, bool vlsConnected) =
                        await ConnectToDiscoveredDevices(discoveredDevices, retryCancellation);
                    if (!IsConnectionRecoveryCurrent(retryCancellation))
                        return;

                    // Failed when no wanted unit connected; startup commands only when every
                    // wanted unit connected; Failed again when just one of them is missing.
                    if (!(vlmConnected || vlmShouldNotConnect) && !(vlsConnected || vlsShouldNotConnect))
                        connectionModal.SetStage(ConnectionModal.Stage.Failed);
                    else if ((vlmConnected || vlmShouldNotConnect) && (vlsConnected || vlsShouldNotConnect))
                    {
                        VLResult<bool, Failure> startupCommandsResult =
                            await devices.RunStartupCommands(retryCancellation);
                        if (startupCommandsResult.TryError(out Failure failure))
                        {
                            // A startup failure drops the connections again instead of leaving a
                            // half-initialised pair.
                            await Disconnect(unregisterConnectionLossHandler: false);
                            connectionModal.SetStage(ConnectionModal.Stage.Failed);
                            return;
                        }

                        await connectionModal.FadeOut();
                    }
                    else
                        connectionModal.SetStage(ConnectionModal.Stage.Failed);
                }
                finally
                {
                    // Cleared even on early return or exception, so automatic reconnects resume
                    // afterwards.
                    isManualRetryRunning = false;
                }
            }

            async UniTaskVoid ResetToScan()
            {
                // The default Disconnect also stops recovery and unsubscribes the loss handler
                // before returning to the home state.
                await Disconnect();
                await connectionModal.FadeOut();
                switchStateToHome();
            }

            // Reacts to a unit dropping while the session is current. UnbindClient returning false
            // means the client was not the one bound to the model, and the event is ignored. The
            // token is read once before awaiting, so the later check can detect that a newer
            // session replaced this one.
            async void OnDeviceDisconnected(UnitClient client, BleDisconnection disconnection)
            {
                VlDeviceType deviceType = ToDeviceType(client.Role);
                Device deviceModel = deviceType == VlDeviceType.Vlm ? Devices.Instance.VLM : Devices.Instance.VLS;

                if (!deviceModel.UnbindClient(client))
                    return;

                CancellationToken operationRecoveryCancellation = recoveryCancellation;

                if (isManualRetryRunning || !IsConnectionRecoveryCurrent(operationRecoveryCancellation))
                    return;

                // FadeIn is not awaited; the reconnect starts at once.
                connectionModal.FadeIn();
                VLResult<string, Failure> connectedDeviceResult = await ReconnectToDevice(
                    disconnection.Failure != null
                        ? Failure.ToFailureString(disconnection.Failure)
                        : $"Device with address {disconnection.PeripheralId} has been disconnected",
                    deviceType,
                    operationRecoveryCancellation);
                if (!IsConnectionRecoveryCurrent(operationRecoveryCancellation))
                    return;

                // After a successful reconnect the modal fades out only once every wanted unit is
                // connected; a failed reconnect shows the Failed stage.
                if (connectedDeviceResult.TryPick(out string _, out Failure failure))
                {
                    if (IsBothDevicesConnected())
                        await connectionModal.FadeOut();
                }
                else
                    connectionModal.SetStage(ConnectionModal.Stage.Failed);
            }

            // Unwanted units count as connected.
            bool IsBothDevicesConnected() =>
                (vlmShouldNotConnect || devices.VLM.IsConnected) &&
                (vlsShouldNotConnect || devices.VLS.IsConnected);

            // The session token is assigned before the handler is subscribed, so the handler never
            // reads it unset.
            recoveryCancellation = BeginConnectionRecovery(cancelConnection);
            isManualRetryRunning = false;
            RegisterBluetoothConnectionLossHandler(OnDeviceDisconnected);
            return new OneOf.Types.None();
        }

        /// <summary>
        /// Acts only when UnitBleService has a selected client for the role and that client is
        /// Disconnected; otherwise it returns an error. It makes up to three Reconnect attempts,
        /// binds the new client and runs that device's startup commands. On success it returns the
        /// cause text with a prefix.
        /// </summary>
        public static async UniTask<VLResult<string, Failure>> ReconnectToDevice(string cause,
            VlDeviceType deviceType, CancellationToken cancellationToken)
        {
            UnitRole role = ToUnitRole(deviceType);
            UnitBleService unitBleService = UnitBleService.Instance;

            if (!unitBleService.TryGetSelectedClient(role, out UnitClient currentClient) ||
                currentClient.State != UnitClientState.Disconnected)
            {
                return new BluetoothError("Doesn't need reconnection or reconnecting right now",
                    FailureType.Error);
            }

            Device device = deviceType == VlDeviceType.Vlm ? Devices.Instance.VLM : Devices.Instance.VLS;
            int connectionAttempts = 3;
            int attemptsCount = 0;
            UnitClient connectedClient = null;
            // As in ConnectToDiscoveredDevices, at least one attempt is made, and cancellation
            // stops further attempts.
            bool connected;
            do
            {
                var connectionResult = await unitBleService.Reconnect(role, cancellationToken);
                connected = connectionResult.TryPick(out connectedClient, out _);
                ++attemptsCount;

            } while (!connected && !cancellationToken.IsCancellationRequested && attemptsCount < connectionAttempts);

            if (!connected)
            {
                return new BluetoothConnectionError($"Can't connect to {deviceType}", FailureType.Error,
                    deviceType);
            }

            device.BindClient(connectedClient);
            // If startup fails, the client is unbound and disconnected, and the startup failure is
            // returned instead of a connection error.
            if ((await Devices.RunStartupCommands(device, cancellationToken)).TryError(out Failure startupFailure))
            {
                device.UnbindClient(connectedClient);
                await connectedClient.Disconnect(CancellationToken.None);
                return startupFailure;
            }

            return "Reconnection cause: " + cause;
        }

        /// <summary>
        /// By default this also ends recovery; the retry path passes false to keep the loss handler
        /// subscribed.
        /// </summary>
        public static async UniTask Disconnect(bool unregisterConnectionLossHandler = true)
        {
            if (unregisterConnectionLossHandler)
                StopConnectionRecovery();

            // The bound clients are read before the service disconnects, so the same clients are
            // checked afterwards. A client that is still not Disconnected stays bound.
            UnitClient vlmClient = Devices.Instance.VLM.Client;
            UnitClient vlsClient = Devices.Instance.VLS.Client;

            await UnitBleService.Instance.Disconnect(CancellationToken.None);

            if (vlmClient == null || vlmClient.State == UnitClientState.Disconnected)
                Devices.Instance.VLM.UnbindClient(vlmClient);
            if (vlsClient == null || vlsClient.State == UnitClientState.Disconnected)
                Devices.Instance.VLS.UnbindClient(vlsClient);
        }
    }
}
