using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// A condition to specify how to treat existing files in the target directory.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This type describes options that should be used when a file already exists.
    /// </para>
    /// </remarks>
    public enum FileOverwriteMode
    {
        /// <summary>
        /// Confirm what to do with the callback methods.
        /// </summary>
        Confirm ,

        /// <summary>
        /// Skip the current file and proceed with the next file (if one exists).
        /// </summary>
        Skip ,

        /// <summary>
        /// Overwrite the file.
        /// </summary>
        Overwrite ,

        /// <summary>
        /// Overwrite the file only if the source file is newer than the destination file.
        /// </summary>
        OverwriteOlderFiles ,

        /// <summary>
        /// Overwrite the file only if the source file is older than the destination file.
        /// </summary>
        OverwriteNewerFiles ,

        /// <summary>
        /// Overwrite the file only if the last modified time of the source file is different with the destination file.
        /// </summary>
        OverwriteFilesWithDifferentLastModifiedTime ,

        /// <summary>
        /// Overwrite the file only if the size of the source file is different with the destination file.
        /// </summary>
        OverwriteFilesWithDifferentSizes ,

        /// <summary>
        /// Overwrite the file only if the checksum of the source file is different with the destination file.
        /// </summary>
        OverwriteFilesWithDifferentChecksums ,

        /// <summary>
        /// Overwrite the file only if the result of the specified custom comparison between two files is not FileInfoComparisonResult.Equal.
        /// </summary>
        CustomCompare ,

        /// <summary>
        /// Resume the file transfer, if the destination file.
        /// </summary>
        ResumeFileTransfer ,

        /// <summary>
        /// Create a new unique file name to avoid overwriting the destination file.
        /// </summary>
        Rename ,
    }
}
