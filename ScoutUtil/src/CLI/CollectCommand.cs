using System;
using System.Collections.Generic;
using ScoutUtil.Utils;
using System.Management.Automation;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace ScoutUtil.CLI
{
    /// <summary>
    /// A command that handles data collection workflow
    /// </summary>
    public class CollectCommand : AbstractCommand
    {
        /// <summary>
        /// Options are read from the dictionary passed to the base command.
        /// </summary>
        public CollectCommand(string name, Dictionary<string, string> options) : base(name, options) { }

        /// <summary>
        /// Gets a comma sepparated value of the excluded collectors
        /// </summary>
        public string Exclude => GetOptionValue("-e") ?? GetOptionValue("-exclude");

        /// <summary>
        /// Gets the file path where the output (zip) must be saved
        /// </summary>
        public string Output => GetOptionValue("-o") ?? GetOptionValue("-output");

        /// <summary>
        /// Gets the host name where the tool must be used for collection. If not specified, uses the local machine.
        /// </summary>
        public string FQDN => GetOptionValue("-fqdn") ?? GetOptionValue("-f");
        
        /// <summary>
        /// Generates a collector dictionary out of the Exclude option
        /// </summary>
        /// <param name="collector">The reference dictionary to hold the collectors</param>
        /// <returns>False if an error occurs</returns>
        private bool ValidateExclude(Dictionary<string, Dictionary<string, bool>> collector)
        {
            // Every known collector is added as enabled before exclusions apply, so the JSON
            // always lists all ten.
            var collectors = new string[] { "wmi", "process", "registry", "crashreport", "header", "trace", "msi", "vcu", "tooltelemetry","localdata" };
            foreach (var c in collectors)
            {
                collector[c] = new Dictionary<string, bool>();
                collector[c]["enabled"] = true;
            }

            if (string.IsNullOrEmpty(Exclude))
            {
                return true;
            }
            
            // Names must match exactly, case and spaces included: "wmi, process" fails on "
            // process".
            var excluded = Exclude.Split(',');
            foreach (var c in excluded)
            {
                if (collector.ContainsKey(c))
                {
                    collector[c]["enabled"] = false;
                }
                else
                {
                    System.Console.WriteLine("Exclude collector not valid: " + c);
                    // Stops at the first unknown name; the dictionary may already have earlier
                    // names disabled.
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creates a new PowerShell command (using Invoke-Command format)
        /// </summary>
        /// <param name="command">The script block command to run</param>
        /// <param name="computer">The remote machine. If not specified, runs locally</param>
        private PSCommand NewPSCommand(string command, string computer="")
        {
            PSCommand cmd = new PSCommand();
            cmd.AddCommand("Invoke-Command");

            if (!string.IsNullOrEmpty(computer))
            {
                cmd.AddParameter("ComputerName", computer);
            }

            cmd.AddParameter("ScriptBlock", ScriptBlock.Create(command));

            return cmd;
        }

        /// <summary>
        /// Creates a temporary file on the remote machine where to save the collection result.
        /// </summary>
        /// <param name="remote">The remote computer</param>
        /// <returns>The new file path</returns>

        private string GetRemoteTmp(string remote)
        {
            // New-TemporaryFile runs on the remote host, so the returned path is local to that
            // machine.
            var cmd = @"
                $file = New-TemporaryFile
                return $file.FullName
                ";
            
            return PSUtils.GetPSCommandOutput(NewPSCommand(cmd, remote)).Trim();
        }

        /// <summary>
        /// Moves a remote file to a local directory
        /// </summary>
        /// <param name="remote">The remote host</param>
        /// <param name="outPath">The remote path</param>
        /// <param name="outLocal">The destination local path</param>
        /// <returns>True if the operation succeeded</returns>
        private bool MoveRemoteFileToLocal(string remote, string outPath, string outLocal)
        {
            var cmd = @"
                param(${remotePath}, ${localPath})
                Move-Item ${remotePath} ${localPath} -force
                return 'OK'
                ";

            var pscmd = NewPSCommand(cmd);
            // Turns the remote local path into an admin share path, e.g. "C:\Temp\x.tmp" on host1
            // becomes "\\host1\C$\Temp\x.tmp".
            var adminSharePath = "\\\\" + remote + "\\" + outPath.Replace(":\\", "$\\");

            // The paths are passed as arguments, not spliced into the script text, so no quoting
            // is needed.
            pscmd.AddParameter("ArgumentList", new object[] { adminSharePath, outLocal });
            return PSUtils.GetPSCommandOutput(pscmd) == "OK";
        }

        /// <summary>
        /// Executes a powershell command
        /// </summary>
        /// <param name="command">The fully composed powershell executable command</param>
        /// <param name="stdout">The command standard output</param>
        /// <param name="stderr">The command standard error</param>
        public int ExecutePSCommand(string command, out string stdout, out string stderr)
        {
            var p = new ProcessStartInfo();
            p.FileName = "powershell.exe";
            // The command is wrapped in double quotes; a double quote inside it (the collector
            // JSON) is escaped with a backslash so that it reaches the script.
            p.Arguments = "-Command \"" + command.Replace("\"", "\\\"") + "\"";
            p.UseShellExecute = false;
            p.RedirectStandardOutput = true;
            p.RedirectStandardError = true;
            var ps = new Process();
            ps.StartInfo = p;
            ps.Start();
            // Stderr is read asynchronously while stdout is read, so a full stderr pipe cannot
            // block the child and deadlock both.
            var stderrTask = ps.StandardError.ReadToEndAsync();
            stdout = ps.StandardOutput.ReadToEnd();
            ps.WaitForExit();
            stderr = stderrTask.Result;
            var exitCode = ps.ExitCode;
            ps.Close();
            return exitCode;
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted PowerShell string
        /// </summary>
        private static string EscapePSSingleQuoted(string value)
        {
            // Inside single-quoted PowerShell strings a quote is written by doubling it, e.g.
            // O'Neil becomes O''Neil; null becomes empty.
            return (value ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Handles and calls the underlying PowerShell command to perform the logging chain.
        /// </summary>
        /// <param name="remote">The remote machine (if applicable)</param>
        /// <param name="collectors">The collector set</param>
        /// <param name="outPath">The destination path of the log file</param>
        private bool CallStartObrotroCallHomeUpload(string remote, string collectors, string outPath)
        {
            var command = "";

            if (string.IsNullOrEmpty(remote))
            {
                command = "Invoke-Command -ScriptBlock {Start-ObrotroCallHomeUpload -outputpath '" + EscapePSSingleQuoted(outPath) + "' -Collect '" + EscapePSSingleQuoted(collectors) + "'}";
            }
            else
            {
                command = "Invoke-Command -ComputerName '" + EscapePSSingleQuoted(remote) + "' -ScriptBlock {Start-ObrotroCallHomeUpload -outputpath '" + EscapePSSingleQuoted(outPath) + "' -Collect '" + EscapePSSingleQuoted(collectors) + "'}";
            }
            
            string stdout = "";
            string stderr = "";

            var exitCode = ExecutePSCommand(command, out stdout, out stderr);

            // Only the exit code decides success; output is shown only on failure.
            if (exitCode != 0)
            {
                Console.WriteLine(stdout);
                Console.WriteLine(stderr);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Handles the execution chain for the machine diagnostics collection
        /// </summary>
        private int CollectMachine()
        {
            var collectors = "";

            if (string.IsNullOrEmpty(Output))
            {
                Console.WriteLine("An output path is required.");
                // Exit codes: 0 success, 1 unexpected exception, 2 collection failed, 4 bad input,
                // 5 remote move failed.
                return 4; // Missing required path
            }

            var json = new JavaScriptSerializer();
            var collectorSet = new Dictionary<string, Dictionary<string, bool>>();

            if (!ValidateExclude(collectorSet))
            {
                return 4; // Invalid exclusion
            }

            // Serializes to e.g. {"wmi":{"enabled":false},...}, passed as the -Collect value.
            collectors = json.Serialize(collectorSet);

            if (string.IsNullOrEmpty(FQDN))
            {
                // FQDN is empty here, so the local form of the command is used.
                if (!CallStartObrotroCallHomeUpload(FQDN, collectors, Output))
                {
                    return 2;
                }
            }
            else
            {
                // A remote run writes to a remote temp file first, then the file is moved to the
                // local output path.
                string remoteTmp = GetRemoteTmp(FQDN);
                if (!CallStartObrotroCallHomeUpload(FQDN, collectors, remoteTmp))
                {
                    return 2; // Remote logging failed
                }

                if (!MoveRemoteFileToLocal(FQDN, remoteTmp, Output))
                {
                    return 5; // Move file to local destination failed
                }
            }

            return 0;
        }
        
        /// <summary>
        /// Executes the command
        /// </summary>
        public override int Execute()
        {
            // Any exception is printed and mapped to exit code 1 instead of escaping.
            try
            {
                return CollectMachine();
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
