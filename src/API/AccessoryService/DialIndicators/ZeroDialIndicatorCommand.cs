/*
 * Sends the dial indicator's zero command to one device as a single write, without waiting for a
 * reply. The transport, profile, device and timeout are fixed at construction. Execute takes the
 * device's address and fails with AccessoryNotSubscribed unless the transport holds that address
 * in the Subscribed state.
 */
using API.AccessoryService;
using Cysharp.Threading.Tasks;
using Libraries;

namespace API.AccessoryService.DialIndicators
{
    internal sealed class ZeroDialIndicatorCommand
    {
        private readonly BleAccessoryTransport _transport;
        private readonly AccessoryBleProfile _profile;
        private readonly DialIndicatorDevice _device;
        private readonly int _timeoutMs;

        public ZeroDialIndicatorCommand(
            BleAccessoryTransport transport,
            AccessoryBleProfile profile,
            DialIndicatorDevice device,
            int timeoutMs)
        {
            _transport = transport;
            _profile = profile;
            _device = device;
            _timeoutMs = timeoutMs;
        }

        public UniTask<VLResult<bool, Failure>> Execute()
        {
            return _transport.WriteWithoutResponse(
                _device.Address,
                _profile,
                DialIndicatorProtocol.BuildZeroCommand(),
                _timeoutMs);
        }
    }
}
