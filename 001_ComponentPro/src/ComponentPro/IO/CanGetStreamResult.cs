using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// Result of determining if GetStream/GetOutputStream can be used.
    /// </summary>
    public enum CanGetStreamResult
    {
        /// <summary>
        /// All file systems can be used.
        /// </summary>
        Yes ,

        /// <summary>
        /// Neither file system can be used and TransferManagerBase will decide which transfer method to use.
        /// </summary>
        No ,

        /// <summary>
        /// Try source file system first. If it is not possible then use target file system.
        /// </summary>
        TargetFirst ,
    }
}
