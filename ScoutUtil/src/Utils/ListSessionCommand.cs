/*
 * Prints ETW trace sessions whose names begin with Scout_, either locally or on a remote computer.
 * Execute reads the -n/-name and -fqdn/-f options and builds a logman script. Without an FQDN it
 * runs the script in-process; with one it wraps the script in a script block passed to
 * Invoke-Command -ComputerName. The PSUtils error code becomes the exit code, and any exception
 * maps to ErrScript.
 */
using System;
using System.Management.Automation;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public class ListSessionCommand : AbstractCommand
    {
        public ListSessionCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        public string SessionName
        {
            get
            {
                // A valueless -n yields "", so -name is not consulted and the whole-list branch
                // runs.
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

        private int ListSesssion(string sessionName, string fqdn)
        {
            ErrorCode errorCode;
            if (string.IsNullOrEmpty(sessionName))
            {
                // Lists all sessions on the local system without error.
                // Use a `Where-Object` to filter the session name prefix.
                string commandString = "logman -ets | Select-Object -First 3 ; logman -ets | Where-Object { $_ -match '^Scout_' } ; $LASTEXITCODE";
                // The script keeps the first three lines of the full listing ahead of the filtered
                // Scout_ rows, and the trailing $LASTEXITCODE writes logman's exit code as the
                // last output.
                if (string.IsNullOrEmpty(fqdn))
                {
                    Console.WriteLine(PSUtils.GetPSScriptOutputEx(commandString, out errorCode));
                    return (int)errorCode;
                }

                PSCommand commandRemote = new PSCommand();
                ScriptBlock queryScriptBlock = ScriptBlock.Create(commandString);
                // The script block is the positional argument to Invoke-Command, so it runs on the
                // target and its output comes back to this process.
                commandRemote.AddCommand("Invoke-Command").AddParameter("ComputerName", fqdn).AddArgument(queryScriptBlock);

                Console.WriteLine(PSUtils.GetPSCommandOutputEx(commandRemote, out errorCode));
                return (int)errorCode;
            }
            else
            {
                // Lists the specified session.
                string commandString = "logman -ets \"" + "Scout_" + EscapeForPowerShell(sessionName) + $"\"; $LASTEXITCODE";
                // The user's name is escaped and prefixed, so -n web queries "Scout_web"; it sits
                // inside double quotes, which is why EscapeForPowerShell is applied.
                if (string.IsNullOrEmpty(fqdn))
                {
                    Console.WriteLine(PSUtils.GetPSScriptOutputEx(commandString, out errorCode));
                    return (int)errorCode;
                }

                PSCommand commandRemote = new PSCommand();
                ScriptBlock queryScriptBlock = ScriptBlock.Create(commandString);
                commandRemote.AddCommand("Invoke-Command").AddParameter("ComputerName", fqdn).AddArgument(queryScriptBlock);

                Console.WriteLine(PSUtils.GetPSCommandOutputEx(commandRemote, out errorCode));
                return (int)errorCode;
            }
        }

        private int ListSesssion()
        {
            return ListSesssion(SessionName, FQDN);
        }

        public override int Execute()
        {
            int iRet = 0;

            try
            {
                iRet = ListSesssion();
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
