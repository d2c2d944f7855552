/*
 * Wraps one in-process PowerShell session. The constructor opens a runspace built from the default
 * session state and binds a single PowerShell instance to it, so snap-ins loaded by LoadSnapins
 * stay available to every later script. Each execution method clears that instance's commands and
 * streams, builds a pipeline, invokes it and collects error records through GetLastError.
 * ExecutePSScript and ExecutePSCommand lock on the shared instance while they do this. The Run
 * overloads log any errors and return the raw output, and RunScalar builds on them to join that
 * output into one string.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal class PowerShellHost : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) once the runspace and PowerShell instance are released, so later
        /// calls skip the release.
        /// </summary>
        private bool bDisposed = false;

        /// <summary>
        /// The single instance every execution method reuses; its Commands and Streams are cleared
        /// before each run, so only one pipeline is built on it at a time.
        /// </summary>
        public PowerShell Powershell { get; }

        /// <summary>
        /// Opened in the constructor and shared by all runs, so session state such as loaded
        /// snap-ins and defined variables carries over between calls.
        /// </summary>
        public Runspace RunSpace { get; private set; }

        public InitialSessionState SessionState { get; }

        /// <summary>
        /// True when the HKLM SOFTWARE\Microsoft\PowerShell key can be opened; only the key's
        /// presence is checked, not a version. A registry access failure is logged and reported as
        /// false rather than thrown.
        /// </summary>
        public static bool IsPSInstalled
        {
            get
            {
                try
                {
                    return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell") != null;
                }
                catch (Exception e)
                {
                    CustomLogger.TraceError(String.Format("Unable to determine if Powershell is installed on the machine, exception: {0}", e));
                    return false;
                }                
            }
        }
        /// <summary>
        /// A failure to create or open the runspace throws out of the constructor; Create turns
        /// that into a null result.
        /// </summary>
        public PowerShellHost()
        {            
            SessionState = InitialSessionState.CreateDefault();
            RunSpace = RunspaceFactory.CreateRunspace(SessionState);
            RunSpace.Open();
            Powershell = PowerShell.Create();
            Powershell.Runspace = RunSpace;
        }

        /// <summary>
        /// Returns null instead of throwing when the session cannot be set up, after logging the
        /// exception, so callers must check the result before use.
        /// </summary>
        public static PowerShellHost Create()
        {
            PowerShellHost host = null;
            try
            {
                host = new PowerShellHost();
            }
            catch (Exception e)
            {                
                CustomLogger.TraceError(e.ToString());
            }

            return host;
        }

        /// <summary>
        /// A null array throws; a null entry is loaded as an empty name. A snap-in that fails is
        /// logged and the loop goes on with the rest, so the caller gets no result saying which
        /// ones loaded.
        /// </summary>
        public virtual void LoadSnapins(string[] psSnapins)
        {
            if (psSnapins == null)
            {
                throw new ArgumentNullException(nameof(psSnapins));
            }

            foreach (string snapIn in psSnapins)
            {
                // The name is wrapped in a single-quoted PowerShell literal with embedded quotes
                // doubled, so a name like a'b becomes 'a''b' and cannot end the literal early.
                string script = "Add-PSSnapin '" + (snapIn ?? String.Empty).Replace("'", "''") + "'";
                if (!ExecutePSCommand(script))
                {
                    CustomLogger.TraceError("Snapin " + snapIn + " failed to load");
                }
            }
        }

        /// <summary>
        /// Joins the string form of every record in the error stream with no separator between
        /// them; returns an empty string when the stream is empty, which callers treat as success.
        /// </summary>
        private string GetLastError()
        {
            StringBuilder lastError = new StringBuilder();
            if (Powershell.Streams.Error.Count > 0)
            {
                foreach (ErrorRecord eRecord in Powershell.Streams.Error)
                {
                    lastError.Append(eRecord);
                }
            }
            return lastError.ToString();
        }                      
        
        /// <summary>
        /// Pipeline order is the script, then ConvertTo-Csv -NoTypeInformation when reqCsv is set,
        /// then Out-String when formatString is set, so with both set the CSV lines are folded into
        /// text. Exceptions from Invoke are not caught here and reach the caller.
        /// </summary>
        public virtual Collection<PSObject> ExecutePSScript(string script, out string errorMsg, bool formatString = false, bool reqCsv = false)
        {
            // Locking the shared instance keeps a concurrent ExecutePSScript or ExecutePSCommand
            // from clearing or adding commands while this pipeline is being built or run.
            lock (Powershell)
            {
                Powershell.Commands.Clear();
                // Clearing the streams drops error records from the previous run, so errorMsg
                // reflects only this script.
                Powershell.Streams.ClearStreams();

                Powershell.Commands.AddScript(script);

                if (reqCsv)
                {
                    Powershell.AddCommand("ConvertTo-Csv");
                    Powershell.AddParameter("NoTypeInformation");
                }

                if (formatString)
                {
                    Powershell.AddCommand("Out-String");
                }

                var output = Powershell.Invoke();
                errorMsg = GetLastError();
                return output;
            }
        }

        /// <summary>
        /// Returns false when the script writes any error record or throws; both cases are logged,
        /// and the script's output is discarded.
        /// </summary>
        public virtual bool ExecutePSCommand(string script)
        {
            bool success = true;
            try
            {
                lock (Powershell)
                {
                    Powershell.Commands.Clear();
                    Powershell.Streams.ClearStreams();

                    Powershell.Commands.AddScript(script);

                    Powershell.Invoke();

                    string lastError = GetLastError();

                    if (!String.IsNullOrEmpty(lastError))
                    {
                        CustomLogger.TraceError("PowerShell error: " + lastError);
                        success = false;
                    }
                }
            }
            catch (Exception e)
            {
                CustomLogger.TraceError($"Error executing PowerShell script, file='{script}', exception={e}");
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Each string in parameters is added with no value, so it becomes a switch on the script;
        /// for example "Force" yields -Force. Errors are logged and also returned through errorMsg,
        /// while exceptions from Invoke propagate.
        /// </summary>
        public Collection<PSObject> Run(string command, List<string> parameters, out string errorMsg)
        {
            errorMsg = String.Empty;
            Powershell.Commands.Clear();
            Powershell.Streams.ClearStreams();
            Powershell.AddScript(command);

            if (parameters != null)
            {
                foreach (string param in parameters)
                {
                    Powershell.AddParameter(param);
                }
            }

            var output = Powershell.Invoke();

            errorMsg = GetLastError();
            if (!String.IsNullOrEmpty(errorMsg))
            {                
                CustomLogger.TraceError("PowerShell error: " + errorMsg);
            }

            return output;
        }        

        /// <summary>
        /// The action receives the cleared instance and must add every command itself; whatever it
        /// leaves on the pipeline is invoked as is.
        /// </summary>
        public Collection<PSObject> Run(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            errorMsg = String.Empty;
            Powershell.Commands.Clear();
            Powershell.Streams.ClearStreams();
            scriptBuilderAction.Invoke(Powershell);

            var output = Powershell.Invoke();

            errorMsg = GetLastError();
            if (!String.IsNullOrEmpty(errorMsg))
            {
                CustomLogger.TraceError("PowerShell error: " + errorMsg);
            }

            return output;
        }

        /// <summary>
        /// The filtered parameters become switches on the script, and Out-String is then appended
        /// as a separate command so the output arrives as text.
        /// </summary>
        public string RunScalar(string command, string[] parameters, out string errorMsg)
        {
            string results = String.Empty;
            // Out-String is added to the pipeline as a command only once, even when the caller
            // also passes it in any letter case.
            var output = Run(ps =>
            {
                ps.AddScript(command);
                foreach (string param in (parameters ?? new string[0]).Where(p => !String.Equals(p, "Out-String", StringComparison.OrdinalIgnoreCase)))
                {
                    ps.AddParameter(param);
                }
                ps.AddCommand("Out-String");
            }, out errorMsg);
            // Each output item is written on its own line, null items are skipped, and the result
            // is trimmed; for example items "a" and "b" give "a", a newline, then "b".
            if (output != null)
            {
                var sb = new StringBuilder();
                foreach (var item in output)
                {
                    if (item != null)
                    {
                        sb.AppendLine(item + "");
                    }
                }
                results = sb.ToString().Trim();
            }
            return results;
        }

        /// <summary>
        /// Joins output the same way as the overload above, but Out-String is in the pipeline only
        /// if the action adds it.
        /// </summary>
        public string RunScalar(Action<PowerShell> scriptBuilderAction, out string errorMsg)
        {
            string results = String.Empty;
            var output = Run(scriptBuilderAction, out errorMsg);            
            if (output != null)
            {
                var sb = new StringBuilder();
                foreach (var item in output)
                {
                    if (item != null)
                    {
                        sb.AppendLine(item + "");
                    }
                }
                results = sb.ToString().Trim();
            }
            return results;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The runspace is disposed before the PowerShell instance bound to it, and the flag makes
        /// any repeat call do nothing.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (!bDisposed)
            {
                if (RunSpace != null)
                {
                    RunSpace.Dispose();
                }
                if (Powershell != null)
                {
                    Powershell.Dispose();
                }
                bDisposed = true;
            }
        }
    }
}
