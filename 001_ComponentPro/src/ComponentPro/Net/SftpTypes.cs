/*
 * Holds the types an SFTP client builds on: a wrapper for server handles, open and attribute flag
 * sets, state for pipelined downloads, a speed-limited channel, and the file attribute codec.
 * SftpFileAttributes.Read parses attributes from a MessageBuffer in the version 3 or version 4
 * layout and Write sends them back. SftpFileInfo wraps those attributes to describe a remote item
 * and to refresh, open or restore times through its Sftp owner. SftpInputOutputStream turns stream
 * calls into session requests on one handle, which it keeps until disposed. Exception,
 * event-argument, encoding and SHA-1 helpers complete the set.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using ComponentPro.IO;
using FileAttributes = System.IO.FileAttributes;

namespace ComponentPro.Net
{
	/// <summary>
	/// An open remote file or directory, as the server names it.
	/// </summary>
	internal sealed class SftpHandle
	{
		/// <summary>
		/// The array passed in is kept as is, not copied, and Value hands back that same array.
		/// </summary>
		private readonly byte[] _value;

		public SftpHandle(byte[] value)
		{
			_value = value;
		}

		public byte[] Value
		{
			get { return _value; }
		}
	}

	/// <summary>
	/// SSH_FXP_OPEN flags, with their version 3 and 4 wire values.
	/// </summary>
	[Flags]
	internal enum SftpOpenFlags : uint
	{
		Read = 0x1,
		Write = 0x2,
		Append = 0x4,
		Create = 0x8,
		Truncate = 0x10,
		Exclusive = 0x20,
		/// <summary>
		/// Aliases with the same bits as Read and Write, so they are interchangeable with them in
		/// any mask.
		/// </summary>
		c_ATC = Read,
		c_D2W = Write,
	}

	/// <summary>
	/// The attributes that version 4 and later ask for in STAT and FSTAT.
	/// </summary>
	[Flags]
	internal enum SftpAttributeFlags : uint
	{
		None = 0,
		Size = 0x1,
		Permissions = 0x4,
		AccessTime = 0x8,
		CreateTime = 0x10,
		ModifyTime = 0x20,
		OwnerGroup = 0x80,
		/// <summary>
		/// An alias of Permissions; c_SVW is the union of all six named flags,
		/// 0x1|0x4|0x8|0x10|0x20|0x80 = 0xBD.
		/// </summary>
		c_R1 = Permissions,
		c_SVW = Size | Permissions | AccessTime | CreateTime | ModifyTime | OwnerGroup,
	}

	/// <summary>
	/// Writes downloaded data to the output stream, turning bare LFs into CRLFs when asked.
	/// </summary>
	internal sealed class c_SYW
	{
		public readonly Stream Stream;
		public readonly bool ConvertNewlines;
		/// <summary>
		/// Mutable, unlike the stream and the conversion switch, which are fixed when the object is
		/// built.
		/// </summary>
		public bool EndOfFile;
		public byte PreviousByte;

		public c_SYW(Stream stream, bool convertNewlines)
		{
			Stream = stream;
			ConvertNewlines = convertNewlines;
		}

		/// <summary>
		/// A second name for EndOfFile: reading or setting either one touches the same field.
		/// </summary>
		internal bool c_XYW
		{
			get { return EndOfFile; }
			set { EndOfFile = value; }
		}
	}

	/// <summary>
	/// One READ request of a pipelined download: where it reads, how much it asked for, and the
	/// error met while its data was written.
	/// </summary>
	internal sealed class StreamingState
	{
		public readonly c_SYW Transfer;
		public readonly long Offset;
		public readonly int OriginalDataSize;
		/// <summary>
		/// Not readonly, so it can be filled in after the state object is built.
		/// </summary>
		public uint RequestId;
		public Exception Exception;

		public StreamingState(c_SYW transfer, long offset, int count)
		{
			Transfer = transfer;
			Offset = offset;
			OriginalDataSize = count;
		}

		/// <summary>
		/// These four read the same fields as the public members above and add no logic.
		/// </summary>
		internal uint c_WVW { get { return RequestId; } }
		internal Exception c_DB { get { return Exception; } }
		internal int c_OE { get { return OriginalDataSize; } }
		internal long c_AZW { get { return Offset; } }
	}

	/// <summary>
	/// The SSH channel that carries the SFTP session, limiting the speed to c_O6M (download) and
	/// c_P6M (upload) KB per second when they are above zero. Polled as the session's socket, it is
	/// ready to read when the channel holds received data.
	/// </summary>
	internal sealed class SftpChannel
	{
		private readonly SecureShellChannel _channel;
		/// <summary>
		/// Bytes counted in the current one-second window for each direction, with the window start
		/// taken from Environment.TickCount when the object is built.
		/// </summary>
		private int _received;
		private int _receiveStart = Environment.TickCount;
		private int _sent;
		private int _sendStart = Environment.TickCount;
		/// <summary>
		/// Download and upload limits in KB per second; c_Throttle ignores any value of zero or
		/// below.
		/// </summary>
		internal int c_O6M;
		internal int c_P6M;

		public SftpChannel(SecureShellChannel channel)
		{
			_channel = channel;
		}

		/// <summary>
		/// Returns the channel itself, so the object can be used where a socket is expected and
		/// polled.
		/// </summary>
		public SftpChannel UnderlyingSocket
		{
			get { return this; }
		}

		public void Send(byte[] buffer, int offset, int count)
		{
			// Upload throttling counts the bytes about to be sent and runs before the send, so any
			// wait comes first.
			c_Throttle(c_P6M, ref _sent, ref _sendStart, count);
			_channel.Send(buffer, offset, count);
		}

		public int Receive(byte[] buffer, int offset, int count)
		{
			int n = _channel.Receive(buffer, offset, count);
			// Download throttling counts n, the bytes actually received, so a zero-byte receive
			// adds nothing to the window.
			c_Throttle(c_O6M, ref _received, ref _receiveStart, n);
			return n;
		}

		/// <summary>
		/// Counts the bytes of one second and sleeps out the second once the limit is passed.
		/// </summary>
		private static void c_Throttle(int limitKB, ref int bytes, ref int start, int count)
		{
			if (limitKB <= 0)
				return;
			// TickCount wraps around, which makes the difference negative; that case starts a new
			// window, just like a window older than a second.
			int elapsed = Environment.TickCount - start;
			if (elapsed >= 1000 || elapsed < 0)
			{
				bytes = 0;
				start = Environment.TickCount;
				elapsed = 0;
			}
			bytes += count;
			// With a 64 KB limit the threshold is 65536 bytes; if 70000 bytes are counted 300 ms
			// into the window, the thread sleeps 700 ms and a fresh window begins.
			if (bytes >= limitKB * 1024)
			{
				// elapsed is 0 to 999 here, so the sleep lasts 1 to 1000 ms; a single chunk above
				// the limit in a fresh window waits the full second.
				Thread.Sleep(1000 - elapsed);
				bytes = 0;
				start = Environment.TickCount;
			}
		}

		public bool Poll(int microSeconds, SocketSelectMode mode)
		{
			// microSeconds is not used. Any mode other than SelectRead reports ready at once. A
			// read reports ready when data is waiting or the channel has left Connected, so a
			// waiting reader wakes up and sees the closure.
			return mode != SocketSelectMode.SelectRead || _channel.Available > 0 || _channel.State != SecureShellChannelState.Connected;
		}
	}

	/// <summary>
	/// The attributes of a remote file: size, permissions and times. Version 3 and version 4 of
	/// the protocol lay them out differently, so reading and writing take the version.
	/// </summary>
	public class SftpFileAttributes
	{
		private const uint SizeFlag = 0x1;
		private const uint UidGidFlag = 0x2;
		private const uint PermissionsFlag = 0x4;
		/// <summary>
		/// Version 4 access time; in version 3 the access and modification times together.
		/// </summary>
		private const uint AccessTimeFlag = 0x8;
		private const uint CreateTimeFlag = 0x10;
		private const uint ModifyTimeFlag = 0x20;
		private const uint AclFlag = 0x40;
		private const uint OwnerGroupFlag = 0x80;
		private const uint SubsecondTimesFlag = 0x100;
		private const uint ExtendedFlag = 0x80000000;
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// One bit for each field that holds a value. The setters turn bits on, and Write sends
		/// only the fields whose bits are set.
		/// </summary>
		private uint _flags;
		private long _size;
		private uint _permissions;
		private DateTime _accessed;
		private DateTime _modified;
		private DateTime _created;
		/// <summary>
		/// Stays Unknown until the Permissions setter, the version 4 type byte or the type
		/// constructor sets it.
		/// </summary>
		private SftpFileType _type = SftpFileType.Unknown;

		public SftpFileAttributes()
		{
		}

		public SftpFileAttributes(uint permissions)
		{
			// Goes through the setter so the flag bit is set and the file type comes from the mode
			// bits.
			Permissions = permissions;
		}

		internal SftpFileAttributes(SftpFileType type)
		{
			_type = type;
		}

		public long Size
		{
			get { return _size; }
			set { _size = value; _flags |= SizeFlag; }
		}

		internal long c_T9N
		{
			get { return Size; }
			set { Size = value; }
		}

		/// <summary>
		/// Gets or sets the POSIX mode; its file-type bits (0x4000 a directory) set the type.
		/// </summary>
		public uint Permissions
		{
			get { return _permissions; }
			set
			{
				_permissions = value;
				_flags |= PermissionsFlag;
				// The mask keeps the POSIX file-type field. Mode 0x41ED (a 755 directory) becomes
				// Directory and 0x81A4 becomes Regular. Zero leaves the type as it was, and other
				// values such as 0x2000 become Special.
				switch (value & 0xF000)
				{
					case 0:
						break;
					case 0x4000:
						_type = SftpFileType.Directory;
						break;
					case 0x8000:
						_type = SftpFileType.Regular;
						break;
					case 0xA000:
						_type = SftpFileType.Symlink;
						break;
					default:
						_type = SftpFileType.Special;
						break;
				}
			}
		}

		public DateTime LastWriteTime
		{
			get { return _modified; }
			set { _modified = value; _flags |= ModifyTimeFlag; }
		}

		public DateTime Created
		{
			get { return _created; }
			set { _created = value; _flags |= CreateTimeFlag; }
		}

		/// <summary>
		/// No setter: only Read fills the access time, and Write uses it as the fallback for a
		/// missing modification time.
		/// </summary>
		internal DateTime LastAccessTime
		{
			get { return _accessed; }
		}

		internal SftpFileType FileType
		{
			get { return _type; }
			set { _type = value; }
		}

		/// <summary>
		/// Gets the flags of the attributes that hold a value.
		/// </summary>
		internal uint c_Z8
		{
			get { return _flags; }
		}

		/// <summary>
		/// Each field is read only when its flag bit is set, and always in wire order, so the order
		/// of the reads below must match the protocol layout of the given version.
		/// </summary>
		internal static SftpFileAttributes Read(MessageBuffer message, int version)
		{
			SftpFileAttributes attributes = new SftpFileAttributes();
			uint flags = message.ReadUInt32();
			// Version 4 and later put a type byte right after the flags; version 3 has none.
			if (version > 3)
				attributes._type = (SftpFileType)message.ReadByte();
			if ((flags & SizeFlag) != 0)
				attributes.Size = message.ReadInt64();
			if (version <= 3 && (flags & UidGidFlag) != 0)
			{
				// Version 3 uid and gid are read and discarded so that the fields after them line
				// up.
				message.ReadUInt32();
				message.ReadUInt32();
			}
			if (version > 3 && (flags & OwnerGroupFlag) != 0)
			{
				// Version 4 owner and group strings are read and discarded for the same reason.
				message.ReadBytes();
				message.ReadBytes();
			}
			if ((flags & PermissionsFlag) != 0)
			{
				// In version 4 the type byte is authoritative. The Permissions setter would
				// replace it with the type derived from the mode bits, so it is saved here and put
				// back.
				SftpFileType type = attributes._type;
				attributes.Permissions = message.ReadUInt32();
				if (version > 3)
					attributes._type = type;
			}
			if (version <= 3)
			{
				if ((flags & AccessTimeFlag) != 0)
				{
					// In version 3 one flag carries two 32-bit values, the access time and then
					// the modification time, so both are set together.
					attributes._accessed = c_FromUnix(message.ReadUInt32(), 0);
					attributes._flags |= AccessTimeFlag;
					attributes.LastWriteTime = c_FromUnix(message.ReadUInt32(), 0);
				}
			}
			else
			{
				// With the subsecond flag set, each 64-bit time is followed by a 32-bit nanosecond
				// count, which is read in the same expression before the next field.
				bool subseconds = (flags & SubsecondTimesFlag) != 0;
				if ((flags & AccessTimeFlag) != 0)
				{
					attributes._accessed = c_FromUnix(message.ReadInt64(), subseconds ? message.ReadUInt32() : 0);
					attributes._flags |= AccessTimeFlag;
				}
				if ((flags & CreateTimeFlag) != 0)
					attributes.Created = c_FromUnix(message.ReadInt64(), subseconds ? message.ReadUInt32() : 0);
				if ((flags & ModifyTimeFlag) != 0)
					attributes.LastWriteTime = c_FromUnix(message.ReadInt64(), subseconds ? message.ReadUInt32() : 0);
				if ((flags & AclFlag) != 0)
					message.ReadBytes();
			}
			if ((flags & ExtendedFlag) != 0)
			{
				// Extended pairs are read and discarded; a count of zero reads nothing.
				for (uint count = message.ReadUInt32(); count > 0; count--)
				{
					message.ReadBytes();
					message.ReadBytes();
				}
			}
			return attributes;
		}

		/// <summary>
		/// Writes the attributes that hold a value. Version 3 carries no creation time and sends
		/// the access and modification times together, the one standing for the other when only
		/// one is set.
		/// </summary>
		internal void Write(MessageBuffer eb, int version)
		{
			// Only size and permissions are carried over directly; the times are added per version
			// below, and owner fields are never written.
			uint flags = _flags & (SizeFlag | PermissionsFlag);
			// Each time falls back on the other. With only the access time set, both values are
			// the access time; with only the modification time set, both are the modification
			// time.
			DateTime modified = (_flags & ModifyTimeFlag) != 0 ? _modified : _accessed;
			DateTime accessed = (_flags & AccessTimeFlag) != 0 ? _accessed : modified;
			if (version <= 3)
			{
				// If neither time is set, the version 3 time flag stays off and no times go out.
				bool times = (_flags & (AccessTimeFlag | ModifyTimeFlag)) != 0;
				FxpLowLevelMessage.Write(eb, flags | (times ? AccessTimeFlag : 0));
				c_WriteValues(eb);
				if (times)
				{
					// Version 3 times are 32-bit, so the seconds are cast to uint.
					FxpLowLevelMessage.Write(eb, (uint)c_ToUnix(accessed));
					FxpLowLevelMessage.Write(eb, (uint)c_ToUnix(modified));
				}
				return;
			}
			// Version 4 sends only the times that were set, with no subsecond flag, so it writes
			// whole seconds only.
			flags |= _flags & (AccessTimeFlag | CreateTimeFlag | ModifyTimeFlag);
			FxpLowLevelMessage.Write(eb, flags);
			FxpLowLevelMessage.Write(eb, (byte)_type);
			c_WriteValues(eb);
			if ((flags & AccessTimeFlag) != 0)
				FxpLowLevelMessage.Write(eb, c_ToUnix(accessed));
			if ((flags & CreateTimeFlag) != 0)
				FxpLowLevelMessage.Write(eb, c_ToUnix(_created));
			if ((flags & ModifyTimeFlag) != 0)
				FxpLowLevelMessage.Write(eb, c_ToUnix(modified));
		}

		/// <summary>
		/// Size comes before permissions to follow the wire order that Read expects.
		/// </summary>
		private void c_WriteValues(MessageBuffer eb)
		{
			if ((_flags & SizeFlag) != 0)
				FxpLowLevelMessage.Write(eb, _size);
			if ((_flags & PermissionsFlag) != 0)
				FxpLowLevelMessage.Write(eb, _permissions);
		}

		private static DateTime c_FromUnix(long seconds, uint nanoseconds)
		{
			// Nanoseconds become 100 ns ticks, so 1500 ns adds 15 ticks. The UTC result is then
			// converted to local time.
			return Epoch.AddSeconds(seconds).AddTicks(nanoseconds / 100).ToLocalTime();
		}

		private static long c_ToUnix(DateTime time)
		{
			// Local and Unspecified times are treated as local and converted to UTC. The cast
			// drops any fraction of a second.
			return (long)(time.ToUniversalTime() - Epoch).TotalSeconds;
		}
	}

	/// <summary>
	/// A file or directory on the SFTP server.
	/// </summary>
	public class SftpFileInfo : FileInfoBase
	{
		private FileSystem _fileSystem;
		private string _fullName;
		private SftpFileAttributes _attributes;
		/// <summary>
		/// The name as the server sent it, and its "ls -l" line (below version 4).
		/// </summary>
		internal string c_RawName;
		/// <summary>
		/// Both names are null unless set from outside. GetRawList returns c_LongName as is when it
		/// is present.
		/// </summary>
		internal string c_LongName;

		internal SftpFileInfo(Sftp sftp, string path, SftpFileAttributes attributes)
		{
			_fileSystem = sftp;
			_fullName = path;
			_attributes = attributes;
		}

		internal SftpFileInfo(Sftp sftp, string path, long size, SftpFileType type, DateTime lastWriteTime, DateTime creationTime)
			: this(sftp, path, new SftpFileAttributes(type))
		{
			// Set through the setters so that the size and both time flags are marked as holding
			// values.
			_attributes.Size = size;
			_attributes.LastWriteTime = lastWriteTime;
			_attributes.Created = creationTime;
		}

		public override string Name
		{
			get
			{
				// Null, empty and one-character paths such as "/" are returned unchanged.
				if (_fullName == null || _fullName.Length <= 1)
					return _fullName;
				// Trailing slashes are dropped before the last part is taken, so
				// "/home/user/docs/" yields "docs".
				string path = _fullName.TrimEnd('/');
				return path.Substring(path.LastIndexOf('/') + 1);
			}
		}

		public string RawName
		{
			// Falls back to the name derived from the path when no server name was stored.
			get { return c_RawName ?? Name; }
		}

		public override string FullName { get { return _fullName; } }
		public override string SymlinkPath { get { return null; } }
		public override DateTime CreationTime { get { return _attributes.Created; } }
		public override DateTime LastAccessTime { get { return _attributes.LastAccessTime; } }
		public override DateTime LastWriteTime { get { return _attributes.LastWriteTime; } }
		/// <summary>
		/// Only Directory or Normal; symlinks and other types report Normal.
		/// </summary>
		public override FileAttributes Attributes { get { return IsDirectory ? FileAttributes.Directory : FileAttributes.Normal; } }
		public override long Length { get { return _attributes.Size; } }
		/// <summary>
		/// Unknown and Special types make IsFile, IsDirectory and IsSymlink all false.
		/// </summary>
		public override bool IsFile { get { return _attributes.FileType == SftpFileType.Regular; } }
		public override bool IsDirectory { get { return _attributes.FileType == SftpFileType.Directory; } }
		public override bool IsSymlink { get { return _attributes.FileType == SftpFileType.Symlink; } }

		public override FileSystem FileSystem
		{
			get { return _fileSystem; }
			protected internal set { _fileSystem = value; }
		}

		public override void UpdateFullName(string newFullName)
		{
			_fullName = newFullName;
		}

		/// <summary>
		/// Takes an item of unknown type for a file when the configuration says so.
		/// </summary>
		internal void AdjustForServer(SftpServerBrand brand, bool treatUnknownAsFile)
		{
			// Special covers every nonzero file-type value the Permissions setter does not map to
			// Directory, Regular or Symlink. After this change IsFile is true for such items.
			if (treatUnknownAsFile && (_attributes.FileType == SftpFileType.Unknown || _attributes.FileType == SftpFileType.Special))
				_attributes.FileType = SftpFileType.Regular;
		}

		internal void c_G2W(SftpServerBrand brand, bool treatUnknownAsFile)
		{
			AdjustForServer(brand, treatUnknownAsFile);
		}

		/// <summary>
		/// Gets the item as a line of a Unix "ls -l" listing.
		/// </summary>
		public string GetRawList(DateTime now)
		{
			if (c_LongName != null)
				return c_LongName;
			// Within the current year the time of day is shown; otherwise the year is shown, with
			// two spaces to keep the column width.
			string time = LastWriteTime.ToString(LastWriteTime.Year == now.Year ? "MMM dd HH:mm" : "MMM dd  yyyy", CultureInfo.InvariantCulture);
			// Permissions, link count, owner and group are fixed placeholders; only the type
			// letter, size, time and name come from the item. The size is right-aligned in 12
			// characters.
			return string.Format(CultureInfo.InvariantCulture, "{0}--------- 1 0 0 {1,12} {2} {3}", IsDirectory ? "d" : "-", Length, time, Name);
		}

		protected internal override void ApplyPropertiesFromSync(FileInfoBase source, AsyncOperation asyncOp)
		{
			((Sftp)_fileSystem).RestoreFileTimes(_fullName, source, asyncOp);
		}

		protected internal override bool RefreshSync(AsyncOperation asyncOp)
		{
			// A null result means the lookup found nothing. Then false is returned and the old
			// attributes are kept; otherwise the fresh attribute object replaces them.
			SftpFileInfo info = ((Sftp)_fileSystem).c_Z1W(_fullName, false, true, false, asyncOp);
			if (info == null)
				return false;
			_attributes = info._attributes;
			return true;
		}

		public override bool IsSameAs(FileInfoBase info)
		{
			SftpFileInfo other = info as SftpFileInfo;
			// Needs the same file system instance and an exact, case-sensitive path match, so "/a"
			// and "/a/" count as different items.
			return other != null && other._fileSystem == _fileSystem && other._fullName == _fullName;
		}

		public override Stream OpenRead(FileShare share)
		{
			// The share mode is ignored; reading starts at offset 0.
			return _fileSystem.GetStreamForReading(this, 0, null);
		}

		public override Stream OpenWrite(bool overwrite, FileShare share)
		{
			// Without overwrite, a successful refresh means the file exists. The refresh also
			// replaces this object's attributes as a side effect.
			if (!overwrite && RefreshSync(null))
				throw new IOException(string.Format("The file '{0}' already exists.", _fullName));
			return _fileSystem.GetStreamForWriting(this, 0, null);
		}
	}

	public enum SftpExceptionStatus
	{
		UnknownError = 0,
		ConnectionClosed,
		SocketError,
		Timeout,
		InvalidResponse,
		OperationFailed,
		ProtocolError,
		ConnectionFailed,
		UnknownHost,
		UnknownProxyHost,
	}

	/// <summary>
	/// An SFTP error. One the server reported in SSH_FXP_STATUS has the status ProtocolError, and
	/// its status code (2 no such file, 3 permission denied, 4 failure...) in Code and ProtocolCode.
	/// </summary>
	[Serializable]
	public class SftpException : NetworkException
	{
		/// <summary>
		/// Indexed by SSH_FX status code, so only codes 0 to 8 have an entry here.
		/// </summary>
		private static readonly string[] CodeMessages =
		{
			"Success.", "End of file.", SftpMessages.NoSuchFile, "Permission denied.", "Failure.", "Bad message.",
			"No connection.", "Connection lost.", SftpMessages.OperationNotSupported,
		};

		public SftpException(string message)
			: this(message, null, SftpExceptionStatus.UnknownError)
		{
		}

		public SftpException(string message, SftpExceptionStatus status)
			: this(message, null, status)
		{
		}

		public SftpException(Exception innerException, SftpExceptionStatus status)
			: this(innerException.Message, innerException, status)
		{
		}

		public SftpException(string message, Exception innerException, SftpExceptionStatus status)
			: base(message, innerException)
		{
			// Status reads the value back from Data under this key.
			Data["SftpStatus"] = status;
		}

		internal SftpException(string message, Exception innerException, SftpExceptionStatus status, long bytesTransferred)
			: this(message, innerException, status)
		{
		}

		internal SftpException(uint code, string message)
			: this(message, null, SftpExceptionStatus.ProtocolError)
		{
			// The code is kept as an int for Code and as a decimal string for ProtocolCode, so
			// status 3 gives 3 and "3".
			Data["SftpCode"] = (int)code;
			ProtocolCode = code.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The server's text wins when it is not empty. Otherwise codes 0 to 8 use the table, so 2
		/// gives the no-such-file message, while a code such as 11 falls to the generic message.
		/// </summary>
		internal SftpException(SftpCheckReply reply)
			: this(reply.Status, reply.Message.Length > 0 ? reply.Message
				: reply.Status < CodeMessages.Length ? CodeMessages[reply.Status] : SftpMessages.UnclassifiableError)
		{
		}

		internal SftpException(SecureShellException innerException)
			: this(innerException.Message, innerException, c_Status(innerException.Status))
		{
			ProtocolCode = innerException.ProtocolCode;
		}

		protected SftpException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		/// AuthenticationFailed folds into ProtocolError, and any status not listed becomes
		/// OperationFailed.
		/// </summary>
		internal static SftpExceptionStatus c_Status(SecureShellExceptionStatus status)
		{
			switch (status)
			{
				case SecureShellExceptionStatus.ConnectionClosed:
					return SftpExceptionStatus.ConnectionClosed;
				case SecureShellExceptionStatus.Timeout:
					return SftpExceptionStatus.Timeout;
				case SecureShellExceptionStatus.ProtocolError:
				case SecureShellExceptionStatus.AuthenticationFailed:
					return SftpExceptionStatus.ProtocolError;
				case SecureShellExceptionStatus.UnknownError:
					return SftpExceptionStatus.UnknownError;
				default:
					return SftpExceptionStatus.OperationFailed;
			}
		}

		public new SftpExceptionStatus Status
		{
			get
			{
				// If the entry is missing or of another type, for example after a caller changed
				// Data, UnknownError is returned.
				object status = Data["SftpStatus"];
				return status is SftpExceptionStatus ? (SftpExceptionStatus)status : SftpExceptionStatus.UnknownError;
			}
		}

		/// <summary>
		/// Gets the SSH_FX status code the server sent; -1 when the error did not come from one.
		/// </summary>
		public int Code
		{
			get
			{
				object code = Data["SftpCode"];
				return code is int ? (int)code : -1;
			}
		}
	}

	public enum SftpServerBrand
	{
		Unknown = 0,
		BitVise34,
		BitVise5,
		GlobalScapeOld,
		GlobalScapeNew,
		WeOnlyDo1,
		WeOnlyDo2,
		ShellFtp,
		OpenSsh,
		WsFtp,
		CoreFTP,
		JScape,
		ModSftp,
		VShell,
		PSFTPd,
		AxwaySecureTransport,
		Tectica,
		Titan,
	}

	/// <summary>
	/// Raised when a packet is sent (Command) or received (Response).
	/// </summary>
	public class CommandResponseEventArgs : AsyncEventArgs
	{
		private readonly string _command;
		private readonly string _response;

		internal CommandResponseEventArgs(string command, string response, AsyncOperation asyncOp)
			: base(asyncOp)
		{
			_command = command;
			_response = response;
		}

		public string Command { get { return _command; } }
		public string Response { get { return _response; } }
	}

	/// <summary>
	/// Character set names as SFTP servers send them.
	/// </summary>
	internal static class EncodingHelper
	{
		public static Encoding GetEncoding(string name)
		{
			return Encoding.GetEncoding(name);
		}
	}

	internal static class SocketErrors
	{
		public static string GetMessage(System.Net.Sockets.SocketException e)
		{
			return c_N5.c_JGD(e);
		}
	}

	internal static class PathChars
	{
		public const char Backslash = '\\';
	}
}

namespace ComponentPro.IO
{
	public enum RemoteFileSystemState
	{
		Disconnected,
		Connecting,
		Connected,
		Ready,
		Transferring,
		Disposed,
	}

	public class RemoteFileSystemStateChangedEventArgs : AsyncEventArgs
	{
		private readonly RemoteFileSystemState _oldState;
		private readonly RemoteFileSystemState _newState;

		internal RemoteFileSystemStateChangedEventArgs(RemoteFileSystemState oldState, RemoteFileSystemState newState, AsyncOperation asyncOp)
			: base(asyncOp)
		{
			_oldState = oldState;
			_newState = newState;
		}

		public RemoteFileSystemState OldState { get { return _oldState; } }
		public RemoteFileSystemState NewState { get { return _newState; } }
	}

	/// <summary>
	/// A remote file system: the transfers its clients share, and the calls it replays to reconnect after a lost connection.
	/// </summary>
	public interface IRemoteFileSystem
	{
		void Connect(params object[] parameters);
		void Authenticate(params object[] parameters);
		object[] GetConnectionParameters();
		object[] GetAuthenticationParameters();

		SearchCondition[] AsciiFileSearchConditions { get; set; }
		FileTransferType TransferType { get; set; }
		int MaxDownloadSpeed { get; set; }
		int MaxUploadSpeed { get; set; }
		event ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> DownloadCompleted;
		TimeSpan GetServerTimeDifference();
		Stream GetDownloadStream(string remotePath);
		Stream GetUploadStream(string remotePath);

		long UploadFile(Stream sourceStream, string remotePath);
		long UploadFile(Stream sourceStream, string remotePath, long remoteOffset, long length);
		long UploadFile(string localPath, string remotePath, long localOffset, long remoteOffset, long length);
		long DownloadFile(string remotePath, Stream outputStream);
		long DownloadFile(string remotePath, Stream outputStream, long remoteOffset);
		long DownloadFile(string remotePath, string localPath, long remoteOffset, long localOffset);
		long DownloadFile(string remotePath, string localPath);
		long ResumeUploadFile(Stream sourceStream, string remotePath);
		long ResumeUploadFile(string localPath, string remotePath);
		long ResumeDownloadFile(string remotePath, string localPath);
		long ResumeDownloadFile(string remotePath, string localPath, out long remoteSize);

		System.Threading.Tasks.Task<long> UploadFileAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState);
		System.Threading.Tasks.Task<long> UploadFileAsync(string localPath, string remotePath, long localOffset, long remoteOffset, long length, object userState);
		System.Threading.Tasks.Task<long> UploadFileAsync(Stream sourceStream, string remotePath, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState);
		System.Threading.Tasks.Task<long> UploadFileAsync(Stream sourceStream, string remotePath, long remoteOffset, long length, object userState);
		System.Threading.Tasks.Task<long> DownloadFileAsync(string remotePath, string localPath, long remoteOffset, long localOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState);
		System.Threading.Tasks.Task<long> DownloadFileAsync(string remotePath, string localPath, long remoteOffset, long localOffset, long length, object userState);
		System.Threading.Tasks.Task<long> DownloadFileAsync(string remotePath, Stream outputStream, long remoteOffset, long length, ExtendedAsyncCompletedEventHandler<long> callback, object userState);
		System.Threading.Tasks.Task<long> DownloadFileAsync(string remotePath, Stream outputStream, long remoteOffset, long length, object userState);

		FileSystemTransferStatistics Download(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFilesToTransfer, FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options,
			int threads, bool waitForThreads);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath, int threads, bool waitForThreads);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options,
			int threads, bool waitForThreads);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads);
		FileSystemTransferStatistics Download(System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, int threads, bool waitForThreads);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath, TransferOptions options);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath, SearchCondition searchCondition);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath, bool recursive, FileOverwriteMode fileExistsAction, SymlinksResolveAction symlinksResolveAction);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, string localDirectoryPath);
		FileSystemTransferStatistics Download(System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFilesToTransfer,
			FileSystem destinationFileSystem, string destinationDirectoryPath, TransferOptions options);
		FileSystemTransferStatistics Download(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options);

		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localDirectoryPath, TransferOptions transferOptions, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remotePath, string localDirectoryPath, TransferOptions transferOptions, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFiles, string localDirectoryPath, TransferOptions transferOptions, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFiles, string localDirectoryPath, TransferOptions transferOptions, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, string localDirectoryPath, SearchCondition searchCondition, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, string localDirectoryPath, SearchCondition searchCondition, object userState);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFiles, FileSystem sys, string localDirectoryPath, TransferOptions transferOptions, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(string remoteDirectoryPath, bool includeBaseDirectory, System.Collections.IEnumerable remoteFiles, FileSystem sys, string localDirectoryPath, TransferOptions transferOptions, object state);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, ExtendedAsyncCompletedEventHandler<FileSystemTransferStatistics> callback, object userState);
		System.Threading.Tasks.Task<FileSystemTransferStatistics> DownloadAsync(System.Collections.IEnumerable remoteFilesToTransfer, string localDirectoryPath, TransferOptions options, object userState);

		ComponentPro.Net.MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, int parts, ComponentPro.Net.MultiPartDownloadErrorEventHandler errorHandler,
			ComponentPro.Net.MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler);
		ComponentPro.Net.MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, long remoteOffset, long localOffset, long length, int parts,
			ComponentPro.Net.MultiPartDownloadErrorEventHandler errorHandler, ComponentPro.Net.MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler);
		ComponentPro.Net.MultiPartDownloadResult MultiPartDownload(string remotePath, string localPath, long remoteOffset, long localOffset, long length, int parts,
			bool waitForCompletion, ComponentPro.Net.MultiPartDownloadErrorEventHandler errorHandler, ComponentPro.Net.MultiPartDownloadCompletedEventHandler downloadCompletedEventHandler);
	}

	/// <summary>
	/// Raised when an error is met, to decide whether to reconnect; ReconnectionRequired left at
	/// Default lets the file system decide.
	/// </summary>
	public class ReconnectionErrorCheckingEventArgs : AsyncEventArgs
	{
		private readonly Exception _exception;

		internal ReconnectionErrorCheckingEventArgs(AsyncOperation asyncOp, Exception exception)
			: base(asyncOp)
		{
			_exception = exception;
		}

		public Exception Exception { get { return _exception; } }
		/// <summary>
		/// Left at its default, the file system makes the choice itself.
		/// </summary>
		public OptionValue ReconnectionRequired { get; set; }
	}

	public class ReconnectingEventArgs : AsyncEventArgs
	{
		private readonly Exception _exception;
		private readonly int _attempt;

		internal ReconnectingEventArgs(AsyncOperation asyncOp, Exception exception, int attempt, bool waiting, int waitedMilliseconds)
			: base(asyncOp)
		{
			_exception = exception;
			_attempt = attempt;
		}

		public Exception Exception { get { return _exception; } }
		public int Attempt { get { return _attempt; } }
		/// <summary>
		/// Settable by handlers; false unless a handler sets it.
		/// </summary>
		public bool Cancel { get; set; }
	}

	public class ReconnectedEventArgs : AsyncEventArgs
	{
		private readonly int _attempts;

		internal ReconnectedEventArgs(AsyncOperation asyncOp, Exception exception, int attempts)
			: base(asyncOp)
		{
			_attempts = attempts;
		}

		public int Attempts { get { return _attempts; } }
	}
}

namespace ComponentPro
{
	/// <summary>
	/// Event data of an event raised during an operation, with the operation's user state.
	/// </summary>
	[Serializable]
	public class AsyncEventArgs : EventArgs
	{
		/// <summary>
		/// Not serialized, so after deserialization the operation is null and UserState returns
		/// null.
		/// </summary>
		[NonSerialized]
		private readonly AsyncOperation _asyncOp;

		public AsyncEventArgs(AsyncOperation asyncOp)
		{
			_asyncOp = asyncOp;
		}

		public object UserState
		{
			get { return _asyncOp != null ? _asyncOp.UserSuppliedState : null; }
		}
	}
}

namespace ComponentPro.Net
{
	/// <summary>
	/// A stream over an open remote file. Each read or write is one request to the server.
	/// </summary>
	internal sealed class SftpInputOutputStream : Stream
	{
		/// <summary>
		/// The largest amount one read or write request carries.
		/// </summary>
		private const int BlockSize = 32768;
		private readonly SftpSession _session;
		private readonly SftpOpenFlags _flags;
		private SftpHandle _handle;
		/// <summary>
		/// The position is tracked only on the client; every request sends it as the offset.
		/// </summary>
		private long _position;

		public SftpInputOutputStream(SftpSession session, SftpHandle handle, SftpOpenFlags flags)
		{
			_session = session;
			_handle = handle;
			_flags = flags;
		}

		/// <summary>
		/// The server appends by itself (SSH_FXF_APPEND); writes start at the end of the file.
		/// </summary>
		public void SwitchToFxpAppendFlag()
		{
			// Costs one round trip, since Length asks the server for the current size.
			_position = Length;
		}

		public override bool CanRead { get { return (_flags & SftpOpenFlags.Read) != 0; } }
		public override bool CanWrite { get { return (_flags & SftpOpenFlags.Write) != 0; } }
		/// <summary>
		/// Seeking is always allowed, because each request names its own offset.
		/// </summary>
		public override bool CanSeek { get { return true; } }

		public override long Length
		{
			// Each access is a round trip that asks the server only for the size of the open
			// handle.
			get { return _session.GetReadInfo(c_Handle, SftpAttributeFlags.Size, true, null).Length; }
		}

		public override long Position
		{
			get { return _position; }
			set { Seek(value, SeekOrigin.Begin); }
		}

		private SftpHandle c_Handle
		{
			get
			{
				// The handle is cleared on Dispose, so any use afterwards throws here.
				if (_handle == null)
					throw new ObjectDisposedException(GetType().Name);
				return _handle;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			// One request per call, capped at 32768 bytes, so a 100000-byte Read returns at most
			// 32768 and the caller must loop. A null result means end of file and gives 0.
			byte[] data = _session.Read(c_Handle, _position, Math.Min(count, BlockSize), null);
			if (data == null)
				return 0;
			Buffer.BlockCopy(data, 0, buffer, offset, data.Length);
			// The position moves by the bytes actually returned, which may be fewer than
			// requested.
			_position += data.Length;
			return data.Length;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// Large writes are split into sequential requests: 100000 bytes go out as 32768,
			// 32768, 32768 and 1696. If one request throws, the position already covers the chunks
			// sent before it.
			while (count > 0)
			{
				int n = Math.Min(count, BlockSize);
				_session.Write(c_Handle, _position, buffer, offset, n, null);
				_position += n;
				offset += n;
				count -= n;
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			// SeekOrigin.End costs a round trip for Length. Positions past the end are accepted.
			long position = offset + (origin == SeekOrigin.Current ? _position : origin == SeekOrigin.End ? Length : 0);
			if (position < 0)
				throw new IOException(SftpMessages.SeekBeforeBeginning);
			return _position = position;
		}

		public override void SetLength(long value)
		{
			// Only the size flag is set, so no other attribute is sent; the stream position stays
			// where it was.
			SftpFileAttributes attributes = new SftpFileAttributes();
			attributes.Size = value;
			_session.SetStat(c_Handle, attributes, null);
		}

		/// <summary>
		/// Nothing is buffered, since every Write sends its data at once.
		/// </summary>
		public override void Flush()
		{
		}

		protected override void Dispose(bool disposing)
		{
			// The handle is cleared first, so a second Dispose does nothing. The server handle is
			// closed only when disposing is true, not from a finalizer.
			SftpHandle handle = _handle;
			_handle = null;
			if (handle != null && disposing)
				_session.Close(handle, true, null);
			base.Dispose(disposing);
		}
	}

	internal enum HashAlgorithmId
	{
		Sha1,
	}

	internal sealed class HashProvider
	{
		/// <summary>
		/// The id is not stored, and every hash CreateHash returns is SHA-1.
		/// </summary>
		public HashProvider(HashAlgorithmId id)
		{
		}

		public HashCalculator CreateHash()
		{
			return new HashCalculator(System.Security.Cryptography.SHA1.Create());
		}
	}

	internal sealed class HashCalculator
	{
		private readonly System.Security.Cryptography.HashAlgorithm _algorithm;

		internal HashCalculator(System.Security.Cryptography.HashAlgorithm algorithm)
		{
			_algorithm = algorithm;
		}

		public void Update(byte[] buffer, int offset, int count)
		{
			// Passing a null output buffer only feeds the data into the hash without copying it
			// anywhere.
			_algorithm.TransformBlock(buffer, offset, count, null, 0);
		}

		/// <summary>
		/// Call Update for each piece of data in order, then Finish once to close the hash and read
		/// the digest.
		/// </summary>
		public byte[] Finish()
		{
			_algorithm.TransformFinalBlock(new byte[0], 0, 0);
			return _algorithm.Hash;
		}
	}
}

/// <summary>
/// Component-wide helpers: c_FB gives the version shown in the connect trace line. The first
/// commit calls c_DC when a component initializes but holds no body for it.
/// </summary>
internal static class c_AB
{
	internal static void c_DC()
	{
	}

	internal static string c_FB(System.Type type)
	{
		// Returns the assembly version in its dotted four-part form.
		return type.Assembly.GetName().Version.ToString();
	}
}

/// <summary>
/// Text encodings: c_F7 is the default for names and text sent to the server; c_E7 reads the
/// ASCII names inside SSH key data.
/// </summary>
internal static class c_Q6
{
	/// <summary>
	/// false means GetPreamble returns no byte-order mark.
	/// </summary>
	internal static readonly System.Text.Encoding c_F7 = new System.Text.UTF8Encoding(false);
	/// <summary>
	/// The standard ASCII encoding turns any byte above 0x7F into '?' when it decodes.
	/// </summary>
	internal static readonly System.Text.Encoding c_E7 = System.Text.Encoding.ASCII;
}
