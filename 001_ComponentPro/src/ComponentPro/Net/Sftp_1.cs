using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Permissions;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using ComponentPro;
using ComponentPro.IO;
using ComponentPro.Diagnostics;
using System.Threading.Tasks;

namespace ComponentPro.Net
{
    /// <summary>
    /// Represents an SSH File Transfer Protocol (SFTP) client. SFTP provides reliable and secure file system access over a Secure Shell (SSH) channel.
    /// </summary>
    public partial class Sftp : ComponentPro.IO.FileSystem, IRemoteFileSystem, ISecureShellClient
    {
        /// <summary>
        /// Uploads the specified file from the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to Upload the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public FileSystemTransferStatistics Upload(string localPath, string remotePath, TransferOptions options)
        {
            // c_K2K may rewrite localPath through ref, and its result decides whether the base
            // directory is included. It must run before the path is passed on. Upload starts with
            // no file list and passes 0 and false as the last two arguments.
            bool includeBaseDirectory = DiskFileSystem.Default.c_K2K(ref localPath);
            return Upload(localPath, includeBaseDirectory, null, remotePath, options, 0, false);
        }

        /// <summary>
        /// Occurs after a UploadAsync call has been completed.
        /// </summary>
        [Description("Occurs after a UploadAsync call has been completed.")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public event ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> UploadCompleted
        {
            // Lock-free subscription. The new combined delegate is published only if ie still
            // holds the value it was built from. Otherwise the loop rebuilds it from the fresher
            // value, so a concurrent add or remove is never lost.
            add
            {
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> current = ie;
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> combined = (ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref ie, combined, previous);
                } while (current != previous);
            }
            // Same compare-and-swap loop as add. Removing a handler that is not subscribed leaves
            // the list unchanged, and the loop ends after one pass.
            remove
            {
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> current = ie;
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> remaining = (ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref ie, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raises the <see cref="UploadCompleted"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A ExtendedAsyncCompletedEventArgs&lt;FileSystemTransferStatistics&gt; that contains the event data.</param>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnUploadCompleted(object sender, ExtendedAsyncCompletedEventArgs<FileSystemTransferStatistics> e)
        {
            // The field is read once into a local. A handler removed on another thread between the
            // null test and the call cannot cause a null invocation.
            ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> handler = ie;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Occurs after a DownloadAsync call has been completed.
        /// </summary>
        [Description("Occurs after a DownloadAsync call has been completed.")]
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public event ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> DownloadCompleted
        {
            // Same lock-free compare-and-swap subscription as UploadCompleted, applied to the ig
            // field.
            add
            {
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> current = ig;
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> combined = (ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics>)Delegate.Combine(previous, value);
                    current = Interlocked.CompareExchange(ref ig, combined, previous);
                } while (current != previous);
            }
            remove
            {
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> current = ig;
                ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> previous;
                do
                {
                    previous = current;
                    ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> remaining = (ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics>)Delegate.Remove(previous, value);
                    current = Interlocked.CompareExchange(ref ig, remaining, previous);
                } while (current != previous);
            }
        }

        /// <summary>
        /// Raises the <see cref="DownloadCompleted"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">A ExtendedAsyncCompletedEventArgs&lt;FileSystemTransferStatistics&gt; that contains the event data.</param>
        [Browsable(false)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnDownloadCompleted(object sender, ExtendedAsyncCompletedEventArgs<FileSystemTransferStatistics> e)
        {
            // The field is copied to a local for the same reason as in OnUploadCompleted.
            ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> handler = ig;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // c_K2K is applied to the local path on the disk file system. Download overloads apply
            // the same step to the remote path on this instance instead.
            bool includeBaseDirectory = DiskFileSystem.Default.c_K2K(ref localPath);
            return UploadAsync(localPath, includeBaseDirectory, null, remotePath, options, callback, userState);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, TransferOptions options, object userState = null)
        {
            // Overloads without a callback pass OnUploadCompleted as the completion callback,
            // which is how UploadCompleted gets raised. The overloads that take a callback pass
            // the caller's delegate in its place.
            return UploadAsync(localPath, remotePath, options, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to upload subdirectories recursively.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, bool recursive, FileOverwriteMode fileExistsAction, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            bool includeBaseDirectory = DiskFileSystem.Default.c_K2K(ref localPath);
            return UploadAsync(localPath, includeBaseDirectory, remotePath, recursive, fileExistsAction, callback, userState);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to upload subdirectories recursively.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, bool recursive, FileOverwriteMode fileExistsAction, object userState = null)
        {
            return UploadAsync(localPath, remotePath, recursive, fileExistsAction, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the upload operation.</param>
        /// <param name="localFilesToTransfer">The list of files to upload. If this value is given, <i>localPath</i> and its recursive content are ignored based the search condition provided within the options. Should be null to transfer all files at or below the <i>localPath</i>.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, bool includeBaseDirectory, IEnumerable localFilesToTransfer, string remotePath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            FileSystem localFileSystem = new DiskFileSystem();
            // The check runs on the calling thread before the task is created, so anything it
            // throws reaches the caller directly and is not stored in the returned task.
            c_GZM(localFileSystem, localPath, "localPath", localFilesToTransfer, remotePath, options, 0);

            // Slot order in this array is source file system, source path, include flag, file
            // list, destination file system, destination path, options. For upload, the local side
            // is the source and this instance is the destination. The download overloads swap the
            // two sides.
            object[] arguments = new object[] { localFileSystem, localPath, includeBaseDirectory, localFilesToTransfer, this, remotePath, options };
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, new c_D(FileSystem.c_P), 0, arguments);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the upload operation.</param>
        /// <param name="localFilesToTransfer">The list of files to upload. If this value is given, <i>localPath</i> and its recursive content are ignored based the search condition provided within the options. Should be null to transfer all files at or below the <i>localPath</i>.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, bool includeBaseDirectory, IEnumerable localFilesToTransfer, string remotePath, TransferOptions options, object userState = null)
        {
            return UploadAsync(localPath, includeBaseDirectory, localFilesToTransfer, remotePath, options, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads the specified files matching search condition to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="searchCondition">The search condition.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // Passing only a search condition always overwrites existing remote files. A null
            // condition is passed through as is.
            TransferOptions options = new TransferOptions(searchCondition, FileOverwriteMode.Overwrite);
            bool includeBaseDirectory = DiskFileSystem.Default.c_K2K(ref localPath);
            return UploadAsync(localPath, includeBaseDirectory, null, remotePath, options, callback, userState);
        }

        /// <summary>
        /// Uploads the specified files matching search condition to the server.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="searchCondition">The search condition.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, SearchCondition searchCondition, object userState = null)
        {
            return UploadAsync(localPath, remotePath, searchCondition, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads a file or directory at <i>localPath</i> and containing all its subdirectories and files into the directory at <i>remotePath</i>.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // The cast selects the search-condition overload. A bare null would match both this
            // overload and the TransferOptions overload, and the call would be ambiguous.
            return UploadAsync(localPath, remotePath, (SearchCondition)null, callback, userState);
        }

        /// <summary>
        /// Uploads a file or directory at <i>localPath</i> and containing all its subdirectories and files into the directory at <i>remotePath</i>.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, string remotePath, object userState = null)
        {
            return UploadAsync(localPath, remotePath, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads a file or directory at <i>localPath</i> and containing all its subdirectories and files into the directory at <i>remotePath</i>.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to upload subdirectories recursively.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, bool includeBaseDirectory, string remotePath, bool recursive, FileOverwriteMode fileExistsAction, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // The recursive shortcut always skips symbolic links on upload. The download
            // counterpart takes the symlink action from the caller.
            TransferOptions options = new TransferOptions(true, recursive, OptionValue.Auto, null, fileExistsAction, SymlinksResolveAction.Skip);
            return UploadAsync(localPath, includeBaseDirectory, null, remotePath, options, callback, userState);
        }

        /// <summary>
        /// Uploads a file or directory at <i>localPath</i> and containing all its subdirectories and files into the directory at <i>remotePath</i>.
        /// </summary>
        /// <param name="localPath">The local file the directory to upload.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to upload subdirectories recursively.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(string localPath, bool includeBaseDirectory, string remotePath, bool recursive, FileOverwriteMode fileExistsAction, object userState = null)
        {
            return UploadAsync(localPath, includeBaseDirectory, remotePath, recursive, fileExistsAction, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads the specified list of files.
        /// </summary>
        /// <param name="localFilesToTransfer">The list of under the base directory to transfer.</param>
        /// <param name="remotePath">The remote file or directory to which to send the files listed in the <i>localFilesToTransfer</i> argument.</param>
        /// <param name="options">The options to use.</param>
        /// <remarks>
        /// This version of <see cref="UploadAsync(string,string,TransferOptions,ExtendedAsyncCompletedEventHandler&lt;FileSystemTransferStatistics&gt;,object)">UploadAsync</see> does not require a target directory argument because it uses the virtual base directory, set by calling the <see cref="ComponentPro.IO.FileSystem.SetLocalBase">SetLocalBase</see> method, to determine these values. Remote files for which the local base doesn't contain the same remote name are discarded.
        /// </remarks>
        public Task<FileSystemTransferStatistics> UploadAsync(IEnumerable localFilesToTransfer, string remotePath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // A null path and a false include flag mean the list alone decides what is sent. The
            // cast keeps the call on the string-path overload.
            return UploadAsync((string)null, false, localFilesToTransfer, remotePath, options, callback, userState);
        }

        /// <summary>
        /// Uploads the specified list of files.
        /// </summary>
        /// <param name="localFilesToTransfer">The list of under the base directory to transfer.</param>
        /// <param name="remotePath">The remote file or directory to which to send the files listed in the <i>localFilesToTransfer</i> argument.</param>
        /// <param name="options">The options to use.</param>
        /// <remarks>
        /// This version of <see cref="UploadAsync(string,string,TransferOptions,ExtendedAsyncCompletedEventHandler&lt;FileSystemTransferStatistics&gt;,object)">UploadAsync</see> does not require a target directory argument because it uses the virtual base directory, set by calling the <see cref="ComponentPro.IO.FileSystem.SetLocalBase">SetLocalBase</see> method, to determine these values. Remote files for which the local base doesn't contain the same remote name are discarded.
        /// </remarks>
        public Task<FileSystemTransferStatistics> UploadAsync(IEnumerable localFilesToTransfer, string remotePath, TransferOptions options, object userState = null)
        {
            return UploadAsync(localFilesToTransfer, remotePath, options, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="sourceFileSystem">The journaling file system to use to obtain information about source directory.</param>
        /// <param name="sourcePath">The source file or directory path.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the upload operation.</param>
        /// <param name="sourceFilesToTransfer">The list of files to upload. If this value is given, <i>localPath</i> and its recursive content are ignored based the search condition provided within the options. Should be null to transfer all files at or below the <i>localPath</i>.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(FileSystem sourceFileSystem, string sourcePath, bool includeBaseDirectory, IEnumerable sourceFilesToTransfer, string remotePath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // The caller supplies the source file system, so a non-disk source can be uploaded.
            // The argument name given to c_GZM is "sourcePath", to match this parameter.
            c_GZM(sourceFileSystem, sourcePath, "sourcePath", sourceFilesToTransfer, remotePath, options, 0);

            object[] arguments = new object[] { sourceFileSystem, sourcePath, includeBaseDirectory, sourceFilesToTransfer, this, remotePath, options };
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, new c_D(FileSystem.c_P), 0, arguments);
        }

        /// <summary>
        /// Uploads the specified file or directory to the server.
        /// </summary>
        /// <param name="sourceFileSystem">The journaling file system to use to obtain information about source directory.</param>
        /// <param name="sourcePath">The source file or directory path.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the upload operation.</param>
        /// <param name="sourceFilesToTransfer">The list of files to upload. If this value is given, <i>localPath</i> and its recursive content are ignored based the search condition provided within the options. Should be null to transfer all files at or below the <i>localPath</i>.</param>
        /// <param name="remotePath">The remote file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> UploadAsync(FileSystem sourceFileSystem, string sourcePath, bool includeBaseDirectory, IEnumerable sourceFilesToTransfer, string remotePath, TransferOptions options, object userState = null)
        {
            return UploadAsync(sourceFileSystem, sourcePath, includeBaseDirectory, sourceFilesToTransfer, remotePath, options, OnUploadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // c_K2K is called on this instance, since the remote path is the one being split or
            // adjusted here.
            bool includeBaseDirectory = c_K2K(ref remotePath);
            return DownloadAsync(remotePath, includeBaseDirectory, null, localPath, options, callback, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, TransferOptions options, object userState = null)
        {
            return DownloadAsync(remotePath, localPath, options, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to download subdirectories within the directory at <i>localPath</i>.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        /// <param name="symlinksResolveAction">The action to take when downloading a symbolic link that points to the file or directory.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            bool includeBaseDirectory = c_K2K(ref remotePath);
            return DownloadAsync(remotePath, includeBaseDirectory, localPath, recursive, fileExistsAction, symlinksResolveAction, callback, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to download subdirectories within the directory at <i>localPath</i>.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        /// <param name="symlinksResolveAction">The action to take when downloading a symbolic link that points to the file or directory.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction, object userState = null)
        {
            return DownloadAsync(remotePath, localPath, recursive, fileExistsAction, symlinksResolveAction, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download.</param>
        /// <param name="localPath">The local file or directory which to download.</param>
        /// <param name="options">The options to use.</param>
        /// <remarks>
        /// This version of <see cref="DownloadAsync(string,string,TransferOptions,ExtendedAsyncCompletedEventHandler&lt;FileSystemTransferStatistics&gt;,object)">DownloadAsync</see> does not require a remote directory argument because it uses the current remote directory, set by calling the <see cref="Sftp.SetCurrentRemoteDirectory">SetCurrentRemoteDirectory</see> method, to determine these values. Local files for which the remote base doesn't contain the same local name are discarded.
        /// </remarks>
        public Task<FileSystemTransferStatistics> DownloadAsync(IEnumerable remoteFilesToTransfer, string localPath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            return DownloadAsync((string)null, false, remoteFilesToTransfer, localPath, options, callback, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download.</param>
        /// <param name="localPath">The local file or directory which to download.</param>
        /// <param name="options">The options to use.</param>
        /// <remarks>
        /// This version of <see cref="DownloadAsync(string,string,TransferOptions,ExtendedAsyncCompletedEventHandler&lt;FileSystemTransferStatistics&gt;,object)">DownloadAsync</see> does not require a remote directory argument because it uses the current remote directory, set by calling the <see cref="Sftp.SetCurrentRemoteDirectory">SetCurrentRemoteDirectory</see> method, to determine these values. Local files for which the remote base doesn't contain the same local name are discarded.
        /// </remarks>
        public Task<FileSystemTransferStatistics> DownloadAsync(IEnumerable remoteFilesToTransfer, string localPath, TransferOptions options, object userState = null)
        {
            return DownloadAsync(remoteFilesToTransfer, localPath, options, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the download operation.</param>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download.</param>
        /// <param name="localPath">The local file or directory which to download.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, string localPath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            FileSystem localFileSystem = new DiskFileSystem();
            // The check runs synchronously, before the download is scheduled. Note that c_FZM
            // takes the remote side first and c_GZM takes the local side first.
            c_FZM(remotePath, remoteFilesToTransfer, localFileSystem, localPath, "localPath", options, 0);

            // This instance fills the source slots and the new disk file system fills the
            // destination slots, mirroring the upload array.
            object[] arguments = new object[] { this, remotePath, includeBaseDirectory, remoteFilesToTransfer, localFileSystem, localPath, options };
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, new c_D(FileSystem.c_P), 0, arguments);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory in the download operation.</param>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download.</param>
        /// <param name="localPath">The local file or directory which to download.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, string localPath, TransferOptions options, object userState = null)
        {
            return DownloadAsync(remotePath, includeBaseDirectory, remoteFilesToTransfer, localPath, options, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="searchCondition">The search condition.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // As with upload, a search condition alone always overwrites existing local files.
            TransferOptions options = new TransferOptions(searchCondition, FileOverwriteMode.Overwrite);
            bool includeBaseDirectory = c_K2K(ref remotePath);
            return DownloadAsync(remotePath, includeBaseDirectory, null, localPath, options, callback, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="searchCondition">The search condition.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, SearchCondition searchCondition, object userState = null)
        {
            return DownloadAsync(remotePath, localPath, searchCondition, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads a file or directory at <i>remotePath</i> and containing all its subdirectories and files into the directory at <i>localPath</i>.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // The plain remote-to-local overload uses a null search condition with Overwrite.
            // Existing local files are replaced.
            TransferOptions options = new TransferOptions(null, FileOverwriteMode.Overwrite);
            bool includeBaseDirectory = c_K2K(ref remotePath);
            return DownloadAsync(remotePath, includeBaseDirectory, null, localPath, options, callback, userState);
        }

        /// <summary>
        /// Downloads a file or directory at <i>remotePath</i> and containing all its subdirectories and files into the directory at <i>localPath</i>.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localPath, object userState = null)
        {
            return DownloadAsync(remotePath, localPath, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads a file or directory at <i>remotePath</i> and containing all its subdirectories and files into the directory at <i>localPath</i>.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to download subdirectories within the directory at <i>localPath</i>.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        /// <param name="symlinksResolveAction">The action to take when downloading a symbolic link that points to the file or directory.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, string localPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // This overload differs from the upload one only in that symlinksResolveAction comes
            // from the caller instead of being fixed to Skip.
            TransferOptions options = new TransferOptions(true, recursive, OptionValue.Auto, null, fileExistsAction, symlinksResolveAction);
            return DownloadAsync(remotePath, includeBaseDirectory, null, localPath, options, callback, userState);
        }

        /// <summary>
        /// Downloads a file or directory at <i>remotePath</i> and containing all its subdirectories and files into the directory at <i>localPath</i>.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="localPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="recursive">A boolean value indicating whether to download subdirectories within the directory at <i>localPath</i>.</param>
        /// <param name="fileExistsAction">The action to take if a file exists.</param>
        /// <param name="symlinksResolveAction">The action to take when downloading a symbolic link that points to the file or directory.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, string localPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction, object userState = null)
        {
            return DownloadAsync(remotePath, includeBaseDirectory, localPath, recursive, fileExistsAction, symlinksResolveAction, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory.</param>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download. Ignored if not empty.</param>
        /// <param name="destinationFileSystem">The file system where to download the file.</param>
        /// <param name="destinationDirectoryPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState = null)
        {
            // The caller's destination file system is used as given. Its parameter name is
            // reported to c_FZM as "destinationDirectoryPath".
            c_FZM(remotePath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, "destinationDirectoryPath", options, 0);

            object[] arguments = new object[] { this, remotePath, includeBaseDirectory, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options };
            return c_A.c_HA<FileSystemTransferStatistics>(this, callback, userState, new c_D(FileSystem.c_P), 0, arguments);
        }

        /// <summary>
        /// Downloads the specified file or directory from the server.
        /// </summary>
        /// <param name="remotePath">The remote file or directory which to download.</param>
        /// <param name="includeBaseDirectory">A boolean value indicating whether to include the base directory.</param>
        /// <param name="remoteFilesToTransfer">The list of remote files matching the remote to download. Ignored if not empty.</param>
        /// <param name="destinationFileSystem">The file system where to download the file.</param>
        /// <param name="destinationDirectoryPath">The local file or directory to which to send the file or directory at <i>localPath</i>.</param>
        /// <param name="options">The options to use.</param>
        public Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options, object userState = null)
        {
            return DownloadAsync(remotePath, includeBaseDirectory, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, OnDownloadCompleted, userState);
        }

        /// <summary>
        /// Attaches the client to an already established SSH connection and starts the file
        /// transfer session on it. The whole setup runs under the c_OD lock, so two concurrent
        /// attach calls cannot both pass the "already connected" test. The ready state is announced
        /// only after the lock is released and only when no exception escaped.
        /// </summary>
        private void InitializeSession(SecureShellConnection connection, AsyncOperation asyncOp)
        {
            lock (c_OD)
            {
                // The disposed check comes before the connected check, so a disposed instance
                // always reports ObjectDisposedException and never InvalidOperationException.
                if (c_B1 == RemoteFileSystemState.Disposed)
                    throw new ObjectDisposedException(c_YTA);
                // Unlike the socket overload, this one also refuses to attach when c_JTD or c_YJD
                // is already set, so an object left over from an earlier attach blocks a second
                // one.
                if (c_S7E || c_VZW || c_JTD != null || c_YJD != null)
                    throw new InvalidOperationException("Already connected to the server.");

                try
                {
                    // The connection and the connected flag are stored before any remote work. A
                    // failure later in the try block therefore happens with c_S7E already true,
                    // and the catch blocks handle it from that state.
                    c_BRD = connection;
                    c_XZW = false;
                    c_S7E = true;

                    // logged into the SSH server
                    c_JFD = connection.ServerName;
                    // Server name, port and user name are copied from the connection rather than
                    // supplied by the caller, so they always describe the session actually in use.
                    c_KFD = connection.ServerPort;
                    c_MFD = connection.UserName;

                    // determine SFTP server brand here
                    c_ZZW = c_EZW(c_BRD.ServerIdentification);

                    // This is the first step here that can fail on the network. The catch blocks
                    // below exist mainly for it.
                    c_S1W(asyncOp);
                }
                catch (System.Net.Sockets.SocketException socketException)
                {
                    // Socket and SSH failures are passed through c_KQD, which returns the
                    // exception to throw. The general catch below does not receive them, so c_MW
                    // and ProcessException are not called directly for these two types.
                    throw c_KQD(socketException, asyncOp);
                }
                catch (SecureShellException sshException)
                {
                    throw c_KQD(sshException, asyncOp);
                }
                catch (System.Exception ex)
                {
                    // Every other failure first calls c_MW with false, then ProcessException, and
                    // is then rethrown with its original stack trace. The specific catches must
                    // stay above this one, or C# rejects them as unreachable.
                    c_MW(asyncOp, false);
                    ProcessException(ex);
                    throw;
                }
            }

            // done
            c_ZCF(RemoteFileSystemState.Ready, asyncOp);
        }

        /// <summary>
        /// Attaches the client to a raw socket and runs the transfer protocol directly over it. The
        /// server brand is fixed as Unknown here, so the brand-specific workarounds in
        /// ChangeDirectoryCore never apply to sessions opened this way.
        /// </summary>
        private void InitializeSession(ISocket socket, AsyncOperation asyncOp)
        {
            lock (c_OD)
            {
                if (c_B1 == RemoteFileSystemState.Disposed)
                    throw new ObjectDisposedException(c_YTA);
                // Only the connected flags are checked here, so a leftover c_JTD does not block
                // this path. c_YJD is overwritten just below.
                if (c_S7E || c_VZW)
                    throw new InvalidOperationException("Already connected to the server.");

                try
                {
                    // logged into the SSH server
                    c_YJD = socket;
                    c_S7E = true;

                    // initialize SFTP over the channel
                    c_BFL = new c_R1W(this, c_UEC, SftpServerBrand.Unknown);
                    c_BFL.c_MMD = c_MKD;
                    RemoteServerOs serverOs = c_BFL.c_BND(c_YJD, asyncOp);

                    // adjust some settings
                    if (c_Q0M == RemoteServerOs.Unknown)
                        c_Q0M = serverOs;

                    c_T1W(asyncOp);
                }
                catch (System.Net.Sockets.SocketException socketException)
                {
                    // There is no separate SecureShellException catch here. Any such failure on
                    // this path goes to the general catch below.
                    throw c_KQD(socketException, asyncOp);
                }
                catch (System.Exception ex)
                {
                    c_MW(asyncOp, false);
                    ProcessException(ex);
                    throw;
                }
            }

            // done
            c_ZCF(RemoteFileSystemState.Ready, asyncOp);
        }

        /// <summary>
        /// Changes the stored current remote directory after checking on the server that the target
        /// exists and is a directory. c_RUW is assigned only as the last step, so any failure
        /// leaves the previous current directory in place.
        /// </summary>
        private void ChangeDirectoryCore(string path, AsyncOperation asyncOp)
        {
            try
            {
                lock (c_OD)
                {
                    // Requires an active transfer session (c_BFL), not just a connection. A
                    // connected client that has not finished setup is rejected here.
                    CheckSessionReady();

                    // The single-character path "." means "stay here". It skips normalisation and
                    // the server round trip, and c_RUW is left unchanged. A null path fails on the
                    // Length read and goes through the general catch.
                    if (path.Length != 1 || path[0] != '.')
                    {
                        // Relative paths are resolved against the current directory before the
                        // trailing-slash rule below is applied.
                        path = GetAbsolutePath(path);

                        // terminate the path with '/' for general servers or not for WsFtp servers
                        if (c_ZZW == SftpServerBrand.WsFtp)
                        {
                            // For WsFtp, all trailing slashes are removed. For example, "/data//"
                            // becomes "/data". The root "/" trims to an empty string, so it is
                            // restored on the next line, because an empty path would not name a
                            // directory.
                            path = path.TrimEnd('/');
                            if (path.Length == 0)
                                path = "/";
                        }
                        else if (path.Length == 0 || path[path.Length - 1] != '/')
                            path += "/";

                        // The path is passed through c_U1W after the slash rule is applied, and
                        // the resulting value is both queried and stored. Do not store the value
                        // from before this call.
                        path = c_U1W(path, asyncOp);

                        // stat the dir to make sure it exists
                        c_XXW status;
                        // A null result means the query failed. In that case, status holds the
                        // server's reply for the error handling below.
                        SftpFileInfo info = c_BFL.c_Y8H(path, true, false, true, c_EVW.c_R1, out status, c_Q0M, null, asyncOp);
                        if (info == null)
                        {
                            // certain servers think that SSH_FXP_STAT is a administrative feature
                            if ((c_ZZW == SftpServerBrand.GlobalScapeOld || c_ZZW == SftpServerBrand.AxwaySecureTransport) && !c_M7E.c_Z2W)
                            {
                                c_A7C(TraceEventType.Debug, c_KZ.Info, "Applying SSH_FXP_STAT problem workaround.");

                                c_XXW openStatus;
                                // A successful open is treated as evidence that the directory
                                // exists.
                                c_W1W handle = c_BFL.c_V1W(path, false, out openStatus, asyncOp);
                                if (handle == null)
                                    throw new SftpException(status);

                                // The probe handle is closed right away. It is needed only as
                                // evidence, and leaving it open would hold a server-side handle
                                // for the whole session.
                                c_BFL.c_WHB(handle, false, asyncOp);
                            }
                            // 2 is SSH_FX_NO_SUCH_FILE
                            else if (status.c_ZXW == 2u)
                                throw new SftpException(status.c_ZXW, "No such directory.");
                            else
                                throw new SftpException(status);
                        }
                        else if (!info.IsDirectory)
                        {
                            // An existing path that is a file is rejected with the same code 2 and
                            // message as a missing directory, so callers cannot tell the two apart
                            // by the exception.
                            throw new SftpException(2u, "No such directory.");
                        }

                        c_RUW = path;
                    }
                }
            }
            catch (System.Net.Sockets.SocketException socketException)
            {
                // Same rule as session setup: socket and SSH failures are passed through c_KQD.
                // Everything else goes through ProcessException and is rethrown unchanged. Unlike
                // setup, c_MW is not called here.
                throw c_KQD(socketException, asyncOp);
            }
            catch (SecureShellException sshException)
            {
                throw c_KQD(sshException, asyncOp);
            }
            catch (System.Exception ex)
            {
                ProcessException(ex);
                throw;
            }
        }

        /// <summary>
        /// Throws unless the object is not disposed and the transfer session exists. Use this where
        /// server requests are about to be sent.
        /// </summary>
        private void CheckSessionReady()
        {
            if (c_B1 == RemoteFileSystemState.Disposed)
                throw new ObjectDisposedException(c_YTA);
            if (c_BFL == null)
                throw new InvalidOperationException("Not authenticated to the server.");
        }

        /// <summary>
        /// A weaker check than CheckSessionReady. It needs only the connected flag, so it passes
        /// during the gap between connecting and the transfer session being created.
        /// </summary>
        private void CheckConnected()
        {
            if (c_B1 == RemoteFileSystemState.Disposed)
                throw new ObjectDisposedException(c_YTA);
            if (!c_S7E)
                throw new InvalidOperationException("Not connected to the server.");
        }
    }
}
