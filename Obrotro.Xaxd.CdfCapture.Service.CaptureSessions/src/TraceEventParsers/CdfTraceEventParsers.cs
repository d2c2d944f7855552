/*
 * Two TraceEvent parsers split the same event source. CdfNetTraceEventParser raises CdfRecord for
 * events named by CdfNetTraceEvent.EventNameCdfRecord, except those from Docker's provider.
 * DockerEtwEventParser raises its own CdfRecord for every event of that provider, so a Docker
 * event reaches only the Docker parser.
 */
using System;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEvents;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.TraceEventParsers
{
    /// <summary>
    /// Decodes the managed CDF records ("CdfRecord" events of any enabled CDF module).
    /// </summary>
    public sealed class CdfNetTraceEventParser : TraceEventParser
    {
        private readonly TraceModule _traceModule;

        public CdfNetTraceEventParser(TraceEventSource source, TraceModule traceModule)
            : base(source)
        {
            _traceModule = traceModule;
            // Each matching event is wrapped in a new CdfNetTraceEvent; with no subscriber, the
            // null-conditional call drops it.
            AddCallbackForProviderEvents(e => e.EventName == CdfNetTraceEvent.EventNameCdfRecord && e.ProviderGuid != DockerTraceEvent.ProviderGuid,
                e => CdfRecord?.Invoke(new CdfNetTraceEvent(e)));
        }

        public event Action<CdfNetTraceEvent> CdfRecord;
    }

    /// <summary>
    /// Decodes the events of Docker's ETW provider.
    /// </summary>
    public sealed class DockerEtwEventParser : TraceEventParser
    {
        private readonly TraceModule _traceModule;

        public DockerEtwEventParser(TraceEventSource source, TraceModule traceModule)
            : base(source)
        {
            _traceModule = traceModule;
            AddCallbackForProviderEvents(e => e.ProviderGuid == DockerTraceEvent.ProviderGuid, e => CdfRecord?.Invoke(new DockerTraceEvent(e)));
        }

        public event Action<DockerTraceEvent> CdfRecord;
    }
}
