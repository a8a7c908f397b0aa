using System.IO ;
using System.ComponentModel ;
using FileAttributes = System.IO.FileAttributes ;

namespace ComponentPro.IO
{
    /// <summary>
    /// An interface for the file system objects that handle directory.
    /// </summary>
    public interface
    IDiskCompatibleFileSystem
    {
        /// <summary>
        /// Sets the file attributes.
        /// </summary>
        /// <param name="info">File information.</param>
        /// <param name="attributes">An object that contains attribute information.</param>
        void SetAttributes ( FileInfoBase info , FileAttributes attributes ) ;

        /// <summary>
        /// Sets the file attributes.
        /// </summary>
        /// <param name="file">Path of the file or directory.</param>
        /// <param name="attributes">An object that contains attribute information.</param>
        void SetAttributes ( string file , FileAttributes attributes ) ;

        /// <summary>
        /// Sets the file attributes synchronously.
        /// </summary>
        /// <param name="file">Path of the file or directory.</param>
        /// <param name="attributes">An object that contains attribute information.</param>
        /// <param name="asyncOp">Sync object associated to this operation.</param>
        void SetAttributesSync ( string file , FileAttributes attributes , AsyncOperation asyncOp ) ;

        /// <summary>
        /// Sets the file attributes synchronously.
        /// </summary>
        /// <param name="file">File information.</param>
        /// <param name="attributes">An object that contains attribute information.</param>
        /// <param name="asyncOp">Sync object associated to this operation.</param>
        void SetAttributesSync ( FileInfoBase file , FileAttributes attributes , AsyncOperation asyncOp ) ;
    }
}
