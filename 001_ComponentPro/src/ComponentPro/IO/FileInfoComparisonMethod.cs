using System ;
using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// Types of file system item information comparison.
    /// </summary>
    public enum FileInfoComparisonMethod
    {
        /// <summary>
        /// File or directory name.
        /// </summary>
        Name ,

        /// <summary>
        /// File size.
        /// </summary>
        Size ,

        /// <summary>
        /// Creation date.
        /// </summary>
        CreationDate ,

        /// <summary>
        /// Last write time.
        /// </summary>
        LastWriteTime ,

        /// <summary>
        /// Last access time.
        /// </summary>
        LastAccessTime ,

        /// <summary>
        /// File attributes.
        /// </summary>
        Attributes ,

        /// <summary>
        /// Dirctory flag.
        /// </summary>
        Type ,
    }
}
