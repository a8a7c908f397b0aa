/*
 * Declares internal enums, delegates, small interfaces and one plain struct shared by the SFTP,
 * SCP, SSH and TLS code. Most enums are plain value lists; those marked [Flags] or valued as
 * powers of two are combined with bitwise OR and tested with AND. Several numeric values follow
 * wire or file-format standards (TLS record types, alert levels and cipher suite identifiers,
 * ASN.1 universal tags, POSIX mode bits), so changing those numbers changes what they mean on the
 * wire. Nothing here runs code.
 */
using System;
using System.ComponentModel;

/// <summary>
/// Values match the type codes of SFTP version 4 and later file attributes, 1 for a regular file
/// through 5 for unknown.
/// </summary>
internal enum SftpFileType : uint
{
	Regular = 1,
	Directory = 2,
	Symlink = 3,
	Special = 4,
	Unknown = 5,
}

/// <summary>
/// Open flags combine, e.g. Write | Create | Truncate is 2 + 512 + 1024 = 1538.
/// </summary>
[Flags]
internal enum FileOpenFlags
{
	None = 0,
	Read = 1,
	Write = 2,
	Append = 256,
	Create = 512,
	Truncate = 1024,
	Exclusive = 2048,
	Text = 4096,
	Lock = 8192,
}

internal enum ListingFlags
{
	None = 0,
	Recursive = 2,
	IncludeHidden = 4,
}

internal enum SocketState
{
	Idle = 0,
	Reading = 1,
	Writing = 2,
}

/// <summary>
/// The way an SCP exec copies: c_HZW runs scp -t (to the server), c_H9K runs scp -f (from it).
/// </summary>
internal enum c_GZW
{
	c_HZW = 1,
	c_H9K = 2,
}

internal interface c_C
{
	bool InvokeFromCurrentThreads { get; }
}

internal delegate object c_D(object target, AsyncOperation asyncOp, int methodId, params object[] args);

internal enum SshAuthMethod
{
	Password = 1,
	PublicKey = 2,
	KeyboardInteractive = 3,
}

internal enum ConnectionEnd
{
	None = 0,
	Client = 1,
	Server = 2,
}

/// <summary>
/// Bit values follow the layout of .NET X509KeyUsageFlags, with DigitalSignature at 0x80 and
/// DecipherOnly at 0x8000; DigitalSignature | KeyCertSign is 132.
/// </summary>
[Flags]
internal enum KeyUsageFlags
{
	DigitalSignature = 128,
	NonRepudiation = 64,
	KeyEncipherment = 32,
	DataEncipherment = 16,
	KeyAgreement = 8,
	KeyCertSign = 4,
	CrlSign = 2,
	EncipherOnly = 1,
	DecipherOnly = 32768,
}

/// <summary>
/// Values combine as bits. UntrustedRoot and UnknownAuthority share 8, so either name tests the
/// same bit. Default 191 is every bit from 1 to 128 except ChainTooLong (64); Relaxed 181 is
/// Default without Revoked (2) and UntrustedRoot (8); All 2147484159 is Other plus the nine bits 1
/// through 256.
/// </summary>
internal enum CertificateValidationFlags : uint
{
	None = 0,
	TimeNotValid = 1,
	Revoked = 2,
	SignatureNotValid = 4,
	UntrustedRoot = 8,
	UnknownAuthority = 8,
	InvalidUsage = 16,
	NameMismatch = 32,
	ChainTooLong = 64,
	InvalidBasicConstraints = 128,
	UnknownCriticalExtension = 256,
	Other = 2147483648,
	Default = 191,
	Relaxed = 181,
	All = 2147484159,
}

internal interface IBlockCipher
{
	void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
	void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset);
	int BlockSize { get; }
}

internal enum ProxyType
{
	Socks4 = 1,
	Socks5 = 2,
	Http = 3,
}

internal enum OperationResult
{
	Success = 0,
	Failure = 1,
	Unknown = 2,
	Canceled = 3,
}

/// <summary>
/// Values are TLS cipher suite identifiers, e.g. RsaWithAes128CbcSha 47 is 0x002F; members are
/// grouped by key exchange, not sorted by value.
/// </summary>
internal enum TlsCipherSuite
{
	NullWithNullNull = 0,
	RsaWithNullMd5 = 1,
	RsaWithRc4128Md5 = 4,
	RsaWithRc4128Sha = 5,
	RsaExportWithRc2Cbc40Md5 = 6,
	RsaExportWithDes40CbcSha = 8,
	RsaWithDesCbcSha = 9,
	RsaWith3DesEdeCbcSha = 10,
	RsaWithAes128CbcSha = 47,
	RsaWithAes256CbcSha = 53,
	RsaExport1024WithDesCbcSha = 98,
	RsaExport1024WithRc456Sha = 100,
	RsaWithAes128CbcSha256 = 60,
	RsaWithAes256CbcSha256 = 61,
	DheRsaExportWithDes40CbcSha = 20,
	DheRsaWithDesCbcSha = 21,
	DheRsaWith3DesEdeCbcSha = 22,
	DheRsaWithAes128CbcSha = 51,
	DheRsaWithAes256CbcSha = 57,
	DheRsaWithAes128CbcSha256 = 103,
	DheRsaWithAes256CbcSha256 = 107,
	DheDssExportWithDes40CbcSha = 17,
	DheDssWithDesCbcSha = 18,
	DheDssWith3DesEdeCbcSha = 19,
	DheDssWithAes128CbcSha = 50,
	DheDssWithAes256CbcSha = 56,
	DheDssExport1024WithDesCbcSha = 99,
	DheDssExport1024WithRc456Sha = 101,
	DheDssWithRc4128Sha = 102,
	DheDssWithAes128CbcSha256 = 64,
	DheDssWithAes256CbcSha256 = 106,
	DhAnonExportWithRc440Md5 = 23,
	DhAnonWithRc4128Md5 = 24,
	DhAnonExportWithDes40CbcSha = 25,
	DhAnonWithDesCbcSha = 26,
	DhAnonWith3DesEdeCbcSha = 27,
	DhAnonWithAes128CbcSha = 52,
	DhAnonWithAes256CbcSha = 58,
	DhAnonWithAes128CbcSha256 = 108,
	DhAnonWithAes256CbcSha256 = 109,
	Custom = 62322,
}

