// Stands in for the TraceEvent package's event, source and parser types (Microsoft.Diagnostics.
// Tracing.TraceEvent, TraceEventSource, TraceEventParser, Parsers.DynamicTraceEventParser): one
// decoded event, as read from a replay line (format in ETWTraceEventSource.cs), and the parsers
// a source hands its events to. Parsers claim the events they decode; DynamicTraceEventParser.All
// gets every event no parser claimed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Diagnostics.Tracing
{
    public enum TraceEventLevel { Always = 0, Critical = 1, Error = 2, Warning = 3, Informational = 4, Verbose = 5 }

    public enum TraceEventID : ushort { Illegal = 0xFFFF }

    public enum TraceEventTask : ushort { Default = 0 }

    public enum TraceEventOpcode : byte { Info = 0, Start = 1, Stop = 2 }

    public enum TraceEventChannel : byte { Default = 0 }

    [Flags]
    public enum TraceEventKeyword : long { None = 0 }

    public enum EventIndex : uint { Invalid = uint.MaxValue }

    public enum TraceEventSourceType { MergeAll, Kernel, UserOnly, FileOnly, Session }

    /// <summary>
    /// One event. Parsers make their own kinds from a replayed event with the copy constructor.
    /// </summary>
    public class TraceEvent
    {
        public TraceEvent()
        {
        }

        protected TraceEvent(TraceEvent other)
        {
            ID = other.ID; ProviderGuid = other.ProviderGuid; ProviderName = other.ProviderName; EventName = other.EventName;
            Task = other.Task; TaskName = other.TaskName; Opcode = other.Opcode; OpcodeName = other.OpcodeName; Level = other.Level;
            Keywords = other.Keywords; TimeStamp = other.TimeStamp; ProcessID = other.ProcessID; ThreadID = other.ThreadID;
            ProcessorNumber = other.ProcessorNumber; ProcessName = other.ProcessName; ActivityID = other.ActivityID; EventIndex = other.EventIndex;
            Channel = other.Channel; Source = other.Source; FormattedMessage = other.FormattedMessage; Payload = other.Payload;
        }

        /// <summary>
        /// Every property here has a public setter, so a replay line or a test can fill it in; in
        /// TraceEvent these fields are read-only and are decoded from the ETW record.
        /// </summary>
        public TraceEventID ID { get; set; }
        public Guid ProviderGuid { get; set; }
        public string ProviderName { get; set; }
        public string EventName { get; set; }
        public TraceEventTask Task { get; set; }
        public string TaskName { get; set; }
        public TraceEventOpcode Opcode { get; set; }
        public string OpcodeName { get; set; }
        public TraceEventLevel Level { get; set; }
        public TraceEventKeyword Keywords { get; set; }
        public DateTime TimeStamp { get; set; }
        public int ProcessID { get; set; }
        public string ProcessName { get; set; }
        public int ThreadID { get; set; }
        public int ProcessorNumber { get; set; }
        public Guid ActivityID { get; set; }
        public EventIndex EventIndex { get; set; }
        public TraceEventChannel Channel { get; set; }
        public TraceEventSource Source { get; set; }
        public string FormattedMessage { get; set; }

        /// <summary>
        /// The payload fields by name, in the order of the line.
        /// </summary>
        public Dictionary<string, string> Payload { get; set; } = new Dictionary<string, string>();

        public string[] PayloadNames => Payload?.Keys.ToArray() ?? new string[0];

        /// <summary>
        /// Values here are the strings stored in Payload, taken by position in insertion order;
        /// TraceEvent's PayloadValue returns the field decoded to its own type, so an int field
        /// stays an int.
        /// </summary>
        public object PayloadValue(int index) => Payload.Values.ElementAt(index);

        /// <summary>
        /// Always a string or null in this stub, while TraceEvent's PayloadByName gives the field's
        /// typed value.
        /// </summary>
        public object PayloadByName(string name) => PayloadStringByName(name);

        public string PayloadStringByName(string propertyName)
        {
            string value;
            return Payload != null && Payload.TryGetValue(propertyName, out value) ? value : null;
        }

        public override string ToString() => $"{ProviderName}/{EventName} {FormattedMessage}";

        /// <summary>
        /// The event a JSON line describes. Level may be a number or a name.
        /// </summary>
        internal static TraceEvent FromJson(IDictionary<string, object> line, TraceEventSource source, uint index)
        {
            string Text(string key) => line.TryGetValue(key, out var value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            long Number(string key) => Text(key) == null ? 0 : Convert.ToInt64(line[key], CultureInfo.InvariantCulture);
            var payload = line.TryGetValue("Payload", out var p) && p is IDictionary<string, object> d ? d : new Dictionary<string, object>();
            var providerName = Text("ProviderName") ?? string.Empty;
            return new TraceEvent
            {
                ID = (TraceEventID)Number("ID"),
                ProviderName = providerName,
                ProviderGuid = Text("ProviderGuid") != null ? Guid.Parse(Text("ProviderGuid")) : GuidFromName(providerName),
                EventName = Text("EventName") ?? string.Empty,
                Task = (TraceEventTask)Number("Task"),
                TaskName = Text("TaskName") ?? string.Empty,
                Opcode = (TraceEventOpcode)Number("Opcode"),
                OpcodeName = Text("OpcodeName") ?? string.Empty,
                Level = Text("Level") == null ? TraceEventLevel.Informational : (TraceEventLevel)Enum.Parse(typeof(TraceEventLevel), Text("Level"), true),
                Keywords = (TraceEventKeyword)Number("Keywords"),
                TimeStamp = Text("TimeStamp") != null ? DateTime.Parse(Text("TimeStamp"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind) : DateTime.Now,
                ProcessID = (int)Number("ProcessID"),
                ProcessName = Text("ProcessName"),
                ThreadID = (int)Number("ThreadID"),
                ProcessorNumber = (int)Number("ProcessorNumber"),
                ActivityID = Text("ActivityID") != null ? Guid.Parse(Text("ActivityID")) : Guid.Empty,
                EventIndex = (EventIndex)index,
                Channel = (TraceEventChannel)Number("Channel"),
                Source = source,
                FormattedMessage = Text("FormattedMessage"),
                Payload = payload.ToDictionary(item => item.Key, item => Convert.ToString(item.Value, CultureInfo.InvariantCulture)),
            };
        }

        /// <summary>
        /// The provider GUID ETW gives an EventSource of this name.
        /// </summary>
        internal static Guid GuidFromName(string name)
        {
            byte[] ns = { 0x48, 0x2C, 0x2D, 0xB2, 0xC3, 0x90, 0x47, 0xC8, 0x87, 0xF8, 0x1A, 0x15, 0xBF, 0xC1, 0x30, 0xFB };
            using (var sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(ns.Concat(Encoding.BigEndianUnicode.GetBytes(name.ToUpperInvariant())).ToArray());
                var guid = new byte[16];
                Array.Copy(hash, guid, 16);
                guid[7] = (byte)((guid[7] & 0x0F) | 0x50);
                return new Guid(guid);
            }
        }
    }

    /// <summary>
    /// Hands events to the parsers attached to it.
    /// </summary>
    public abstract class TraceEventSource : IDisposable
    {
        private readonly List<KeyValuePair<Func<TraceEvent, bool>, Action<TraceEvent>>> _claims = new List<KeyValuePair<Func<TraceEvent, bool>, Action<TraceEvent>>>();
        private Parsers.DynamicTraceEventParser _dynamic;

        internal event Action<TraceEvent> Unclaimed;

        public Parsers.DynamicTraceEventParser Dynamic => _dynamic ?? (_dynamic = new Parsers.DynamicTraceEventParser(this));

        public abstract bool Process();

        public virtual void Dispose()
        {
        }

        internal void AddClaim(Func<TraceEvent, bool> claims, Action<TraceEvent> callback)
        {
            lock (_claims) _claims.Add(new KeyValuePair<Func<TraceEvent, bool>, Action<TraceEvent>>(claims, callback));
        }

        internal void RemoveClaim(Action<TraceEvent> callback)
        {
            lock (_claims) _claims.RemoveAll(item => item.Value == callback);
        }

        /// <summary>
        /// Every parser that claims the event gets it; when none does, Dynamic's All does.
        /// </summary>
        protected void Dispatch(TraceEvent traceEvent)
        {
            KeyValuePair<Func<TraceEvent, bool>, Action<TraceEvent>>[] claims;
            lock (_claims) claims = _claims.ToArray();
            var claimed = false;
            foreach (var claim in claims.Where(item => item.Key(traceEvent)))
            {
                claimed = true;
                claim.Value(traceEvent);
            }
            if (!claimed)
            {
                Unclaimed?.Invoke(traceEvent);
            }
        }
    }

    /// <summary>
    /// Base of the parsers: AddCallbackForProviderEvents hands the parser each event it claims.
    /// </summary>
    public abstract class TraceEventParser
    {
        protected TraceEventSource source;

        protected TraceEventParser(TraceEventSource source)
        {
            this.source = source;
        }

        protected void AddCallbackForProviderEvents(Func<TraceEvent, bool> claims, Action<TraceEvent> callback)
        {
            source.AddClaim(claims, callback);
        }

        protected void RemoveCallback(Action<TraceEvent> callback)
        {
            source.RemoveClaim(callback);
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    /// <summary>
    /// All: every event no other parser claimed.
    /// </summary>
    public sealed class DynamicTraceEventParser : TraceEventParser
    {
        public DynamicTraceEventParser(TraceEventSource source)
            : base(source)
        {
        }

        public event Action<TraceEvent> All
        {
            add => source.Unclaimed += value;
            remove => source.Unclaimed -= value;
        }
    }
}
