/*
 * Defines a small socket abstraction (ISocket, ISocketFactory) and its direct TCP implementation,
 * TcpSocket. Connect resolves the host and tries each address in turn, with a time limit, until
 * one succeeds. Receive and Send mark the object closed when the peer ends the stream or a call
 * throws, and GetSessionStatus reports that state. Buffer sizes and Timeout should be set before
 * Connect. Receive, Send and Poll use _socket directly, so they need a successful Connect first.
 * c_N5 hands out TcpSocket instances, fills in a factory when the caller gives none, and turns
 * socket error codes into messages.
 */
using System;
using System.Net;
using System.Net.Sockets;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Brirero.Parcel.Tests")]

namespace ComponentPro.Net
{
	/// <summary>
	/// NotConnected holds until Connect succeeds. Closed follows Close, a failed Send or Receive,
	/// or a zero-byte Receive.
	/// </summary>
	public enum SocketState
	{
		NotConnected = 0,
		Connected = 1,
		Closed = 2,
	}

	/// <summary>
	/// Poll casts this value to SelectMode, so each value must equal its SelectMode counterpart; 0
	/// is SelectMode.SelectRead.
	/// </summary>
	public enum SocketSelectMode
	{
		SelectRead = 0,
	}

	/// <summary>
	/// A connected byte stream to a server: a direct TCP socket or one through a proxy.
	/// </summary>
	public interface ISocket
	{
		/// <summary>Connect and send timeout in milliseconds; int.MaxValue or 0 means none.</summary>
		int Timeout { set; }
		void Connect(string host, int port);
		void Close();
		SocketState GetSessionStatus();
		int Receive(byte[] buffer, int offset, int count, SocketFlags flags);
		int Send(byte[] buffer, int offset, int count, SocketFlags flags);
		bool Poll(int microSeconds, SocketSelectMode mode);
		EndPoint LocalEndPoint { get; }
		EndPoint RemoteEndPoint { get; }
	}

	public interface ISocketFactory
	{
		ISocket CreateSocket();
	}

	/// <summary>
	/// A direct TCP connection.
	/// </summary>
	internal class TcpSocket : ISocket
	{
		private Socket _socket;
		/// <summary>
		/// The default int.MaxValue is read by c_Ms as "no timeout".
		/// </summary>
		private int _timeout = int.MaxValue;
		/// <summary>
		/// The field is volatile, so a Close or failure on one thread is seen by GetSessionStatus
		/// on another.
		/// </summary>
		private volatile bool _closed;

		/// <summary>Socket buffer sizes for the next Connect; 0 keeps the system's.</summary>
		internal int SendBufferSize;
		internal int ReceiveBufferSize;

		public int Timeout
		{
			set
			{
				_timeout = value;
				// Before Connect the value is only stored; Connect applies it to the socket it
				// creates.
				if (_socket != null)
					_socket.SendTimeout = c_Ms(value);
			}
		}

		/// <summary>
		/// Maps the interface's timeout onto the socket convention, where 0 means no limit. For
		/// example, -5 and int.MaxValue both give 0, and 3000 gives 3000.
		/// </summary>
		internal static int c_Ms(int timeout)
		{
			return timeout <= 0 || timeout == int.MaxValue ? 0 : timeout;
		}

