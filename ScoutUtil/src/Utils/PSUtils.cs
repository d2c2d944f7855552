/*
 * Runs PowerShell commands and scripts through System.Management.Automation, either in the local
 * session or on a named remote machine via Invoke-Command -ComputerName, and turns the outcome
 * into a bool, a joined string, an ErrorCode or a parsed value. Most methods follow one pattern:
 * build a PSCommand or script text (often through getPSCommand), assign it to a fresh PowerShell
 * instance, run it with InvokePS or Invoke, then read ps.Streams.Error and the returned PSObjects.
 * No state is shared between calls, since each call creates and disposes its own instance.
 * Failures are logged to Logging or the UploadContext journal and become a default result such as
 * false, empty, null, -1, None or Unknown. A cancelled token escapes as OperationCanceledException
 * wherever the catch only takes RuntimeException.
 */
using ScoutUtil.Utils.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Threading;
using ScoutUtil.Utils.TelemetryService;
using System.ServiceProcess;

using System.Reflection;
using System.Threading.Tasks;
using System.ServiceModel;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Properties;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// Holds no fields, so every method is independent and can be called from any thread that
    /// supplies its own arguments; the string and PSCommand overloads are extension methods so
    /// callers can write script.ExecutePSScript() or cmd.GetPSCommandOutput().
    /// </summary>
    public static class PSUtils
    {
        /// <summary>
        /// Forwards with CancellationToken.None, so this form cannot be cancelled and waits until
        /// the pipeline ends on its own.
        /// </summary>
        public static bool ExecutePSCommand(this PSCommand command, string successString = null)
        {
            return ExecutePSCommand(command, CancellationToken.None, successString);
        }

        /// <summary>
        /// Has two success rules. With no successString, the result is true only when the error
        /// stream is empty after the run. With a successString, the error stream is ignored and the
        /// result is true as soon as any output object's text contains it, ignoring case. For
        /// example, successString "running" matches the output "Service is Running", while empty
        /// output gives false.
        /// </summary>
        public static bool ExecutePSCommand(this PSCommand command, CancellationToken token, string successString = null)
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    // Assigning Commands replaces the pipeline of the new instance with the
                    // caller's PSCommand.
                    ps.Commands = command;
                    // InvokePS blocks until the pipeline ends or the token fires. A cancellation
                    // throws OperationCanceledException, which is not a RuntimeException and so
                    // leaves this method instead of returning false.
                    var posresults = InvokePS(ps, token);
                    // Check if there was any error
                    if (string.IsNullOrEmpty(successString)) // all need to succeed
                    {
                        // Non-terminating errors land in this stream rather than being thrown, so
                        // the count is the only sign of them. Only the first record's message is
                        // logged, even when there are several.
                        if (ps.Streams.Error.Count > 0)
                        {
                            Logging.Error(ps.Streams.Error[0].Exception.Message);
                            return false;
                        }
                        return true;
                    }
                    else // succeed with this successString
                    {
                        // In this mode a run that wrote errors can still succeed, provided some
                        // output line carries the expected text.
                        foreach (var result in posresults)
                        {
                            if (result.ToString().IndexOf(successString, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            // Reached after a caught RuntimeException, or when no output object contained
            // successString.
            return false;
        }

        /// <summary>
        /// Forwards with no token, so the run cannot be cancelled. The successString rule is the
        /// same as in the full overload.
        /// </summary>
        public static bool ExecutePSScript(this string script, string successString = null)
        {
            return script.ExecutePSScript(CancellationToken.None, successString);
        }

        /// <summary>
        /// Passes a null successString, so success here means only that the error stream stayed
        /// empty. The dictionary entries are bound as named parameters of the script.
        /// </summary>
        public static bool ExecutePSScript(this string script, Dictionary<String, String> parameters)
        {
            return script.ExecutePSScript(CancellationToken.None, null, parameters);
        }

        /// <summary>
        /// Runs the command with BeginInvoke and EndInvoke directly instead of InvokePS, so there
        /// is no cancellation. The output is thrown away, and the result reflects only the error
        /// stream and thrown RuntimeExceptions.
        /// </summary>
        public static bool ExecutePSScript(this PSCommand command)
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    // A null command is not assigned, so the instance keeps its own empty command
                    // list instead of receiving null.
                    if (command!=null)
                    {
                        ps.Commands = command;
                    }
                    // Rresults will be discarded.
                    var asyncResult = ps.BeginInvoke();
                    // EndInvoke blocks until the pipeline finishes and rethrows a terminating
                    // error from it, which the catch below turns into false.
                    ps.EndInvoke(asyncResult);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return false;
                    }
                    return true;
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            return false;
        }

        /// <summary>
        /// Main script runner that the other ExecutePSScript string overloads reach. It adds the
        /// script text, binds the optional parameters, waits through InvokePS with the caller's
        /// token, and then applies the same two success rules as ExecutePSCommand.
        /// </summary>
        public static bool ExecutePSScript(this string script, CancellationToken token, string successString = null, Dictionary<String, String> parameters = null)
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    // AddScript must come first, because AddParameters attaches parameters to the
                    // last command added.
                    ps.AddScript(script);
                    
                    // Add parameters if provided (as dictionary for named parameter binding)
                    if (parameters != null)
                    {
                        // Each key is bound as a named parameter of the script. A script that
                        // opens with param($Path) receives parameters["Path"] as $Path, without
                        // the value being pasted into the script text.
                        ps.AddParameters(parameters);
                    }
                    
                    // A cancelled token stops the pipeline and throws OperationCanceledException.
                    // That exception is not caught here and reaches the caller.
                    var posresults = InvokePS(ps, token);
                    // Check if there was any error
                    if (string.IsNullOrEmpty(successString)) // all need to succeed
                    {
                        if (ps.Streams.Error.Count > 0)
                        {
                            Logging.Error(ps.Streams.Error[0].Exception.Message);
                            return false;
                        }
                        return true;
                    }
                    else // succeed with this successString
                    {
                        // Output objects are compared through ToString, so a structured object
                        // matches only if its string form contains the text.
                        foreach (var result in posresults)
                        {
                            if (result.ToString().IndexOf(successString, StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }

            return false;
        }

        /// <summary>
        /// Execute POWERSHELL script and return the results as string
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static string GetPSScriptOutput(this string script)
        {
            // Starts empty, so an error record or a caught RuntimeException both yield an empty
            // string rather than partial output.
            string result = string.Empty;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    // Uses CancellationToken.None, so InvokePS here only waits for completion and
                    // never throws for cancellation.
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        // Any error record discards all output, even output written before the
                        // error.
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return result;
                    }
                    // Joins the output objects with single spaces, so the outputs "a" and "b"
                    // become "a b". No output gives an empty string.
                    result = string.Join(" ", posresults.Select(item => item.ToString()).ToArray());
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Execute POWERSHELL script and return the script output with error code
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static string GetPSScriptOutput(this string script, out ErrorCode errorCode)
        {
            // Collects one output object per line; each AppendLine adds the platform newline.
            StringBuilder sb = new StringBuilder();
            // Set up front so the out parameter is assigned on every path, including the early
            // returns.
            errorCode = ErrorCode.Success;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        // CommandFailure marks errors the script itself reported. The returned
                        // text is then the first error's message instead of any output.
                        errorCode = ErrorCode.CommandFailure;
                        sb.AppendLine(ps.Streams.Error[0].Exception.Message);
                        return sb.ToString();
                    }
                    foreach (var result in posresults)
                    {
                        // Every output object is kept, including a trailing status value.
                        // GetPSScriptOutputEx, by contrast, strips that value.
                        sb.AppendLine(result.ToString());
                    }
                    errorCode = ErrorCode.Success;
                    return sb.ToString();
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
                // SystemError separates a thrown RuntimeException from errors the script merely
                // wrote to its error stream.
                errorCode = ErrorCode.SystemError;
                sb.AppendLine(ex.Message);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Execute POWERSHELL script and return the script output string without error code added 
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static string GetPSScriptOutputEx(this string script, out ErrorCode errorCode)
        {
            // Treats the last output object as the script's exit status instead of text. The lines
            // "a", "b", "0" give the text "a\nb\n" with Success, and "done", "1" give "done\n"
            // with CommandFailure. A single output object is read only as status, so the text is
            // empty. With no output at all, errorCode keeps its initial Success.
            StringBuilder sb = new StringBuilder();
            errorCode = ErrorCode.Success;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        errorCode = ErrorCode.CommandFailure;
                        sb.AppendLine(ps.Streams.Error[0].Exception.Message);
                        return sb.ToString();
                    }
                    // Counts positions so the last object can be recognised by comparing with
                    // posresults.Count - 1.
                    int i = 0;
                    foreach (var result in posresults)
                    {
                        if (i == posresults.Count - 1)
                        {
                            // Only an exact "0" after trimming counts as success. Values such as
                            // "00" or "False" give CommandFailure.
                            if (result.ToString().Trim().Equals("0"))
                            {
                                errorCode = ErrorCode.Success;
                            }
                            else
                            {
                                errorCode = ErrorCode.CommandFailure;
                            }
                            // ignore success command error code
                        }
                        else
                        {
                            sb.AppendLine(result.ToString());
                        }
                        i++;
                    }
                    return sb.ToString();
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
                errorCode = ErrorCode.SystemError;
                sb.AppendLine(ex.Message);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Execute POWERSHELL command and return the results as string
        /// </summary>
        /// <param name="script"></param>
        /// <returns></returns>
        public static string GetPSCommandOutput(this PSCommand command)
        {
            // Same as the script form of GetPSScriptOutput but runs a prepared PSCommand. An error
            // record or a RuntimeException gives an empty string, and success gives the outputs
            // joined with spaces.
            string result = string.Empty;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = command;
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return result;
                    }
                    result = string.Join(" ", posresults.Select(item => item.ToString()).ToArray());
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }
            return result;
        }

        /// <summary>
        /// Command form of GetPSScriptOutput with ErrorCode. Success returns one line per output
        /// object; error records return the first error's message with CommandFailure; a
        /// RuntimeException returns its message with SystemError.
        /// </summary>
        public static string GetPSCommandOutput(this PSCommand command, out ErrorCode errorCode)
        {
            StringBuilder sb = new StringBuilder();
            errorCode = ErrorCode.Success;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = command;
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        sb.AppendLine(ps.Streams.Error[0].Exception.Message);
                        errorCode = ErrorCode.CommandFailure;
                        return sb.ToString();
                    }
                    foreach (var result in posresults)
                    {
                        sb.AppendLine(result.ToString());
                    }
                    errorCode = ErrorCode.Success;
                    return sb.ToString();
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
                sb.AppendLine(ex.Message);
                errorCode = ErrorCode.SystemError;
                return sb.ToString();
            }
        }
        /// <summary>
        /// Command form of GetPSScriptOutputEx. The last output object is read as a status, where
        /// "0" gives Success and anything else gives CommandFailure, and it is left out of the
        /// returned lines. Error records and RuntimeExceptions are handled as in
        /// GetPSCommandOutput.
        /// </summary>
        public static string GetPSCommandOutputEx(this PSCommand command, out ErrorCode errorCode)
        {
            StringBuilder sb = new StringBuilder();
            errorCode = ErrorCode.Success;
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = command;
                    var posresults = InvokePS(ps, CancellationToken.None);
                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        sb.AppendLine(ps.Streams.Error[0].Exception.Message);
                        errorCode = ErrorCode.CommandFailure;
                        return sb.ToString();
                    }
                    int i = 0;
                    foreach (var result in posresults)
                    {
                        // For the outputs "x", "0", the count is 2: index 0 is appended as text
                        // and index 1 is read as the status.
                        if (i == posresults.Count - 1)
                        {
                            if (result.ToString().Trim().Equals("0"))
                            {
                                errorCode = ErrorCode.Success;
                            }
                            else
                            {
                                errorCode = ErrorCode.CommandFailure;
                            }
                            // ignore success command error code
                        }
                        else
                        {
                            sb.AppendLine(result.ToString());
                        }
                        i++;
                    }
                    return sb.ToString();
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
                sb.AppendLine(ex.Message);
                errorCode = ErrorCode.SystemError;
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the InstallLocation value of the telemetry service's install registry key. A null
        /// machine name runs Get-ItemProperty directly in the local session; otherwise the same
        /// call is sent as a script block through Invoke-Command. The result is the string found,
        /// or an empty string when nothing is read.
        /// </summary>
        public static string GetTelemetryInstallDir(string remoteMachineName = null)
        {

            PSCommand cmd = new PSCommand();
            if (remoteMachineName == null)
            {
                cmd.AddCommand("Get-ItemProperty").
                    AddParameter("Path", "Registry::HKEY_LOCAL_MACHINE\\Software\\Obrotro\\Install\\TelemetryService").
                    AddParameter("Name", "InstallLocation");
            }
            else
            {
                // On the remote path the key path is fixed text inside the script block, so only
                // the machine name varies between calls.
                ScriptBlock scriptBlock = ScriptBlock.Create("Get-ItemProperty -Path Registry::HKEY_LOCAL_MACHINE\\Software\\Obrotro\\Install\\TelemetryService " +
                    " -Name InstallLocation");
                cmd.AddCommand("Invoke-Command")
                    .AddParameter("ComputerName", remoteMachineName)
                    .AddArgument(scriptBlock);

            }
            string telemetryInstallDir = ("");
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmd;
                    // Uses plain Invoke, so this lookup cannot be cancelled and a terminating
                    // error goes to the catch below.
                    var posresults = ps.Invoke();
                    foreach (var item in posresults)
                    {
                        // Scans every property of every output object, so if several objects carry
                        // InstallLocation, the last one wins. The as cast gives null when the
                        // value is not a string.
                        foreach (var prop in item.Properties)
                        {
                            if (prop.Name == "InstallLocation")
                            {
                                telemetryInstallDir = prop.Value as string;
                            }
                        }
                    }
                    // Errors are checked only after the output has been read, and the first one is
                    // rethrown so that it is journaled. On the local path, a value already read
                    // therefore survives into the return.
                    if (ps.Streams.Error.Count > 0)
                    {
                        throw ps.Streams.Error[0].Exception;
                    }
                }
            }
            catch (Exception e)
            {
                // The journal may not exist yet, so it is checked before use.
                if (UploadContext.journal != null)
                {
                    UploadContext.journal.AddMessage(typeof(PSUtils).Name, "GetTelemetryInstallDir failed: {0}", e.Message);
                }
                // clearly set result to empty when failed , avoid the fallback
                if (!string.IsNullOrEmpty(remoteMachineName))
                {
                    telemetryInstallDir = String.Empty;
                }
            }

            return telemetryInstallDir;
        }

        /// <summary>
        /// Check Telemetery Version 
        /// </summary>
        /// <returns></returns>
        public static string GetTelemetryVersion(string remoteMachineName = null)
        {
            // Returns the DisplayVersion of the installed telemetry service, or an empty string
            // when none is found. For a remote machine it first attempts to start the service
            // there, and ignores whether that attempt worked.
            if (remoteMachineName != null)
            {
                // start telemetry service on remote machine , take no account of the return result
                TryStartRemoteTelemetryService(remoteMachineName);
            }
            
            string output = string.Empty;

            try
            {
                using (var ps = PowerShell.Create())
                {
                    // Searches both the native and the Wow6432Node uninstall registry hives for
                    // entries whose DisplayName matches the wildcard. The @() forces an array, so
                    // .DisplayVersion yields one version per matching entry.
                    string cmdText = "@(Get-ItemProperty 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*','HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*'" +
                    " | Where { $_.DisplayName -like 'Obrotro Telemetry Service*'}).DisplayVersion";
                    Logging.Debug("Ready to go check telemetry version!");
                    // getPSCommand wraps the text in Invoke-Command even for the local machine,
                    // adding -ComputerName only when a name is given.
                    ps.Commands = getPSCommand(cmdText, remoteMachineName);
                    
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return output;
                    }
                    // When several matching entries exist, only the first version returned is
                    // used.
                    PSObject displayVersion = ps.Invoke().FirstOrDefault();
                    if (displayVersion != null)
                    {
                        output = displayVersion.ToString();
                        return output;
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "CheckTelemetryVersion failed: {0}", e.Message);
            }

            return output;
        }

        /// <summary>
        /// Sends a short script through Invoke-Command to the remote machine. The script finds the
        /// service named by Constants.OBROTRO_TELEMETRY_SERVICE, reads its StartMode from
        /// Win32_Service through WMI, and starts it only when that mode is Auto and the service is
        /// not already Running. Output and the error stream are not read, and a thrown exception is
        /// only logged at debug level.
        /// </summary>
        private static void TryStartRemoteTelemetryService(string remoteMachineName)
        {
            // auto start Obrotro telemetry service in remote machine if needed
            string scriptText = string.Join(Environment.NewLine, new[]
{
                                "$ServiceName = '" + Constants.OBROTRO_TELEMETRY_SERVICE + "' ",  // wrap with ' ' in avoid missing service
                                "$arrService = Get-Service -Name $ServiceName",
                                "$startMode = (Get-WmiObject -Class Win32_Service -Property StartMode -Filter " + "\"Name = '$ServiceName'\"" + ").StartMode",
                                 // Only Auto-service will automatically start when machine started
                                "if (\"Auto\" -ieq $startMode -and $arrService.Status -ne 'Running' ){ ",
                                "   Start-Service $ServiceName " +" } "});

            PSCommand cmd = new PSCommand();

            // ScriptBlock.Create parses the joined lines now, so a syntax error would throw here,
            // before the try below.
            ScriptBlock scriptBlock = ScriptBlock.Create(scriptText);

            // The script block is passed as the positional ScriptBlock argument of Invoke-Command,
            // after the ComputerName parameter.
            cmd.AddCommand("Invoke-Command").AddParameter("ComputerName", remoteMachineName).AddArgument(scriptBlock);
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmd;
                    ps.Invoke();
                }
            }
            catch (Exception e)
            {
                Logging.Debug("try to start remote machine [" + remoteMachineName +"] Telemetry Service failed: " + e.Message); 
                // swallow the exception , No impact if failed
            }
        }

        // check if the machine has Windows Management Instrumentation firewall rule defined
        public static bool IsWMINoFirewall(ref string statusText,ref string fix,string remoteMachineName = null)
        {
            // Probes remote WMI by calling the create method of win32_process on the target; any
            // output object counts as reachable. A null machine name returns true at once without
            // running anything. The ref strings are written only when the probe returns nothing,
            // and they stay untouched on success or on an exception.
            PSCommand cmd = new PSCommand();
            if (remoteMachineName == null) // default for local machine
            {
                return true;
            }
            else
            {
                cmd.AddCommand("Invoke-WmiMethod")
                .AddParameter("Path", "win32_process")
                .AddParameter("ComputerName", remoteMachineName)
                .AddParameter("Name", "create");
            }
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmd;
                    var posresults = ps.Invoke();
                    // Output is checked before errors, so a probe that returned something passes
                    // even if it also wrote error records.
                    if (posresults.Count == 0)
                    {
                        var errorList = ps.Streams.Error;
                        // Only the first error's text is inspected, and the match on "Access is
                        // denied" is case-sensitive. Any other error, or an empty error stream, is
                        // reported with the WMI firewall resources.
                        if(errorList.Count>0 && errorList[0].ToString().Contains("Access is denied"))
                        {
                            // remote anomymous user access denied 
                            statusText = Resources.RowStatusRemoteAccess;
                            fix = Resources.RowFixRemoteAccess;
                        }
                        else
                        {
                            statusText = Resources.RowStatusWMIFireWall;
                            fix = Resources.RowFixWMIFireWall;
                        }
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // A thrown exception returns false but leaves both ref strings as the caller
                // passed them.
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "WMI firewall check failed: {0}", e.Message);
                Logging.Error("WMI firewall check failed: " + e.Message) ;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks that Win32_OperatingSystem can be queried through WMI. The local case runs
        /// Get-WmiObject directly, and the remote case sends it through Invoke-Command. Empty
        /// output is classed like IsWMINoFirewall: the first error's "Access is denied" text
        /// selects the remote-access resources, and anything else selects the WMI resources. Any
        /// output object means true.
        /// </summary>
        public static bool IsWMIReachable(ref string statusText, ref string fix, string remoteMachineName = null)
        {
            PSCommand cmd = new PSCommand();
            if (remoteMachineName == null) // default for local machine
            {
                cmd.AddCommand("Get-WmiObject").AddArgument("Win32_OperatingSystem").AddParameter("ErrorVariable", "errVal");
            }
            else
            {
                ScriptBlock scriptBlock = ScriptBlock.Create("Get-WmiObject Win32_OperatingSystem -ErrorVariable errVal");
                cmd.AddCommand("Invoke-Command").AddParameter("ComputerName", remoteMachineName).AddArgument(scriptBlock);
            }
            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmd;
                    var posresults = ps.Invoke();
                    // Reachability is judged only by whether at least one object came back; its
                    // content is not examined.
                    if (posresults.Count == 0)
                    {
                        var errorList = ps.Streams.Error;
                        if (errorList.Count>0 && errorList[0].ToString().Contains("Access is denied"))
                        {
                            // remote anomymous user access denied 
                            statusText = Resources.RowStatusRemoteAccess;
                            fix = Resources.RowFixRemoteAccess;
                        }
                        else
                        {
                            statusText = Resources.RowStatusWMI;
                            fix = Resources.RowFixWMI;
                        }
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "WMI check failed: {0}", e.Message);
                Logging.Error("WMI check failed: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the upload schedule in two steps on the same PowerShell instance. The first cmdlet
        /// yields IsEnabled. When it is true, the second cmdlet's results are applied through
        /// setScheduleStatus. When it is false, a schedule with frequency Off is returned without
        /// the second call. Error records or a rejected result give null.
        /// </summary>
        public static UploadSchedule GetScheduleStatus(string remoteMachineName = null)
        {
            try
            {
                using (var ps = PowerShell.Create())
                {
                    bool isEnable = false;
                    ps.Commands = getPSCommand("Get-ObrotroCallHome", remoteMachineName);
                    var posresults = ps.Invoke();
                    // If several objects come back, the last boolean IsEnabled wins. Values that
                    // are not bool leave isEnable false.
                    foreach (var results in posresults)
                    {
                        if (results.Properties["IsEnabled"].Value is bool)
                        {
                            isEnable = (bool)results.Properties["IsEnabled"].Value;
                        }
                    }
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return null;
                    }

                    UploadSchedule schedule = new UploadSchedule();
                    if (isEnable)
                    {
                        // Assigning Commands replaces the first pipeline, so the same instance can
                        // run the second cmdlet.
                        ps.Commands = getPSCommand("Get-ObrotroCallHomeSchedule", remoteMachineName);
                        posresults = ps.Invoke();
                        foreach (var results in posresults)
                        {
                            // Each result overwrites the same schedule object, so with several
                            // results the last one decides the fields. A null from
                            // setScheduleStatus means a StartTime that is not a TimeSpan, and it
                            // aborts the whole read.
                            if (setScheduleStatus(schedule, results) == null)
                            {
                                return null;
                            }

                        }
                        if (ps.Streams.Error.Count > 0)
                        {
                            Logging.Error(ps.Streams.Error[0].Exception.Message);
                            return null;
                        }
                        return schedule;
                    }
                    else
                    {
                        // A disabled schedule carries only the Off frequency; day, hour and minute
                        // keep whatever UploadSchedule's constructor set.
                        schedule.frequency = ScheduleFrequency.Off;
                        return schedule;
                    }

                }
            }

            catch (RuntimeException ex)
            {
                // Only RuntimeException is caught here. Other exceptions, such as an unknown day
                // name rejected by Enum.Parse inside setScheduleStatus, reach the caller.
                Logging.Error(string.Format("GetSchedule failed: {0}", ex.Message));
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "GetSchedule failed: {0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Shared builder used by most methods. It always produces an Invoke-Command call, which
        /// runs the script block in the current session when machineName is null and on that
        /// computer otherwise. Callers must place any values inside cmdText themselves, escaping
        /// them where needed.
        /// </summary>
        private static PSCommand getPSCommand(string cmdText, string machineName = null)   
        {
            // The text is parsed here, so a syntax error throws a ParseException, which is a
            // RuntimeException, when the command is built rather than when it runs.
            ScriptBlock scriptBlock = ScriptBlock.Create(cmdText);

            // Run power shell command 
            PSCommand cmd = new PSCommand();
            if (machineName == null)
            {
                cmd.AddCommand("Invoke-Command").AddArgument(scriptBlock);
            }
            else
            {
                cmd.AddCommand("Invoke-Command").AddParameter("ComputerName", machineName).AddArgument(scriptBlock);
            }
            return cmd;
        }

        // Escape a value for use inside a single-quoted PowerShell string
        private static string EscapePSSingleQuoted(string value)
        {
            // Doubles each single quote, so O'Neil becomes O''Neil, which PowerShell reads back as
            // one literal quote inside '...'. This keeps the value from ending the quoted string
            // early. Null is returned unchanged.
            return value == null ? value : value.Replace("'", "''");
        }

        /// <summary>
        /// Copies one schedule result into the given object and returns it, or returns null when
        /// StartTime is not a TimeSpan. UploadFrequency and DayOfWeek are converted with ToString
        /// before that check, so a missing value throws instead.
        /// </summary>
        public static UploadSchedule setScheduleStatus(UploadSchedule schedule, PSObject result)
        {
            string freq = result.Properties["UploadFrequency"].Value.ToString();
            string day = result.Properties["DayOfWeek"].Value.ToString();
            TimeSpan time;

            // A boxed TimeSpan passes the TimeSpan? test, while null fails it and makes the whole
            // result null.
            if (result.Properties["StartTime"].Value is TimeSpan?)
            {
                time = (TimeSpan)result.Properties["StartTime"].Value;
            }
            else
            {
                return null;
            }

            // The comparison is case-sensitive and exact. A frequency other than "Weekly" or
            // "Daily" leaves schedule.frequency as it was, while still setting hour and minute.
            if (freq.Equals("Weekly"))
            {
                schedule.frequency = ScheduleFrequency.Weekly;
                // Parses the day name ignoring case and stores its DayOfWeek number, so "monday"
                // gives 1 and "Sunday" gives 0. An unknown name makes Enum.Parse throw
                // ArgumentException.
                schedule.day = (int)(DayOfWeek)Enum.Parse(typeof(DayOfWeek), day, true);
            }
            else if (freq.Equals("Daily"))
            {
                schedule.frequency = ScheduleFrequency.Daily;
            }

            // Only the hour and minute parts are kept. A start time of 14:30:45 gives hour 14 and
            // minute 30, and any days or seconds are dropped.
            schedule.hour = time.Hours;
            schedule.minute = time.Minutes;
            return schedule;
        }

        /// <summary>
        /// Get LocalAppData Directory
        /// 
        /// </summary>
        public static string GetLocalAppDataDir(string remoteMachineName = null)
        {
            // Reads the LocalAppData environment variable through the Env: drive, either locally
            // or, on a remote machine, inside an Invoke-Command session. The value therefore comes
            // from whichever session runs the command.
            PSCommand cmd = new PSCommand();
            if (remoteMachineName == null)
            {
                cmd.AddCommand("Get-ChildItem").AddArgument("Env:LocalAppData");
            }
            else
            {
                ScriptBlock scriptBlock = ScriptBlock.Create("Get-ChildItem Env:LocalAppData");
                cmd.AddCommand("Invoke-Command").AddParameter("ComputerName", remoteMachineName).AddArgument(scriptBlock);
            }

            string localAppDataDir = ("");

            try
            {
                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmd;
                    var posresults = ps.Invoke();
                    // The Env: item has Name and Value properties, and the Value is taken. The
                    // result stays "" when nothing comes back and becomes null when the value is
                    // not a string. Error records are not read, so a failed lookup that does not
                    // throw returns "".
                    foreach (var item in posresults)
                    {
                        foreach (var prop in item.Properties)
                        {
                            if (prop.Name == "Value")
                            {
                                localAppDataDir = prop.Value as string;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "GetLocalAppDataDir failed: {0}", e.Message);
                Logging.Error("GetLocalAppDataDir failed: " + e.Message);
            }

            return localAppDataDir;
        }

        /// <summary>
        /// Execute the Power shell
        /// replace the ps.Invoke, support cancel invoke when needed
        /// </summary>
        /// <param name="ps"> The instance of power ps </param>
        /// <param name="cancel"> Invoke task cancel flag </param>
        /// <returns></returns>
        public static PSDataCollection<PSObject> InvokePS(PowerShell ps, CancellationToken cancel)
        {
            // Starts the pipeline asynchronously so that this thread can wait on two signals at
            // once instead of blocking inside Invoke.
            var result = ps.BeginInvoke();
            // Returns as soon as either the pipeline completes or the token is cancelled. With
            // CancellationToken.None only the first handle can fire.
            WaitHandle.WaitAny(new WaitHandle[] { result.AsyncWaitHandle, cancel.WaitHandle });

            // Stop halts the running pipeline so that it does not keep working on the local or
            // remote machine after the caller gives up.
            if (cancel.IsCancellationRequested)
                ps.Stop();

            // Throws OperationCanceledException, so EndInvoke is skipped after a cancel. If both
            // signals are set, cancellation wins, even though the pipeline may already have
            // finished.
            cancel.ThrowIfCancellationRequested();
            // EndInvoke returns the output collection and rethrows a terminating error from the
            // pipeline as an exception to the caller.
            return ps.EndInvoke(result);
        }

        /// <summary>
        /// Opens a URL with the system's default handler, using a built-in support address when url
        /// is null or empty. Failures to launch are journaled when a journal exists, and are not
        /// reported to the caller.
        /// </summary>
        public static void LaunchUrl(string url) 
        {
            
            String defaultUrl = "https://support.vendor.example/article/KB130147";
            if (UploadContext.journal != null)
            {
                UploadContext.journal.AddMessage(MethodBase.GetCurrentMethod().Name, "Load Support Article {0}", defaultUrl);
            }

            try
            {
                if (string.IsNullOrEmpty(url))
                {
                    // Process.Start with a URL depends on the shell opening it with the default
                    // browser.
                    Process.Start(defaultUrl);
                }
                else
                {
                    Process.Start(url);
                }
            }
            catch (Exception ex)
            {
                if (UploadContext.journal != null)
                {
                    UploadContext.journal.AddMessage(MethodBase.GetCurrentMethod().Name, "Failed to open url: {0} , threw {1}", url, ex.Message);
                }
            }

        }

        // Selects file in File Explorer.
        /// explorerPath : see example 
        /// 1. c:\\program files (x86)\MySubAppFolder
        /// 2. \\server1\MyFolder
        public static void ExploreFile(string filePath)
        {
            try
            {
                // GetFullPath resolves a relative path against the current directory. An invalid
                // path throws, and the catch below logs it.
                filePath = Path.GetFullPath(filePath);
                // The /select switch opens the containing folder with the item highlighted. The
                // quotes keep a path that contains spaces as one argument.
                Process.Start("explorer.exe", string.Format("/select,\"{0}\"", filePath));
            }
            catch (Exception e)
            {
                Logging.Error("Fail to open filepath with exception" + e.Message);
            }
        }
        //To check PS version in the machine
        public static int CheckPSVersion(string remoteMachineName = null)
        {
            // Returns the major PowerShell version on the target, read from $PSVersionTable, or -1
            // when nothing usable comes back or an exception occurs.
            Logging.Debug("Ready to go check PS version!");
            try
            {
                using (var ps = PowerShell.Create())
                {
                    string cmdText = "$PSVersionTable.PSVersion.Major";
                    // Runs through Invoke-Command even for the local machine, because getPSCommand
                    // is used for both cases.
                    ps.Commands = getPSCommand(cmdText, remoteMachineName);
                    
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error(ps.Streams.Error[0].Exception.Message);
                        return -1;
                    }
                    PSObject ver = ps.Invoke().FirstOrDefault();
                    if (ver != null)
                    {
                        // For an output of "5" the result is 5. A value that is not an integer
                        // throws FormatException, which the general catch turns into -1.
                        return int.Parse(ver.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "CheckPSVersion failed: {0}", e.Message);
                Logging.Error("CheckPSVersion failed", e);
            }

            return -1;
        }

        /// <summary>
        /// Moves sourcePath to targetName with Move-Item -Force, so an existing destination is
        /// overwritten. A true result means only that Invoke returned without throwing, because the
        /// error stream is not read.
        /// </summary>
        public static bool RenameFile(string sourcePath, string targetName, string machineName = null)
        {
            PSCommand moveCommand = new PSCommand();
            try
            {
                if (machineName == null)                            //local
                {
                    moveCommand.AddCommand("Move-Item");                
                    moveCommand.AddParameter("Force");                      //to override the existing csv(most recent analysis) 
                    moveCommand.AddParameter("Path", sourcePath);
                    moveCommand.AddParameter("Destination", targetName);
                }
                else
                {
                    // Passes the paths through ArgumentList into the script's param block, so they
                    // are bound as values. Paths containing quotes or spaces never become part of
                    // the script text.
                    ScriptBlock scriptBlock = ScriptBlock.Create("param($sourcePath, $targetName) Move-Item -Force -Path $sourcePath -Destination $targetName");
                    moveCommand.AddCommand("Invoke-Command").AddParameter("ComputerName", machineName)
                        .AddParameter("ArgumentList", new object[] { sourcePath, targetName }).AddArgument(scriptBlock);
                }

                using (var ps = PowerShell.Create())
                {
                    ps.Commands = moveCommand;
                    ps.Invoke();
                    return true;
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(typeof(PSUtils).Name, "RenameFile failed: {0}", e.Message);
            }

            return false;
        }

        /// <summary>
        /// Check if specific machine role exist in the remote machines
        /// by Get-XDMachineRole role libaray
        /// </summary>
        /// <param name="machineName"></param>
        /// <param name="roleType"></param>
        /// <returns> </returns>
        public static bool IsMachineRoleExist(string machineName, string roleType)
        {
            // Runs the role-detection script kept as UTF-8 bytes in Resources on the given
            // machine, then tests whether roleType occurs in its output. False means no output, no
            // match, or a caught RuntimeException.
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string cmdText = Encoding.UTF8.GetString(Resources.DetectMachineRole);
                    
                    ps.Commands = getPSCommand(cmdText, machineName);

                    var posresults = InvokePS(ps, CancellationToken.None);
                    if (posresults.Count > 0)
                    {
                        // All output objects are joined with spaces before being split on '|'.
                        string machineRole = string.Join(" ", posresults.Select(item => item.ToString()).ToArray());
                        string[] roleArray = machineRole.Split("|".ToCharArray());

                        // With exactly three fields, the middle one is dropped, so "DDC|x|VDA"
                        // becomes "DDCVDA". GetMachineRoles hands that middle field back as a
                        // machine name. Any other field count leaves the joined text as it was.
                        if (roleArray.Length == 3)
                        {
                            machineRole = roleArray[0] + roleArray[2];
                        }
                        // A case-sensitive substring test, so roleType "SF" matches any text that
                        // contains SF anywhere.
                        if (machineRole.Contains(roleType))
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }

            return false;
        }
        /// <summary>
        ///  Get specific remote machine role X/DDC PVS VDA 
        /// by Get-XDMachineRole role libaray
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns> </returns>
        public static InstallationType GetRemoteMachineRole(string machineName)
        {
            // Returns one InstallationType from the same role-detection output. The order of the
            // tests below sets the priority.
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {                    
                    string cmdText = Encoding.UTF8.GetString(Resources.DetectMachineRole);

                    ps.Commands = getPSCommand(cmdText, machineName);
                    var posresults = InvokePS(ps, CancellationToken.None);
                    if (posresults.Count > 0)
                    {
                        string machineRole = string.Join(" ", posresults.Select(item => item.ToString()).ToArray());
                        string[] roleArray = machineRole.Split("|".ToCharArray());

                        if (roleArray.Length == 3)
                        {
                            machineRole = roleArray[0] + roleArray[2];                            
                        }
                        // The first keyword found wins. Output "DDCVDA" yields XDDDC even though
                        // VDA is also present, and output with none of the keywords falls through
                        // to None.
                        if (machineRole.Contains("DDC"))
                        {
                            return InstallationType.XDDDC;
                        }
                        else if (machineRole.Contains("VDA"))
                        {
                            return InstallationType.XDVDA;
                        }
                        else if (machineRole.Contains("SF"))
                        {
                            return InstallationType.StoreFront;
                        }
                        else if (machineRole.Contains("PVS"))
                        {
                            return InstallationType.PVS;
                        }
                        else if (machineRole.Contains("SPA"))
                        {
                            return InstallationType.SPA;
                        }
                        else if (machineRole.Contains("FAS"))
                        {
                            return InstallationType.FAS;
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }

            return InstallationType.None;
        }


        public static List<InstallationType> GetMachineRoles(string machineName, bool isLocalMachine, 
            ref string context)
        {
            // Unlike GetRemoteMachineRole, this collects every matching role. The output "DDCVDA"
            // produces both XDDDC and XDVDA, and no output or a caught RuntimeException leaves the
            // list empty.
            List<InstallationType> MachineRoles = new List<InstallationType>();

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string cmdText = Encoding.UTF8.GetString(Resources.DetectMachineRole);
                    // context works as an input and an output. "DetectDeploymentType" switches a
                    // flag in the script text before the run. The text replacement only happens if
                    // the exact line "$DetectConnector = $false" appears in the resource.
                    if (context == "DetectDeploymentType")
                    {
                        cmdText = cmdText.Replace("$DetectConnector = $false", "$DetectConnector = $true");
                    }

                    ps.Commands = getPSCommand(cmdText, machineName);

                    var posresults = InvokePS(ps, CancellationToken.None);
                    if (posresults.Count > 0)
                    {
                        string machineRole = string.Join(" ", posresults.Select(item => item.ToString()).ToArray());
                        string[] roleArray = machineRole.Split("|".ToCharArray());

                        // If it's a XDServer machine
                        if (roleArray.Length == 3)
                        {
                            machineRole = roleArray[0] + roleArray[2];

                            // Return DDC machine name 
                            if (context == "GetListOfDDCs")
                            {
                                context = roleArray[1];
                            }
                        }

                        // Determine roles
                        Dictionary<string, InstallationType> roleKeywords = new Dictionary<string, InstallationType>();
                        roleKeywords.Add("DDC", InstallationType.XDDDC);
                        roleKeywords.Add("VDA", InstallationType.XDVDA);
                        roleKeywords.Add("SF", InstallationType.StoreFront);
                        roleKeywords.Add("PVS", InstallationType.PVS);
                        roleKeywords.Add("Connector", InstallationType.XDConnector); // Self-service Plugin or NetScaler or CEC
                        roleKeywords.Add("SPA", InstallationType.SPA);
                        roleKeywords.Add("FAS", InstallationType.FAS);
                        // Each keyword is tested on its own with a case-sensitive Contains, so one
                        // output string can add several roles.
                        foreach (string key in roleKeywords.Keys)
                        {
                            if (machineRole.Contains(key))
                            {
                                MachineRoles.Add(roleKeywords[key]);
                            }
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error(ex.Message, ex);
            }

            return MachineRoles;
        }

        public static void CleanupAllPvsSmbShareToExit()
        {
            try
            {
                // The wildcard is matched by -like inside the script, so every share whose name
                // starts with this prefix is removed.
                string sharedPattern = "PVS_SHARED_NAME*";
                using (PowerShell ps = PowerShell.Create())
                {
                    // if there are redundant PVS Shares generated by us. Must cleanup it before analysis exit！
                    // Define the wildcard pattern for the names
                    string cmdText = $@"
                        Get-SmbShare | Where-Object {{ $_.Name -like '{sharedPattern}' }} | ForEach-Object {{ Remove-SmbShare -Name $_.Name -Force }}
                    ";

                    // A null machine name makes this a local operation. Errors are only logged,
                    // because the method returns nothing.
                    ps.Commands = getPSCommand(cmdText, null);
                    InvokePS(ps, CancellationToken.None);

                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error("CleanupAllPvsSmbShareToExit Exception: " + ps.Streams.Error[0].Exception.Message);
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error("CleanupAllPvsSmbShareToExit exception: " + e.Message);
            }
        }

        /// <summary>
        /// Prepares a folder for output. An existing local folder is removed first; the path is
        /// then checked for invalid characters; finally the folder is created and granted full
        /// control for two accounts, on the remote machine when one is named. True only when the
        /// script wrote no error records.
        /// </summary>
        public static bool CreatePVSOutputPath(string outputPath, string remoteMachineName)
        {
            try
            {
                // Any existing local folder at this path is deleted recursively before being
                // recreated. This check only runs when no remoteMachineName is set.
                if (remoteMachineName == null && Directory.Exists(outputPath))
                {
                    Directory.Delete(outputPath, true);
                }
                // Only the path characters are checked here. Quotes that are legal in a path are
                // handled by EscapePSSingleQuoted below.
                if (outputPath.IndexOfAny(Path.GetInvalidPathChars()) == -1)
                {
                    using (PowerShell ps = PowerShell.Create())
                    {
                        string escapedPath = EscapePSSingleQuoted(outputPath);
                        // New-Item -Force does not fail if the folder already exists. Each icacls
                        // /grant:r replaces that account's explicit grants with full control (F),
                        // and (OI)(CI) makes the grant inherited by files and subfolders. Out-Null
                        // discards the output of the first two commands.
                        string cmdText = "New-Item -Path '" + escapedPath + "' -ItemType Directory -Force | Out-Null; " +
                                "icacls '" + escapedPath + "' /grant:r '\"NETWORK SERVICE\":(OI)(CI)F' | Out-Null; " +
                                "icacls '" + escapedPath + "' /grant:r '\"Authenticated Users\":(OI)(CI)F'";
                        
                        ps.Commands = getPSCommand(cmdText, remoteMachineName);
                        InvokePS(ps, CancellationToken.None);

                        // Check if there was any error
                        if (ps.Streams.Error.Count > 0)
                        {
                            Logging.Error("CreatePVSOutputPath Exception: " + ps.Streams.Error[0].Exception.Message);
                        }
                        else 
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    Logging.Error("CreatePVSOutputPath Exception: Invalid output path provided.");
                }
            }
            catch (Exception e)
            {
                Logging.Error("CreatePVSOutputPath exception: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Reads the ConsoleTargetDir registry value from the machine, or locally when machineName
        /// is null. The first output object's text is returned, and null when there is no output or
        /// a RuntimeException is caught. A cancelled token throws OperationCanceledException to the
        /// caller.
        /// </summary>
        public static string GetPVSConsoleTargetDir(string machineName , CancellationToken token)
        {
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string registryPath = "Registry::HKEY_LOCAL_MACHINE\\SOFTWARE\\obrotro\\ProvisioningServices";
                    string registryName = "ConsoleTargetDir";
                    // The registry path is placed without quotes, which works only because it
                    // contains no spaces.
                    string cmdText = "(Get-ItemProperty -Path " + registryPath  + " -Name "+ registryName + ")." + registryName ;

                    ps.Commands = getPSCommand(cmdText, machineName);                   
                    var posresults = InvokePS(ps, token);
                    if (posresults.Count > 0 && posresults[0] != null)
                    {
                        return posresults[0].ToString();                        
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSConsoleTargetDir exception: " + ex.Message);
            }
            return null;
        }
        
        /// <summary>
        /// Imports the snap-in DLL from the snapInLocation folder, then asks for the named server
        /// and expands its SiteName. Both values are escaped for single quotes. An empty string
        /// means no result or a caught RuntimeException.
        /// </summary>
        public static string GetPVSSiteName(string machineName , string snapInLocation, 
            string pvsServerName)
        {
            // get pvs server site name by command 
            // 1. Import-Module "C:\Program Files\Obrotro\Provisioning Services Console\Obrotro.PVS.SnapIn.dll"
            // 2. Get-PvsServer -Name localhost | Select-Object -ExpandProperty SiteName
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string siteName = string.Empty;
                    string cmdText = $"Import-Module '{EscapePSSingleQuoted(snapInLocation)}\\Obrotro.PVS.SnapIn.dll'; Get-PvsServer -Name '{EscapePSSingleQuoted(pvsServerName)}' | Select-Object -ExpandProperty SiteName";
                    ps.Commands = getPSCommand(cmdText, machineName);
                    var posresults = InvokePS(ps, CancellationToken.None);
                    if (posresults.Count > 0 && posresults[0] != null)
                    {
                        siteName = posresults[0].ToString();
                    }
                    // Only the first output object is used if the server name matches several
                    // entries.
                    return siteName;
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("Exception happened when getting the PVS site name with PVS Server name: " + ex.Message);
            }
            return string.Empty;
        }

        // Get PVS servers within the site 
        public static  List<KeyValuePair<string, string>> GetPVSSiteInfo(string machineName, string snapInLocation,
            string pvsSiteName)
        {
            // Each entry uses the literal key "ServerName" with a server's name as the value. Two
            // servers in the site therefore give two pairs with the same key, which is why a list
            // is used rather than a dictionary.
            List<KeyValuePair<string, string>> pvsServerList = new List<KeyValuePair<string, string>>();
            // Get PVS Server name by command 
            // 1. Import-Module "C:\Program Files\Obrotro\Provisioning Services Console\Obrotro.PVS.SnapIn.dll"
            // 2. Get-PvsServer -SiteName cg
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string cmdText = $"Import-Module '{EscapePSSingleQuoted(snapInLocation)}\\Obrotro.PVS.SnapIn.dll'; Get-PvsServer -SiteName '{EscapePSSingleQuoted(pvsSiteName)}'";
                    ps.Commands = getPSCommand(cmdText, machineName);

                    var posresults = InvokePS(ps, CancellationToken.None);

                    foreach(PSObject result in posresults)
                    {
                        if(result != null)
                        {
                            // Null objects in the output are skipped. The ServerName property is
                            // expected on every other object.
                            string serverName = result.Properties["ServerName"].Value.ToString();
                            pvsServerList.Add(new KeyValuePair<string, string>("ServerName", serverName));                            
                        }                           
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSSiteInfo exception: " + ex.Message);
            }
            return pvsServerList;
        }


        /// <summary>
        /// Keeps only the text before the first dot, so "node1.corp.local" becomes "node1" and a
        /// name without a dot passes through unchanged. The lookup always runs locally, because
        /// null is passed as the machine name.
        /// </summary>
        public static string GetPVSSiteNameByFQDN(string snapInLocation, string localMachineFQDN)
        {
            // User may use FQDN to import PVS Server or Site 
            // Example: node1.<domain>, so we need to convert it to "node1"
            string localMachine = localMachineFQDN.Split('.')[0];
            return GetPVSSiteName(null, snapInLocation, localMachine);
        }
        
        // Get PVS server Task State  After selecting "Export Diagnostic Information"
        // 0 : Started
        // 1 : Cancelled
        // 2 : Completed
        // 3 : Unknown 
        public static PVSCollectionState GetPVSTaskState(string snapInLocation, int taskId, string machineName,
            CancellationToken token)
        {
            // Maps the State of the first task object to PVSCollectionState. Any state other than
            // 0, 1 or 2, no output, or a caught RuntimeException gives Unknown.
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    // taskId is an int, so interpolating it cannot break the script's quoting.
                    // Only snapInLocation needs escaping.
                    string cmdText = $"Import-Module '{EscapePSSingleQuoted(snapInLocation)}\\Obrotro.PVS.SnapIn.dll'; Get-PvsTask -TaskId {taskId}";

                    ps.Commands = getPSCommand(cmdText, machineName);

                    var posresults = InvokePS(ps, token);
                    if (posresults.Count > 0 && posresults[0] != null)
                    {
                        var result = posresults[0];
                        // A State that is not an integer throws FormatException. That exception is
                        // not a RuntimeException, so it leaves this method, as does a cancelled
                        // token.
                        int state = int.Parse(result.Properties["State"].Value.ToString());

                        switch (state)
                        {
                            case 0:
                                return PVSCollectionState.Started;
                            case 1:
                                return PVSCollectionState.Cancelled;
                            case 2:
                                return PVSCollectionState.Completed;
                        }
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSTaskState exception: " + ex.Message);
            }
            return PVSCollectionState.Unknown;
        }

        // Get PVS Task Percent Complete
        public static int GetPVSTaskPercentComplete(string snapInLocation, int taskId, string machineName, CancellationToken token)
        {
            // Parses the first output object as the percentage, so "42" gives 42. No output or a
            // caught RuntimeException gives 0, which cannot be told apart from a task at 0
            // percent.
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string cmdText = $"Import-Module '{EscapePSSingleQuoted(snapInLocation)}\\Obrotro.PVS.SnapIn.dll'; Get-PvsTaskStatus -TaskId {taskId}";

                    ps.Commands = getPSCommand(cmdText, machineName);

                    var posresults = InvokePS(ps, token);
                    if (posresults.Count > 0 && posresults[0] != null)
                    {
                        return int.Parse(posresults[0].ToString());
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("GetPVSTaskPercentComplete exception: " + ex.Message);
            }
            return 0;
        }


        // Stop PVS Task With TaskId
        public static bool StopPvsTask(string snapInLocation, int taskId, string machineName)
        {
            // Asks the snap-in to stop the task and returns true only when the script wrote no
            // error records. Errors and caught RuntimeExceptions are logged and give false.
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    string cmdText = $"Import-Module '{EscapePSSingleQuoted(snapInLocation)}\\Obrotro.PVS.SnapIn.dll'; Stop-PvsTask -TaskId {taskId}";
                    ps.Commands = getPSCommand(cmdText, machineName);
                    InvokePS(ps, CancellationToken.None);

                    // Check if there was any error
                    if (ps.Streams.Error.Count > 0)
                    {
                        Logging.Error("StopPvsTask Exception: " + ps.Streams.Error[0].Exception.Message);
                    }
                    else
                    {
                        return true;
                    }
                }
            }
            catch (RuntimeException ex)
            {
                Logging.Error("StopPvsTask exception: " + ex.Message);
            }

            return false;
        }

        // Get machine os info 
        public static bool GetMachineInfo(ref string osInfo, ref string hardwareSpec, string remoteMachineName = null)
        {
            //--------------os info--------------
            //Get-WMIObject win32_OperatingSystem | select-Object Name, Version
            //Name                          Version
            //----                          -------
            //Microsoft Windows Server 2016 | Data Center
            //Microsoft Windows Server 2016 | Data Center10.0.14393
            //--------------hardware --------------
            //Get-CimInstance -Class CIM_ComputerSystem | Select-Object Manufacturer, Model 
            //Manufacturer Model
            //------------ -----
            //Parallels    Parallels Virtual Platform
            try
            {
                //only First Edition Supported from parsing
                PSCommand cmdText_os = getPSCommand("Get-WMIObject win32_OperatingSystem | select-Object Name, Version", remoteMachineName);
                // Both commands are built before the instance exists. getPSCommand runs them
                // locally or remotely depending on remoteMachineName.
                PSCommand cmdText_hqrdware = getPSCommand("Get-CimInstance -Class CIM_ComputerSystem | Select-Object Manufacturer, Model ", remoteMachineName);

                using (var ps = PowerShell.Create())
                {
                    ps.Commands = cmdText_os;
                    // Only the first object of each query is read. If a query returns nothing, its
                    // ref string keeps the caller's value.
                    PSObject posresults = ps.Invoke().FirstOrDefault();
                    if (posresults != null)
                    {
                        string osName = posresults.Properties["Name"].Value.ToString();
                        // Splits at the first '|' and keeps the left part, so "X|Y|Z" becomes "X".
                        // Version is then appended after a dash, giving "X-10.0".
                        osName = osName.Split(new char[] { '|' }, 2)[0];
                        osInfo = osName + "-" + posresults.Properties["Version"].Value.ToString();
                    }

                    // Reassigning Commands replaces the OS query with the hardware query on the
                    // same instance.
                    ps.Commands = cmdText_hqrdware;
                    posresults = ps.Invoke().FirstOrDefault();
                    if (posresults != null)
                    {
                        // Produces "Manufacturer-Model". A missing property or a null value
                        // throws, and the catch turns that into false.
                        hardwareSpec = posresults.Properties["Manufacturer"].Value.ToString() + "-" + posresults.Properties["Model"].Value.ToString();                       
                    }
                    Logging.Debug(string.Format("Get machine info:{0} {1}", osInfo, hardwareSpec));
                }
                // True whenever no exception occurred, even if one or both queries returned
                // nothing and the error stream holds records.
                return true;
            }
            catch (Exception e)
            {
                Logging.Error("GetMachineInfo: " + e.Message);
                return false;
            }
           
        }
    }
}
