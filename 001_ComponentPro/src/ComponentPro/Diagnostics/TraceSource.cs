using System.Diagnostics ;

namespace ComponentPro.Diagnostics
{
    /// <summary>
    /// A filter to choose which trace sources should produce traces.
    /// </summary>
    public interface ITraceSourceFilter
    {
        /// <summary>
        /// Gets if the specified trace source should produce traces.
        /// </summary>
        /// <param name="source">Trace source to check</param>
        /// <returns>true if the trace source should produce traces, otherwise false.</returns>
        bool Matches ( object source ) ;
    }

    /// <summary>
    /// An object that manages which trace listeners need to be used for getting traces for the trace target.
    /// </summary>
    public interface ITraceSource
    {
        /// <summary>
        /// Gets or sets the source object that needs to be filtered.
        /// </summary>
        object TraceSource { get ; set ; }

        /// <summary>
        /// Gets or sets an object that describes which trace listeners need to be used for receiving traces.
        /// </summary>
        XTrace TraceListenerManager { get ; set ; }
    }

    /// <summary>
    /// Types of trace.
    /// </summary>
    public enum TraceEventType
    {
        /// <summary>
        /// No event information.
        /// </summary>
        None ,

        /// <summary>
        /// Specifies events that indicate serious errors
        /// </summary>
        Critical = ( int )System.Diagnostics.TraceLevel.Error ,

        /// <summary>
        /// Specifies events that indicate error conditions
        /// </summary>
        Error = ( int )System.Diagnostics.TraceLevel.Error * 2 ,

        /// <summary>
        /// Specifies events that indicate warning conditions
        /// </summary>
        Warning = ( int )System.Diagnostics.TraceLevel.Warning * 2 ,

        /// <summary>
        /// Specifies events that provide general information
        /// </summary>
        Information = 8 ,

        /// <summary>
        /// Specifies events that provide debugging information
        /// </summary>
        Debug = 16 ,

        /// <summary>
        /// Specifies events that provide detailed debugging information
        /// </summary>
        Verbose = 4096 ,
    } ;
}
