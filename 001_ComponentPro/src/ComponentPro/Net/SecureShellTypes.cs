using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ComponentPro.Security.Cryptography.Pkcs;
using Konscious.Security.Cryptography;

namespace ComponentPro.Net
{
	public enum NetworkExceptionStatus
	{
		UnknownError = 0,
	}

	public enum SecureShellExceptionStatus
	{
		UnknownError = 0,
		ProtocolError = 1,
		ConnectionClosed = 2,
		Timeout = 3,
		AuthenticationFailed = 4,
		HostKeyRejected = 5,
		OperationFailed = 6,
	}

	/// <summary>
	/// An SSH transport, authentication or channel error. ProtocolCode holds the SSH disconnect
	/// reason as a string; Data["SshRemote"] is always a bool: true when the server reported the error.
	/// </summary>
	[Serializable]
	public class SecureShellException : NetworkException
	{
		internal SecureShellException(string message, Exception innerException, SecureShellExceptionStatus status, bool remote, string protocolCode)
			: base(message, innerException)
		{
			Data["SshStatus"] = status;
			Data["SshRemote"] = remote;
			if (protocolCode != null)
				ProtocolCode = protocolCode;
		}

		protected SecureShellException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}

		public new SecureShellExceptionStatus Status
		{
			get
			{
				object status = Data["SshStatus"];
				return status is SecureShellExceptionStatus ? (SecureShellExceptionStatus)status : SecureShellExceptionStatus.UnknownError;
			}
		}

		/// <summary>
		/// True when the connection cannot be used after this error.
		/// </summary>
		public bool IsIrreversible
		{
			get
			{
				SecureShellExceptionStatus status = Status;
				return status == SecureShellExceptionStatus.ConnectionClosed || status == SecureShellExceptionStatus.ProtocolError
					|| status == SecureShellExceptionStatus.Timeout || status == SecureShellExceptionStatus.HostKeyRejected
					|| status == SecureShellExceptionStatus.UnknownError;
			}
		}

