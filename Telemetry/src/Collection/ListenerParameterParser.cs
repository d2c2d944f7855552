/*
 * Reads listener switches from the JSON in Configuration.Current.DefaultListen, deserializing it
 * again on every call.
 */
using System.Web.Script.Serialization;
using System.ComponentModel.Composition;


namespace Telemetry.Collection
{
    public static class ListenerParameterParser
    {
        public static bool IsListenerEnabled(string collectorId)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var parameters =
                serializer.Deserialize<ListenerParameters>(Configuration.Current.DefaultListen);
            // Only "trace" can be turned off; any other id is enabled, and a missing trace section
            // also counts as enabled.
            return collectorId != "trace" || (parameters.trace == null || parameters.trace.enabled);
        }

        public static bool IsHDXListenerEnabled(string collectorId)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var parameters =
                serializer.Deserialize<ListenerParameters>(Configuration.Current.DefaultListen);
            // Same rule as IsListenerEnabled, but driven by the trace section's hdxEnabled switch.
            return collectorId != "trace" || (parameters.trace == null || parameters.trace.hdxEnabled);
        }

        public static TraceListenerParameter GetTraceParams()
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            var parameters =
                serializer.Deserialize<ListenerParameters>(Configuration.Current.DefaultListen);
            // Null when DefaultListen has no trace section.
            return parameters.trace;
        }
    }
}
