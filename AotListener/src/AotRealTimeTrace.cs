/*
 * Runs a real-time ETW session and turns each event it receives into a RealTimeAoTMsg queued on
 * RealTimeAOTTraceSession.instance. StartRealTimeTrace fills the provider GUID list from both
 * whitelists, then StartSesssion creates the session, enables every listed GUID at verbose level
 * and pumps events on a new thread. Events from the HDX provider GUID are read from their Class
 * and Message payloads, while other events pass only if their provider is in the list. Each
 * message gets process, time, CPU, thread and a cached Windows session id, and its level is
 * normalised through levelMap. StopRealTimeTrace clears the list and stops and disposes the
 * session.
 */
using Microsoft.Diagnostics.Tracing.Session;
using System;
using System.Collections.Generic;
using Microsoft.Diagnostics.Tracing;
using System.Threading;
using Telemetry.Tracing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AotListener
{
    /// <summary>
    /// Cache entry pairing a session id string with the time it was looked up, in DateTime ticks.
    /// </summary>
    public class SessionInfo
    {
        public long Timestamp { get; set; } // Ticks for the last update
        public string SessionId { get; set; } // Cached SessionId

        public SessionInfo(long timestamp, string sessionId)
        {
            Timestamp = timestamp;
            SessionId = sessionId;
        }
    }
    public static class AoTRealTimeTrace
    {
        /// <summary>
        /// Win32 lookup of the Windows session a process runs in; on failure it returns false and
        /// GetSessionId yields an empty string.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);

        /// <summary>
        /// Keyed by process id; an entry older than one minute is dropped and re-queried on the
        /// next lookup.
        /// </summary>
        private static Dictionary<uint, SessionInfo> cacheSessionId = new Dictionary<uint, SessionInfo>();
        private static string sessionName = "AoTRealTimeTrace";
        /// <summary>
        /// Null while stopped; it is set and cleared under sessionLock.
        /// </summary>
        private static TraceEventSession session = null;
        private static readonly object sessionLock = new object();

        /// <summary>
        /// There is no duplicate check, so a second call without StopRealTimeTrace in between adds
        /// every whitelisted GUID again.
        /// </summary>
        private static void AddDefaultGuids()
        {
            foreach (var provider in ProviderWhiteList.WppProviders)
            {
                TraceLogging.Warning($"Adding provider {provider.guid}");
                guids.Add(provider.guid);
            }

            foreach (var provider in ProviderWhiteList.HDXProviders)
            {
                TraceLogging.Warning($"Adding provider {provider.guid}");
                guids.Add(provider.guid);
            }
        }

        /// <summary>
        /// List.Remove drops only the first occurrence, and it only affects the DealTraceEvent
        /// filter and the next session start, not providers already enabled.
        /// </summary>
        public static void RemoveGuid(Guid guid)
        {
            guids.Remove(guid);
        }

        public static void AddGuid(Guid guid)
        {
            guids.Add(guid);
        }

        private static List<Guid> guids = new List<Guid>();
        /// <summary>
        /// Events with this provider GUID skip the guids filter and are read as Class/Message
        /// payload events.
        /// </summary>
        private static Guid HDXProviderGuid = new Guid("C4830C11-6944-44A9-9363-03BB6F93000F");

        static Dictionary<string, string> AOTTraceClassNames = new Dictionary<string, string> {
            {"0", "AOT_ALWAYS"},
            {"1", "AOT_FAILURE"},
            {"2", "AOT_ERROR"},
            {"3", "AOT_WARNING"},
            {"4", "AOT_INFO"},
            {"5", "AOT_VERBOSE"}
        };

        /// <summary>
        /// Keys are matched as case-insensitive substrings, so "warn" also matches "Warning" and
        /// "info" matches "Informational".
        /// </summary>
        static Dictionary<string, string> levelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"always", "ALWAYS"},
            {"failure", "FAILURE"},
            {"error", "ERROR"},
            {"warn", "WARN"},
            {"info", "INFO"},
            {"verbose", "VERBOSE"}
        };

        /// <summary>
        /// "0" to "5" map to names, for example "3" gives "AOT_WARNING"; any other value, including
        /// "", comes back unchanged.
        /// </summary>
        public static string GetAOTTraceClassName(string className)
        {
            if (AOTTraceClassNames.TryGetValue(className, out string value))
                return value;
            return className;
        }

        public static string GetSessionId(int processId)
        {
            // Example: an id cached at time T is returned as is at T+30s, but at T+90s it is
            // removed and queried again.
            if (cacheSessionId.TryGetValue((uint)processId, out var sessionInfo))
            {
                string sessionId = sessionInfo.SessionId;
                long timestamp = sessionInfo.Timestamp;
                if (DateTime.Now.Ticks - timestamp < TimeSpan.FromMinutes(1).Ticks)
                    return sessionId;
                //cachedSessionId timeout, remove it.
                cacheSessionId.Remove((uint)processId);
            }

            uint sessionId0;
            // A failed lookup caches nothing, so the next event from that process queries again.
            if (ProcessIdToSessionId((uint)processId, out sessionId0))
            {
                cacheSessionId[(uint)processId] = new SessionInfo(DateTime.Now.Ticks, sessionId0.ToString());
                return sessionId0.ToString();
            }
            return "";
        }

        public static void AddMsgToQueue(RealTimeAoTMsg msg, TraceEvent data)
        {
            msg.ProcessId = data.ProcessID.ToString();
            msg.ProcessName = data.ProcessName ?? "";
            // UTC with seven fractional digits and a Z suffix, formatted with the invariant
            // culture.
            msg.TimeStamp = data.TimeStamp.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture); // for c#, just string.
            msg.Level = data.Level.ToString();
            msg.Cpu = data.ProcessorNumber.ToString();
            msg.Thread = data.ThreadID.ToString();
            msg.SessionId = GetSessionId(data.ProcessID); // there is no such field in aot, we need to query the session Id through process id.
                                                          // some 'custom' log messes the level and class of aot.
            if (!string.IsNullOrEmpty(msg.Class))
            {
                // A class containing a level keyword replaces the level and is cleared, e.g. class
                // "warning" gives Level "WARN" and Class ""; the first match ends the search.
                foreach (var item in levelMap)
                {
                    if (msg.Class.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        msg.Level = item.Value;
                        msg.Class = "";
                        break;
                    }
                }
            }
            if (!string.IsNullOrEmpty(msg.Level))
            {
                // Normalises the level by substring, e.g. "Informational" becomes "INFO"; a level
                // already set from the class maps to itself, and one matching no key, such as
                // "Critical", is kept.
                foreach (var item in levelMap)
                {
                    if (msg.Level.IndexOf(item.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        msg.Level = item.Value;
                        break;
                    }
                }
            }

            RealTimeAOTTraceSession.instance.AddMsgToQueue(msg); // Notice! This will block ETW Listener Thread.
        }

        static void DealTraceLoggingEvent(TraceEvent data)
        {
            // A missing Class payload becomes "" and stays "" after the name lookup.
            var class_ = GetAOTTraceClassName(data.PayloadStringByName("Class") ?? "");
            var msg = data.PayloadStringByName("Message") ?? "";
            AddMsgToQueue(new RealTimeAoTMsg() { Class = class_, Message = msg }, data);
        }

        static void DealManifestEvent(TraceEvent data)
        {
            // ManifestData events are only logged, never queued.
            if (data.EventName == "ManifestData")
            {
                TraceLogging.Info($"ManifestData from {data.ProviderName}({data.EventName}-{data.ProviderGuid}):");
            }
            else
            {
                // These messages carry no Class, so only the level normalisation applies.
                var msg = data.FormattedMessage;
                AddMsgToQueue(new RealTimeAoTMsg() { Message = msg }, data);
            }

        }

        static void DealTraceEvent(TraceEvent data)
        {
            // The HDX check comes first, so its events are handled even if its GUID is not in the
            // list.
            if (data.ProviderGuid == HDXProviderGuid)
            {
                DealTraceLoggingEvent(data);
                return;
            }

            if (!guids.Contains(data.ProviderGuid))
                return;

            DealManifestEvent(data);
        }

        static void StartSesssion()
        {
            lock (sessionLock)
            {
                // Providers are enabled from guids only here, so later AddGuid or RemoveGuid calls
                // do not change which providers this session receives.
                session = new TraceEventSession(sessionName, TraceEventSessionOptions.Create);

                foreach (var guid in guids)
                {
                    session.EnableProvider(guid, TraceEventLevel.Verbose);
                }

                session.Source.Dynamic.All += (data) => DealTraceEvent(data);
                // Source.Process blocks until the session stops, so it runs on its own thread.
                new Thread(delegate ()
                {
                    session.Source.Process();
                }).Start();
            }
        }

        public static void StopRealTimeTrace()
        {
            lock (sessionLock)
            {
                if (session == null)
                    return;
                // Clearing here lets the next StartRealTimeTrace rebuild the list from the
                // whitelists; an early return on a null session leaves the list as it is.
                guids.Clear();
                // Stopping the session lets Source.Process return on the pump thread.
                session.Stop();
                session.Dispose();
                session = null;
            }
            TraceLogging.Info($"Real Time Trace Stopped");
        }

        public static void StartRealTimeTrace()
        {
            // The list must be filled before the session is created, because providers are enabled
            // from it at creation.
            AddDefaultGuids();
            StartSesssion();
        }

    }
}
