using System ;
using System.IO ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// Features of file system.
    /// </summary>
    [Flags]
    public enum FileSystemFeatures
    {
        /// <summary>
        /// Tells if the file system is compatible with DiskFileSystem.
        /// </summary>
        DiskFileSystemCompatible = 0x0001 ,

        /// <summary>
        /// Tells if copy file method can be used if the source file system is a DiskFileSystem.
        /// </summary>
        DirectFileCopyFromDiskFileSystem = 0x0002 ,

        /// <summary>
        /// Tells if the file system object can be reconnected after calling the cancel method.
        /// </summary>
        ReconnectAfterCancel = 0x0004 ,

        /// <summary>
        /// Tells if it can list a directory.
        /// </summary>
        ListDirectory = 0x0008 ,

        /// <summary>
        /// Tells if GetStream/GetOutputStream method can be used to read/write from/to which file system.
        /// </summary>
        CopyFileFromAnotherFileSystem = 0x0010 ,

        /// <summary>
        /// Tells if PutStream/PutOutputStream method can be used to read/write from/to which file system.
        /// </summary>
        CopyFileToAnotherFileSystem = 0x0020 ,

        /// <summary>
        /// Tells if the file system support  <seealso cref="ComponentPro.IO.FileSystemBase.ResolveSymlinkSync"/> method.
        /// </summary>
        ResolveSymlink = 0x0040 ,

        /// <summary>
        /// Tells if it can resume copying from.
        /// </summary>
        ResumeCopyFrom = 0x0080 ,

        /// <summary>
        /// Tells if it can resume copying to.
        /// </summary>
        ResumeCopyTo = 0x0100 ,

        /// <summary>
        /// Tells if the path of the file system must be normalized before passing it to server.
        /// </summary>
        RequirePathNormalization = 0x0200 ,

        /// <summary>
        /// Tells if multiple file operations can be done by an instance.
        /// </summary>
        MultipleOperationOnSingleInstance = 0x0400 ,

        /// <summary>
        /// Tells if this file system doesn't revolve around files.
        /// </summary>
        InMemory = 0x0800 ,

        /// <summary>
        /// Tells if this file system can copy file from another location that it can handle.
        /// </summary>
        SameSystemFileCopy = 0x4000 ,
    }
}
