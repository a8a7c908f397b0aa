using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// Status of file system exception.
    /// </summary>
    public enum FileSystemExceptionStatus
    {
        /// <summary>
        /// Unknown error.
        /// </summary>
        UnknownError ,

        /// <summary>
        /// Operation was canceled.
        /// </summary>
        OperationCanceled ,

        /// <summary>
        /// Can't transfer file if data transfer is not suported by either source file system or destination file system.
        /// </summary>
        BothSourceAndDestinationDoNotSupportDataTransfer ,

        /// <summary>
        /// Invalid operation.
        /// </summary>
        InvalidOperation ,

        /// <summary>
        /// Not supported.
        /// </summary>
        NotSupported ,

        /// <summary>
        /// The file already exists.
        /// </summary>
        FileAlreadyExists ,

        /// <summary>
        /// The directory already exists.
        /// </summary>
        DirectoryAlreadyExists ,

        /// <summary>
        /// Unable to resolve a symbolic link.
        /// </summary>
        CannotResolveSymlink ,

        /// <summary>
        /// Unable to create the directory.
        /// </summary>
        CannotCreateDirectory ,

        /// <summary>
        /// Unable to delete the file.
        /// </summary>
        CannotDeleteFile ,

        /// <summary>
        /// Unable to delete the directory.
        /// </summary>
        CannotDeleteDirectory ,

        /// <summary>
        /// Unable to set file permission.
        /// </summary>
        CannotSetFilePermissions ,

        /// <summary>
        /// Unable to set file attributes.
        /// </summary>
        CannotSetFileAttributes ,

        /// <summary>
        /// Unable to move or rename the file or directory.
        /// </summary>
        CannotMoveItem ,

        /// <summary>
        /// A symbolic link was found that might lead to infinite recursion.
        /// </summary>
        LinkDetected ,

        /// <summary>
        /// A symbolic link was found that's eventually leading to infinite recursion.
        /// </summary>
        RecursiveLinkDetected ,

        /// <summary>
        /// File transfer failed.
        /// </summary>
        TransferFailed ,

        /// <summary>
        /// Unable to get the file or directory information because a part of the path doesn't exist.
        /// </summary>
        FileOrDirectoryNotFound ,

        /// <summary>
        /// Opening a file for downloading, uploading or writing failed.
        /// </summary>
        OpenFailed ,

        /// <summary>
        /// Trying to upload or overwrite a file that is read only.
        /// </summary>
        FileIsReadOnly ,

        /// <summary>
        /// Failed to determine the directory structure for file transfer operation.
        /// </summary>
        DirectoryStructureRetrievalFailed ,
    }
}
