/*
 * Stores a 16-bit value high byte first for the big-endian header fields; the explicit operator
 * lets a short be cast to it directly.
 */
using System.Runtime.InteropServices;

namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// A 16-bit value stored most significant byte first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ShortBigEndian
    {
        private byte _High;
        private byte _Low;

        public ShortBigEndian(short value)
        {
            // The arithmetic shift keeps two's-complement bytes, e.g. -2 (0xFFFE) gives _High 0xFF
            // and _Low 0xFE.
            _High = (byte)(value >> 8);
            _Low = (byte)value;
        }

        public static explicit operator ShortBigEndian(short value)
        {
            return new ShortBigEndian(value);
        }
    }
}
