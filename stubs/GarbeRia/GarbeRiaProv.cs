// Stands in for GarbeRiaProv, the client of the local CEIP/TAP agent that SysinfoCollector sends the
// per-machine VDA record to (only on a VDA during a CEIP run). No such agent exists here: each value is
// written to the trace listeners instead. Compiled into Telemetry (Telemetry/Telemetry.csproj links
// this file), next to the agent's CEIP_GROUPING enum in Telemetry's src/Obrotro/GarbeRia.
using System.Diagnostics;

namespace Obrotro.GarbeRia
{
    public class GarbeRiaProv
    {
        public void CeipSetStringValueEx(uint sessionId, string transactionId, string domain, string subDomain,
            string name, string value, CEIP_GROUPING grouping, int groupingHint)
        {
            Trace.TraceInformation("CEIP {0}/{1} session {2} transaction '{3}' ({4}, {5}): {6}={7}",
                domain, subDomain, sessionId, transactionId, grouping, groupingHint, name, value);
        }
    }
}
