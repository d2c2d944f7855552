/*
 * Writes timestamped, level-tagged lines to System.Diagnostics.Trace, gated by one shared
 * TraceSwitch named TraceLevelSwitch whose level comes from application configuration. Where the
 * output lands depends on the configured Trace listeners. LogFilePath reports the file behind the
 * first plain TextWriterTraceListener.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ScoutUtil.Utils.Common
{
    public static class Logging
    {
        static string logTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static TraceSwitch globalTraceSwitch = new TraceSwitch("TraceLevelSwitch", "Global trace level switch");

        public static string LogFilePath
        {
            get
            {
                foreach (TraceListener listener in Trace.Listeners)
                {
                    // Matches the exact type, so subclasses of TextWriterTraceListener are
                    // skipped. The listener's writer must be a StreamWriter over a FileStream for
                    // the name to be read. With no such listener the result is empty.
                    if (listener.GetType() == typeof(TextWriterTraceListener))
                    {
                        return (((System.IO.StreamWriter)((TextWriterTraceListener)listener).Writer).BaseStream as System.IO.FileStream).Name;
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// The caller's member name, file path and line number are filled in automatically at each
        /// call site and written on indented lines after the message.
        /// </summary>
        public static void Error(string message, Exception ex = null,
                [CallerMemberName] string sourceMember = "",
                [CallerFilePath] string sourceFilePath = "",
                [CallerLineNumber] int sourceLineNumber = 0
                )
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceError, $"{DateTime.Now.ToString(logTimeFormat)} ERROR: {message} \r\n\tIn:{sourceMember} \r\n\tSource file: {sourceFilePath}\r\n\tLine: {sourceLineNumber}");
        }

        public static void Info(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceInfo, $"{DateTime.Now.ToString(logTimeFormat)} INFO: {message}");
        }

        public static void Warning(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceWarning, $"{DateTime.Now.ToString(logTimeFormat)} WARNING: {message}");
        }

        /// <summary>
        /// Written only when the switch is at Verbose, the most detailed level.
        /// </summary>
        public static void Debug(string message)
        {
            Trace.WriteLineIf(globalTraceSwitch.TraceVerbose, $"{DateTime.Now.ToString(logTimeFormat)} DEBUG: {message}");
        }
    }
}
