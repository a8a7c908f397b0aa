using System;
using System.Diagnostics;
using System.Text;

namespace Brirero.DLib.LogLib
{
	/// <summary>
	/// Diagnostic log of the libraries, written through System.Diagnostics.Trace. The level comes
	/// from the "BrireroParcel" switch and the listeners from the host's configuration file
	/// (system.diagnostics section); the default level is Warning.
	/// </summary>
	public static class Logger
	{
		private static readonly TraceSwitch _Level = new TraceSwitch("BrireroParcel", "Brirero Parcel log level", "Warning");

		/// <summary>
		/// Reloads the trace switches and listeners from the configuration file.
		/// </summary>
		public static void CheckConfiguration()
			=> Trace.Refresh();

		public static bool IsDebugEnabled()
			=> _Level.TraceVerbose;

		public static void Debug(string message)
		{
			if (_Level.TraceVerbose) { Write("DEBUG", message); }
		}

		public static void DebugFormat(string format, params object[] args)
		{
			if (_Level.TraceVerbose) { Write("DEBUG", string.Format(format, args)); }
		}

		public static void Warn(string message)
		{
			if (_Level.TraceWarning) { Write("WARN", message); }
		}

		public static void WarnEx(string message, Exception ex)
		{
			if (_Level.TraceWarning) { Write("WARN", message + Environment.NewLine + ex); }
		}

		public static void Error(string message)
		{
			if (_Level.TraceError) { Write("ERROR", message); }
		}

		public static void ErrorEx(string message, Exception ex)
		{
			if (_Level.TraceError) { Write("ERROR", message + Environment.NewLine + ex); }
		}

		public static void ErrorFormat(string format, params object[] args)
		{
			if (_Level.TraceError) { Write("ERROR", string.Format(format, args)); }
		}

		private static void Write(string level, string message)
			=> Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message), "BrireroParcel");
	}

	/// <summary>
	/// The log of one library object's transactions, returned to the caller as TransactionLog.
	/// Each entry is one line: the level, then the message.
	/// </summary>
	public class TransactionLogger
	{
		private readonly StringBuilder _Text = new StringBuilder();

		public void Info(string message)
			=> Add("INFO ", message);

		public void InfoFormat(string format, params object[] args)
			=> Add("INFO ", string.Format(format, args));

		public void DebugFormat(string format, params object[] args)
			=> Add("DEBUG", string.Format(format, args));

		public void Error(string message)
			=> Add("ERROR", message);

		public void ErrorEx(string message, Exception ex)
			=> Add("ERROR", message + " " + ex.GetType().FullName + ": " + ex.Message);

		private void Add(string level, string message)
		{
			lock (_Text) { _Text.Append(level).Append(" -->     ").AppendLine(message); }
		}

		public override string ToString()
		{
			lock (_Text) { return _Text.ToString(); }
		}
	}
}
