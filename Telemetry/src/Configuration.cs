using System;
using System.Diagnostics;

namespace Telemetry
{
    /// <summary>
    /// Settings shared by the service, the cmdlets and AotListener. Each value is read from
    /// HKLM\Software\Obrotro\Telemetry when asked for, with the default below when it is unset.
    /// </summary>
    public class Configuration
    {
        private const string TelemetryKey = @"HKLM:Software\Obrotro\Telemetry";

        public static Configuration Current { get; } = new Configuration();

        public string AotProcessNamedPipeName => Read("AotProcessNamedPipeName", "ObrotroTelemetryAot");

        public string CEIPProductKey => Read("CEIPProductKey", string.Empty);

        public string CisProductKey => Read("CisProductKey", string.Empty);

        /// <summary>
        /// The base address of the CIS upload service; empty means no upload can be made.
        /// </summary>
        public string CisUploadUri => Read("CisUploadUri", string.Empty);

        /// <summary>
        /// The ListenerParameters JSON that the trace listener runs with.
        /// </summary>
        public string DefaultListen => Read("DefaultListen", "{\"trace\":{\"enabled\":true,\"hdxEnabled\":true}}");

        public Version TelemetryServiceVersion => typeof(Configuration).Assembly.GetName().Version;

        public void DebugWriteError(string message)
        {
            Debug.WriteLine(message, "Error");
        }

        private static string Read(string name, string @default)
        {
            return RegistryHelpers.GetString(TelemetryKey + "[" + name + "]") ?? @default;
        }
    }
}
