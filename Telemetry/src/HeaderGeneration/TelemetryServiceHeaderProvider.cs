namespace Telemetry.HeaderGeneration
{
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Management;
    using Microsoft.Win32;

    /// <summary>
    /// Concrete provider implementation which adds the service time and version and the
    /// machine identifiers to the <see cref="Header"/>.
    /// </summary>
    [Export(typeof(IHeaderProvider))]
    public class TelemetryServiceHeaderProvider : IHeaderProvider
    {
        public bool GetIsRolePresent() => true;
        public void PopulateHeader(Header header, PackageContext context)
        {
            // The "u" format gives a sortable UTC time ending in "Z".
            header.Add("TelemetryService.Time", DateTime.UtcNow.ToString("u"));
            header.Add("TelemetryService.Version", Configuration.Current.TelemetryServiceVersion.ToString());

            SetMachineUidHeader(header);
        }

        static void SetMachineUidHeader(Header header)
        {
            // The all-zero and all-F identifiers are treated as invalid and are never added. The
            // comparison is case-sensitive.
            const string NullGuid = "00000000-0000-0000-0000-000000000000";
            const string BiosErrorGuid = "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF";

            var invalidGuids = new[] { NullGuid, BiosErrorGuid };
            var wmiUuid = GetWmiObjectProperties<string>(
               "localhost",
               "uuid",
               "SELECT UUID FROM Win32_ComputerSystemProduct");

            if (wmiUuid != null)
            {
                // Only the first WMI result is used.
                if (invalidGuids.All(s => s != wmiUuid[0]))
                {
                    header.Add("Environment.ComputerSystemUUID", wmiUuid[0]);
                }
            }

            // A missing key, or a MachineGuid that is absent or not a string, leaves this header
            // out.
            using (var cryptographyKey = Registry.LocalMachine.OpenSubKey(@"software\microsoft\Cryptography"))
            {
                if (cryptographyKey != null)
                {
                    var machineGuid = cryptographyKey.GetValue("MachineGuid") as string;
                    if (machineGuid != null)
                    {
                        if (invalidGuids.All(s => s != machineGuid))
                        {
                            header.Add("Environment.CryptographyMachineGuid", machineGuid);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Generic utility method to return the values of the named
        /// property out of a WMI result.
        /// </summary>
        /// <typeparam name="T">the expected return type of the property</typeparam>
        /// <param name="host">Host for WMI interrogation</param>
        /// <param name="name">name of the property to extract</param>
        /// <param name="query">the WMI query to use to pull results</param>
        /// <returns>the values of the property with the argument's name for each result
        /// or null if there were no results. </returns>
        static T[] GetWmiObjectProperties<T>(string host, string name, string query)
        {
            var managementScope = new ManagementScope(string.Format(@"\\{0}\root\CIMV2", host), null);
            // Connection and query errors are not caught here, so they propagate out of
            // PopulateHeader.
            managementScope.Connect();

            var objectQuery = new ObjectQuery(query);
            var objectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);
            var objectCollection = objectSearcher.Get();

            var elements = objectCollection.OfType<ManagementBaseObject>();
            var properties = elements.Select(p => (T)p[name]).ToList();
            // Returns null rather than an empty array when the query yields no rows.
            if (!properties.Any())
                return null;

            return properties.ToArray();
        }
    }
}
