using System;
using System.ComponentModel;

namespace ComponentPro.Net
{
	/// <summary>
	/// Represents SFTP configuration.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class SftpConfig : SecureShellConfig
	{
		/// <summary>
		/// Bit set for the flag-backed options. The options that default to true store their
		/// disabled state, so zero gives every documented default.
		/// </summary>
		private int mflags;

		/// <summary>
		/// The values are distinct powers of two but listed out of numeric order. A new flag must
		/// avoid 1 to 256, which are all taken.
		/// </summary>
		const int FLAG_DISABLE_SFTP4 = 1;
		const int FLAG_DISABLE_TRANSFER_QUEUE = 2;
		const int FLAG_TREAT_UNKNOWN_ITEM_AS_FILE = 4;
		const int FLAG_FIX_BROKEN_REALPATH = 8;
		const int FLAG_POSTPONE_CHANNEL_CLOSE = 16;
		const int FLAG_FIX_WS_REALPATH = 64;
		const int FLAG_REVERT_SYMLINK_ARG = 256;
		const int FLAG_LOG_CHECKSUMS = 128;
		const int FLAG_SEND_PADDING_ON_SIGNATURE = 32;

		private void SetFlag(int flag, bool set)
		{
			if (set)
				mflags |= flag;
			else
				mflags &= ~flag;
		}

		/// <summary>
		/// Only these four settings are turned into SshOptions. Any other setting added here needs
		/// its own SshOptions bit.
		/// </summary>
		internal SshOptions GetSshOptions()
		{
			SshOptions sshOptions = SshOptions.None;

			if (WaitForServerWelcomeMessage)
				sshOptions |= SshOptions.WaitForServerWelcomeMessage;

			if (PasswordAuthenticationFirst)
				sshOptions |= SshOptions.TryPasswordFirst;

			if (delayedClose)
				sshOptions |= SshOptions.PostponeChannelClose;

			if (extendedSignature)
				sshOptions |= SshOptions.EnableSignaturePadding;

			return sshOptions;
		}

		/// <summary>
		/// Indicates whether to enable SFTP version 4 features.
		/// </summary>
		[DefaultValue(true)]
		[Description("Indicates whether to enable SFTP version 4 features.")]
		public bool EnableSftp4
		{
			// The flag is inverted: a set bit means SFTP4 is off, so the default of zero means on.
			get { return (mflags & FLAG_DISABLE_SFTP4) == 0; }
			set { SetFlag(FLAG_DISABLE_SFTP4, !value); }
		}

		/// <summary>
		/// Indicates whether to postpone channel close.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to postpone channel close.")]
		internal bool delayedClose
		{
			get { return (mflags & FLAG_POSTPONE_CHANNEL_CLOSE) != 0; }
			set { SetFlag(FLAG_POSTPONE_CHANNEL_CLOSE, value); }
		}

		/// <summary>
		/// Indicates whether to enable signature padding.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to enable signature padding.")]
		internal bool extendedSignature
		{
			get { return (mflags & FLAG_SEND_PADDING_ON_SIGNATURE) != 0; }
			set { SetFlag(FLAG_SEND_PADDING_ON_SIGNATURE, value); }
		}

		/// <summary>
		/// Indicates whether to revert arguments in FXP_SYMLINK command -
		/// create symlink command.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to revert arguments in FXP_SYMLINK command - create symlink command.")]
		public bool RevertSymlinkArguments
		{
			get { return (mflags & FLAG_REVERT_SYMLINK_ARG) != 0; }
			set { SetFlag(FLAG_REVERT_SYMLINK_ARG, value); }
		}

		/// <summary>
		/// Indicates whether to apply real path workaround for WSFTP.
		/// </summary>
		[DefaultValue(true)]
		[Description("Indicates whether to apply real path workaround for WSFTP.")]
		public bool FixWsRealPath
		{
			// The flag is inverted: a set bit turns the workaround off.
			get { return (mflags & FLAG_FIX_WS_REALPATH) == 0; }
			set { SetFlag(FLAG_FIX_WS_REALPATH, !value); }
		}


		/// <summary>
		/// Indicates whether to log checksum.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to log checksum.")]
		public bool LogChecksums
		{
			get { return (mflags & FLAG_LOG_CHECKSUMS) != 0; }
			set { SetFlag(FLAG_LOG_CHECKSUMS, value); }
		}

		/// <summary>
		/// Indicates whether to enable transfer queue.
		/// </summary>
		[Description("Indicates whether to enable transfer queue.")]
		[DefaultValue(true)]
		public bool EnableSimultaneousTransferBlocks
		{
			// The flag is inverted: a set bit disables the transfer queue.
			get { return (mflags & FLAG_DISABLE_TRANSFER_QUEUE) == 0; }
			set { SetFlag(FLAG_DISABLE_TRANSFER_QUEUE, !value); }
		}

		private int maxUploadConcurrentRequests = 8;
		/// <summary>
		/// Specifies the number of concurrent buffers used while uploading data.
		/// Use this property and the UploadBlockSize property properly will speed up uploading files.
		/// </summary>
		[DefaultValue(8)]
		[Description("Specifies the number of concurrent buffers used while uploading data. Use this property and the UploadBlockSize property properly will speed up uploading files.")]
		public int UploadBlocks
		{
			get
			{
				return maxUploadConcurrentRequests;
			}
			set
			{
				// Clamped to 0..64, so 100 becomes 64 and -3 becomes 0. Zero is accepted.
				maxUploadConcurrentRequests = Math.Min(Math.Max(0, value), 64);
			}
		}

		/// <summary>
		/// 8192 * 7 / 2 = 28672 bytes, inside the 4096..49152 range enforced by the setter.
		/// </summary>
		private int maxUploadPayloadSize = 8192 * 7 / 2;
		/// <summary>
		/// Specifies the upload buffer size, in bytes (from 4096 to 49152).
		/// Use this property and the UploadBlocks property properly will speed up uploading files.
		/// </summary>
		[Description("Specifies the upload buffer size, in bytes (from 4096 to 49152). Use this property and the UploadBlocks property properly will speed up uploading files.")]
		[DefaultValue(8192 * 7 / 2)]
		public int UploadBlockSize
		{
			get
			{
				return maxUploadPayloadSize;
			}
			set
			{
				// Clamped to 4096..49152 (8192 * 6). For example, 1000 becomes 4096 and 100000
				// becomes 49152.
				maxUploadPayloadSize = Math.Min(Math.Max(4096, value), 8192 * 6);
			}
		}

		/// <summary>
		/// Download defaults to twice the upload block count, and uses the same 0..64 clamp.
		/// </summary>
		private int maxDownloadConcurrentRequests = 16;
		/// <summary>
		/// Specifies the number of concurrent buffers used while download data.
		/// Use this property and the DownloadBlockSize property properly will speed up downloading files.
		/// </summary>
		[Description("Specifies the number of concurrent buffers used while download data. Use this property and the DownloadBlockSize property properly will speed up downloading files.")]
		[DefaultValue(16)]
		public int DownloadBlocks
		{
			get
			{
				return maxDownloadConcurrentRequests;
			}
			set
			{
				maxDownloadConcurrentRequests = Math.Min(Math.Max(0, value), 64);
			}
		}

		private int maxDownloadPayloadSize = 8192 * 7 / 2;
		/// <summary>
		/// Specifies the download buffer size, in bytes (from 4096 to 49152).
		/// </summary>
		[Description("Specifies the download buffer size, in bytes (from 4096 to 49152).")]
		[DefaultValue(8192 * 7 / 2)]
		public int DownloadBlockSize
		{
			get
			{
				return maxDownloadPayloadSize;
			}
			set
			{
				maxDownloadPayloadSize = Math.Min(Math.Max(4096, value), 8192 * 6);
			}
		}

		private bool highSpeedNetworkOptimization;
		/// <summary>
		/// Indicates whether to larger buffers for high-speed network connection.
		/// Setting this property to true may improve the transfer speed.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to larger buffers for high-speed network connection. Setting this property to true may improve the transfer speed.")]
		public bool HighSpeedNetworkOptimization
		{
			get
			{
				return highSpeedNetworkOptimization;
			}
			set
			{
				highSpeedNetworkOptimization = value;
			}
		}

		private bool sendInitialSession;
		/// <summary>
		/// Indicates whether to send initial SSH protocol data.
		/// </summary>
		internal bool SendInitialSession
		{
			get { return sendInitialSession; }
			set { sendInitialSession = value; }
		}

		/// <summary>
		/// Indicates whether to treat filesystem items with unknown type as files.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to treat filesystem items with unknown type as files.")]
		public bool TreatUnknownItemsAsFiles
		{
			get { return (mflags & FLAG_TREAT_UNKNOWN_ITEM_AS_FILE) != 0; }
			set { SetFlag(FLAG_TREAT_UNKNOWN_ITEM_AS_FILE, value); }
		}

		/// <summary>
		/// Indicates whether to enable broken path workaround.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to enable broken path workaround.")]
		public bool FixBrokenRealPath
		{
			get { return (mflags & FLAG_FIX_BROKEN_REALPATH) != 0; }
			set { SetFlag(FLAG_FIX_BROKEN_REALPATH, value); }
		}

		private bool _waitIdentificationString;
		/// <summary>
		/// Indicates whether to wait for the server SSH protocol welcome message
		/// before sending the a reply.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to wait for the server SSH protocol welcome message before sending the a reply.")]
		public bool WaitForServerWelcomeMessage
		{
			get { return _waitIdentificationString; }
			set { _waitIdentificationString = value; }
		}

		private bool _tryPasswordFirst;
		/// <summary>
		/// Indicates whether to try password authentication first when using both password and private key
		/// authentication method.
		/// </summary>
		[Description("Indicates whether to try password authentication first when using both password and private key authentication method.")]
		[DefaultValue(false)]
		public bool PasswordAuthenticationFirst
		{
			get { return _tryPasswordFirst; }
			set { _tryPasswordFirst = value; }
		}

		private bool _posixRename;
		/// <summary>
		/// Indicates whether to use POSIX rename, if available, instead of standard SFTP rename.
		/// </summary>
		[Description("Indicates whether to use POSIX rename, if available, instead of standard SFTP rename.")]
		[DefaultValue(false)]
		public bool EnablePosixRename
		{
			get { return _posixRename; }
			set { _posixRename = value; }
		}

		/// <summary>
		/// Backed by _sftp3OpenFallbackAttempted. The property name and the field name describe the
		/// same bit.
		/// </summary>
		internal bool EnableSftp3Open 
		{
			get 
			{
				return _sftp3OpenFallbackAttempted;
			}
			set 
			{
				_sftp3OpenFallbackAttempted = value; 
			}
		}

		/// <summary>
		/// Backed by _sftp3StatFallbackAttempted in the same way as EnableSftp3Open.
		/// </summary>
		internal bool EnableSftp3Stat
		{
			get
			{
				return _sftp3StatFallbackAttempted;
			}
			set
			{
				_sftp3StatFallbackAttempted = value;
			}
		}

		private bool _sftp3OpenFallbackAttempted;
		private bool _sftp3StatFallbackAttempted;

		/// <summary>
		/// Indicates whether to open file for downloading in read-write mode
		/// instead of read-only mode. The default value is false.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to open file for downloading in read-write mode instead of read-only mode. The default value is false.")]
		public bool DownloadInReadWriteMode
		{
			get
			{
				return _downloadInReadWriteMode;
			}
			set
			{
				_downloadInReadWriteMode = value;
			}
		}
		private bool _downloadInReadWriteMode;

		/// <summary>
		/// Indicates whether to leave out the OPENDIR check that stands in for SSH_FXP_STAT on
		/// servers that refuse it.
		/// </summary>
		internal bool c_Z2W { get; set; }

		/// <summary>
		/// Indicates whether an upload from the start of a file leaves the remote file untruncated.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether an upload from the start of a file leaves the remote file untruncated.")]
		public bool NoTruncateOnUpload { get; set; }

		/// <summary>
		/// Indicates whether to upload in 4 KB blocks, which every known server accepts.
		/// </summary>
		[DefaultValue(false)]
		[Description("Indicates whether to upload in 4 KB blocks, which every known server accepts.")]
		public bool UseSmallUploadBlocks { get; set; }

		internal SshOptions c_DZW() { return GetSshOptions(); }

		internal SshOptions GetSecureShellOptions() { return GetSshOptions(); }

		/// <summary>
		/// Clone this object.
		/// </summary>
		/// <returns>cloned object</returns>
		public SftpConfig Clone()
		{
			// MemberwiseClone copies mflags and every other field shallowly, including those
			// declared in SecureShellConfig.
			return (SftpConfig)this.MemberwiseClone();
		}
	}// end class SftpConfig
}// end namespace ComponentPro.Net
