/*
 * Declares the types a smart control unit client works with: its connection state and signal
 * quality, error codes for connection and feature checks, the features and roles a unit can have,
 * a result tagged with the unit's device type, and a command transport. The transport either sends
 * a protocol command and waits for a response of a given data length within a timeout, or sends it
 * without a response. It can also abort pending requests or close, passing the given failure.
 */
using System.Threading;
using API.Bluetooth;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.DeviceService
{
    public enum BluetoothConnectionQulaity
    {
        None,
        Weak,
        Fair,
        Good,
        Excellent
    }

    public enum UnitClientState
    {
        Disconnected,
        Connecting,
        Discovering,
        Subscribing,
        Ready,
        Disconnecting
    }

    public enum UnitConnectionErrorCode
    {
        ClientNotBound,
        ClientNotReady
    }

    public enum UnitFeature
    {
        LCD,
        Distance,
        ContinuousMeasurement
    }

    public enum UnitFeatureErrorCode
    {
        UnknownFirmware,
        NotSupported
    }

    public enum UnitRole
    {
        Vlm,
        Vls
    }

    public struct UnitReturn<T>
    {
        public Libraries.TelmeZaAlgorithms.VlDeviceType UnitType;
        public T Return;
    }

    public interface IUnitCommandTransport
    {
        PeripheralId PeripheralId { get; }
        UnitRole Role { get; }

        UniTask<Libraries.VLResult<byte[], Libraries.Failure>> Send(
            API.CommandProtocol.Command command,
            int expectedResponseDataLength,
            int timeoutMs,
            System.Threading.CancellationToken cancellationToken
        );

        UniTask<Libraries.VLOption<Libraries.Failure>> SendWithoutResponse(
            API.CommandProtocol.Command command,
            System.Threading.CancellationToken cancellationToken
        );

        void AbortPending(Libraries.Failure failure);
        void Close(Libraries.Failure failure);
    }
}
