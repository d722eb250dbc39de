/*
 * Overlays one 16-bit slot as an unsigned value, a signed value and two bytes. Offset 0 holds the
 * low-order byte only on little-endian machines.
 */
using System;
using System.Runtime.InteropServices;

namespace Libraries
{
    [StructLayout(LayoutKind.Explicit)]
    internal struct BytesConverterUnion2
    {
        [FieldOffset(0)]
        public UInt16 UshortValue;

        [FieldOffset(0)]
        public Int16 ShortValue;

        [FieldOffset(0)]
        public byte LowByte;

        [FieldOffset(1)]
        public byte HighByte;
    }
}
