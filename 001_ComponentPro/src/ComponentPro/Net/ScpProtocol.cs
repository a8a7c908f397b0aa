using System;
using System.IO;
using System.Collections;
using System.Text;

using ComponentPro.Diagnostics;
using ComponentPro.Net;
using ComponentPro.IO;

#pragma warning disable 1591

namespace ComponentPro.Net {

	sealed class ScpStreamHelper {

		const int MaximumPayloadSize = 2048;
		readonly SecureShellChannel connection;
		System.ComponentModel.AsyncOperation operation;
		private readonly byte[] buffer;
		private int bufferedCount;
		private readonly Scp scp;

		public ScpStreamHelper(Scp scp, SecureShellChannel connection, System.ComponentModel.AsyncOperation operation) {
			this.scp = scp;
			this.connection = connection;
			this.operation = operation;
			buffer = new byte[MaximumPayloadSize];
		}

		public void Shutdown() {
			connection.Shutdown();
		}

		public void Send(ScpCommandMessage message) {
			Send(message, false);
		}

		internal long CopyFile(System.ComponentModel.AsyncOperation operation, 
			ref string outboundPath, ScpCommandMessage command, Stream stream, ProgressFileItem fileItem) {
			long copied = 0L;
			byte[] buffer = new byte[0x4000];
			int read = 0;
			((ScpFileInfo)fileItem.SourceFileInfo).length = command.Length;
			while (true) {
				// The progress event is raised before the remaining == 0 check, so the final event
				// reports the full length. For a 0-byte file, one event fires with 0 copied and no
				// data is read.
				long remaining = command.Length - copied;
				// Alert user we have read a block of data.
				FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(
					operation,
					TransferState.Copying,
					copied,
					(long)read,
					fileItem
					);
				FileSystemProgressEventArgs.RaiseEvent(e);
				// See if the user has signaled the copy process to stop.
				if (fileItem.CheckForCancellation())
					return copied;
				// Are we done copying yet?
				if (remaining == 0)
					break;
				// No? Great, read the next chunk.
				read = (int)Math.Min(remaining, (long)buffer.Length);
				// ReceiveBytes may return fewer bytes than requested. The loop keeps reading until
				// remaining reaches 0.
				read = ReceiveBytes(buffer, 0, read);
				if (read == 0) {
					scp.c_A7C(TraceEventType.Debug, c_KZ.Info, "Connection has been closed.");
					throw new ScpException("The server has closed the connection.",
						ScpExceptionStatus.ConnectionClosed);
				}
				scp.c_A7C(TraceEventType.Verbose, c_KZ.Response, " {0} bytes", read);
				copied += (long)read;
				stream.Write(buffer, 0, read);
			}
			// Acknowledge we're done.
			ScpCommandMessage response = ReceiveCommandMessage();
			// ReceiveCommandMessage throws for warning and fatal error, so this only catches other
			// commands arriving where the end-of-file status belongs.
			if (response.Command != 0)
				throw new ScpException(
					"Unclassifiable SCP error.",
					ScpExceptionStatus.ProtocolError);
			Send(new ScpCommandMessage(ScpCommand.SetSuccess));
			return copied;
		}


		int ReceiveBytes(byte[] buffer, int offset, int length) {
			// Established connection might be Secure Shell.
			scp.CheckSecureShell();
			// Is there former data we need to transfer into this buffer first?
			int num = Math.Min(bufferedCount, length);
			if (num > 0) {
				// There's data in the buffer now. First we retrieve the buffered data. Then
				// we shift the remaining data in forward.
				Array.Copy(this.buffer, 0, buffer, offset, num);

				bufferedCount -= num;
				// Shifts the unread tail to the front so the buffered data always starts at index
				// 0. ReceiveScpLine depends on this when it decodes from offset 0.
				Array.Copy(this.buffer, num, this.buffer, 0, bufferedCount);
				return num;
			} else {
				// There's nothing waiting to go, so pull it off the wire.
				return connection.Receive(buffer, offset, length);
			}
		}


		internal ScpCommandMessage ReceiveCommandMessage() {
			return ReceiveCommandMessage(false);
		}

