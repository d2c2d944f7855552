using Microsoft.Win32;

namespace Obrotro.GroupPolicy.Accessors
{
    public enum LockSetting
    {
        FromCMV
    }

    public enum CacheSetting
    {
        ServerOnly
    }

    /// <summary>
    /// ICA policy settings as Group Policy applies them to the machine.
    /// </summary>
    public static class Ica
    {
        private const string PolicyKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\VirtualDesktopAgent";

        public class AgentParametersAccessors
        {
            public AgentParametersAccessors(LockSetting lockSetting, CacheSetting cacheSetting)
            {
            }

            /// <summary>
            /// The "VDA upgrade proxy" policy (host:port or a .pac URL); null when not set.
            /// </summary>
            public string VdaUpgradeProxy => Registry.GetValue(PolicyKey, "VdaUpgradeProxy", null) as string;
        }
    }
}
