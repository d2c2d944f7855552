/*
 * Turns trace records and native events into JSON event text, queues that text and delivers it in
 * size-bounded batches through a subclass's Post. Send builds a field dictionary, and Enqueue
 * trims the message, folds in the metadata, calls the subclass's FormatEvent and queues the
 * result. Flush drains the queue and cuts it into batches. It runs when a caller calls it, when
 * the queued text reaches MaxBatchCharLength, and on the AutoFlushInterval timer. SplunkSender
 * writes one collector event per line, to HTTP or to a file; GrafanaLokiSender wraps a batch into
 * one push stream with nanosecond timestamps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// An event that is not a CDF record (a native ETW event): provider, context and message.
    /// </summary>
    public class EventTrace
    {
        public EventTrace(DateTime timestamp, string provider, TC tc, string message)
        {
            Timestamp = timestamp;
            Provider = provider;
            TC = tc;
            Message = message;
        }

        public DateTime Timestamp { get; }

        public string Provider { get; }

        public TC TC { get; }

        public string Message { get; }

        /// <summary>
        /// Overrides the sender's SourceType for this event when set.
        /// </summary>
        public string SourceType { get; set; }
    }

    /// <summary>
    /// What the Splunk and Loki senders share: records become JSON events, queued and posted in
    /// batches of at most MaxBatchCharLength characters on Flush, when a batch is full, or every
    /// AutoFlushInterval. Beyond ThrottlingThreshold queued events new ones are dropped.
    /// </summary>
    public abstract class EventSender : IDisposable
    {
        /// <summary>
        /// MaxJsonLength is lifted to int.MaxValue because JavaScriptSerializer otherwise throws
        /// when it serializes or parses text over its default length limit, which large batches or
        /// embedded messages can exceed.
        /// </summary>
        protected static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Pairs of event timestamp and formatted event text, in arrival order; every access locks
        /// the list itself.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, string>> m_queue = new List<KeyValuePair<DateTime, string>>();
        /// <summary>
        /// Held for the whole of Flush, so only one drain-and-post runs at a time and batches are
        /// posted in queue order.
        /// </summary>
        private readonly object m_sendLock = new object();
        private Timer m_timer;
        private TimeSpan m_autoFlushInterval;

        protected EventSender(TraceModule traceModule)
        {
            TraceModule = traceModule;
        }

        protected TraceModule TraceModule { get; }

        public string SourceType { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// When set, the metadata goes into an object of this name, except the keys in
        /// PropertiesWrapperExclude, which stay at the top.
        /// </summary>
        public string PropertiesWrapper { get; set; }

        public string[] PropertiesWrapperExclude { get; set; } = new string[0];

        public IEnumerable<string> ExcludedProperties { get; set; } = new string[0];

        /// <summary>
        /// A message that is a JSON object is sent as an object, not as text.
        /// </summary>
        public bool EmbedJsonAlways { get; set; }

        /// <summary>
        /// All these limits count characters of .NET strings, not encoded bytes.
        /// </summary>
        public int MaxMessageCharLength { get; set; } = 32 * 1024;

        public int MaxEventCharLength { get; set; } = 64 * 1024;

        public int MaxBatchCharLength { get; set; } = 512 * 1024;

        public int ThrottlingThreshold { get; set; } = 10000;

        public TimeSpan AutoFlushInterval
        {
            get => m_autoFlushInterval;
            set
            {
                // Setting the interval disposes the previous timer and starts a new one that first
                // fires after one interval and then every interval; zero or a negative value
                // leaves no timer. The callback catches every exception, so a failing Post is
                // traced through TraceModule when there is one and does not escape on the timer
                // thread.
                m_autoFlushInterval = value;
                m_timer?.Dispose();
                m_timer = value > TimeSpan.Zero ? new Timer(state => { try { Flush(); } catch (Exception e) { TraceModule?.TraceError("{0}.AutoFlush - Error: {1}", GetType().Name, e); } }, null, value, value) : null;
            }
        }

        /// <summary>
        /// Fields come from the record's identity and numeric members. Metadata comes from the
        /// record only when it implements IHaveMetadataDictionary; otherwise it is empty.
        /// </summary>
        public void Send(ICdfTraceRecord record)
        {
            var properties = new Dictionary<string, object>
            {
                ["TraceNumber"] = record.TraceNumber,
                ["ModuleName"] = record.ModuleName,
                ["Class"] = record.Class == CdfClass.Error ? "Error" : record.Class.ToString(),
                ["Level"] = record.Level,
                ["ProcessId"] = record.ProcessId,
                ["ThreadId"] = record.ThreadId,
            };
            var metadata = (record.Metadata as IHaveMetadataDictionary)?.GetDictionary() ?? new Dictionary<string, string>();
            Enqueue(record.Timestamp, record.ModuleName, SourceType, record.Message, properties, metadata);
        }

        /// <summary>
        /// Native events carry no fields of their own. Their metadata is the TC's metadata
        /// dictionary, empty when TC is null, and the event's own SourceType wins over the
        /// sender's.
        /// </summary>
        public void Send(EventTrace eventTrace)
        {
            Enqueue(eventTrace.Timestamp, eventTrace.Provider, eventTrace.SourceType ?? SourceType, eventTrace.Message,
                new Dictionary<string, object>(), eventTrace.TC?.ToMetadataDictionary() ?? new Dictionary<string, string>());
        }

        public void Flush()
        {
            // Events are copied out and the queue is cleared under the queue lock, so Send can
            // keep queuing while the batches are posted; events of a batch whose Post throws are
            // not queued again.
            lock (m_sendLock)
            {
                List<KeyValuePair<DateTime, string>> events;
                lock (m_queue)
                {
                    events = m_queue.ToList();
                    m_queue.Clear();
                }
                var batch = new List<KeyValuePair<DateTime, string>>();
                var length = 0;
                foreach (var item in events)
                {
                    // A batch is posted before adding an event that would push it past
                    // MaxBatchCharLength. Example with a limit of 10 and events of 4, 4 and 4
                    // characters: the third would make 12, so [4, 4] is posted and [4] follows.
                    // The Count check lets a single event longer than the limit go out in a batch
                    // of its own.
                    if (batch.Count > 0 && length + item.Value.Length > MaxBatchCharLength)
                    {
                        Post(batch);
                        batch.Clear();
                        length = 0;
                    }
                    batch.Add(item);
                    length += item.Value.Length;
                }
                if (batch.Count > 0)
                {
                    Post(batch);
                }
            }
        }

        /// <summary>
        /// Only the timer stops; events still queued stay there until someone calls Flush.
        /// </summary>
        public virtual void Dispose()
        {
            m_timer?.Dispose();
            m_timer = null;
        }

        /// <summary>
        /// Makes the text of one event from its fields.
        /// </summary>
        protected abstract string FormatEvent(DateTime timestamp, string source, string sourceType, Dictionary<string, object> fields);

        /// <summary>
        /// Delivers one batch of formatted events.
        /// </summary>
        protected abstract void Post(IList<KeyValuePair<DateTime, string>> batch);

        /// <summary>
        /// Posts body as UTF-8 JSON with the given Authorization value and extra headers, where
        /// null means no extra headers. GetResponse sends the request and, with HttpWebRequest,
        /// throws a WebException on an error status; the response is disposed at once to release
        /// the connection.
        /// </summary>
        protected static void PostJson(Uri uri, string authorization, IDictionary<string, string> headers, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = authorization;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            using (request.GetResponse())
            {
            }
        }

        private void Enqueue(DateTime timestamp, string source, string sourceType, string message, Dictionary<string, object> fields, IDictionary<string, string> metadata)
        {
            // The message is first cut to MaxMessageCharLength characters; a null message stays
            // null.
            if (message != null && message.Length > MaxMessageCharLength)
            {
                message = message.Substring(0, MaxMessageCharLength);
            }
            object messageValue = message;
            // With EmbedJsonAlways, text that starts with a brace after leading whitespace is
            // parsed so that it serializes as a nested object. JavaScriptSerializer throws
            // ArgumentException on invalid JSON, and the text is then kept as it is.
            if (EmbedJsonAlways && message != null && message.TrimStart().StartsWith("{", StringComparison.Ordinal))
            {
                try
                {
                    messageValue = Json.DeserializeObject(message);
                }
                catch (ArgumentException)
                {
                }
            }
            if (!string.IsNullOrEmpty(Version))
            {
                fields["Version"] = Version;
            }
            // With no PropertiesWrapper, wrapped is the same dictionary as fields, so the metadata
            // lands at the top level. Otherwise the metadata collects into a new dictionary,
            // except keys listed in PropertiesWrapperExclude, which go to the top.
            var wrapped = string.IsNullOrEmpty(PropertiesWrapper) ? fields : new Dictionary<string, object>();
            foreach (var item in metadata)
            {
                (PropertiesWrapperExclude != null && PropertiesWrapperExclude.Contains(item.Key) ? fields : wrapped)[item.Key] = item.Value;
            }
            // Message is set after the metadata, so a metadata key named Message is overwritten.
            // Exclusions run last, so ExcludedProperties can remove Message, Version or the
            // wrapper object itself.
            fields["Message"] = messageValue;
            if (!string.IsNullOrEmpty(PropertiesWrapper))
            {
                fields[PropertiesWrapper] = wrapped;
            }
            foreach (var excluded in ExcludedProperties ?? new string[0])
            {
                fields.Remove(excluded);
            }
            var text = FormatEvent(timestamp, source, sourceType, fields);
            // An event over MaxEventCharLength is formatted a second time with the message
            // shortened by the excess. Example: a 130-character event with a limit of 100 and a
            // 50-character message gets a 20-character message. The second result is queued
            // without another length check, and an embedded JSON message becomes plain text here.
            if (text.Length > MaxEventCharLength)
            {
                fields["Message"] = message?.Substring(0, Math.Max(0, (message?.Length ?? 0) - (text.Length - MaxEventCharLength)));
                text = FormatEvent(timestamp, source, sourceType, fields);
            }
            bool flush;
            lock (m_queue)
            {
                // Once ThrottlingThreshold events are queued, each new event is dropped silently
                // while the queued ones are kept.
                if (m_queue.Count >= ThrottlingThreshold)
                {
                    return;
                }
                m_queue.Add(new KeyValuePair<DateTime, string>(timestamp, text));
                // Summing the queued text on every add tells when the queue holds at least one
                // full batch.
                flush = m_queue.Sum(item => item.Value.Length) >= MaxBatchCharLength;
            }
            // Flush is called after the queue lock is released. Flush takes m_sendLock and then
            // the queue lock, and taking them in the opposite order could deadlock with another
            // thread's Flush. The posting then happens on the Send caller's thread.
            if (flush)
            {
                Flush();
            }
        }

        /// <summary>
        /// Seconds since the Unix epoch with three decimals, in invariant culture; for example, 1.5
        /// seconds after the epoch gives 1.500. ToUniversalTime treats an Unspecified timestamp as
        /// local time.
        /// </summary>
        protected static string UnixSeconds(DateTime timestamp)
        {
            return ((timestamp.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds / 1000.0).ToString("0.000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Sends events to a Splunk HTTP Event Collector ("Authorization: Splunk &lt;token&gt;", POST
    /// of one JSON event per line to &lt;uri&gt;/services/collector/event), or appends them to a file.
    /// </summary>
    public sealed class SplunkSender : EventSender
    {
        private readonly string m_token;

        private SplunkSender(string index, string token, Uri uri, string outputFile, TraceModule traceModule)
            : base(traceModule)
        {
            SplunkIndex = index;
            m_token = token;
            HttpEventCollectorUri = uri == null || uri.AbsolutePath.Length > 1 ? uri : new Uri(uri, "services/collector/event");
            OutputFile = outputFile;
        }

        public static SplunkSender GetInstance(string index, string token, Uri httpEventCollectorUri, TraceModule traceModule = null)
        {
            return new SplunkSender(index, token, httpEventCollectorUri, null, traceModule);
        }

        /// <summary>
        /// Writes the events to outputFile instead; saveSasTokenInfo is kept for the callers and
        /// changes nothing here.
        /// </summary>
        public static SplunkSender GetInstance(string index, string outputFile, bool saveSasTokenInfo = false, TraceModule traceModule = null)
        {
            return new SplunkSender(index, null, null, outputFile, traceModule);
        }

        public string OutputFile { get; }

        public Uri HttpEventCollectorUri { get; }

        public string SplunkIndex { get; }

        protected override string FormatEvent(DateTime timestamp, string source, string sourceType, Dictionary<string, object> fields)
        {
            // The fields go under event. The keys time, host and source are always present;
            // sourcetype and index appear only when they are non-empty.
            var item = new Dictionary<string, object> { ["time"] = UnixSeconds(timestamp), ["host"] = Environment.MachineName, ["source"] = source };
            if (!string.IsNullOrEmpty(sourceType))
            {
                item["sourcetype"] = sourceType;
            }
            if (!string.IsNullOrEmpty(SplunkIndex))
            {
                item["index"] = SplunkIndex;
            }
            item["event"] = fields;
            return Json.Serialize(item);
        }

        protected override void Post(IList<KeyValuePair<DateTime, string>> batch)
        {
            // Events are joined by newlines. In file mode a line break is also added after the
            // batch, so consecutive batches stay one event per line.
            var body = string.Join("\n", batch.Select(item => item.Value));
            if (OutputFile != null)
            {
                File.AppendAllText(OutputFile, body + Environment.NewLine);
                return;
            }
            PostJson(HttpEventCollectorUri, "Splunk " + m_token, null, body);
        }
    }

    /// <summary>
    /// Sends events to Grafana Loki's push API (&lt;uri&gt;/loki/api/v1/push) as one stream labelled
    /// cluster, env, product and component; the tenant goes in X-Scope-OrgID.
    /// </summary>
    public sealed class GrafanaLokiSender : EventSender
    {
        private readonly Dictionary<string, string> m_labels;
        private readonly string m_tenantId;
        private readonly string m_token;

        private GrafanaLokiSender(Dictionary<string, string> labels, string tenantId, string token, Uri uri, TraceModule traceModule)
            : base(traceModule)
        {
            m_labels = labels;
            m_tenantId = tenantId;
            m_token = token;
            // Same rule as for the Splunk URI: a root path gets loki/api/v1/push appended.
            PushUri = uri.AbsolutePath.Length > 1 ? uri : new Uri(uri, "loki/api/v1/push");
        }

        public static GrafanaLokiSender GetInstance(string cluster, string environment, string product, string component, string tenantId, string token, Uri uri, TraceModule traceModule)
        {
            // Null label values become empty strings.
            var labels = new Dictionary<string, string> { ["cluster"] = cluster ?? string.Empty, ["env"] = environment ?? string.Empty, ["product"] = product ?? string.Empty, ["component"] = component ?? string.Empty };
            return new GrafanaLokiSender(labels, tenantId, token, uri, traceModule);
        }

        public Uri PushUri { get; }

        /// <summary>
        /// Unlike Splunk, the event line is the fields themselves with source added as a key,
        /// overwriting any metadata key of that name; sourceType and the timestamp are not in the
        /// line.
        /// </summary>
        protected override string FormatEvent(DateTime timestamp, string source, string sourceType, Dictionary<string, object> fields)
        {
            fields["source"] = source;
            return Json.Serialize(fields);
        }

        protected override void Post(IList<KeyValuePair<DateTime, string>> batch)
        {
            // Each value is a pair of nanoseconds since the Unix epoch, as a string, and the event
            // line. A tick is 100 ns, so one second after the epoch is 10,000,000 ticks and
            // 1000000000 ns.
            var values = batch.Select(item => new[] { ((item.Key.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Ticks * 100).ToString(CultureInfo.InvariantCulture), item.Value }).ToArray();
            // The whole batch goes out as one stream carrying the fixed labels.
            var body = Json.Serialize(new { streams = new[] { new { stream = m_labels, values } } });
            PostJson(PushUri, "Bearer " + m_token, new Dictionary<string, string> { ["X-Scope-OrgID"] = m_tenantId }, body);
        }
    }
}
