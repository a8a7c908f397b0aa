using System ;
using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// Type of checksum that is used for comparing two files.
    /// </summary>
    public enum FileChecksumType
    {
        /// <summary>
        /// Cyclic Redundancy Check. The checksum is a 16-bit unsigned integer.
        /// </summary>
        Crc ,

        /// <summary>
        /// MD5. The checksum is a 16 bytes array.
        /// </summary>
        MD5 ,

        /// <summary>
        /// SHA-1. The checksum is a 20 bytes array.
        /// </summary>
        SHA1 ,
    }
}