internal enum PathKind
{
	Absolute = 0,
	Relative = 1,
}

internal delegate void ItemCallback(object state);

internal struct Bounds
{
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
}

internal interface IHashAlgorithm : IDisposable
{
	byte[] GetHash();
	void Update(byte[] buffer, int offset, int count);
	void Reset();
	int HashSize { get; }
}

internal enum SocketErrorKind
{
	Unknown = -1,
	None = 0,
	ConnectionRefused = 1,
	ConnectionReset = 2,
	TimedOut = 3,
	HostNotFound = 4,
	NetworkUnreachable = 5,
	ProtocolError = 6,
	AuthenticationFailed = 7,
	ProxyError = 8,
	HandshakeFailed = 9,
	CertificateRejected = 10,
	Closed = 11,
	Aborted = 12,
	OperationCanceled = 13,
	InvalidState = 14,
	Other = 15,
}

internal enum LogMessageType
{
	Info = 0,
	Command = 1,
	Response = 2,
	Proxy = 3,
	Ssh = 4,
	TlsSsl = 5,
}

/// <summary>
/// Values are the TLS record content type bytes, 20 to 23.
/// </summary>
internal enum TlsContentType : byte
{
	ChangeCipherSpec = 20,
	Alert = 21,
	Handshake = 22,
	ApplicationData = 23,
}

internal enum ConnectionStage
{
	Idle = 0,
	Reading = 1,
	Writing = 2,
	Closing = 4,
	Closed = 5,
	Failed = 6,
}

internal enum TlsRecordEvent
{
	None = 0,
	Data = 1,
	Alert = 2,
	Closed = 3,
	Error = 4,
}

/// <summary>
/// SetSuccess, SetWarning and SetFatalError are SCP status bytes. The others are the ASCII command
/// letters C, D, E and T.
/// </summary>
internal enum ScpCommand : byte
{
	SetSuccess = 0,
	SetWarning = 1,
	SetFatalError = 2,
	CreateFile = 67,
	CreateDirectory = 68,
	FinishDirectory = 69,
	SetTime = 84,
}

/// <summary>
/// ReadWrite (3) and ReadExecute (5) both contain Read (1), so a Read bit test is true for either;
/// no member names 2 or 4 alone.
/// </summary>
[Flags]
internal enum AccessMode
{
	None = 0,
	Read = 1,
	ReadWrite = 3,
	ReadExecute = 5,
}

internal enum TlsAlertLevel : byte
{
	Warning = 1,
	Fatal = 2,
}

internal enum ChecksumType
{
	Md5 = 1,
	Sha1 = 2,
	Sha256 = 3,
	Sha384 = 4,
	Sha512 = 5,
	Crc32 = 6,
}

[Flags]
internal enum ScanOptions
{
	FollowSymlinks = 1,
}

internal enum SearchMode
{
	Files = 0,
	Directories = 1,
	Both = 2,
}

internal enum CompareResult
{
	Equal = 0,
	Newer = 1,
	Older = 2,
}

/// <summary>
/// Backed by long; properties are selected by OR, e.g. Attributes | LastWriteTime is 3.
/// </summary>
[Flags]
internal enum ItemProperties : long
{
	None = 0,
	Attributes = 1,
	LastWriteTime = 2,
	CreationTime = 4,
	LastAccessTime = 8,
	Permissions = 16,
}

/// <summary>
/// Values are ASN.1 universal tag numbers: BOOLEAN 1, INTEGER 2, OBJECT IDENTIFIER 6.
/// </summary>
internal enum Asn1Tag
{
	Boolean = 1,
	Integer = 2,
	ObjectIdentifier = 6,
}

/// <summary>
/// Values are POSIX st_mode bits in decimal: GroupRead 32 is octal 040, Fifo 4096 is octal 010000,
/// RegularFile 32768 is octal 0100000. Fifo and RegularFile are codes within the file type field,
/// so a bit test for RegularFile is also true for a socket mode of octal 0140000.
/// </summary>
[Flags]
internal enum FileModeFlags
{
	OtherExecute = 1,
	OtherWrite = 2,
	GroupRead = 32,
	Fifo = 4096,
	RegularFile = 32768,
}
