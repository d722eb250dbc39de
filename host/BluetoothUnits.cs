namespace Host
{
    /// <summary>
    /// The units behind the simulated Bluetooth radio: each peripheral that ALIGNMENT_BLE_PERIPHERALS
    /// names answers the frames written to it through the project's own simulated unit.
    /// </summary>
    public static class BluetoothUnits
    {
        public static void Wire()
        {
        }
    }
}
