using System;
using System.Text;
using System.Threading;

namespace ComponentPro.Net
{
	/// <summary>
	/// A channel of a SecureShellConnection (RFC 4254): a byte stream both ways with window
	/// accounting. The connection's reader thread hands it its messages.
	/// </summary>
	public class SecureShellChannel
	{
		private const byte SSH_MSG_CHANNEL_OPEN = 90;
		private const byte SSH_MSG_CHANNEL_OPEN_CONFIRMATION = 91;
		private const byte SSH_MSG_CHANNEL_OPEN_FAILURE = 92;
		private const byte SSH_MSG_CHANNEL_WINDOW_ADJUST = 93;
		private const byte SSH_MSG_CHANNEL_DATA = 94;
		private const byte SSH_MSG_CHANNEL_EXTENDED_DATA = 95;
		private const byte SSH_MSG_CHANNEL_EOF = 96;
		private const byte SSH_MSG_CHANNEL_CLOSE = 97;
		private const byte SSH_MSG_CHANNEL_REQUEST = 98;
		private const byte SSH_MSG_CHANNEL_SUCCESS = 99;
		private const byte SSH_MSG_CHANNEL_FAILURE = 100;
		private const int c_MaxPacket = 0x8000;

		private readonly SecureShellConnection _connection;
		private readonly uint _localId;
		private readonly int _windowSize;
		private readonly object _sync = new object();
		private uint _remoteId;
		private uint _remoteWindow;
		private int _remoteMaxPacket;
		private volatile SecureShellChannelState _state;
		private byte[] _buffer = new byte[c_MaxPacket];
		private int _start;
		private int _count;
		private int _consumed;
		private bool _eof;
		private bool _closeSent;
		private int _reply = -1;
		private string _failure;

		internal SecureShellChannel(SecureShellConnection connection, uint localId, int windowSize)
		{
			_connection = connection;
			_localId = localId;
			_windowSize = windowSize;
			_state = SecureShellChannelState.Opening;
		}

		internal uint c_LocalId { get { return _localId; } }

		public SecureShellChannelState State { get { return _state; } }

		/// <summary>
		/// The number of received bytes not read yet.
		/// </summary>
		public int Available
		{
			get
			{
				lock (_sync)
					return _count;
			}
		}

		private void c_Wait()
		{
			if (!Monitor.Wait(_sync, _connection.c_WaitMs))
				throw new SecureShellException("The server did not answer in time.", null, SecureShellExceptionStatus.Timeout, false, null);
		}

		private void c_ThrowClosed()
		{
			_connection.c_ThrowIfFailed();
			throw new SecureShellException(_failure ?? "The channel has been closed.", null, SecureShellExceptionStatus.ConnectionClosed, _failure != null, null);
		}

