/*
 * Installer hook that registers the agent as an automatically started service named
 * ObrotroUpgradeAgent, running under the LocalSystem account. The name matches the ServiceName
 * that UpdateAgentService sets.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Obrotro.UpdateServices.UpdateAgent
{
    [RunInstaller(true)]
    public class UpdateAgentServiceInstaller : Installer
    {
        public UpdateAgentServiceInstaller()
        {
            ServiceProcessInstaller process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };
            Installers.Add(process);

            ServiceInstaller serviceInstaller = new ServiceInstaller
            {
                ServiceName = "ObrotroUpgradeAgent",
                StartType = ServiceStartMode.Automatic,
                Description = "Obrotro Update Services Update Agent"
            };
            Installers.Add(serviceInstaller);
        }
    }
}
