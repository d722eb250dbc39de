/*
 * Sends commands to one measuring unit over a shared BLE connection and collects its reply from
 * notifications. Each outgoing command gets a role prefix byte and is written to one
 * characteristic. Send registers a single PendingResponse, which HandleNotification fills with
 * bytes from matching notifications, while a timer polled each frame races it. Only one reply is
 * awaited at a time, because each Send replaces the shared pending slot. Close detaches the
 * handler and fails any waiting Send, and from then on every send returns a disconnected failure.
 */
using API.Bluetooth;
using API.CommandProtocol;
using Cysharp.Threading.Tasks;
using Libraries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace API.DeviceService
{
    /// <summary>
    /// Failure for a device whose unit client is absent or not usable. Any code other than
    /// ClientNotBound gets the not-ready id and message, which reads the client's peripheral id.
    /// device must not be null, since its Type is read in both branches.
    /// </summary>
    public sealed class UnitConnectionFailure : Failure
    {
        public UnitConnectionErrorCode Code { get; }
        public Libraries.TelmeZaAlgorithms.VlDeviceType DeviceType { get; }
        public UnitClientState? ClientState { get; }

        public UnitConnectionFailure(UnitConnectionErrorCode code, Models.Device device, UnitClient client = null)
            : base(
                code == UnitConnectionErrorCode.ClientNotBound ? "UnitClientNotBound" : "UnitClientNotReady",
                code == UnitConnectionErrorCode.ClientNotBound
                    ? $"Device '{device.Type}' has no bound unit client."
                    : $"Unit '{client?.PeripheralId}' for device '{device.Type}' is not ready.",
                FailureType.Error)
        {
            Code = code;
            DeviceType = device.Type;
            // Null when no client was passed, as in the not-bound case.
            ClientState = client?.State;
        }
    }

    /// <summary>
    /// Failure for a feature the unit firmware can't serve. UnknownFirmware is only a Warning; any
    /// other code is an Error that names the known firmware version.
    /// </summary>
    public sealed class UnitFeatureFailure : Failure
    {
        public UnitFeatureErrorCode Code { get; }
        public UnitFeature Feature { get; }
        public UnitRole Role { get; }
        public Models.DeviceFirmwareVersion FirmwareVersion { get; }

        public UnitFeatureFailure(
            UnitFeatureErrorCode code,
            UnitFeature feature,
            UnitRole role,
            Models.DeviceFirmwareVersion firmwareVersion)
            : base(
                code == UnitFeatureErrorCode.UnknownFirmware ? "UnknownFirmware" : "NotSupportedFeature",
                code == UnitFeatureErrorCode.UnknownFirmware
                    ? $"Firmware version for '{role}' is unknown. Feature '{feature}' cannot be used safely."
                    : $"Feature '{feature}' is not supported by '{role}' firmware '{firmwareVersion}'.",
                code == UnitFeatureErrorCode.UnknownFirmware ? FailureType.Warning : FailureType.Error)
        {
            Code = code;
            Feature = feature;
            Role = role;
            FirmwareVersion = firmwareVersion;
        }
    }

    internal sealed class BleUnitCommandTransport : IUnitCommandTransport
    {
        private const byte VLM_COMMAND_PREFIX = 0x83;
        private const byte VLS_COMMAND_PREFIX = 0x84;

        private readonly IBleConnection _connection;
        private readonly PeripheralId _peripheralId;
        private readonly UnitRole _role;
        private readonly BleCharacteristicId _characteristic;

        /// <summary>
        /// Slot for the one reply currently awaited. Send sets it, HandleNotification fills it and
        /// AbortPending completes it early. A second Send overwrites it, so the earlier Send no
        /// longer collects bytes and ends by its own timeout.
        /// </summary>
        private PendingResponse _pendingResponse;
        private bool _isClosed;

        public PeripheralId PeripheralId => _peripheralId;
        public UnitRole Role => _role;

        public BleUnitCommandTransport(
            IBleConnection connection,
            PeripheralId peripheralId,
            UnitRole role,
            BleCharacteristicId characteristic)
        {
            _connection = connection ?? throw new ArgumentNullException(nameof(connection));
            _peripheralId = peripheralId;
            _role = role;
            _characteristic = characteristic;
            // Close is the only place that unsubscribes, so a transport that is never closed stays
            // attached to the connection.
            _connection.NotificationReceived += HandleNotification;
        }

        public async UniTask<VLResult<byte[], Failure>> Send(
            Command command,
            int expectedResponseDataLength,
            int timeoutMs,
            CancellationToken cancellationToken)
        {
            if (_isClosed)
                return DisconnectedFailure();
            if (cancellationToken.IsCancellationRequested)
                return CancelledFailure();

            // The reply is expected to carry two bytes beyond the data length. For example, a data
            // length of 9 completes at 11 collected bytes, or earlier if an error status arrives
            // as exactly two bytes.
            var pending = new PendingResponse(expectedResponseDataLength + 2);
            // Registered before the write, so a notification that arrives while the write is still
            // awaited is not dropped.
            _pendingResponse = pending;

            try
            {
                // The write uses CancellationToken.None, so the caller's token is checked only
                // before the write and after the wait, not while either runs.
                var writeResult = await _connection.Write(
                    _characteristic,
                    CreatePayload(command),
                    BleWritePreference.WithResponse,
                    CancellationToken.None);

                // A failed write returns its failure directly; the finally block still clears the
                // pending slot.
                if (writeResult.TryPick(out var _, out var writeFailure) == false)
                    return writeFailure;

                // This source only stops the timeout loop. The caller's token is not linked to it,
                // so cancelling does not end the wait early.
                using var stopTimeoutWait = new CancellationTokenSource();
                var firstResult = await UniTask.WhenAny(
                    pending.Completion.Task,
                    WaitForTimeout(timeoutMs, stopTimeoutWait.Token));

                // Stops the polling loop once the reply has won; the loop exits on its next frame
                // with a cancelled result that nobody reads.
                stopTimeoutWait.Cancel();
                // A cancellation requested during the wait takes priority, and the reply or
                // timeout that already arrived is discarded.
                if (cancellationToken.IsCancellationRequested)
                    return CancelledFailure();

                // Index 0 is the reply, which is bytes or an AbortPending failure; index 1 is the
                // timeout failure.
                return firstResult.winArgumentIndex == 0
                    ? firstResult.result1
                    : firstResult.result2;
            }
            finally
            {
                // Clears the slot only if no later Send has replaced it, so this Send doesn't drop
                // another Send's pending reply.
                if (ReferenceEquals(_pendingResponse, pending))
                    _pendingResponse = null;
            }
        }

        /// <summary>
        /// No reply is registered here. Any notification this write triggers is appended to a Send
        /// that happens to be waiting, and is otherwise ignored.
        /// </summary>
        public async UniTask<VLOption<Failure>> SendWithoutResponse(Command command, CancellationToken cancellationToken)
        {
            if (_isClosed)
                return DisconnectedFailure();

            // Unlike Send, the caller's token is passed into the write.
            var result = await _connection.Write(
                _characteristic,
                CreatePayload(command),
                BleWritePreference.WithoutResponse,
                cancellationToken);

            return result.TryPick(out _, out var failure)
                ? new OneOf.Types.None()
                : failure;
        }

        /// <summary>
        /// Completes the waiting Send with the given failure. TrySetResult leaves an already
        /// completed reply unchanged, and with nothing pending the call does nothing.
        /// </summary>
        public void AbortPending(Failure failure)
        {
            _pendingResponse?.Completion.TrySetResult(failure);
        }

        /// <summary>
        /// Only the first call unsubscribes and aborts; later calls and their failures are ignored.
        /// </summary>
        public void Close(Failure failure)
        {
            if (_isClosed)
                return;

            _isClosed = true;
            _connection.NotificationReceived -= HandleNotification;
            AbortPending(failure);
        }

        private void HandleNotification(BleNotification notification)
        {
            // Notifications from other peripherals or characteristics on the connection are
            // skipped, so only this unit's command characteristic feeds the reply.
            if (notification.PeripheralId != _peripheralId || notification.Characteristic != _characteristic)
                return;

            _pendingResponse?.Append(notification.Payload);
        }

        /// <summary>
        /// Builds the wire frame: one prefix byte followed by the command bytes, so a 5-byte
        /// command becomes 6 bytes.
        /// </summary>
        private byte[] CreatePayload(Command command)
        {
            var payload = command.AsBytes().ToArray();
            var commandWithPrefix = new byte[payload.Length + 1];
            // The first byte picks the target unit: the VLM gets one prefix and every
            // other role the other.
            commandWithPrefix[0] = _role == UnitRole.Vlm ? VLM_COMMAND_PREFIX : VLS_COMMAND_PREFIX;
            Array.Copy(payload, 0, commandWithPrefix, 1, payload.Length);
            return commandWithPrefix;
        }

        /// <summary>
        /// Checks the wall clock once per frame, so the timeout fires on the first frame after
        /// timeoutMs has passed. A timeoutMs of zero or less fails on the first check, before any
        /// frame wait. Returns a cancelled failure if stopWaiting is set first.
        /// </summary>
        private async UniTask<VLResult<byte[], Failure>> WaitForTimeout(int timeoutMs, CancellationToken stopWaiting)
        {
            var startedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            while (stopWaiting.IsCancellationRequested == false)
            {
                var elapsedMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAtMs;
                if (elapsedMs >= timeoutMs)
                {
                    return new BleFailure(
                        "UnitCommandTimeout",
                        $"Unit '{_peripheralId}' did not return a command response.",
                        BleErrorCode.Timeout,
                        FailureType.Error,
                        _peripheralId,
                        _characteristic);
                }

                await UniTask.NextFrame();
            }

            return CancelledFailure();
        }

        /// <summary>
        /// A Warning rather than an Error, and without the characteristic, unlike the disconnected
        /// and timeout failures.
        /// </summary>
        private BleFailure CancelledFailure()
            {
                return new BleFailure(
                    "UnitOperationCancelled",
                    $"Operation with unit '{_peripheralId}' was cancelled.",
                    BleErrorCode.Cancelled,
                    FailureType.Warning,
                    _peripheralId);
            }

        private BleFailure DisconnectedFailure()
        {
            return new BleFailure(
                "UnitDisconnected",
                $"Unit '{_peripheralId}' is disconnected.",
                BleErrorCode.Disconnected,
                FailureType.Error,
                _peripheralId,
                _characteristic);
        }

        /// <summary>
        /// Collects notification bytes for one Send and completes it once. Appends after completion
        /// still grow the list, but TrySetResult ignores them.
        /// </summary>
        private sealed class PendingResponse
        {
            private readonly int _expectedLength;
            private readonly List<byte> _bytes;

            public UniTaskCompletionSource<VLResult<byte[], Failure>> Completion { get; } = new UniTaskCompletionSource<VLResult<byte[], Failure>>();

            public PendingResponse(int expectedLength)
            {
                _expectedLength = expectedLength;
                _bytes = new List<byte>(expectedLength);
            }

            public void Append(byte[] bytes)
            {
                if (bytes == null || bytes.Length == 0)
                    return;

                _bytes.AddRange(bytes);
                // && binds before ||. The reply completes when exactly two bytes are held and the
                // first reads as an error status, or when the expected length is reached. The
                // error shortcut applies only if the total after an append is exactly two, so a
                // first notification of three or more bytes must reach the full length.
                var hasResponse = _bytes.Count == 2 && new CommandStatus(_bytes[0], true).IsError || _bytes.Count >= _expectedLength;
                if(hasResponse == false)
                    return;

                // Returns a copy of everything collected, including the two extra bytes and any
                // bytes beyond the expected length.
                Completion.TrySetResult(_bytes.ToArray());
            }
        }
    }
}
