using System.Runtime.InteropServices;

namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// General record header of an ISO/IEC 19794-4:2005 finger image record, 32 bytes in the
    /// standard's order. RecordLengthHigh and RecordLength together hold the 6-byte record length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    public struct FirRecordHeader
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string FormatId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 4)]
        public string FormatVersion;
        public ShortBigEndian RecordLengthHigh;
        public IntBigEndian RecordLength;
        public ShortBigEndian CaptureDeviceId;
        public ShortBigEndian ImageAcquisitionLevel;
        public byte NumberOfFingers;
        public byte ScaleUnits;
        public ShortBigEndian ScanResolutionX;
        public ShortBigEndian ScanResolutionY;
        public ShortBigEndian ImageResolutionX;
        public ShortBigEndian ImageResolutionY;
        public byte PixelDepth;
        public Compression ImageCompressionAlgo;
        public ShortBigEndian Reserved;
    }
}
