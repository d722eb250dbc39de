/*
 * Immutable value types that describe which BLE devices and characteristics an accessory uses, and
 * what a scan reports about each device it finds.
 */
namespace API.AccessoryService
{
    public readonly struct AccessoryBleProfile
    {
        /// <summary>
        /// When this is blank or whitespace, scans don't filter by name; otherwise a device's name
        /// must contain this text.
        /// </summary>
        public string DeviceNamePrefix { get; }
        /// <summary>
        /// When this is blank, the scan request carries no service filter.
        /// </summary>
        public string ServiceUuid { get; }
        public string WriteCharacteristicUuid { get; }
        public string NotifyCharacteristicUuid { get; }

        public AccessoryBleProfile(
            string deviceNamePrefix,
            string serviceUuid,
            string writeCharacteristicUuid,
            string notifyCharacteristicUuid)
        {
            DeviceNamePrefix = deviceNamePrefix;
            ServiceUuid = serviceUuid;
            WriteCharacteristicUuid = writeCharacteristicUuid;
            NotifyCharacteristicUuid = notifyCharacteristicUuid;
        }
    }

    public readonly struct ScannedAccessoryInfo
    {
        public string Name { get; }
        /// <summary>
        /// The peripheral id string, which the transport later uses as its connection key.
        /// </summary>
        public string Address { get; }

        public ScannedAccessoryInfo(string name, string address)
        {
            Name = name;
            Address = address;
        }
    }
}