		public void Connect(string host, int port)
		{
			IPAddress[] addresses = Dns.GetHostAddresses(host);
			// This starting value is what gets thrown when DNS returns no addresses.
			SocketException last = new SocketException((int)SocketError.HostNotFound);
			foreach (IPAddress address in addresses)
			{
				Socket socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				try
				{
					if (SendBufferSize > 0)
						socket.SendBufferSize = SendBufferSize;
					if (ReceiveBufferSize > 0)
						socket.ReceiveBufferSize = ReceiveBufferSize;
					// The connect is asynchronous so that the wait can be bounded. With Timeout
					// 5000, WaitOne waits 5000 ms and then throws TimedOut; with no limit, ms is 0
					// and the wait is -1 (infinite).
					IAsyncResult ar = socket.BeginConnect(address, port, null, null);
					int ms = c_Ms(_timeout);
					if (!ar.AsyncWaitHandle.WaitOne(ms == 0 ? -1 : ms))
						throw new SocketException((int)SocketError.TimedOut);
					socket.EndConnect(ar);
					socket.NoDelay = true;
					// Here 0 again means sends never time out.
					socket.SendTimeout = ms;
					_socket = socket;
					return;
				}
				catch (SocketException e)
				{
					// This closes only the failed attempt's socket and keeps its error, then moves
					// to the next address. Only a SocketException continues the loop.
					socket.Close();
					last = e;
				}
			}
			// Reached only when every address failed; it carries the error from the last address
			// tried.
			throw last;
		}

		public void Close()
		{
			_closed = true;
			if (_socket != null)
				_socket.Close();
		}

		public SocketState GetSessionStatus()
		{
			if (_socket == null)
				return SocketState.NotConnected;
			// Socket.Connected reflects only the last operation, so _closed also covers Close and
			// failures seen by this class.
			return _closed || !_socket.Connected ? SocketState.Closed : SocketState.Connected;
		}

		public int Receive(byte[] buffer, int offset, int count, SocketFlags flags)
		{
			try
			{
				int n = _socket.Receive(buffer, offset, count, flags);
				// Zero bytes for a non-zero request means the peer closed the stream. A request of
				// count 0 returning 0 does not mark the socket closed.
				if (n == 0 && count > 0)
					_closed = true;
				return n;
			}
			catch
			{
				// Any exception marks the socket closed and is rethrown unchanged.
				_closed = true;
				throw;
			}
		}

		public int Send(byte[] buffer, int offset, int count, SocketFlags flags)
		{
			try
			{
				return _socket.Send(buffer, offset, count, flags);
			}
			catch
			{
				_closed = true;
				throw;
			}
		}

		public bool Poll(int microSeconds, SocketSelectMode mode)
		{
			return _socket.Poll(microSeconds, (SelectMode)mode);
		}

		public EndPoint LocalEndPoint { get { return _socket == null ? null : _socket.LocalEndPoint; } }

		public EndPoint RemoteEndPoint { get { return _socket == null ? null : _socket.RemoteEndPoint; } }
	}

	/// <summary>
	/// The direct-TCP socket factory, and socket helpers.
	/// </summary>
	internal class c_N5 : ISocketFactory
	{
		/// <summary>
		/// One shared instance, returned by c_Z5 whenever no factory is given.
		/// </summary>
		private static readonly c_N5 c_Default = new c_N5();

		public ISocket CreateSocket()
		{
			return new TcpSocket();
		}

		public override string ToString()
		{
			return "Direct connection";
		}

		/// <summary>
		/// Returns the factory given, or the direct-TCP factory when none is.
		/// </summary>
		internal static ISocketFactory c_Z5(ISocketFactory factory)
		{
			return factory ?? c_Default;
		}

		/// <summary>
		/// Describes a socket error for the user.
		/// </summary>
		internal static string c_JGD(SocketException e)
		{
			// NoData is grouped with HostNotFound. Codes not listed here fall back to the
			// exception's own message.
			switch (e.SocketErrorCode)
			{
				case SocketError.ConnectionRefused:
					return "The connection was refused by the remote host.";
				case SocketError.TimedOut:
					return "The connection attempt timed out.";
				case SocketError.HostNotFound:
				case SocketError.NoData:
					return "The host name could not be resolved.";
				case SocketError.HostUnreachable:
				case SocketError.NetworkUnreachable:
					return "The remote host cannot be reached.";
				case SocketError.ConnectionReset:
				case SocketError.ConnectionAborted:
					return "The connection was closed by the remote host.";
				default:
					return e.Message;
			}
		}
	}
}
