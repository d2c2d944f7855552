using System.Management.Automation;

namespace TelemetryModule.Commands
{
    /// <summary>
    /// Base of the module's cmdlets; they use only PSCmdlet members.
    /// </summary>
    public abstract class CmdletBase : PSCmdlet
    {
    }
}
