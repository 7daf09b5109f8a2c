// Stand-in for the licence library that the VDM loads (VDMLicense.dll). It is not the vendor's
// library: it reads no licence and refuses every scanner's serial number.
using System.IO;

namespace VDMLicense
{
    public class classLicense
    {
        /// <summary>
        /// Returns 1 when the licence file is missing and -1 for any file found, since no licence
        /// file is valid here.
        /// </summary>
        public int Init(string path)
        {
            return File.Exists(path) ? -1 : 1;
        }

        /// <summary>
        /// Refuses every serial number.
        /// </summary>
        public bool IsValidSerialNumber(int serialNumber)
        {
            return false;
        }
    }
}