		internal bool c_W5C { get { return IsIrreversible; } }
	}

	[Flags]
	public enum SshOptions
	{
		None = 0,
		WaitForServerWelcomeMessage = 1,
		TryPasswordFirst = 2,
		PostponeChannelClose = 4,
		EnableSignaturePadding = 8,
	}

	public enum SecureShellChangePasswordResult
	{
		Success = 0,
		Failure = 1,
		PartialSuccess = 2,
		ChangeRequested = 3,
	}

	public enum SecureShellChannelType
	{
		Session = 0,
	}

	public enum SecureShellChannelState
	{
		Opening = 0,
		Connected = 1,
		Closing = 2,
		Closed = 3,
	}

	/// <summary>
	/// Algorithm preferences sent in KEXINIT, most preferred first, as comma-separated SSH names.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class SecureShellConfig
	{
		private string _kex = "diffie-hellman-group16-sha512,diffie-hellman-group14-sha256";
		private string _hostKey = "rsa-sha2-512,rsa-sha2-256";
		private string _cipher = "aes256-ctr,aes192-ctr,aes128-ctr";
		private string _mac = "hmac-sha2-256,hmac-sha2-512,hmac-sha1";

		[Description("Key exchange algorithms, most preferred first.")]
		public string KeyExchangeAlgorithms { get { return _kex; } set { _kex = value; } }

		[Description("Host key algorithms, most preferred first.")]
		public string HostKeyAlgorithms { get { return _hostKey; } set { _hostKey = value; } }

		[Description("Encryption algorithms, most preferred first.")]
		public string EncryptionAlgorithms { get { return _cipher; } set { _cipher = value; } }

		[Description("MAC algorithms, most preferred first.")]
		public string MacAlgorithms { get { return _mac; } set { _mac = value; } }
	}

	public interface ISecureShellClient
	{
		SecureShellConnection Connection { get; }
		bool IsAuthenticated { get; }
	}

	/// <summary>
	/// An RSA private key for public-key authentication, read from a PuTTY key file (version 2 or
	/// 3), a PEM "RSA PRIVATE KEY" (PKCS #1, plain or encrypted as its
	/// DEK-Info header says) or a PEM "PRIVATE KEY" / "ENCRYPTED PRIVATE KEY" (PKCS #8, PBES2 with
	/// PBKDF2). A wrong passphrase or a file of another kind throws a SecureShellException.
	/// </summary>
	public class SecureShellPrivateKey
	{
		private const string c_Pbes2 = "1.2.840.113549.1.5.13";
		private const string c_Pbkdf2 = "1.2.840.113549.1.5.12";
		private const string c_RsaEncryption = "1.2.840.113549.1.1.1";

		// Each cipher by its DEK-Info name, then by its PKCS #5 object identifier.
		private static readonly string[] c_Ciphers =
		{
			"AES-128-CBC", "2.16.840.1.101.3.4.1.2", "AES-192-CBC", "2.16.840.1.101.3.4.1.22",
			"AES-256-CBC", "2.16.840.1.101.3.4.1.42", "DES-EDE3-CBC", "1.2.840.113549.3.7",
		};

		// The PBKDF2 pseudo-random functions (hmacWithSHA1 and so on), each before its hash name.
		private static readonly string[] c_Prfs =
		{
			"1.2.840.113549.2.7", "SHA1", "1.2.840.113549.2.9", "SHA256", "1.2.840.113549.2.10", "SHA384",
			"1.2.840.113549.2.11", "SHA512",
		};

		private c_Q7B _key;
		private c_XFA _publicKey;

		public SecureShellPrivateKey(string path, string passphrase)
		{
			using (Stream stream = File.OpenRead(path))
				c_Read(stream, passphrase);
		}

		public SecureShellPrivateKey(Stream stream, string passphrase)
		{
			c_Read(stream, passphrase);
		}

		private void c_Read(Stream stream, string passphrase)
		{
			string[] lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Replace("\r", "").Split('\n');
			try
			{
				if (lines[0].StartsWith("PuTTY-User-Key-File-", StringComparison.Ordinal))
					c_ReadPutty(lines, passphrase ?? "");
				else
					c_ReadPem(lines, passphrase ?? "");
				_publicKey = new c_XFA(_key.c_YFA());
			}
			catch (Exception e) when (e is CryptographicException || e is FormatException || e is KeyNotFoundException || e is ArgumentOutOfRangeException)
			{
				throw c_Error("The private key cannot be read: " + e.Message, e);
			}
		}

		private static SecureShellException c_Error(string message, Exception innerException)
		{
			return new SecureShellException(message, innerException, SecureShellExceptionStatus.OperationFailed, false, null);
		}

		private static SecureShellException c_WrongPassphrase(Exception innerException)
		{
			return new SecureShellException("The passphrase of the private key is wrong.", innerException,
				SecureShellExceptionStatus.AuthenticationFailed, false, null);
		}

		/// <summary>
		/// A PuTTY key file: headers, then the public and the private blob in base64, each after its
		/// line count, and a MAC over the headers and both blobs; an encrypted private blob is in
		/// AES-256-CBC.
		/// </summary>
		private void c_ReadPutty(string[] lines, string passphrase)
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			byte[] publicBlob = null, privateBlob = null;
			for (int i = 0; i < lines.Length; i++)
			{
				int colon = lines[i].IndexOf(": ", StringComparison.Ordinal);
				if (colon < 0)
					continue;
				string name = lines[i].Substring(0, colon), value = lines[i].Substring(colon + 2);
				headers[name] = value;
				if (name == "Public-Lines" || name == "Private-Lines")
				{
					int count = int.Parse(value, CultureInfo.InvariantCulture);
					byte[] blob = Convert.FromBase64String(string.Join("", lines, i + 1, count));
					if (name == "Public-Lines")
						publicBlob = blob;
					else
						privateBlob = blob;
					i += count;
				}
			}
			string version = lines[0].Substring(20, 1), encryption, comment, mac;
			if ((version != "2" && version != "3") || publicBlob == null || privateBlob == null || !headers.TryGetValue("Encryption", out encryption)
				|| !headers.TryGetValue("Comment", out comment) || !headers.TryGetValue("Private-MAC", out mac))
				throw c_Error("The PuTTY key file is of an unknown version or incomplete.", null);
			bool encrypted = encryption != "none";
			// Cipher key, IV and (version 3) MAC key. Version 2 takes the key from SHA-1 of the
			// passphrase and a zero IV; version 3 takes all three from Argon2. Unencrypted version 3
			// files have an empty MAC key, which HMAC treats as the zeros left here.
			byte[] keys = new byte[80];
			if (encrypted)
			{
				byte[] secret = Encoding.UTF8.GetBytes(passphrase);
				if (version == "2")
					for (int n = 0; n < 2; n++)
						Buffer.BlockCopy(SHA1.Create().ComputeHash(new SshDataWriter().WriteUInt32((uint)n).WriteRaw(secret).ToArray()), 0, keys, 20 * n, 20 - 8 * n);
				else if (secret.Length == 0)
					throw c_WrongPassphrase(null); // Argon2 takes no empty password
				else
					keys = c_Argon2(headers, secret).GetBytes(80);
				privateBlob = c_Decrypt(privateBlob, "AES-256-CBC", delegate { return keys; }, c_Slice(keys, 32, 16), PaddingMode.None);
			}
			HMAC hmac = version == "2"
				? (HMAC)new HMACSHA1(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + (encrypted ? passphrase : ""))))
				: new HMACSHA256(c_Slice(keys, 48, 32));
			byte[] data = new SshDataWriter().WriteName(headers[lines[0].Substring(0, 21)]).WriteName(encryption).WriteString(comment, Encoding.UTF8)
				.WriteBytes(publicBlob).WriteBytes(privateBlob).ToArray();
			if (BitConverter.ToString(hmac.ComputeHash(data)).Replace("-", "") != mac.ToUpperInvariant())
				throw encrypted ? c_WrongPassphrase(null) : c_Error("The PuTTY key file is damaged.", null);
			_key = new c_Q7B(new BinaryReader(new MemoryStream(publicBlob)), new BinaryReader(new MemoryStream(privateBlob)));
		}

		/// <summary>
		/// The Argon2 of a version 3 PuTTY key file, as its Key-Derivation and Argon2-* headers say.
		/// </summary>
		private static Argon2 c_Argon2(Dictionary<string, string> headers, byte[] secret)
		{
			string kdf = headers["Key-Derivation"];
			Argon2 argon2 = kdf == "Argon2i" ? new Argon2i(secret) : kdf == "Argon2d" ? (Argon2)new Argon2d(secret) : new Argon2id(secret);
			argon2.Salt = c_Hex(headers["Argon2-Salt"]);
			argon2.MemorySize = int.Parse(headers["Argon2-Memory"], CultureInfo.InvariantCulture);
			argon2.Iterations = int.Parse(headers["Argon2-Passes"], CultureInfo.InvariantCulture);
			argon2.DegreeOfParallelism = int.Parse(headers["Argon2-Parallelism"], CultureInfo.InvariantCulture);
			return argon2;
		}

		/// <summary>
		/// A PEM key: "RSA PRIVATE KEY" (PKCS #1, encrypted when a DEK-Info header names the cipher and
		/// IV; the key comes from the passphrase by OpenSSL's EVP_BytesToKey with MD5), "PRIVATE KEY"
		/// or "ENCRYPTED PRIVATE KEY" (PKCS #8).
		/// </summary>
		private void c_ReadPem(string[] lines, string passphrase)
		{
			int begin = Array.FindIndex(lines, line => line.StartsWith("-----BEGIN ", StringComparison.Ordinal));
			int end = begin < 0 ? -1 : Array.FindIndex(lines, begin, line => line.StartsWith("-----END ", StringComparison.Ordinal));
			if (end < 0)
				throw c_Error("The private key is of an unknown format.", null);
			string label = lines[begin].Trim().Trim('-').Substring(6);
			string dekInfo = null;
			StringBuilder body = new StringBuilder();
			for (int i = begin + 1; i < end; i++)
				if (lines[i].StartsWith("DEK-Info:", StringComparison.Ordinal))
					dekInfo = lines[i].Substring(9).Trim();
				else if (lines[i].IndexOf(':') < 0)
					body.Append(lines[i].Trim());
			byte[] der = Convert.FromBase64String(body.ToString());
			bool encrypted = dekInfo != null || label == "ENCRYPTED PRIVATE KEY";
			try
			{
				if (label == "RSA PRIVATE KEY")
				{
					if (dekInfo != null)
					{
						string[] dek = dekInfo.Split(',');
						byte[] iv = c_Hex(dek[1]);
						der = c_Decrypt(der, dek[0], delegate(int size) { return c_BytesToKey(passphrase, iv, size); }, iv, PaddingMode.PKCS7);
					}
					c_MEA.c_LEA(_key = new c_Q7B(), der);
				}
				else if (label == "PRIVATE KEY")
					c_ReadPkcs8(der);
				else if (label == "ENCRYPTED PRIVATE KEY")
					c_ReadPkcs8(c_DecryptPkcs8(der, passphrase));
				else
					throw c_Error("The private key is of an unknown format: " + label, null);
			}
			catch (CryptographicException e) when (encrypted)
			{
				throw c_WrongPassphrase(e);
			}
		}

		/// <summary>
		/// PrivateKeyInfo (RFC 5208): version, AlgorithmIdentifier, then the RSAPrivateKey in an OCTET
		/// STRING.
		/// </summary>
		private void c_ReadPkcs8(byte[] der)
		{
			c_Fields info = new c_Fields();
			c_MEA.c_LEA(info, der);
			if (info.c_Get<AlgorithmIdentifier>(0).c_RRA.Value != c_RsaEncryption)
				throw c_Error("The private key is not an RSA key.", null);
			c_MEA.c_LEA(_key = new c_Q7B(), info.c_Get<c_Primitive>(0).c_OMA);
		}

		/// <summary>
		/// EncryptedPrivateKeyInfo (RFC 5208) with PBES2 (RFC 8018): PBKDF2 derives the key from the
		/// passphrase, salt and iteration count with its HMAC (SHA-1 unless named), and the cipher's
		/// parameters are its IV.
		/// </summary>
		private static byte[] c_DecryptPkcs8(byte[] der, string passphrase)
		{
			c_Fields info = new c_Fields();
			c_MEA.c_LEA(info, der);
			AlgorithmIdentifier algorithm = info.c_Get<AlgorithmIdentifier>(0);
			RC2PKCS5AlgorithmIdentifier pbes2 = new RC2PKCS5AlgorithmIdentifier();
			if (algorithm.c_RRA.Value != c_Pbes2 || algorithm.Parameters == null)
				throw c_Error("The private key is encrypted with an unknown scheme: " + algorithm.c_RRA.Value, null);
			c_MEA.c_LEA(pbes2, algorithm.Parameters);
			c_Fields pbkdf2 = new c_Fields();
			if (pbes2.KeyDerivationAlgorithm.c_RRA.Value != c_Pbkdf2 || pbes2.KeyDerivationAlgorithm.Parameters == null)
				throw c_Error("The private key is encrypted with an unknown key derivation: " + pbes2.KeyDerivationAlgorithm.c_RRA.Value, null);
			c_MEA.c_LEA(pbkdf2, pbes2.KeyDerivationAlgorithm.Parameters);
			AlgorithmIdentifier prf = pbkdf2.c_Get<AlgorithmIdentifier>(0);
			int hash = prf == null ? 1 : Array.IndexOf(c_Prfs, prf.c_RRA.Value) + 1;
			if (hash <= 0)
				throw c_Error("The private key is encrypted with an unknown PBKDF2 function: " + prf.c_RRA.Value, null);
			c_Primitive iv = new c_Primitive(c_XGA.c_OctetString);
			c_MEA.c_LEA(iv, pbes2.KeyEncryptionAlgorithm.Parameters ?? new byte[0]);
			return c_Decrypt(info.c_Get<c_Primitive>(0).c_OMA, pbes2.KeyEncryptionAlgorithm.c_RRA.Value, delegate(int size)
			{
				return new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(passphrase), pbkdf2.c_Get<c_Primitive>(0).c_OMA, pbkdf2.c_Get<c_AEA>(0).c_E2A(),
					new HashAlgorithmName(c_Prfs[hash])).GetBytes(size);
			}, iv.c_OMA, PaddingMode.PKCS7);
		}

		/// <summary>
		/// Decrypts with a CBC cipher named as in DEK-Info or by its object identifier; key gives the
		/// key of the cipher's size in bytes.
		/// </summary>
		private static byte[] c_Decrypt(byte[] data, string cipher, Func<int, byte[]> key, byte[] iv, PaddingMode padding)
		{
			int index = Array.IndexOf(c_Ciphers, cipher) & ~1;
			if (index < 0)
				throw c_Error("The private key is encrypted with an unknown cipher: " + cipher, null);
			using (SymmetricAlgorithm algorithm = index < 6 ? (SymmetricAlgorithm)Aes.Create() : TripleDES.Create())
			{
				int size = index < 6 ? 16 + 4 * index : 24;
				algorithm.Mode = CipherMode.CBC;
				algorithm.Padding = padding;
				algorithm.Key = c_Slice(key(size), 0, size);
				algorithm.IV = iv;
				using (ICryptoTransform decryptor = algorithm.CreateDecryptor())
					return decryptor.TransformFinalBlock(data, 0, data.Length);
			}
		}

		private static byte[] c_Slice(byte[] data, int offset, int count)
		{
			byte[] result = new byte[count];
			Buffer.BlockCopy(data, offset, result, 0, count);
			return result;
		}

		/// <summary>
		/// OpenSSL's EVP_BytesToKey with MD5 and one round: D1 = MD5(passphrase || salt),
		/// Dn = MD5(Dn-1 || passphrase || salt), with the first 8 bytes of the IV as the salt.
		/// </summary>
		private static byte[] c_BytesToKey(string passphrase, byte[] iv, int size)
		{
			MemoryStream key = new MemoryStream();
			byte[] block = new byte[0];
			using (MD5 md5 = MD5.Create())
				while (key.Length < size)
				{
					block = md5.ComputeHash(new SshDataWriter().WriteRaw(block).WriteRaw(Encoding.UTF8.GetBytes(passphrase)).WriteRaw(c_Slice(iv, 0, 8)).ToArray());
					key.Write(block, 0, block.Length);
				}
			return key.ToArray();
		}

		private static byte[] c_Hex(string hex)
		{
			byte[] result = new byte[hex.Length / 2];
			for (int i = 0; i < result.Length; i++)
				result[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return result;
		}

		/// <summary>
		/// The public key as SSH sends it: "ssh-rsa", e, n (RFC 4253 section 6.6).
		/// </summary>
		internal byte[] c_PublicBlob()
		{
			RSAParameters parameters = _publicKey.c_YFA();
			return new SshDataWriter().WriteName("ssh-rsa").WriteBytes(new c_AEA(parameters.Exponent, false).c_OMA)
				.WriteBytes(new c_AEA(parameters.Modulus, false).c_OMA).ToArray();
		}

		/// <summary>
		/// Signs data with RSASSA-PKCS1-v1_5 and SHA-512 or SHA-256 (RFC 8332).
		/// </summary>
		internal byte[] c_Sign(byte[] data, bool sha512)
		{
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.ImportParameters(_key.c_YFA());
				HashAlgorithm hash = sha512 ? (HashAlgorithm)SHA512.Create() : SHA256.Create();
				return rsa.SignHash(hash.ComputeHash(data), CryptoConfig.MapNameToOID(sha512 ? "SHA512" : "SHA256"));
			}
		}

		/// <summary>
		/// A SEQUENCE whose elements are read by kind: INTEGER into c_AEA, OCTET STRING into a
		/// c_Primitive and SEQUENCE into an AlgorithmIdentifier; others are skipped. The PKCS #8
		/// structures and the PBKDF2 parameters are told apart this way.
		/// </summary>
		private sealed class c_Fields : c_WGA
		{
			private readonly List<c_WGA> _items = new List<c_WGA>();

			/// <summary>
			/// The n-th element of type T, or null.
			/// </summary>
			internal T c_Get<T>(int n) where T : class
			{
				foreach (c_WGA item in _items)
					if (item.GetType() == typeof(T) && n-- == 0)
						return (T)(object)item;
				return null;
			}

			void c_WGA.c_YGA(c_XGA tag, bool constructed, int index)
			{
				c_MEA.c_ARA(c_XGA.c_ZQA, tag, constructed);
			}

			c_WGA c_WGA.c_ZGA(c_XGA tag, bool constructed, int index)
			{
				c_WGA item = tag == c_XGA.c_ZQA ? new AlgorithmIdentifier() : tag == c_XGA.c_Integer ? new c_AEA()
					: tag == c_XGA.c_OctetString ? new c_Primitive(tag) : null;
				if (item != null)
					_items.Add(item);
				return item;
			}

			void c_WGA.c_H0()
			{
			}

			void c_WGA.c_AHA(byte[] buffer, int offset, int count)
			{
			}

			public void c_FHA(c_BHA writer)
			{
				writer.c_CRA(_items.ToArray());
			}
		}
	}

	/// <summary>
	/// What "gssapi-with-mic" authentication (Kerberos 5) uses: the server's host service, and the user
	/// and password to acquire credentials with; without a password the current ticket cache is used.
	/// </summary>
	public class SecureShellGssApiCredentials
	{
		/// <summary>
		/// The server's host name: the service is "host@TargetName".
		/// </summary>
		public string TargetName { get; set; }

		/// <summary>
		/// The user; when null, the user part of the ticket's principal.
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// The user's Kerberos password; when null, the ticket in the current ticket cache is used.
		/// </summary>
		public string Password { get; set; }

		public SecureShellGssApiCredentials Clone()
		{
			return (SecureShellGssApiCredentials)MemberwiseClone();
		}
	}

	public class BannerEventArgs : EventArgs
	{
		private readonly string _banner;

		public BannerEventArgs(string banner)
		{
			_banner = banner;
		}

		public string Banner { get { return _banner; } }
	}

	public class HostKeyVerifyingEventArgs : EventArgs
	{
		private readonly string _fingerprint;
		private bool _accept = true;

		public HostKeyVerifyingEventArgs(string fingerprint)
		{
			_fingerprint = fingerprint;
		}

		public string Fingerprint { get { return _fingerprint; } }
		public bool Accept { get { return _accept; } set { _accept = value; } }
	}

	public delegate void KeyboardInteractiveAuthenticationEventHandler(object sender, KeyboardInteractiveAuthenticationEventArgs e);

	/// <summary>
	/// One SSH_MSG_USERAUTH_INFO_REQUEST. The handler fills Responses, sets Cancel to give up, or calls
	/// Ignore to let the connection answer password prompts with the given password.
	/// </summary>
	public class KeyboardInteractiveAuthenticationEventArgs : EventArgs
	{
		private readonly string[] _prompts;
		private readonly string[] _responses;
		private bool _cancel;
		private bool _ignored;

		public KeyboardInteractiveAuthenticationEventArgs(string[] prompts)
		{
			_prompts = prompts;
			_responses = new string[prompts.Length];
		}

		public string[] Prompts { get { return _prompts; } }
		public string[] Responses { get { return _responses; } }
		public bool Cancel { get { return _cancel; } set { _cancel = value; } }
		public bool Ignored { get { return _ignored; } }

		public void Ignore()
		{
			_ignored = true;
		}
	}

	public class PasswordChangeRequestEventArgs : EventArgs
	{
		private readonly bool _lastAttemptFailed;
		private string _newPassword;
		private bool _cancel;

		public PasswordChangeRequestEventArgs(bool lastAttemptFailed)
		{
			_lastAttemptFailed = lastAttemptFailed;
		}

		public bool LastAttemptFailed { get { return _lastAttemptFailed; } }
		public string NewPassword { get { return _newPassword; } set { _newPassword = value; } }
		public bool Cancel { get { return _cancel; } set { _cancel = value; } }
	}
}
