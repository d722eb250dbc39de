/*
 * Mutable record for one known dial indicator: a fixed id, name and BLE address, a settable
 * connection state, and its own dispatcher, so commands to this device run one at a time, apart
 * from other devices.
 */
namespace API.AccessoryService.DialIndicators
{
    public sealed class DialIndicatorDevice
    {
        public string Id { get; }
        public string Name { get; }
        public string Address { get; }
        public AccessoryConnectionState State { get; set; }
        public AccessoryCommandDispatcher Dispatcher { get; } = new AccessoryCommandDispatcher();

        public DialIndicatorDevice(
            string id,
            string name,
            string address,
            AccessoryConnectionState state = AccessoryConnectionState.None)
        {
            Id = id;
            Name = name;
            Address = address;
            State = state;
        }
    }
}
