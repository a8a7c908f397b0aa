/*
 * Part of the Sftp class: event backing fields, a block of one-line forwarders that give existing
 * methods a second name, symbolic-link and clock-offset helpers, recursive attribute setting,
 * FileMode-to-open-flag conversion, convenience transfer overloads and the Ready/Transferring
 * switch. The session-bound helpers share one order: under a lock on c_OD they check the session,
 * copy the c_BFL session into a local and resolve paths, then make the server call outside the
 * lock. Socket and SSH errors from those calls are rethrown as whatever the matching c_KQD
 * overload returns. The c_HUW enum at the end holds the operation ids.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using ComponentPro;
using ComponentPro.Diagnostics;
using ComponentPro.IO;

namespace ComponentPro.Net
{
	public partial class Sftp : FileSystem, IRemoteFileSystem, ISecureShellClient
	{
		#region Event backing fields

		private EventHandler<ReconnectionErrorCheckingEventArgs> hx;
		private EventHandler<ReconnectingEventArgs> hy;
		private EventHandler<ReconnectedEventArgs> hz;
		private ExtendedAsyncCompletedEventHandler<long> ia;
		private ExtendedAsyncCompletedEventHandler<long> ib;
		private ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> ie;
		private ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> ig;
		private ExtendedAsyncCompletedEventHandler<string> ih;
		private ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> ii;
		private AsyncCompletedEventHandler ij;
		private AsyncCompletedEventHandler ik;
		private AsyncCompletedEventHandler il;
		private AsyncCompletedEventHandler im;
		private EventHandler<BannerEventArgs> io;
		private EventHandler<HostKeyVerifyingEventArgs> ip;
		private KeyboardInteractiveAuthenticationEventHandler iq;
		private EventHandler<PasswordChangeRequestEventArgs> ir;
		private EventHandler<CommandResponseEventArgs> it;
		private EventHandler<RemoteFileSystemStateChangedEventArgs> iu;
		private AsyncCompletedEventHandler iv;
		private ExtendedAsyncCompletedEventHandler<Stream> iw;
		private AsyncCompletedEventHandler ix;
		private ExtendedAsyncCompletedEventHandler<string> iy;
		private EventHandler<SftpListItemReceivedEventArgs> iz;

		#endregion

		#region Members called under other names

		/// <summary>
		/// Each member in this region only forwards its arguments to another method, so aliases
		/// such as InitializeEngines and c_S1W both reach OpenSftpChannel; changing a target method
		/// changes the behaviour of every alias that points at it.
		/// </summary>
		private void c_A0W(SecureShellConnection connection, AsyncOperation asyncOp) { InitializeSession(connection, asyncOp); }
		private void c_S1W(AsyncOperation asyncOp) { OpenSftpChannel(asyncOp); }
		private void InitializeEngines(AsyncOperation asyncOp) { OpenSftpChannel(asyncOp); }
		/// <summary>
		/// The c_KQD overloads are chosen by the static exception type at the call site; the
		/// ProxySocketException overload takes no AsyncOperation.
		/// </summary>
		private Exception c_KQD(SocketException ex, AsyncOperation asyncOp) { return TranslateException(ex, asyncOp); }
		private Exception c_KQD(SecureShellException ex, AsyncOperation asyncOp) { return TranslateException(ex, asyncOp); }
		private Exception c_KQD(ProxySocketException ex) { return TranslateException(ex); }
		private void c_MW(AsyncOperation asyncOp, bool sendDisconnect) { CloseConnection(asyncOp, sendDisconnect); }
		/// <summary>
		/// ExecuteAsync only forwards to CloseConnection with its sendDisconnect flag; it starts no
		/// work of its own.
		/// </summary>
		private void ExecuteAsync(AsyncOperation asyncOp, bool sendDisconnect) { CloseConnection(asyncOp, sendDisconnect); }
		private void c_ZCF(RemoteFileSystemState state, AsyncOperation asyncOp) { InitializeFileSystemState(state, asyncOp); }
		private void c_ZC() { ClearClientState(); }
		private void c_KCF() { Initialize(); }
		private void c_YCF() { CheckSessionReady(); }
		/// <summary>
		/// CheckOrInitializeSftp forwards to CheckSessionReady, the same target as c_YCF.
		/// </summary>
		private void CheckOrInitializeSftp() { CheckSessionReady(); }
		private void c_D7E() { CheckConnected(); }
		private void EnsureConnected() { CheckConnected(); }
		private void c_GXM(string path, AsyncOperation asyncOp) { ChangeDirectoryCore(path, asyncOp); }
		private string c_U1W(string path, AsyncOperation asyncOp) { return ResolveRealPath(path, asyncOp); }
		private string c_U2W(string path) { return GetRemoteAbsolutePath(path); }
		private string c_KAM(string currentDirectory, string path, bool normalize) { return GetFullPathInternal(currentDirectory, path, normalize); }
		private bool c_J2W(out bool skip, SftpFileInfo fileInfo, string itemName, RemoteFileSystemOperationState state, SearchCondition searchCondition, bool directoriesOnly, string directoryName) { return ContinueListing(out skip, fileInfo, itemName, state, searchCondition, directoriesOnly, directoryName); }
		private SftpFileInfo c_V1W(SftpSession session, string path, SearchCondition searchCondition, out SftpHandle handle, AsyncOperation asyncOp) { return FetchFileInfo(session, path, searchCondition, out handle, asyncOp); }
		private string[] c_PUW(string path, SearchCondition searchCondition, AsyncOperation asyncOp) { return GetNamesOrRawListLowLevel(path, searchCondition, asyncOp); }
		private string[] c_O3W(string path, SearchCondition searchCondition, AsyncOperation asyncOp) { return GetItemsLowLevel(path, searchCondition, asyncOp); }
		private Stream c_Q3W(string path, SftpOpenFlags flags, bool partialUpload, AsyncOperation asyncOp) { return GetStreamLowLevel(path, flags, partialUpload, asyncOp); }
		private Stream c_C2W(string path, SftpOpenFlags flags, AsyncOperation asyncOp) { return GetStreamLowLevel(path, flags, asyncOp); }
		private Stream c_H5M(string path, SeekOrigin origin, long offset, AsyncOperation asyncOp) { return GetStreamLowLevel(path, origin, offset, asyncOp); }
		private long c_VXM(ProgressFileItem item, Stream source, AsyncOperation asyncOp) { return UploadFile(item, source, asyncOp); }
		private FileInfoBase c_OXM(string path, AsyncOperation asyncOp) { return GetFileInfoInternal(path, asyncOp); }
		private DateTime c_PXM(string path, AsyncOperation asyncOp) { return GetLastWriteTimeInternal(path, asyncOp); }
		private long c_RXM(string path, AsyncOperation asyncOp) { return GetFileLengthInternal(path, asyncOp); }
		private void c_QXM(string path, DateTime time, AsyncOperation asyncOp) { SetFileTimeLowLevel(path, time, asyncOp); }
		private void c_SUW(string path, SftpFileAttributes attributes, AsyncOperation asyncOp) { SetAttributesWithRetry(path, attributes, asyncOp); }
		private void c_QUW(string path, SftpFileAttributes attributes, AsyncOperation asyncOp) { SetFileAttributesLowLevel(path, attributes, asyncOp); }
		private void c_OUW(AsyncOperation asyncOp) { KeepAliveInternal(asyncOp); }
		private void c_N4E(string userName, string password, SecureShellPrivateKey key, KeyboardInteractiveAuthenticationEventHandler handler, AsyncOperation asyncOp) { AuthenticateInternal(userName, password, key, handler, asyncOp); }
		private void c_N4E(SecureShellGssApiCredentials credentials, AsyncOperation asyncOp) { AuthenticateGssApi(credentials, asyncOp); }
		private void ResolveAddress(ref string serverName, int serverPort) { ValidateServer(ref serverName, serverPort); }
		private void c_LUW(AsyncOperation asyncOp) { c_T1W(asyncOp); }
		private void TraceCore(TraceEventType eventType, c_KZ category, string message) { c_A7C(eventType, category, message); }
		private void TraceCore(TraceEventType eventType, c_KZ category, string format, params object[] args) { c_A7C(eventType, category, format, args); }
		/// <summary>
		/// DebugTrace is internal so that other types in the assembly can trace through this
		/// instance; it reaches c_A7C like the two TraceCore overloads.
		/// </summary>
		internal void DebugTrace(TraceEventType eventType, c_KZ category, string format, params object[] args) { c_A7C(eventType, category, format, args); }
		/// <summary>
		/// DoEvents goes to OnPacketReceived and DetachedDoEvents to OnPacketSent, passing the
		/// packet and operation through unchanged.
		/// </summary>
		internal void DoEvents(byte requestType, SftpPacket packet, AsyncOperation asyncOp) { OnPacketReceived(requestType, packet, asyncOp); }
		internal void DetachedDoEvents(SftpPacket packet, AsyncOperation asyncOp) { OnPacketSent(packet, asyncOp); }

		#endregion

		#region Members called and not written

		/// <summary>
		/// Creates a symbolic link at newLinkPath that points to existingPath.
		/// </summary>
		private void c_H4W(string newLinkPath, string existingPath, AsyncOperation asyncOp)
		{
			// Only SocketException and SecureShellException are translated here; any other
			// exception leaves the method unchanged.
			try
			{
				c_R1W session;
				// The lock covers only the readiness check, the session read and both path
				// resolutions, so both paths resolve against the same current directory; the
				// server call runs after the lock is released and uses the session copied here
				// even if c_BFL changes later.
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					newLinkPath = GetAbsolutePath(newLinkPath);
					existingPath = GetAbsolutePath(existingPath);
				}
				// The new link path goes first and the existing target second, the same order as
				// this method's parameters.
				session.CreateLink(newLinkPath, existingPath, asyncOp);
			}
			catch (SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
		}

		/// <summary>
		/// Returns the path a symbolic link points to.
		/// </summary>
		private string c_J4W(string path, AsyncOperation asyncOp)
		{
			// Follows the same pattern as c_H4W: check, copy the session and resolve the path
			// under c_OD, then query the server outside the lock.
			try
			{
				c_R1W session;
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					path = GetAbsolutePath(path);
				}
				return session.GetLinkTarget(path, false, asyncOp);
			}
			catch (SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
		}

		/// <summary>
		/// Returns how far the server's clock is ahead of this machine's, read from the time the
		/// server gives a new empty file in the current directory.
		/// </summary>
		private TimeSpan c_C5M(AsyncOperation asyncOp)
		{
			// A GUID in "N" format adds 32 hex digits, so the temporary name will not match a file
			// that already exists in the current directory.
			string path = GetAbsolutePath(".time" + Guid.NewGuid().ToString("N"));
			// The local time is taken before the file is created. If it is 12:00:00 here and the
			// server stamps 12:00:05, the method returns +5 seconds, which also includes the time
			// of the create round trip.
			DateTime now = DateTime.Now;
			// The stream is closed at once; only the new file's modification time is read
			// afterwards.
			c_H5M(path, SeekOrigin.Begin, 0, asyncOp).Close();
			// The try begins after the create, so if the create fails, the finally block and c_LXM
			// do not run.
			try
			{
				return c_PXM(path, asyncOp) - now;
			}
			finally
			{
				// c_LXM runs on the temporary path even when reading its time throws.
				c_LXM(path, null, asyncOp);
			}
		}

		/// <summary>
		/// Sets the attributes of the given items, or of the items in path that match the
		/// condition (directories too when includeDirectories, and their contents when
		/// recursive). Returns the number of items set.
		/// </summary>
		private object c_X9W(string path, IEnumerable files, SftpFileAttributes attributes, bool recursive, bool includeDirectories, SearchCondition searchCondition,
			SymlinksResolveAction symlinksResolveAction, int threads, bool waitForThreads, AsyncOperation asyncOp)
		{
			int count = 0;
			// With no item list given, the method lists path itself. The items can be FileInfoBase
			// objects or names; a name is joined to path with c_KAM and then looked up.
			foreach (object file in files ?? ListDirectorySync(path, null, null, ListDirFlags.None, asyncOp))
			{
				FileInfoBase info = file as FileInfoBase ?? CreateFileInfoSync(c_KAM(path, (string)file, true), GetItemInfoParts.All, asyncOp);
				// Subdirectories are handled before the directory itself is set. With
				// includeDirectories and recursive, a folder holding files f1 and f2 and a
				// subfolder B with one file returns 4: B's file, B, f1 and f2. The folder at path
				// itself is not counted.
				if (info.IsDirectory && recursive)
					count += (int)c_X9W(info.FullName, null, attributes, true, includeDirectories, searchCondition, symlinksResolveAction, threads, waitForThreads, asyncOp);
				// Directories are picked only by includeDirectories and files only by the
				// condition; a null condition matches every file.
				if (info.IsDirectory ? includeDirectories : searchCondition == null || searchCondition.Matches(info, null, false))
				{
					c_SUW(info.FullName, attributes, asyncOp);
					count++;
				}
			}
			// The count is returned boxed, which is why the recursive call casts it back to int.
			return count;
		}

		/// <summary>
		/// Turns a FileMode and FileAccess pair into open flags; Append writes after the existing bytes. cut is what
		/// GetStreamLowLevel reads as "cut the file first": never, as Create and Truncate cut through their flag.
		/// </summary>
		private void c_AAX(string path, FileMode mode, FileAccess access, out SftpOpenFlags flags, out bool cut)
		{
			ValidatePath(path, "remotePath");
			flags = 0;
			cut = false;
			// For example, Append with Read access gives Read, Write, Create and Append. Open adds
			// no mode flag, so only the flags from access remain.
			if ((access & FileAccess.Read) != 0)
				flags |= SftpOpenFlags.Read;
			// Append forces Write even when access does not ask for it, because an append has to
			// write.
			if ((access & FileAccess.Write) != 0 || mode == FileMode.Append)
				flags |= SftpOpenFlags.Write;
			switch (mode)
			{
				case FileMode.CreateNew:
					flags |= SftpOpenFlags.Create | SftpOpenFlags.Exclusive;
					break;
				case FileMode.Create:
					flags |= SftpOpenFlags.Create | SftpOpenFlags.Truncate;
					break;
				case FileMode.OpenOrCreate:
					flags |= SftpOpenFlags.Create;
					break;
				case FileMode.Append:
					flags |= SftpOpenFlags.Create | SftpOpenFlags.Append;
					break;
				case FileMode.Truncate:
					flags |= SftpOpenFlags.Truncate;
					break;
			}
		}

		/// <summary>
		/// A multi-part download runs its parts on the session of this instance, which must be ready.
		/// </summary>
		private void EnsureSingleThreadAccess()
		{
			c_YCF();
		}

		/// <summary>
		/// Uploads a local file or directory through the transfer engine.
		/// </summary>
		private FileSystemTransferStatistics Upload(string localPath, bool includeBaseDirectory, IEnumerable localFilesToTransfer, string remotePath,
			TransferOptions options, int threads, bool waitForThreads)
		{
			// c_GZM receives the same arguments first; c_SBM then runs with the disk file system
			// before this instance in its argument list.
			FileSystem localFileSystem = new DiskFileSystem();
			c_GZM(localFileSystem, localPath, "localPath", localFilesToTransfer, remotePath, options, threads);
			return c_SBM(localFileSystem, localPath, includeBaseDirectory, localFilesToTransfer, this, remotePath, options, threads, waitForThreads, null);
		}

		#endregion

		#region DownloadFile, UploadFile

		/// <summary>
		/// Downloads a remote file to the specified local file.
		/// </summary>
		public long DownloadFile(string remotePath, string localPath)
		{
			// The cast reaches the explicit IRemoteFileSystem implementation; the zeros fill its
			// extra long parameters.
			return ((IRemoteFileSystem)this).DownloadFile(remotePath, localPath, 0L, 0L);
		}

		/// <summary>
		/// Downloads a remote file to the specified local file asynchronously.
		/// </summary>
		public Task<long> DownloadFileAsync(string remotePath, string localPath, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
		{
			// The asynchronous overload also passes -1 for a third long parameter, so it calls a
			// different interface overload from the synchronous one.
			return ((IRemoteFileSystem)this).DownloadFileAsync(remotePath, localPath, 0L, 0L, -1L, callback, userState);
		}

		/// <summary>
		/// Uploads a local file to the specified remote file.
		/// </summary>
		public long UploadFile(string localPath, string remotePath)
		{
			return ((IRemoteFileSystem)this).UploadFile(localPath, remotePath, 0L, 0L, -1L);
		}

		/// <summary>
		/// Uploads a local file to the specified remote file asynchronously.
		/// </summary>
		public Task<long> UploadFileAsync(string localPath, string remotePath, ExtendedAsyncCompletedEventHandler<long> callback, object userState = null)
		{
			return ((IRemoteFileSystem)this).UploadFileAsync(localPath, remotePath, 0L, 0L, -1L, callback, userState);
		}

		/// <summary>
		/// A transfer moves a Ready session to Transferring and back, so that IsBusy tells of it.
		/// </summary>
		internal override bool MarkTransferring(bool transferring, AsyncOperation asyncOp)
		{
			// c_B1 must be in the opposite state first. A request for true needs Ready, moves to
			// Transferring and returns true; a repeat request while Transferring returns false and
			// changes nothing.
			if (c_B1 != (transferring ? RemoteFileSystemState.Ready : RemoteFileSystemState.Transferring))
				return false;
			c_ZCF(transferring ? RemoteFileSystemState.Transferring : RemoteFileSystemState.Ready, asyncOp);
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Operation ids of the Sftp dispatcher c_P; the numbered ones are passed as literals.
	/// </summary>
	internal enum c_HUW
	{
		/// <summary>
		/// Values 0 to 10 and 12 to 14 are set explicitly and 11 is skipped. From c_W9W on, the
		/// values count up from 15, so c_DZM is 23; inserting a member in that part would shift the
		/// values that callers pass as literals.
		/// </summary>
		c_RVM = 0,
		c_TYM = 1,
		c_SYM = 2,
		c_UYM = 3,
		c_OVM = 4,
		c_G7W = 5,
		c_SPD = 6,
		c_YVD = 7,
		c_BND = 8,
		c_W2E = 9,
		c_H7W = 10,
		c_QVM = 12,
		c_PVM = 13,
		c_ZJJ = 14,
		c_W9W,
		c_X9W,
		c_Y9W,
		c_YJT,
		c_Z9W,
		c_ZYM,
		c_AZM,
		c_CZM,
		c_DZM,
	}
}
