using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ComponentPro.Net
{
	public enum ProxyType
	{
		Socks5,
		HttpConnect,
	}

	/// <summary>
	/// The way to the server: directly, or through the proxy server set in Server and Port.
	/// </summary>
	public class WebProxyEx : ISocketFactory
	{
		public string Server { get; set; }
		public int Port { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		/// <summary>Connect directly, not through the proxy, to a host on this machine.</summary>
		public bool BypassProxyOnLocal { get; set; }
		public ProxyType ProxyType { get; set; }

		public ISocket CreateSocket()
		{
			if (string.IsNullOrEmpty(Server))
				return c_N5.c_Z5(null).CreateSocket();
			return new ProxySocket(this);
		}

		public override string ToString()
		{
			if (string.IsNullOrEmpty(Server))
				return c_N5.c_Z5(null).ToString();
			return string.Format("{0} proxy server {1}:{2}", ProxyType, Server, Port);
		}
	}

	/// <summary>
	/// A socket that goes through a proxy: it connects to the proxy server and has it open a tunnel to
	/// the host (SOCKS5 after RFC 1928 with the RFC 1929 user name and password, or HTTP CONNECT with
	/// Basic authorization), then carries the bytes. A host on this machine is connected to directly
	/// when the proxy's BypassProxyOnLocal is on.
	/// </summary>
	public class ProxySocket : ISocket
	{
		private const string c_Refused = "The proxy server refused the user name or password.";
		private static readonly string[] c_SocksReplies =
		{
			null, "general SOCKS server failure", "connection not allowed by ruleset", "network unreachable",
			"host unreachable", "connection refused", "TTL expired", "command not supported", "address type not supported",
		};

		private readonly WebProxyEx _proxy;
		private readonly TcpSocket _socket = new TcpSocket();
		private int _timeout = int.MaxValue;

		internal ProxySocket(WebProxyEx proxy)
		{
			_proxy = proxy;
		}

		public int SendBufferSize
		{
			get { return _socket.SendBufferSize; }
			set { _socket.SendBufferSize = value; }
		}

		public int ReceiveBufferSize
		{
			get { return _socket.ReceiveBufferSize; }
			set { _socket.ReceiveBufferSize = value; }
		}

		public int Timeout
		{
			set
			{
				_timeout = value;
				_socket.Timeout = value;
			}
		}

		/// <summary>
		/// Tells whether the text is a host name or an IP address.
		/// </summary>
		public static bool IsValidHost(string host)
		{
			return Uri.CheckHostName(host) != UriHostNameType.Unknown;
		}

		/// <summary>
		/// Tells whether the host is this machine: a loopback address, localhost or the machine's name.
		/// </summary>
		private static bool c_IsLocal(string host)
		{
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
				return IPAddress.IsLoopback(address);
			return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
		}

		public void Connect(string host, int port)
		{
			if (_proxy.BypassProxyOnLocal && c_IsLocal(host))
			{
				_socket.Connect(host, port);
				return;
			}
			try
			{
				_socket.Connect(_proxy.Server, _proxy.Port);
			}
			catch (SocketException e)
			{
				bool unknown = e.SocketErrorCode == SocketError.HostNotFound || e.SocketErrorCode == SocketError.NoData || e.SocketErrorCode == SocketError.TryAgain;
				throw new ProxySocketException(string.Format("Cannot connect to the proxy server {0}:{1}: {2}", _proxy.Server, _proxy.Port, c_N5.c_JGD(e)),
					unknown ? ProxySocketExceptionStatus.UnknownProxyHost : ProxySocketExceptionStatus.ConnectionFailed);
			}
			try
			{
				if (_proxy.ProxyType == ProxyType.Socks5)
					c_Socks5(host, port);
				else
					c_HttpConnect(host, port);
			}
			catch (SocketException e)
			{
				_socket.Close();
				throw new ProxySocketException("The proxy server closed the connection: " + c_N5.c_JGD(e), ProxySocketExceptionStatus.ConnectionClosed);
			}
			catch
			{
				_socket.Close();
				throw;
			}
		}

		private void c_Socks5(string host, int port)
		{
			bool login = !string.IsNullOrEmpty(_proxy.UserName);
			// The methods offered: no authentication, and user name/password when a user name is set.
			c_Send(login ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 });
			byte[] reply = c_Read(2);
			if (reply[0] != 5)
				throw new ProxySocketException("The proxy server does not speak SOCKS5.", ProxySocketExceptionStatus.ConnectionFailed);
			if (login && reply[1] == 2)
			{
				byte[] user = Encoding.UTF8.GetBytes(_proxy.UserName);
				byte[] password = Encoding.UTF8.GetBytes(_proxy.Password ?? string.Empty);
				byte[] request = new byte[3 + user.Length + password.Length];
				request[0] = 1;
				request[1] = (byte)user.Length;
				user.CopyTo(request, 2);
				request[2 + user.Length] = (byte)password.Length;
				password.CopyTo(request, 3 + user.Length);
				c_Send(request);
				if (c_Read(2)[1] != 0)
					throw new ProxySocketException(c_Refused, ProxySocketExceptionStatus.ConnectionFailed);
			}
			else if (reply[1] != 0)
				throw new ProxySocketException("The proxy server accepts none of the offered authentication methods.", ProxySocketExceptionStatus.ConnectionFailed);

			// CONNECT to an IPv4 or IPv6 address, or to a name the proxy resolves.
			IPAddress address;
			byte[] destination;
			if (IPAddress.TryParse(host, out address))
			{
				byte[] bytes = address.GetAddressBytes();
				destination = new byte[1 + bytes.Length];
				destination[0] = (byte)(bytes.Length == 4 ? 1 : 4);
				bytes.CopyTo(destination, 1);
			}
			else
			{
				byte[] name = Encoding.ASCII.GetBytes(host);
				destination = new byte[2 + name.Length];
				destination[0] = 3;
				destination[1] = (byte)name.Length;
				name.CopyTo(destination, 2);
			}
			byte[] connect = new byte[5 + destination.Length];
			connect[0] = 5;
			connect[1] = 1;
			destination.CopyTo(connect, 3);
			connect[connect.Length - 2] = (byte)(port >> 8);
			connect[connect.Length - 1] = (byte)port;
			c_Send(connect);

			reply = c_Read(4);
			if (reply[1] != 0)
				throw new ProxySocketException(string.Format("The proxy server cannot connect to {0}:{1}: {2}.", host, port,
						reply[1] < c_SocksReplies.Length ? c_SocksReplies[reply[1]] : "reply " + reply[1]),
					reply[1] == 4 ? ProxySocketExceptionStatus.UnknownHost : ProxySocketExceptionStatus.ConnectionFailed);
			// Skips the address and port the proxy bound.
			int length = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : c_Read(1)[0];
			c_Read(length + 2);
		}

		private void c_HttpConnect(string host, int port)
		{
			string authority = (host.IndexOf(':') >= 0 ? "[" + host + "]" : host) + ":" + port;
			StringBuilder request = new StringBuilder();
			request.AppendFormat("CONNECT {0} HTTP/1.1\r\nHost: {0}\r\n", authority);
			if (!string.IsNullOrEmpty(_proxy.UserName))
				request.AppendFormat("Proxy-Authorization: Basic {0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(_proxy.UserName + ":" + _proxy.Password)));
			request.Append("\r\n");
			c_Send(Encoding.ASCII.GetBytes(request.ToString()));

			string status = c_ReadLine();
			while (c_ReadLine().Length > 0)
			{
			}
			string[] parts = status.Split(' ');
			int code;
			if (parts.Length < 2 || !parts[0].StartsWith("HTTP/") || !int.TryParse(parts[1], out code))
				throw new ProxySocketException("The proxy server does not speak HTTP.", ProxySocketExceptionStatus.ConnectionFailed);
			// 407 asks for proxy authorization; some proxies (tinyproxy) answer a CONNECT with 401 instead.
			if (code == 407 || code == 401)
				throw new ProxySocketException(c_Refused, ProxySocketExceptionStatus.ConnectionFailed);
			if (code / 100 != 2)
				throw new ProxySocketException(string.Format("The proxy server cannot connect to {0}: {1}", authority, status), ProxySocketExceptionStatus.ConnectionFailed);
		}

		private void c_Send(byte[] data)
		{
			for (int sent = 0; sent < data.Length; )
				sent += _socket.Send(data, sent, data.Length - sent, SocketFlags.None);
		}

		/// <summary>
		/// Reads exactly count bytes of the proxy's answer, waiting at most Timeout for each part.
		/// </summary>
		private byte[] c_Read(int count)
		{
			byte[] buffer = new byte[count];
			int ms = TcpSocket.c_Ms(_timeout);
			int wait = ms == 0 || ms > int.MaxValue / 1000 ? -1 : ms * 1000;
			for (int read = 0; read < count; )
			{
				if (!_socket.Poll(wait, SocketSelectMode.SelectRead))
					throw new ProxySocketException("The proxy server did not answer in time.", ProxySocketExceptionStatus.ConnectionFailed);
				int n = _socket.Receive(buffer, read, count - read, SocketFlags.None);
				if (n == 0)
					throw new ProxySocketException("The proxy server closed the connection.", ProxySocketExceptionStatus.ConnectionClosed);
				read += n;
			}
			return buffer;
		}

		/// <summary>
		/// Reads one line of the proxy's HTTP answer byte by byte, so that no byte of the tunnel is taken.
		/// </summary>
		private string c_ReadLine()
		{
			StringBuilder line = new StringBuilder();
			for (byte b = c_Read(1)[0]; b != '\n'; b = c_Read(1)[0])
				line.Append((char)b);
			return line.ToString().TrimEnd('\r');
		}

		public void Close()
		{
			_socket.Close();
		}

		public SocketState GetSessionStatus()
		{
			return _socket.GetSessionStatus();
		}

		public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
		{
			return _socket.Receive(buffer, offset, count, flags);
		}

		public int Send(byte[] buffer, int offset, int count, SocketFlags flags)
		{
			return _socket.Send(buffer, offset, count, flags);
		}

		public bool Poll(int microSeconds, SocketSelectMode mode)
		{
			return _socket.Poll(microSeconds, mode);
		}

		public EndPoint LocalEndPoint { get { return _socket.LocalEndPoint; } }

		public EndPoint RemoteEndPoint { get { return _socket.RemoteEndPoint; } }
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
