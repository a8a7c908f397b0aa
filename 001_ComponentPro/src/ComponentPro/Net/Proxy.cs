using System;
using System.Net.Sockets;

namespace ComponentPro.Net
{
	// Proxies (SOCKS, HTTP CONNECT) come with their own issue. Until then these types hold only what
	// Sftp and DownloadManifests name: a WebProxyEx with no proxy set connects directly, one with a
	// proxy server set refuses to connect, and no ProxySocket is made.

	public enum ProxyType
	{
		Socks5,
		HttpConnect,
	}

	/// <summary>
	/// The way to the server: for now always a direct connection.
	/// </summary>
	public class WebProxyEx : ISocketFactory
	{
		public string Server { get; set; }
		public int Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public bool BypassProxyOnLocal { get; set; }
		public ProxyType ProxyType { get; set; }

		public ISocket CreateSocket()
		{
			// Until the proxy issue brings the proxy sockets, a proxy server that is set fails
			// plainly instead of connecting directly.
			if (!string.IsNullOrEmpty(Server))
				throw new ProxySocketException("Connecting through a proxy server is not supported yet.", ProxySocketExceptionStatus.UnknownError);
			return c_N5.c_Z5(null).CreateSocket();
		}

		public override string ToString()
		{
			return c_N5.c_Z5(null).ToString();
		}
	}

	/// <summary>
	/// A socket that goes through a proxy.
	/// </summary>
	public class ProxySocket
	{
		public int SendBufferSize { get; set; }
		public int ReceiveBufferSize { get; set; }

		/// <summary>
		/// Tells whether the text is a host name or an IP address.
		/// </summary>
		public static bool IsValidHost(string host)
		{
			return Uri.CheckHostName(host) != UriHostNameType.Unknown;
		}
	}

	public enum ProxySocketExceptionStatus
	{
		UnknownError = 0,
		ConnectionFailed,
		ConnectionClosed,
		UnknownHost,
		UnknownProxyHost,
	}

	[Serializable]
	public class ProxySocketException : Exception
	{
		private readonly ProxySocketExceptionStatus _status;

		public ProxySocketException(string message, ProxySocketExceptionStatus status)
			: base(message)
		{
			_status = status;
		}

		public ProxySocketExceptionStatus Status
		{
			get { return _status; }
		}
	}
}
