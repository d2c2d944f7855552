using System;

namespace Telemetry.Tracing
{
    /// <summary>
    /// One ETW provider to enable: its GUID, level and keyword (class) flags.
    /// </summary>
    public class AotProvider
    {
        public Guid guid;
        public byte traceLevel;
        public ulong classFlags;

        public AotProvider(Guid guid, byte traceLevel, uint classFlags)
        {
            this.guid = guid;
            this.traceLevel = traceLevel;
            this.classFlags = classFlags;
        }
    }
}
