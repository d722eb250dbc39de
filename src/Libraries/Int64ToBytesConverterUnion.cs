using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Libraries
{
    /// <summary>
    /// Eight bytes read as one 64-bit integer, lowest byte first on every host.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Int64ToBytesConverterUnion
    {
        [FieldOffset(0)]
        public Int64 IntValue;

        public Int64ToBytesConverterUnion(byte[] data)
        {
            IntValue = BinaryPrimitives.ReadInt64LittleEndian(data);
        }
    }
}
