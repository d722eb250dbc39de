/*
 * Defines a platform-neutral Bluetooth Low Energy contract with two parts. An adapter initializes,
 * scans, opens connections and shuts down, and each connection it opens discovers characteristics,
 * subscribes, writes and disconnects for one peripheral. Every method is asynchronous, takes a
 * cancellation token and returns a result that holds either a value or a BleFailure. Scan reports
 * each found peripheral through a callback, while a connection pushes notifications and
 * disconnections through events. The enums describe adapter and connection states, error codes,
 * disconnect causes and write modes.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.Bluetooth
{
    public enum BleAdapterState
    {
        Uninitialized,
        Ready,
        ShuttingDown
    }

    public enum BleConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    /// <summary>
    /// The numbers are explicit, so they stay fixed if members are reordered; keep the existing
    /// values when adding codes.
    /// </summary>
    public enum BleErrorCode
    {
        Unknown = 0,
        InvalidArgument = 1,
        NotInitialized = 2,
        InvalidState = 3,
        NotFound = 4,
        BluetoothUnavailable = 5,
        AccessDenied = 6,
        GattFailure = 7,
        Unsupported = 8,
        Cancelled = 9,
        Disconnected = 10,
        Timeout = 11,
        Shutdown = 12,
        PayloadTooLarge = 13
    }

    public enum BleDisconnectReason
    {
        Requested,
        ConnectionLost,
        AdapterUnavailable,
        Shutdown,
        PlatformError
    }

    public enum BleWritePreference
    {
        WithResponse,
        WithoutResponse
    }

    public interface IBlePlatformAdapter
    {
        BleAdapterState State { get; }
        UniTask<Libraries.VLResult<bool, BleFailure>> Initialize(CancellationToken cancellationToken);
        UniTask<Libraries.VLResult<bool, BleFailure>> Scan(BleScanRequest request, System.Action<BleScanResult> onFound, CancellationToken cancellationToken);
        /// <summary>
        /// On success the returned connection becomes the handle for all further work with that
        /// peripheral, since the adapter itself only scans, connects and shuts down.
        /// </summary>
        UniTask<Libraries.VLResult<IBleConnection, BleFailure>> Connect(PeripheralId peripheralId, CancellationToken cancellationToken);
        UniTask<Libraries.VLResult<bool, BleFailure>> Shutdown(CancellationToken cancellationToken);
    }

    public interface IBleConnection
    {
        PeripheralId PeripheralId { get; }
        BleConnectionState State { get; }

        event System.Action<BleNotification> NotificationReceived;
        event System.Action<BleDisconnection> Disconnected;

        UniTask<Libraries.VLResult<bool, BleFailure>> DiscoverRequiredCharacteristics(
            System.Collections.Generic.IReadOnlyCollection<BleCharacteristicId> requiredCharacteristics,
            CancellationToken cancellationToken
        );

        UniTask<Libraries.VLResult<bool, BleFailure>> Subscribe(
            BleCharacteristicId characteristic,
            CancellationToken cancellationToken
        );

        UniTask<Libraries.VLResult<bool, BleFailure>> Unsubscribe(
            BleCharacteristicId characteristic,
            CancellationToken cancellationToken
        );

        /// <summary>
        /// The preference chooses between the standard BLE write the peripheral acknowledges and
        /// the write without response.
        /// </summary>
        UniTask<Libraries.VLResult<bool, BleFailure>> Write(
            BleCharacteristicId characteristic,
            byte[] data,
            BleWritePreference preference,
            CancellationToken cancellationToken
        );

        UniTask<Libraries.VLResult<bool, BleFailure>> Disconnect(CancellationToken cancellationToken);
    }
}
