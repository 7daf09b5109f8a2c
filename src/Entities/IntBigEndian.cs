/*
 * Holds a 32-bit value as four bytes, most significant first, so it marshals straight into the
 * record headers; e.g. 0x01020304 is stored as 0x01, 0x02, 0x03, 0x04.
 */
using System.Runtime.InteropServices;

namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// A 32-bit value stored most significant byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IntBigEndian
    {
        /// <summary>
        /// Under the sequential layout, declaration order is memory order, so _Byte3 must stay
        /// first.
        /// </summary>
        private byte _Byte3;
        private byte _Byte2;
        private byte _Byte1;
        private byte _Byte0;

        public IntBigEndian(int value)
        {
            _Byte3 = (byte)(value >> 24);
            _Byte2 = (byte)(value >> 16);
            _Byte1 = (byte)(value >> 8);
            _Byte0 = (byte)value;
        }
    }
}
