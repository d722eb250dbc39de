/*
 * Adapts a native Windows BLE layer (BleApiV2) to IBlePlatformAdapter. Native calls take an
 * operation id and return a CallResult at once; their outcomes come back later as events.
 * PollEvents drains those events once per frame, and HandleEvent routes each one to a pending
 * operation, the scan sessions or a connection. RunOperation registers each call in
 * _pendingOperations and races its completion against a timeout and cancellation. Initialize must
 * succeed before Scan or Connect. Shutdown, ShutdownImmediate and LoseAdapter fail every scan,
 * pending operation and connection, then return State to Uninitialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BleWin;
using Cysharp.Threading.Tasks;
using Libraries;
using static BleWin.BleApiV2;

namespace API.Bluetooth {
public sealed class WindowsBlePlatformAdapter : IBlePlatformAdapter {
  /// <summary>
  /// Per-peripheral handle that moves from Connecting to Connected, Disconnecting and Disconnected.
  /// It sends every native call through the adapter's RunOperation, passing itself so events and
  /// failures can be matched back to this instance.
  /// </summary>
  private sealed class Connection : IBleConnection {
    private readonly WindowsBlePlatformAdapter _adapter;
    /// <summary>
    /// Normalized characteristics found by discovery. Subscribe, Unsubscribe and Write refuse any
    /// id missing from this set. Entries build up over repeated discovery calls and survive Close.
    /// </summary>
    private readonly HashSet<BleCharacteristicId> _characteristics = new();
    /// <summary>
    /// Characteristics whose notifications Publish forwards. Close empties the set.
    /// </summary>
    private readonly HashSet<BleCharacteristicId> _subscriptions = new();
    private bool _discovering;
    /// <summary>
    /// Set for the length of one Disconnect call so that a second concurrent call fails instead of
    /// issuing another native disconnect.
    /// </summary>
    private bool _disconnecting;

    public PeripheralId PeripheralId { get; }
    public BleConnectionState State { get; private set; } = BleConnectionState.Connecting;

    public event Action<BleNotification> NotificationReceived;
    public event Action<BleDisconnection> Disconnected;

    public Connection(WindowsBlePlatformAdapter adapter, PeripheralId peripheralId) {
      _adapter = adapter;
      PeripheralId = peripheralId;
    }

    /// <summary>
    /// Runs native service discovery, then characteristic discovery once for each distinct service
    /// that still holds an unresolved required characteristic. Results are merged into
    /// _characteristics, and every required id is checked at the end. A failed native step closes
    /// the connection with ConnectionLost; a characteristic that is still missing returns NotFound
    /// and leaves the connection open.
    /// </summary>
    public async UniTask<VLResult<bool, BleFailure>> DiscoverRequiredCharacteristics(
      IReadOnlyCollection<BleCharacteristicId> requiredCharacteristics,
      CancellationToken cancellationToken
    ) {
      // A connection that is not yet Connected, such as one still Connecting, is closed here.
      // Close does nothing if the connection is already Disconnected.
      BleFailure failure = CheckConnected();
      if (failure != null) {
        Close(BleDisconnectReason.ConnectionLost, failure);
        return failure;
      }
      // Normalizing makes short or braced UUIDs match the ids built from events, which
      // HandleCharacteristicDiscovered normalizes the same way.
      var required = new HashSet<BleCharacteristicId>(
        requiredCharacteristics.Select(WindowsBlePlatformAdapter.NormalizeCharacteristic)
      );
      // An empty request is rejected before any native call, and the connection stays open.
      if (required.Count == 0) {
        return WindowsBlePlatformAdapter.Failure(
          "WindowsBleRequiredCharacteristicsMissing",
          "At least one required characteristic must be specified.",
          BleErrorCode.InvalidArgument,
          PeripheralId
        );
      }
      if (cancellationToken.IsCancellationRequested) {
        return WindowsBlePlatformAdapter.CancelledFailure(PeripheralId);
      }
      _discovering = true;

      // Service discovery runs on every call, even when every required characteristic is already
      // known.
      NativeResult serviceResult = await _adapter.RunOperation(
        OperationType.DiscoverServices,
        this,
        null,
        id => DiscoverServices(id, PeripheralId.Value),
        OperationTimeoutMs,
        cancellationToken
      );
      // Timeouts and cancellation also arrive here as unsuccessful results, so they close the
      // connection as well.
      if (!serviceResult.Success) {
        _discovering = false;
        Close(BleDisconnectReason.ConnectionLost, serviceResult.Failure);
        return serviceResult.Failure;
      }

      // The query is lazy, so the Where filter sees _characteristics as each earlier service adds
      // to it. Example: required A and B in service S1 and C in S2, with A already known, queries
      // S1 once and then S2. If A and B are both known, only S2 is queried.
      IEnumerable<string> services = required
        .Where(item => !_characteristics.Contains(item))
        .Select(item => item.ServiceUuid)
        .Distinct();
      foreach (string service in services) {
        string serviceUuid = service;
        NativeResult characteristicResult = await _adapter.RunOperation(
          OperationType.DiscoverCharacteristics,
          this,
          null,
          id => DiscoverCharacteristics(id, PeripheralId.Value, serviceUuid),
          OperationTimeoutMs,
          cancellationToken
        );
        if (!characteristicResult.Success) {
          _discovering = false;
          Close(BleDisconnectReason.ConnectionLost, characteristicResult.Failure);
          return characteristicResult.Failure;
        }
        // Discovered holds the ids collected from CharacteristicDiscovered events that carried
        // this operation's id.
        _characteristics.UnionWith(characteristicResult.Discovered);
      }

      _discovering = false;
      // Reports only the first missing id found in set iteration order.
      foreach (BleCharacteristicId missing in required) {
        if (!_characteristics.Contains(missing)) {
          return WindowsBlePlatformAdapter.Failure(
            "WindowsBleCharacteristicNotFound",
            $"Required characteristic '{missing}' was not found.",
            BleErrorCode.NotFound,
            PeripheralId,
            missing
          );
        }
      }
      return true;
    }

    /// <summary>
    /// Requires a Connected state and a resolved characteristic. A repeat subscription returns true
    /// without any native call.
    /// </summary>
    public async UniTask<VLResult<bool, BleFailure>> Subscribe(BleCharacteristicId characteristic, CancellationToken cancellationToken) {
      characteristic = WindowsBlePlatformAdapter.NormalizeCharacteristic(characteristic);
      BleFailure failure = CheckCharacteristic(characteristic);
      if (failure != null) {
        return failure;
      }
      if (cancellationToken.IsCancellationRequested) {
        return WindowsBlePlatformAdapter.CancelledFailure(PeripheralId, characteristic);
      }
      if (_subscriptions.Contains(characteristic)) {
        return true;
      }

      // The id is recorded before the await so that notifications arriving while the native
      // subscribe is in flight already reach Publish. It is removed again if the native call
      // fails.
      _subscriptions.Add(characteristic);
      NativeResult result = await _adapter.RunOperation(
        OperationType.Subscribe,
        this,
        characteristic,
        id => BleApiV2.Subscribe(id, PeripheralId.Value, characteristic.ServiceUuid, characteristic.CharacteristicUuid),
        OperationTimeoutMs,
        cancellationToken
      );
      if (!result.Success) {
        _subscriptions.Remove(characteristic);
        return result.Failure;
      }
      return true;
    }

    /// <summary>
    /// The subscription is removed only after native success, so notifications keep flowing until
    /// the unsubscribe is confirmed. A failed call leaves the subscription recorded.
    /// </summary>
    public async UniTask<VLResult<bool, BleFailure>> Unsubscribe(BleCharacteristicId characteristic, CancellationToken cancellationToken) {
      characteristic = WindowsBlePlatformAdapter.NormalizeCharacteristic(characteristic);
      BleFailure failure = CheckCharacteristic(characteristic);
      if (failure != null) {
        return failure;
      }
      if (cancellationToken.IsCancellationRequested) {
        return WindowsBlePlatformAdapter.CancelledFailure(PeripheralId, characteristic);
      }
      if (!_subscriptions.Contains(characteristic)) {
        return true;
      }

      NativeResult result = await _adapter.RunOperation(
        OperationType.Unsubscribe,
        this,
        characteristic,
        id => BleApiV2.Unsubscribe(id, PeripheralId.Value, characteristic.ServiceUuid, characteristic.CharacteristicUuid),
        OperationTimeoutMs,
        cancellationToken
      );
      if (!result.Success) {
        return result.Failure;
      }
      _subscriptions.Remove(characteristic);
      return true;
    }

    /// <summary>
    /// Checks the characteristic, a non-null payload and a size of at most 512 bytes, then issues a
    /// native write. The connection's state is unchanged whatever the result. The preference
    /// argument is not passed to the native call.
    /// </summary>
    public async UniTask<VLResult<bool, BleFailure>> Write(
      BleCharacteristicId characteristic,
      byte[] data,
      BleWritePreference preference,
      CancellationToken cancellationToken
    ) {
      characteristic = WindowsBlePlatformAdapter.NormalizeCharacteristic(characteristic);
      BleFailure failure = CheckCharacteristic(characteristic);
      if (failure != null) {
        return failure;
      }
      if (data == null) {
        return WindowsBlePlatformAdapter.Failure(
          "WindowsBleWriteInvalidArgument",
          "Write payload is null.",
          BleErrorCode.InvalidArgument,
          PeripheralId,
          characteristic
        );
      }
      // 512 is the same cap HandleNotification applies to incoming payloads. Example: 513 bytes
      // fail with PayloadTooLarge and no native call is made.
      if (data.Length > 512) {
        return WindowsBlePlatformAdapter.Failure(
          "WindowsBleWritePayloadTooLarge",
          "Write payload exceeds 512 bytes.",
          BleErrorCode.PayloadTooLarge,
          PeripheralId,
          characteristic
        );
      }

      NativeResult result = await _adapter.RunOperation(
        OperationType.Write,
        this,
        characteristic,
        id => BleApiV2.Write(id, PeripheralId.Value, characteristic.ServiceUuid, characteristic.CharacteristicUuid, data, (uint)data.Length),
        OperationTimeoutMs,
        cancellationToken
      );
      return result.Success ? VLResult<bool, BleFailure>.Ok(true) : VLResult<bool, BleFailure>.Err(result.Failure);
    }

    /// <summary>
    /// Marks the connection Disconnecting, then awaits the native disconnect. If a disconnection
    /// event has already closed the connection, it reports success. On failure it reverts to
    /// Connected; on success it closes with Requested, which raises Disconnected once.
    /// </summary>
    public async UniTask<VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken) {
      if (State == BleConnectionState.Disconnected) {
        return true;
      }
      if (cancellationToken.IsCancellationRequested) {
        return WindowsBlePlatformAdapter.CancelledFailure(PeripheralId);
      }
      if (_disconnecting) {
        return WindowsBlePlatformAdapter.Failure(
          "WindowsBleDisconnectAlreadyRunning",
          "Disconnect is already in progress.",
          BleErrorCode.InvalidState,
          PeripheralId
        );
      }

      _disconnecting = true;
      State = BleConnectionState.Disconnecting;
      NativeResult result = await _adapter.RunOperation(
        OperationType.Disconnect,
        this,
        null,
        id => BleApiV2.Disconnect(id, PeripheralId.Value),
        OperationTimeoutMs,
        cancellationToken
      );
      _disconnecting = false;
      // The ConnectionState event can be handled before the OperationCompleted event, and it
      // already closes the connection. FailPendingFor skips Disconnect operations, so this await
      // still completes normally.
      if (State == BleConnectionState.Disconnected) {
        return true;
      }
      if (!result.Success) {
        State = BleConnectionState.Connected;
        return result.Failure;
      }
      Close(BleDisconnectReason.Requested, null);
      return true;
    }

    /// <summary>
    /// Only promotes from Connecting, so a connection closed by a disconnection event during
    /// Connect stays Disconnected.
    /// </summary>
    public void MarkConnected() {
      if (State == BleConnectionState.Connecting) {
        State = BleConnectionState.Connected;
      }
    }

    /// <summary>
    /// Marks the connection Disconnected without raising Disconnected. Connect uses it on failure,
    /// so handlers never hear about a connection that was never returned.
    /// </summary>
    public void Abandon() {
      State = BleConnectionState.Disconnected;
    }

    /// <summary>
    /// Idempotent: the first call clears subscriptions and raises Disconnected, and later calls
    /// return at once. Discovered characteristics are kept.
    /// </summary>
    public void Close(BleDisconnectReason reason, BleFailure failure) {
      if (State == BleConnectionState.Disconnected) {
        return;
      }
      State = BleConnectionState.Disconnected;
      _subscriptions.Clear();
      Disconnected?.Invoke(new BleDisconnection(PeripheralId, reason, failure));
    }

    /// <summary>
    /// Forwards a notification only for a subscribed characteristic. The id must already be
    /// normalized to match _subscriptions.
    /// </summary>
    public void Publish(BleCharacteristicId characteristic, byte[] payload) {
      if (_subscriptions.Contains(characteristic)) {
        NotificationReceived?.Invoke(new BleNotification(PeripheralId, characteristic, payload));
      }
    }

    private BleFailure CheckConnected() {
      return State == BleConnectionState.Connected
        ? null
        : WindowsBlePlatformAdapter.DisconnectedFailure(PeripheralId);
    }

    /// <summary>
    /// Checks that the connection is Connected and that the characteristic was resolved by an
    /// earlier discovery.
    /// </summary>
    private BleFailure CheckCharacteristic(BleCharacteristicId characteristic) {
      BleFailure failure = CheckConnected();
      if (failure != null) {
        return failure;
      }
      return _characteristics.Contains(characteristic)
        ? null
        : WindowsBlePlatformAdapter.Failure(
          "WindowsBleCharacteristicNotResolved",
          $"Characteristic '{characteristic}' has not been resolved.",
          BleErrorCode.NotFound,
          PeripheralId,
          characteristic
        );
    }
  }

  /// <summary>
  /// State for one Scan call. Every session shares the single native scan and filters duplicates on
  /// its own.
  /// </summary>
  private sealed class ScanSession {
    public readonly BleScanRequest Request;
    public readonly Action<BleScanResult> OnFound;
    /// <summary>
    /// Set by StopScanning. The waiting Scan loop notices it on its next frame and returns it.
    /// </summary>
    public BleFailure Failure;
    public readonly HashSet<PeripheralId> Seen = new();
    public readonly HashSet<PeripheralId> SeenWithName = new();

    public ScanSession(BleScanRequest request, Action<BleScanResult> onFound) {
      Request = request;
      OnFound = onFound;
    }

    /// <summary>
    /// Publishes the first sighting of a peripheral and its first sighting with a non-blank name.
    /// Both Adds always run. Example: X unnamed is published, X unnamed again is not, X named is
    /// published, X named again is not. If X is named at first sighting, later sightings are all
    /// suppressed.
    /// </summary>
    public bool ShouldPublish(BleScanResult result) {
      bool firstSeen = Seen.Add(result.PeripheralId);
      bool firstNamed = !string.IsNullOrWhiteSpace(result.Name) && SeenWithName.Add(result.PeripheralId);
      return firstSeen || firstNamed;
    }
  }

  /// <summary>
  /// Bookkeeping for one in-flight native call, keyed by operation id. Discovered collects
  /// characteristic events, and Completion is settled once by CompleteOperation, FailPendingFor or
  /// FailPending.
  /// </summary>
  private sealed class PendingOperation {
    public readonly OperationType Type;
    public readonly Connection Connection;
    public readonly BleCharacteristicId? Characteristic;
    public readonly HashSet<BleCharacteristicId> Discovered = new();
    public readonly UniTaskCompletionSource<NativeResult> Completion = new();

    public PendingOperation(OperationType type, Connection connection, BleCharacteristicId? characteristic) {
      Type = type;
      Connection = connection;
      Characteristic = characteristic;
    }
  }

  /// <summary>
  /// Outcome of a native operation. Discovered is never null, and Ok copies its input into an
  /// array.
  /// </summary>
  private sealed class NativeResult {
    public bool Success { get; }
    public BleFailure Failure { get; }
    public IReadOnlyCollection<BleCharacteristicId> Discovered { get; }

    private NativeResult(bool success, BleFailure failure, IReadOnlyCollection<BleCharacteristicId> discovered) {
      Success = success;
      Failure = failure;
      Discovered = discovered ?? Array.Empty<BleCharacteristicId>();
    }

    public static NativeResult Ok(IEnumerable<BleCharacteristicId> discovered) {
      return new NativeResult(true, null, discovered?.ToArray());
    }

    public static NativeResult Fail(BleFailure failure) {
      return new NativeResult(false, failure, null);
    }
  }

  private const int OperationTimeoutMs = 10_000;
  private const int ShutdownTimeoutMs = 3_000;
  /// <summary>
  /// Upper bound on the events drained in one frame, both by PollEvents and by the synchronous
  /// drain in ShutdownImmediate.
  /// </summary>
  private const int MaxEventsPerFrame = 2048;

  /// <summary>
  /// One entry per peripheral id. A closed connection can stay here until Connect replaces it or a
  /// teardown clears the map.
  /// </summary>
  private readonly Dictionary<PeripheralId, Connection> _connections = new();
  /// <summary>
  /// Whoever removes an entry is the one that settles it. A successful Remove therefore decides
  /// which path completes the operation, so each Completion is resolved at most once.
  /// </summary>
  private readonly Dictionary<ulong, PendingOperation> _pendingOperations = new();
  private readonly List<ScanSession> _scanSessions = new();

  private long _nextOperationId;
  /// <summary>
  /// Id of the running native scan; zero means no scan is running.
  /// </summary>
  private ulong _scanOperationId;
  private bool _polling;

  public BleAdapterState State { get; private set; } = BleAdapterState.Uninitialized;

  /// <summary>
  /// Runs synchronously despite the UniTask return. It validates the native ABI, initializes the
  /// native layer, then starts the polling loop. It is idempotent once Ready, and it is refused
  /// while shutting down.
  /// </summary>
  public UniTask<VLResult<bool, BleFailure>> Initialize(CancellationToken cancellationToken) {
    if (State == BleAdapterState.Ready) {
      return Result(true);
    }
    if (cancellationToken.IsCancellationRequested) {
      return Result(CancelledFailure());
    }
    if (State == BleAdapterState.ShuttingDown) {
      return Result(
        Failure(
          "WindowsBleInitializationInvalidState",
          "Windows BLE adapter is shutting down.",
          BleErrorCode.InvalidState
        )
      );
    }

    try {
      string abiFailure = BleApiV2.ValidateAbi();
      if (abiFailure != null) {
        return Result(
          Failure("WindowsBleAbiMismatch", abiFailure, BleErrorCode.Unsupported)
        );
      }
      CallResult callResult = BleApiV2.Initialize();
      if (callResult != CallResult.Accepted) {
        return Result(FailureFromCall(OperationType.Initialize, callResult));
      }

      State = BleAdapterState.Ready;
      _polling = true;
      // The loop is fire-and-forget and keeps running until _polling is cleared.
      PollEvents().Forget();
      return Result(true);
    } catch (Exception exception) {
      // Exceptions from loading the native library map to Unsupported; anything else maps to
      // Unknown.
      bool loaderFailure = exception is DllNotFoundException
        or EntryPointNotFoundException or BadImageFormatException;
      return Result(
        Failure(
          "WindowsBleInitializationFailed",
          exception.Message,
          loaderFailure ? BleErrorCode.Unsupported : BleErrorCode.Unknown
        )
      );
    }
  }

  /// <summary>
  /// Runs until the token is cancelled or the session fails, which is why a cancellable token is
  /// required. Cancellation counts as success. Concurrent calls share one native scan: StartScan
  /// does nothing while one is running, and the last session to leave stops it.
  /// </summary>
  public async UniTask<VLResult<bool, BleFailure>> Scan(
    BleScanRequest request,
    Action<BleScanResult> onFound,
    CancellationToken cancellationToken
  ) {
    BleFailure readyFailure = CheckReady();
    if (readyFailure != null) {
      return readyFailure;
    }
    if (request == null || onFound == null || !cancellationToken.CanBeCanceled) {
      return Failure(
        "WindowsBleScanInvalidArgument",
        "Scan request, callback, and a cancellable token are required.",
        BleErrorCode.InvalidArgument
      );
    }
    // A token that is already cancelled returns success without starting a scan.
    if (cancellationToken.IsCancellationRequested) {
      return true;
    }

    var session = new ScanSession(request, onFound);
    _scanSessions.Add(session);
    BleFailure startFailure = StartScan();
    if (startFailure != null) {
      // The session is removed again so a failed start leaves no session that would keep the scan
      // alive.
      _scanSessions.Remove(session);
      return startFailure;
    }

    try {
      while (!cancellationToken.IsCancellationRequested && session.Failure == null) {
        await UniTask.NextFrame();
      }
      return session.Failure == null ? VLResult<bool, BleFailure>.Ok(true) : VLResult<bool, BleFailure>.Err(session.Failure);
    } finally {
      _scanSessions.Remove(session);
      if (_scanSessions.Count == 0) {
        StopScan();
      }
    }
  }

  /// <summary>
  /// Registers the new connection before the await so that connection and notification events
  /// arriving during the connect can find it. On failure it removes the entry and abandons the
  /// connection; on success it marks the connection Connected and returns it.
  /// </summary>
  public async UniTask<VLResult<IBleConnection, BleFailure>> Connect(
    PeripheralId peripheralId,
    CancellationToken cancellationToken
  ) {
    BleFailure readyFailure = CheckReady(peripheralId);
    if (readyFailure != null) {
      return readyFailure;
    }
    if (cancellationToken.IsCancellationRequested) {
      return CancelledFailure(peripheralId);
    }
    if (string.IsNullOrWhiteSpace(peripheralId.Value)) {
      return Failure("WindowsBlePeripheralIdMissing", "Peripheral ID is required.", BleErrorCode.InvalidArgument);
    }
    // A previous connection that is already Disconnected is simply replaced.
    if (_connections.TryGetValue(peripheralId, out Connection existing) && existing.State != BleConnectionState.Disconnected) {
      return Failure(
        "WindowsBlePeripheralAlreadyConnected",
        $"Peripheral '{peripheralId}' already has an active connection.",
        BleErrorCode.InvalidState,
        peripheralId
      );
    }

    var connection = new Connection(this, peripheralId);
    _connections[peripheralId] = connection;
    NativeResult result = await RunOperation(
      OperationType.Connect,
      connection,
      null,
      id => BleApiV2.Connect(id, peripheralId.Value),
      OperationTimeoutMs,
      cancellationToken
    );
    if (!result.Success) {
      // The entry is removed only if it still maps to this instance. An entry cleared or replaced
      // during the await is left alone.
      if (_connections.TryGetValue(peripheralId, out Connection current) && ReferenceEquals(current, connection)) {
        _connections.Remove(peripheralId);
      }
      connection.Abandon();
      return result.Failure;
    }
    connection.MarkConnected();
    return connection;
  }

  /// <summary>
  /// Setting ShuttingDown first makes RunOperation refuse everything except the Shutdown call. The
  /// native shutdown ignores the caller's token and uses a 3-second timeout, so teardown always
  /// runs to the end. Cancellation only changes the value returned, not the work done.
  /// </summary>
  public async UniTask<VLResult<bool, BleFailure>> Shutdown(CancellationToken cancellationToken) {
    if (State == BleAdapterState.Uninitialized) {
      return true;
    }
    if (State == BleAdapterState.ShuttingDown) {
      return Failure(
        "WindowsBleShutdownAlreadyRunning",
        "Windows BLE shutdown is already in progress.",
        BleErrorCode.InvalidState
      );
    }

    State = BleAdapterState.ShuttingDown;
    StopScanning(
      Failure("WindowsBleShutdown", "Windows BLE adapter is shutting down.", BleErrorCode.Shutdown)
    );
    NativeResult result = await RunOperation(
      OperationType.Shutdown,
      null,
      null,
      BleApiV2.Shutdown,
      ShutdownTimeoutMs,
      CancellationToken.None
    );
    // Iterates a snapshot, so Disconnected handlers run by Close cannot disturb the enumeration.
    foreach (Connection connection in _connections.Values.ToArray()) {
      connection.Close(
        BleDisconnectReason.Shutdown,
        Failure("WindowsBleShutdown", "Windows BLE adapter shut down.", BleErrorCode.Shutdown, connection.PeripheralId)
      );
    }
    // Fails every operation still pending, including those without a connection, after the
    // connections are closed.
    FailPending(BleErrorCode.Shutdown, "Windows BLE adapter shut down.");
    _connections.Clear();
    _polling = false;
    State = BleAdapterState.Uninitialized;

    if (cancellationToken.IsCancellationRequested) {
      return CancelledFailure();
    }
    return result.Success ? VLResult<bool, BleFailure>.Ok(true) : VLResult<bool, BleFailure>.Err(result.Failure);
  }

  /// <summary>
  /// Synchronous teardown that only runs from Ready. It issues the native shutdown, then polls
  /// events directly, discarding them, until that shutdown's completion appears. Afterwards it
  /// closes connections and fails pending work exactly as Shutdown does.
  /// </summary>
  internal void ShutdownImmediate() {
    if (State != BleAdapterState.Ready) {
      return;
    }
    State = BleAdapterState.ShuttingDown;
    StopScan();
    try {
      ulong operationId = NextOperationId();
      if (BleApiV2.Shutdown(operationId) == CallResult.Accepted) {
        // Stops at the first poll that returns anything other than Available, at the matching
        // Shutdown completion, or after MaxEventsPerFrame events, whichever comes first.
        for (int index = 0; index < MaxEventsPerFrame; index += 1) {
          Event eventData = Event.Create();
          PollResult poll = BleApiV2.PollEvent(ref eventData);
          if (
            poll != PollResult.Available ||
            (eventData.EventType == EventType.OperationCompleted && eventData.OperationType == OperationType.Shutdown && eventData.OperationId == operationId)
          ) {
            break;
          }
        }
      }
    } catch (Exception exception) {
      FileLogger.Log($"Immediate Windows BLE shutdown failed: {exception.Message}");
    }
    foreach (Connection connection in _connections.Values.ToArray()) {
      connection.Close(
        BleDisconnectReason.Shutdown,
        Failure("WindowsBleShutdown", "Windows BLE adapter shut down.", BleErrorCode.Shutdown, connection.PeripheralId)
      );
    }
    FailPending(BleErrorCode.Shutdown, "Windows BLE adapter shut down.");
    _connections.Clear();
    _polling = false;
    State = BleAdapterState.Uninitialized;
  }

  /// <summary>
  /// Refuses work when the adapter is Uninitialized or ShuttingDown, except the Shutdown call
  /// itself. It registers a PendingOperation, starts the native call with a fresh id, and waits for
  /// either the completion event or WaitForAbort. A synchronous rejection or exception removes the
  /// pending entry and fails at once.
  /// </summary>
  private async UniTask<NativeResult> RunOperation(
    OperationType type,
    Connection connection,
    BleCharacteristicId? characteristic,
    Func<ulong, CallResult> start,
    int timeoutMs,
    CancellationToken cancellationToken
  ) {
    if (State == BleAdapterState.Uninitialized || (State == BleAdapterState.ShuttingDown && type != OperationType.Shutdown)) {
      return NativeResult.Fail(
        Failure(
          "WindowsBleAdapterNotReady",
          "Windows BLE adapter is not ready.",
          State == BleAdapterState.ShuttingDown ? BleErrorCode.Shutdown : BleErrorCode.NotInitialized,
          connection?.PeripheralId,
          characteristic
        )
      );
    }
    if (cancellationToken.IsCancellationRequested) {
      return NativeResult.Fail(CancelledFailure(connection?.PeripheralId, characteristic));
    }

    ulong operationId = NextOperationId();
    var pending = new PendingOperation(type, connection, characteristic);
    // Registered before start runs, so any event that carries this id can find the entry.
    _pendingOperations.Add(operationId, pending);
    CallResult callResult;
    try {
      callResult = start(operationId);
    } catch (Exception exception) {
      _pendingOperations.Remove(operationId);
      return NativeResult.Fail(
        Failure(
          $"WindowsBle{type}Failed",
          exception.Message,
          BleErrorCode.Unknown,
          connection?.PeripheralId,
          characteristic
        )
      );
    }
    if (callResult != CallResult.Accepted) {
      _pendingOperations.Remove(operationId);
      return NativeResult.Fail(FailureFromCall(type, callResult, connection?.PeripheralId, characteristic));
    }

    // Cancelling this token ends the WaitForAbort frame loop once the completion wins, instead of
    // letting it run until the timeout.
    using var stopAbortWait = new CancellationTokenSource();
    (int winner, NativeResult result, var abort) = await UniTask.WhenAny(
      pending.Completion.Task,
      WaitForAbort(type, timeoutMs, cancellationToken, stopAbortWait.Token, connection?.PeripheralId, characteristic)
    );
    stopAbortWait.Cancel();
    if (winner == 0) {
      return result;
    }
    // Remove succeeds only if nothing has settled the operation yet, and only then is the native
    // side asked to cancel. If Remove fails, another path already completed it.
    if (_pendingOperations.Remove(operationId)) {
      try {
        CancelOperation(operationId);
      } catch (Exception exception) {
        FileLogger.Log($"Windows BLE cancellation failed for operation {operationId}: {exception.Message}");
      }
    }
    return NativeResult.Fail(abort);
  }

  /// <summary>
  /// Checks the token and the elapsed time once per frame. Example: with 10,000 ms, the first frame
  /// at or past ten seconds returns a Timeout failure. When stopWaiting ends the loop, the
  /// cancelled failure it returns is ignored because the completion has already won.
  /// </summary>
  private static async UniTask<BleFailure> WaitForAbort(
    OperationType type,
    int timeoutMs,
    CancellationToken cancellationToken,
    CancellationToken stopWaiting,
    PeripheralId? peripheralId,
    BleCharacteristicId? characteristic
  ) {
    long startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    while (!stopWaiting.IsCancellationRequested) {
      if (cancellationToken.IsCancellationRequested) {
        return CancelledFailure(peripheralId, characteristic);
      }
      if (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt >= timeoutMs) {
        return Failure(
          $"WindowsBle{type}Timeout",
          $"Windows BLE {type} operation timed out.",
          BleErrorCode.Timeout,
          peripheralId,
          characteristic
        );
      }
      await UniTask.NextFrame();
    }
    return CancelledFailure(peripheralId, characteristic);
  }

  /// <summary>
  /// Starts the shared native scan unless one is already running, and records its id only when the
  /// call is accepted.
  /// </summary>
  private BleFailure StartScan() {
    if (_scanOperationId != 0) {
      return null;
    }
    ulong operationId = NextOperationId();
    try {
      CallResult result = BleApiV2.StartScan(operationId);
      if (result != CallResult.Accepted) {
        return FailureFromCall(OperationType.Scan, result);
      }
      _scanOperationId = operationId;
      return null;
    } catch (Exception exception) {
      return Failure("WindowsBleScanFailed", exception.Message, BleErrorCode.Unknown);
    }
  }

  /// <summary>
  /// Clears the id before the native call, so events from the old scan are ignored even if the stop
  /// call throws. An InvalidState reply is not logged.
  /// </summary>
  private void StopScan() {
    ulong operationId = _scanOperationId;
    _scanOperationId = 0;
    if (operationId == 0) {
      return;
    }
    try {
      CallResult result = BleApiV2.StopScan(operationId);
      if (result != CallResult.Accepted && result != CallResult.InvalidState) {
        FileLogger.Log($"Windows BLE stop scan was rejected: {result}.");
      }
    } catch (Exception exception) {
      FileLogger.Log($"Windows BLE stop scan failed: {exception.Message}");
    }
  }

  /// <summary>
  /// Each frame drains up to MaxEventsPerFrame events. Empty ends that frame's work. Unavailable
  /// during shutdown ends the loop quietly. Any other non-Available result, an unexpected event ABI
  /// or an exception ends it through LoseAdapter.
  /// </summary>
  private async UniTaskVoid PollEvents() {
    try {
      while (_polling) {
        await UniTask.NextFrame();
        for (int index = 0; index < MaxEventsPerFrame; index += 1) {
          Event eventData = Event.Create();
          PollResult result = BleApiV2.PollEvent(ref eventData);
          if (result == PollResult.Empty) {
            break;
          }
          if (result == PollResult.Unavailable && State == BleAdapterState.ShuttingDown) {
            return;
          }
          if (result != PollResult.Available) {
            LoseAdapter($"Windows BLE event polling failed: {result}.");
            return;
          }
          // Every event carries its own ABI version, and only version 1 is accepted.
          if (eventData.AbiVersion != 1u) {
            LoseAdapter($"Windows BLE event ABI is {eventData.AbiVersion}, expected {1u}.");
            return;
          }
          HandleEvent(eventData);
        }
      }
    } catch (Exception exception) {
      LoseAdapter($"Windows BLE event polling failed: {exception.Message}");
    } finally {
      _polling = false;
    }
  }

  /// <summary>
  /// Routes each event by type; types not listed are ignored.
  /// </summary>
  private void HandleEvent(Event eventData) {
    switch (eventData.EventType) {
      case EventType.ScanResult:
        HandleScanResult(eventData);
        break;
      case EventType.CharacteristicDiscovered:
        HandleCharacteristicDiscovered(eventData);
        break;
      case EventType.OperationCompleted:
        CompleteOperation(eventData);
        break;
      case EventType.ConnectionState:
        HandleConnectionState(eventData);
        break;
      case EventType.CharacteristicChanged:
        HandleNotification(eventData);
        break;
      case EventType.AdapterState:
        // A NoRadio report only tears the adapter down when it is Ready.
        if (eventData.AdapterState == AdapterState.NoRadio && State == BleAdapterState.Ready) {
          LoseAdapter("Windows BLE adapter became unavailable.");
        }
        break;
      case EventType.Diagnostic:
        HandleDiagnostic(eventData);
        break;
    }
  }

  /// <summary>
  /// Ignores events from any other scan id, events with blank device ids and devices reported as
  /// known to be absent. Each session applies its own duplicate filter unless AllowDuplicates is
  /// set. A snapshot is iterated so callbacks cannot disturb the list.
  /// </summary>
  private void HandleScanResult(Event eventData) {
    if (eventData.OperationId != _scanOperationId || string.IsNullOrWhiteSpace(eventData.DeviceId)) {
      return;
    }
    if (eventData.IsPresentKnown != 0 && eventData.IsPresent == 0) {
      return;
    }
    var result = new BleScanResult(new PeripheralId(eventData.DeviceId), eventData.DeviceName, null);
    foreach (ScanSession session in _scanSessions.ToArray()) {
      if (session.Request.AllowDuplicates || session.ShouldPublish(result)) {
        session.OnFound(result);
      }
    }
  }

  /// <summary>
  /// Only collects the characteristic when a pending DiscoverCharacteristics operation on the same
  /// device owns the event's id.
  /// </summary>
  private void HandleCharacteristicDiscovered(Event eventData) {
    if (
      !_pendingOperations.TryGetValue(eventData.OperationId, out PendingOperation pending) ||
      pending.Type != OperationType.DiscoverCharacteristics ||
      pending.Connection == null ||
      pending.Connection.PeripheralId.Value != eventData.DeviceId
    ) {
      return;
    }
    pending.Discovered.Add(
      NormalizeCharacteristic(new BleCharacteristicId(eventData.ServiceUuid, eventData.CharacteristicUuid))
    );
  }

  /// <summary>
  /// A Scan completion only matters when it fails, which ends every scan session. Any other
  /// completion settles its pending operation. A mismatched operation type or device yields an
  /// OperationMismatch failure; otherwise the result is Ok with the collected characteristics, or a
  /// failure built from the event.
  /// </summary>
  private void CompleteOperation(Event eventData) {
    if (eventData.OperationId == _scanOperationId && eventData.OperationType == OperationType.Scan) {
      if (!NativeSucceeded(eventData)) {
        // The id is reset first so that StopScan, called inside StopScanning, skips the native
        // stop for a scan the native side has already ended.
        _scanOperationId = 0;
        StopScanning(FailureFromEvent(eventData));
      }
      return;
    }

    if (!_pendingOperations.Remove(eventData.OperationId, out PendingOperation pending)) {
      return;
    }
    if (
      eventData.OperationType != pending.Type ||
      (pending.Connection != null && pending.Connection.PeripheralId.Value != eventData.DeviceId)
    ) {
      pending.Completion.TrySetResult(
        NativeResult.Fail(
          Failure(
            "WindowsBleOperationMismatch",
            "Windows BLE returned an event for a different operation.",
            BleErrorCode.Unknown,
            pending.Connection?.PeripheralId,
            pending.Characteristic
          )
        )
      );
      return;
    }
    pending.Completion.TrySetResult(
      NativeSucceeded(eventData)
        ? NativeResult.Ok(pending.Discovered)
        : NativeResult.Fail(FailureFromEvent(eventData, pending.Connection?.PeripheralId, pending.Characteristic))
    );
  }

  /// <summary>
  /// Only Disconnected states are acted on. Pending work on the connection fails first, except a
  /// Disconnect, then the connection closes. Shutdown maps to a Shutdown failure, Requested to no
  /// failure, and other reasons to a Disconnected failure carrying the native message and platform
  /// error. The connection stays in _connections.
  /// </summary>
  private void HandleConnectionState(Event eventData) {
    if (eventData.ConnectionState != ConnectionState.Disconnected || !_connections.TryGetValue(new PeripheralId(eventData.DeviceId), out Connection connection)) {
      return;
    }
    FailPendingFor(connection);
    BleDisconnectReason reason = MapDisconnectReason(eventData.DisconnectReason);
    BleFailure failure = reason == BleDisconnectReason.Shutdown
      ? Failure("WindowsBleShutdown", "Windows BLE adapter shut down.", BleErrorCode.Shutdown, connection.PeripheralId)
      : reason == BleDisconnectReason.Requested
        ? null
        : Failure(
          "WindowsBleDisconnected",
          string.IsNullOrWhiteSpace(eventData.Message) ? $"Peripheral '{connection.PeripheralId}' disconnected." : eventData.Message,
          BleErrorCode.Disconnected,
          connection.PeripheralId,
          platformCode: eventData.PlatformError
        );
    connection.Close(reason, failure);
  }

  /// <summary>
  /// Delivers notifications only to Connected connections, with the characteristic normalized to
  /// match _subscriptions. Example: a PayloadSize of 600 delivers 512 bytes. A null Payload with a
  /// non-zero size delivers a zero-filled array of that length.
  /// </summary>
  private void HandleNotification(Event eventData) {
    if (!_connections.TryGetValue(new PeripheralId(eventData.DeviceId), out Connection connection) || connection.State != BleConnectionState.Connected) {
      return;
    }
    int length = (int)Math.Min(eventData.PayloadSize, 512u);
    var payload = new byte[length];
    if (length > 0 && eventData.Payload != null) {
      Buffer.BlockCopy(eventData.Payload, 0, payload, 0, length);
    }
    connection.Publish(
      NormalizeCharacteristic(new BleCharacteristicId(eventData.ServiceUuid, eventData.CharacteristicUuid)),
      payload
    );
  }

  /// <summary>
  /// A QueueOverflow is handled like a lost adapter: scans and pending work fail, connections close
  /// with PlatformError, and an asynchronous Shutdown follows. Scan diagnostics with an Unknown
  /// error code are dropped, and all other diagnostics are logged.
  /// </summary>
  private void HandleDiagnostic(Event eventData) {
    string message = string.IsNullOrWhiteSpace(eventData.Message)
      ? $"Windows BLE diagnostic: {eventData.ErrorCode}."
      : eventData.Message;
    if (eventData.ErrorCode == ErrorCode.QueueOverflow) {
      StopScanning(
        Failure(
          "WindowsBleQueueOverflow",
          message,
          BleErrorCode.Unknown,
          platformCode: eventData.PlatformError
        )
      );
      FailPending(BleErrorCode.Unknown, message);
      foreach (Connection connection in _connections.Values.ToArray()) {
        connection.Close(
          BleDisconnectReason.PlatformError,
          Failure(
            "WindowsBleQueueOverflow",
            message,
            BleErrorCode.Unknown,
            connection.PeripheralId,
            platformCode: eventData.PlatformError
          )
        );
      }
      // State is still Ready here, so this Shutdown runs in full and clears _connections
      // afterwards.
      Shutdown(CancellationToken.None).Forget();
      return;
    }
    if (eventData.OperationType == OperationType.Scan && eventData.ErrorCode == ErrorCode.Unknown) {
      return;
    }
    // The platform error is printed as unsigned hex; for example -1 becomes 0xFFFFFFFF. A value of
    // zero is left out.
    string platformSuffix = eventData.PlatformError == 0
      ? string.Empty
      : $", HRESULT=0x{(uint)eventData.PlatformError:X8}";
    FileLogger.Log($"Windows BLE diagnostic ({eventData.OperationType}/{eventData.ErrorCode}{platformSuffix}): {message}");
  }

  /// <summary>
  /// Tears down without calling the native shutdown and returns the adapter to Uninitialized, after
  /// which Initialize may run again. It returns at once if the adapter is already Uninitialized.
  /// </summary>
  private void LoseAdapter(string message) {
    if (State == BleAdapterState.Uninitialized) {
      return;
    }
    FileLogger.Log(message);
    StopScanning(Failure("WindowsBlePlatformError", message, BleErrorCode.Unknown));
    FailPending(BleErrorCode.Unknown, message);
    foreach (Connection connection in _connections.Values.ToArray()) {
      connection.Close(
        BleDisconnectReason.PlatformError,
        Failure("WindowsBlePlatformError", message, BleErrorCode.Unknown, connection.PeripheralId)
      );
    }
    _connections.Clear();
    _polling = false;
    State = BleAdapterState.Uninitialized;
  }

  /// <summary>
  /// Disconnect operations are skipped so that Disconnect awaits its own completion event.
  /// </summary>
  private void FailPendingFor(Connection connection) {
    foreach (ulong operationId in _pendingOperations
      .Where(pair => ReferenceEquals(pair.Value.Connection, connection) && pair.Value.Type != OperationType.Disconnect)
      .Select(pair => pair.Key)
      .ToArray()) {
      if (_pendingOperations.Remove(operationId, out PendingOperation pending)) {
        pending.Completion.TrySetResult(NativeResult.Fail(DisconnectedFailure(connection.PeripheralId, pending.Characteristic)));
      }
    }
  }

  /// <summary>
  /// Fails every pending operation with a name built from its type, for example
  /// WindowsBleWriteFailed for a Write.
  /// </summary>
  private void FailPending(BleErrorCode code, string message) {
    foreach (ulong operationId in _pendingOperations.Keys.ToArray()) {
      if (_pendingOperations.Remove(operationId, out PendingOperation pending)) {
        pending.Completion.TrySetResult(
          NativeResult.Fail(
            Failure($"WindowsBle{pending.Type}Failed", message, code, pending.Connection?.PeripheralId, pending.Characteristic)
          )
        );
      }
    }
  }

  /// <summary>
  /// Every session gets the same failure, and each Scan call returns it on its next frame. The
  /// sessions themselves are removed by Scan's finally block.
  /// </summary>
  private void StopScanning(BleFailure failure) {
    foreach (ScanSession session in _scanSessions) {
      session.Failure = failure;
    }
    StopScan();
  }

  private BleFailure CheckReady(PeripheralId? peripheralId = null) {
    return State == BleAdapterState.Ready
      ? null
      : Failure(
        "WindowsBleAdapterNotReady",
        "Windows BLE adapter is not initialized.",
        State == BleAdapterState.ShuttingDown ? BleErrorCode.Shutdown : BleErrorCode.NotInitialized,
        peripheralId
      );
  }

  /// <summary>
  /// Zero is reserved as the marker for no running scan in _scanOperationId, so it is skipped if
  /// the counter ever wraps around to it.
  /// </summary>
  private ulong NextOperationId() {
    var value = (ulong)Interlocked.Increment(ref _nextOperationId);
    return value == 0 ? (ulong)Interlocked.Increment(ref _nextOperationId) : value;
  }

  /// <summary>
  /// Success needs both a Succeeded status and ErrorCode.None.
  /// </summary>
  private static bool NativeSucceeded(Event eventData) {
    return eventData.OperationStatus == OperationStatus.Succeeded && eventData.ErrorCode == ErrorCode.None;
  }

  /// <summary>
  /// Maps a synchronous native rejection to a failure. Example: Connect with InvalidState gives
  /// WindowsBleConnectRejected with InvalidState; any unlisted result maps to Unknown.
  /// </summary>
  private static BleFailure FailureFromCall(
    OperationType type,
    CallResult callResult,
    PeripheralId? peripheralId = null,
    BleCharacteristicId? characteristic = null
  ) {
    BleErrorCode code = callResult switch {
      CallResult.InvalidArgument => BleErrorCode.InvalidArgument,
      CallResult.NotInitialized => BleErrorCode.NotInitialized,
      CallResult.InvalidState => BleErrorCode.InvalidState,
      CallResult.NotFound => BleErrorCode.NotFound,
      CallResult.Unsupported => BleErrorCode.Unsupported,
      _ => BleErrorCode.Unknown
    };
    return Failure(
      $"WindowsBle{type}Rejected",
      $"Windows BLE native call was rejected: {callResult}.",
      code,
      peripheralId,
      characteristic
    );
  }

  /// <summary>
  /// The operation status takes precedence over the error code. Example: status Cancelled with
  /// error GattFailure gives Cancelled. A platform error of zero is treated as absent.
  /// </summary>
  private static BleFailure FailureFromEvent(
    Event eventData,
    PeripheralId? peripheralId = null,
    BleCharacteristicId? characteristic = null
  ) {
    BleErrorCode code = eventData.OperationStatus switch {
      OperationStatus.Cancelled => BleErrorCode.Cancelled,
      OperationStatus.Disconnected => BleErrorCode.Disconnected,
      OperationStatus.ShutDown => BleErrorCode.Shutdown,
      _ => MapErrorCode(eventData.ErrorCode)
    };
    string message = string.IsNullOrWhiteSpace(eventData.Message)
      ? $"Windows BLE {eventData.OperationType} failed: " + $"{eventData.OperationStatus}/{eventData.ErrorCode}."
      : eventData.Message;
    return Failure(
      $"WindowsBle{eventData.OperationType}Failed",
      message,
      code,
      peripheralId,
      characteristic,
      eventData.PlatformError == 0 ? null : eventData.PlatformError
    );
  }

  /// <summary>
  /// Several native codes collapse into one: ProtocolError becomes GattFailure, InvalidArtifact
  /// becomes InvalidArgument and NoAdapter becomes BluetoothUnavailable. Unlisted codes map to
  /// Unknown.
  /// </summary>
  private static BleErrorCode MapErrorCode(ErrorCode errorCode) {
    return errorCode switch {
      ErrorCode.InvalidArgument => BleErrorCode.InvalidArgument,
      ErrorCode.NotInitialized => BleErrorCode.NotInitialized,
      ErrorCode.InvalidState => BleErrorCode.InvalidState,
      ErrorCode.NotFound => BleErrorCode.NotFound,
      ErrorCode.GattFailure => BleErrorCode.GattFailure,
      ErrorCode.NoAdapter => BleErrorCode.BluetoothUnavailable,
      ErrorCode.AccessDenied => BleErrorCode.AccessDenied,
      ErrorCode.ProtocolError => BleErrorCode.GattFailure,
      ErrorCode.Unsupported => BleErrorCode.Unsupported,
      ErrorCode.Cancelled => BleErrorCode.Cancelled,
      ErrorCode.Disconnected => BleErrorCode.Disconnected,
      ErrorCode.ShutDown => BleErrorCode.Shutdown,
      ErrorCode.PayloadTooLarge => BleErrorCode.PayloadTooLarge,
      ErrorCode.InvalidArtifact => BleErrorCode.InvalidArgument,
      _ => BleErrorCode.Unknown
    };
  }

  /// <summary>
  /// Any unrecognized native reason maps to PlatformError.
  /// </summary>
  private static BleDisconnectReason MapDisconnectReason(DisconnectReason reason) {
    return reason switch {
      DisconnectReason.Requested => BleDisconnectReason.Requested,
      DisconnectReason.ConnectionLost => BleDisconnectReason.ConnectionLost,
      DisconnectReason.AdapterUnavailable => BleDisconnectReason.AdapterUnavailable,
      DisconnectReason.Shutdown => BleDisconnectReason.Shutdown,
      _ => BleDisconnectReason.PlatformError
    };
  }

  /// <summary>
  /// Builds a failure with Error severity; CancelledFailure uses Warning instead.
  /// </summary>
  private static BleFailure Failure(
    string name,
    string message,
    BleErrorCode code,
    PeripheralId? peripheralId = null,
    BleCharacteristicId? characteristic = null,
    int? platformCode = null
  ) {
    return new BleFailure(name, message, code, FailureType.Error, peripheralId, characteristic, platformCode);
  }

  private static BleFailure CancelledFailure(PeripheralId? peripheralId = null, BleCharacteristicId? characteristic = null) {
    return new BleFailure(
      "WindowsBleOperationCancelled",
      "Windows BLE operation was cancelled.",
      BleErrorCode.Cancelled,
      FailureType.Warning,
      peripheralId,
      characteristic
    );
  }

  private static BleFailure DisconnectedFailure(PeripheralId peripheralId, BleCharacteristicId? characteristic = null) {
    return Failure(
      "WindowsBleDisconnected",
      $"Peripheral '{peripheralId}' disconnected.",
      BleErrorCode.Disconnected,
      peripheralId,
      characteristic
    );
  }

  /// <summary>
  /// Normalizes both the service and the characteristic UUID, so ids from callers and from events
  /// compare equal.
  /// </summary>
  private static BleCharacteristicId NormalizeCharacteristic(BleCharacteristicId characteristic) {
    return new BleCharacteristicId(
      FullUuid(characteristic.ServiceUuid),
      FullUuid(characteristic.CharacteristicUuid)
    );
  }

  /// <summary>
  /// Trims the UUID, strips one pair of surrounding braces and expands a 4-character short UUID
  /// with the Bluetooth base UUID. Example: "{180D}" becomes
  /// "0000180D-0000-1000-8000-00805F9B34FB". Null becomes empty. Other lengths and letter case are
  /// left unchanged.
  /// </summary>
  private static string FullUuid(string uuid) {
    uuid = uuid?.Trim() ?? string.Empty;
    if (uuid.Length > 1 && uuid[0] == '{' && uuid[^1] == '}') {
      uuid = uuid[1..^1];
    }
    return uuid.Length == 4
      ? $"0000{uuid}-0000-1000-8000-00805F9B34FB"
      : uuid;
  }

  /// <summary>
  /// Wraps a synchronous result for the methods that return a UniTask without awaiting anything.
  /// </summary>
  private static UniTask<VLResult<bool, BleFailure>> Result(VLResult<bool, BleFailure> result) {
    return UniTask.FromResult(result);
  }
}
}
