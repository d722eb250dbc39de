// Stand-in for the mobile BLE plugin's BluetoothLEHardwareInterface (Bluetooth LE for iOS/Android).
// Compile-only: MobileBlePlatformAdapter is dead code here (BlePlatform always builds the Windows
// adapter and nothing creates the mobile one), so these methods do nothing and never call back.
using System;

public static class BluetoothLEHardwareInterface
{
    public static void Initialize(bool asCentral, bool asPeripheral, Action action, Action<string> errorAction) { }

    public static void DeInitialize(Action action) { }

    public static void ScanForPeripheralsWithServices(string[] serviceUUIDs, Action<string, string> action, Action<string, string, int, byte[]> actionAdvertisingInfo) { }

    public static void StopScan() { }

    public static void ConnectToPeripheral(string name, Action<string> connectAction, Action<string, string> serviceAction, Action<string, string, string> characteristicAction, Action<string> disconnectAction) { }

    public static void DisconnectPeripheral(string name, Action<string> action) { }

    public static void DisconnectAll() { }

    public static void ReadRSSI(string name, Action<string, int> action) { }

    public static void WriteCharacteristic(string name, string service, string characteristic, byte[] data, int length, bool withResponse, Action<string> action) { }

    public static void SubscribeCharacteristicWithDeviceAddress(string name, string service, string characteristic, Action<string, string> notificationAction, Action<string, string, byte[]> action) { }

    public static void UnSubscribeCharacteristic(string name, string service, string characteristic, Action<string> action) { }
}
