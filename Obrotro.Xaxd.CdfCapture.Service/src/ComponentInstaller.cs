/*
 * RunInstaller(true) lets the System.Configuration.Install tools find this class. Its two
 * installers register the service with the Service Control Manager under ServiceName, running as
 * LocalSystem and starting automatically at system startup.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    /// <summary>
    /// Installs CdfCaptureService as an automatic service running as LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ComponentInstaller : Installer
    {
        public const string ServiceName = "CdfCaptureService";

        public ComponentInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = ServiceName,
                DisplayName = "Obrotro CDF Capture Service",
                Description = "Captures CDF and ETW trace records into rotating CSV files.",
                StartType = ServiceStartMode.Automatic,
            });
        }
    }
}
