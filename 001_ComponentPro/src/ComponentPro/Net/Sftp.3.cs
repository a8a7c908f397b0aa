/*
 * Connects a secure shell session and then runs remote file operations (rename, path operations,
 * stat, directory listing and pipelined reads) over the shared session object c_BFL. Most
 * operations take c_OD only briefly, to check state through c_YCF, capture the session and resolve
 * paths, then do the network work outside the lock and convert socket and shell errors through
 * c_KQD. The server identification read at connect sets c_ZZW, and that value later changes
 * working-directory detection, stat calls, directory checks and listing fixes. A health check
 * probes the socket, channel and session and sends keep-alives, while downloads keep several read
 * requests in flight and shrink that pipeline when the server returns short blocks.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using ComponentPro;
using ComponentPro.Net;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
namespace ComponentPro.Net
{
	public partial class Sftp : FileSystem, IRemoteFileSystem, ISecureShellClient
	{
		/// <summary>
		/// Connects and negotiates the secure shell session. The connecting flag, under c_OD,
		/// rejects a second concurrent connect, and a connected client is refused before the flag
		/// is set. The finally block clears the flag this call set, even on failure.
		/// </summary>
		void c_K4E(string host, int port, SecureShellConfig config, AsyncOperation asyncOp)
		{
			// The arguments are stored before any state check runs, so c_UWM holds them even when
			// this call is then rejected.
			c_UWM = new object[]{host, port, config};
			// The disposed, connecting and connected checks and the setting of the flag happen
			// together under c_OD, so two threads cannot both get past them.
			lock (c_OD)
			{
				if (c_B1 == RemoteFileSystemState.Disposed)
					throw new ObjectDisposedException(c_YTA);
				if (c_VZW)
					throw new InvalidOperationException("Already connecting to the server.");
				if (c_S7E)
					throw new InvalidOperationException("Already connected to the server.");
				c_VZW = true;
			}
			try
			{
				c_ZCF(RemoteFileSystemState.Connecting, asyncOp);
				ISocketFactory factory = c_N5.c_Z5(c_D0D);
				// A null config falls back to c_M7E, but HighSpeedNetworkOptimization and Options
				// below are always read from c_M7E, whatever config was passed.
				if (config == null)
					config = c_M7E;
				c_A7C(TraceEventType.Information, c_KZ.Info, "Connecting to {0}:{1} - {2} v{3} (Production version).", 
					host, port, c_YTA, c_AB.c_FB(this.GetType()));
				if (c_D0D != null)
					c_A7C(TraceEventType.Information, c_KZ.Info, "Proxy: {0}.", c_D0D);
				ISocket socket = factory.CreateSocket();
				c_YZW = socket;
				// The larger buffers are applied only when the factory returned a ProxySocket:
				// 0x40000 is 262,144 bytes for sending and 0x400000 is 4,194,304 bytes for
				// receiving.
				if (c_M7E.HighSpeedNetworkOptimization)
				{
					ProxySocket proxySocket = socket as ProxySocket;
					if (proxySocket != null)
					{
						proxySocket.SendBufferSize = 0x40000;
						proxySocket.ReceiveBufferSize = 0x400000;
					}
				}
				socket.Timeout = c_MKD;
				socket.Connect(host, port);
				SecureShellConnection connection = new SecureShellConnection(socket);
				c_BRD = connection;
				// The connection gets the async operation, tracing and event handlers before
				// Negotiate runs, so banner, host-key, keyboard-interactive and password-change
				// callbacks raised during negotiation reach this client.
				c_BRD.c_SSD = asyncOp;
				c_BRD.c_L7C = TraceSource;
				c_BRD.c_AKD = TraceListenerManager;
				c_BRD.InvokeFromCurrentThreads = InvokeFromCurrentThreads;
				connection.Banner += new System.EventHandler<BannerEventArgs>(OnBanner);
				connection.HostKeyVerifying += new System.EventHandler<HostKeyVerifyingEventArgs>(OnHostKeyVerifying);
				connection.KeyboardInteractiveAuthentication += new KeyboardInteractiveAuthenticationEventHandler(OnKeyboardInteractiveAuthentication);
				connection.PasswordChangeRequest += new System.EventHandler<PasswordChangeRequestEventArgs>(OnPasswordChangeRequest);
				connection.Timeout = c_MKD;
				connection.Parameters = config;
				connection.Encoding = c_UEC;
				connection.Options = c_M7E.c_DZW();
				connection.Negotiate();
				c_BRD = connection;
				// The connected flags are set only after Negotiate returns, so a failed
				// negotiation leaves c_S7E false and a later connect attempt is still allowed.
				c_XZW = true;
				c_S7E = true;
				c_A7C(TraceEventType.Information, c_KZ.Info, "Server: {0}", connection.ServerIdentification);
				c_A7C(TraceEventType.Information, c_KZ.Info, "Fingerprint: {0}", connection.Fingerprint);
				c_A7C(TraceEventType.Information, c_KZ.Info, "Cipher info: {0}", connection.Cipher);
				c_ZZW = c_EZW(c_BRD.ServerIdentification);
				c_JFD = host;
				c_KFD = port;
				c_ZCF(RemoteFileSystemState.Connected, asyncOp);
			}
			catch (ProxySocketException proxyException)
			{
				// Proxy failures call c_MW before wrapping, while socket and shell failures hand
				// asyncOp to c_KQD instead.
				c_MW(asyncOp, false);
				throw c_KQD(proxyException);
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				c_MW(asyncOp, false);
				this.ProcessException(ex);
				// The bare throw keeps the original stack trace after ProcessException has seen
				// the error.
				throw;
			}
			finally
			{
				lock (c_OD)
				{
					// Only the connecting flag is cleared here; whether the client counts as
					// connected is decided by c_S7E.
					c_VZW = false;
				}
			}
		}

		/// <summary>
		/// The finalizer passes false to Dispose, the standard signal that it runs from
		/// finalization rather than from an explicit Dispose call.
		/// </summary>
		~ Sftp()
		{
			Dispose(false);
		}

		/// <summary>
		/// Both paths are made absolute under the lock, so they resolve against the same current
		/// directory, and the rename runs outside the lock with the EnablePosixRename setting
		/// passed through.
		/// </summary>
		void c_TXM(string sourcePath, string destinationPath, ProgressFileItem item, AsyncOperation asyncOp)
		{
			try
			{
				c_R1W session;
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					sourcePath = GetAbsolutePath(sourcePath);
					destinationPath = GetAbsolutePath(destinationPath);
				}
				session.c_NMM(sourcePath, destinationPath, c_M7E.EnablePosixRename, asyncOp);
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		/// <summary>
		/// A relative path is joined to c_RUW by hand instead of through GetAbsolutePath. For
		/// example, "docs" becomes "/home/u/docs" when c_RUW is "/home/u", and "/docs" when it is
		/// "/". A null path throws at StartsWith, and that error reaches the general catch.
		/// </summary>
		internal string c_HXM(string path, ProgressFileItem item, AsyncOperation asyncOp)
		{
			try
			{
				c_R1W session;
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					if (!path.StartsWith("/", StringComparison.Ordinal))
					{
						if (c_RUW.EndsWith("/", StringComparison.Ordinal))
						{
							path = c_RUW + path;
						}
						else
						{
							path = c_RUW + '/' + path;
						}
					}
				}
				// c_X1W is applied to the joined path first, and the result then comes from c_U1W
				// on that same path.
				session.c_X1W(path, asyncOp);
				return c_U1W(path, asyncOp);
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		internal void c_LXM(string path, ProgressFileItem item, AsyncOperation asyncOp)
		{
			try
			{
				c_R1W session;
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					path = GetAbsolutePath(path);
				}
				// The path was made absolute under the lock, and the session call runs outside it.
				session.c_NE(path, asyncOp);
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		/// <summary>
		/// Substring tests run in order and the first match wins, so the versioned tests ("WinSSHD
		/// 4", "WinSSHD 3", "WeOnlyDo 1") must stay ahead of their general forms. For example, text
		/// containing "sshlib: WinSSHD 5" skips the first two tests and gives BitVise5. All
		/// comparisons are ordinal and case-sensitive, the two Axway cases need the whole string to
		/// match exactly, and any other text gives Unknown.
		/// </summary>
		internal static SftpServerBrand c_EZW(string serverIdentification)
		{
			if (serverIdentification.IndexOf("sshlib: WinSSHD 4", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.BitVise34;
			}
			else if (serverIdentification.IndexOf("sshlib: WinSSHD 3", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.BitVise34;
			}
			else if (serverIdentification.IndexOf("sshlib: WinSSHD", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.BitVise5;
			}
			else if (serverIdentification.IndexOf("sshlib: GlobalScape", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.GlobalScapeOld;
			}
			else if (serverIdentification.IndexOf("sshlib GlobalSCAPE", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.GlobalScapeNew;
			}
			else if (serverIdentification.IndexOf("WeOnlyDo 1", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.WeOnlyDo1;
			}
			else if (serverIdentification.IndexOf("WeOnlyDo", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.WeOnlyDo2;
			}
			else if (serverIdentification.IndexOf("FTPshellSSH", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.ShellFtp;
			}
			else if (serverIdentification.IndexOf("-OpenSSH", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.OpenSsh;
			}
			else if (serverIdentification.IndexOf("WS_FTP", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.WsFtp;
			}
			else if (serverIdentification.IndexOf("CoreFTP", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.CoreFTP;
			}
			else if (serverIdentification.IndexOf("JSCAPE", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.JScape;
			}
			else if (serverIdentification.IndexOf("mod_sftp", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.ModSftp;
			}
			else if (serverIdentification.IndexOf("VShell", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.VShell;
			}
			else if (serverIdentification.IndexOf("PSFTPd", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.PSFTPd;
			}
			else if (string.CompareOrdinal(serverIdentification, "SSH-2.0-SSHD") == 0)
			{
				return SftpServerBrand.AxwaySecureTransport;
			}
			else if (string.CompareOrdinal(serverIdentification, "SSH-2.0-0") == 0)
			{
				return SftpServerBrand.AxwaySecureTransport;
			}
			else if (serverIdentification.IndexOf("SSH Tectia Server", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.Tectica;
			}
			else if (serverIdentification.IndexOf("srtSSHServer", StringComparison.Ordinal) >= 0)
			{
				return SftpServerBrand.Titan;
			}
			return SftpServerBrand.Unknown;
		}

		/// <summary>
		/// c_RUW starts as "/" and stays that way for WeOnlyDo servers or when the server gives no
		/// path. Otherwise trailing slashes are trimmed, so "/home/user/" becomes "/home/user",
		/// while "/" trims to an empty string and leaves "/" in place.
		/// </summary>
		void c_T1W(AsyncOperation asyncOp)
		{
			c_RUW = "/";
			
			switch (c_ZZW)
			{
				case SftpServerBrand.WeOnlyDo1:
				case SftpServerBrand.WeOnlyDo2:
					break;
				default:
				{
					string directory = c_BFL.c_Y1W(".", true, asyncOp);
					if (directory == null)
					{
						c_A7C(TraceEventType.Information, c_KZ.Info, "No necessary information to determine current directory.");
					}
					else 
					{
						c_A7C(TraceEventType.Information, c_KZ.Info, "Detected working directory: '{0}'.", directory);
						directory = directory.TrimEnd('/');
						if (directory.Length > 0)
						{
							c_RUW = directory;
						}
					}
					break;
				}
			}
		}

		/// <summary>
		/// An item found by stat is a directory exactly when IsDirectory is set. For Axway servers,
		/// unless c_M7E.c_Z2W is set, a missing stat result is retried by opening the path through
		/// c_V1W. A non-null handle counts as a directory and is closed right away.
		/// </summary>
		bool c_MXM(string path, AsyncOperation asyncOp)
		{
			SftpFileInfo info = c_Z1W(path, false, true, false, asyncOp);
			if (info != null)
			{
				return info.IsDirectory;
			}
			if (c_ZZW != SftpServerBrand.AxwaySecureTransport || c_M7E.c_Z2W)
			{
				return false;
			}
			c_A7C(TraceEventType.Debug, c_KZ.Info, "Applying SSH_FXP_STAT problem workaround.");
			c_XXW status;
			c_W1W handle = c_BFL.c_V1W(path, false, out status, asyncOp);
			if (handle == null)
			{
				return false;
			}
			c_BFL.c_WHB(handle, false, asyncOp);
			return true;
		}

		void c_M4E(AsyncOperation asyncOp)
		{
			lock (c_OD)
			{
				c_MW(asyncOp, true);
			}
		}

		/// <summary>
		/// Stat is called with returnNullIfMissing set, so a missing path gives false instead of
		/// throwing.
		/// </summary>
		bool c_KXM(string path, AsyncOperation asyncOp)
		{
			SftpFileInfo info = c_Z1W(path, false, true, false, asyncOp);
			return (info != null && info.IsFile);
		}

		/// <summary>
		/// The result is a SocketException with code 10054 (connection reset) when the link is
		/// found lost, and null when it is healthy. Lost links are reported through the return
		/// value rather than thrown, except for shell errors other than ConnectionClosed.
		/// </summary>
		System.Net.Sockets.SocketException c_G7E(AsyncOperation asyncOp)
		{
			lock (c_OD)
			{
				if (c_B1 == RemoteFileSystemState.Disposed)
					throw new ObjectDisposedException(c_YTA);
				c_D7E();
			}
			try
			{
				ISocket socket = c_YJD;
				if (socket != null)
				{
					if (socket.GetSessionStatus() != SocketState.Connected)
					{
						c_A7C(TraceEventType.Debug, c_KZ.Info, "Connection has been closed.");
						c_MW(null, false);
						return new System.Net.Sockets.SocketException(10054);
					}
				}
				SecureShellChannel channel = c_JTD;
				if (channel != null)
				{
					if (channel.State == SecureShellChannelState.Connected)
					{
						// A zero-length send probes the channel, and State is read again
						// afterwards so that a send which closed the channel is caught on this
						// same call.
						channel.Send(new byte[0], 0, 0);
					}
					if (channel.State != SecureShellChannelState.Connected)
					{
						c_A7C(TraceEventType.Debug, c_KZ.Info, "SSH channel has been closed.");
						c_MW(null, false);
						return new System.Net.Sockets.SocketException(10054);
					}
				}
				c_R1W session = c_BFL;
				if (session != null)
				{
					// With no probe pending, a session idle for more than 120,000 ms (two minutes)
					// gets a c_B2W request, and the time is stored in both c_BBL and c_ZAL. A
					// pending probe is cleared once c_A2W accepts c_W2W. Otherwise the connection
					// is closed when the wait exceeds a positive c_MKD.
					if (c_BBL == null)
					{
						// The unchecked subtraction gives the right elapsed time across a
						// TickCount wrap. For example, going from int.MaxValue-100 to
						// int.MinValue+50 yields 151.
						int idle = unchecked(Environment.TickCount - session.c_LCL);
						if (idle > 120000)
						{
							c_W2W = session.c_B2W();
							c_BBL = c_ZAL = Environment.TickCount;
						}
					}
					else
					{
						if (session.c_A2W(c_W2W))
						{
							c_W2W = 0;
							c_BBL = null;
						}
						else
						{
							int waited = unchecked(Environment.TickCount - c_BBL.Value);
							if (waited > c_MKD && c_MKD > 0)
							{
								c_A7C(TraceEventType.Debug, c_KZ.Info, "Closing connection because the server has been unresponsiveness for a while.");
								c_MW(null, false);
								return new System.Net.Sockets.SocketException(10054);
							}
						}
					}
				}
				SecureShellConnection connection = c_BRD;
				if (connection != null)
				{
					// A null c_ZAL counts as int.MaxValue, so the first check always sends a
					// keep-alive, and later ones send one only after more than 10,000 ms.
					int sinceKeepAlive = c_ZAL == null ? int.MaxValue : unchecked(Environment.TickCount - c_ZAL.Value);
					if (sinceKeepAlive > 10000)
					{
						connection.KeepAlive();
						c_ZAL = Environment.TickCount;
					}
				}
				return null;
			}
			catch (SecureShellException shellException)
			{
				if (shellException.Status != SecureShellExceptionStatus.ConnectionClosed)
				{
					throw c_KQD(shellException, null);
				}
				return new System.Net.Sockets.SocketException(10054);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		/// <summary>
		/// This returns the cached directory set by c_T1W and makes no server round trip.
		/// </summary>
		protected internal override string GetCurrentDirectorySync(AsyncOperation asyncOp)
		{
			return c_RUW;
		}

		/// <summary>
		/// The stream is opened with the same base mode c_SWW.c_ATC that downloads use, then
		/// positioned with Seek before it is returned.
		/// </summary>
		System.IO.Stream c_BWM(string path, SeekOrigin origin, long offset, AsyncOperation asyncOp)
		{
			Stream stream = c_C2W(path, c_SWW.c_ATC, asyncOp);
			stream.Seek(offset, origin);
			return stream;
		}

		/// <summary>
		/// Reads item.c_O1K bytes from item.SourceOffset into output and returns the byte count. A
		/// negative length means the length is unknown, and reading continues until the server
		/// signals the end. Up to maxQueued read requests are kept in flight before the oldest
		/// reply is awaited.
		/// </summary>
		internal long c_UXM(bool isDownload, ProgressFileItem item, Stream output, AsyncOperation asyncOp)
		{
			long fileLength = item.c_O1K;
			long offset = item.SourceOffset;
			string remotePath = item.SourceFileInfo.FullName;
			long reported = 0;
			c_XVK state = null;

			try
			{
				c_R1W reader;
				lock (c_OD)
				{
					c_YCF();
					reader = c_BFL;
					state = c_AWK(asyncOp);
					remotePath = GetAbsolutePath(remotePath);					
				}
				int maxQueued;

				if (c_M7E.EnableSimultaneousTransferBlocks)
				{
					maxQueued = c_M7E.DownloadBlocks;
				}
				else 
				{
					maxQueued = 0;
					c_A7C(TraceEventType.Debug, c_KZ.Info, "Request queuing is disabled in config.");
				}
				// Line endings are converted by the writer only for ASCII transfers from a Unix
				// server.
				bool convertLineEnds = c_X2W == FileTransferType.Ascii && c_Q0M == RemoteServerOs.Unix;
				c_SYW writer = new c_SYW(output, convertLineEnds);
				Queue queue = new Queue();

				int queueLimit = maxQueued;
				int shortReads = 0;
				int emptyReads = 0;
				int lastTick = Environment.TickCount;
				c_SWW mode = c_SWW.c_ATC;
				if (c_M7E.DownloadInReadWriteMode)
				{
					mode |= c_SWW.c_D2W;
				}
				c_W1W handle = reader.c_SP(remotePath, mode, true, asyncOp);
				FileSystemProgressEventArgs progress = new FileSystemProgressEventArgs(asyncOp, isDownload ? TransferState.Download : TransferState.Upload, 0L, 0L, item);
				FileSystemProgressEventArgs.RaiseEvent(progress);
				long total = 0;
				int now = 0;
				long pending = 0;
				try
				{
					long startOffset = offset;
					c_ZYW block = null;
					while (true)
					{
						// Cancellation only ends the loop, and the bytes read so far are returned.
						// Queued replies are still drained and the handle is closed in the finally
						// block.
						if (item.CheckForCancellation())
						{
							break;
						}
						int blockSize = c_M7E.DownloadBlockSize;
						// A c_E6M between 1 and 1023 caps the block size at c_E6M*256. For
						// example, 100 caps a 32,768-byte block at 25,600.
						if (c_E6M > 0 && c_E6M < 1024)
						{
							blockSize = Math.Min(blockSize, c_E6M * 0x100);
						}

						int count;
						if (fileLength >= 0)
						{
							// The remaining length is measured from the starting offset. For
							// example, with a start of 1000, a length of 70,000 and the offset at
							// 66,536, remaining is 4,464. Once remaining reaches zero no new
							// request is issued, and the loop only collects replies.
							long remaining = startOffset + fileLength - offset;
							count = (int) Math.Min(remaining, blockSize);
						}
						else 
						{
							count = blockSize;
						}

						int queued = queue.Count;
						if (count > 0)
						{
							c_ZYW request = new c_ZYW(writer, offset, count);
							reader.c_E2W(handle, offset, count, request, asyncOp);
							queue.Enqueue(request);
							queued++;
							offset += count;
							// More requests are issued until queueLimit is reached. With a limit
							// of 0 this test fails at once, so every request is awaited right
							// after it is sent.
							if (queued < queueLimit)
							{
								continue;
							}
						}

						bool finished = false;
						if (queued > 0)
						{
							block = (c_ZYW) queue.Dequeue();
							// A null reply marks the end of the file. A positive count resets the
							// empty counter and restores the queue limit, and nine consecutive
							// empty replies (more than 8) abort with an SftpException.
							int? received = reader.c_F2W(block.c_WVW, asyncOp);
							if (block.c_DB != null)
							{
								throw block.c_DB;
							}
							if (received != null)
							{
								count = received.Value;
								if (count > 0)
								{
									emptyReads = 0;
									queueLimit = maxQueued;
								}
								else if (++emptyReads > 8)
								{
									c_A7C(TraceEventType.Debug, c_KZ.Info, "Server cannot read a block of data at offset {1}.", block.c_OE, block.c_AZW);
									writer.c_XYW = true;
									throw new SftpException("Unable to read file data", null, SftpExceptionStatus.InvalidResponse, total);
								}
							}
							else 
							{
								count = 0;
								finished = true;
							}
						}
						else 
						{
							// With nothing queued and nothing left to request, the transfer is
							// complete.
							finished = true;
							block = null;
							count = 0;
						}

						total += count;
						if (count > 0)
						{
							// With a ProgressInterval of 0 every block raises progress. Otherwise
							// bytes build up in pending until the interval has passed, and each
							// event carries the running total plus the bytes since the last event.
							if (ProgressInterval == 0 || (now = Environment.TickCount) - lastTick >= ProgressInterval)
							{
								progress = new FileSystemProgressEventArgs(asyncOp, isDownload ? TransferState.Download : TransferState.Upload, total, (long) (pending + count), item);
								FileSystemProgressEventArgs.RaiseEvent(progress);
								lastTick = now;
								pending = 0;
								reported = total;
							}
							else 
							{
								pending += count;
							}
						}

						if (block != null)
						{
							if (block.c_DB != null)
							{
								throw block.c_DB;
							}
							if (block.c_OE != count)
							{
								if (!finished && queueLimit > 0)
								{
									queueLimit = 0;
									shortReads++;
									if (shortReads > 4)
									{
										c_A7C(TraceEventType.Debug, c_KZ.Info, "Disabling transfer queue.");
										maxQueued = 0;
									}
								}
								offset = block.c_AZW + count;
								if (queue.Count > 0)
								{
									bool first = true;
									c_A7C(TraceEventType.Debug, c_KZ.Info, "{0} SSH read requests are in queue.", queue.Count);
									while (queue.Count > 0)
									{
										block = (c_ZYW) queue.Dequeue();
										int? received = reader.c_F2W(block.c_WVW, asyncOp);
										// Only the first drained reply can end the transfer, when
										// it reports the end of the file.
										if (first && received == null)
										{
											finished = true;
										}
										first = false;
										if (block.c_DB != null)
										{
											throw block.c_DB;
										}
									}
									c_A7C(TraceEventType.Debug, c_KZ.Info, "Requests arrived.");
								}
								writer.c_XYW = false;
							}
						}
						if (finished)
						{
							break;
						}
					}
					// Bytes still held back by the progress throttle are reported once at the end.
					if (total > reported)
					{
						progress = new FileSystemProgressEventArgs(asyncOp, isDownload ? TransferState.Download : TransferState.Upload, total, pending, item);
						FileSystemProgressEventArgs.RaiseEvent(progress);
					}
					return total;
				}
				finally
				{
					// Every queued request's reply is awaited before the handle is closed, whether
					// the loop ended normally, by cancellation or by an exception.
					if (queue.Count > 0)
					{
						c_A7C(TraceEventType.Debug, c_KZ.Info, "{0} SSH read requests are in queue.", queue.Count);
						while (queue.Count > 0)
						{
							c_ZYW leftover = (c_ZYW) queue.Dequeue();
							reader.c_F2W(leftover.c_WVW, asyncOp);
						}
						c_A7C(TraceEventType.Debug, c_KZ.Info, "Requests arrived.");
					}
					reader.c_WHB(handle, true, asyncOp);
				}
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				// The download's operation state is released however the transfer ends.
				lock (c_OD)
				{
					c_CWK(state);
				}
			}
		}
		
		internal SftpFileInfo c_Z1W(string path, bool forceStat, bool returnNullIfMissing, bool useFullPathAsName, AsyncOperation asyncOp)
		{
			try
			{
				c_R1W session;
				string absolutePath;
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					absolutePath = c_KAM(null, path, true);	
				}
				// Stat is used unless the server is WeOnlyDo1 and forceStat is false. When
				// useFullPathAsName is set, the absolute path is passed along as the item's name.
				bool useStat = forceStat || c_ZZW != SftpServerBrand.WeOnlyDo1;
				SftpFileInfo info = session.c_Y8H(absolutePath, returnNullIfMissing, forceStat, useStat, c_EVW.c_SVW, out _, c_Q0M, useFullPathAsName ? absolutePath : null, asyncOp);
				if (info != null)
				{
					// The returned item is adjusted for the detected server brand and the
					// TreatUnknownItemsAsFiles setting.
					info.c_G2W(c_ZZW, c_M7E.TreatUnknownItemsAsFiles);
				}
				return info;
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
		}

		internal SftpFileInfoCollection c_SXM(string path, string baseDirectory, SearchCondition condition, ListDirFlags flags, AsyncOperation asyncOp)
		{
			bool includeDirs = (flags & ListDirFlags.AlwaysIncludeDirs) != 0;
			bool filesFirst = (flags & ListDirFlags.ForMultiFileOperation) != 0;
			c_XVK listState = null;
			try
			{
				c_R1W session;
				
				lock (c_OD)
				{
					c_YCF();
					session = c_BFL;
					listState = c_AWK(asyncOp);
					// A null path lists the cached current directory, and any other path is
					// resolved against baseDirectory.
					if (path == null)
					{
						path = c_RUW;
					}			
					else {
						path = c_KAM(baseDirectory, path, true);
					}
				}
				SftpFileInfoCollection result = new SftpFileInfoCollection();
				SftpFileInfo info = c_V1W(session, path, condition, out c_W1W handle, asyncOp);
				// A null handle means the path was not opened for listing. Any returned item then
				// goes through c_J2W with no search condition, and if kept it becomes the only
				// result with UnfilteredCount 1.
				if (handle == null)
				{
					if (info != null)
					{
						c_J2W(out bool skipped, info, info.RawName, listState, null, includeDirs, baseDirectory);
						if (!skipped)
						{
							result.Add(info);
							result.UnfilteredCount = 1;
						}
					}
				}
				else 
				{
					try
					{
						bool more = true;
						int count = 0;
						int fileCount = 0;
						
						while (more)
						{
							SftpFileInfo[] items = session.c_H2W(handle, path, asyncOp);
							if (items == null)
							{
								break;
							}
							// For GlobalScape and CoreFTP, a single entry whose name repeats the
							// path's file name, when that path is a file, is renamed to its
							// directory. For example, "/d/f.txt/f.txt" becomes "/d/f.txt".
							if (items.Length == 1)
							{
								if (c_ZZW == SftpServerBrand.GlobalScapeNew || c_ZZW == SftpServerBrand.GlobalScapeOld || c_ZZW == SftpServerBrand.CoreFTP)
								{
									if (items[0].FullName.EndsWith("/" + GetFileName(path)) && c_KXM(path, asyncOp))
									{
										items[0].UpdateFullName(GetDirectoryName(items[0].FullName));
									}
								}
							}
							for (int i = 0; i < items.Length; i++)
							{
								info = items[i];
								string name = info.Name;
								if (name.Length > 0)
								{
									// Empty names, "." and ".." are skipped, while names such as
									// ".a" or "a" are kept.
									if (name.Length > 2 || name[0] != '.' || (name.Length == 2 && name[1] != '.'))
									{
										// A false result from c_J2W stops this batch and, through
										// the cleared flag, stops reading further batches too.
										more = c_J2W(out bool skipped, info, info.RawName, listState, condition, includeDirs, baseDirectory);
										if (!skipped)
										{
											// Files are inserted at index 0 and other items at
											// fileCount, so files come first, each group in
											// reverse order. For example, the arrival order d1,
											// f1, f2, d2 gives f2, f1, d2, d1.
											if (filesFirst)
											{
												if (info.IsFile)
												{
													result.Insert(0, info);
													fileCount++;
												}
												else 
												{
													result.Insert(fileCount, info);
												}
											}
											else 
											{
												result.Add(info);
											}
										}
										// The count includes items that c_J2W skipped, and it
										// becomes UnfilteredCount.
										count++;
										if (!more)
										{
											break;
										}
									}
								}
							}

						}
						SftpFileInfoCollection list = result;
						result.UnfilteredCount = count;
						return list;
					}
					finally
					{
						// The directory handle is closed even when listing throws.
						session.c_WHB(handle, true, asyncOp);						
					}
				}
				// This is reached only for the single-item case, when no directory handle was
				// opened.
				return result;
			}
			catch (System.Net.Sockets.SocketException socketException)
			{
				throw c_KQD(socketException, asyncOp);
			}
			catch (SecureShellException shellException)
			{
				throw c_KQD(shellException, asyncOp);
			}
			catch (System.Exception ex)
			{
				ProcessException(ex);
				throw;
			}
			finally
			{
				// The list state is released on every path: a listed directory, a single item, or
				// an error before the directory was opened.
				lock (c_OD)
				{
					c_CWK(listState);
				}
			}
		}
	}
}
