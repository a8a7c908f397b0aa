using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// File comparison result.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If an existing destination file is part of the source file, <see cref="ComponentPro.IO.FileComparisonResult.Resumable"/> is returned. Note that
    /// if <see cref="ComponentPro.IO.FileComparisonResult.Resumable"/> is returned, FileTransferManager or FilesTransferManager will skip the current file for
    /// now and resume the file transfer later by automatically adding the file to the list of source files.
    /// </para>
    /// </remarks>
    public enum FileComparisonResult
    {
        /// <summary>
        /// Two files are equal.
        /// </summary>
        Equal ,

        /// <summary>
        /// Two files are not equal.
        /// </summary>
        NotEqual ,

        /// <summary>
        /// An existing destination file is part of the source file.
        /// </summary>
        Resumable ,
    }
}
