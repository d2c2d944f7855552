/*
 * Runs one license server check as a PowerShell cmdlet and writes the result of Run to the
 * pipeline. Any exception is turned into a terminating error with id "1" and category
 * InvalidOperation.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Obrotro.SmartChecks.Core;

namespace Obrotro.SmartChecks.LicenseServerCheck
{
    [Cmdlet(VerbsLifecycle.Invoke, "LicenseServerCheck")]
    public class InvokeLicenseServerCheckCommand : PSCmdlet
    {
        protected override void ProcessRecord()
        {
            try
            {
                WriteObject(new LicenseServerCheck().Run());
            }
            catch (Exception exception)
            {
                var errorRecord = new ErrorRecord(exception, 1.ToString(), ErrorCategory.InvalidOperation, this);
                ThrowTerminatingError(errorRecord);
            }
        }
    }
}
