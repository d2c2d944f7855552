/*
 * Flag sets for event headers and event properties, stored as ushort bit masks, plus the DDC and
 * VDA machine types for realtime tracing; no header flag uses the value 128.
 */
using System;

namespace Telemetry.Tracing
{
    [Flags]
    public enum EventHeaderFlags : ushort
    {
        ExtendedInfo = 1,
        PrivateSession = 2,
        StringOnly = 4,
        TraceMessage = 8,
        NoCpuTime = 16,
        _32BitHeader = 32,
        _64BitHeader = 64,
        ClassicHeader = 256,
        ProcessorIndex = 512,
    }

    [Flags]
    public enum EventPropertyFlags : ushort
    {
        Xml = 1,
        ForwardedXml = 2,
        LegacyEventLog = 4,
    }

    public enum RealtimeAOTMachineType
    {
        DDC = 0,
        VDA = 1,
    }
}
