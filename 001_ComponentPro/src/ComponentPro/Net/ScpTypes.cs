using System;
using System.ComponentModel;
using System.Runtime.Serialization;

namespace ComponentPro.Net
{
	/// <summary>
	/// Represents SCP configuration.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	[EditorBrowsable(EditorBrowsableState.Advanced)]
	public class ScpConfig : SecureShellConfig
	{
		/// <summary>
		/// SCP has no settings of its own that turn into SshOptions.
		/// </summary>
		internal SshOptions c_DZW()
		{
			return SshOptions.None;
		}
	}

	/// <summary>
	/// The values match SftpExceptionStatus one for one, so an SSH error maps to both alike.
	/// </summary>
	public enum ScpExceptionStatus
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
	/// An SCP error. One the server reported in a warning or fatal-error line has the status ProtocolError
	/// and the server's text as its message.
	/// </summary>
	[Serializable]
	public class ScpException : NetworkException
	{
		public ScpException(string message, ScpExceptionStatus status)
			: this(message, null, status)
		{
		}

		public ScpException(string message, Exception innerException, ScpExceptionStatus status)
			: base(message, innerException)
		{
			Data["ScpStatus"] = status;
		}

		internal ScpException(SecureShellException innerException)
			: this(innerException.Message, innerException, (ScpExceptionStatus)SftpException.c_Status(innerException.Status))
		{
			ProtocolCode = innerException.ProtocolCode;
		}

		protected ScpException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		public new ScpExceptionStatus Status
		{
			get
			{
				object status = Data["ScpStatus"];
				return status is ScpExceptionStatus ? (ScpExceptionStatus)status : ScpExceptionStatus.UnknownError;
			}
		}
	}
}
