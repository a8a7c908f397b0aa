/*
 * Runs one SFTP client session over either an SSH channel or a raw socket: it negotiates the
 * protocol version and text encoding, then turns each file operation into a request packet and
 * waits for the matching reply. Each request gets a fresh id and is entered in a shared table
 * before it is sent. Whichever thread is reading the connection parses the next packet and either
 * returns it or parks it in the table for the thread that owns that id. Blocking calls pair a send
 * with a wait, while StartRead, StartWrite and StartPing only send, leaving EndRead, EndWrite and
 * PollReply to collect the reply later. Connect must run first, because several requests and reply
 * parsers read the negotiated version reply.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ComponentPro.Diagnostics;
using ComponentPro.IO;
using ComponentPro.Net;

class SftpSession
{
	/// <summary>
	/// Largest data length accepted in one streamed read packet; a larger length, or one that turns
	/// negative when cast to int, is rejected.
	/// </summary>
	private const int MaxPacketSize = 65536;

	private SftpChannel _channel;
	private Encoding _encoding;
	/// <summary>
	/// Environment.TickCount at construction and after each successful receive, exposed through
	/// LastActivity.
	/// </summary>
	private int _lastActivity;
	/// <summary>
	/// Version offered in the init request: 4 when the config enables it, otherwise 3.
	/// </summary>
	private int _requestProtocolVersion;
	/// <summary>
	/// Set only when the version reply advertises the posix-rename extension with value "1"; Rename
	/// then uses it for overwriting renames.
	/// </summary>
	private bool _posixRename;
	/// <summary>
	/// Request id counter, changed only through Interlocked.Increment so concurrent callers get
	/// distinct ids.
	/// </summary>
	private int _ackRequestIndex;
	/// <summary>
	/// Count of valid bytes at the start of _replyBuffer, which can include bytes that belong to
	/// packets after the current one.
	/// </summary>
	private int _lastReplyLength;
	/// <summary>
	/// Receive buffer; ReceiveData doubles it when a packet does not fit and nothing here shrinks
	/// it again.
	/// </summary>
	private byte[] _replyBuffer = new byte[32768];
	/// <summary>
	/// Maps request id to this session while a reply is pending, to a StreamingState for a streamed
	/// read, or to the parsed reply once another thread has read it for this id.
	/// </summary>
	private readonly Hashtable _requests = new Hashtable();
	/// <summary>
	/// Lets only one thread at a time read and parse packets from the connection.
	/// </summary>
	private readonly object _receiveLock = new object();
	/// <summary>
	/// Serializes use of the shared _builder, so the bytes of two packets are never interleaved on
	/// the wire.
	/// </summary>
	private readonly object _sendLock = new object();
	private readonly SftpCommandBuilder _builder;
	private SftpServerBrand _serverBrand;
	private readonly Sftp _sftp;
	/// <summary>
	/// Used for sending and receiving only when no SSH channel was given to Connect.
	/// </summary>
	private ISocket _replySocket;
	/// <summary>
	/// Null until Connect has read the server's version reply.
	/// </summary>
	private SftpVersionReply _versionReply;
	/// <summary>
	/// Set for one server brand; it blocks the EncoderEncoding setter and is passed to the name
	/// reply parser.
	/// </summary>
	private bool _oldProtocol;
	/// <summary>
	/// Milliseconds GetReply waits for a reply before it throws; TimeoutMs changes it.
	/// </summary>
	private int _writeTimeout = 60000;
	private bool _globalPostRenameVolatility;
	/// <summary>
	/// Applies per-brand settings first, so a brand that forces UTF-8 overrides the encoding passed
	/// in before the command builder is created with it.
	/// </summary>
	public SftpSession(Sftp sftp, Encoding encoding, SftpServerBrand serverBrand)
	{
		_globalPostRenameVolatility = sftp.Config.RevertSymlinkArguments;
		switch (serverBrand)
		{
			case SftpServerBrand.OpenSsh:
			case SftpServerBrand.ModSftp:
				_globalPostRenameVolatility = true;
				break;
			case SftpServerBrand.WsFtp:
				_oldProtocol = true;
				encoding = Encoding.UTF8;
				break;
			case SftpServerBrand.JScape:
				encoding = Encoding.UTF8;
				break;
		}
		_sftp = sftp;
		_encoding = encoding;
		_builder = new SftpCommandBuilder(encoding);
		_requestProtocolVersion = sftp.Config.EnableSftp4 ? 4 : 3;
		_serverBrand = serverBrand;
		_lastActivity = Environment.TickCount;
	}
	
	/// <summary>
	/// Sends a close for the handle and waits for the status. ignoreErrors only covers failures
	/// while sending or waiting; an error status in the reply is still thrown by CheckReplyType.
	/// </summary>
	public void Close(SftpHandle handle, bool ignoreErrors, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		var request = new SftpCloseRequest(requestId, handle.Value);
		SftpPacket reply;
		try
		{
			reply = SendRequest(request, requestId, null, ao);
		}
		catch
		{
			if (!ignoreErrors)
				throw;
			return;
		}
		CheckReplyType(reply, null);
	}
	/// <summary>
	/// Socket variant: replies are read from the raw socket, and the OS starts as Unknown unless
	/// the version reply names a newline.
	/// </summary>
	public RemoteServerOs Connect(ISocket socket, AsyncOperation ao)
	{
		_replySocket = socket;
		return Connect(RemoteServerOs.Unknown, ao);
	}
	/// <summary>
	/// Performs the init handshake. The version reply carries no request id, so it is read straight
	/// off the wire with GetReply(out …) instead of through the request table.
	/// </summary>
	private RemoteServerOs Connect(RemoteServerOs os, AsyncOperation ao)
	{
		var request = new SftpInitRequest(_requestProtocolVersion);
		SendRequest(request, ao);
		SftpPacket reply;
		GetReply(out reply, null);
		_sftp.DoEvents(request.PacketType, reply, ao);
		
		CheckReplyType(reply, typeof(SftpVersionReply));
		_versionReply = (SftpVersionReply)reply;
		_versionReply.ServerBrand = _serverBrand;
		// Servers above version 3 get UTF-8; older ones keep the current encoding unless they
		// announce a charset extension that can be resolved, and a lookup failure is ignored.
		if (_versionReply.Version > 3)
			_encoding = Encoding.UTF8;
		else
		{
			var name = _versionReply.GetExtendedReplyAttribute("charset@sftp.ws");
			if (name != null)
			{
				try
				{
					_encoding = EncodingHelper.GetEncoding(name);
				}
				catch
				{
				}
			}
		}
		// Later requests and replies are encoded with whatever encoding was settled above.
		_builder.Encoding = _encoding;

		String sos = "";
		String newLine = _versionReply.GetExtendedReplyAttribute("newline") ??
			_versionReply.GetExtendedReplyAttribute("newline@sftp.ws");
		RemoteServerOs value;
		// A newline of "\r\n" means Windows and "\n" means Unix; without the attribute the
		// caller's os is kept, and any other value gives Unknown.
		switch (newLine)
		{
			case "\r\n":
				value = RemoteServerOs.Windows;
				break;
			case "\n":
				value = RemoteServerOs.Unix;
				break;
			case null:
				value = os;
				break;
			default:
				value = RemoteServerOs.Unknown;
				sos = " on an unknown platform";
				break;
		}

		// The posix-rename extension overrides the newline guess, forces Unix and also turns on
		// _globalPostRenameVolatility for CreateLink.
		if (_versionReply.GetExtendedReplyAttribute("posix-rename@openssh.com") == "1")
		{
			value = RemoteServerOs.Unix;
			_posixRename = true;
			_globalPostRenameVolatility = true;
			sos = " - Unix-like Platform";
		}
		else
		{
			switch (value)
			{
				case RemoteServerOs.Unix:
					sos = " - Unix-like Platform";
					break;
				case RemoteServerOs.Windows:
					sos = " - Windows-like Platform";
					break;
			}
		}

		_sftp.DebugTrace(TraceEventType.Information, 0, "Server with SFTP v{0}{1}.", _versionReply.Version, sos);

		return value;
	}
	/// <summary>
	/// Channel variant: replies come from the SSH channel, and os is the fallback when the server
	/// sends no newline attribute.
	/// </summary>
	public RemoteServerOs Connect(SftpChannel channel, RemoteServerOs os, AsyncOperation ao)
	{
		_channel = channel;
		return Connect(os, ao);
	}
	/// <summary>
	/// Passes the current _globalPostRenameVolatility value into the create-link request, so it
	/// depends on the config, the server brand and the posix-rename extension.
	/// </summary>
	public void CreateLink(string linkPath, string targetPath, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpCreateLinkRequest request = new SftpCreateLinkRequest(requestId, linkPath, targetPath, _globalPostRenameVolatility);
		var reply = SendRequest(request, requestId, null, ao);
		CheckReplyType(reply, null);
	}
	/// <summary>
	/// Completes a read started by StartRead. It returns null on status 1, the SFTP end-of-file
	/// status, and otherwise the length carried by the read reply. For streamed reads, that length
	/// is the byte count HandleOldStreamedReply already wrote.
	/// </summary>
	public int? EndRead(uint requestId, AsyncOperation ao)
	{
		SftpPacket reply = GetReply(requestId, false, null);
		// Reported to the event hook under packet type 5, the SFTP read request type.
		_sftp.DoEvents(5, reply, ao);

		var checkReply = reply as SftpCheckReply;
		if (checkReply != null && checkReply.Status == 1)
			return null;

		CheckReplyType(reply, typeof(SftpReadReply));
		var readReply = (SftpReadReply)reply;
		return readReply.Length;
	}
	
	/// <summary>
	/// Completes a write started by StartWrite; any status other than 0, or a non-status reply, is
	/// thrown.
	/// </summary>
	public void EndWrite(uint requestId, AsyncOperation ao)
	{
		SftpPacket reply = GetReply(requestId, false, null);
		_sftp.DoEvents(6, reply, ao);

		CheckReplyType(reply, null);
	}
	
	/// <summary>
	/// Registers the id before sending, so a reply picked up by another thread finds an owner, then
	/// blocks until the reply for this id arrives.
	/// </summary>
	private SftpPacket SendRequest(SftpPacket request, uint requestId, string pathHint, AsyncOperation ao)
	{
		RegisterRequest(request, requestId, null, ao);
		SftpPacket reply = GetReply(requestId, false, pathHint);
		_sftp.DoEvents(request.PacketType, reply, ao);
		return reply;
	}

	/// <summary>
	/// Parses a data packet for a streamed read and writes its bytes straight to the transfer
	/// stream instead of keeping them in the reply. start points at the type byte: type (1) and
	/// request id (4) come before the 4-byte data length, which is why at least 9 bytes are needed.
	/// </summary>
	private SftpPacket HandleOldStreamedReply(StreamingState st, byte[] buf, int start, int len)
	{
		if (len < 9)
			throw new InvalidOperationException("Not enough data.");

		int pos = start;
		int left = len;

		pos += 5;
		left -= 5;

		int count = (int)GetUInt32(buf, pos);
		pos += 4;
		left -= 4;

		if (count > MaxPacketSize || count < 0)
			throw new InvalidOperationException("Data too long.");

		if (count > left)
			throw new InvalidOperationException("Not enough data.");

		// Errors from the stream are stored in the state rather than thrown, so the packet is
		// still consumed and a read reply is still returned to the waiter.
		try
		{
			c_SYW ts = st.Transfer;

			// Once end of file has been seen, further data packets for this transfer are counted
			// but not written.
			if (!ts.EndOfFile)
			{
				Stream stream = ts.Stream;

				// Turns each LF not preceded by CR into CRLF, e.g. "a\nb" becomes "a\r\nb", while
				// "a\r\nb" is left as is. PreviousByte is kept on the transfer, so a CR ending one
				// packet and an LF starting the next are not doubled.
				if (ts.ConvertNewlines)
				{
					int start2 = pos;

					for (int i = 0; i < count; i++)
					{
						int j = i + pos;

						if (buf[j] == 10 && ts.PreviousByte != 13)
						{
							stream.Write(buf, start2, j - start2);
							stream.WriteByte(13);
							stream.WriteByte(10);
							start2 = j + 1;
						}

						ts.PreviousByte = buf[j];
					}

					// Writes the tail after the last converted LF, or the whole block if none was
					// found.
					stream.Write(buf, start2, count + pos - start2);
				}
				else
				{
					stream.Write(buf, pos, count);
				}

				// A block shorter than the requested size marks end of file; e.g. asking for 32768
				// bytes and getting 1000 sets EndOfFile.
				if (st.OriginalDataSize != count)
					ts.EndOfFile = true;
			}
		}
		catch (Exception ex)
		{
			st.Exception = ex;
		}

		return new SftpReadReply(st.RequestId, count);
	}
	
	/// <summary>
	/// Handle variant of SetStat; attribute encoding depends on the negotiated version reply.
	/// </summary>
	public void SetStat(SftpHandle handle, SftpFileAttributes attributes, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		var request = new SftpFSetStatRequest(requestId, handle.Value, attributes, _versionReply);
		var reply = SendRequest(request, requestId, null, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// Any status reply gives null when throwIfError is false. The returned info has no session or
	/// name attached, unlike the one from Stat.
	/// </summary>
	public SftpFileInfo GetReadInfo(SftpHandle handle, SftpAttributeFlags flags, bool throwIfError, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpReadInfoRequest request = new SftpReadInfoRequest(requestId, handle.Value, flags, _versionReply.Version);
		var reply = SendRequest(request, requestId, null, ao);
		if (reply is SftpCheckReply && !throwIfError) return null;

		CheckReplyType(reply, typeof(SftpReadInfoReply));
		SftpReadInfoReply readInfoReply = (SftpReadInfoReply)reply;
		return new SftpFileInfo(null, null, readInfoReply.RequestedInfo);
	}
	/// <summary>
	/// Masks the counter to 31 bits. When it wraps to int.MinValue the mask gives 0, which is
	/// replaced by 2147483648, so 0 is reserved for the version reply; the next id is 1 again.
	/// </summary>
	private uint GetRequestId()
	{
		var requestId = (uint)(Interlocked.Increment(ref _ackRequestIndex) & int.MaxValue);
		if (requestId == 0) //ensure a non-zero id
			requestId = int.MaxValue + 1U;
		return requestId;
	}
	
	public void MakeDirectory(string path, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpMakeDirectoryRequest request = new SftpMakeDirectoryRequest(requestId, path, _versionReply);
		var reply = SendRequest(request, requestId, path, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// Only status 2, the SFTP no-such-file status, is turned into null when throwIfNotFound is
	/// false; other statuses are thrown.
	/// </summary>
	public SftpHandle Open(string path, SftpOpenFlags flags, bool throwIfNotFound, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		var request = new SftpOpenRequest(requestId, path, flags, _versionReply);
		var reply = SendRequest(request, requestId, path, ao);
		var checkReply = reply as SftpCheckReply;
		if (checkReply != null && checkReply.Status == 2 && !throwIfNotFound)
			return null;

		CheckReplyType(reply, typeof(SftpHandleReply));

		SftpHandleReply handleReply = (SftpHandleReply)reply;
		return new SftpHandle(handleReply.Handle);
	}

	/// <summary>
	/// Any status reply gives null when throwIfError is false, and checkReply lets the caller
	/// inspect which status it was.
	/// </summary>
	public SftpHandle OpenDirectory(string path, bool throwIfError, out SftpCheckReply checkReply, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		var request = new SftpOpenDirectoryRequest(requestId, path);
		var reply = SendRequest(request, requestId, path, ao);
		checkReply = reply as SftpCheckReply;
		if (checkReply != null && !throwIfError)
			return null;

		CheckReplyType(reply, typeof(SftpHandleReply));

		SftpHandleReply handleReply = (SftpHandleReply)reply;
		return new SftpHandle(handleReply.Handle);
	}

	/// <summary>
	/// Synchronous read; status 1, end of file, gives null instead of data.
	/// </summary>
	public byte[] Read(SftpHandle handle, long position, int count, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpReadRequest request = new SftpReadRequest(requestId, handle.Value, position, count);
		var reply = SendRequest(request, requestId, null, ao);

		var checkReply = reply as SftpCheckReply;
		if (checkReply != null && checkReply.Status == 1)
			return null;

		CheckReplyType(reply, typeof(SftpReadReply));
		SftpReadReply readReply = (SftpReadReply)reply;
		return readReply.Data;
	}

	/// <summary>
	/// Reads the next batch of entries from an open directory handle; status 1, end of file,
	/// returns null to mark the end of the listing.
	/// </summary>
	public SftpFileInfo[] List(SftpHandle handle, string pathHint, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpListRequest request = new SftpListRequest(requestId, handle.Value);
		var reply = SendRequest(request, requestId, pathHint, ao);
		var checkReply = reply as SftpCheckReply;
		if (checkReply != null && checkReply.Status == 1)
			return null;

		CheckReplyType(reply, typeof(SftpNameReply));
		SftpNameReply nameReply = (SftpNameReply)reply;
		return nameReply.Items;
	}

	/// <summary>
	/// Returns the server's absolute form of path, or null when the server answers with a status
	/// (some servers cannot resolve every path; the callers then fall back on their own).
	/// Callers pass whether the path is the starting directory; the request is the same.
	/// </summary>
	public string RealPath(string path, bool initial, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpRealPathRequest request = new SftpRealPathRequest(requestId, path);
		var reply = SendRequest(request, requestId, path, ao);
		if (reply is SftpCheckReply)
			return null;
		CheckReplyType(reply, typeof(SftpNameReply));

		SftpNameReply nameReply = (SftpNameReply)reply;
		var items = nameReply.Items;
		if (items.Length != 1)
			throw new SftpException("A name reply with a single item was expected.", SftpExceptionStatus.InvalidResponse);

		return items[0].FullName;
	}

	/// <summary>
	/// Returns null for status 2, and for status 4 (the generic failure status) only when
	/// refuseSpecial is false; any other status is thrown.
	/// </summary>
	public string GetLinkTarget(string path, bool refuseSpecial, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpReadLinkRequest request = new SftpReadLinkRequest(requestId, path);
		var reply = SendRequest(request, requestId, null, ao);
		if (reply is SftpCheckReply checkReply)
		{
			if (checkReply.Status == 2 || (!refuseSpecial && checkReply.Status == 4))
				return null;
		}

		CheckReplyType(reply, typeof(SftpNameReply));

		SftpNameReply nameReply = (SftpNameReply)reply;
		var items = nameReply.Items;
		if (items.Length != 1)
			throw new SftpException("A name reply with a single item was expected.", SftpExceptionStatus.InvalidResponse);

		return items[0].FullName;
	}
	/// <summary>
	/// Blocks until at least count bytes are buffered. Each receive may fill the rest of the
	/// buffer, so bytes of following packets can arrive too and stay counted in _lastReplyLength. A
	/// receive of 0 bytes means the peer closed the connection.
	/// </summary>
	private void ReceiveData(int count)
	{
		if (count > _replyBuffer.Length)
		{
			//ensure ample space for future incoming packets
			int newReplyBufferSize = _replyBuffer.Length;
			// Doubles until the packet fits, e.g. 32768 grows to 65536 and then 131072 for a
			// 70000-byte packet; only the valid bytes are copied over.
			while (newReplyBufferSize < count)
				newReplyBufferSize *= 2;

			byte[] buf = new byte[newReplyBufferSize];
			Array.Copy(_replyBuffer, 0, buf, 0, _lastReplyLength);
			_replyBuffer = buf;
		}


		while (_lastReplyLength < count)
		{
			int n = _channel != null
				? _channel.Receive(_replyBuffer, _lastReplyLength, _replyBuffer.Length - _lastReplyLength)
				: _replySocket.Receive(_replyBuffer, _lastReplyLength, _replyBuffer.Length - _lastReplyLength, SocketFlags.None);

			if (n == 0)
				throw new SftpException("The server has closed the connection.", SftpExceptionStatus.ConnectionClosed);

			_lastActivity = Environment.TickCount;
			_lastReplyLength += n;
		}
	}

	/// <summary>
	/// Reads and parses exactly one packet and returns its request id; 0 is returned for the
	/// version reply, which has none. The caller must hold _receiveLock or be the only reader.
	/// </summary>
	private uint GetReply(out SftpPacket reply, string pathHint)
	{
		while (true)
		{
			ReceiveData(4);
			var length = GetUInt32(_replyBuffer, 0);
			var packetLength = (int)length + 4;
			// A valid length covers at least the type byte and a request id, and the whole packet,
			// with its 4-byte length prefix, must fit in 2097152 bytes.
			if (length >= 5 && packetLength <= 2097152)
			{
				ReceiveData(packetLength);
				var type = _replyBuffer[4];
				var requestId = type == 2 ? 0U : GetUInt32(_replyBuffer, 5);
				try
				{
					// A data packet whose id belongs to a streamed read is routed to
					// HandleOldStreamedReply, so its bytes go to the transfer stream instead of
					// into a new reply object.
					if (type == 103)
					{
						StreamingState st;
						lock (_requests.SyncRoot)
						{
							st = _requests[requestId] as StreamingState;
						}

						if (st != null)
						{
							reply = HandleOldStreamedReply(st, _replyBuffer, 4, packetLength - 4);
							return requestId;
						}
					}

					switch (type)
					{
						case 2: //SSH_FXP_VERSION
							reply = new SftpVersionReply(_replyBuffer, 4, packetLength - 4, _encoding);
							break;
						case 101: //SSH_FXP_STATUS
							reply = new SftpCheckReply(_replyBuffer, 4, packetLength - 4, _encoding);
							break;
						case 102: //SSH_FXP_HANDLE
							reply = new SftpHandleReply(_replyBuffer, 4, packetLength - 4, _encoding);
							break;
						case 103: //SSH_FXP_DATA
							reply = new SftpReadReply(_replyBuffer, 4, packetLength - 4, _encoding);
							break;
						case 104: //SSH_FXP_NAME
							reply = new SftpNameReply(_sftp, pathHint, _replyBuffer, 4, packetLength - 4, _encoding, _versionReply.Version, _oldProtocol);
							break;
						case 105: //SSH_FXP_ATTRS
							reply = new SftpReadInfoReply(_replyBuffer, 4, packetLength - 4, _encoding, _versionReply.Version);
							break;
						default:
							throw new SftpException(
								String.Format(CultureInfo.InvariantCulture, "Unsupported reply {0} was received.", type),
								SftpExceptionStatus.InvalidResponse);
					}
				}
				finally
				{
					// Runs even when parsing throws, so the bad packet is dropped and any bytes
					// after it are moved to the front for the next read.
					_lastReplyLength -= packetLength;
					Array.Copy(_replyBuffer, packetLength, _replyBuffer, 0, _lastReplyLength);
				}
				return requestId;
			}

			// After the handshake a bad length is an error; before it, every buffered byte is
			// discarded and reading starts over.
			if (_versionReply != null)
			{
				throw new SftpException(
					String.Format("Message with invalid length {0} was received.", length),
					SftpExceptionStatus.InvalidResponse);
			}

			_sftp.DebugTrace(TraceEventType.Information, 0, "Received invalid SFTP data, ignoring {0} bytes.", _lastReplyLength);
			_lastReplyLength = 0;
		}
	}

	/// <summary>
	/// Returns the reply for expectedRequestId, first checking whether another thread already
	/// parked it, then reading packets and parking replies that belong to other registered
	/// requests. With poll set, it returns null when nothing is buffered or readable, and after
	/// handling one packet for another id.
	/// </summary>
	private SftpPacket GetReply(uint expectedRequestId, bool poll, string pathHint)
	{
		int start = Environment.TickCount;
		while (true)
		{
			lock (_receiveLock)
			{
				lock (_requests.SyncRoot)
				{
					if (_requests[expectedRequestId] is SftpPacket reply)
					{
						_requests.Remove(expectedRequestId);
						return reply;
					}
				}

				if (poll && _lastReplyLength == 0 &&
					!(_channel != null ? _channel.UnderlyingSocket.Poll(0, SocketSelectMode.SelectRead) : _replySocket.Poll(0, SocketSelectMode.SelectRead)))
					return null;

				var requestId = GetReply(out SftpPacket reply2, pathHint);

				// Check if the reply is dedicated

				lock (_requests.SyncRoot)
				{
					if (requestId == expectedRequestId)
					{
						_requests.Remove(expectedRequestId);
						return reply2;
					}

					var obj = _requests[requestId];
					// An id with no entry, or one that already holds a reply, cannot belong to a
					// waiting request.
					if ((obj == null) || (obj is SftpPacket))
						throw new SftpException("Reply for an unknown request was received.", SftpExceptionStatus.InvalidResponse);

					_requests[requestId] = reply2;
				}
			}

			// Keep ensuring the reply is received within our timeout
			if (!poll)
			{
				// Elapsed time is checked only after a packet for another id was parked, so the
				// limit does not cut short a receive that is blocking. Subtracting TickCount
				// values still gives the right span when the counter wraps.
				if (Environment.TickCount - start > _writeTimeout)
					throw new SftpException("Timeout exceeded.", SftpExceptionStatus.InvalidResponse);
			}
			else
				return null;
		}
	}
	public void Remove(string path, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpRemoveRequest request = new SftpRemoveRequest(requestId, path);
		var reply = SendRequest(request, requestId, path, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// With overwrite set and the posix-rename extension advertised, the extended rename is used;
	/// otherwise the standard rename request is sent.
	/// </summary>
	public void Rename(string oldPath, string newPath, bool overwrite, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpPacket request;
		if (overwrite && _posixRename)
			request = new SftpPosixRenameRequest(requestId, oldPath, newPath);
		else
			request = new SftpRenameRequest(requestId, oldPath, newPath);
		var reply = SendRequest(request, requestId, null, ao);
		CheckReplyType(reply, null);
	}

	public void RemoveDirectory(string path, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpRemoveDirectoryRequest request = new SftpRemoveDirectoryRequest(requestId, path);
		var reply = SendRequest(request, requestId, path, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// Adds the table entry before sending; if sending fails, the entry is removed again so a later
	/// packet with that id is rejected as unknown, and the exception is rethrown.
	/// </summary>
	private void RegisterRequest(SftpPacket request, uint requestId, StreamingState state, AsyncOperation ao)
	{
		bool gotLock = false;
		try
		{
			Monitor.Enter(_requests.SyncRoot, ref gotLock);
			// Without a streaming state, this session itself is the placeholder that marks the id
			// as pending.
			_requests.Add(requestId, (object)state ?? this);
		}
		finally
		{
			if (gotLock)
				Monitor.Exit(_requests.SyncRoot);
		}

		try
		{
			SendRequest(request, ao);
		}
		catch
		{
			bool gotLock2 = false;
			try
			{
				Monitor.Enter(_requests.SyncRoot, ref gotLock2);
				_requests.Remove(requestId);
				throw;
			}
			finally
			{
				if (gotLock2)
					Monitor.Exit(_requests.SyncRoot);
			}
		}
	}

	/// <summary>
	/// Frames and sends one packet under _sendLock. Four zero bytes reserve the length prefix, the
	/// request writes its body, then the prefix is patched big-endian with the body length; e.g. a
	/// 13-byte body gives 00 00 00 0D and 17 bytes sent.
	/// </summary>
	private void SendRequest(SftpPacket request, AsyncOperation ao)
	{
		bool gotLock = false;
		try
		{
			Monitor.Enter(_sendLock, ref gotLock);
			_builder.SetLength(0);
			_builder.WriteByte(0);
			_builder.WriteByte(0);
			_builder.WriteByte(0);
			_builder.WriteByte(0);
			request.Write(_builder);
			var buf = _builder.GetBuffer();
			int count = (int)(_builder.Length - 4);
			buf[0] = (byte)((count >> 24) & 255);
			buf[1] = (byte)((count >> 16) & 255);
			buf[2] = (byte)((count >> 8) & 255);
			buf[3] = (byte)(count & 255);
			if (_channel != null)
				_channel.Send(buf, 0, count + 4);
			else
				_replySocket.Send(buf, 0, count + 4, SocketFlags.None);
			_builder.SetLength(0);
		}
		finally
		{
			if (gotLock)
				Monitor.Exit(_sendLock);
		}

		// Runs outside the send lock, after the packet is on the wire.
		_sftp.DetachedDoEvents(request, ao);
	}
	public void SetStat(string path, SftpFileAttributes attributes, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		var request = new SftpSetStatRequest(requestId, path, attributes, _versionReply);
		var reply = SendRequest(request, requestId, path, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// Sends a readlink of "." and returns its id without waiting, so PollReply can later check
	/// whether the server answered.
	/// </summary>
	public uint StartPing()
	{
		var requestId = GetRequestId();
		SftpReadLinkRequest request = new SftpReadLinkRequest(requestId, "."); //path doesn't matter here
		RegisterRequest(request, requestId, null, null);
		return requestId;
	}

	/// <summary>
	/// The id is stored on the state before registering, so HandleOldStreamedReply can build its
	/// read reply with that id.
	/// </summary>
	public void StartRead(SftpHandle handle, long position, int count, StreamingState state, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		state.RequestId = requestId;
		SftpReadRequest request = new SftpReadRequest(requestId, handle.Value, position, count);
		RegisterRequest(request, requestId, state, ao);
	}

	/// <summary>
	/// Sends a write and returns its id without waiting; EndWrite must be called with that id to
	/// collect the status.
	/// </summary>
	public uint StartWrite(SftpHandle handle, long position, byte[] buffer, int offset, int count, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpWriteRequest request = new SftpWriteRequest(requestId, handle.Value, position, buffer, offset, count);
		RegisterRequest(request, requestId, null, ao);
		return requestId;
	}

	/// <summary>
	/// A status reply gives null for status 2 or 10 when throwIfNotFound is false, and for status 3
	/// when throwIfAccessDenied is false. For status 4 it gives null only when throwIfNotFound is
	/// false and the message contains "not found", matched case-sensitively.
	/// </summary>
	public SftpFileInfo Stat(string path, bool followLinks, bool throwIfNotFound, bool throwIfAccessDenied, SftpAttributeFlags flags, out SftpCheckReply checkReply, RemoteServerOs os, string name, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpStatRequest request = new SftpStatRequest(requestId, path, followLinks, flags, _versionReply.Version);
		var reply = SendRequest(request, requestId, path, ao);
		checkReply = reply as SftpCheckReply;
		if (checkReply != null)
		{
			if (checkReply.Status == 2 && !throwIfNotFound)
				return null;

			if (checkReply.Status == 10 && !throwIfNotFound)
				return null;

			if (checkReply.Status == 3 && !throwIfAccessDenied)
				return null;

			if (checkReply.Status == 4 && !throwIfNotFound && checkReply.Message.IndexOf("not found", StringComparison.Ordinal) != -1)
				return null;
		}

		CheckReplyType(reply, typeof(SftpReadInfoReply));
		SftpReadInfoReply readInfoReply = (SftpReadInfoReply)reply;
		// The info is named by name when given, otherwise by the path that was queried.
		return new SftpFileInfo(_sftp, name ?? path, readInfoReply.RequestedInfo);
	}

	/// <summary>
	/// Passes when the reply's exact type matches; status 0 passes only when expectedType is null,
	/// for commands that answer with a bare status. A non-zero status becomes an SftpException
	/// carrying that status, and any other reply is an invalid response.
	/// </summary>
	private static void CheckReplyType(SftpPacket reply, Type expectedType)
	{
		if (reply.GetType() == expectedType)
			return;

		var checkReply = reply as SftpCheckReply;
		if (checkReply == null)
		{
			throw new SftpException(
				String.Format(CultureInfo.InvariantCulture, "Unexpected reply {0} was received.", reply.GetType().Name),
				SftpExceptionStatus.InvalidResponse);
		}

		if (checkReply.Status != 0)
			throw new SftpException(checkReply);

		if (expectedType != null)
		{
			throw new SftpException(
				String.Format(CultureInfo.InvariantCulture, "Unexpected reply {0} was received.", reply.GetType().Name),
				SftpExceptionStatus.InvalidResponse);
		}
	}

	/// <summary>
	/// Reads four bytes as a big-endian unsigned integer, e.g. 00 00 01 00 gives 256.
	/// </summary>
	public static uint GetUInt32(byte[] buffer, int offset)
	{
		return ((uint)buffer[offset] << 24) + ((uint)buffer[offset + 1] << 16) + ((uint)buffer[offset + 2] << 8) + buffer[offset + 3];
	}

	/// <summary>
	/// Non-blocking check for a reply to a request from StartPing; the reply is reported under
	/// packet type 19, the readlink type StartPing sends.
	/// </summary>
	public bool PollReply(uint requestId)
	{
		SftpPacket reply = GetReply(requestId, true, null);
		if (reply == null)
			return false;

		_sftp.DoEvents(19, reply, null);
		return true;
	}

	/// <summary>
	/// Synchronous write: sends one write request and waits for its status.
	/// </summary>
	public void Write(SftpHandle handle, long position, byte[] buffer, int offset, int count, AsyncOperation ao)
	{
		var requestId = GetRequestId();
		SftpWriteRequest request = new SftpWriteRequest(requestId, handle.Value, position, buffer, offset, count);
		var reply = SendRequest(request, requestId, null, ao);
		CheckReplyType(reply, null);
	}

	/// <summary>
	/// Replaces the negotiated encoding for later requests and replies; it is ignored when
	/// _oldProtocol was set for the server brand.
	/// </summary>
	public System.Text.Encoding EncoderEncoding
	{
		set
		{
			if (_oldProtocol)
				return;

			_encoding = value;
			_builder.Encoding = value;
		}
	}

	/// <summary>
	/// Compare with Environment.TickCount to get the idle time in milliseconds since the last bytes
	/// were received.
	/// </summary>
	public int LastActivity => _lastActivity;

	public int TimeoutMs
	{
		set => _writeTimeout = value;
	}

	/// <summary>
	/// Valid only after Connect has stored the version reply.
	/// </summary>
	public int ProtocolVersion => _versionReply.Version;

	// The Sftp files call these members under other names.
	public int c_MMD { set => TimeoutMs = value; }
	public Encoding c_MDD { set => EncoderEncoding = value; }
	public int c_LCL => LastActivity;
	public RemoteServerOs c_BND(ISocket socket, AsyncOperation ao) => Connect(socket, ao);
	public RemoteServerOs c_BND(SftpChannel channel, RemoteServerOs os, AsyncOperation ao) => Connect(channel, os, ao);
	public uint c_B2W() => StartPing();
	public bool c_A2W(uint requestId) => PollReply(requestId);
	public SftpFileInfo c_Y8H(string path, bool followLinks, bool throwIfNotFound, bool throwIfAccessDenied, SftpAttributeFlags flags, out SftpCheckReply checkReply, RemoteServerOs os, string name, AsyncOperation ao) => Stat(path, followLinks, throwIfNotFound, throwIfAccessDenied, flags, out checkReply, os, name, ao);
	public SftpFileInfo GetInfoByPath(string path, bool followLinks, bool throwIfNotFound, bool throwIfAccessDenied, SftpAttributeFlags flags, out SftpCheckReply checkReply, RemoteServerOs os, string name, AsyncOperation ao) => Stat(path, followLinks, throwIfNotFound, throwIfAccessDenied, flags, out checkReply, os, name, ao);
	public SftpHandle c_V1W(string path, bool throwIfError, out SftpCheckReply checkReply, AsyncOperation ao) => OpenDirectory(path, throwIfError, out checkReply, ao);
	public void c_WHB(SftpHandle handle, bool ignoreErrors, AsyncOperation ao) => Close(handle, ignoreErrors, ao);
	public void CloseHandle(SftpHandle handle, bool ignoreErrors, AsyncOperation ao) => Close(handle, ignoreErrors, ao);
	public string c_Y1W(string path, bool initial, AsyncOperation ao) => RealPath(path, initial, ao);
	/// <summary>
	/// Always passes initial as false; RealPath sends the same request either way.
	/// </summary>
	public string GetCanonicalPath(string path, AsyncOperation ao) => RealPath(path, false, ao);
	public void c_NMM(string oldPath, string newPath, bool overwrite, AsyncOperation ao) => Rename(oldPath, newPath, overwrite, ao);
	/// <summary>
	/// Never asks for overwrite, so this always sends the standard rename request.
	/// </summary>
	public void RenameFile(string oldPath, string newPath, AsyncOperation ao) => Rename(oldPath, newPath, false, ao);
	public void c_X1W(string path, AsyncOperation ao) => MakeDirectory(path, ao);
	public void c_NE(string path, AsyncOperation ao) => Remove(path, ao);
	public void DeleteDirectory(string path, AsyncOperation ao) => RemoveDirectory(path, ao);
	public SftpHandle c_SP(string path, SftpOpenFlags flags, bool throwIfNotFound, AsyncOperation ao) => Open(path, flags, throwIfNotFound, ao);
	public SftpHandle OpenFile(string path, SftpOpenFlags flags, bool throwIfNotFound, AsyncOperation ao) => Open(path, flags, throwIfNotFound, ao);
	public void c_E2W(SftpHandle handle, long position, int count, StreamingState state, AsyncOperation ao) => StartRead(handle, position, count, state, ao);
	public int? c_F2W(uint requestId, AsyncOperation ao) => EndRead(requestId, ao);
	public SftpFileInfo[] c_H2W(SftpHandle handle, string pathHint, AsyncOperation ao) => List(handle, pathHint, ao);
	public SftpFileInfo[] FetchNextBlock(SftpHandle handle, string pathHint, AsyncOperation ao) => List(handle, pathHint, ao);
	/// <summary>
	/// Only starts the write; FinishWriteFile with the returned id collects the server's status.
	/// </summary>
	public uint WriteFile(SftpHandle handle, long position, byte[] buffer, int offset, int count, AsyncOperation ao) => StartWrite(handle, position, buffer, offset, count, ao);
	public void FinishWriteFile(uint requestId, AsyncOperation ao) => EndWrite(requestId, ao);
	public void SetAttributesByPath(string path, SftpFileAttributes attributes, AsyncOperation ao) => SetStat(path, attributes, ao);
}
