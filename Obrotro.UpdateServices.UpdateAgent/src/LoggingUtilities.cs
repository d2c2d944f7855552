/*
 * Routes agent messages to one trace module, and to the console when running interactively,
 * tagging each with the calling member, source file and line. The four public Trace methods differ
 * only in the Severity they pass to Trace. Trace formats the text and hands it to WriteLogToFile,
 * which picks the matching trace call. EventLogManager is a shared static that other classes use
 * to report events under the agent's application ID.
 */
using System;
using Obrotro.Diagnostics.Tracing;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Obrotro.UpdateServices.EventLogManagement;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Names the trace module VdaUpgradeAgent, the same name Log.UpgradeAgent uses for the module
    /// it writes to.
    /// </summary>
    [TraceModule("VdaUpgradeAgent", null)]
    sealed class VdaUpdateServiceTraceModuleInstaller : TraceModuleInstaller
    {
    }

    internal sealed class Log : TraceModule<VdaUpdateServiceTraceModuleInstaller>
    {
        public static readonly TraceModule UpgradeAgent = new TraceModule("VdaUpgradeAgent");
    }

    static class CustomLogger
    {
        enum Severity
        {
            Info,
            Warn,
            Error,
            Verb
        }
        public static IEventLogManager EventLogManager = new EventLogManager(UpdateAgentConstants.UpdateAgentServiceAppID) ;
        /// <summary>
        /// The caller-info attributes make the compiler fill in the caller's member name, file path
        /// and line, so callers pass only the message.
        /// </summary>
        public static void TraceInfo(string message,
               [CallerMemberName] string memberName = "",
               [CallerFilePath] string sourceFilePath = "",
               [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Info, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void TraceWarn(string message,
               [CallerMemberName] string memberName = "",
               [CallerFilePath] string sourceFilePath = "",
               [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Warn, message, memberName, sourceFilePath, sourceLineNumber);
        }

        public static void TraceError(string message,
               [CallerMemberName] string memberName = "",
               [CallerFilePath] string sourceFilePath = "",
               [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Error, message, memberName, sourceFilePath, sourceLineNumber);
        }


        public static void TraceVerb(string message,
           [CallerMemberName] string memberName = "",
           [CallerFilePath] string sourceFilePath = "",
           [CallerLineNumber] int sourceLineNumber = 0)
        {
            Trace(Severity.Verb, message, memberName, sourceFilePath, sourceLineNumber);
        }
        private static void Trace(Severity severity, string message, string memberName, string sourceFilePath, int sourceLineNumber)
        {
            // Produces text like [Refresh][Client.cs][42]: Refresh Entry. This text goes to the
            // trace whatever the severity.
            string logMessage = string.Format("[{0}][{1}][{2}]: {3}", memberName, sourceFilePath, sourceLineNumber, message);
            WriteLogToFile(severity, logMessage);

            // UserInteractive is false when running as a service, so the console copy appears only
            // in interactive runs.
            if (Environment.UserInteractive)
            {
                Console.WriteLine(logMessage);
            }
        }
        private static void WriteLogToFile(Severity severity, string message)
        {
            switch (severity)
            {
                case Severity.Info:
                    Log.UpgradeAgent.TraceInformation(message);
                    break;
                case Severity.Warn:
                    Log.UpgradeAgent.TraceWarning(message);
                    break;
                case Severity.Error:
                    Log.UpgradeAgent.TraceError(message);
                    break;
                case Severity.Verb:
                    Log.UpgradeAgent.TraceVerbose(message);
                    break;
            }
        }
    }
}
