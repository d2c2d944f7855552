/*
 * Static trace helpers that prefix each message with a local timestamp to the millisecond and a
 * level tag, then write it through System.Diagnostics.Trace, gated by the TraceSwitch named
 * TraceLevelSwitch. LogFilePath reports the file behind the first plain TextWriterTraceListener,
 * or an empty string when none is registered.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Telemetry.Tracing
{

    public static class TraceLogging
    {
        public static string LogFilePath
        {
            get
            {
                foreach (var listener in Trace.Listeners)
                {
                    // The comparison is on the exact type, so a subclass of
                    // TextWriterTraceListener is not matched.
                    if (listener.GetType() == typeof(TextWriterTraceListener))
                    {
                        var writer = ((TextWriterTraceListener)listener).Writer;
                        return (((StreamWriter)writer).BaseStream as FileStream).Name;
                    }
                }
                return "";
            }
        }


        static string logTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// The level comes from the application's configured switches. Levels nest: Error passes at
        /// Error and above, Warning at Warning and above, Info at Info or Verbose, and Debug only
        /// at Verbose; Off writes nothing.
        /// </summary>
        static TraceSwitch globalTraceSwitch = new TraceSwitch("TraceLevelSwitch", "Global trace level switch");

        /// <summary>
        /// The compiler fills in the caller's member name, file path and line number at each call
        /// site.
        /// </summary>
        public static void Error(string message, Exception ex = null, [CallerMemberName] string sourceMember = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceError, string.Format("{0} ERROR: {1} \r\n\tIn:{2} \r\n\tSource file: {3}\r\n\tLine: {4}", DateTime.Now.ToString(logTimeFormat), message, sourceMember, sourceFilePath, sourceLineNumber));
        }

        public static void Info(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceInfo, string.Format("{0} INFO: {1}", DateTime.Now.ToString(logTimeFormat), message));
        }

        public static void Warning(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceWarning, string.Format("{0} WARNING: {1}", DateTime.Now.ToString(logTimeFormat), message));
        }

        public static void Debug(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceVerbose, string.Format("{0} DEBUG: {1}", DateTime.Now.ToString(logTimeFormat), message));
        }
    }
}