		internal ScpCommandMessage ReceiveCommandMessage(bool discardEof) {
			// Read the first byte.
			byte[] one = new byte[1];
			// With discardEof set, end of stream before the first byte returns null instead of
			// throwing. Callers must then handle a null message.
			if (ReceiveBytes(one, 0, 1) == 0) {
				scp.c_A7C(TraceEventType.Debug, c_KZ.Info, "Connection has been closed.");
				if (discardEof)
					return null;
				else
					throw new ScpException("The server has closed the connection.",
						ScpExceptionStatus.ConnectionClosed);
			}
			ScpCommand command = (ScpCommand)one[0];
			// Ok, switch over possibility.
			scp.ClearActivityAlert();
			switch (command) {
				case ScpCommand.SetSuccess:
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}", ScpCommandMessage.GetString(command));
					return new ScpCommandMessage(command);
				case ScpCommand.SetWarning:
				case ScpCommand.SetFatalError:
					// Warning and fatal error both carry a text line ending in '\n'. Both are
					// raised as exceptions, so a warning also aborts the operation.
					string message = ReceiveScpLine('\n');
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}{1}", ScpCommandMessage.GetString(command), message);
					throw new ScpException(message, ScpExceptionStatus.ProtocolError);
				case ScpCommand.CreateFile:
				case ScpCommand.CreateDirectory:
					// The header is read as "mode length name\n". The leading 'C' or 'D' was
					// already taken as the command byte, so mode holds only the digits, for
					// example "0644".
					string mode = ReceiveScpLine(' ');
					string lengthString = ReceiveScpLine(' ');
					// Convert length.
					long length;
					if (!long.TryParse(lengthString, out length))
						throw new ScpException("Unparsable server response.",
							ScpExceptionStatus.InvalidResponse);
					string filename = ReceiveScpLine('\n');
					ScpCommandMessage createCommand = new ScpCommandMessage(command, mode, length, filename);
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}", createCommand);
					return createCommand;
				case ScpCommand.FinishDirectory:
					// Consume the final \n.
					ReceiveScpLine('\n');
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}", ScpCommandMessage.GetString(command));
					return new ScpCommandMessage(command);
				case ScpCommand.SetTime:
					// The header is read as "mtime 0 atime 0\n". The second and fourth fields are
					// read and discarded.
					string mtimeString = ReceiveScpLine(' ');
					ReceiveScpLine(' ');
					string atimeString = ReceiveScpLine(' ');
					ReceiveScpLine('\n');
					// Convert times.
					long mtime;
					if (!long.TryParse(mtimeString, out mtime))
						throw new ScpException("Unparsable server response.",
							ScpExceptionStatus.InvalidResponse);
					long atime;
					if (!long.TryParse(atimeString, out atime))
						throw new ScpException("Unparsable server response.",
							ScpExceptionStatus.InvalidResponse);
					ScpCommandMessage setTimeCommand = new ScpCommandMessage(command, mtime, atime);
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}", setTimeCommand);
					return setTimeCommand;
				default:
					scp.c_A7C(TraceEventType.Information, c_KZ.Response, "{0}", ScpCommandMessage.GetString(command));
					throw new InvalidOperationException("Invalid command.");
			}
		}

		string ReceiveScpLine(char seeking) {
			// Runs until the separator is found in the shared buffer or the buffer fills. headpos
			// skips bytes already scanned, so each refill only searches the newly received data.
			for (int headpos = 0; ; ) {
				// Search for the requested character.
				int searchpos;
				for (searchpos = headpos; searchpos < this.bufferedCount; searchpos++) {
					if (buffer[searchpos] == seeking) {
						// The result excludes the separator. searchpos is then advanced past it,
						// so the separator is consumed and never reappears in the next field.
						string result = scp.Encoding.GetString(buffer, 0, searchpos);
						searchpos++;
						// Slide the remaining data back over so we can read the next command.
						this.bufferedCount -= searchpos;
						Array.Copy(buffer, searchpos, buffer, 0, this.bufferedCount);
						return result;
					}
				}
				// Now see if we can read.
				// Set up for a read without touching existing data.
				headpos = bufferedCount;
				int readlen = buffer.Length - bufferedCount;
				// The buffer holds MaximumPayloadSize (2048) bytes. A field longer than that with
				// no separator cannot be parsed, so this falls through to the InvalidResponse
				// throw.
				if (readlen == 0)
					break;
				// There's nothing waiting to go, so pull it off the wire.
				int length = connection.Receive(this.buffer, bufferedCount, readlen);
				if (length == 0)
					throw new ScpException("The server has closed the connection.",
						ScpExceptionStatus.ConnectionClosed);
				bufferedCount += length;
			}

			throw new ScpException("Unparsable server response.",
				ScpExceptionStatus.InvalidResponse);
		}

		void SendInternal(byte[] b, int pos, int len) {
			connection.Send(b, pos, len);
		}

		public void Send(ScpCommandMessage message, bool asBytes) {
			// Established connection might be Secure Shell.
			scp.CheckSecureShell();
			try {
				switch (message.Command) {
					case ScpCommand.SetSuccess:
					case ScpCommand.SetWarning:
					case ScpCommand.SetFatalError:
						// Send command.
						byte[] buffer = new byte[1];
						buffer[0] = (byte)message.Command;
						SendInternal(buffer, 0, 1);
						this.scp.c_A7C(TraceEventType.Information, c_KZ.Command, ScpCommandMessage.GetString(message.Command));
						break;
					case ScpCommand.CreateFile:
					case ScpCommand.CreateDirectory:
					case ScpCommand.SetTime:
					case ScpCommand.FinishDirectory:
						// Send ASCII command.
						byte[] request = message.GetBytes(scp.Encoding);
						SendInternal(request, 0, request.Length);
						this.scp.c_A7C(TraceEventType.Information, c_KZ.Command, message.ToString());
						break;
					default:
						throw new InvalidOperationException("Invalid command.");
				}

			} catch (SecureShellException) {
				// Data may still be there to receive.
				if (connection.State != SecureShellChannelState.Closed || connection.Available <= 0)
					throw;
			}


		}

		internal long CopyStreamToUpload(System.ComponentModel.AsyncOperation operation, string filename,
			string outboundPath, Stream stream, ProgressFileItem fileItem) {
			// Buffer for copying.
			byte[] buffer = new byte[8192];
			long copied = 0L;

			// Tell the server we're sending a file.
			Send(new ScpCommandMessage(ScpCommand.CreateFile, "0644", fileItem.Length, filename));
			// Wait for server's response.
			ScpCommandMessage response = ReceiveCommandMessage();
			if (response.Command != 0)
				throw new ScpException(
					"Unclassifiable SCP error.",
					ScpExceptionStatus.ProtocolError);

			scp.c_A7C(TraceEventType.Information, c_KZ.Info, "Uploading {0} bytes.", fileItem.Length);

			// count starts at 0, so the first progress event reports no block read. Later events
			// report the size of the previous block.
			int count = 0;
			do {

				// Alert user we have read a block of data.
				FileSystemProgressEventArgs e = new FileSystemProgressEventArgs(
					operation,
					TransferState.Copying,
					copied,
					(long)count,
					fileItem
					);
				FileSystemProgressEventArgs.RaiseEvent(e);
				count = buffer.Length;
				// A negative fileItem.Length means the size is unknown, and the stream is read
				// until it is exhausted. Otherwise each block is capped by the bytes left, for
				// example 10000 bytes gives blocks of 8192 and 1808.
				if (fileItem.Length >= 0) {
					count = (int)Math.Min((long)fileItem.Length - copied, (long)count);
				}
				// Read a block of data.
				if (count > 0) {
					// See if the user has signaled the copy process to stop.
					if (fileItem.CheckForCancellation())
						return copied;
					// Not cancelled, so read some data.
					count = stream.Read(buffer, 0, count);
					if (count == 0)
						break;
				}
				// Were we able to read any bytes? If not, we're done.	
				if (count == 0)
					break;
				// Write buffer to network stream.           
				SendInternal(buffer, 0, count);
				scp.c_A7C(TraceEventType.Verbose, c_KZ.Command, " {0} bytes", count);
				copied += count;
			} while (true);
			// Tell the other side we're done.
			Send(new ScpCommandMessage(ScpCommand.SetSuccess));
			// Receive final response.
			response = ReceiveCommandMessage();
			if (response.Command != 0)
				throw new ScpException(
					"Unclassifiable SCP error.",
					ScpExceptionStatus.ProtocolError);
			return copied;
		}
	}


	/// <summary>
	/// SCP command message.
	/// SCP protocol does not use a binary representation of messages, but rather simple ASCII strings.
	/// </summary>
	sealed class ScpCommandMessage {

		readonly long atime;
		readonly long length;
		readonly long mtime;
		readonly string message;
		readonly string filename;
		readonly string mode;
		readonly ScpCommand command;

		public ScpCommandMessage(ScpCommand command) {
			// Each constructor accepts only the commands whose fields it fills. This keeps
			// ToString from formatting a command without its data.
			if (command != ScpCommand.SetSuccess && command != ScpCommand.FinishDirectory)
				throw new ArgumentException("Expected value is ScpCommand.SetSuccess or ScpCommand.FinishDirectory", "command");
			this.command = command;
		}

		public ScpCommandMessage(ScpCommand command, string message) {
			if (command != ScpCommand.SetWarning && command != ScpCommand.SetFatalError)
				throw new ArgumentException("Expected value is ScpCommand.SetWarning or ScpCommand.SetFatalError", "command");
			if (message == null)
				throw new ArgumentNullException("message");
			this.command = command;
			this.message = message;
		}

		public ScpCommandMessage(ScpCommand command, long mtime, long atime) {
			if (command != ScpCommand.SetTime)
				throw new ArgumentException("Expected value is ScpCommand.SetTime", "command");
			this.command = command;
			this.atime = atime;
			this.mtime = mtime;
		}

		public ScpCommandMessage(ScpCommand command, string mode, long length, string filename) {
			if (command != ScpCommand.CreateFile && command != ScpCommand.CreateDirectory)
				throw new ArgumentException("Expected value is ScpCommand.CreateFile or ScpCommand.CreateDirectory", "command");
			if (mode == null)
				throw new ArgumentNullException("mode");
			if (filename == null)
				throw new ArgumentNullException("filename");
			this.command = command;
			this.mode = mode;
			this.length = length;
			this.filename = filename;
		}

		public byte[] GetBytes(Encoding encoding) {
			// Every text command is sent terminated by '\n', which is also the terminator
			// ReceiveScpLine looks for.
			string request = this.ToString() + "\n";
			return encoding.GetBytes(request);
		}

		private static DateTime ConvertDateTime(long unixTime) {
			DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			// A Unix time in seconds, returned as UTC. For example 86400 gives 1970-01-02
			// 00:00:00.
			return unixEpoch.AddSeconds(unixTime);
		}

		public override string ToString() {
			switch (command) {
				case ScpCommand.CreateFile:
					// Command
					return "C" +
						mode +
						" " +
						// File size
						length +
						" " +
						// File name
						filename;
				case ScpCommand.CreateDirectory:
					// Command
					return "D" +
						mode +
						" 0 " +
						// File name
						filename;
				case ScpCommand.FinishDirectory:
					return "E";
				case ScpCommand.SetTime:
					// Command
					return "T" +
						mtime +
						" 0 " +
						atime +
						" 0";
				default:
					// Commands without a text form, such as SetSuccess, format as "X". Send
					// transmits those as a single raw byte and never calls GetBytes for them.
					return "X";
			}
		}

		public static string GetString(ScpCommand command) {
			if (command == ScpCommand.SetSuccess)
				return "OK";
			byte value = (byte)command;
			// Printable ASCII command bytes are shown as their character, for example 'C'. Others
			// are shown in hex, for example 0x01 becomes "(01)".
			if (value > 32 && value < 127)
				return ((char)value).ToString();
			else
				return String.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:X2})", (int)value);
		}

		public ScpCommand Command {
			get { return command; }
		}

		public long Length {
			get { return length; }
		}

		public string Filename {
			get { return filename; }
		}

		public DateTime AccessTime {
			get { return ConvertDateTime(atime); }
		}

		public DateTime ModificationTime {
			get { return ConvertDateTime(mtime); }
		}

		public string Message {
			get { return message; }
		}

		public string Mode {
			get { return mode; }
		}
	}
}
