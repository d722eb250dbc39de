/*
 * Decodes a device status byte into one flag per bit and formats it for logs. The constructor
 * reads every flag once from the byte and also keeps the raw byte. The isUnit choice only decides
 * how much ToString prints.
 */
using System;

namespace API.CommandProtocol
{
    public struct CommandStatus
    {
        private bool _isUnit;
        public bool IsDone { get; private set; }
        public bool IsError { get; private set; }
        public bool IsLaserOn { get; private set; }
        public bool IsCentralPointInZone { get; private set; }
        public bool IsRedLedOn { get; private set; }
        public bool IsGreenLedOn { get; private set; }
        public bool IsOverflow { get; private set; }
        public bool IsMarkerNormal { get; private set; }
        private byte _status;

        public byte AsByte => _status;

        private const byte DONE = 0x01;
        private const byte ERROR = 0x02;
        private const byte LASER_ON = 0x04;
        private const byte CENTRAL_POSITION_IN_ZONE = 0x08;
        private const byte RED_LED_ON = 0x10;
        private const byte GREEN_LED_ON = 0x20;
        private const byte OVERFLOW = 0x40;
        private const byte MARKER_NORMAL = 0x80;
        private const byte MOCK_STATUS = 0x9D;

        /// <summary>
        /// Replaces only the raw byte used by AsByte, ToString and AsByteString; the Is* flags keep
        /// the values decoded in the constructor.
        /// </summary>
        public void SetStatusDirectly(byte status)
        {
            _status = status;
        }

        public static CommandStatus MockStatus()
        {
            return new CommandStatus(MOCK_STATUS);
        }

        /// <summary>
        /// isUnit defaults to true, so statuses built by Command.ParseResponse print every flag.
        /// </summary>
        public CommandStatus(byte cmdStatus, bool isUnit = true)
        {
            _isUnit = isUnit;
            // Each flag is one bit: 0x05 sets IsDone and IsLaserOn and leaves every other flag
            // false.
            IsDone = (cmdStatus & DONE) == DONE;
            IsError = (cmdStatus & ERROR) == ERROR;
            IsLaserOn = (cmdStatus & LASER_ON) == LASER_ON;
            IsCentralPointInZone = (cmdStatus & CENTRAL_POSITION_IN_ZONE) == CENTRAL_POSITION_IN_ZONE;
            IsRedLedOn = (cmdStatus & RED_LED_ON) == RED_LED_ON;
            IsGreenLedOn = (cmdStatus & GREEN_LED_ON) == GREEN_LED_ON;
            IsOverflow = (cmdStatus & OVERFLOW) == OVERFLOW;
            IsMarkerNormal = (cmdStatus & MARKER_NORMAL) == MARKER_NORMAL;
            _status = cmdStatus;
        }

        public void SetType(bool isUnit = true)
        {
            _isUnit = isUnit;
        }

        public override string ToString()
        {
            // A default-constructed status has _isUnit false, so it prints only DONE and ERROR
            // until SetType(true) is called.
            if (!_isUnit)
                return $"STS: {Convert.ToString(_status, 2)} -> DONE: {IsDone}, ERROR: {IsError}";


            return
                $"STS: {Convert.ToString(_status, 2)} -> DONE: {IsDone}, ERROR: {IsError}, IS_LASER_ON: {IsLaserOn}, CENTRAL_POSITION: {IsCentralPointInZone}, RED_LED: {IsRedLedOn}, GREEN_LED: {IsGreenLedOn}, OVERFLOW: {IsOverflow}, MARKER_NORMAL: {IsMarkerNormal}";
        }

        public string AsByteString()
        {
            // Pads to eight digits, so 0x05 gives 00000101, whereas ToString prints the unpadded
            // 101.
            return Convert.ToString(_status, 2).PadLeft(8, '0');
        }
    }
}
