using System;
using System.IO;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Security;

using ComponentPro.IO;
using ComponentPro.Net;
using ComponentPro.Diagnostics;
using System.Threading.Tasks;

namespace ComponentPro.Net
{
	/// <summary>
	/// Represents an SFTP client.
	/// </summary>
	public partial class Sftp : FileSystem, IRemoteFileSystem, ITraceSource, ISecureShellClient
	{
		#region fields

        /// <summary>
        /// Occurs when an asynchronous CreateSymlink operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous CreateSymlinkAsync operation completes.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public event AsyncCompletedEventHandler CreateSymlinkCompleted
        {
            add { iv += value; }
            remove { iv -= value; }
        }

        /// <summary>
        /// Occurs when an asynchronous GetStream operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous GetStreamAsync operation completes.")]
        public event ExtendedAsyncCompletedEventHandler<Stream> GetStreamCompleted
        {
            add { iw += value; }
            remove { iw -= value; }
        }

        /// <summary>
        /// Occurs when an asynchronous SetFileAttributes operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous SetFileAttributesAsync operation completes.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public event AsyncCompletedEventHandler SetFileAttributesCompleted
        {
            add { ix += value; }
            remove { ix -= value; }
        }

        /// <summary>
        /// Occurs when an asynchronous GetSymlinkPath operation completes.
        /// </summary>
        [Description("Occurs when an asynchronous GetSymlinkPathAsync operation completes.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        public event ExtendedAsyncCompletedEventHandler<string> GetSymlinkPathCompleted
        {
            add { iy += value; }
            remove { iy -= value; }
        }

        /// <summary>
        /// Occurs when a file and directory listing item is received by ListDirectory, ListRawName or ListName methods.
        /// </summary>
        [Description("Occurs when a file and directory listing item is received by ListDirectory, ListRawName or ListName methods.")]
        public event EventHandler<SftpListItemReceivedEventArgs> ListItemReceived
        {
            add { iz += value; }
            remove { iz -= value; }
        }

		#endregion

        #region c_P

		/// <summary>
		/// Runs on the background side of every queued asynchronous call. The method id picks the
		/// operation, and args are read by position, so each case must cast in exactly the order
		/// the matching *Async method passed them. Calls that have no result return null.
		/// </summary>
		private static object c_P(object state, AsyncOperation asyncOp, int methodId, params object[] args)
		{
			Sftp client = (Sftp)state;
			switch ((c_HUW)methodId)
			{
				case c_HUW.c_BND:
					client.c_K4E((string)args[0], (int)args[1], client.c_M7E, asyncOp);
					return null;
				case c_HUW.c_G7W:
					return client.ChangePassword((string)args[0], (string)args[1], (string)args[2]);
				case c_HUW.c_H7W:
					client.c_A0W((SecureShellConnection)args[0], asyncOp);
					return null;
				case c_HUW.c_PVM:
					return client.c_BWM((string)args[0], (SeekOrigin)args[1], (long)args[2], asyncOp);
				case c_HUW.c_QVM:
					return client.c_H5M((string)args[0], (SeekOrigin)args[1], (long)args[2], asyncOp);
				case c_HUW.c_RVM:
					return client.c_O3W((string)args[0], (SearchCondition)args[1], asyncOp);
				case c_HUW.c_SPD:
					client.c_N4E((string)args[0], (string)args[1], (SecureShellPrivateKey)args[2], (KeyboardInteractiveAuthenticationEventHandler)args[3], asyncOp);
					return null;
				case c_HUW.c_SYM:
					return FileSystem.c_CMM((Stream)args[0], client, (string)args[1], asyncOp);
				case c_HUW.c_W2E:
					client.c_M4E(asyncOp);
					return null;
				case c_HUW.c_W9W:
					client.c_SUW((string)args[0], (SftpFileAttributes)args[1], asyncOp);
					return null;
				case c_HUW.c_X9W:
					// The symlink action, the zero and the false flag are fixed here and are not
					// taken from the caller, so asynchronous callers always get these settings.
					return client.c_X9W((string)args[0], (IEnumerable)args[1], (SftpFileAttributes)args[2], (bool)args[3], (bool)args[4], (SearchCondition)args[5], SymlinksResolveAction.Skip, 0, false, asyncOp);
				case c_HUW.c_Y9W:
					return client.c_J4W((string)args[0], asyncOp);
				case c_HUW.c_YJT:
					return client.c_Q3W((string)args[0], (c_SWW)args[1], (bool)args[2], asyncOp);
				case c_HUW.c_YVD:
					client.c_N4E((SecureShellGssApiCredentials)args[0], asyncOp);
					return null;
				case c_HUW.c_Z9W:
					client.c_H4W((string)args[0], (string)args[1], asyncOp);
					return null;
				case c_HUW.c_ZJJ:
					client.c_OUW(asyncOp);
					return null;
				case c_HUW.c_ZYM:
					// The indices are deliberately not in sequence. args[1] is the local path and
					// args[0] is the remote path, because the copy runs from the disk file system
					// into this client.
					return new DiskFileSystem().CopyToSync(null, (string)args[1], (long)args[3], client, null, (string)args[0], (long)args[2], (long)args[4], asyncOp);
				case c_HUW.c_AZM:
					return FileSystem.c_RJM((Stream)args[1], 0, client, null, (string)args[0], (long)args[2], (long)args[3], asyncOp);
				case c_HUW.c_UYM:
					// The byte count from the transfer is not returned to asynchronous callers;
					// only the call's return value is.
					long downloaded;
					return FileSystem.c_CKM(client, null, (string)args[0], new DiskFileSystem(), (string)args[1], out downloaded, asyncOp);
				case c_HUW.c_TYM:
					long uploaded;
					return FileSystem.c_CKM(new DiskFileSystem(), null, (string)args[0], client, (string)args[1], out uploaded, asyncOp);
				case c_HUW.c_OVM:
					return client.c_C5M(asyncOp);
				case c_HUW.c_CZM:
					return client.CopyToSync(null, (string)args[0], (long)args[2], new DiskFileSystem(), null, (string)args[1], (long)args[3], (long)args[4], asyncOp);
				case c_HUW.c_DZM:
					return client.CopyToSync(null, (string)args[0], (Stream)args[1], (long)args[2], (long)args[3], asyncOp);
				// An id without a case means a caller and this dispatcher are out of step, and the
				// call fails instead of doing nothing.
				default:
					throw new ArgumentException(string.Format("Unexpected async method id: {0} of {1}.", methodId, Sftp.c_YTA));
			}
		}

		#endregion

        #region CreateSymlinkAsync

        /// <summary>
        /// Begins an asynchronous CreateSymlink operation.
        /// </summary>
        /// <param name="callback">The specified callback to invoke when the operation completes.</param>
        /// <param name="userState"></param>
        /// <param name="newLinkPath">Specifies the path to a symbolic link that is to be created.</param>
        /// <param name="existingPath">Specifies the path to an existing file that the symbolic link is to point to.</param>        
        public Task CreateSymlinkAsync(string newLinkPath, string existingPath, AsyncCompletedEventHandler callback, object userState = null)
        {
            FileSystemPath.ValidateRemotePath(newLinkPath, "newLinkPath");
            FileSystemPath.ValidateRemotePath(existingPath, "existingPath");
            // Both paths are validated on the caller's thread before queuing, so bad input throws
            // synchronously instead of arriving as a failed completion.
            return c_A.c_HA(this, callback, userState, c_P, (int)c_HUW.c_Z9W, newLinkPath, existingPath);
        }

        /// <summary>
        /// Begins an asynchronous CreateSymlink operation.
        /// </summary>
        /// <param name="userState"></param>
        /// <param name="newLinkPath">Specifies the path to a symbolic link that is to be created.</param>
        /// <param name="existingPath">Specifies the path to an existing file that the symbolic link is to point to.</param>
        public Task CreateSymlinkAsync(string newLinkPath, string existingPath, object userState = null)
        {
            // With no callback given, completion is routed to OnCreateSymlinkCompleted, which
            // raises CreateSymlinkCompleted.
            return CreateSymlinkAsync(newLinkPath, existingPath, new AsyncCompletedEventHandler(this.OnCreateSymlinkCompleted), userState);
        }

        /// <summary>
        /// Raises the CreateSymlinkCompleted event.
        /// </summary>
        /// <param name="e"></param>        
        /// <param name="sender"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnCreateSymlinkCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // The handler is copied to a local first so that a subscriber removed on another
            // thread between the null check and the call cannot cause a null dereference.
            AsyncCompletedEventHandler handler = iv;
            if (handler != null)
                handler(sender, e);
        }

        #endregion

        #region GetStreamAsync

        /// <summary>
        /// Begins an asynchronous GetStream operation.
        /// </summary>
        /// <param name="callback">The specified callback to invoke when the operation completes.</param>
        /// <param name="userState"></param>
        /// <param name="remotePath">The remote path of the target file/ item.</param>
        /// <param name="mode">One of the Open values, depending on whether you want to create a new stream for a file, append to an existing file, or truncate a file and/ or get existing stream.</param>
        /// <param name="access">One of the FileAccess values defining how the resulting stream may be accessed.</param>        
        public Task<Stream> GetStreamAsync(string remotePath, FileMode mode, FileAccess access, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
        {
            // The mode and access pair is turned into wire flags and an append marker before
            // queuing, so a bad combination throws here on the caller's thread rather than inside
            // the background operation.
            c_SWW flags;
            bool append;
            c_AAX(remotePath, mode, access, out flags, out append);
            // The trailing arguments must stay in the order remotePath, flags, append, because the
            // dispatcher reads them back by position as a string, a c_SWW and a bool.
            return c_A.c_HA<Stream>(this, callback, userState, c_P, (int)c_HUW.c_YJT, remotePath, flags, append);
        }

        /// <summary>
        /// Begins an asynchronous GetStream operation.
        /// </summary>
        /// <param name="userState"></param>
        /// <param name="remotePath">The remote path of the target file/ item.</param>
        /// <param name="mode">One of the Open values, depending on whether you want to create a new stream for a file, append to an existing file, or truncate a file and/ or get existing stream.</param>
        /// <param name="access">One of the FileAccess values defining how the resulting stream may be accessed.</param>
        public Task<Stream> GetStreamAsync(string remotePath, FileMode mode, FileAccess access, object userState = null)
        {
            // This overload reports through the GetStreamCompleted event instead of a
            // caller-supplied callback.
            return this.GetStreamAsync(remotePath, mode, access, new ExtendedAsyncCompletedEventHandler<Stream>(OnGetStreamCompleted), userState);
        }

        /// <summary>
        /// Begins an asynchronous GetStream operation.
        /// </summary>
        /// <param name="callback">The specified callback to invoke when the operation completes.</param>
        /// <param name="userState"></param>
        /// <param name="remotePath">The remote path of the target file/ item.</param>
        /// <param name="mode">One of the Open values, depending on whether you want to create a new stream for a file, append to an existing file, or truncate a file and/ or get existing stream.</param>
        public Task<Stream> GetStreamAsync(string remotePath, FileMode mode, ExtendedAsyncCompletedEventHandler<Stream> callback, object userState = null)
        {
            // When no access is given, Append opens the file for writing only and every other mode
            // opens it for read and write.
            FileAccess access = (mode == FileMode.Append) ? FileAccess.Write : FileAccess.ReadWrite;
            return this.GetStreamAsync(remotePath, mode, access, callback, userState);
        }

        /// <summary>
        /// Begins an asynchronous GetStream operation.
        /// </summary>
        /// <param name="userState"></param>
        /// <param name="remotePath">The remote path of the target file/ item.</param>
        /// <param name="mode">One of the Open values, depending on whether you want to create a new stream for a file, append to an existing file, or truncate a file and/ or get existing stream.</param>        
        public Task<Stream> GetStreamAsync(string remotePath, FileMode mode, object userState = null)
        {
            return GetStreamAsync(remotePath, mode, new ExtendedAsyncCompletedEventHandler<Stream>(OnGetStreamCompleted), userState);
        }

        /// <summary>
        /// Raises the GetStreamCompleted event.
        /// </summary>
        /// <param name="e"></param>        
        /// <param name="sender"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnGetStreamCompleted(object sender, ExtendedAsyncCompletedEventArgs<Stream> e)
        {
            // The local copy guards against the event being emptied between the check and the
            // call.
            ExtendedAsyncCompletedEventHandler<Stream> handler = iw;
            if (handler != null)
                handler(sender, e);
        }

        #endregion

        #region SetFileAttributesAsync

        /// <summary>
        /// Begins an asynchronous SetFileAttributes operation.
        /// </summary>
        /// <param name="callback">The specified callback to invoke when the operation completes.</param>
        /// <param name="userState"></param>
        /// <param name="attributes">Specifies the file attributes.</param>
        /// <param name="remotePath">Specifies the file path.</param>        
        public Task SetFileAttributesAsync(string remotePath, SftpFileAttributes attributes, AsyncCompletedEventHandler callback, object userState = null)
        {
            ValidatePath(remotePath, "remotePath");
            // The path is checked before the null attribute check, so an invalid path is reported
            // first when both are wrong.
            if (attributes == null)
                throw new ArgumentNullException("attributes");
            return c_A.c_HA(this, callback, userState, c_P, (int)c_HUW.c_W9W, remotePath, attributes);
        }

        /// <summary>
        /// Begins an asynchronous SetFileAttributes operation.
        /// </summary>
        /// <param name="userState"></param>
        /// <param name="attributes">Specifies the file attributes.</param>
        /// <param name="remotePath">Specifies the file path.</param>
        public Task SetFileAttributesAsync(string remotePath, SftpFileAttributes attributes, object userState = null)
        {
            return SetFileAttributesAsync(remotePath, attributes, new AsyncCompletedEventHandler(this.OnSetFileAttributesCompleted), userState);
        }

        /// <summary>
        /// Raises the SetFileAttributesCompleted event.
        /// </summary>
        /// <param name="e"></param>        
        /// <param name="sender"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected virtual void OnSetFileAttributesCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Same local-copy pattern as the other completion events.
            AsyncCompletedEventHandler handler = ix;
            if (handler != null)
                handler(sender, e);
        }

        #endregion

        #region GetSymlinkPathAsync

        /// <summary>
        /// Begins an asynchronous GetSymlinkPath operation.
        /// </summary>
        /// <param name="callback">The specified callback to invoke when the operation completes.</param>
        /// <param name="userState"></param>
        /// <param name="remotePath">Specifies the path in the file system to a directory to be read.</param>        
        public Task<string> GetSymlinkPathAsync(string remotePath, ExtendedAsyncCompletedEventHandler<string> callback, object userState = null)
        {
            ValidatePath(remotePath, "remotePath");
            return c_A.c_HA<string>(this, callback, userState, c_P, (int)c_HUW.c_Y9W, remotePath);
        }

        /// <summary>
        /// Begins an asynchronous GetSymlinkPath operation.
        /// </summary>
        /// <param name="userState"></param>
        /// <param name="remotePath">Specifies the path in the file system to a directory to be read.</param>
        public Task<string> GetSymlinkPathAsync(string remotePath, object userState = null)
        {
            return GetSymlinkPathAsync(remotePath, new ExtendedAsyncCompletedEventHandler<string>(OnGetSymlinkPathCompleted), userState);
        }

        /// <summary>
        /// Raises the GetSymlinkPathCompleted event.
        /// </summary>
        /// <param name="e"></param>        
        /// <param name="sender"></param>
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        protected virtual void OnGetSymlinkPathCompleted(object sender, ExtendedAsyncCompletedEventArgs<string> e)
        {
            // Same local-copy pattern as the other completion events.
            ExtendedAsyncCompletedEventHandler<string> handler = iy;
            if (handler != null)
                handler(sender, e);
        }

        #endregion

        #region ListItemReceived

        /// <summary>
        /// Raises the ListItemReceived event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnListItemReceived(SftpListItemReceivedEventArgs e)
        {
            // Subscribers of ListItemReceived are invoked through the shared helper with this
            // client as the sender.
            c_A.c_B<SftpListItemReceivedEventArgs>(iz, this, e);
        }

        #endregion

		#region IRemoteFileSystem Members

		object[] IRemoteFileSystem.GetConnectionParameters() { return c_UWM; }

		object[] IRemoteFileSystem.GetAuthenticationParameters() { return c_VWM; }

		// The members below run the code of Sftp's public entries and of the c_P dispatcher cases;
		// the rest of the interface is implemented by Sftp's public members of the same signature.

		TimeSpan IRemoteFileSystem.GetServerTimeDifference() { return c_C5M(null); }

		Stream IRemoteFileSystem.GetDownloadStream(string remotePath)
		{
			ValidatePath(remotePath, "remotePath");
			return c_BWM(remotePath, SeekOrigin.Begin, 0L, null);
		}

		Stream IRemoteFileSystem.GetUploadStream(string remotePath)
		{
			ValidatePath(remotePath, "remotePath");
			return c_H5M(remotePath, SeekOrigin.Begin, 0L, null);
		}

		long IRemoteFileSystem.UploadFile(Stream sourceStream, string remotePath) { return ((IRemoteFileSystem)this).UploadFile(sourceStream, remotePath, 0L, -1L); }

		long IRemoteFileSystem.UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
		{
			ValidatePath(remotePath, "remotePath");
			return FileSystem.c_RJM(sourceStream, 0, this, null, remotePath, remoteOffset, length, null);
		}

		long IRemoteFileSystem.UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			ValidatePath(remotePath, "remotePath");
			return new DiskFileSystem().CopyToSync(null, localPath, localOffset, this, null, remotePath, remoteOffset, length, null);
		}

