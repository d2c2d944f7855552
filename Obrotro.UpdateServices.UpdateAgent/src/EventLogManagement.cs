using System;
using System.Diagnostics;
using Obrotro.UpdateServices.UpdateAgent;

namespace Obrotro.UpdateServices.EventLogManagement
{
    public interface IEventLogManager
    {
        void DetectedInfo(string source, EventIds id, params string[] args);
        void DetectedWarning(string source, EventIds id, params string[] args);
        void DetectedError(string source, EventIds id, params string[] args);
    }

    /// <summary>
    /// Writes events to the Application event log under the given source (or the application id
    /// when none is given), the arguments joined by new lines. Writing never throws: a log that
    /// cannot be written (no rights, no event log) loses the entry.
    /// Under Mono the event log is a no-op unless MONO_EVENTLOG_TYPE=local:&lt;dir&gt; is set.
    /// </summary>
    public class EventLogManager : IEventLogManager
    {
        private const string LogName = "Application";
        private readonly string m_appId;

        public EventLogManager(string appId)
        {
            m_appId = appId;
        }

        public void DetectedInfo(string source, EventIds id, params string[] args) => Write(source, id, EventLogEntryType.Information, args);

        public void DetectedWarning(string source, EventIds id, params string[] args) => Write(source, id, EventLogEntryType.Warning, args);

        public void DetectedError(string source, EventIds id, params string[] args) => Write(source, id, EventLogEntryType.Error, args);

        private void Write(string source, EventIds id, EventLogEntryType type, string[] args)
        {
            try
            {
                source = string.IsNullOrEmpty(source) ? m_appId : source;
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, LogName);
                }
                EventLog.WriteEntry(source, id + Environment.NewLine + string.Join(Environment.NewLine, args ?? new string[0]), type, (int)id);
            }
            catch (Exception)
            {
            }
        }
    }
}
