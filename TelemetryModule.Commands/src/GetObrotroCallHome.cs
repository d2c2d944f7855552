using System.Management.Automation;
using Telemetry;

namespace TelemetryModule.Commands
{
    /// <summary>
    ///  Tell whether calling home is on; it is off until Enable-ObrotroCallHome runs
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "ObrotroCallHome")]
    public class GetObrotroCallHome : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            WriteObject(new CallHomeStatus { IsEnabled = RegistryHelpers.Get(EnableObrotroCallHome.CallHomeEnabledValue, 0) != 0 });
            base.ProcessRecord();
        }
    }

    public class CallHomeStatus
    {
        public bool IsEnabled { get; set; }
    }
}