		long IRemoteFileSystem.DownloadFile(string remotePath, Stream outputStream) { return ((IRemoteFileSystem)this).DownloadFile(remotePath, outputStream, 0L); }

		long IRemoteFileSystem.DownloadFile(string remotePath, Stream outputStream, long remoteOffset)
		{
			ValidatePath(remotePath, "remotePath");
			return CopyToSync(null, remotePath, outputStream, remoteOffset, -1L, null);
		}

		long IRemoteFileSystem.DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset)
		{
			ValidateDownloadArguments(remotePath, localPath, remoteOffset, localOffset, -1L);
			return CopyToSync(null, remotePath, remoteOffset, new DiskFileSystem(), null, localPath, localOffset, -1L, null);
		}

		Task<long> IRemoteFileSystem.UploadFileAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState)
		{
			FileSystemPath.ValidateLocalPath(localPath, "localPath");
			ValidatePath(remotePath, "remotePath");
			return c_A.c_HA<long>(this, callback, userState, c_P, (int)c_HUW.c_ZYM, remotePath, localPath, remoteOffset, localOffset, length);
		}

		Task<long> IRemoteFileSystem.UploadFileAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, object userState)
		{
			return ((IRemoteFileSystem)this).UploadFileAsync(localPath, remotePath, localOffset, remoteOffset, length, null, userState);
		}

		Task<long> IRemoteFileSystem.UploadFileAsync(Stream sourceStream, string remotePath, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState)
		{
			ValidatePath(remotePath, "remotePath");
			return c_A.c_HA<long>(this, callback, userState, c_P, (int)c_HUW.c_AZM, remotePath, sourceStream, remoteOffset, length);
		}

		Task<long> IRemoteFileSystem.UploadFileAsync(Stream sourceStream, string remotePath, long remoteOffset, long length, object userState)
		{
			return ((IRemoteFileSystem)this).UploadFileAsync(sourceStream, remotePath, remoteOffset, length, null, userState);
		}

		Task<long> IRemoteFileSystem.DownloadFileAsync(string remotePath, string localPath, long remoteOffset, long localOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState)
		{
			ValidateDownloadArguments(remotePath, localPath, remoteOffset, localOffset, length);
			return c_A.c_HA<long>(this, callback, userState, c_P, (int)c_HUW.c_CZM, remotePath, localPath, remoteOffset, localOffset, length);
		}

		Task<long> IRemoteFileSystem.DownloadFileAsync(string remotePath, string localPath, long remoteOffset, long localOffset, long length, object userState)
		{
			return ((IRemoteFileSystem)this).DownloadFileAsync(remotePath, localPath, remoteOffset, localOffset, length, null, userState);
		}

		Task<long> IRemoteFileSystem.DownloadFileAsync(string remotePath, Stream outputStream, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState)
		{
			ValidatePath(remotePath, "remotePath");
			return c_A.c_HA<long>(this, callback, userState, c_P, (int)c_HUW.c_DZM, remotePath, outputStream, remoteOffset, length);
		}

		Task<long> IRemoteFileSystem.DownloadFileAsync(string remotePath, Stream outputStream, long remoteOffset, long length, object userState)
		{
			return ((IRemoteFileSystem)this).DownloadFileAsync(remotePath, outputStream, remoteOffset, length, null, userState);
		}

		// Download runs the transfer engine synchronously, with the arguments the DownloadAsync
		// overloads of the same shape pass to it.
		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options,
			int threads, bool waitForThreads)
		{
			c_FZM(remoteDirectoryPath, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, "destinationDirectoryPath", options, threads);
			return c_SBM(this, remoteDirectoryPath, includeBaseDirectory, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, threads, waitForThreads, null);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options,
			int threads, bool waitForThreads)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, includeBaseDirectory, remoteFilesToTransfer, new DiskFileSystem(), localDirectoryPath, options, threads, waitForThreads);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			bool includeBaseDirectory = c_K2K(ref remoteDirectoryPath);
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, includeBaseDirectory, null, localDirectoryPath, options, threads, waitForThreads);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath, int threads, bool waitForThreads)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, localDirectoryPath, new TransferOptions(null, FileOverwriteMode.Overwrite), threads, waitForThreads);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads)
		{
			return ((IRemoteFileSystem)this).Download((string)null, false, remoteFilesToTransfer, localDirectoryPath, options, threads, waitForThreads);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, localDirectoryPath, options, 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath, SearchCondition searchCondition)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, localDirectoryPath, new TransferOptions(searchCondition, FileOverwriteMode.Overwrite), 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction)
		{
			TransferOptions options = new TransferOptions(true, recursive, OptionValue.Auto, null, fileExistsAction, symlinksResolveAction);
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, localDirectoryPath, options, 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, string localDirectoryPath)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, localDirectoryPath, 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			return ((IRemoteFileSystem)this).Download(remoteFilesToTransfer, localDirectoryPath, options, 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer,
			FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, includeBaseDirectory, remoteFilesToTransfer, destinationFileSystem, destinationDirectoryPath, options, 0, false);
		}

		FileSystemTransferStatistics IRemoteFileSystem.Download(string remoteDirectoryPath, bool includeBaseDirectory, IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options)
		{
			return ((IRemoteFileSystem)this).Download(remoteDirectoryPath, includeBaseDirectory, remoteFilesToTransfer, localDirectoryPath, options, 0, false);
		}

		#endregion

		#region FileSystem Members

		/// <summary>
		/// Gets a list of possible directory separator characters for this file system.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override char[] DirectorySeparators
		{
			// Only a server marked as Windows gets the default separator set. Unknown and Unix
			// servers both use the c_UNM set.
			get { return (c_Q0M == RemoteServerOs.Windows) ? FileSystemPath.DefaultDirectorySeparators : FileSystemPath.c_UNM; }
		}

		/// <summary>
		/// Gets characters that are not valid in a remote path.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override char[] InvalidPathChars
		{
			get { return FileSystemPath.c_SYK; }
		}

		/// <summary>
		/// Gets whether this file system's stream for writing can be shared with that of a given file system.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected internal override CanGetStreamResult CanGetStreamForWriting
		{
			// The target's stream is obtained first when a write stream is shared with another
			// file system.
			get { return CanGetStreamResult.TargetFirst; }
		}

		/// <summary>
		/// Gets whether this file system's stream for reading can be shared with that of a given file system.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected internal override CanGetStreamResult CanGetStreamForReading
		{
			get { return CanGetStreamResult.TargetFirst; }
		}

		/// <summary>
		/// Creates a new <see cref="FileInfoBase"/> object corresponding to the specified path item.
		/// </summary>
		/// <param name="isFile">Whether the specified path is expected to be a file or directory.</param>
		/// <param name="originalPath">The original path to associate with the created object.</param>
		/// <param name="path">The path of a file or directory.</param>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
		public override FileInfoBase CreateFileInfo(string path, string originalPath, bool isFile)
		{
			path = c_KAM(null, path, false);
			uint permissions = 0;
			// The extra permission bit is set only when the item is not a file, so the created
			// attributes report a directory.
			if (!isFile) permissions |= 0x4000;
			SftpFileAttributes attributes = new SftpFileAttributes(permissions);
			attributes.c_T9N = -1;
			SftpFileInfo file = new SftpFileInfo(this, path, attributes);
			return file;
		}

		/// <summary>
		/// Creates and returns a new <see cref="FileInfoBase"/> object corresponding to the specified path item.
		/// </summary>
		/// <param name="path">An absolute path or a path relative to the current working directory.</param>
		/// <param name="asyncOp">The <see cref="AsyncOperation"/> object. Allows invoking operation events on the expected thread.</param>
		/// <param name="infoParts">Specifies the requested parts from file information. The unspecified information will be available on demand by accessing the relevant properties of the returned object.</param>
		protected internal override FileInfoBase CreateFileInfoSync(string path, GetItemInfoParts infoParts, AsyncOperation asyncOp)
		{
			SftpFileInfo item = (SftpFileInfo)GetItemInfoSync(path, infoParts, asyncOp);
			// When no item information comes back, a placeholder is returned instead of null. It
			// has the absolute path, a size of -1, a regular-file type and DateTime.MinValue
			// times, so callers must not treat these values as real.
			if (item == null)
			{
				path = GetAbsolutePath(path);
				item = new SftpFileInfo(this, path, -1, SftpFileType.Regular, DateTime.MinValue, DateTime.MinValue);
			}
			return item;
		}

		/// <summary>
		/// Creates the collection used to store a list of file system items.
		/// </summary>
		protected internal override FileInfoCollection CreateItemCollection()
		{
			return new SftpFileInfoCollection();
		}

		/// <summary>
		/// Checks whether the provided path is valid in this file system.
		/// </summary>
		/// <param name="path">Specifies the path to validate.</param>
		/// <param name="paramName">Specifies the name of the parameter to be included in the exception that may be thrown when this function fails.</param>
		protected internal override void ValidatePath(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePath(path, paramName);
		}

		/// <summary>
		/// Checks whether the provided path is valid in this file system. The provided path may be empty.
		/// </summary>
		/// <param name="path">Specifies the path to validate.</param>
		/// <param name="paramName">Specifies the name of the parameter to be included in the exception that may be thrown when this function fails.</param>
		protected internal override void ValidatePathCanBeEmpty(string path, string paramName)
		{
			FileSystemPath.ValidateRemotePathCanBeEmpty(path, paramName);
		}

		/// <summary>
		/// Gets a stream to write the specified file.
		/// </summary>
		/// <param name="file">The file for which a stream is to be returned.</param>
		/// <param name="offset">The offset of returned stream's write operations.</param>
		/// <param name="asyncOp">The <see cref="AsyncOperation"/> object. Allows invoking operation events on the expected thread.</param>
		protected internal override Stream GetStreamForWriting(FileInfoBase file, long offset, AsyncOperation asyncOp)
		{
			// The offset is always taken from the start of the file, so 100 means byte 100
			// whatever the current position.
			return c_H5M(file.FullName, SeekOrigin.Begin, offset, asyncOp);
		}

		/// <summary>
		/// Gets a stream to read the specified file.
		/// </summary>
		/// <param name="file">The file for which a stream is to be returned.</param>
		/// <param name="offset">The offset of returned stream's read operations.</param>
		/// <param name="asyncOp">The <see cref="AsyncOperation"/> object. Allows invoking operation events on the expected thread.</param>
		protected internal override Stream GetStreamForReading(FileInfoBase file, long offset, AsyncOperation asyncOp)
		{
			// The offset is always taken from the start of the file, as with the write stream.
			return c_BWM(file.FullName, SeekOrigin.Begin, offset, asyncOp);
		}

		/// <summary>
		/// Gets the features supported by this <see cref="FileSystem"/> object.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never), Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override FileSystemFeatures FileSystemFeatures { get { return c_XVM; } }

		/// <summary>
		/// Creates a copy of the current instance.
		/// </summary>
		protected internal override FileSystem Clone()
		{
			var clone = new Sftp();
			// Base members are copied first, then connection and authentication parameters,
			// settings and event handlers, so the clone connects the same way and raises the same
			// subscribers.
			CopyMembersToAnotherSystem(clone);
			clone.c_VWM = c_VWM;
			clone.c_UWM = c_UWM;
			clone.c_MFD = c_MFD;
			clone.c_JFD = c_JFD;
			clone.c_KFD = c_KFD;
			clone.c_M7E = c_M7E.Clone();
			clone.c_SVM = c_SVM;
			clone.c_TVM = c_TVM;
			clone.c_UVM = c_UVM;
			clone.c_UEC = c_UEC;
			clone.c_Q0M = c_Q0M;
			clone.c_MKD = c_MKD;
			clone.c_E6M = c_E6M;
			clone.c_F6M = c_F6M;
			clone.c_D0D = c_D0D;
			clone.c_X2W = c_X2W;
			clone.c_UEC = c_UEC;
			clone.c_Q0M = c_Q0M;
			clone.c_MKD = c_MKD;
			clone.c_E6M = c_E6M;
			clone.c_F6M = c_F6M;
			clone.iq = iq;
			clone.ir = ir;
			clone.io = io;
			clone.ip = ip;
			clone.it = it;
			clone.iz = iz;
			clone.iu = iu;
			return clone;
		}

		/// <summary>
		/// Gets a file checksum.
		/// </summary>
		/// <param name="type">Specifies the algorithm to use to calculate the checksum.</param>
		/// <param name="path">Specifies the file path.</param>
		/// <param name="offset">Specifies the offset from which the checksum is to be calculated.</param>
		/// <param name="length">Specifies the length of data to calculate the checksum over. This matters most when the offsert is specified. Unspecified length causes the checksum to be calculated to the end of the file.</param>
		/// <param name="asyncOp">Specifies the <see cref="T:System.ComponentModel.AsyncOperation"/> to use for callbacks and events.</param>
		protected internal override string GetFileChecksumSync(FileChecksumType type, string path, long offset, long length, AsyncOperation asyncOp)
		{
			// This operation is never supported here and always throws, whatever the arguments.
			throw new FileSystemNotSupportedException("GetFileChecksum", "You can use the SecureShellChannel class to execute a custom command to get the checksum. i.e 'md5-sum myfile'.");
		}

		#endregion

		#region Sftp Options

		/// <summary>
		/// Gets the SFTP object for configuring various security aspects of the client.
		/// </summary>		
		[Category("Behavior")]
		[Description("Specifies the SFTP security configuration.")]
		public SftpConfig Config
		{
			get { return c_M7E; }
			set
			{
				// A null configuration is refused, so the getter never returns null after a set.
				if (value == null)
					throw new ArgumentNullException("value");
				c_M7E = value;
			}
		}

		/// <summary>
		/// Gets or sets the maximum download speed in kilobytes. 0 for unlimited speed.
		/// </summary>
		[Category("Data Transfer")]
		[DefaultValue(0), Description("Specifies the maximum allowed download speed, in kilobytes. For unlimited speed, set this to zero.")]
		public int MaxDownloadSpeed
		{
			get { return c_E6M; }
			set
			{
				// Negative values throw. Zero means unlimited.
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				// The channel is read and updated under the lock, so a channel opening at the same
				// moment cannot miss the new limit.
				lock (c_OD)
				{
					c_E6M = value;
					var ch = c_V2W;
					if (ch != null)
						ch.c_O6M = c_E6M;
				}
			}
		}

		/// <summary>
		/// Gets or sets the maximum upload speed in kilobytes. 0 for unlimited speed.
		/// </summary>		
		[Category("Data Transfer")]
		[DefaultValue(0), Description("Specifies the maximum allowed upload speed, in kilobytes. For unlimited speed, set this to zero.")]
		public int MaxUploadSpeed
		{
			get { return c_F6M; }
			set
			{
				// Negative values throw. Zero means unlimited.
				if (value < 0)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				// The lock keeps the stored limit and the live channel's limit in step.
				lock (c_OD)
				{
					c_F6M = value;
					var ch = c_V2W;
					if (ch != null)
						ch.c_P6M = c_F6M;
				}
			}
		}

		/// <summary>
		/// Gets or sets the character encoding that is used over the wire to perform overall client-server communication.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public Encoding Encoding
		{
			get { return c_UEC; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				// The live objects are updated only when a different encoding is assigned;
				// assigning the current one does nothing.
				if (c_UEC != value)
				{
					c_UEC = value;
					c_R1W bef = c_BFL;
					if (bef != null)
						bef.c_MDD = value;
					var clt = c_BRD;
					if (clt != null)
						clt.Encoding = value;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating the current state of the client.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
		public RemoteFileSystemState State { get { return c_B1; } }

		/// <summary>
		/// Gets or sets the remote server OS type.
		/// </summary>
		[Category("Behavior"), DefaultValue(RemoteServerOs.Unknown), Description("Specifies the server type.")]
		public RemoteServerOs ServerOs
		{
			get { return c_Q0M; }
			set
			{
				// Only the listed values are stored. Integers cast to the enum that fall outside
				// them throw instead of being kept.
				switch (value)
				{
					case RemoteServerOs.Unknown:
					case RemoteServerOs.Windows:
					case RemoteServerOs.Unix:
						c_Q0M = value; break;
					default:
						throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
			}
		}

		/// <summary>
		/// Gets or sets the file transfer mode.
		/// </summary>
		[Category("Data Transfer")]
		[DefaultValue(FileTransferType.Binary), Description("Specifies the data transfer mode.")]
		public FileTransferType TransferType
		{
			get { return c_X2W; }
			set
			{
				// Only Binary and Ascii are accepted; any other cast value throws.
				switch (value)
				{
					case FileTransferType.Binary:
					case FileTransferType.Ascii:
						c_X2W = value; break;
					default:
						throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				}
			}
		}

		/// <summary>
		/// Returns the canonical representation of the specified pathname.
		/// </summary>
		/// <param name="path">An absolute path or a path relative to the default directory.</param>		
		public string GetAbsolutePath(string path)
		{
			// Relative paths are resolved against the default directory before they are returned.
			return c_KAM(null, path, false);
		}

		/// <summary>
		/// Gets or sets the length of time before the operation times out.
		/// </summary>
		[Category("Behavior"), DefaultValue(60000), Description("Specifies the length of time before the operation times out.")]
		public int Timeout
		{
			// The stored value int.MaxValue stands for "no timeout" and is reported back as -1, so
			// setting 0 or -1 and reading it back gives -1.
			get { return (c_MKD == int.MaxValue) ? -1 : c_MKD; }
			set
			{
				// Values below -1 are rejected. Zero and -1 both mean no timeout and are stored as
				// int.MaxValue. Positive values under one second are raised to 1000, so setting
				// 250 stores 1000.
				if (value < -1)
					throw new ArgumentOutOfRangeException("value", value, "Argument is out of range of valid values.");
				else if (value < 1)
					value = int.MaxValue;
				else if (value < 1000)
					value = 1000;
				// The new value is stored and pushed to every live object that has its own timeout
				// under one lock, so a concurrent change cannot leave them out of step. Objects
				// that are not yet created pick up the stored value later.
				lock (c_OD)
				{
					c_MKD = value;
					var ch = c_BRD;
					if (ch != null)
						ch.Timeout = value;
					var clt = c_BFL;
					if (clt != null)
						clt.c_MMD = value;
					var s = c_YJD;
					if (s != null)
						s.Timeout = value;
				}
			}
		}

        /// <summary>
        /// Creates a symbolic link.
        /// </summary>
        /// <param name="existingPath">Specifies the path to an existing file that the symbolic link is to point to.</param>
        /// <param name="newLinkPath">Specifies the path to a symbolic link that is to be created.</param>
        public void CreateSymlink(string newLinkPath, string existingPath)
        {
            // Both paths are checked before the synchronous call, so an invalid path throws before
            // anything is sent.
            FileSystemPath.ValidateRemotePath(newLinkPath, "newLinkPath");
            FileSystemPath.ValidateRemotePath(existingPath, "existingPath");
            c_H4W(newLinkPath, existingPath, null);
        }

		#endregion
	}
}
