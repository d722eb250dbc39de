using System;
using System.Runtime.InteropServices;

namespace Libraries
{
    /// <summary>
    /// All fields overlap at offset 0, so four bytes read as a 32-bit int or uint. LowByte is the
    /// low-order byte on little-endian hosts.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BytesConverterUnion4
    {
        [FieldOffset(0)]
        public Int32 IntValue;

        [FieldOffset(0)]
        public UInt32 UIntValue;

        [FieldOffset(0)]
        public byte LowByte;

        [FieldOffset(1)]
        public byte MidByte1;

        [FieldOffset(2)]
        public byte MidByte2;

        [FieldOffset(3)]
        public byte HighByte;

        /// <summary>
        /// Takes the first four bytes, lowest first.
        /// </summary>
        public BytesConverterUnion4(byte[] data)
        {
            IntValue = 0;
            UIntValue = 0;
            LowByte = data[0];
            MidByte1 = data[1];
            MidByte2 = data[2];
            HighByte = data[3];
        }
    }
}
