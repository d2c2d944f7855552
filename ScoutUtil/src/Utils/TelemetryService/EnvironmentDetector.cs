using ScoutUtil.Utils.Common;
using System;
using System.IO;
using Telemetry;
using Telemetry.HeaderGeneration;

namespace ScoutUtil.Utils.TelemetryService
{
    /// <summary>
    /// Provides methods to detect the installation type of the current machine and the XenDesktop site name the current machine
    /// belongs to.
    /// </summary>
    public static class EnvironmentDetector
    {
        /// <summary>
        /// Get the machine type name for the given installation type.
        /// </summary>
        /// <returns></returns>
        public static string GetMachineTypeInstallationType(InstallationType installationType)
        {
            // Maps each installation type to the display name used in usage events; both DDC and
            // Connector types are handled even though they come from the same role check.
            switch (installationType)
            {
                case InstallationType.XDDDC:
                    return "Controller";
                case InstallationType.XDVDA:
                    return "Windows VDA";
                case InstallationType.StoreFront:
                    return "StoreFront";
                case InstallationType.PVS:
                    return "Provisioning";
                case InstallationType.XDConnector:
                    return "Connector";
                case InstallationType.SPA:
                    return "Secure Private Access";
                case InstallationType.FAS:
                    return "FAS";
                default:
                    // Every type not listed here, including None, falls back to the unknown name.
                    return MachineType.MACHINE_TYPE_UNKNOWN;
            }

        }

        /// <summary>
        /// <para>Detects the Scout installation type on the current machine.</para>
        /// <para>PRE-CONDITIONS:</para>
        /// <para>1. Registry keys must exist on the current machine to determine installation type.</para>
        /// </summary>
        /// <returns></returns>
        public static InstallationType Detect()
        {
            // The order sets precedence: a machine holding several roles is reported by the first
            // match only, so a DDC that is also a VDA counts as a DDC.
            if (IsLocalMachineDDC())
            {
                // A controller role with the telemetry module present counts as a DDC; without it
                // the same role is reported as a Connector.
                return IsTelemetryServiceInstalled ? InstallationType.XDDDC : InstallationType.XDConnector;
            }
            else if (IsLocalMachineVDA())
            {
                return InstallationType.XDVDA;
            }
            else if (IsLocalMachineStoreFront())
            {
                return InstallationType.StoreFront;
            }
            else if (IsLocalMachinePVS())
            {
                return InstallationType.PVS;
            }
            else if (IsLocalMachineSPA())
            {
                return InstallationType.SPA;
            }
            else if (IsLocalMachineFAS())
            {
                return InstallationType.FAS;
            }
            // None is returned when no role is present.
            return InstallationType.None;
        }


        /// <summary>
        /// check if telemetry service `Telemetry.dll` installed in current machine
        /// </summary>
        /// <returns></returns>
        public static bool IsTelemetryServiceInstalled
        {
            get
            {
                try
                {
                    // Any failure, a missing key or an I/O error, is swallowed and read as not
                    // installed.
                    var installationLocation = RegistryHelpers.Get<string>("HKLM:Software\\Obrotro\\Install\\TelemetryService[InstallLocation]");
                    return installationLocation != null && File.Exists(Path.Combine(installationLocation, @"Telemetry Service\TelemetryModule\Telemetry.dll"));
                } catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// <para>Detects whether the current machine is a Delivery Desktop Controller machine.</para>
        /// <para>PRE-CONDITIONS:</para>
        /// <para>1. Registry keys must exist on the current machine.</para>
        /// </summary>
        /// <returns></returns>
        public static bool IsLocalMachineDDC()
        {
            return new XenDesktopDdcCollector().GetIsRolePresent();
        }

        /// <summary>
        /// <para>Detects whether the current machine is a Virtual Delivery Agent machine.</para>
        /// <para>PRE-CONDITIONS:</para>
        /// <para>1. Registry keys must exist on the current machine.</para>
        /// </summary>
        /// <returns></returns>
        public static bool IsLocalMachineVDA()
        {
            return new XenDesktopVdaCollector().GetIsRolePresent();
        }

        /// <summary>
        /// Detects whether the current machine is a StoreFront machine.
        /// </summary>
        /// <returns></returns>
        public static bool IsLocalMachineStoreFront()
        {
            return new XenDesktopStoreFrontCollector().GetIsRolePresent();
        }

        public static bool IsLocalMachineSPA()
        {
            return new XenDesktopSecurePrivateAccessCollector().GetIsRolePresent();
        }

        public static bool IsLocalMachineFAS()
        {
            return new XenDesktopFedAuthServiceCollector().GetIsRolePresent();
        }

        /// <summary>
        /// Checks whether the current machine is a Provisioning Server machine.
        /// </summary>
        /// <returns></returns>
        public static bool IsLocalMachinePVS()
        {
            return new XenDesktopPVSCollector().GetIsRolePresent();
        }

        /// <summary>
        /// Returns XenDesktop site name the current machine belongs to. If the current machine is a DeliveryController machine,
        /// it asks XenDesktop PowerShell SDK for the site name and return that. If the machine is SPA or PVS,
        /// it returns a fixed site name. For any other machine it returns empty.
        /// </summary>
        /// <returns></returns>
        static string _siteName = "DefaultSite";
        /// <summary>
        /// The result is cached after the first call, so role detection and the PowerShell query
        /// run at most once unless the query itself returns "DefaultSite".
        /// </summary>
        public static string GetSiteName()
        {
            if (_siteName.Equals("DefaultSite"))
            {
                if (IsLocalMachineDDC())
                {
                    // Needs the Broker PowerShell snap-in on this machine; the script output is
                    // stored as is, with no null or error check here.
                    _siteName = PSUtils.GetPSScriptOutput(@"Add-PSSnapin Obrotro.Broker.Admin.V2; (Get-BrokerSite).Name");
                }
                else if (IsLocalMachineSPA())
                {
                    //SPA is a single-site cloud service. Currently everything is in domain ObrotroAccessSecuritySite.
                    _siteName = "ObrotroAccessSecuritySite";
                }
                else if (IsLocalMachinePVS())
                {
                    _siteName = "ObrotroPVSSite";
                }
                else
                {
                    // Non-DDC, non-SPA, non-PVS machines cache an empty name; callers treat blank
                    // as no site.
                    _siteName = string.Empty;
                }
            }
            return _siteName;
        }
    }
}
