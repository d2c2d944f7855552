// Stands in for Microsoft.Diagnostics.Tracing.Session.TraceEventSession (TraceEvent package): a named
// ETW real-time session, here living in this process. There is no ETW here, so the session's
// source replays the JSON-lines file that the environment variable TRACEEVENT_REPLAY_FILE or the
// appSetting "TraceEvent.ReplayFile" names (see ETWTraceEventSource), keeping the events of the
// enabled providers. A new session of a name stops the old one; Stop/Dispose end Process().
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public enum TraceEventSessionOptions { Create = 1, Attach = 2, NoRestartOnCreate = 4 }

    public sealed class TraceEventSession : IDisposable
    {
        private static readonly Dictionary<string, TraceEventSession> s_live = new Dictionary<string, TraceEventSession>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, KeyValuePair<TraceEventLevel, ulong>> _enabled = new Dictionary<Guid, KeyValuePair<TraceEventLevel, ulong>>();
        private ETWTraceEventSource _source;

        public TraceEventSession(string sessionName, string fileName = null)
        {
            SessionName = sessionName;
            ReplayFile = Environment.GetEnvironmentVariable("TRACEEVENT_REPLAY_FILE") ?? ConfigurationManager.AppSettings["TraceEvent.ReplayFile"];
            TraceEventSession old;
            lock (s_live)
            {
                s_live.TryGetValue(sessionName, out old);
                s_live[sessionName] = this;
            }
            old?.Stop();
        }

        public TraceEventSession(string sessionName, TraceEventSessionOptions options)
            : this(sessionName, (string)null)
        {
        }

        public string SessionName { get; }

        public bool StopOnDispose { get; set; } = true;

        public int BufferQuantumKB { get; set; } = 64;

        public int BufferSizeMB { get; set; } = 64;

        public bool IsActive => !Stopped.WaitOne(0);

        public ETWTraceEventSource Source => _source ?? (_source = new ETWTraceEventSource(this));

        internal string ReplayFile { get; }

        internal ManualResetEvent Stopped { get; } = new ManualResetEvent(false);

        public static List<string> GetActiveSessionNames()
        {
            lock (s_live) return s_live.Keys.ToList();
        }

        internal static TraceEventSession Find(string sessionName)
        {
            lock (s_live) return s_live.TryGetValue(sessionName, out var session) ? session : null;
        }

        /// <summary>
        /// Returns whether the provider was already enabled.
        /// </summary>
        public bool EnableProvider(Guid providerGuid, TraceEventLevel providerLevel = TraceEventLevel.Verbose, ulong matchAnyKeywords = ulong.MaxValue)
        {
            lock (_enabled)
            {
                var was = _enabled.ContainsKey(providerGuid);
                _enabled[providerGuid] = new KeyValuePair<TraceEventLevel, ulong>(providerLevel, matchAnyKeywords);
                return was;
            }
        }

        public void DisableProvider(Guid providerGuid)
        {
            lock (_enabled) _enabled.Remove(providerGuid);
        }

        internal bool Passes(TraceEvent traceEvent)
        {
            KeyValuePair<TraceEventLevel, ulong> enabled;
            lock (_enabled)
            {
                if (!_enabled.TryGetValue(traceEvent.ProviderGuid, out enabled))
                    return false;
            }
            var keywords = (ulong)traceEvent.Keywords;
            return (traceEvent.Level == TraceEventLevel.Always || traceEvent.Level <= enabled.Key)
                   && (keywords == 0 || enabled.Value == 0 || (keywords & enabled.Value) != 0);
        }

        /// <summary>
        /// Returns once the source has delivered every line now in the replay file (at most 5 s).
        /// </summary>
        public bool Flush()
        {
            ETWTraceEventSource.WaitForReplay(this, TimeSpan.FromSeconds(5));
            return true;
        }

        public bool Stop(bool noThrow = false)
        {
            lock (s_live)
            {
                if (Find(SessionName) == this)
                    s_live.Remove(SessionName);
            }
            Stopped.Set();
            return true;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
