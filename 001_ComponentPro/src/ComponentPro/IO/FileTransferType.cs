using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// File transfer type.
    /// </summary>
    public enum FileTransferType
    {
        /// <summary>
        /// Treat files as binary.
        /// </summary>
        Binary ,

        /// <summary>
        /// Treat files as text.
        /// </summary>
        Ascii ,
    } ;
}
