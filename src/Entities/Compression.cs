namespace Peltevel.Dormezo.OBBERIA.EC.Entities
{
    /// <summary>
    /// Image compression algorithm codes of ISO/IEC 19794-4:2005.
    /// </summary>
    public enum Compression : byte
    {
        Uncompressed_No_bit_packing = 0
    }
}
