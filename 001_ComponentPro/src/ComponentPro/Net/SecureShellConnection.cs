/*
 * Runs the client side of an SSH-2 session over a connected socket and encodes and decodes its
 * messages. Negotiate does the identification exchange, the first Diffie-Hellman key exchange and
 * the service request on the caller's thread, then starts a reader thread that owns all later
 * receiving. Outgoing packets from any thread go through c_SendPacket under _sendLock, which holds
 * them back while a re-exchange runs. Authentication replies reach callers through a queue guarded
 * by _sync. c_Fail records the first error, closes the socket and wakes every waiter. c_AesCtr,
 * SshDataWriter and SshDataReader supply the cipher and the wire encoding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ComponentPro.Net
{
	/// <summary>
	/// An SSH-2 client connection over an ISocket: the transport (RFC 4253) with Diffie-Hellman key
	/// exchange, RSA host keys, AES-CTR and HMAC, user authentication (RFC 4252, 4256, 4462) and the
	/// channels of the connection protocol (RFC 4254). After Negotiate a reader thread takes every
	/// incoming packet: channel messages go to their channel, authentication replies to a queue,
	/// and a KEXINIT from the server starts a key re-exchange.
	/// </summary>
	public class SecureShellConnection : IDisposable
	{
		private const string c_ClientId = "SSH-2.0-BrireroSsh_1.0";
		/// <summary>
		/// Upper bound on the packet_length field that c_ReadPacket accepts: 0x40000 is 262144
		/// bytes, checked before the packet buffer is allocated.
		/// </summary>
		private const int c_MaxPacketLength = 0x40000;

		private const byte SSH_MSG_DISCONNECT = 1;
		private const byte SSH_MSG_IGNORE = 2;
		private const byte SSH_MSG_UNIMPLEMENTED = 3;
		private const byte SSH_MSG_DEBUG = 4;
		private const byte SSH_MSG_SERVICE_REQUEST = 5;
		private const byte SSH_MSG_SERVICE_ACCEPT = 6;
		private const byte SSH_MSG_EXT_INFO = 7;
		private const byte SSH_MSG_KEXINIT = 20;
		private const byte SSH_MSG_NEWKEYS = 21;
		private const byte SSH_MSG_KEXDH_INIT = 30;
		private const byte SSH_MSG_KEXDH_REPLY = 31;
		private const byte SSH_MSG_USERAUTH_REQUEST = 50;
		private const byte SSH_MSG_USERAUTH_FAILURE = 51;
		private const byte SSH_MSG_USERAUTH_SUCCESS = 52;
		private const byte SSH_MSG_USERAUTH_BANNER = 53;
		private const byte SSH_MSG_USERAUTH_60 = 60; // PASSWD_CHANGEREQ for "password", INFO_REQUEST for "keyboard-interactive"
		private const byte SSH_MSG_USERAUTH_INFO_RESPONSE = 61;
		private const byte SSH_MSG_GLOBAL_REQUEST = 80;
		private const byte SSH_MSG_REQUEST_FAILURE = 82;
		private const byte SSH_MSG_CHANNEL_OPEN = 90;
		private const byte SSH_MSG_CHANNEL_OPEN_FAILURE = 92;

		/// <summary>
		/// Kept as hex text; c_Kex parses it with a leading "0" so that NumberStyles.HexNumber
		/// yields a positive BigInteger rather than a negative one from the leading F digit.
		/// </summary>
		private const string c_Group14 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF";
		private const string c_Group16 =
			"FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF";

		/// <summary>
		/// One shared generator supplies the padding, the KEXINIT cookies and the Diffie-Hellman
		/// exponents.
		/// </summary>
		private static readonly RandomNumberGenerator c_Random = RandomNumberGenerator.Create();

		private readonly ISocket _socket;
		private AsyncOperation _asyncOp;
		private bool _invokeFromCurrentThreads;
		/// <summary>
		/// Default of 60 seconds; c_WaitMs maps zero, negative values and int.MaxValue to an
		/// infinite wait.
		/// </summary>
		private int _timeout = 60000;
		private SecureShellConfig _config = new SecureShellConfig();
		private Encoding _encoding = Encoding.UTF8;
		private SshOptions _options;

		private string _serverId;
		private string _fingerprint;
		private string _cipher;
		private string _userName;
		private volatile bool _authenticated;
		/// <summary>
		/// The exchange hash of the first key exchange only; re-exchanges keep it, and key
		/// derivation, the publickey signature and the GSSAPI MIC all cover it.
		/// </summary>
		private byte[] _sessionId;
		/// <summary>
		/// Set only after the first host key passes HostKeyVerifying; later exchanges compare
		/// against it.
		/// </summary>
		private byte[] _hostKey;

		// Sending: packets are written under _sendLock; while a key exchange runs, only its own
		// messages go out and other senders wait.
		private readonly object _sendLock = new object();
		/// <summary>
		/// True from our KEXINIT until both sides have switched keys; c_SendPacket waits on
		/// _sendLock while it is set.
		/// </summary>
		private bool _kexRunning;
		/// <summary>
		/// Packet sequence number that goes into the MAC; it is never reset, so a re-exchange
		/// continues the count.
		/// </summary>
		private uint _seqOut;
		private c_AesCtr _encOut;
		private HMAC _macOut;
		/// <summary>
		/// Before NEWKEYS packets are aligned to 8 bytes; c_Kex sets it to the AES block size of
		/// 16.
		/// </summary>
		private int _blockOut = 8;

		// Receiving: only the thread that runs Negotiate, then the reader thread, reads.
		private uint _seqIn;
		private c_AesCtr _decIn;
		private HMAC _macIn;
		private int _blockIn = 8;
		/// <summary>
		/// Absolute UtcNow tick at which Negotiate gives up, or 0 for no limit; c_ReadFull consults
		/// it only while it is non-zero.
		/// </summary>
		private long _deadline;

		private Thread _reader;
		/// <summary>
		/// The first failure only; c_ThrowIfFailed rethrows it to every later caller.
		/// </summary>
		private volatile SecureShellException _error;
		private readonly object _sync = new object();
		/// <summary>
		/// Authentication-layer messages (types 50 to 79) that the reader thread hands to
		/// c_WaitMessage.
		/// </summary>
		private readonly Queue<byte[]> _inbox = new Queue<byte[]>();
		private readonly Dictionary<uint, SecureShellChannel> _channels = new Dictionary<uint, SecureShellChannel>();
		/// <summary>
		/// Local channel ids count up from 0 and are handed out under the _channels lock.
		/// </summary>
		private uint _nextChannel;

		public event EventHandler<BannerEventArgs> Banner;
		public event EventHandler<HostKeyVerifyingEventArgs> HostKeyVerifying;
		public event KeyboardInteractiveAuthenticationEventHandler KeyboardInteractiveAuthentication;
		public event EventHandler<PasswordChangeRequestEventArgs> PasswordChangeRequest;

		/// <summary>
		/// Wraps a socket that is already connected. No data is exchanged until Negotiate.
		/// </summary>
		public SecureShellConnection(ISocket socket)
		{
			if (socket == null)
				throw new ArgumentNullException("socket");
			_socket = socket;
		}

		internal AsyncOperation c_SSD { set { _asyncOp = value; } }

		// The caller's trace source and listeners: the SSH layer writes no trace of its own.
		internal object c_L7C { set { } }

		internal object c_AKD { set { } }

		public bool InvokeFromCurrentThreads { get { return _invokeFromCurrentThreads; } set { _invokeFromCurrentThreads = value; } }

		/// <summary>
		/// Milliseconds to wait for the server in every operation; int.MaxValue waits forever.
		/// </summary>
		public int Timeout { get { return _timeout; } set { _timeout = value; } }

		public SecureShellConfig Parameters { get { return _config; } set { _config = value ?? new SecureShellConfig(); } }

		public Encoding Encoding { get { return _encoding; } set { _encoding = value ?? Encoding.UTF8; } }

		public SshOptions Options { get { return _options; } set { _options = value; } }

		public string ServerIdentification { get { return _serverId; } }

		/// <summary>
		/// The SHA-256 fingerprint of the server's host key, as OpenSSH prints it.
		/// </summary>
		public string Fingerprint { get { return _fingerprint; } }

		/// <summary>
		/// The algorithms in use: key exchange, host key, then cipher and MAC each way.
		/// </summary>
		public string Cipher { get { return _cipher; } }

		public string UserName { get { return _userName; } }

		public bool IsAuthenticated { get { return _authenticated; } }

		public ISocket Socket { get { return _socket; } }

		public string ServerName
		{
			get
			{
				IPEndPoint ep = _socket.RemoteEndPoint as IPEndPoint;
				return ep == null ? null : ep.Address.ToString();
			}
		}

		public int ServerPort
		{
			get
			{
				IPEndPoint ep = _socket.RemoteEndPoint as IPEndPoint;
				return ep == null ? 0 : ep.Port;
			}
		}

		/// <summary>
		/// Converts Timeout into the argument for Monitor.Wait: -1 waits forever, so 0 also means
		/// no limit here.
		/// </summary>
		internal int c_WaitMs { get { return _timeout <= 0 || _timeout == int.MaxValue ? -1 : _timeout; } }

		/// <summary>
		/// Exchanges identifications, runs the key exchange (raising HostKeyVerifying) and requests
		/// the ssh-userauth service.
		/// </summary>
		public void Negotiate()
		{
			if (_serverId != null)
				throw new InvalidOperationException("The connection has already been negotiated.");
			int ms = c_WaitMs;
			// The deadline covers the whole negotiation, not each read; with an infinite wait it
			// stays 0.
			_deadline = ms < 0 ? 0 : DateTime.UtcNow.AddMilliseconds(ms).Ticks;
			try
			{
				c_Identify();
				c_Kex(null);
				c_SendPacket(new SshDataWriter(SSH_MSG_SERVICE_REQUEST).WriteName("ssh-userauth").ToArray());
				c_ReadTransport(SSH_MSG_SERVICE_ACCEPT);
			}
			catch (Exception e)
			{
				// Disposed from another thread: the socket error that follows is reported as the close.
				bool disposed = _error != null;
				c_Fail(e);
				if (disposed && !(e is SecureShellException))
					c_ThrowIfFailed();
				throw;
			}
			finally
			{
				_deadline = 0;
			}
			// The reader thread starts only after a successful negotiation; until then every read
			// happens on this thread.
			_reader = new Thread(c_Run);
			_reader.IsBackground = true;
			_reader.Name = "SSH reader";
			_reader.Start();
		}

		#region Transport

		private void c_Identify()
		{
			byte[] ours = Encoding.ASCII.GetBytes(c_ClientId + "\r\n");
			// With WaitForServerWelcomeMessage the client sends its identification only after the
			// server's line has arrived; otherwise it sends first.
			bool wait = (_options & SshOptions.WaitForServerWelcomeMessage) != 0;
			if (!wait)
				c_SendRaw(ours, ours.Length);
			// Lines before the identification (a pre-banner) are skipped.
			string line;
			do
			{
				line = c_ReadLine();
			}
			while (!line.StartsWith("SSH-", StringComparison.Ordinal));
			_serverId = line;
			if (!line.StartsWith("SSH-2.0-", StringComparison.Ordinal) && !line.StartsWith("SSH-1.99-", StringComparison.Ordinal))
				throw new SecureShellException("The server does not support SSH version 2: " + line, null, SecureShellExceptionStatus.ProtocolError, true, "8");
			if (wait)
				c_SendRaw(ours, ours.Length);
		}

		private string c_ReadLine()
		{
			MemoryStream line = new MemoryStream();
			byte[] b = new byte[1];
			for (;;)
			{
				c_ReadFull(b, 0, 1);
				if (b[0] == '\n')
					break;
				// A line longer than 8192 bytes without a newline ends the negotiation, so an
				// endless pre-banner cannot grow the buffer without bound.
				if (line.Length > 8192)
					throw new SecureShellException("The server sent an invalid identification.", null, SecureShellExceptionStatus.ProtocolError, true, null);
				line.WriteByte(b[0]);
			}
			// The CR of the CRLF ending is trimmed here, because the loop stops on LF alone.
			return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
		}

		private void c_ReadFull(byte[] buffer, int offset, int count)
		{
			while (count > 0)
			{
				if (_deadline != 0)
				{
					long left = (_deadline - DateTime.UtcNow.Ticks) / TimeSpan.TicksPerMillisecond;
					// Poll takes microseconds: the remaining milliseconds are capped at
					// int.MaxValue / 1000 before multiplying by 1000, so the product stays within
					// int. A deadline already passed fails at once.
					if (left <= 0 || !_socket.Poll((int)Math.Min(left, int.MaxValue / 1000) * 1000, SocketSelectMode.SelectRead))
						throw new SecureShellException("The server did not answer in time.", null, SecureShellExceptionStatus.Timeout, false, null);
				}
				int n = _socket.Receive(buffer, offset, count, SocketFlags.None);
				// Receive returning 0 means the peer shut the connection; this is reported as
				// closed by the server.
				if (n <= 0)
					throw new SecureShellException("The connection was closed by the server.", null, SecureShellExceptionStatus.ConnectionClosed, true, null);
				offset += n;
				count -= n;
			}
		}

		private void c_SendRaw(byte[] data, int count)
		{
			int sent = 0;
			// Send may write fewer bytes than asked, so the loop continues from the count already
			// sent.
			while (sent < count)
				sent += _socket.Send(data, sent, count - sent, SocketFlags.None);
		}

		/// <summary>
		/// Reads one packet (RFC 4253 section 6), decrypting it and checking its MAC.
		/// </summary>
		private byte[] c_ReadPacket()
		{
			// The first block is read and decrypted alone because it holds the packet length,
			// which says how much more to read.
			int block = _blockIn;
			byte[] first = new byte[block];
			c_ReadFull(first, 0, block);
			if (_decIn != null)
				_decIn.Transform(first, 0, block);
			uint length = SshDataReader.c_UInt32(first, 0);
			// The length must cover at least the rest of the first block, stay within
			// c_MaxPacketLength and make the 4-byte length plus packet a whole number of blocks;
			// for example 28 with block 16 passes, since 32 % 16 is 0.
			if (length < block - 4 || length > c_MaxPacketLength || (length + 4) % block != 0)
				throw new SecureShellException("The server sent a packet of invalid length.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
			byte[] packet = new byte[length + 4];
			Buffer.BlockCopy(first, 0, packet, 0, block);
			// Reads only what follows the first block, which was already copied into the front of
			// packet and decrypted.
			c_ReadFull(packet, block, packet.Length - block);
			if (_decIn != null)
				_decIn.Transform(packet, block, packet.Length - block);
			if (_macIn != null)
			{
				byte[] mac = new byte[_macIn.HashSize / 8];
				c_ReadFull(mac, 0, mac.Length);
				// The MAC covers the sequence number and the plaintext packet, so it is computed
				// after decryption.
				byte[] expected = c_Mac(_macIn, _seqIn, packet, packet.Length);
				// Differences are gathered with OR over every byte instead of stopping at the
				// first mismatch, so the comparison time does not depend on where the bytes
				// differ.
				int diff = 0;
				for (int i = 0; i < mac.Length; i++)
					diff |= mac[i] ^ expected[i];
				if (diff != 0)
					throw new SecureShellException("The packet MAC is invalid.", null, SecureShellExceptionStatus.ProtocolError, false, "5");
			}
			// The incoming sequence number advances for every packet read, whatever its type.
			_seqIn++;
			// Payload length is the packet minus the length field, the padding-length byte and the
			// padding; an empty payload is refused because callers read m[0] as the type.
			int payloadLength = packet.Length - 5 - packet[4];
			if (payloadLength < 1)
				throw new SecureShellException("The server sent an invalid packet.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
			byte[] payload = new byte[payloadLength];
			Buffer.BlockCopy(packet, 5, payload, 0, payloadLength);
			return payload;
		}

		/// <summary>
		/// Writes one packet. The caller holds _sendLock.
		/// </summary>
		private void c_WritePacket(byte[] payload)
		{
			int block = _blockOut;
			// At least 4 bytes of padding must bring length field, padding byte, payload and
			// padding to a block multiple. Example: a 10-byte payload with block 16 gives 16 - 15
			// = 1, raised to 17, so the packet is 10 + 5 + 17 = 32 bytes and its length field is
			// 28.
			int padding = block - (payload.Length + 5) % block;
			if (padding < 4)
				padding += block;
			int length = payload.Length + 5 + padding;
			int macLength = _macOut == null ? 0 : _macOut.HashSize / 8;
			byte[] packet = new byte[length + macLength];
			SshDataWriter.c_PutUInt32(packet, 0, (uint)(length - 4));
			packet[4] = (byte)padding;
			Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);
			byte[] random = new byte[padding];
			c_Random.GetBytes(random);
			Buffer.BlockCopy(random, 0, packet, 5 + payload.Length, padding);
			// The MAC is taken over the unencrypted packet and placed after it; only the first
			// length bytes are encrypted, the MAC itself goes out in clear.
			if (_macOut != null)
				Buffer.BlockCopy(c_Mac(_macOut, _seqOut, packet, length), 0, packet, length, macLength);
			if (_encOut != null)
				_encOut.Transform(packet, 0, length);
			// Incremented only after a packet is built, and always under _sendLock, so the numbers
			// match the order on the wire.
			_seqOut++;
			c_SendRaw(packet, packet.Length);
		}

		private static byte[] c_Mac(HMAC mac, uint sequence, byte[] packet, int length)
		{
			byte[] seq = new byte[4];
			SshDataWriter.c_PutUInt32(seq, 0, sequence);
			// Initialize resets the HMAC so a single instance can be reused for every packet; the
			// 4-byte big-endian sequence number is hashed before the packet.
			mac.Initialize();
			mac.TransformBlock(seq, 0, 4, null, 0);
			mac.TransformFinalBlock(packet, 0, length);
			return mac.Hash;
		}

		/// <summary>
		/// Sends a packet of the connection or authentication layer; waits while keys are exchanged.
		/// </summary>
		internal void c_SendPacket(byte[] payload)
		{
			lock (_sendLock)
			{
				// Monitor.Wait releases _sendLock so the key exchange can write its own packets;
				// c_Kex or c_Fail wakes the waiters with PulseAll. A recorded error also ends the
				// wait.
				while (_kexRunning && _error == null)
				{
					if (!Monitor.Wait(_sendLock, c_WaitMs))
						throw new SecureShellException("The server did not finish the key exchange in time.", null, SecureShellExceptionStatus.Timeout, false, null);
				}
				c_ThrowIfFailed();
				try
				{
					c_WritePacket(payload);
				}
				catch (Exception e)
				{
					// Only socket and stream errors are turned into the connection's failure; any
					// other exception is passed on unchanged and does not close the connection.
					if (!(e is SocketException) && !(e is ObjectDisposedException) && !(e is IOException))
						throw;
					c_Fail(e);
					c_ThrowIfFailed();
				}
			}
		}

		/// <summary>
		/// Reads packets on the negotiating thread until one of the type wanted.
		/// </summary>
		private byte[] c_ReadTransport(byte type)
		{
			for (;;)
			{
				byte[] m = c_ReadPacket();
				if (m[0] == type)
					return m;
				if (m[0] == SSH_MSG_DISCONNECT)
					throw c_Disconnected(m);
				// Messages that may arrive at any time are skipped; anything else out of order
				// aborts the negotiation.
				if (m[0] != SSH_MSG_IGNORE && m[0] != SSH_MSG_DEBUG && m[0] != SSH_MSG_UNIMPLEMENTED && m[0] != SSH_MSG_EXT_INFO)
					throw new SecureShellException(string.Format(CultureInfo.InvariantCulture, "Unexpected message {0} from the server; expected {1}.", m[0], type), null, SecureShellExceptionStatus.ProtocolError, false, "2");
			}
		}

		private static SecureShellException c_Disconnected(byte[] m)
		{
			SshDataReader r = new SshDataReader(m, 1);
			uint reason = r.ReadUInt32();
			string description = r.ReadString(Encoding.UTF8);
			return new SecureShellException("The server closed the connection: " + description, null, SecureShellExceptionStatus.ConnectionClosed, true,
				reason.ToString(CultureInfo.InvariantCulture));
		}

		#endregion

		#region Key exchange

		private byte[] c_KexInit()
		{
			byte[] cookie = new byte[16];
			c_Random.GetBytes(cookie);
			// The same lists are offered for both directions; compression is "none" only, both
			// language lists are empty, first_kex_packet_follows is false and the reserved field
			// is 0.
			return new SshDataWriter(SSH_MSG_KEXINIT).WriteRaw(cookie)
				.WriteName(_config.KeyExchangeAlgorithms).WriteName(_config.HostKeyAlgorithms)
				.WriteName(_config.EncryptionAlgorithms).WriteName(_config.EncryptionAlgorithms)
				.WriteName(_config.MacAlgorithms).WriteName(_config.MacAlgorithms)
				.WriteName("none").WriteName("none").WriteName("").WriteName("")
				.WriteBool(false).WriteUInt32(0).ToArray();
		}

		/// <summary>
		/// The first algorithm of ours that the server also lists (RFC 4253 section 7.1).
		/// </summary>
		private static string c_Choose(string ours, string theirs, string what)
		{
			// Our names are trimmed before the lookup, the server's are not. Example: ours
			// "aes256-ctr,aes128-ctr" against theirs "aes128-ctr,aes256-ctr" chooses aes256-ctr,
			// because our order wins.
			string[] server = theirs.Split(',');
			foreach (string name in ours.Split(','))
				if (Array.IndexOf(server, name.Trim()) >= 0)
					return name.Trim();
			throw new SecureShellException(string.Format("No common {0} algorithm. The server offers: {1}", what, theirs), null,
				SecureShellExceptionStatus.ProtocolError, false, "3");
		}

		/// <summary>
		/// Runs a Diffie-Hellman key exchange: at connect (serverInit is null) or when the server
		/// sends KEXINIT (on the reader thread).
		/// </summary>
		private void c_Kex(byte[] serverInit)
		{
			byte[] clientInit = c_KexInit();
			lock (_sendLock)
			{
				// Setting the flag under the lock before writing KEXINIT keeps other senders from
				// getting packets in between.
				_kexRunning = true;
				c_WritePacket(clientInit);
			}
			if (serverInit == null)
				serverInit = c_ReadTransport(SSH_MSG_KEXINIT);
			// Offset 17 skips the message type byte and the 16-byte cookie.
			SshDataReader r = new SshDataReader(serverInit, 17);
			string kex = c_Choose(_config.KeyExchangeAlgorithms, r.ReadName(), "key exchange");
			string hostKeyAlg = c_Choose(_config.HostKeyAlgorithms, r.ReadName(), "host key");
			string encOut = c_Choose(_config.EncryptionAlgorithms, r.ReadName(), "cipher");
			string encIn = c_Choose(_config.EncryptionAlgorithms, r.ReadName(), "cipher");
			string macOut = c_Choose(_config.MacAlgorithms, r.ReadName(), "MAC");
			string macIn = c_Choose(_config.MacAlgorithms, r.ReadName(), "MAC");
			// The server must also list "none" for compression in each direction, or the exchange
			// fails.
			c_Choose("none", r.ReadName(), "compression");
			c_Choose("none", r.ReadName(), "compression");

			HashAlgorithm hash;
			BigInteger p;
			if (kex == "diffie-hellman-group16-sha512")
			{
				hash = SHA512.Create();
				p = BigInteger.Parse("0" + c_Group16, NumberStyles.HexNumber);
			}
			else if (kex == "diffie-hellman-group14-sha256")
			{
				hash = SHA256.Create();
				p = BigInteger.Parse("0" + c_Group14, NumberStyles.HexNumber);
			}
			else
				throw new SecureShellException("Unsupported key exchange " + kex + ".", null, SecureShellExceptionStatus.ProtocolError, false, "3");

			// 65 random bytes with the last one cleared: BigInteger reads little-endian two's
			// complement, so the zero top byte keeps x non-negative and at most 512 bits long.
			byte[] random = new byte[65];
			c_Random.GetBytes(random);
			random[64] = 0;
			BigInteger x = new BigInteger(random);
			BigInteger e = BigInteger.ModPow(2, x, p);
			lock (_sendLock)
				c_WritePacket(new SshDataWriter(SSH_MSG_KEXDH_INIT).WriteMPInt(e).ToArray());
			r = new SshDataReader(c_ReadTransport(SSH_MSG_KEXDH_REPLY), 1);
			byte[] hostKey = r.ReadBytes();
			BigInteger f = r.ReadMPInt();
			byte[] signature = r.ReadBytes();
			// A value of f outside 2 to p-2 is refused before any shared secret is computed from
			// it.
			if (f <= 1 || f >= p - 1)
				throw new SecureShellException("The server sent an invalid key exchange value.", null, SecureShellExceptionStatus.ProtocolError, false, "3");
			// The shared secret K is kept in mpint encoding, as both the exchange hash and key
			// derivation use it.
			byte[] k = new SshDataWriter().WriteMPInt(BigInteger.ModPow(f, x, p)).ToArray();
			// The exchange hash covers both identification strings, both KEXINIT payloads, the
			// host key blob, e, f and K, in that order.
			SshDataWriter h = new SshDataWriter().WriteName(c_ClientId).WriteName(_serverId)
				.WriteBytes(clientInit).WriteBytes(serverInit).WriteBytes(hostKey).WriteMPInt(e).WriteMPInt(f).WriteRaw(k);
			byte[] exchangeHash = hash.ComputeHash(h.ToArray());
			c_VerifyHostKey(hostKeyAlg, hostKey, signature, exchangeHash);
			if (_sessionId == null)
				_sessionId = exchangeHash;

			lock (_sendLock)
			{
				// NEWKEYS and the switch to the new outgoing keys happen under one lock, so no
				// other packet can be sent between them with the wrong keys. Letters A, C and E
				// select the client-to-server IV, key and MAC key.
				c_WritePacket(new byte[] { SSH_MSG_NEWKEYS });
				_encOut = new c_AesCtr(c_Derive(hash, k, exchangeHash, 'C', encOut), c_Derive(hash, k, exchangeHash, 'A', 16));
				_macOut = c_CreateMac(macOut, c_Derive(hash, k, exchangeHash, 'E', macOut));
				_blockOut = 16;
			}
			// Incoming keys change only after the server's NEWKEYS; letters B, D and F give the
			// server-to-client IV, key and MAC key.
			c_ReadTransport(SSH_MSG_NEWKEYS);
			_decIn = new c_AesCtr(c_Derive(hash, k, exchangeHash, 'D', encIn), c_Derive(hash, k, exchangeHash, 'B', 16));
			_macIn = c_CreateMac(macIn, c_Derive(hash, k, exchangeHash, 'F', macIn));
			_blockIn = 16;
			_cipher = string.Format("{0}, {1}, {2}/{3} out, {4}/{5} in", kex, hostKeyAlg, encOut, macOut, encIn, macIn);
			lock (_sendLock)
			{
				// Clears the flag and wakes every sender held in c_SendPacket.
				_kexRunning = false;
				Monitor.PulseAll(_sendLock);
			}
		}

		private byte[] c_Derive(HashAlgorithm hash, byte[] k, byte[] exchangeHash, char letter, string algorithm)
		{
			int length;
			switch (algorithm)
			{
				case "aes128-ctr": length = 16; break;
				case "aes192-ctr": length = 24; break;
				case "aes256-ctr": length = 32; break;
				case "hmac-sha1": length = 20; break;
				case "hmac-sha2-256": length = 32; break;
				case "hmac-sha2-512": length = 64; break;
				default:
					throw new SecureShellException("Unsupported algorithm " + algorithm + ".", null, SecureShellExceptionStatus.ProtocolError, false, "3");
			}
			// The key length comes from the algorithm name; an unknown name throws here before
			// c_CreateMac is reached.
			return c_Derive(hash, k, exchangeHash, letter, length);
		}

		/// <summary>
		/// Key derivation of RFC 4253 section 7.2: HASH(K || H || letter || session_id), extended
		/// by HASH(K || H || key so far).
		/// </summary>
		private byte[] c_Derive(HashAlgorithm hash, byte[] k, byte[] exchangeHash, char letter, int length)
		{
			// First round: HASH(K || H || letter || session_id). With SHA-256 this yields 32
			// bytes.
			byte[] key = hash.ComputeHash(new SshDataWriter().WriteRaw(k).WriteRaw(exchangeHash).WriteByte((byte)letter)
				.WriteRaw(_sessionId).ToArray());
			// Each extra round appends HASH(K || H || all key bytes so far). Example:
			// hmac-sha2-512 under SHA-256 needs 64 bytes, so one round gives 32 + 32; with SHA-512
			// the first 64 bytes suffice and aes256-ctr takes the first 32.
			while (key.Length < length)
				key = new SshDataWriter().WriteRaw(key).WriteRaw(hash.ComputeHash(new SshDataWriter().WriteRaw(k).WriteRaw(exchangeHash)
					.WriteRaw(key).ToArray())).ToArray();
			byte[] result = new byte[length];
			Buffer.BlockCopy(key, 0, result, 0, length);
			return result;
		}

		private static HMAC c_CreateMac(string algorithm, byte[] key)
		{
			switch (algorithm)
			{
				case "hmac-sha1": return new HMACSHA1(key);
				case "hmac-sha2-256": return new HMACSHA256(key);
				// Only hmac-sha2-512 reaches the default, because c_Derive is evaluated as the
				// argument first and throws for any other name.
				default: return new HMACSHA512(key);
			}
		}

		/// <summary>
		/// Checks the server's signature of the exchange hash with its RSA host key. At connect
		/// HostKeyVerifying decides whether the key is trusted; later exchanges must bring the same key.
		/// </summary>
		private void c_VerifyHostKey(string algorithm, byte[] hostKey, byte[] signatureBlob, byte[] exchangeHash)
		{
			SshDataReader r = new SshDataReader(hostKey, 0);
			// The host key blob must be "ssh-rsa" followed by the exponent and the modulus.
			if (r.ReadName() != "ssh-rsa")
				throw new SecureShellException("The server sent a host key of another type than RSA.", null, SecureShellExceptionStatus.ProtocolError, false, "3");
			RSAParameters parameters = new RSAParameters();
			parameters.Exponent = c_AEA.c_BFA(r.ReadBytes());
			parameters.Modulus = c_AEA.c_BFA(r.ReadBytes());
			r = new SshDataReader(signatureBlob, 0);
			string signatureAlg = r.ReadName();
			byte[] signature = r.ReadBytes();
			bool sha512 = algorithm == "rsa-sha2-512";
			// The signature blob must name exactly the negotiated algorithm, and only rsa-sha2-512
			// or rsa-sha2-256 are accepted.
			if (signatureAlg != algorithm || (!sha512 && algorithm != "rsa-sha2-256"))
				throw new SecureShellException("The server signed with " + signatureAlg + " instead of " + algorithm + ".", null, SecureShellExceptionStatus.ProtocolError, false, "3");
			// A signature shorter than the modulus is left-padded with zeros.
			if (signature.Length < parameters.Modulus.Length)
			{
				byte[] padded = new byte[parameters.Modulus.Length];
				Buffer.BlockCopy(signature, 0, padded, padded.Length - signature.Length, signature.Length);
				signature = padded;
			}
			bool valid;
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(parameters);
				HashAlgorithm hash = sha512 ? (HashAlgorithm)SHA512.Create() : SHA256.Create();
				// The server signs the hash of the exchange hash, so H is hashed once more before
				// the PKCS#1 check.
				valid = rsa.VerifyHash(hash.ComputeHash(exchangeHash), CryptoConfig.MapNameToOID(sha512 ? "SHA512" : "SHA256"), signature);
			}
			if (!valid)
				throw new SecureShellException("The host key signature is invalid.", null, SecureShellExceptionStatus.ProtocolError, false, "3");

			if (_hostKey != null)
			{
				// On a re-exchange the blob must match the first accepted key byte for byte; the
				// event is not raised again.
				if (Convert.ToBase64String(_hostKey) != Convert.ToBase64String(hostKey))
					throw new SecureShellException("The server's host key changed during a key re-exchange.", null, SecureShellExceptionStatus.HostKeyRejected, false, "9");
				return;
			}
			// The fingerprint is the base64 SHA-256 of the key blob with its "=" padding removed.
			_fingerprint = "SHA256:" + Convert.ToBase64String(SHA256.Create().ComputeHash(hostKey)).TrimEnd('=');
			HostKeyVerifyingEventArgs args = new HostKeyVerifyingEventArgs(_fingerprint);
			EventHandler<HostKeyVerifyingEventArgs> handler = HostKeyVerifying;
			if (handler != null)
				c_Raise(delegate { handler(this, args); });
			else
				args.Accept = false;
			if (!args.Accept)
			{
				// A DISCONNECT with reason 9 is sent under the new keys' absence, before the
				// exception ends the negotiation.
				lock (_sendLock)
					c_WritePacket(new SshDataWriter(SSH_MSG_DISCONNECT).WriteUInt32(9).WriteName("Host key not accepted").WriteName("").ToArray());
				throw new SecureShellException("The server's host key was rejected.", null, SecureShellExceptionStatus.HostKeyRejected, false, "9");
			}
			_hostKey = hostKey;
		}

		#endregion

		#region Reader thread

		private void c_Run()
		{
			try
			{
				for (;;)
				{
					byte[] m = c_ReadPacket();
					byte type = m[0];
					// A DISCONNECT from the server ends the loop through the catch below, which
					// records it as the connection's error.
					if (type == SSH_MSG_DISCONNECT)
						throw c_Disconnected(m);
					// A server KEXINIT runs the whole re-exchange on this thread, which reads the
					// replies itself through c_ReadTransport.
					if (type == SSH_MSG_KEXINIT)
						c_Kex(m);
					else if (type == SSH_MSG_GLOBAL_REQUEST)
					{
						SshDataReader r = new SshDataReader(m, 1);
						r.ReadName();
						// Only requests with want_reply set get an answer; this client refuses
						// every global request.
						if (r.ReadBool())
							c_SendPacket(new byte[] { SSH_MSG_REQUEST_FAILURE });
					}
					else if (type == SSH_MSG_CHANNEL_OPEN)
					{
						SshDataReader r = new SshDataReader(m, 1);
						r.ReadName();
						// Server-initiated channels are refused with reason 1, echoing the
						// sender's channel number read after the type name.
						c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_OPEN_FAILURE).WriteUInt32(r.ReadUInt32()).WriteUInt32(1)
							.WriteName("Channels are not accepted.").WriteName("").ToArray());
					}
					else if (type >= 91 && type <= 100)
					{
						SecureShellChannel channel;
						lock (_channels)
							_channels.TryGetValue(SshDataReader.c_UInt32(m, 1), out channel);
						if (channel != null)
							channel.c_Handle(m);
					}
					else if (type >= SSH_MSG_USERAUTH_REQUEST && type < SSH_MSG_GLOBAL_REQUEST)
					{
						lock (_sync)
						{
							_inbox.Enqueue(m);
							Monitor.PulseAll(_sync);
						}
					}
				}
			}
			catch (Exception e)
			{
				c_Fail(e);
			}
		}

		/// <summary>
		/// Ends the connection after an error: closes the socket and wakes every waiter, who then
		/// throws the first error.
		/// </summary>
		private void c_Fail(Exception e)
		{
			lock (_sync)
			{
				// Only the first error is stored; later calls still wake waiters and close the
				// socket again.
				if (_error == null)
				{
					SecureShellException error = e as SecureShellException;
					if (error == null)
					{
						SocketException se = e as SocketException;
						error = new SecureShellException(se != null ? c_N5.c_JGD(se) : "The connection was closed: " + e.Message, e,
							SecureShellExceptionStatus.ConnectionClosed, false, null);
					}
					_error = error;
				}
				Monitor.PulseAll(_sync);
			}
			try
			{
				// Closing the socket makes a blocking Receive on the reader thread fail, which
				// ends c_Run.
				_socket.Close();
			}
			catch (Exception)
			{
			}
			// The channels are copied under the lock and notified outside it, so c_Closed can call
			// back into c_Remove without deadlocking.
			SecureShellChannel[] channels;
			lock (_channels)
			{
				channels = new SecureShellChannel[_channels.Count];
				_channels.Values.CopyTo(channels, 0);
			}
			foreach (SecureShellChannel channel in channels)
				channel.c_Closed();
			// TryEnter waits at most a second, so c_Fail does not hang when another thread holds
			// _sendLock; a sender blocked in Monitor.Wait then sees the error.
			if (Monitor.TryEnter(_sendLock, 1000))
			{
				Monitor.PulseAll(_sendLock);
				Monitor.Exit(_sendLock);
			}
		}

		internal void c_ThrowIfFailed()
		{
			SecureShellException e = _error;
			if (e != null)
				throw new SecureShellException(e.Message, e, e.Status, (bool)e.Data["SshRemote"], e.ProtocolCode);
		}

		internal void c_Remove(SecureShellChannel channel)
		{
			lock (_channels)
				_channels.Remove(channel.c_LocalId);
		}

		/// <summary>
		/// Raises an event through the caller's synchronization context when InvokeFromCurrentThreads
		/// asks for it (as FileSystem does), else on this thread.
		/// </summary>
		private void c_Raise(SendOrPostCallback callback)
		{
			AsyncOperation op = _asyncOp;
			// The callback runs inline when no marshalling is asked for, no AsyncOperation is set
			// or the caller is already on its context.
			if (!_invokeFromCurrentThreads || op == null || op.SynchronizationContext == SynchronizationContext.Current)
			{
				callback(null);
				return;
			}
			Exception error = null;
			// Send blocks until the handler has run on the context's thread; its exception is
			// caught there and rethrown here on the calling thread.
			op.SynchronizationContext.Send(delegate(object state)
			{
				try
				{
					callback(state);
				}
				catch (Exception e)
				{
					error = e;
				}
			}, null);
			if (error != null)
				throw error;
		}

		#endregion

		#region Authentication

		private byte[] c_WaitMessage()
		{
			lock (_sync)
			{
				// The stored error is checked before each wait, so a failure raised while waiting
				// ends the loop after the PulseAll from c_Fail.
				while (_inbox.Count == 0)
				{
					c_ThrowIfFailed();
					if (!Monitor.Wait(_sync, c_WaitMs))
						throw new SecureShellException("The server did not answer in time.", null, SecureShellExceptionStatus.Timeout, false, null);
				}
				return _inbox.Dequeue();
			}
		}

		/// <summary>
		/// Waits for the server's answer to an authentication request, raising Banner on the way;
		/// SUCCESS marks the connection authenticated.
		/// </summary>
		private byte[] c_WaitAuthReply(string userName)
		{
			for (;;)
			{
				byte[] m = c_WaitMessage();
				if (m[0] == SSH_MSG_USERAUTH_BANNER)
				{
					BannerEventArgs args = new BannerEventArgs(new SshDataReader(m, 1).ReadString(_encoding));
					EventHandler<BannerEventArgs> handler = Banner;
					if (handler != null)
						c_Raise(delegate { handler(this, args); });
					// Banners do not answer a request, so the loop goes on to the next message.
					continue;
				}
				if (m[0] == SSH_MSG_USERAUTH_SUCCESS)
				{
					_userName = userName;
					_authenticated = true;
				}
				return m;
			}
		}

		private void c_CheckNegotiated()
		{
			c_ThrowIfFailed();
			if (_reader == null)
				throw new InvalidOperationException("The connection has not been negotiated.");
		}

		private SshDataWriter c_AuthRequest(string userName, string method)
		{
			return new SshDataWriter(SSH_MSG_USERAUTH_REQUEST).WriteString(userName, _encoding).WriteName("ssh-connection").WriteName(method);
		}

		private static bool c_Allows(string methods, string method)
		{
			return Array.IndexOf(methods.Split(','), method) >= 0;
		}

		/// <summary>
		/// Authenticates with GSSAPI credentials, a private key, a password and keyboard-interactive, as the
		/// server allows. With GSSAPI credentials "gssapi-with-mic" comes first; with no user name given, the
		/// user is that of the credentials, else the user part of the ticket's principal. The key is tried
		/// before the password unless Options has TryPasswordFirst. Password prompts of keyboard-interactive
		/// are answered with the password unless a handler answers.
		/// </summary>
		public void Authenticate(string userName, string password, SecureShellPrivateKey privateKey, SecureShellGssApiCredentials credentials,
			bool flag, KeyboardInteractiveAuthenticationEventHandler handler, AsyncOperation asyncOp)
		{
			c_CheckNegotiated();
			if (asyncOp != null)
				_asyncOp = asyncOp;
			bool triedPassword = false, triedKeyboard = false;
			bool triedGssApi = false;
			if (credentials != null && string.IsNullOrEmpty(userName))
				userName = c_GssApiUserName(credentials);
			int keyTries = 0;
			string method = "none";
			int changeRounds = 0;
			// The "none" request yields a FAILURE that lists the methods the server allows; every
			// later choice depends on that list.
			c_SendPacket(c_AuthRequest(userName, method).ToArray());
			for (;;)
			{
				byte[] m = c_WaitAuthReply(userName);
				SshDataReader r = new SshDataReader(m, 1);
				switch (m[0])
				{
					case SSH_MSG_USERAUTH_SUCCESS:
						return;

					case SSH_MSG_USERAUTH_FAILURE:
						string methods = r.ReadName();
						// GSSAPI is tried once and first; c_GssApi runs its own exchange and
						// leaves the final SUCCESS or FAILURE to the next pass of this loop.
						if (credentials != null && !triedGssApi && c_Allows(methods, "gssapi-with-mic"))
						{
							triedGssApi = true;
							method = "gssapi-with-mic";
							c_GssApi(userName, credentials);
						}
						else if (privateKey != null && keyTries < 2 && c_Allows(methods, "publickey") && (triedPassword || password == null
							|| (_options & SshOptions.TryPasswordFirst) == 0 || !c_Allows(methods, "password")))
						{
							method = "publickey";
							c_SendPacket(c_PublicKeyRequest(userName, privateKey, keyTries++ == 0 ? "rsa-sha2-512" : "rsa-sha2-256"));
						}
						else if (password != null && !triedPassword && c_Allows(methods, "password"))
						{
							triedPassword = true;
							method = "password";
							c_SendPacket(c_AuthRequest(userName, method).WriteBool(false).WriteString(password, _encoding).ToArray());
						}
						else if (!triedKeyboard && c_Allows(methods, "keyboard-interactive")
							&& (handler != null || KeyboardInteractiveAuthentication != null || (password != null && !triedPassword)))
						{
							triedKeyboard = true;
							method = "keyboard-interactive";
							c_SendPacket(c_AuthRequest(userName, method).WriteName("").WriteName("").ToArray());
						}
						else
							throw new SecureShellException("Authentication failed. The server allows: " + methods, null,
								SecureShellExceptionStatus.AuthenticationFailed, true, "14");
						// Each branch sends exactly one request; the next iteration reads its
						// reply.
						break;

					case SSH_MSG_USERAUTH_60:
						if (method == "password")
						{
							// The flag passed is true from the second change request on, when the
							// server has refused a previous new password.
							PasswordChangeRequestEventArgs args = new PasswordChangeRequestEventArgs(changeRounds++ > 0);
							EventHandler<PasswordChangeRequestEventArgs> changeHandler = PasswordChangeRequest;
							if (changeHandler != null)
								c_Raise(delegate { changeHandler(this, args); });
							// With no handler NewPassword stays null, so the change is treated as
							// cancelled.
							if (args.Cancel || args.NewPassword == null)
								throw new SecureShellException("The password change was cancelled.", null, SecureShellExceptionStatus.AuthenticationFailed, false, "13");
							c_SendPacket(c_AuthRequest(userName, method).WriteBool(true).WriteString(password, _encoding)
								.WriteString(args.NewPassword, _encoding).ToArray());
							// The new password replaces the old one for any later request in this
							// loop, such as a further change request.
							password = args.NewPassword;
						}
						else if (method == "keyboard-interactive")
							c_SendPacket(c_Answer(r, password, handler));
						else
							throw new SecureShellException("Unexpected message 60 from the server.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
						break;
				}
			}
		}

		internal void c_JVD(string userName, string password, SecureShellPrivateKey privateKey, SecureShellGssApiCredentials credentials,
			bool flag, KeyboardInteractiveAuthenticationEventHandler handler, AsyncOperation asyncOp)
		{
			Authenticate(userName, password, privateKey, credentials, flag, handler, asyncOp);
		}

		/// <summary>
		/// Answers SSH_MSG_USERAUTH_INFO_REQUEST (RFC 4256) through the handler or the event.
		/// </summary>
		private byte[] c_Answer(SshDataReader r, string password, KeyboardInteractiveAuthenticationEventHandler handler)
		{
			// The name, the instruction and the language tag are skipped.
			r.ReadBytes();
			r.ReadBytes();
			r.ReadBytes();
			// The prompt count comes from the server and sizes both arrays; each prompt is
			// followed by its echo flag.
			int count = (int)r.ReadUInt32();
			string[] prompts = new string[count];
			bool[] echo = new bool[count];
			for (int i = 0; i < count; i++)
			{
				prompts[i] = r.ReadString(_encoding);
				echo[i] = r.ReadBool();
			}
			KeyboardInteractiveAuthenticationEventArgs args = new KeyboardInteractiveAuthenticationEventArgs(prompts);
			if (count > 0)
			{
				// The handler passed to Authenticate takes precedence over the
				// KeyboardInteractiveAuthentication event.
				KeyboardInteractiveAuthenticationEventHandler h = handler ?? KeyboardInteractiveAuthentication;
				if (h != null)
					c_Raise(delegate { h(this, args); });
				if (args.Cancel)
					throw new SecureShellException("Keyboard-interactive authentication was cancelled.", null, SecureShellExceptionStatus.AuthenticationFailed, false, "13");
				// Without a handler, or when it sets Ignored, every hidden prompt still unanswered
				// gets the password; echoed prompts keep their response.
				if (h == null || args.Ignored)
					for (int i = 0; i < count; i++)
						if (!echo[i] && args.Responses[i] == null)
							args.Responses[i] = password;
			}
			SshDataWriter w = new SshDataWriter(SSH_MSG_USERAUTH_INFO_RESPONSE).WriteUInt32((uint)count);
			// A null response is written as an empty string, because WriteString replaces null
			// with string.Empty.
			foreach (string response in args.Responses)
				w.WriteString(response, _encoding);
			return w.ToArray();
		}

		/// <summary>
		/// A signed "publickey" request (RFC 4252 section 7): the signature covers the session id and
		/// the request, made with rsa-sha2-512 or rsa-sha2-256 (RFC 8332). The server that takes only
		/// one of them fails the other, and the loop then tries the second. Leading zero bytes of the
		/// signature are dropped unless Options has EnableSignaturePadding.
		/// </summary>
		private byte[] c_PublicKeyRequest(string userName, SecureShellPrivateKey privateKey, string algorithm)
		{
			SshDataWriter request = c_AuthRequest(userName, "publickey").WriteBool(true).WriteName(algorithm).WriteBytes(privateKey.c_PublicBlob());
			// The signed data is the session id as a length-prefixed string followed by the raw
			// request bytes, which already end with the public key blob.
			byte[] signature = privateKey.c_Sign(new SshDataWriter().WriteBytes(_sessionId).WriteRaw(request.ToArray()).ToArray(), algorithm == "rsa-sha2-512");
			if ((_options & SshOptions.EnableSignaturePadding) == 0)
				signature = c_AEA.c_BFA(signature);
			// The signature blob appended to the request is itself a string holding the algorithm
			// name and the signature.
			return request.WriteBytes(new SshDataWriter().WriteName(algorithm).WriteBytes(signature).ToArray()).ToArray();
		}

		/// <summary>
		/// Changes the password with a "password" request whose change flag is set (RFC 4252 section 8).
		/// </summary>
		public SecureShellChangePasswordResult ChangePassword(string userName, string oldPassword, string newPassword)
		{
			c_CheckNegotiated();
			c_SendPacket(c_AuthRequest(userName, "password").WriteBool(true).WriteString(oldPassword, _encoding)
				.WriteString(newPassword, _encoding).ToArray());
			byte[] m = c_WaitAuthReply(userName);
			// SUCCESS also marks the connection authenticated under userName, through
			// c_WaitAuthReply.
			if (m[0] == SSH_MSG_USERAUTH_SUCCESS)
				return SecureShellChangePasswordResult.Success;
			if (m[0] == SSH_MSG_USERAUTH_60)
				return SecureShellChangePasswordResult.ChangeRequested;
			SshDataReader r = new SshDataReader(m, 1);
			r.ReadName();
			// A FAILURE carries the method list and then the partial-success flag, which decides
			// between PartialSuccess and Failure.
			return r.ReadBool() ? SecureShellChangePasswordResult.PartialSuccess : SecureShellChangePasswordResult.Failure;
		}

		#endregion

		#region Channels

		/// <summary>
		/// Opens a channel with the initial window given and waits for the server to confirm it.
		/// </summary>
		public SecureShellChannel OpenChannel(SecureShellChannelType type, int windowSize)
		{
			c_CheckNegotiated();
			SecureShellChannel channel;
			lock (_channels)
			{
				// The channel is registered before c_Open sends anything, so the reader thread can
				// route the server's confirmation to it.
				channel = new SecureShellChannel(this, _nextChannel++, windowSize);
				_channels.Add(channel.c_LocalId, channel);
			}
			channel.c_Open("session");
			return channel;
		}

		public SecureShellChannel OpenSession()
		{
			// 0x20000 is a 131072-byte initial window.
			return OpenChannel(SecureShellChannelType.Session, 0x20000);
		}

		/// <summary>
		/// Sends keepalive@openssh.com; the server's answer is read and dropped by the reader thread.
		/// </summary>
		public void KeepAlive()
		{
			c_CheckNegotiated();
			// want_reply is true; the answer has a type outside every range c_Run dispatches, so
			// it is dropped.
			c_SendPacket(new SshDataWriter(SSH_MSG_GLOBAL_REQUEST).WriteName("keepalive@openssh.com").WriteBool(true).ToArray());
		}

		#endregion

		/// <summary>
		/// Tells the server that the application closes the connection (reason 11), then closes it.
		/// </summary>
		public void Disconnect()
		{
			// The DISCONNECT is only sent on a negotiated connection that has not failed; a send
			// error is ignored and the socket is closed anyway.
			if (_error == null && _serverId != null)
			{
				try
				{
					c_SendPacket(new SshDataWriter(SSH_MSG_DISCONNECT).WriteUInt32(11).WriteName("Closed by the application").WriteName("").ToArray());
				}
				catch (SecureShellException)
				{
				}
			}
			Dispose();
		}

		public void Dispose()
		{
			// Because c_Fail keeps only the first error, a Dispose after a failure leaves that
			// failure as the one reported.
			c_Fail(new SecureShellException("The connection has been closed.", null, SecureShellExceptionStatus.ConnectionClosed, false, null));
		}

		#region GSSAPI authentication

		/// <summary>
		/// 61 shares its value with SSH_MSG_USERAUTH_INFO_RESPONSE, as 60 does; the meaning depends
		/// on the method in progress.
		/// </summary>
		private const byte SSH_MSG_USERAUTH_GSSAPI_TOKEN = 61;
		private const byte SSH_MSG_USERAUTH_GSSAPI_ERROR = 64;
		private const byte SSH_MSG_USERAUTH_GSSAPI_ERRTOK = 65;
		private const byte SSH_MSG_USERAUTH_GSSAPI_MIC = 66;

		/// <summary>
		/// The user of GSSAPI credentials: their UserName, else the user part of the principal whose
		/// ticket is in the current ticket cache.
		/// </summary>
		private static string c_GssApiUserName(SecureShellGssApiCredentials credentials)
		{
			if (!string.IsNullOrEmpty(credentials.UserName))
				return credentials.UserName;
			using (GssApi gss = new GssApi(null, credentials.Password))
			{
				string principal = gss.Principal;
				// The realm after the last '@' is dropped: "user@REALM" gives "user", and a
				// principal without '@' is used whole.
				int at = principal.LastIndexOf('@');
				return at < 0 ? principal : principal.Substring(0, at);
			}
		}

		/// <summary>
		/// "gssapi-with-mic" (RFC 4462 section 3): offers the Kerberos 5 mechanism, exchanges context
		/// tokens until the context is established, then sends the MIC over the session id and the
		/// request (section 3.5). The server's final SUCCESS or FAILURE is left to Authenticate; a
		/// FAILURE before it, or an error of the local GSS-API library, ends in an exception.
		/// </summary>
		private void c_GssApi(string userName, SecureShellGssApiCredentials credentials)
		{
			using (GssApi gss = new GssApi(credentials.UserName, credentials.Password))
			{
				// The first token is made before the request, so that a ticket the KDC refuses is reported
				// before the server waits for a token.
				byte[] token = gss.InitContext(credentials.TargetName, new byte[0]);
				// The request offers a single mechanism: a count of 1 followed by the Kerberos 5
				// OID.
				c_SendPacket(c_AuthRequest(userName, "gssapi-with-mic").WriteUInt32(1).WriteBytes(GssApi.c_Krb5Oid).ToArray());
				SecureShellException error = null;
				for (;;)
				{
					byte[] m = c_WaitAuthReply(userName);
					SshDataReader r = new SshDataReader(m, 1);
					switch (m[0])
					{
						case SSH_MSG_USERAUTH_60: // SSH_MSG_USERAUTH_GSSAPI_RESPONSE: the server takes Kerberos 5
							break;
						case SSH_MSG_USERAUTH_GSSAPI_TOKEN:
							token = gss.InitContext(credentials.TargetName, r.ReadBytes());
							break;
						case SSH_MSG_USERAUTH_GSSAPI_ERRTOK:
							// The library reads the server's error from its token; the server's FAILURE follows.
							try
							{
								gss.InitContext(credentials.TargetName, r.ReadBytes());
							}
							catch (SecureShellException e)
							{
								error = e;
							}
							// The error is kept and reported when the FAILURE arrives; no token is
							// sent back for it.
							continue;
						case SSH_MSG_USERAUTH_GSSAPI_ERROR:
							r.ReadUInt32();
							r.ReadUInt32();
							error = new SecureShellException("GSSAPI authentication failed: " + r.ReadString(_encoding), null,
								SecureShellExceptionStatus.AuthenticationFailed, true, "14");
							continue;
						case SSH_MSG_USERAUTH_FAILURE:
							// A stored library or server error takes precedence over the generic
							// message built from the method list.
							throw error ?? new SecureShellException("GSSAPI authentication failed. The server allows: " + r.ReadName(), null,
								SecureShellExceptionStatus.AuthenticationFailed, true, "14");
						default:
							throw new SecureShellException("Unexpected message " + m[0] + " from the server.", null,
								SecureShellExceptionStatus.ProtocolError, false, "2");
					}
					// The pending token is sent once, either the first one made before the request
					// or the one just computed from the server's token.
					if (token.Length > 0)
						c_SendPacket(new SshDataWriter(SSH_MSG_USERAUTH_GSSAPI_TOKEN).WriteBytes(token).ToArray());
					// The token is cleared so that a later message that brings no new token does
					// not send it again.
					token = new byte[0];
					// Once the context is complete the loop ends, even right after the first
					// token.
					if (gss.IsComplete)
						break;
				}
				// The MIC covers the session id as a string followed by the request header with
				// user, service and method and no further fields.
				byte[] signed = c_AuthRequest(userName, "gssapi-with-mic").ToArray();
				byte[] mic = gss.GetMic(new SshDataWriter().WriteBytes(_sessionId).WriteRaw(signed).ToArray());
				c_SendPacket(new SshDataWriter(SSH_MSG_USERAUTH_GSSAPI_MIC).WriteBytes(mic).ToArray());
			}
		}

		#endregion
	}

	/// <summary>
	/// AES in counter mode (RFC 4344), built from the ECB transform. Packets are whole blocks.
	/// </summary>
	internal sealed class c_AesCtr
	{
		private readonly ICryptoTransform _aes;
		private readonly byte[] _counter;

		internal c_AesCtr(byte[] key, byte[] iv)
		{
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			// ECB applies AES to each counter block alone; the zero IV is ignored in that mode.
			_aes = aes.CreateEncryptor(key, new byte[16]);
			_counter = iv;
		}

		internal void Transform(byte[] buffer, int offset, int count)
		{
			byte[] counters = new byte[count];
			// One counter block is produced per 16 bytes, so count must be a multiple of 16; the
			// packet length checks keep it so.
			for (int i = 0; i < count; i += 16)
			{
				Buffer.BlockCopy(_counter, 0, counters, i, 16);
				// Big-endian increment with carry: a counter ending in 00 FF becomes 01 00. The IV
				// array passed in is advanced in place.
				for (int j = 15; j >= 0 && ++_counter[j] == 0; j--)
				{
				}
			}
			byte[] stream = new byte[count];
			// The keystream is the encrypted counters; XOR with it both encrypts and decrypts.
			_aes.TransformBlock(counters, 0, count, stream, 0);
			for (int i = 0; i < count; i++)
				buffer[offset + i] ^= stream[i];
		}
	}

	/// <summary>
	/// Builds an SSH message (RFC 4251 section 5 data types).
	/// </summary>
	internal sealed class SshDataWriter
	{
		private readonly MemoryStream _stream = new MemoryStream();

		public SshDataWriter()
		{
		}

		public SshDataWriter(byte type)
		{
			_stream.WriteByte(type);
		}

		internal static void c_PutUInt32(byte[] buffer, int offset, uint value)
		{
			buffer[offset] = (byte)(value >> 24);
			buffer[offset + 1] = (byte)(value >> 16);
			buffer[offset + 2] = (byte)(value >> 8);
			buffer[offset + 3] = (byte)value;
		}

		public SshDataWriter WriteByte(byte value)
		{
			_stream.WriteByte(value);
			return this;
		}

		public SshDataWriter WriteBool(bool value)
		{
			_stream.WriteByte(value ? (byte)1 : (byte)0);
			return this;
		}

		public SshDataWriter WriteUInt32(uint value)
		{
			byte[] b = new byte[4];
			c_PutUInt32(b, 0, value);
			_stream.Write(b, 0, 4);
			return this;
		}

		public SshDataWriter WriteRaw(byte[] value)
		{
			_stream.Write(value, 0, value.Length);
			return this;
		}

		public SshDataWriter WriteBytes(byte[] value)
		{
			return WriteBytes(value, 0, value.Length);
		}

		public SshDataWriter WriteBytes(byte[] value, int offset, int count)
		{
			WriteUInt32((uint)count);
			_stream.Write(value, offset, count);
			return this;
		}

		public SshDataWriter WriteName(string value)
		{
			// Algorithm names are ASCII; user data goes through WriteString with the connection's
			// encoding.
			return WriteBytes(Encoding.ASCII.GetBytes(value));
		}

		public SshDataWriter WriteString(string value, Encoding encoding)
		{
			return WriteBytes(encoding.GetBytes(value ?? string.Empty));
		}

		public SshDataWriter WriteMPInt(BigInteger value)
		{
			// Zero is written as an empty mpint, a length of 0 with no bytes.
			if (value.IsZero)
				return WriteUInt32(0);
			// ToByteArray is little-endian two's complement with a sign byte when needed, so
			// reversing gives the big-endian mpint. Example: 128 gives {0x80, 0x00}, written as 00
			// 80 with length 2.
			byte[] b = value.ToByteArray();
			Array.Reverse(b);
			return WriteBytes(b);
		}

		public byte[] ToArray()
		{
			return _stream.ToArray();
		}
	}

	/// <summary>
	/// Reads the fields of an SSH message.
	/// </summary>
	internal sealed class SshDataReader
	{
		private readonly byte[] _data;
		private int _position;

		public SshDataReader(byte[] data, int position)
		{
			_data = data;
			_position = position;
		}

		internal static uint c_UInt32(byte[] buffer, int offset)
		{
			// Big-endian: the first byte is the most significant.
			return (uint)(buffer[offset] << 24 | buffer[offset + 1] << 16 | buffer[offset + 2] << 8 | buffer[offset + 3]);
		}

		public bool ReadBool()
		{
			if (_position >= _data.Length)
				throw new SecureShellException("The server sent a truncated message.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
			return _data[_position++] != 0;
		}

		public uint ReadUInt32()
		{
			if (_position + 4 > _data.Length)
				throw new SecureShellException("The server sent a truncated message.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
			uint value = c_UInt32(_data, _position);
			_position += 4;
			return value;
		}

		public byte[] ReadBytes()
		{
			uint length = ReadUInt32();
			// The length is checked against the bytes left before allocating, so a corrupt length
			// cannot cause a huge allocation.
			if (length > _data.Length - _position)
				throw new SecureShellException("The server sent a truncated message.", null, SecureShellExceptionStatus.ProtocolError, false, "2");
			byte[] value = new byte[length];
			Buffer.BlockCopy(_data, _position, value, 0, (int)length);
			_position += (int)length;
			return value;
		}

		public string ReadName()
		{
			return Encoding.ASCII.GetString(ReadBytes());
		}

		public string ReadString(Encoding encoding)
		{
			return encoding.GetString(ReadBytes());
		}

		public BigInteger ReadMPInt()
		{
			byte[] b = ReadBytes();
			// The bytes are reversed into little-endian order with an extra zero high byte, so the
			// result is never negative: {0x80} reads as 128, not -128.
			byte[] le = new byte[b.Length + 1];
			for (int i = 0; i < b.Length; i++)
				le[i] = b[b.Length - 1 - i];
			return new BigInteger(le);
		}
	}
}