		internal void c_Open(string type)
		{
			_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_OPEN).WriteName(type).WriteUInt32(_localId)
				.WriteUInt32((uint)_windowSize).WriteUInt32(c_MaxPacket).ToArray());
			lock (_sync)
			{
				while (_state == SecureShellChannelState.Opening)
					c_Wait();
				if (_state != SecureShellChannelState.Connected)
					c_ThrowClosed();
			}
		}

		private void c_Request(string type, string value)
		{
			lock (_sync)
			{
				if (_state != SecureShellChannelState.Connected)
					c_ThrowClosed();
				_reply = -1;
			}
			_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_REQUEST).WriteUInt32(_remoteId).WriteName(type).WriteBool(true)
				.WriteString(value, _connection.Encoding).ToArray());
			lock (_sync)
			{
				while (_reply < 0 && _state == SecureShellChannelState.Connected)
					c_Wait();
				if (_reply < 0)
					c_ThrowClosed();
				if (_reply == 0)
					throw new SecureShellException(string.Format("The server refused the {0} request \"{1}\".", type, value), null,
						SecureShellExceptionStatus.OperationFailed, true, null);
			}
		}

		/// <summary>
		/// Starts a subsystem, such as "sftp", on this session.
		/// </summary>
		public void RequestSubsystem(string name)
		{
			c_Request("subsystem", name);
		}

		/// <summary>
		/// Runs a command on this session; its output is read with Receive.
		/// </summary>
		public void RequestExec(string command)
		{
			c_Request("exec", command);
		}

		/// <summary>
		/// Sends data, in packets no larger than the server accepts, waiting for window space. A
		/// 0-byte send sends SSH_MSG_IGNORE: it checks that the connection is alive, and a failure
		/// shows in State rather than as an exception.
		/// </summary>
		public void Send(byte[] buffer, int offset, int count)
		{
			if (count == 0)
			{
				if (_state == SecureShellChannelState.Connected)
				{
					try
					{
						_connection.c_SendPacket(new SshDataWriter(2).WriteUInt32(0).ToArray());
					}
					catch (SecureShellException)
					{
						c_Closed();
					}
				}
				return;
			}
			while (count > 0)
			{
				int n;
				lock (_sync)
				{
					while (_remoteWindow == 0 && _state == SecureShellChannelState.Connected)
						c_Wait();
					if (_state != SecureShellChannelState.Connected)
						c_ThrowClosed();
					n = (int)Math.Min(Math.Min((uint)count, _remoteWindow), (uint)_remoteMaxPacket);
					_remoteWindow -= (uint)n;
				}
				_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_DATA).WriteUInt32(_remoteId).WriteBytes(buffer, offset, n).ToArray());
				offset += n;
				count -= n;
			}
		}

		/// <summary>
		/// Reads received data, waiting for some; returns 0 at the end of the data. The window is
		/// adjusted as the data is read.
		/// </summary>
		public int Receive(byte[] buffer, int offset, int count)
		{
			int n;
			uint adjust = 0;
			lock (_sync)
			{
				while (_count == 0 && !_eof && _state == SecureShellChannelState.Connected)
					c_Wait();
				if (_count == 0)
					return 0;
				n = Math.Min(count, _count);
				Buffer.BlockCopy(_buffer, _start, buffer, offset, n);
				_start += n;
				_count -= n;
				adjust = c_Consume(n);
			}
			c_Adjust(adjust);
			return n;
		}

		/// <summary>
		/// Counts bytes taken from the window; returns the adjustment to send once half of it is used.
		/// </summary>
		private uint c_Consume(int n)
		{
			_consumed += n;
			if (_consumed < _windowSize / 2 || _eof || _state != SecureShellChannelState.Connected)
				return 0;
			uint adjust = (uint)_consumed;
			_consumed = 0;
			return adjust;
		}

		private void c_Adjust(uint adjust)
		{
			if (adjust > 0)
				_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_WINDOW_ADJUST).WriteUInt32(_remoteId).WriteUInt32(adjust).ToArray());
		}

		/// <summary>
		/// Sends EOF and CLOSE, and waits for the server's CLOSE unless PostponeChannelClose is set.
		/// </summary>
		public void Shutdown()
		{
			lock (_sync)
			{
				if (_state != SecureShellChannelState.Connected || _closeSent)
					return;
				_closeSent = true;
				_state = SecureShellChannelState.Closing;
			}
			try
			{
				_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_EOF).WriteUInt32(_remoteId).ToArray());
				_connection.c_SendPacket(new SshDataWriter(SSH_MSG_CHANNEL_CLOSE).WriteUInt32(_remoteId).ToArray());
				if ((_connection.Options & SshOptions.PostponeChannelClose) == 0)
				{
					lock (_sync)
					{
						while (_state == SecureShellChannelState.Closing)
							c_Wait();
					}
				}
			}
			catch (SecureShellException)
			{
				c_Closed();
			}
		}

		/// <summary>
		/// Marks the channel closed when the connection ends.
		/// </summary>
		internal void c_Closed()
		{
			lock (_sync)
			{
				_state = SecureShellChannelState.Closed;
				Monitor.PulseAll(_sync);
			}
			_connection.c_Remove(this);
		}

		/// <summary>
		/// Handles a channel message (types 91 to 100) on the connection's reader thread.
		/// </summary>
		internal void c_Handle(byte[] m)
		{
			SshDataReader r = new SshDataReader(m, 5);
			uint adjust = 0;
			byte[] reply = null;
			lock (_sync)
			{
				switch (m[0])
				{
					case SSH_MSG_CHANNEL_OPEN_CONFIRMATION:
						_remoteId = r.ReadUInt32();
						_remoteWindow = r.ReadUInt32();
						_remoteMaxPacket = (int)Math.Min(r.ReadUInt32(), c_MaxPacket);
						_state = SecureShellChannelState.Connected;
						break;
					case SSH_MSG_CHANNEL_OPEN_FAILURE:
						r.ReadUInt32();
						_failure = "The server refused to open the channel: " + r.ReadString(Encoding.UTF8);
						_state = SecureShellChannelState.Closed;
						break;
					case SSH_MSG_CHANNEL_WINDOW_ADJUST:
						_remoteWindow += r.ReadUInt32();
						break;
					case SSH_MSG_CHANNEL_DATA:
						c_Append(r.ReadBytes());
						break;
					case SSH_MSG_CHANNEL_EXTENDED_DATA:
						// Standard error is dropped, but it still uses up the window.
						r.ReadUInt32();
						adjust = c_Consume(r.ReadBytes().Length);
						break;
					case SSH_MSG_CHANNEL_EOF:
						_eof = true;
						break;
					case SSH_MSG_CHANNEL_CLOSE:
						if (!_closeSent)
							reply = new SshDataWriter(SSH_MSG_CHANNEL_CLOSE).WriteUInt32(_remoteId).ToArray();
						_closeSent = true;
						_state = SecureShellChannelState.Closed;
						break;
					case SSH_MSG_CHANNEL_REQUEST:
						// exit-status, exit-signal, keepalive@openssh.com: nothing is kept.
						r.ReadName();
						if (r.ReadBool())
							reply = new SshDataWriter(SSH_MSG_CHANNEL_FAILURE).WriteUInt32(_remoteId).ToArray();
						break;
					case SSH_MSG_CHANNEL_SUCCESS:
						_reply = 1;
						break;
					case SSH_MSG_CHANNEL_FAILURE:
						_reply = 0;
						break;
				}
				Monitor.PulseAll(_sync);
			}
			if (_state == SecureShellChannelState.Closed)
				_connection.c_Remove(this);
			if (reply != null)
				_connection.c_SendPacket(reply);
			c_Adjust(adjust);
		}

		private void c_Append(byte[] data)
		{
			if (_start + _count + data.Length > _buffer.Length)
			{
				byte[] buffer = _count + data.Length > _buffer.Length ? new byte[Math.Max(_buffer.Length * 2, _count + data.Length)] : _buffer;
				Buffer.BlockCopy(_buffer, _start, buffer, 0, _count);
				_buffer = buffer;
				_start = 0;
			}
			Buffer.BlockCopy(data, 0, _buffer, _start + _count, data.Length);
			_count += data.Length;
		}
	}
}
