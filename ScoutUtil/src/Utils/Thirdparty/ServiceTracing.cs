/*
 * Writes health check results to the Application event log under one fixed source, registering the
 * source on first use. The message id becomes the entry's event ID.
 */
using System;
using System.Diagnostics;

namespace ScoutUtil.Utils.Thirdparty.Util
{
    /// <summary>
    /// Writes the scheduled health check's summary to the Application event log.
    /// </summary>
    public static class ServiceTracing
    {
        public const string EventSource = "Obrotro Health Check";

        public enum MessageIds
        {
            CheckPassWithNoIssue = 1000,
            CheckPassWithIssue = 1001,
            CheckFailed = 1002,
            Exception = 1003,
        }

        public static void WriteEventLog(string message, EventLogEntryType type, MessageIds id)
        {
            try
            {
                // Checking for or creating a source usually needs administrator rights. Any
                // failure here or in writing is logged and swallowed, so callers never see an
                // exception.
                if (!EventLog.SourceExists(EventSource))
                {
                    EventLog.CreateEventSource(EventSource, "Application");
                }
                EventLog.WriteEntry(EventSource, message, type, (int)id);
            }
            catch (Exception ex)
            {
                Common.Logging.Error("WriteEventLog failed: " + ex.Message);
            }
        }
    }
}
