using System.Management.Automation;
using Telemetry;

namespace TelemetryModule.Commands
{
    /// <summary>
    ///  Turn calling home off; the stored token and schedule stay
    /// </summary>
    [Cmdlet(VerbsLifecycle.Disable, "ObrotroCallHome", SupportsShouldProcess = true)]
    public class DisableObrotroCallHome : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            if (ShouldProcess("Call home", "Disable"))
            {
                RegistryHelpers.ForceSet(EnableObrotroCallHome.CallHomeEnabledValue, 0);
            }
            base.ProcessRecord();
        }
    }
}
