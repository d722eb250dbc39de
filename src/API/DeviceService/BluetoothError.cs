using Libraries;
using Libraries.TelmeZaAlgorithms;

namespace API.DeviceService
{
    /// <summary>
    /// Represents an error that occurred while interacting with a Bluetooth device, 
    /// including connection failures, communication errors, and other Bluetooth-related issues.
    /// This class extends the <see cref="Failure"/> class to provide detailed information about the error, including the device that caused it.
    /// </summary>
    public class BluetoothError : Failure
    {
        /// <summary>
        /// Default failure name when a caller passes none.
        /// </summary>
        private const string NAME = "UnitBleService";

        /// <summary>
        /// A null name falls back to the default, so derived errors can supply their own.
        /// </summary>
        public BluetoothError(string message, FailureType type = FailureType.Error, string name = null)
            : base(name ?? NAME, message, type)
        {
        }
    }

    public class BluetoothConnectionError : BluetoothError
    {
        /// <summary>
        /// Connection errors carry their own name so they can be told apart from other Bluetooth
        /// errors.
        /// </summary>
        private const string NAME = "UnitBleService:ConnectionError";

        /// <summary>
        /// The device that caused the Bluetooth connection error.
        /// This allows for more granular error reporting and handling, as well as better user feedback in case of a connection failure.
        /// </summary>
        public VlDeviceType DeviceCausedError { get; }

        public BluetoothConnectionError(string message, FailureType type, VlDeviceType device)
            : base(message, type, NAME)
        {
            DeviceCausedError = device;
        }
    }
}
