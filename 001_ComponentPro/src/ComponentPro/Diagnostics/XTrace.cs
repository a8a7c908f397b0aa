using System;
using System.Collections.Generic;
using System.Text;

namespace ComponentPro.Diagnostics
{
    /// <summary>
    /// Hands the library's trace lines at or above <see cref="Level"/> to its listeners.
    /// </summary>
    public class XTrace
    {
        private static readonly XTrace c_default = new XTrace();
        private readonly List<UltimateTextWriterTraceListener> listeners = new List<UltimateTextWriterTraceListener>();
        private TraceEventType level = TraceEventType.Information;

        /// <summary>
        /// Gets the process-wide tracer that file systems use by default.
        /// </summary>
        public static XTrace Default
        {
            get { return c_default; }
        }

        /// <summary>
        /// Gets or sets the most detailed level passed on to the listeners.
        /// </summary>
        public TraceEventType Level
        {
            get { return level; }
            set { level = value; }
        }

        /// <summary>
        /// Gets the listeners that receive the trace lines.
        /// </summary>
        public List<UltimateTextWriterTraceListener> Listeners
        {
            get { return listeners; }
        }

        /// <summary>
        /// Determines whether a line of the given level reaches any listener of the tracer.
        /// </summary>
        public static bool ShouldLog(XTrace trace, TraceEventType eventType)
        {
            // Levels grow with detail (Critical 1 ... Verbose 4096), so a line passes when its
            // level is not above the tracer's.
            return trace != null && eventType != TraceEventType.None && eventType <= trace.level && trace.listeners.Count > 0;
        }

        public void WriteLine(object source, TraceEventType eventType, string category, string message)
        {
            if (!ShouldLog(this, eventType))
                return;
            UltimateTextWriterTraceListener[] targets;
            lock (listeners)
                targets = listeners.ToArray();
            foreach (UltimateTextWriterTraceListener listener in targets)
                listener.TraceData(source, eventType, category, message);
        }

        public void WriteLine(object source, TraceEventType eventType, string category, string format, params object[] args)
        {
            if (ShouldLog(this, eventType))
                WriteLine(source, eventType, category, args == null || args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>
        /// Writes the message followed by the bytes in hexadecimal.
        /// </summary>
        public void WriteLine(object source, TraceEventType eventType, string category, string message, byte[] data, int offset, int count)
        {
            if (!ShouldLog(this, eventType))
                return;
            StringBuilder sb = new StringBuilder(message);
            for (int i = 0; i < count; i++)
                sb.Append(i % 16 == 0 ? Environment.NewLine : " ").Append(data[offset + i].ToString("X2"));
            WriteLine(source, eventType, category, sb.ToString());
        }
    }

    /// <summary>
    /// Trace listener that receives each line of the library; derived listeners send it where they like.
    /// </summary>
    public abstract class UltimateTextWriterTraceListener : System.Diagnostics.TextWriterTraceListener
    {
        public abstract void TraceData(object source, TraceEventType eventType, string category, string message);
    }
}
