/*
 * Builds SFTP request packets and parses reply packets, with MessageBuffer as the byte store for
 * both. A request subclass gives SftpRequest its type, request id, protocol version and fields,
 * and SftpRequest.Write serializes the type byte, the id and then each field by its runtime type.
 * A reply is built from a byte range: SftpReply reads the type byte and id, then the subclass
 * reads its own fields in wire order. MessageBuffer grows as it is written and throws
 * SftpException when a read would pass the end. Constants turns type numbers into the names used
 * in log text.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;

using ComponentPro.Diagnostics;
using ComponentPro.Net;
using ComponentPro.IO;

#pragma warning disable 1591

namespace ComponentPro.Net {
	/// <summary>
	/// SFTP SSH_FXP_VERSION message.
	/// </summary>
	sealed class SftpVersionReply : FxpLowLevelMessage {

		/// <summary>
		/// Not set by the constructor; it only changes through the ServerBrand setter.
		/// </summary>
		SftpServerBrand brand;
		readonly int version;
		readonly Hashtable extensions = new Hashtable();

		/// <summary>
		/// Unlike the SftpReply subclasses, this parser checks the type byte itself and throws
		/// InvalidOperationException unless it is FxpVersion.
		/// </summary>
		public SftpVersionReply(byte[] buffer, int offset, int length, Encoding encoding)
			: base(Constants.FxpVersion) {
			MessageBuffer message = new MessageBuffer(buffer, offset, length, encoding);
			byte type = (byte) message.ReadByte();
			if (type != Constants.FxpVersion)
				throw new InvalidOperationException("Invalid message.");
			uint received = message.ReadUInt32();
			this.version = (int) received;
			// Note that there may be no extensions at this point.
			while (message.MessageLength > 0) {
				// Get extension name.
				string name = message.ReadString();
				// Get extension data.
				string data = message.ReadString();
				// If a name repeats, the first value is kept and later ones are dropped, because
				// Hashtable.Add would throw on a duplicate key.
				if (!extensions.ContainsKey(name))
					extensions.Add(name, data);
			}
		}

		/// <summary>
		/// Gets the data associated with an extension.
		/// </summary>
		/// <param name="name">Extension name.</param>
		/// <returns>Extension data.</returns>
		public string GetExtendedReplyAttribute(string name) {
			// The Hashtable indexer gives null for a missing key, so an extension the server did
			// not announce comes back as null.
			return extensions[name] as string;
		}

		/// <summary>
		/// Gets an array of supported extension names.
		/// </summary>
		/// <returns>Array of extension names.</returns>
		public string[] GetExtensionNames() {
			// The names come in Hashtable enumeration order, not the order the server sent them.
			string[] names = new string[extensions.Keys.Count];
			extensions.Keys.CopyTo(names, 0);
			return names;
		}

		public override string ToString() {
			// Example: version 3 with one extension gives "SSH_FXP_VERSION v3 - 1 extension", and
			// with two gives "... 2 extensions".
			return String.Format(
				System.Globalization.CultureInfo.InvariantCulture,
				"SSH_FXP_VERSION v{0} - {1} extension{2}",
				version, extensions.Count, extensions.Count != 1 ? "s" : "");
		}


		/// <summary>
		/// Gets or sets the <see cref="SftpServerBrand"/> for the server.
		/// </summary>
		public SftpServerBrand ServerBrand {
			get { return brand; }
			set { brand = value; }
		}

		/// <summary>
		/// Gets the protocol version of the server.
		/// </summary>
		public int Version {
			get { return version; }
		}

	}


	/// <summary>
	/// SFTP SSH_FXP_WRITE message.
	/// </summary>
	sealed class SftpWriteRequest : FxpLowLevelMessage {

		/// <summary>
		/// Only the array reference is stored, so the bytes are copied when Write runs, not here;
		/// the caller must not change them before that.
		/// </summary>
		readonly byte[] buffer;
		readonly int bytesRead;
		readonly byte[] handle;
		readonly long offset;
		readonly int startIndex;
		readonly uint requestId;

		public SftpWriteRequest(uint requestId, byte[] handle, long offset,
			byte[] buffer, int startIndex, int bytesRead)
			: base(Constants.FxpWrite) {
			this.requestId = requestId;
			this.handle = handle;
			this.offset = offset;
			this.buffer = buffer;
			this.startIndex = startIndex;
			this.bytesRead = bytesRead;
		}

		public override string ToString() {
			return String.Format(
				System.Globalization.CultureInfo.InvariantCulture,
				"SSH_FXP_WRITE Id: {0}, Handle: 0x{1}, Offset: {2}, {3} byte{4}",
				this.requestId, GetString(handle), offset, bytesRead, (bytesRead == 1) ? "" : "s");
		}

		/// <summary>
		/// Wire order is the type, the id, the length-prefixed handle, the 64-bit offset, then
		/// bytesRead bytes from startIndex with their own length prefix.
		/// </summary>
		public override void Write(MessageBuffer eb) {
			Write(eb, Constants.FxpWrite);
			Write(eb, requestId);
			Write(eb, handle, false);
			Write(eb, offset);
			Write(eb, buffer, startIndex, bytesRead, false);
		}
	}


	/// <summary>
	/// Id starts at -1, and Id and Sent can change after construction.
	/// </summary>
	sealed class ScpStreamInfo {

		public readonly bool ExpectingResponse;
		public int Id;
		public readonly Stream InnerStream;
		public bool Sent;

		public ScpStreamInfo(Stream innerStream, bool expectingResponse) {
			this.InnerStream = innerStream;
			this.ExpectingResponse = expectingResponse;
			this.Id = -1;
		}
	}


	/// <summary>
	/// Length and Offset are fixed at construction, while Error and RequestId are filled in later.
	/// </summary>
	sealed class WriteInfo {
		public readonly int Length;
		public Exception Error;
		public uint RequestId;
		public readonly ScpStreamInfo SshStreamInfo;
		public readonly long Offset;

		public WriteInfo(ScpStreamInfo sshStreamInfo, long offset, int length) {
			this.SshStreamInfo = sshStreamInfo;
			this.Offset = offset;
			this.Length = length;
		}
	}


	/// <summary>
	/// SFTP packet type numbers.
	/// </summary>
	static class Constants {
		public const byte FxpInit = 1;
		public const byte FxpVersion = 2;
		public const byte FxpOpen = 3;
		public const byte FxpClose = 4;
		public const byte FxpRead = 5;
		public const byte FxpWrite = 6;
		public const byte FxpLstat = 7;
		public const byte FxpFstat = 8;
		public const byte FxpSetstat = 9;
		public const byte FxpFsetstat = 10;
		public const byte FxpOpendir = 11;
		public const byte FxpReaddir = 12;
		public const byte FxpRemove = 13;
		public const byte FxpMkdir = 14;
		public const byte FxpRmdir = 15;
		public const byte FxpRealpath = 16;
		public const byte FxpStat = 17;
		public const byte FxpRename = 18;
		public const byte FxpReadlink = 19;
		public const byte FxpSymlink = 20;
		public const byte FxpStatus = 101;
		public const byte FxpHandle = 102;
		public const byte FxpData = 103;
		public const byte FxpName = 104;
		public const byte FxpAttrs = 105;
		public const byte FxpExtended = 200;

		/// <summary>
		/// Slot 0 is null, so each index equals the type number for INIT (1) through SYMLINK (20).
		/// </summary>
		static readonly string[] names = {
			null, "INIT", "VERSION", "OPEN", "CLOSE", "READ", "WRITE", "LSTAT", "FSTAT", "SETSTAT", "FSETSTAT",
			"OPENDIR", "READDIR", "REMOVE", "MKDIR", "RMDIR", "REALPATH", "STAT", "RENAME", "READLINK", "SYMLINK" };

		/// <summary>
		/// Types below 21 take their name from the array, reply types and EXTENDED from the switch,
		/// and anything else falls back to its decimal value. Examples: 7 gives "SSH_FXP_LSTAT", 0
		/// (a null slot) gives "SSH_FXP_0", 150 gives "SSH_FXP_150".
		/// </summary>
		public static string GetName(byte type) {
			string name = type < names.Length ? names[type] : null;
			switch (type) {
				case FxpStatus: name = "STATUS"; break;
				case FxpHandle: name = "HANDLE"; break;
				case FxpData: name = "DATA"; break;
				case FxpName: name = "NAME"; break;
				case FxpAttrs: name = "ATTRS"; break;
				case FxpExtended: name = "EXTENDED"; break;
			}
			return "SSH_FXP_" + (name ?? type.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}


	/// <summary>
	/// The bytes of one SFTP packet: written into when a request is built, read from when a reply
	/// is parsed. Numbers are big-endian; strings are a 4-byte length and the bytes.
	/// </summary>
	sealed class MessageBuffer {

		/// <summary>
		/// position is the read cursor and end is one past the last valid byte, so reads stay
		/// within [position, end).
		/// </summary>
		byte[] buffer;
		int position;
		int end;
		Encoding encoding;

		/// <summary>
		/// Write mode starts with a 1024-byte array, with end and position both at 0.
		/// </summary>
		public MessageBuffer(Encoding encoding) {
			this.buffer = new byte[1024];
			this.encoding = encoding;
		}

		/// <summary>
		/// Read mode uses the caller's array without copying. Length returns end, which here is
		/// offset + length rather than length.
		/// </summary>
		public MessageBuffer(byte[] buffer, int offset, int length, Encoding encoding) {
			this.buffer = buffer;
			this.position = offset;
			this.end = offset + length;
			this.encoding = encoding;
		}

		public Encoding Encoding {
			get { return encoding; }
			set { encoding = value; }
		}

		/// <summary>
		/// Gets the number of bytes written.
		/// </summary>
		public long Length {
			get { return end; }
		}

		/// <summary>
		/// Gets the number of bytes not read yet.
		/// </summary>
		public int MessageLength {
			get { return end - position; }
		}

		/// <summary>
		/// Only end moves; the array is not resized and position is left alone.
		/// </summary>
		public void SetLength(long length) {
			end = (int) length;
		}

		/// <summary>
		/// This is the internal array itself, which may be longer than Length; bytes past end are
		/// not packet data.
		/// </summary>
		public byte[] GetBuffer() {
			return buffer;
		}

		public void WriteByte(byte value) {
			Write(new byte[] { value }, 0, 1);
		}

		/// <summary>
		/// Growth takes the larger of double the size or the exact need. Example: with 1024 bytes
		/// and end 1000, writing 100 grows to 2048, while writing 3000 grows to 4000.
		/// </summary>
		public void Write(byte[] data, int offset, int count) {
			if (end + count > buffer.Length)
				Array.Resize(ref buffer, Math.Max(buffer.Length * 2, end + count));
			Buffer.BlockCopy(data, offset, buffer, end, count);
			end += count;
		}

		/// <summary>
		/// Need runs before the cursor moves, so a short packet throws without consuming anything.
		/// </summary>
		public int ReadByte() {
			Need(1);
			return buffer[position++];
		}

		public uint ReadUInt32() {
			Need(4);
			position += 4;
			return SftpSession.GetUInt32(buffer, position - 4);
		}

		/// <summary>
		/// The high half is read first, then shifted 32 bits and ORed with the low half, matching
		/// the order Write(long) emits.
		/// </summary>
		public long ReadInt64() {
			ulong high = ReadUInt32();
			return (long) ((high << 32) | ReadUInt32());
		}

		/// <summary>
		/// The uint length is cast to int, so a prefix above int.MaxValue turns negative and Need
		/// rejects it, just as it rejects a length larger than the bytes left.
		/// </summary>
		public byte[] ReadBytes() {
			int count = (int) ReadUInt32();
			Need(count);
			byte[] data = new byte[count];
			Buffer.BlockCopy(buffer, position, data, 0, count);
			position += count;
			return data;
		}

		/// <summary>
		/// The string is decoded with whatever Encoding the buffer holds at that moment.
		/// </summary>
		public string ReadString() {
			return encoding.GetString(ReadBytes());
		}

		void Need(int count) {
			if (count < 0 || count > end - position)
				throw new SftpException("Not enough data.", SftpExceptionStatus.InvalidResponse);
		}
	}


	/// <summary>
	/// An SFTP packet: its type, how a request is written and how it reads in the log.
	/// </summary>
	abstract class FxpLowLevelMessage {

		readonly byte type;

		protected FxpLowLevelMessage(byte type) {
			this.type = type;
		}

		public byte PacketType {
			get { return type; }
		}

		/// <summary>
		/// Returns the same byte as PacketType.
		/// </summary>
		internal byte c_AVA {
			get { return type; }
		}

		/// <summary>
		/// Writes the packet after its length field. Only requests are written.
		/// </summary>
		public virtual void Write(MessageBuffer eb) {
			// Reply types do not override this, so writing one throws NotSupportedException.
			throw new NotSupportedException();
		}

		protected internal static void Write(MessageBuffer eb, byte value) {
			eb.WriteByte(value);
		}

		protected internal static void Write(MessageBuffer eb, uint value) {
			// Big-endian. Example: 0x01020304 becomes the bytes 01 02 03 04.
			eb.Write(new byte[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value }, 0, 4);
		}

		protected internal static void Write(MessageBuffer eb, long value) {
			// The high 32 bits go first, then the low; a negative value is written as its
			// two's-complement bits.
			Write(eb, (uint) (value >> 32));
			Write(eb, (uint) value);
		}

		protected internal static void Write(MessageBuffer eb, string value) {
			// The length prefix counts encoded bytes, not characters, so a multibyte encoding
			// gives a prefix larger than the string length.
			Write(eb, eb.Encoding.GetBytes(value), false);
		}

		protected internal static void Write(MessageBuffer eb, byte[] data, bool raw) {
			Write(eb, data, 0, data.Length, raw);
		}

		/// <summary>
		/// Writes bytes; unless raw, a length field goes first.
		/// </summary>
		protected internal static void Write(MessageBuffer eb, byte[] data, int offset, int count, bool raw) {
			// With raw set, no length goes before the bytes, and the reader must already know the
			// count.
			if (!raw)
				Write(eb, (uint) count);
			eb.Write(data, offset, count);
		}

		/// <summary>
		/// Gets bytes (a handle) as hexadecimal text.
		/// </summary>
		public static string GetString(byte[] data) {
			// BitConverter gives "0A-FF" for {0x0A, 0xFF}, and removing the dashes leaves "0AFF".
			return BitConverter.ToString(data).Replace("-", "");
		}
	}


	/// <summary>
	/// A request: type, request id, then its fields in wire order (strings, handles, numbers and
	/// attributes, the latter in the form of the negotiated protocol version).
	/// </summary>
	class SftpRequest : FxpLowLevelMessage {

		readonly uint requestId;
		readonly int version;
		readonly object[] fields;

		/// <summary>
		/// Because fields is params, passing the object[] from WithFlags makes that array the field
		/// list itself, not one nested element.
		/// </summary>
		protected SftpRequest(byte type, uint requestId, int version, params object[] fields)
			: base(type) {
			this.requestId = requestId;
			this.version = version;
			this.fields = fields;
		}

		/// <summary>
		/// Gets the fields with the attribute flags that version 4 and later add at the end.
		/// </summary>
		protected static object[] WithFlags(int version, object first, SftpAttributeFlags flags) {
			// Example: version 3 gives {path}, and version 6 gives {path, (uint)flags}.
			return version > 3 ? new object[] { first, (uint) flags } : new object[] { first };
		}

		/// <summary>
		/// Fields are dispatched by runtime type. Anything that is not string, byte[], uint or long
		/// is cast to SftpFileAttributes, and an int would throw InvalidCastException, which is why
		/// the subclasses cast lengths and flags to uint.
		/// </summary>
		public override void Write(MessageBuffer eb) {
			Write(eb, PacketType);
			Write(eb, requestId);
			foreach (object field in fields) {
				if (field is string)
					Write(eb, (string) field);
				else if (field is byte[])
					Write(eb, (byte[]) field, false);
				else if (field is uint)
					Write(eb, (uint) field);
				else if (field is long)
					Write(eb, (long) field);
				else
					((SftpFileAttributes) field).Write(eb, version);
			}
		}

		public override string ToString() {
			// A handle shows as hex, attributes are left out, and other fields use their ToString.
			// Example: a remove with id 5 for "/a" reads "SSH_FXP_REMOVE Id: 5, /a".
			StringBuilder text = new StringBuilder(Constants.GetName(PacketType)).Append(" Id: ").Append(requestId);
			foreach (object field in fields) {
				if (field is byte[])
					text.Append(", Handle: 0x").Append(GetString((byte[]) field));
				else if (!(field is SftpFileAttributes))
					text.Append(", ").Append(field);
			}
			return text.ToString();
		}
	}

	/// <summary>
	/// INIT carries only a version and no request id, so it derives from FxpLowLevelMessage
	/// directly rather than from SftpRequest.
	/// </summary>
	sealed class SftpInitRequest : FxpLowLevelMessage {

		readonly int version;

		public SftpInitRequest(int version)
			: base(Constants.FxpInit) {
			this.version = version;
		}

		public override void Write(MessageBuffer eb) {
			Write(eb, Constants.FxpInit);
			Write(eb, (uint) version);
		}

		public override string ToString() {
			return "SSH_FXP_INIT v" + version;
		}
	}

	sealed class SftpOpenRequest : SftpRequest {
		/// <summary>
		/// The path, the flags as uint and an empty attribute block follow, with the block written
		/// in the form of the negotiated version.
		/// </summary>
		public SftpOpenRequest(uint requestId, string path, SftpOpenFlags flags, SftpVersionReply version)
			: base(Constants.FxpOpen, requestId, version.Version, path, (uint) flags, new SftpFileAttributes()) {
		}
	}

	sealed class SftpCloseRequest : SftpRequest {
		/// <summary>
		/// Version 0 is enough here because only SftpFileAttributes fields make use of the version.
		/// </summary>
		public SftpCloseRequest(uint requestId, byte[] handle)
			: base(Constants.FxpClose, requestId, 0, handle) {
		}
	}

	sealed class SftpReadRequest : SftpRequest {
		/// <summary>
		/// The offset goes out as 64 bits and the length as 32 bits.
		/// </summary>
		public SftpReadRequest(uint requestId, byte[] handle, long offset, int length)
			: base(Constants.FxpRead, requestId, 0, handle, offset, (uint) length) {
		}
	}

	/// <summary>
	/// SSH_FXP_STAT, or SSH_FXP_LSTAT when links are not followed.
	/// </summary>
	sealed class SftpStatRequest : SftpRequest {
		/// <summary>
		/// The packet type is picked from followLinks, and WithFlags adds the flags only from
		/// version 4 on.
		/// </summary>
		public SftpStatRequest(uint requestId, string path, bool followLinks, SftpAttributeFlags flags, int version)
			: base(followLinks ? Constants.FxpStat : Constants.FxpLstat, requestId, version, WithFlags(version, path, flags)) {
		}
	}

	sealed class SftpReadInfoRequest : SftpRequest {
		public SftpReadInfoRequest(uint requestId, byte[] handle, SftpAttributeFlags flags, int version)
			: base(Constants.FxpFstat, requestId, version, WithFlags(version, handle, flags)) {
		}
	}

	sealed class SftpSetStatRequest : SftpRequest {
		public SftpSetStatRequest(uint requestId, string path, SftpFileAttributes attributes, SftpVersionReply version)
			: base(Constants.FxpSetstat, requestId, version.Version, path, attributes) {
		}
	}

	sealed class SftpFSetStatRequest : SftpRequest {
		public SftpFSetStatRequest(uint requestId, byte[] handle, SftpFileAttributes attributes, SftpVersionReply version)
			: base(Constants.FxpFsetstat, requestId, version.Version, handle, attributes) {
		}
	}

	sealed class SftpOpenDirectoryRequest : SftpRequest {
		public SftpOpenDirectoryRequest(uint requestId, string path)
			: base(Constants.FxpOpendir, requestId, 0, path) {
		}
	}

	sealed class SftpListRequest : SftpRequest {
		public SftpListRequest(uint requestId, byte[] handle)
			: base(Constants.FxpReaddir, requestId, 0, handle) {
		}
	}

	sealed class SftpRemoveRequest : SftpRequest {
		public SftpRemoveRequest(uint requestId, string path)
			: base(Constants.FxpRemove, requestId, 0, path) {
		}
	}

	sealed class SftpMakeDirectoryRequest : SftpRequest {
		/// <summary>
		/// The attribute block sent with the request carries the directory file type.
		/// </summary>
		public SftpMakeDirectoryRequest(uint requestId, string path, SftpVersionReply version)
			: base(Constants.FxpMkdir, requestId, version.Version, path, new SftpFileAttributes(SftpFileType.Directory)) {
		}
	}

	sealed class SftpRemoveDirectoryRequest : SftpRequest {
		public SftpRemoveDirectoryRequest(uint requestId, string path)
			: base(Constants.FxpRmdir, requestId, 0, path) {
		}
	}

	sealed class SftpRealPathRequest : SftpRequest {
		public SftpRealPathRequest(uint requestId, string path)
			: base(Constants.FxpRealpath, requestId, 0, path) {
		}
	}

	sealed class SftpRenameRequest : SftpRequest {
		public SftpRenameRequest(uint requestId, string oldPath, string newPath)
			: base(Constants.FxpRename, requestId, 0, oldPath, newPath) {
		}
	}

	sealed class SftpReadLinkRequest : SftpRequest {
		public SftpReadLinkRequest(uint requestId, string path)
			: base(Constants.FxpReadlink, requestId, 0, path) {
		}
	}

	/// <summary>
	/// SSH_FXP_SYMLINK. OpenSSH takes the target first, against the draft's order.
	/// </summary>
	sealed class SftpCreateLinkRequest : SftpRequest {
		/// <summary>
		/// When reverseArguments is false, the link path is written first and then the target; when
		/// it is true, the two are swapped.
		/// </summary>
		public SftpCreateLinkRequest(uint requestId, string linkPath, string targetPath, bool reverseArguments)
			: base(Constants.FxpSymlink, requestId, 0, reverseArguments ? targetPath : linkPath, reverseArguments ? linkPath : targetPath) {
		}
	}

	sealed class SftpPosixRenameRequest : SftpRequest {
		/// <summary>
		/// An extended request has the extension name as its first string, followed by its own
		/// fields.
		/// </summary>
		public SftpPosixRenameRequest(uint requestId, string oldPath, string newPath)
			: base(Constants.FxpExtended, requestId, 0, "posix-rename@openssh.com", oldPath, newPath) {
		}
	}


	/// <summary>
	/// A reply: the type byte and request id are read here, the rest by the subclass.
	/// </summary>
	abstract class SftpReply : FxpLowLevelMessage {

		protected readonly uint requestId;

		protected SftpReply(byte type, uint requestId)
			: base(type) {
			this.requestId = requestId;
		}

		/// <summary>
		/// The type byte is skipped without a check, so the caller must already have chosen the
		/// reply class from that byte.
		/// </summary>
		protected SftpReply(byte type, MessageBuffer message)
			: base(type) {
			message.ReadByte();
			this.requestId = message.ReadUInt32();
		}

		protected string Header {
			// Example: "SSH_FXP_STATUS Id: 7".
			get { return Constants.GetName(PacketType) + " Id: " + requestId; }
		}
	}

	/// <summary>
	/// SSH_FXP_STATUS: a status code (0 is success, 1 end of file, 2 no such file, 3 permission
	/// denied, 4 failure...) with the server's message.
	/// </summary>
	sealed class SftpCheckReply : SftpReply {

		readonly uint status;
		readonly string message;

		public SftpCheckReply(byte[] buffer, int offset, int length, Encoding encoding)
			: this(new MessageBuffer(buffer, offset, length, encoding)) {
		}

		SftpCheckReply(MessageBuffer message)
			: base(Constants.FxpStatus, message) {
			// The language tag that may follow the message is never read.
			this.status = message.ReadUInt32();
			// Version 3 servers may leave out the message and language tag.
			this.message = message.MessageLength > 0 ? message.ReadString() : "";
		}

		public uint Status {
			get { return status; }
		}

		/// <summary>
		/// Returns the same value as Status.
		/// </summary>
		internal uint c_ZXW {
			get { return status; }
		}

		public string Message {
			get { return message; }
		}

		public override string ToString() {
			// Example: status 2 with message "No such file" gives "SSH_FXP_STATUS Id: 7, Status: 2
			// - No such file"; with an empty message the " - " part is dropped.
			return Header + ", Status: " + status + (message.Length > 0 ? " - " + message : "");
		}
	}

	sealed class SftpHandleReply : SftpReply {

		readonly byte[] handle;

		public SftpHandleReply(byte[] buffer, int offset, int length, Encoding encoding)
			: this(new MessageBuffer(buffer, offset, length, encoding)) {
		}

		SftpHandleReply(MessageBuffer message)
			: base(Constants.FxpHandle, message) {
			// The handle is a length-prefixed, opaque byte string that later requests send back
			// unchanged.
			this.handle = message.ReadBytes();
		}

		public byte[] Handle {
			get { return handle; }
		}

		public override string ToString() {
			return Header + ", Handle: 0x" + GetString(handle);
		}
	}

	/// <summary>
	/// SSH_FXP_DATA. A streamed read keeps only the count: its data went straight to the stream.
	/// </summary>
	sealed class SftpReadReply : SftpReply {

		readonly byte[] data;
		readonly int length;

		public SftpReadReply(byte[] buffer, int offset, int length, Encoding encoding)
			: this(new MessageBuffer(buffer, offset, length, encoding)) {
		}

		SftpReadReply(MessageBuffer message)
			: base(Constants.FxpData, message) {
			// ReadBytes copies the payload out of the packet array, so Data stays valid after that
			// array is reused.
			this.data = message.ReadBytes();
			this.length = data.Length;
		}

		/// <summary>
		/// This constructor sets only the count, so Data stays null.
		/// </summary>
		public SftpReadReply(uint requestId, int count)
			: base(Constants.FxpData, requestId) {
			this.length = count;
		}

		public byte[] Data {
			get { return data; }
		}

		public int Length {
			get { return length; }
		}

		public override string ToString() {
			return Header + ", " + length + " byte" + (length == 1 ? "" : "s");
		}
	}

	/// <summary>
	/// SSH_FXP_NAME: file names with their attributes (and, below version 4, an "ls -l" line).
	/// Names that are not absolute are taken to be in the directory the request named.
	/// </summary>
	sealed class SftpNameReply : SftpReply {

		readonly SftpFileInfo[] items;

		public SftpNameReply(Sftp sftp, string pathHint, byte[] buffer, int offset, int length, Encoding encoding, int version, bool oldProtocol)
			: this(sftp, pathHint, new MessageBuffer(buffer, offset, length, encoding), version) {
		}

		SftpNameReply(Sftp sftp, string pathHint, MessageBuffer message, int version)
			: base(Constants.FxpName, message) {
			items = new SftpFileInfo[message.ReadUInt32()];
			for (int i = 0; i < items.Length; i++) {
				string name = message.ReadString();
				// Only version 3 and below send a long name, so later versions leave it null.
				string longName = version <= 3 ? message.ReadString() : null;
				string path = name;
				// Example: the hint "/home/u/" with "a.txt" gives "/home/u/a.txt"; "/etc/x" is
				// kept as is, and with a null hint the name is kept as is.
				if (pathHint != null && !name.StartsWith("/", StringComparison.Ordinal))
					path = pathHint.TrimEnd('/') + "/" + name;
				// The attributes must be read right after the names, in the form of the given
				// version, or the next entry would be misread.
				items[i] = new SftpFileInfo(sftp, path, SftpFileAttributes.Read(message, version));
				items[i].c_RawName = name;
				items[i].c_LongName = longName;
			}
		}

		public SftpFileInfo[] Items {
			get { return items; }
		}

		public override string ToString() {
			return Header + ", " + items.Length + " item" + (items.Length == 1 ? "" : "s");
		}
	}

	sealed class SftpReadInfoReply : SftpReply {

		readonly SftpFileAttributes attributes;

		public SftpReadInfoReply(byte[] buffer, int offset, int length, Encoding encoding, int version)
			: this(new MessageBuffer(buffer, offset, length, encoding), version) {
		}

		SftpReadInfoReply(MessageBuffer message, int version)
			: base(Constants.FxpAttrs, message) {
			// The attribute block is parsed in the form of the version passed in, which must match
			// the version the session negotiated.
			this.attributes = SftpFileAttributes.Read(message, version);
		}

		public SftpFileAttributes RequestedInfo {
			get { return attributes; }
		}

		public override string ToString() {
			return Header;
		}
	}
}
