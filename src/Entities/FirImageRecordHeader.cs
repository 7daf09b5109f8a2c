using System.Runtime.InteropServices;

namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// Finger image record header of ISO/IEC 19794-4:2005, 14 bytes, followed by the image data.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FirImageRecordHeader
    {
        public IntBigEndian ImageRecordLength;
        public byte FingerPosition;
        public byte CountOfViews;
        public byte ViewNumber;
        public byte Quality;
        public byte ImpressionType;
        public ShortBigEndian Width;
        public ShortBigEndian Height;
        public byte Reserved;
    }
}
