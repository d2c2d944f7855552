/*
 * Turns the trace options into one Start-ObrotroTrace command line and runs it, either locally
 * through PSUtils.GetPSScriptOutput or inside a script block passed to Invoke-Command. Each option
 * property reads a long key and a short key from the parsed options. Execute calls StartSession,
 * which builds the string with GetScriptString, prints the output and returns the error code from
 * PSUtils as an int. Exceptions are caught in StartSession and again in Execute; each catch prints
 * the message and returns ErrScript.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;
using System.IO;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// Builds a Start-ObrotroTrace call and runs it locally or, when an FQDN is given, through
    /// Invoke-Command.
    /// </summary>
    public class StartTraceCommand : AbstractCommand
    {
        public StartTraceCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        /// <summary>
        /// If both -guids and -g are given, ?? makes the long key win. The value reaches the script
        /// as the quoted -Guids argument.
        /// </summary>
        public string Guids
        {
            get
            {
                return GetOptionValue("-guids") ?? GetOptionValue("-g");
            }
        }

        public string Name
        {
            get
            {
                return GetOptionValue("-name") ?? GetOptionValue("-n");
            }
        }

        public string FQDN
        {
            get
            {
                return GetOptionValue("-fqdn") ?? GetOptionValue("-f");
            }
        }
        public string Level
        {
            get
            {
                return GetOptionValue("-level") ?? GetOptionValue("-l");
            }
        }

        public string Max
        {
            get
            {
                return GetOptionValue("-max") ?? GetOptionValue("-m");
            }
        }

        /// <summary>
        /// Here the short key -o is tried first, so it wins over -output when both are present.
        /// </summary>
        public string Output
        {
            get
            {
                return GetOptionValue("-o") ?? GetOptionValue("-output"); 
            }
        }
        
        /// <summary>
        /// Each non-empty argument appends one parameter in a fixed order, and null or empty ones
        /// are left out. For example, level "4" and max "100" with nothing else give:
        /// Start-ObrotroTrace -Confirm:$false -Level 4 -Max 100.
        /// </summary>
        private string GetScriptString(string name, string providersFile, string level, string max, string output)
        {   
            string commandString;

            // Start-ObrotroTrace asks for confirmation (high impact); running this command is the user's confirmation.
            commandString = "Start-ObrotroTrace -Confirm:$false"; 
            if (!string.IsNullOrEmpty(name))
            {
                // The name and the two paths are quoted and escaped; level and max are inserted raw.
                commandString = $"{commandString} -Name \"{EscapeForPowerShell(name)}\"";
            }
            if (!string.IsNullOrEmpty(providersFile))
            {
                commandString = $"{commandString} -Guids \"{EscapeForPowerShell(providersFile)}\"";
            }
            if (!string.IsNullOrEmpty(level))
            {
                commandString = $"{commandString} -Level {level}";
            }
            if (!string.IsNullOrEmpty(max))
            {
                commandString = $"{commandString} -Max {max}";
            }
            if (!string.IsNullOrEmpty(output))
            {
                commandString = $"{commandString} -Output \"{EscapeForPowerShell(output)}\"";
            }

            return commandString;
        }

        /// <summary>
        /// This overload reads every value from the options. FQDN is read inside the other overload
        /// rather than passed in.
        /// </summary>
        private int StartSession()
        {
            return StartSession(Name, Guids, Level, Max, Output);
        }

        private int StartSession(string name, string providersFile, string level, string max, string output)
        {
            ErrorCode errorCode;

            try
            {
                string startCommand = GetScriptString(name, providersFile, level, max, output);
                // An absent or empty FQDN means the command runs on this machine.
                if (string.IsNullOrEmpty(FQDN))
                {
                    Console.WriteLine(PSUtils.GetPSScriptOutput(startCommand, out errorCode));
                    return (int)errorCode;
                }

                PSCommand command = new PSCommand();
                // The script block is built locally, so every value is fixed in the text before it
                // is sent to the remote machine.
                ScriptBlock queryScriptBlock = ScriptBlock.Create(startCommand);
                // The script block follows -ComputerName as a positional argument to
                // Invoke-Command.
                command.AddCommand("Invoke-Command").AddParameter("ComputerName", FQDN).AddArgument(queryScriptBlock);

                Console.WriteLine(PSUtils.GetPSCommandOutput(command, out errorCode));
                return (int)errorCode;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return (int)ErrorCode.ErrScript;
            }
        }

        /// <summary>
        /// No option check runs before the command is built, so an absent option only leaves out
        /// its parameter.
        /// </summary>
        public override int Execute()
        {
            int iRet = 0;

            try
            {
                iRet = StartSession();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                iRet = (int)ErrorCode.ErrScript;
            }
            return iRet;
        }
    }
}
