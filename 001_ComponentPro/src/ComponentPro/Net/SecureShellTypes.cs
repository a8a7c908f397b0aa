using System;
using System.ComponentModel;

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
	/// Public-key authentication has its own issue; Authenticate takes the key but does not use it yet.
	/// </summary>
	public class SecureShellPrivateKey
	{
		public SecureShellPrivateKey(string path, string passphrase)
		{
		}

		public SecureShellPrivateKey(System.IO.Stream stream, string passphrase)
		{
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
