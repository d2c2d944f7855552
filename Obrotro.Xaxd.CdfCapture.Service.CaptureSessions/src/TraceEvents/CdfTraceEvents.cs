using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents
{
    /// <summary>
    /// A managed CDF trace line carried by ETW (event "CdfRecord"; payload ModuleName, Class,
    /// Level, Message, TC). It reports the CDF .NET provider GUID, whichever module sent it.
    /// </summary>
    public sealed class CdfNetTraceEvent : CdfRecordTraceEvent
    {
        public const string EventNameCdfRecord = "CdfRecord";
        public static new readonly Guid ProviderGuid = Rfc4122.GenerateGuidFromName("Obrotro-Cdf-Net");

        public CdfNetTraceEvent(TraceEvent traceEvent)
            : base(traceEvent, ToRecord(traceEvent))
        {
            base.ProviderGuid = ProviderGuid;
        }

        private static CdfTraceRecord ToRecord(TraceEvent traceEvent)
        {
            return new CdfTraceRecord(0, traceEvent.TimeStamp, CdfTimeSource.TraceStart, traceEvent.ProcessID, traceEvent.ThreadID, traceEvent.ProcessorNumber,
                traceEvent.PayloadStringByName("ModuleName") ?? traceEvent.ProviderName, ParseClass(traceEvent.PayloadStringByName("Class")),
                int.TryParse(traceEvent.PayloadStringByName("Level"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level) ? level : 0,
                traceEvent.PayloadStringByName("Message") ?? traceEvent.FormattedMessage, null, null, 0, traceEvent.PayloadStringByName("TC"));
        }

        /// <summary>
        /// A class name ("Error", "Warning", ...) or number; anything else is Information.
        /// </summary>
        internal static CdfClass ParseClass(string text)
        {
            if (uint.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                return (CdfClass)value;
            return Enum.TryParse(text, true, out CdfClass cdfClass) ? cdfClass : CdfClass.Information;
        }
    }

    /// <summary>
    /// An event of Docker's ETW provider, as a CDF record of module "Docker": the class follows
    /// the ETW level, the message is the formatted message (else the payload "Message").
    /// </summary>
    public sealed class DockerTraceEvent : CdfRecordTraceEvent
    {
        public static new readonly Guid ProviderGuid = new Guid("a3693192-9ed6-46d2-a981-f8226c8363bd");

        public DockerTraceEvent(TraceEvent traceEvent)
            : base(traceEvent, ToRecord(traceEvent))
        {
        }

        private static CdfTraceRecord ToRecord(TraceEvent traceEvent)
        {
            var cdfClass = traceEvent.Level <= TraceEventLevel.Error ? CdfClass.Error : traceEvent.Level == TraceEventLevel.Warning ? CdfClass.Warning
                : traceEvent.Level == TraceEventLevel.Verbose ? CdfClass.Verbose : CdfClass.Information;
            var tc = new TC(default(TC.Empty));
            for (int i = 0; i < traceEvent.PayloadNames.Length; i++)
            {
                if (traceEvent.PayloadNames[i] != "Message")
                    tc.Add(traceEvent.PayloadNames[i], traceEvent.PayloadValue(i));
            }
            return new CdfTraceRecord(0, traceEvent.TimeStamp, CdfTimeSource.TraceStart, traceEvent.ProcessID, traceEvent.ThreadID, traceEvent.ProcessorNumber,
                "Docker", cdfClass, (int)traceEvent.Level, traceEvent.FormattedMessage ?? traceEvent.PayloadStringByName("Message"), null, null, 0, tc.ToString());
        }
    }

    /// <summary>
    /// An ETW event that is also a CDF record: the record is built once from the event, and the
    /// ICdfTraceRecord members read it.
    /// </summary>
    public abstract class CdfRecordTraceEvent : TraceEvent, ICdfTraceRecord
    {
        private readonly CdfTraceRecord _record;

        protected CdfRecordTraceEvent(TraceEvent traceEvent, CdfTraceRecord record)
            : base(traceEvent)
        {
            _record = record;
        }

        public long TraceNumber { get => _record.TraceNumber; set => _record.TraceNumber = value; }
        public DateTime Timestamp => _record.Timestamp;
        public int ProcessId => _record.ProcessId;
        public int ThreadId => _record.ThreadId;
        public string ModuleName => _record.ModuleName;
        public CdfClass Class => _record.Class;
        int ICdfTraceRecord.Level => _record.Level;
        public string Message => _record.Message;
        public ICdfTraceRecordMetadata Metadata => _record.Metadata;
        public ICdfTraceRecord Clone() => _record.Clone();
    }
}
