/*
 * Runs one unit's link and sends commands through whichever transport it currently holds. Connect
 * stamps each attempt with _connectionVersion and checks the stamp after each await. Disconnect
 * and HandleDisconnected bump the same counter, so a Connect that resumes after either gives up.
 * The send methods forward to the transport only in the Ready state and otherwise return a
 * not-ready failure. Connect and Disconnect report failures as BleFailure values in their results.
 */
using System;
using System.Threading;
using API.Bluetooth;
using API.CommandProtocol;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.DeviceService
{
    /// <summary>
    /// One laser unit. Over Bluetooth it goes Disconnected → Connecting → Discovering → Subscribing
    /// → Ready and commands travel through a BleUnitCommandTransport; over a given transport (the
    /// simulated units) it is Ready from the start.
    /// </summary>
    public sealed class UnitClient
    {
        /// <summary>
        /// The unit's command service and characteristic. These values are chosen here: the source
        /// names no UUIDs. Full form, because the adapters report notifications in full form.
        /// </summary>
        public const string UNIT_SERVICE_UUID = "0000FFE0-0000-1000-8000-00805F9B34FB";
        public const string UNIT_CHARACTERISTIC_UUID = "0000FFE1-0000-1000-8000-00805F9B34FB";

        /// <summary>
        /// The same characteristic id is used for discovery, for subscription and for the
        /// transport.
        /// </summary>
        private static readonly BleCharacteristicId UnitCharacteristic =
            new BleCharacteristicId(UNIT_SERVICE_UUID, UNIT_CHARACTERISTIC_UUID);

        /// <summary>
        /// Null for a client built over a given transport.
        /// </summary>
        private readonly IBlePlatformAdapter _adapter;
        /// <summary>
        /// Holds the link only after the adapter has connected for the current attempt. Disconnect,
        /// HandleDisconnected and Abandon clear it.
        /// </summary>
        private IBleConnection _connection;
        private IUnitCommandTransport _transport;
        /// <summary>
        /// Bumped by Disconnect and by a lost link, so a Connect still in flight sees that it was
        /// overtaken.
        /// </summary>
        private int _connectionVersion;

        public PeripheralId PeripheralId { get; }
        public UnitRole Role { get; }
        public UnitClientState State { get; private set; }

        /// <summary>
        /// Raised when an established link drops without Disconnect being called.
        /// </summary>
        public event Action<BleDisconnection> ConnectionLost;

        public UnitClient(IBlePlatformAdapter adapter, PeripheralId peripheralId, UnitRole role)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            PeripheralId = peripheralId;
            Role = role;
            State = UnitClientState.Disconnected;
        }

        public UnitClient(IUnitCommandTransport transport)
        {
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            PeripheralId = transport.PeripheralId;
            Role = transport.Role;
            // A client built over a transport is Ready at once and keeps _adapter null.
            State = UnitClientState.Ready;
        }

        public async UniTask<VLResult<bool, BleFailure>> Connect(CancellationToken cancellationToken)
        {
            // Ready answers true without doing anything. A second Connect while one is still
            // running falls into the invalid-state branch below.
            if (State == UnitClientState.Ready)
                return true;

            // A client over a given transport cannot be reconnected once it was disconnected.
            if (_adapter == null || State != UnitClientState.Disconnected)
                return InvalidStateFailure($"Unit '{PeripheralId}' cannot connect from state {State}.");

            // If the counter was 2, this attempt owns 3. A Disconnect during any await raises the
            // counter to 4, and the version checks below then see the mismatch.
            int version = ++_connectionVersion;
            State = UnitClientState.Connecting;

            var connectResult = await _adapter.Connect(PeripheralId, cancellationToken);
            if (!connectResult.TryPick(out IBleConnection connection, out BleFailure failure))
            {
                // State is reset only if this attempt is still current. Otherwise the call that
                // overtook it has already set the state.
                if (version == _connectionVersion)
                    State = UnitClientState.Disconnected;
                return failure;
            }

            if (version != _connectionVersion)
            {
                // A link that arrives after this attempt was overtaken is closed at once.
                // CancellationToken.None keeps the caller's cancellation from stopping that close.
                await connection.Disconnect(CancellationToken.None);
                return OvertakenFailure();
            }

            _connection = connection;
            // Subscribing before discovery means a drop during the later steps reaches
            // HandleDisconnected. That bumps the version, so the next check reports the attempt as
            // overtaken; ConnectionLost is not raised because the client was not yet Ready.
            connection.Disconnected += HandleDisconnected;

            State = UnitClientState.Discovering;
            var discoverResult = await connection.DiscoverRequiredCharacteristics(new[] { UnitCharacteristic }, cancellationToken);
            if (!discoverResult.TryPick(out _, out failure))
            {
                if (version == _connectionVersion)
                    await Abandon(connection);
                return failure;
            }
            if (version != _connectionVersion)
                return OvertakenFailure();

            State = UnitClientState.Subscribing;
            var subscribeResult = await connection.Subscribe(UnitCharacteristic, cancellationToken);
            // An accepted flag of false also counts as not subscribed. In that case the ?? below
            // supplies UnitSubscribeFailed whenever failure holds null.
            bool subscribed = subscribeResult.TryPick(out bool accepted, out failure) && accepted;
            // The overtaken check runs only after a successful subscribe. A failed subscribe on an
            // overtaken attempt returns its failure without abandoning the link.
            if (subscribed && version != _connectionVersion)
                return OvertakenFailure();
            if (!subscribed)
            {
                if (version == _connectionVersion)
                    await Abandon(connection);
                return failure ?? new BleFailure(
                    "UnitSubscribeFailed",
                    $"Unit '{PeripheralId}' did not accept the subscription.",
                    BleErrorCode.GattFailure,
                    FailureType.Error,
                    PeripheralId,
                    UnitCharacteristic);
            }

            // The transport exists only once all three steps have succeeded, so the send methods
            // cannot reach a half-set-up link.
            _transport = new BleUnitCommandTransport(connection, PeripheralId, Role, UnitCharacteristic);
            State = UnitClientState.Ready;
            return true;
        }

        /// <summary>
        /// Ends the link (or the given transport) on request; ConnectionLost is not raised. A
        /// disconnected client answers true.
        /// </summary>
        public async UniTask<VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken = default)
        {
            if (State == UnitClientState.Disconnected)
                return true;

            // Bumping the counter makes any Connect still in flight treat itself as overtaken.
            _connectionVersion++;
            State = UnitClientState.Disconnecting;

            // Both fields are taken and cleared before any await. A drop during the close then
            // finds _connection null in HandleDisconnected and returns early, so ConnectionLost is
            // not raised.
            IBleConnection connection = _connection;
            IUnitCommandTransport transport = _transport;
            _connection = null;
            _transport = null;

            // A client built over a transport only closes that transport, with a warning, and
            // reports true.
            transport?.Close(new BleFailure(
                "UnitDisconnected",
                $"Unit '{PeripheralId}' was disconnected.",
                BleErrorCode.Disconnected,
                FailureType.Warning,
                PeripheralId));

            VLResult<bool, BleFailure> result = true;
            if (connection != null)
            {
                connection.Disconnected -= HandleDisconnected;
                // The result of closing the link is returned as is. The state becomes Disconnected
                // whether that close succeeded or not.
                result = await connection.Disconnect(cancellationToken);
            }

            State = UnitClientState.Disconnected;
            return result;
        }

        public UniTask<VLResult<byte[], Failure>> SendCommand(
            Command command,
            int responseDataLength,
            int timeoutMs,
            CancellationToken cancellationToken)
        {
            if (State != UnitClientState.Ready || _transport == null)
                return UniTask.FromResult<VLResult<byte[], Failure>>(NotReadyFailure());

            return _transport.Send(command, responseDataLength, timeoutMs, cancellationToken);
        }

        public UniTask<VLOption<Failure>> SendCommandWithoutResponse(Command command, CancellationToken cancellationToken)
        {
            if (State != UnitClientState.Ready || _transport == null)
                return UniTask.FromResult<VLOption<Failure>>(NotReadyFailure());

            return _transport.SendWithoutResponse(command, cancellationToken);
        }

        private void HandleDisconnected(BleDisconnection disconnection)
        {
            IBleConnection connection = _connection;
            if (connection == null)
                return;

            // Ready is recorded before anything changes, so ConnectionLost fires only for a link
            // that had finished connecting.
            bool wasReady = State == UnitClientState.Ready;
            connection.Disconnected -= HandleDisconnected;
            _connection = null;
            _connectionVersion++;

            IUnitCommandTransport transport = _transport;
            _transport = null;
            // The failure carried by the drop is preferred. UnitConnectionLost is used only when
            // the drop carries none.
            transport?.Close(disconnection.Failure ?? new BleFailure(
                "UnitConnectionLost",
                $"Unit '{PeripheralId}' lost its connection.",
                BleErrorCode.Disconnected,
                FailureType.Error,
                PeripheralId));

            State = UnitClientState.Disconnected;
            if (wasReady)
                ConnectionLost?.Invoke(disconnection);
        }

        /// <summary>
        /// Drops a half-set-up link after a failed step of Connect.
        /// </summary>
        private async UniTask Abandon(IBleConnection connection)
        {
            connection.Disconnected -= HandleDisconnected;
            // _connection is cleared only if it still refers to this link.
            if (ReferenceEquals(_connection, connection))
                _connection = null;

            await connection.Disconnect(CancellationToken.None);
            State = UnitClientState.Disconnected;
        }

        private BleFailure NotReadyFailure()
        {
            // The error code is Disconnected when the client is disconnected and InvalidState in
            // every other state, such as Connecting or Disconnecting.
            return new BleFailure(
                "UnitNotReady",
                $"Unit '{PeripheralId}' is not ready ({State}).",
                State == UnitClientState.Disconnected ? BleErrorCode.Disconnected : BleErrorCode.InvalidState,
                FailureType.Error,
                PeripheralId);
        }

        private BleFailure OvertakenFailure()
        {
            return new BleFailure(
                "UnitConnectInterrupted",
                $"Connecting unit '{PeripheralId}' was interrupted by a disconnect.",
                BleErrorCode.Disconnected,
                FailureType.Warning,
                PeripheralId);
        }

        private BleFailure InvalidStateFailure(string message)
        {
            return new BleFailure("UnitClientInvalidState", message, BleErrorCode.InvalidState, FailureType.Error, PeripheralId);
        }
    }
}
