using System.Collections.Generic;

namespace Telemetry.Collection
{
    // The "-Collect" JSON (JavaScriptSerializer): one section per collector id, each with
    // "enabled". A section left out of the JSON reads as disabled; trace, file and sfb stay null,
    // which the parser reads as enabled (trace, file) or disabled (sfb).

    public class CollectorParameters
    {
        public CollectorParameter wmi = new CollectorParameter();
        public CollectorParameter process = new CollectorParameter();
        public CollectorParameter registry = new CollectorParameter();
        public CollectorParameter crashreport = new CollectorParameter();
        public CollectorParameter header = new CollectorParameter();
        public TraceParameter trace;
        public CollectorParameter localdata = new CollectorParameter();
        public CollectorParameter sitedata = new CollectorParameter();
        public CollectorParameter msi = new CollectorParameter();
        public CollectorParameter file;
        public SfbParameter sfb;
        public CollectorParameter vcu = new CollectorParameter();
        public CollectorParameter tooltelemetry = new CollectorParameter();
    }

    public class CollectorParameter
    {
        public bool enabled;
    }

    public class TraceParameter : CollectorParameter
    {
        public int durationSeconds;
    }

    public class SfbParameter : CollectorParameter
    {
        public string account;
        public List<string> accounts;
    }

    /// <summary>
    /// The listener settings (Configuration.DefaultListen).
    /// </summary>
    public class ListenerParameters
    {
        public TraceListenerParameter trace;
    }

    public class TraceListenerParameter
    {
        public bool enabled;
        public bool hdxEnabled;
        public string persistDirectory;
        public int? maxSizeBytes;
        public int? sliceDurationSeconds;
    }
}
