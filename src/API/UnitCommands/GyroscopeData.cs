/*
 * Converts two unit payloads. LCDConfig serializes display settings into a 14-byte command body,
 * and GyroscopeData parses a gyroscope reply into summed axis readings and a sample count.
 */
using Libraries;
using System.Collections.Generic;

namespace API.UnitCommands
{
    public struct LCDConfig
    {
        public LCDScreenType ScreenType;
        public byte Reserved;
        public float HorizontalOffset;
        public float HorizontalAngle;
        public float VerticalOffset;
        public float VerticalAngle;
        public LCDTolerance HorizontalOffsetTolerance;
        public LCDTolerance HorizontalAngleTolerance;
        public LCDTolerance VerticalOffsetTolerance;
        public LCDTolerance VerticalAngleTolerance;

        /// <summary>
        /// Each float is scaled by 100 and truncated to a short, so HorizontalOffset 1.234 becomes
        /// 123 (0x007B). The result is written high byte first, the reverse of GyroscopeData's
        /// order. Layout: screen type, reserved byte, four 2-byte values, then four tolerance
        /// bytes.
        /// </summary>
        public List<byte> AsBytes()
        {
            BytesConverterUnion2 horizontalPosition = new BytesConverterUnion2
            {
                ShortValue = (short)(HorizontalOffset * 100)
            };

            BytesConverterUnion2 horizontalAngle = new BytesConverterUnion2
            {
                ShortValue = (short)(HorizontalAngle * 100)
            };

            BytesConverterUnion2 verticalPosition = new BytesConverterUnion2
            {
                ShortValue = (short)(VerticalOffset * 100)
            };

            BytesConverterUnion2 verticalAngle = new BytesConverterUnion2
            {
                ShortValue = (short)(VerticalAngle * 100)
            };

            return new List<byte>()
            {
                (byte)ScreenType,
                Reserved,
                horizontalPosition.HighByte,
                horizontalPosition.LowByte,
                horizontalAngle.HighByte,
                horizontalAngle.LowByte,
                verticalPosition.HighByte,
                verticalPosition.LowByte,
                verticalAngle.HighByte,
                verticalAngle.LowByte,
                (byte)HorizontalOffsetTolerance,
                (byte)HorizontalAngleTolerance,
                (byte)VerticalOffsetTolerance,
                (byte)VerticalAngleTolerance
            };
        }
    }

    public struct GyroscopeData
    {
        public byte Status;
        public int Xsum;
        public int Ysum;
        public int Zsum;
        public ushort DataCount;

        /// <summary>
        /// Needs at least 15 bytes, and a shorter list throws when indexed. Status is at 0. The
        /// three 4-byte signed sums start at 1, 5 and 9, with the first byte of each filling
        /// LowByte. The unsigned 2-byte count is at 13 and 14, LowByte first.
        /// </summary>
        public static GyroscopeData FromBytes(List<byte> bytes)
        {
            return new GyroscopeData
            {
                Status = bytes[0],
                Xsum = new BytesConverterUnion4
                {
                    LowByte = bytes[1],
                    MidByte1 = bytes[2],
                    MidByte2 = bytes[3],
                    HighByte = bytes[4]
                }.IntValue,
                Ysum = new BytesConverterUnion4
                {
                    LowByte = bytes[5],
                    MidByte1 = bytes[6],
                    MidByte2 = bytes[7],
                    HighByte = bytes[8]
                }.IntValue,
                Zsum = new BytesConverterUnion4
                {
                    LowByte = bytes[9],
                    MidByte1 = bytes[10],
                    MidByte2 = bytes[11],
                    HighByte = bytes[12]
                }.IntValue,
                DataCount = new BytesConverterUnion2
                {
                    LowByte = bytes[13],
                    HighByte = bytes[14]
                }.UshortValue,
            };
        }
    }
}
