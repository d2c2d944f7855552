/*
 * Stops a Scout_ trace session, locally or on a remote computer. ValidateOptions demands -n/-name,
 * stores the prefixed session name and requires -o/-output whenever -fqdn/-f is given. A local
 * stop runs logman in-process. A remote stop queries the session's output file, stops the session
 * through Invoke-Command, prints the file size and moves the file over the computer's
 * administrative share to the local output path, each step returning early with its error code.
 * Execute maps exceptions to ErrScript.
 */
using System;
using System.Net;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public class StopTraceCommand : AbstractCommand
    {
        /// <summary>
        /// Set only by ValidateName as "Scout_" plus the -n value, so StopSession() depends on
        /// ValidateOptions having run first.
        /// </summary>
        private string mSessionName;

        public StopTraceCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        public string Name
        {
            get
            {
                return GetOptionValue("-n") ?? GetOptionValue("-name");
            }
        }

        public string FQDN
        {
            get
            {
                return GetOptionValue("-fqdn") ?? GetOptionValue("-f");
            }
        }

        public string Output
        {
            get
            {
                return GetOptionValue("-o") ?? GetOptionValue("-output");
            }
        }

        // Gets the path for the remote Trace file.
        private int GetRemoteOutputPath(string name, string fqdn, out string outputPath)
        {
            outputPath = "";

            // Query the session to determine the output for the remote session.
            string commandString = $"logman query -n \"{EscapeForPowerShell(name)}\" -ets | Select-String -Pattern 'Output Location:\\s+(.+)' | ForEach-Object {{ $_.Matches.Groups[1].Value }}; $LASTEXITCODE";

            // Select-String pulls the text after "Output Location:" from the query output, so only
            // the captured path is emitted, followed by the $LASTEXITCODE value.
            PSCommand command = new PSCommand();
            ScriptBlock queryScriptBlock = ScriptBlock.Create(commandString);
            command.AddCommand("Invoke-Command").AddParameter("ComputerName", fqdn).AddArgument(queryScriptBlock);

            string result = PSUtils.GetPSCommandOutputEx(command, out var errorCode);
            if (errorCode != ErrorCode.ErrSuccess)
            {
                Console.WriteLine(result);
                return (int)errorCode;
            }

            // Surrounding whitespace is trimmed; an empty result, such as a session with no Output
            // Location line, gives ErrPathNotFound.
            outputPath = result.Trim();
            if (string.IsNullOrEmpty(outputPath))
            {
                Console.WriteLine("Remote trace file path is missing.");
                return (int)ErrorCode.ErrPathNotFound;
            }

            return (int)errorCode;
        }

        // Stops the trace session on the remote system.
        // Before executing `logman stop`, we need to retrieve the output path of the specified session using `logman query`.
        // Otherwise, the output path will be missing.
        private int StopRemoteSession(string name, string fqdn)
        {
            // Pass the session name to stop the trace session on the target computer.
            string commandString = $"logman stop -ets \"{EscapeForPowerShell(name)}\"; $LASTEXITCODE";

            PSCommand command = new PSCommand();
            ScriptBlock queryScriptBlock = ScriptBlock.Create(commandString);
            command.AddCommand("Invoke-Command").AddParameter("ComputerName", fqdn).AddArgument(queryScriptBlock);

            // A failed stop prints the output and returns its code, so the file is neither
            // measured nor moved.
            string result = PSUtils.GetPSCommandOutputEx(command, out var errorCode);
            if (errorCode != ErrorCode.ErrSuccess)
            {
                Console.WriteLine(result);
            }

            return (int)errorCode;
        }

        // Retrieves the size of the specified remote file.
        private int GetRemoteFileSize(string fqdn, string remoteOutputPath)
        {
            // This script appends no $LASTEXITCODE and goes through GetPSCommandOutput, and its
            // output is parsed below as a byte count.
            string commandString = string.Format("(Get-Item \"{0}\").Length", EscapeForPowerShell(remoteOutputPath));

            PSCommand command = new PSCommand();
            ScriptBlock queryScriptBlock = ScriptBlock.Create(commandString);
            command.AddCommand("Invoke-Command").AddParameter("ComputerName", fqdn).AddArgument(queryScriptBlock);
            
            string result = PSUtils.GetPSCommandOutput(command, out var errorCode);
            if (errorCode != ErrorCode.ErrSuccess)
            {
                Console.WriteLine(result);
                return (int)errorCode;
            }

            // Non-numeric output, such as an empty result, gives ErrTraceFileInvalid.
            if (!long.TryParse(result.Trim(), out long length))
            {
                Console.WriteLine("Failed to retrieve the size of the remote trace file.");
                return (int)ErrorCode.ErrTraceFileInvalid;
            }

            // Unit conversion.
            string[] sizeUnits = { "B", "KB", "MB", "GB", "TB" };
            // The unit loop stops at TB, so 2^50 bytes print a size of 1024 TB, while 500 bytes
            // stay at 500.00 B.
            int unitIndex = 0;
            double size = length;
            
            // Divides as a double, so 1,572,864 bytes print 1.50 MB.
            while (size >= 1024 && unitIndex < sizeUnits.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            Console.WriteLine($"Remote trace file size: {size:N2} {sizeUnits[unitIndex]}. Please wait while the remote trace file is moved to the specified output path.");

            return (int)errorCode;
        }

        // Moves a remote file to a specified local path.
        private int MoveRemoteFileToLocal(string fqdn, string remoteOutputPath, string localOutputPath)
        {
            // Remote stops always reach this point with a path, because ValidateFQDNAndOutput
            // requires one whenever an FQDN is given.
            if (string.IsNullOrEmpty(localOutputPath))
            {
                return (int)ErrorCode.ErrPathNotFound;
            }

            // Example: C:\temp\TraceSession.etl` is converted to `C$\temp\TraceSession.etl`.
            string pathToFile = "";
            var regex = new Regex(@"^[a-z]:\\", RegexOptions.IgnoreCase);

            // Only a path starting with a drive letter is rewritten to its administrative-share
            // form, and otherwise pathToFile stays empty; Replace changes every colon in the path.
            if (regex.IsMatch(remoteOutputPath))
            {
                // Replace ':' with '$'
                pathToFile = remoteOutputPath.Replace(":", "$");
                
                // Remove trailing '\' if present
                if (pathToFile.EndsWith(@"\"))
                {
                    pathToFile = pathToFile.TrimEnd('\\');
                }
            }

            // The move is skipped only when the target is localhost or this machine's host name
            // and both paths match ignoring case; otherwise the file goes through the UNC path
            // even for the local machine.
            if (fqdn.ToLower() == "localhost" || fqdn.ToLower() == Dns.GetHostName().ToLower())
            {
                if (localOutputPath.ToLower() == remoteOutputPath.ToLower())
                {
                    // Skip moving files of the same path
                    return (int)ErrorCode.ErrSuccess;
                }
            }

            // Example: fqdn srv01 with remote path C:\traces\s.etl gives \\srv01\C$\traces\s.etl.
            string remoteFilePath = $@"\\{fqdn}\{pathToFile}";
            // Move-Item runs in this process, not through Invoke-Command, and -force replaces an
            // existing file at the destination.
            string commandString = $@"Move-Item ""{EscapeForPowerShell(remoteFilePath)}"" ""{EscapeForPowerShell(localOutputPath)}"" -force";
            string result = PSUtils.GetPSScriptOutput(commandString, out var errorCode);
            if (errorCode != ErrorCode.ErrSuccess)
            {
                Console.WriteLine(result);
            }

            return (int)errorCode;
        }
        private int StopSession(string name, string fqdn)
        {
            // With no FQDN, the session is stopped locally and Output is not used.
            if (string.IsNullOrEmpty(fqdn))
            {
                string commandString = $"logman stop -ets \"{EscapeForPowerShell(name)}\"; $LASTEXITCODE";
                Console.WriteLine(PSUtils.GetPSScriptOutputEx(commandString, out var errorCode));

                return (int)errorCode;
            }

            // The steps run in a fixed order and the first non-success code is returned, so a
            // failure after the stop returns without moving the file.
            int ret = GetRemoteOutputPath(name, fqdn, out string remoteOutputPath);
            if (ret != (int)ErrorCode.ErrSuccess)
                return ret;

            ret = StopRemoteSession(name, fqdn);
            if (ret != (int)ErrorCode.ErrSuccess)
                return ret;

            ret = GetRemoteFileSize(fqdn, remoteOutputPath);
            if (ret != (int)ErrorCode.ErrSuccess)
                return ret;

            ret = MoveRemoteFileToLocal(fqdn, remoteOutputPath, Output);
            if (ret != (int)ErrorCode.ErrSuccess)
                return ret;

            // Output is the raw option value, the same path handed to Move-Item.
            Console.WriteLine($"Remote trace file successfully moved to {Output}.");

            return ret;
        }

        private int StopSession()
        {
            return StopSession(mSessionName, FQDN);
        }

        private bool ValidateName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                Console.WriteLine("Session name is required.");
                return false;
            }
            // For example, -n web stores Scout_web; the user never types the prefix.
            mSessionName = "Scout_" + Name;
            return true;
        }

        public bool ValidateFQDNAndOutput()
        {
            // An output path without an FQDN is accepted and then ignored.
            if (!string.IsNullOrEmpty(FQDN) && string.IsNullOrEmpty(Output))
            {
                Console.WriteLine("Output path is required when the FQDN is specified.");
                return false;
            }
            return true;
        }

        public override bool ValidateOptions()
        {
            return (ValidateName() && ValidateFQDNAndOutput());
        }

        public override int Execute()
        {
            try
            {
                if (!ValidateOptions())
                {
                    return (int)ErrorCode.ErrInvalidParameters;
                }

                return StopSession();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return (int)ErrorCode.ErrScript;
            }
        }
    }
}
