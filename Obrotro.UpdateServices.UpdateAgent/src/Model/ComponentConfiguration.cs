using System.Collections.Generic;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// The components whose versions the agent reports: exactly one VDA entry (read from the
    /// registry) and one VUS entry (the agent's own MSI).
    /// </summary>
    public class ComponentConfiguration
    {
        public CheckType CheckType { get; set; }
        /// <summary>
        /// HKLM-relative key of a Registry check.
        /// </summary>
        public string RegKey { get; set; }
        public string ValueName { get; set; }
        public string Name { get; set; }
        public string VersionType { get; set; }
        public ComponentType ComponentType { get; set; }
        /// <summary>
        /// MSI upgrade code of an Msi check.
        /// </summary>
        public string UpgradeCode { get; set; }

        public static List<ComponentConfiguration> GetAll()
        {
            return new List<ComponentConfiguration>
            {
                new ComponentConfiguration
                {
                    CheckType = CheckType.Registry,
                    RegKey = @"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent",
                    ValueName = "ProductVersion",
                    Name = "Obrotro Virtual Desktop Agent",
                    VersionType = "Product",
                    ComponentType = ComponentType.VDA
                },
                new ComponentConfiguration
                {
                    CheckType = CheckType.Msi,
                    // The upgrade code of ObrotroUpgradeAgent_x64.msi (not in the repository; ours).
                    UpgradeCode = "{5B0E1F3A-7C2D-4E8B-9A61-3F4D2C8B7E10}",
                    Name = "Obrotro Upgrade Agent",
                    VersionType = "Product",
                    ComponentType = ComponentType.VUS
                }
            };
        }
    }
}
