using System.Management.Automation;
using Telemetry;
using Telemetry.TokenStorage;

namespace TelemetryModule.Commands
{
    /// <summary>
    ///  Turn calling home on, optionally with the token the uploads use
    /// </summary>
    [Cmdlet(VerbsLifecycle.Enable, "ObrotroCallHome", SupportsShouldProcess = true)]
    public class EnableObrotroCallHome : PSCmdlet
    {
        internal const string CallHomeEnabledValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeEnabled]";

        [Parameter]
        public string UploadToken { get; set; }

        protected override void ProcessRecord()
        {
            if (ShouldProcess("Call home", "Enable"))
            {
                // The token given is a grant, exchanged for an upload token at the next upload; it is
                // stored only when given, so enabling again keeps the one already held.
                if (!string.IsNullOrEmpty(UploadToken))
                {
                    TokenStore.DeleteUploadToken();
                    TokenStore.UploadGrantToken = UploadToken;
                }
                RegistryHelpers.ForceSet(CallHomeEnabledValue, 1);
            }
            base.ProcessRecord();
        }
    }
}
