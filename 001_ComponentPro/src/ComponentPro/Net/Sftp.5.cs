/*
 * Manages the SSH/SFTP session of the Sftp client: it validates host and port, connects,
 * authenticates, opens the "sftp" subsystem channel and tears the session down again. Connect and
 * Authenticate overloads check their arguments and then hand off to shared internal routines, and
 * the untyped IRemoteFileSystem entry points sort their object arrays into those same overloads.
 * The SSH connection reference and the lifecycle state field are shared across methods and are
 * read or changed under a common lock in Dispose, KeepAliveInternal, HostKey and Connection.
 * Packet hooks turn each SFTP packet into a trace entry and a CommandResponse event. Checksum
 * members are present only to satisfy the base type and do no work here.
 */
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace ComponentPro.Net
{
	public partial class Sftp : FileSystem, IRemoteFileSystem, IFileSystem, IDisposable, ITraceSource, ISecureShellClient
	{
		/// <summary>
		/// Shuts the session down in stages, and each stage runs even if an earlier one fails. SSH
		/// errors are logged rather than thrown, so callers can use this on a connection that is
		/// already broken.
		/// </summary>
		private void CloseConnection(AsyncOperation asyncOp, bool sendDisconnect)
		{
			try
			{
				// Channel shutdown is skipped for the WeOnlyDo1, WeOnlyDo2 and ShellFtp brands;
				// every other brand gets an explicit channel shutdown first.
				SftpServerBrand sftpServerBrand = c_ZZW;
				if (sftpServerBrand != SftpServerBrand.WeOnlyDo1 && sftpServerBrand != SftpServerBrand.WeOnlyDo2 && sftpServerBrand != SftpServerBrand.ShellFtp)
				{
					try
					{
						SecureShellChannel jTD = c_JTD;
						if (jTD != null)
						{
							jTD.Shutdown();
						}
					}
					catch (SecureShellException ex)
					{
						object[] obj = new object[1] { ex };
						// An error while shutting down the channel is only logged. It does not
						// stop the later steps, so the connection and sockets are still released.
						c_A7C(TraceEventType.Error, c_KZ.Info, "Error while closing the SSH channel: {0}", obj);
					}
				}
				// The SSH connection is disconnected and disposed only while this flag is set.
				// When the flag is clear the connection object is left open.
				if (c_XZW)
				{
					SecureShellConnection bRD = c_BRD;
					if (bRD != null)
					{
						// With sendDisconnect false the connection is disposed without first
						// sending a disconnect.
						if (sendDisconnect)
						{
							bRD.Disconnect();
						}
						bRD.Dispose();
					}
				}
			}
			catch (Exception exception)
			{
				SecureShellException ex2 = exception as SecureShellException;
				// A SecureShellException whose status is anything but ConnectionClosed logs just
				// its message. ConnectionClosed and every other exception type are logged with the
				// full exception text.
				if (ex2 != null && ex2.Status != SecureShellExceptionStatus.ConnectionClosed)
				{
					c_A7C(TraceEventType.Error, c_KZ.Info, exception.Message);
				}
				else
				{
					object[] obj = new object[1] { exception };
					c_A7C(TraceEventType.Error, c_KZ.Info, "Error while shutting down the SSH session: {0}", obj);
				}
			}
			// Both sockets are closed outside the try block, so they are released even when the
			// SSH shutdown above threw.
			ISocket yJD = c_YJD;
			if (yJD != null)
			{
				yJD.Close();
			}
			c_S7E = false;
			yJD = c_YZW;
			if (yJD != null)
			{
				yJD.Close();
			}
			// A Disposed state is never overwritten. Dispose sets that state first, so a later
			// close does not move the object back to Disconnected.
			if (c_B1 != RemoteFileSystemState.Disposed)
			{
				c_ZCF(RemoteFileSystemState.Disconnected, asyncOp);
			}
			c_ZC();
		}

		/// <summary>
		/// Must run after the SSH connection exists and is authenticated, because it opens a
		/// channel on that connection and sends requests over it.
		/// </summary>
		private void OpenSftpChannel(AsyncOperation asyncOp)
		{
			// The channel window defaults to 131072 bytes (128 KiB). With
			// HighSpeedNetworkOptimization set it becomes 2097152 bytes (2 MiB), which lets more
			// unacknowledged data be in flight on fast links.
			int windowSize = 131072;
			if (c_M7E.HighSpeedNetworkOptimization)
			{
				windowSize = 2097152;
			}
			c_JTD = c_BRD.OpenChannel(SecureShellChannelType.Session, windowSize);
			c_JTD.RequestSubsystem("sftp");
			// The session channel is wrapped, two settings are copied onto the wrapper, and a
			// second helper is built from this client, the server brand and a further setting.
			// That helper then takes part in the exchange below, which returns an operating system
			// value.
			c_V2W = new c_UUW(c_JTD);
			c_V2W.c_O6M = c_E6M;
			c_V2W.c_P6M = c_F6M;
			c_BFL = new c_R1W(this, c_UEC, c_ZZW);
			c_BFL.c_MMD = c_MKD;
			// Gives the exchange an initial guess: Windows for the eight listed server brands,
			// Unknown for all others. The exchange may replace this guess.
			RemoteServerOs remoteServerOs = ((c_ZZW == SftpServerBrand.WeOnlyDo2 || c_ZZW == SftpServerBrand.WeOnlyDo1 || c_ZZW == SftpServerBrand.CoreFTP || c_ZZW == SftpServerBrand.BitVise34 || c_ZZW == SftpServerBrand.GlobalScapeOld || c_ZZW == SftpServerBrand.GlobalScapeNew || c_ZZW == SftpServerBrand.BitVise5 || c_ZZW == SftpServerBrand.PSFTPd) ? RemoteServerOs.Windows : RemoteServerOs.Unknown);
			remoteServerOs = c_BFL.c_BND(c_V2W, remoteServerOs, asyncOp);
			// The detected value is stored only when no operating system is already recorded, so a
			// value set beforehand is kept.
			if (c_Q0M == RemoteServerOs.Unknown)
			{
				c_Q0M = remoteServerOs;
			}
			c_T1W(asyncOp);
		}

		/// <summary>
		/// Turns a path into an absolute server path with no trailing slash. Example: "/home/user/"
		/// becomes "/home/user", and "/" trims to an empty string, which is turned back into "/".
		/// </summary>
		private string ResolveRealPath(string path, AsyncOperation asyncOp)
		{
			string text = null;
			// With FixBrokenRealPath off, the server resolves the path first. A null answer throws
			// SftpException with code 2, except for WsFtp, CoreFTP, ModSftp and
			// AxwaySecureTransport, which fall through to the local computation below.
			if (!c_M7E.FixBrokenRealPath)
			{
				text = c_BFL.c_Y1W(path, false, asyncOp);
				if (text == null && c_ZZW != SftpServerBrand.WsFtp && c_ZZW != SftpServerBrand.CoreFTP && c_ZZW != SftpServerBrand.ModSftp && c_ZZW != SftpServerBrand.AxwaySecureTransport)
				{
					throw new SftpException(2u, "No such directory.");
				}
			}
			// This local computation is also the only route when FixBrokenRealPath is on, since
			// the server is then never asked.
			if (text == null)
			{
				text = c_U2W(path);
			}
			text = text.TrimEnd('/');
			if (text.Length == 0)
			{
				text = "/";
			}
			return text;
		}

		internal string GetFullPathInternal(string currentDirectory, string path, bool normalize)
		{
			// When currentDirectory fails the check against DirectorySeparators, the stored
			// directory field replaces it before the path is combined.
			if (!FileSystemPath.c_TNM(currentDirectory, DirectorySeparators))
			{
				currentDirectory = c_RUW;
			}
			return GetFullPathSync(currentDirectory, path, normalize);
		}

		/// <summary>
		/// Copies the source file's write and creation times onto the remote file. It does nothing
		/// while RestoreFileProperties is false, and Initialize leaves it false.
		/// </summary>
		internal void RestoreFileTimes(string path, FileInfoBase sourceFile, AsyncOperation asyncOp)
		{
			if (!RestoreFileProperties)
			{
				return;
			}
			SftpFileAttributes sftpFileAttributes = new SftpFileAttributes();
			// The time difference between the two file systems is added to each time. For example,
			// a 10:00 source time with a +2h difference is written as 12:00.
			TimeSpan t = FileSystem.CalculateTimeDiff(sourceFile.FileSystem, this);
			// DateTime.MinValue counts as "no time", so that attribute is left unset rather than
			// sent.
			if (sourceFile.LastWriteTime != DateTime.MinValue)
			{
				sftpFileAttributes.LastWriteTime = sourceFile.LastWriteTime + t;
			}
			if (sourceFile.CreationTime != DateTime.MinValue)
			{
				sftpFileAttributes.Created = sourceFile.CreationTime + t;
			}
			// The set call is made only when this attribute value is nonzero. A failure is logged
			// at Debug level and swallowed, so restoring times never makes the calling operation
			// fail.
			if (sftpFileAttributes.c_Z8 != 0)
			{
				try
				{
					c_SUW(path, sftpFileAttributes, asyncOp);
				}
				catch (Exception ex)
				{
					c_A7C(TraceEventType.Debug, c_KZ.Info, "The '{0}' operation is not supported.. Error: " + ex.Message, "SetAttributes - Set File Time");
				}
			}
		}

		/// <summary>
		/// Packets of type 5 or 6 are traced at Debug and all others at Information. The
		/// CommandResponse event fires with the packet text as the command even when tracing is
		/// off.
		/// </summary>
		internal void OnPacketSent(c_GQC packet, AsyncOperation asyncOp)
		{
			if (XTrace.ShouldLog(TraceListenerManager, TraceEventType.Information))
			{
				TraceEventType eventType = ((packet.c_AVA == 5 || packet.c_AVA == 6) ? TraceEventType.Debug : TraceEventType.Information);
				c_A7C(eventType, c_KZ.Command, packet.ToString());
			}
			OnCommandResponse(new CommandResponseEventArgs(packet.ToString(), null, asyncOp));
		}

		/// <summary>
		/// Packet type 101 with a zero field, received for request type 6, and packet type 103,
		/// received for request type 5, are lowered to Debug. The event then carries the packet
		/// text as the response.
		/// </summary>
		internal void OnPacketReceived(byte requestType, c_GQC packet, AsyncOperation asyncOp)
		{
			if (XTrace.ShouldLog(TraceListenerManager, TraceEventType.Information))
			{
				TraceEventType eventType = TraceEventType.Information;
				if (requestType == 6)
				{
					if (packet.c_AVA == 101 && ((c_XXW)(object)packet).c_ZXW == 0)
					{
						eventType = TraceEventType.Debug;
					}
				}
				else if (requestType == 5 && packet.c_AVA == 103)
				{
					eventType = TraceEventType.Debug;
				}
				c_A7C(eventType, c_KZ.Response, packet.ToString());
			}
			OnCommandResponse(new CommandResponseEventArgs(null, packet.ToString(), asyncOp));
		}

		/// <summary>
		/// Length and last write time go through the same lookup with identical flags.
		/// GetFileInfoInternal passes a different flag set and returns the whole info object.
		/// </summary>
		internal long GetFileLengthInternal(string path, AsyncOperation asyncOp)
		{
			return c_Z1W(path, true, true, false, asyncOp).Length;
		}

		internal DateTime GetLastWriteTimeInternal(string path, AsyncOperation asyncOp)
		{
			return c_Z1W(path, true, true, false, asyncOp).LastWriteTime;
		}

		internal FileInfoBase GetFileInfoInternal(string path, AsyncOperation asyncOp)
		{
			return c_Z1W(path, false, false, true, asyncOp);
		}

		/// <summary>
		/// Sets the defaults for a new client: a fresh SftpConfig, the invalid-name characters
		/// taken from InvalidPathChars, and property restoring switched off.
		/// </summary>
		private void Initialize()
		{
			c_AB.c_DC();
			c_M7E = new SftpConfig();
			base.InvalidFileNameChars = InvalidPathChars;
			base.RestoreFileProperties = false;
			c_ZC();
		}

		/// <summary>
		/// Checksums are not offered by this class. Every checksum method throws
		/// NotSupportedException, and GetSupportedChecksumTypes returns null rather than an empty
		/// array.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override string GetFileChecksum(FileChecksumType type, string path)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public event ExtendedAsyncCompletedEventHandler<string> GetFileChecksumCompleted
		{
			// Lock-free subscribe: builds the combined delegate and swaps it in with
			// CompareExchange. If another thread changed the field in the meantime, the loop
			// retries with the newer value so no handler is lost.
			add
			{
				ExtendedAsyncCompletedEventHandler<string> extendedAsyncCompletedEventHandler = ih;
				ExtendedAsyncCompletedEventHandler<string> extendedAsyncCompletedEventHandler2;
				do
				{
					extendedAsyncCompletedEventHandler2 = extendedAsyncCompletedEventHandler;
					ExtendedAsyncCompletedEventHandler<string> value2 = (ExtendedAsyncCompletedEventHandler<string>)Delegate.Combine(extendedAsyncCompletedEventHandler2, value);
					extendedAsyncCompletedEventHandler = Interlocked.CompareExchange(ref ih, value2, extendedAsyncCompletedEventHandler2);
				}
				while ((object)extendedAsyncCompletedEventHandler != extendedAsyncCompletedEventHandler2);
			}
			remove
			{
				ExtendedAsyncCompletedEventHandler<string> extendedAsyncCompletedEventHandler = ih;
				ExtendedAsyncCompletedEventHandler<string> extendedAsyncCompletedEventHandler2;
				do
				{
					extendedAsyncCompletedEventHandler2 = extendedAsyncCompletedEventHandler;
					ExtendedAsyncCompletedEventHandler<string> value2 = (ExtendedAsyncCompletedEventHandler<string>)Delegate.Remove(extendedAsyncCompletedEventHandler2, value);
					extendedAsyncCompletedEventHandler = Interlocked.CompareExchange(ref ih, value2, extendedAsyncCompletedEventHandler2);
				}
				while ((object)extendedAsyncCompletedEventHandler != extendedAsyncCompletedEventHandler2);
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, long offset, long length, ExtendedAsyncCompletedEventHandler<string> callback, object userState = null)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, long offset, long length, object userState)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, ExtendedAsyncCompletedEventHandler<string> callback, object userState = null)
		{
			throw new NotSupportedException();
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public Task<string> GetFileChecksumAsync(FileChecksumType type, string path, object userState = null)
		{
			throw new NotSupportedException();
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public override FileChecksumType[] GetSupportedChecksumTypes()
		{
			return null;
		}

		/// <summary>
		/// The state becomes Disposed under the lock before anything is released, so other code
		/// that checks the state sees the disposal at once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			bool lockTaken = false;
			try
			{
				Monitor.Enter(c_OD, ref lockTaken);
				RemoteFileSystemState b1 = c_B1;
				if (b1 != RemoteFileSystemState.Disposed)
				{
					c_B1 = RemoteFileSystemState.Disposed;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(c_OD);
				}
			}
			// The SSH connection is disposed only on an explicit dispose and only while the flag
			// checked in CloseConnection is set. The finalizer path never touches it.
			if (disposing && c_XZW && c_BRD != null)
			{
				c_BRD.Dispose();
			}
			c_ZC();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Trims the host name in place through the ref parameter, so callers continue with the
		/// trimmed value. Example: " host " becomes "host". The port must be within 1 to 65535, so
		/// 0 and 65536 both throw.
		/// </summary>
		private void ValidateServer(ref string serverName, int serverPort)
		{
			if (serverName == null)
			{
				throw new ArgumentNullException("serverName");
			}
			serverName = serverName.Trim();
			if (serverName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "serverName");
			}
			if (!ProxySocket.IsValidHost(serverName))
			{
				throw new ArgumentException("Hostname is invalid.", "serverName");
			}
			if (serverPort < 1 || serverPort > 65535)
			{
				throw new ArgumentOutOfRangeException("serverPort", serverPort, "Argument is out of range of valid values.");
			}
		}

		internal void ConnectInternal(string serverName, int serverPort, SecureShellConfig config)
		{
			ValidateServer(ref serverName, serverPort);
			c_K4E(serverName, serverPort, config, null);
		}

		/// <summary>
		/// Expects [host], [host, port] or [host, port, config]; the port defaults to 22. With
		/// fewer than three items the config passed on is null, while the public Connect overloads
		/// pass the instance's own configuration.
		/// </summary>
		void IRemoteFileSystem.Connect(params object[] parameters)
		{
			if (parameters == null)
			{
				throw new SftpException("Not connected to the server.");
			}
			string serverName = null;
			int serverPort = 22;
			SecureShellConfig secureShellConfig = null;
			try
			{
				// An empty array, or an item of the wrong type, fails inside this try and is
				// reported as the same ArgumentException. The ArgumentException for more than
				// three items is caught here as well and rethrown with the same message.
				serverName = (string)parameters[0];
				if (parameters.Length >= 2)
				{
					serverPort = (int)parameters[1];
				}
				if (parameters.Length != 3)
				{
					if (parameters.Length > 3)
					{
						throw new ArgumentException("Wrong connection parameters. Please see parameters of other Connect methods.", "parameters");
					}
				}
				else
				{
					secureShellConfig = (SecureShellConfig)parameters[2];
				}
			}
			catch
			{
				throw new ArgumentException("Wrong connection parameters. Please see parameters of other Connect methods.", "parameters");
			}
			ConnectInternal(serverName, serverPort, secureShellConfig);
		}

		public void Connect(string serverName)
		{
			ConnectInternal(serverName, 22, c_M7E);
		}

		public void Connect(string serverName, int serverPort)
		{
			ConnectInternal(serverName, serverPort, c_M7E);
		}

		public void Disconnect()
		{
			c_M4E(null);
		}

		public void KeepAlive()
		{
			c_OUW(null);
		}

		/// <summary>
		/// Takes a snapshot of the connection under the lock, after the check call, and sends the
		/// keep-alive outside the lock. The network round trip therefore does not block other
		/// threads waiting on the lock.
		/// </summary>
		private void KeepAliveInternal(AsyncOperation asyncOp)
		{
			bool lockTaken = false;
			SecureShellConnection bRD;
			try
			{
				Monitor.Enter(c_OD, ref lockTaken);
				c_D7E();
				bRD = c_BRD;
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(c_OD);
				}
			}
			if (bRD != null)
			{
				bRD.KeepAlive();
			}
		}

		/// <summary>
		/// Runs the same check as KeepAliveInternal but reads the connection field without taking
		/// the lock.
		/// </summary>
		public SecureShellChangePasswordResult ChangePassword(string userName, string oldPassword, string newPassword)
		{
			c_D7E();
			return c_BRD.ChangePassword(userName, oldPassword, newPassword);
		}

		/// <summary>
		/// Sorts an untyped argument array by length into the typed overloads. One item must be
		/// GSSAPI credentials, and arrays of two, three or four items begin with the user name. Any
		/// other count throws ArgumentException.
		/// </summary>
		void IRemoteFileSystem.Authenticate(params object[] parameters)
		{
			if (parameters == null)
			{
				throw new ArgumentNullException("parameters");
			}
			if (parameters.Length == 1)
			{
				SecureShellGssApiCredentials secureShellGssApiCredentials = parameters[0] as SecureShellGssApiCredentials;
				if (secureShellGssApiCredentials == null)
				{
					throw new ArgumentException("There is one parameter. First parameter should be an instance of the SecureShellGssApiCredentials class", "parameters");
				}
				c_N4E(secureShellGssApiCredentials, null);
				return;
			}
			string text = parameters[0] as string;
			if (parameters.Length == 2)
			{
				// With two items the second is tried as a password, a keyboard-interactive handler
				// and a private key. Only the cast that matches is non-null, and all three results
				// are passed on.
				string text5 = parameters[1] as string;
				KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler3 = parameters[1] as KeyboardInteractiveAuthenticationEventHandler;
				SecureShellPrivateKey privateKey3 = parameters[1] as SecureShellPrivateKey;
				c_N4E(text, text5, privateKey3, keyboardInteractiveAuthenticationHandler3, null);
				return;
			}
			if (parameters.Length == 3)
			{
				string text2 = parameters[1] as string;
				Stream stream = parameters[1] as Stream;
				string text3 = parameters[1] as string;
				string passphrase = parameters[2] as string;
				SecureShellPrivateKey privateKey = parameters[2] as SecureShellPrivateKey;
				KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler = parameters[2] as KeyboardInteractiveAuthenticationEventHandler;
				// With three items, a key or handler in the third slot makes the second item a
				// password. Otherwise a Stream in the second slot is read as a key stream, and
				// anything else as a key file path, with the third item as the passphrase.
				if (privateKey != null || keyboardInteractiveAuthenticationHandler != null)
				{
					c_N4E(text, text3, privateKey, keyboardInteractiveAuthenticationHandler, null);
				}
				else if (stream != null)
				{
					Authenticate(text, stream, passphrase);
				}
				else
				{
					Authenticate(text, text2, passphrase);
				}
				return;
			}
			// With four items the order is user, password, key (object, stream or file path), then
			// passphrase or handler. A key object is used directly; a stream or path is loaded
			// with the passphrase.
			if (parameters.Length == 4)
			{
				string text4 = parameters[1] as string;
				string text2 = parameters[2] as string;
				Stream stream = parameters[2] as Stream;
				SecureShellPrivateKey privateKey2 = parameters[2] as SecureShellPrivateKey;
				string passphrase2 = parameters[3] as string;
				KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler2 = parameters[3] as KeyboardInteractiveAuthenticationEventHandler;
				if (privateKey2 != null)
				{
					c_N4E(text, text4, privateKey2, keyboardInteractiveAuthenticationHandler2, null);
					return;
				}
				if (stream != null)
				{
					Authenticate(text, text4, stream, passphrase2);
				}
				else
				{
					Authenticate(text, text4, text2, passphrase2);
				}
				return;
			}
			throw new ArgumentException("Wrong authentication parameters. Please see parameters of other Authenticate methods.", "parameters");
		}

		public void Authenticate(string userName, string password)
		{
			// Password-only login rejects a null password. User name checks are left to the shared
			// routine.
			if (password == null)
			{
				throw new ArgumentNullException("password");
			}
			c_N4E(userName, password, null, null, null);
		}

		public void Authenticate(string userName, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler)
		{
			Authenticate(userName, null, keyboardInteractiveAuthenticationHandler);
		}

		/// <summary>
		/// The password may be null here, but the handler may not, and the user name must be
		/// non-empty.
		/// </summary>
		public void Authenticate(string userName, string password, KeyboardInteractiveAuthenticationEventHandler keyboardInteractiveAuthenticationHandler)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			if (userName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "userName");
			}
			if (keyboardInteractiveAuthenticationHandler == null)
			{
				throw new ArgumentNullException("keyboardInteractiveAuthenticationHandler");
			}
			c_N4E(userName, password, null, keyboardInteractiveAuthenticationHandler, null);
		}

		/// <summary>
		/// Loads the key from a file with no password: the null check runs first, then the
		/// four-argument overload is called with a null password.
		/// </summary>
		public void Authenticate(string userName, string privateKeyFilePath, string passphrase)
		{
			if (privateKeyFilePath == null)
			{
				throw new ArgumentNullException("privateKeyFilePath");
			}
			Authenticate(userName, null, privateKeyFilePath, passphrase);
		}

		public void Authenticate(string userName, Stream privateKeyStream, string passphrase)
		{
			if (privateKeyStream == null)
			{
				throw new ArgumentNullException("privateKeyStream");
			}
			Authenticate(userName, null, privateKeyStream, passphrase);
		}

		public void Authenticate(string userName, string password, string privateKeyFilePath, string passphrase)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			if (userName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "userName");
			}
			// At least one of password and key path is required. When both are given, both are
			// passed on together.
			if (password == null && privateKeyFilePath == null)
			{
				throw new ArgumentException("Either private key or password must be specified.");
			}
			// The key is built from the file path and passphrase only when a path is given;
			// otherwise no key is sent.
			c_N4E(userName, password, (privateKeyFilePath != null) ? new SecureShellPrivateKey(privateKeyFilePath, passphrase) : null, null, null);
		}

		public void Authenticate(string userName, string password, Stream privateKeyStream, string passphrase)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			if (userName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "userName");
			}
			if (password == null && privateKeyStream == null)
			{
				throw new ArgumentException("Either private key or password must be specified.");
			}
			// Same as the file-path overload, but the key is read from the stream.
			c_N4E(userName, password, (privateKeyStream != null) ? new SecureShellPrivateKey(privateKeyStream, passphrase) : null, null, null);
		}

		public void Authenticate(string userName, SecureShellPrivateKey privateKey)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			if (userName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "userName");
			}
			if (privateKey == null)
			{
				throw new ArgumentNullException("privateKey");
			}
			c_N4E(userName, null, privateKey, null, null);
		}

		public void Authenticate(string userName, string password, SecureShellPrivateKey privateKey)
		{
			if (userName == null)
			{
				throw new ArgumentNullException("userName");
			}
			if (userName.Length == 0)
			{
				throw new ArgumentException("Argument cannot be empty.", "userName");
			}
			if (password == null && privateKey == null)
			{
				throw new ArgumentException("Either private key or password must be specified.");
			}
			c_N4E(userName, password, privateKey, null, null);
		}

		public void Authenticate(SecureShellGssApiCredentials credentials)
		{
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}
			c_N4E(credentials, null);
		}

		/// <summary>
		/// Only an already-authenticated connection is accepted. The Connection setter and the
		/// ISecureShellClient overload apply the same checks and share the same routine.
		/// </summary>
		public void ReuseConnection(SecureShellConnection connection)
		{
			if (connection == null)
			{
				throw new ArgumentNullException("connection");
			}
			if (!connection.IsAuthenticated)
			{
				throw new InvalidOperationException("Not authenticated to the server.");
			}
			c_A0W(connection, null);
		}

		/// <summary>
		/// While a connect is still in progress, Disconnect is called first so the half-open
		/// session is torn down, then the base cancellation runs.
		/// </summary>
		public override bool Cancel(object userState)
		{
			if (c_B1 == RemoteFileSystemState.Connecting)
			{
				Disconnect();
			}
			return base.Cancel(userState);
		}

		public void ReuseConnection(ISecureShellClient sshClient)
		{
			if (sshClient == null)
			{
				throw new ArgumentNullException("sshClient");
			}
			if (!sshClient.IsAuthenticated)
			{
				throw new InvalidOperationException("Not authenticated to the server.");
			}
			c_A0W(sshClient.Connection, null);
		}

		/// <summary>
		/// Reads through the Connection property, so it throws InvalidOperationException when there
		/// is no connection.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string ServerId => Connection.ServerIdentification;

		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public SftpServerBrand ServerBrand => c_ZZW;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public string HostKey
		{
			// Reads the connection under the lock and throws when there is none, so the
			// fingerprint is never taken from a null connection.
			get
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(c_OD, ref lockTaken);
					if (c_BRD == null)
					{
						throw new InvalidOperationException("Not connected to the server.");
					}
					return c_BRD.Fingerprint.ToString();
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(c_OD);
					}
				}
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public SecureShellConnection Connection
		{
			// The getter throws when there is no connection rather than returning null.
			get
			{
				bool lockTaken = false;
				try
				{
					Monitor.Enter(c_OD, ref lockTaken);
					if (c_BRD == null)
					{
						throw new InvalidOperationException("Not connected to the server.");
					}
					return c_BRD;
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(c_OD);
					}
				}
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				if (!value.IsAuthenticated)
				{
					throw new InvalidOperationException("Not authenticated to the server.");
				}
				c_A0W(value, null);
			}
		}

		[Browsable(false)]
		[Description("Occurs after a ChangePasswordAsync operation completes.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public event ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> ChangePasswordCompleted
		{
			add
			{
				ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> extendedAsyncCompletedEventHandler = ii;
				ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> extendedAsyncCompletedEventHandler2;
				do
				{
					extendedAsyncCompletedEventHandler2 = extendedAsyncCompletedEventHandler;
					ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> value2 = (ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult>)Delegate.Combine(extendedAsyncCompletedEventHandler2, value);
					extendedAsyncCompletedEventHandler = Interlocked.CompareExchange(ref ii, value2, extendedAsyncCompletedEventHandler2);
				}
				while ((object)extendedAsyncCompletedEventHandler != extendedAsyncCompletedEventHandler2);
			}
			remove
			{
				ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> extendedAsyncCompletedEventHandler = ii;
				ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> extendedAsyncCompletedEventHandler2;
				do
				{
					extendedAsyncCompletedEventHandler2 = extendedAsyncCompletedEventHandler;
					ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> value2 = (ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult>)Delegate.Remove(extendedAsyncCompletedEventHandler2, value);
					extendedAsyncCompletedEventHandler = Interlocked.CompareExchange(ref ii, value2, extendedAsyncCompletedEventHandler2);
				}
				while ((object)extendedAsyncCompletedEventHandler != extendedAsyncCompletedEventHandler2);
			}
		}

		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		protected virtual void OnChangePasswordCompleted(object sender, ExtendedAsyncCompletedEventArgs<SecureShellChangePasswordResult> e)
		{
			// The delegate is copied to a local first, so a handler removed on another thread
			// between the check and the call cannot cause a null invocation.
			ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> extendedAsyncCompletedEventHandler = ii;
			if (extendedAsyncCompletedEventHandler != null)
			{
				extendedAsyncCompletedEventHandler(sender, e);
			}
		}

		public Task<SecureShellChangePasswordResult> ChangePasswordAsync(string userName, string oldPassword, string newPassword, ExtendedAsyncCompletedEventHandler<SecureShellChangePasswordResult> callback, object userState = null)
		{
			// Packs the three strings in order with operation code 5 and passes them to the shared
			// async dispatcher. The version without a callback routes completion to
			// OnChangePasswordCompleted.
			return c_A.c_HA<SecureShellChangePasswordResult>(this, callback, userState, new c_D(c_P), 5, new object[3] { userName, oldPassword, newPassword });
		}

		public Task<SecureShellChangePasswordResult> ChangePasswordAsync(string userName, string oldPassword, string newPassword, object userState = null)
		{
			return ChangePasswordAsync(userName, oldPassword, newPassword, OnChangePasswordCompleted, userState);
		}

		[Browsable(false)]
		[Description("Occurs after a AuthenticateAsync operation completes.")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public event AsyncCompletedEventHandler AuthenticateCompleted
		{
			add
			{
				AsyncCompletedEventHandler asyncCompletedEventHandler = ij;
				AsyncCompletedEventHandler asyncCompletedEventHandler2;
				do
				{
					asyncCompletedEventHandler2 = asyncCompletedEventHandler;
					AsyncCompletedEventHandler value2 = (AsyncCompletedEventHandler)Delegate.Combine(asyncCompletedEventHandler2, value);
					asyncCompletedEventHandler = Interlocked.CompareExchange(ref ij, value2, asyncCompletedEventHandler2);
				}
				while ((object)asyncCompletedEventHandler != asyncCompletedEventHandler2);
			}
			remove
			{
				AsyncCompletedEventHandler asyncCompletedEventHandler = ij;
				AsyncCompletedEventHandler asyncCompletedEventHandler2;
				do
				{
					asyncCompletedEventHandler2 = asyncCompletedEventHandler;
					AsyncCompletedEventHandler value2 = (AsyncCompletedEventHandler)Delegate.Remove(asyncCompletedEventHandler2, value);
					asyncCompletedEventHandler = Interlocked.CompareExchange(ref ij, value2, asyncCompletedEventHandler2);
				}
				while ((object)asyncCompletedEventHandler != asyncCompletedEventHandler2);
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		[EditorBrowsable(EditorBrowsableState.Never)]
		protected virtual void OnAuthenticateCompleted(object sender, AsyncCompletedEventArgs e)
		{
			AsyncCompletedEventHandler asyncCompletedEventHandler = ij;
			if (asyncCompletedEventHandler != null)
			{
				asyncCompletedEventHandler(sender, e);
			}
		}

		/// <summary>
		/// The credentials are checked for null up front and then dispatched under operation code
		/// 7.
		/// </summary>
		public Task AuthenticateAsync(SecureShellGssApiCredentials credentials, AsyncCompletedEventHandler callback, object userState = null)
		{
			if (credentials == null)
			{
				throw new ArgumentNullException("credentials");
			}
			return c_A.c_HA(this, callback, userState, new c_D(c_P), 7, new object[1] { credentials });
		}
	}
}
