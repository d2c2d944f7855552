// Stands in for Microsoft.Diagnostics.Tracing.ETWTraceEventSource (TraceEvent package), the source
// of a live session. Process() replays the session's file (see TraceEventSession), one JSON object
// a line:
//   {"ProviderName":"Obrotro-Sample-EventSource","EventName":"Started","ID":1,"Level":"Informational",
//    "TimeStamp":"2025-01-01T00:00:00Z","ProcessID":4,"ProcessName":"x","ThreadID":8,
//    "FormattedMessage":"text","Payload":{"Class":"Error","Message":"text"}}
// Optional: ProviderGuid (else the GUID ETW derives from ProviderName), Task, TaskName, Opcode,
// OpcodeName, Keywords, ProcessorNumber, ActivityID, Channel. Level is a number or a name. Events
// of the providers enabled on the session pass (level, and keywords when both sides set some). A
// line that does not parse is skipped.
// Then, as a live session does, it follows lines appended to the file until the session is
// stopped or disposed. A line is delivered once per session name in this process, so a session
// started again under the same name goes on where the last one stopped. With no file it only
// waits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Diagnostics.Tracing.Session;

namespace Microsoft.Diagnostics.Tracing
{
    public sealed class ETWTraceEventSource : TraceEventSource
    {
        private static readonly Dictionary<string, long> s_delivered = new Dictionary<string, long>(StringComparer.Ordinal);
        private static readonly JavaScriptSerializer s_json = new JavaScriptSerializer();
        private readonly TraceEventSession _session;
        private uint _index;

        /// <summary>
        /// Attaches to the live session of that name in this process.
        /// </summary>
        public ETWTraceEventSource(string sessionName, TraceEventSourceType type)
        {
            _session = TraceEventSession.Find(sessionName) ?? throw new FileNotFoundException("No live session named " + sessionName);
        }

        internal ETWTraceEventSource(TraceEventSession session)
        {
            _session = session;
        }

        public override bool Process()
        {
            var file = _session.ReplayFile;
            var key = _session.SessionName + "|" + file;
            do
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    var lines = ReadNewLines(file, key, out var end);
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;
                        TraceEvent traceEvent;
                        try
                        {
                            traceEvent = TraceEvent.FromJson((IDictionary<string, object>)s_json.DeserializeObject(line), this, _index++);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (_session.Passes(traceEvent))
                            Dispatch(traceEvent);
                    }
                    lock (s_delivered)
                        s_delivered[key] = end;
                }
            }
            while (!_session.Stopped.WaitOne(100));
            return true;
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Returns once every complete line now in the file has been delivered (or timeout).
        /// </summary>
        internal static void WaitForReplay(TraceEventSession session, TimeSpan timeout)
        {
            var file = session.ReplayFile;
            var key = session.SessionName + "|" + file;
            var end = DateTime.UtcNow + timeout;
            while (!string.IsNullOrEmpty(file) && File.Exists(file) && DateTime.UtcNow < end && session.IsActive)
            {
                var bytes = ReadAll(file);
                lock (s_delivered)
                {
                    if (s_delivered.TryGetValue(key, out var delivered) && delivered >= Array.LastIndexOf(bytes, (byte)'\n') + 1)
                        return;
                }
                Thread.Sleep(20);
            }
        }

        private static byte[] ReadAll(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The complete lines after the ones already delivered; end is where they stop.
        /// </summary>
        private static string[] ReadNewLines(string file, string key, out long end)
        {
            var bytes = ReadAll(file);
            long start;
            lock (s_delivered)
                s_delivered.TryGetValue(key, out start);
            if (start > bytes.Length)
                start = 0;
            end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            if (end <= start)
            {
                end = start;
                return new string[0];
            }
            return Encoding.UTF8.GetString(bytes, (int)start, (int)(end - start)).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        }
    }
}
