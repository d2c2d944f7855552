/*
 * Holds the process-wide real-time collection settings (the enabled flag, the data store endpoint
 * and a role list) in a lazily created singleton. It loads them from three sources: a local
 * registry key, a policy registry key and a PowerShell command. The policy load and the command
 * write what they apply back to the local key, so the next local load reads the same values. Every
 * setter takes the one static lock; the Instance getter takes it too, which works because a thread
 * may re-enter a lock it already holds. The role is a comma-separated list that the command path
 * only appends to, while disabling clears it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Telemetry.Tracing
{
    public class RealtimeAOTCollectSettings
    {
        private static RealtimeAOTCollectSettings _instance;

        private static readonly object _lock = new object();

        /// <summary>
        /// Uses the host's first IPv4 address, else its first IPv6 address, else the loopback
        /// literal.
        /// </summary>
        private RealtimeAOTCollectSettings()
        {
            var ipAddressList = Dns.GetHostAddresses(Dns.GetHostName());
            var ipv4 = ipAddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            var ipv6 = ipAddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetworkV6);
            Address = ipv4?.ToString() ?? ipv6?.ToString() ?? "127.0.0.1";
        }

        public static RealtimeAOTCollectSettings Instance
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test stops two threads that both saw null from creating two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new RealtimeAOTCollectSettings();
                            // A new instance starts disabled with an empty endpoint and role;
                            // HostName and Address come from the field initializer and the
                            // constructor.
                            _instance.IsRealTimeAOTEnabled = false;
                            _instance.AotDataStoreEndpoint = string.Empty;
                            _instance.Role = string.Empty;
                        }
                    }
                }
                return _instance;
            }
        }


        public bool IsRealTimeAOTEnabled { get; set; }
        public string AotDataStoreEndpoint { get; set; }
        /// <summary>
        /// Names separated by a comma and a space, for example "DDC, X".
        /// </summary>
        public string Role = string.Empty;
        public string HostName = System.Net.Dns.GetHostName();
        public string Address;

        /// <summary>
        /// Get trace listener parameter from local registry
        /// </summary>
        public static void  SetRealtimeAOTCollectSettingsFromLocalRegistry()
        {
            lock (_lock)
            {
                try
                {
                    var aotEndpoint = RegistryHelpers.GetString(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[AotDataStoreEndpoint]",
                                                                string.Empty);
                    var role = RegistryHelpers.GetString(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[Role]", string.Empty);
                    // Local values apply only when both the endpoint and the role are present;
                    // otherwise every setting keeps its current value.
                    if (!string.IsNullOrEmpty(aotEndpoint) && !string.IsNullOrEmpty(role))
                    {
                        RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint = aotEndpoint;
                        RealtimeAOTCollectSettings.Instance.Role = role;
                        // The current flag is the default, so a missing value leaves it unchanged,
                        // and any non-zero value enables collection.
                        RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = RegistryHelpers.Get(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]", RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled ? 1 : 0) != 0;
                    }
                    TraceLogging.Warning($"Value after reading from local registry (Keep unchanged if no update): IsRealTimeAOTEnabled: {RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled}, AotDataStoreEndpoint: {RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint}, Role: {RealtimeAOTCollectSettings.Instance.Role}");
                }
                catch (Exception e)
                {
                    TraceLogging.Error("Local registry reading failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Get trace listener parameter from policy registry
        /// </summary>
        public static void SetRealtimeAOTCollectSettingsFromPolicyRegistry()
        {
            lock (_lock)
            {
                try
                {
                    // Each policy value defaults to the current one, so absent policy entries keep
                    // what was already loaded.
                    RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = RegistryHelpers.Get(@"HKLM:SOFTWARE\Policies\Obrotro\AOT[EnableAotDataCollection]", RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled ? 1 : 0) != 0;
                    RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint = RegistryHelpers.GetString(@"HKLM:SOFTWARE\Policies\Obrotro\AOT[AotDataStoreEndpoint]",
                                                                RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint);
                    // Detection runs only when collection is enabled and no role is set yet; on a
                    // machine that is neither VDA nor DDC the role stays empty.
                    if (RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled &&
                        string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role))
                    {
                        TraceLogging.Info("Role is not set in policy registry, checking if it is VDA or DDC.");
                        RealtimeAOTCollectSettings.Instance.Role = RealtimeAOTCollectSettings.CheckDDCorVDARole();
                    }

                    TraceLogging.Warning($"Value got from policy registry: IsRealTimeAOTEnabled: {RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled}, AotDataStoreEndpoint: {RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint}, Role: {RealtimeAOTCollectSettings.Instance.Role}");
                    // Writes the merged values, including ones that only came through as defaults,
                    // to the local key, where the next local load finds them.
                    RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]", RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled ? "1" : "0");
                    RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[AotDataStoreEndpoint]", RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint);
                    RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[Role]", RealtimeAOTCollectSettings.Instance.Role);
                }
                catch (Exception e)
                {
                    TraceLogging.Error("Policy registry reading failed: " + e.Message);
                }
            }
        }

        public static void UpdateRealtimeAOTCollectSettingsFromPSCmd(bool isRealTimeAOTEnabled, string aotDataStoreEndpoint, Role role)
        {
            lock (_lock)
            {
                // The flag and the endpoint are applied and persisted before the role check, so
                // they change even when the role is already present.
                RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = isRealTimeAOTEnabled;
                TraceLogging.Info("New IsRealTimeAOTEnabled is " + RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled);
                RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]", RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled ? "1" : "0");

                RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint = aotDataStoreEndpoint;
                TraceLogging.Info("New SettAotDataStoreEndpointing is " + RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint);
                RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[AotDataStoreEndpoint]", aotDataStoreEndpoint);

                string ddcRole = Telemetry.Role.DDC.ToString();
                string vdaRole = Telemetry.Role.WVDA.ToString();
                //the current role already contains the expected role, no need to update
                if (RealtimeAOTCollectSettings.Instance.Role.Split(',').Any(r => r.Trim().Equals(role.ToString())))
                {
                    // Example: with Role "DDC, X" and role X, splitting and trimming give "DDC"
                    // and "X", so nothing is written.
                    TraceLogging.Info($"Role is already set to {RealtimeAOTCollectSettings.Instance.Role}, no need to update for {role.ToString()}.");
                    return;
                }

                // Roles are compared by enum name; a requested DDC or WVDA goes through machine
                // detection in UpdateRole.
                RealtimeAOTCollectSettings.UpdateRole(role, ddcRole, vdaRole);
            }
        }

        private static void UpdateRole(Role role, string ddcRole, string vdaRole)
        {
            String roleReal = role.ToString();
            // A requested DDC or WVDA becomes whatever the machine is detected as, so asking for
            // DDC on a VDA machine adds WVDA, and on a machine that is neither, nothing is added.
            if (roleReal == vdaRole || roleReal == ddcRole)
            {
                roleReal = RealtimeAOTCollectSettings.CheckDDCorVDARole();
            }
            // This containment test runs on the whole role string, not on the split list.
            if (!string.IsNullOrEmpty(roleReal) && !RealtimeAOTCollectSettings.Instance.Role.Contains(roleReal))
            {
                TraceLogging.Info("Original Role is " + RealtimeAOTCollectSettings.Instance.Role);
                // Example: an empty Role plus WVDA gives "WVDA"; adding X after that gives "WVDA,
                // X".
                RealtimeAOTCollectSettings.Instance.Role = string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role) ? roleReal : RealtimeAOTCollectSettings.Instance.Role + ", " + roleReal;
                TraceLogging.Info("New Role is " + RealtimeAOTCollectSettings.Instance.Role);
                RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[Role]", RealtimeAOTCollectSettings.Instance.Role);
            }
        }

        /// <summary>
        /// VDA is tested first, so a machine matching both reports WVDA; an empty string means
        /// neither.
        /// </summary>
        private static string CheckDDCorVDARole()
        {
            if (Utils.IsVDA())
            {
                return Telemetry.Role.WVDA.ToString();
            }
            else if (Utils.IsDDC())
            {
                return Telemetry.Role.DDC.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Values that parse as integers are written as numbers, such as the "0" and "1" flags;
        /// everything else is written as a string. A role that happened to be all digits would be
        /// stored as a number. A missing AOT key is created. Failures are logged and not thrown.
        /// </summary>
        private static void SafeUpdateRegistry(string registry, string value)
        {
            try
            {
                // An empty value fails the parse and is written as an empty string, which is how
                // the disable path blanks the role.
                if (int.TryParse(value, out int number))
                {
                    TraceLogging.Warning($"Updating registry {registry} with value {number}.");
                    RegistryHelpers.ForceSet(registry, number);
                }
                else
                {
                    TraceLogging.Warning($"Updating registry {registry} with value {value}.");
                    RegistryHelpers.ForceSet(registry, value);
                }
            }
            catch (Exception e)
            {
                TraceLogging.Error("Update registry failed for " + value + " : " + e.Message);
            }
        }

        /// <summary>
        /// Turns collection off and empties the role in memory under the lock, then persists both
        /// outside it; the endpoint stays unchanged in memory and in the registry.
        /// </summary>
        public static void DisableRealtimeAOTCollectSettingsFromPSCmd()
        {
            lock (_lock)
            {
                RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = false;
                RealtimeAOTCollectSettings.Instance.Role = string.Empty;
            }
            RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]", "0");
            RealtimeAOTCollectSettings.SafeUpdateRegistry(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[Role]", string.Empty);
        }
    }
}
