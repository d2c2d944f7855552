/*
 * Starts an event trace session through logman after validating the cmdlet's parameters and
 * gathering the provider GUIDs to enable. The Validate methods fill the private fields that the
 * session-start code reads, so they must all succeed first. GUIDs come either from a supplied
 * control file or, by default, from the client install's control file merged with component keys
 * in the registry. The GUIDs are written to a temporary providers file, and a logman command runs
 * in a separate in-process PowerShell instance whose last output is logman's exit code.
 * Confirmation is requested only after validation passes, and any exception is reported as its
 * innermost exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace TelemetryModule.Commands
{
    /// <summary>
    /// Start a trace
    /// </summary>
    [Cmdlet(VerbsLifecycle.Start, "ObrotroTrace",
            SupportsShouldProcess = true, ConfirmImpact = ConfirmImpact.High)]
    public class StartObrotroTrace : CmdletBase
    {
        #region CmdLine Parameters

        [Parameter(Mandatory = true)]
        public string Name { get; set; }

        [Parameter(Mandatory = false)]
        public string Guids { get; set; }

        [Parameter(Mandatory = false)]
        public string Output { get; set; }

        [Parameter(Mandatory = false)]
        public string Level { get; set; }

        [Parameter(Mandatory = false)]
        public string Max { get; set; }

        #endregion
        #region internal variables
        /// <summary>
        /// Filled by ValidateGuids and read by GetGuids; each ProcessRecord call appends again, and
        /// repeats are merged later by the HashSet union.
        /// </summary>
        private readonly List<string> mGuidFiles = new List<string>();
        private string mName;
        private string mLevel;
        private string mMax;
        private string mOutput;

        #endregion

        #region Parameter validation

        /// <summary>
        /// Validates the Level parameter.
        /// </summary>
        private bool ValidateLevel()
        {
            // No Level given defaults to 16; otherwise the original string is kept, and
            // StartSession parses it again.
            if (string.IsNullOrEmpty(Level))
            {
                mLevel = "16";
                return true;
            }
            int level;
            if (int.TryParse(Level, out level) == false)
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("The Level value must be a number."),
                                 "BadLevel", ErrorCategory.InvalidArgument, Level));
                return false;
            }

            if (level < 1 || level > 255)
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("The Level value must be between 1 and 255."),
                                 "BadLevel", ErrorCategory.InvalidArgument, Level));
                return false;
            }
            mLevel = Level;
            return true;
        }
        private bool ValidateMax()
        {
            // No Max defaults to 50; any whole number of 1 or more is accepted, with no upper
            // bound.
            if (string.IsNullOrEmpty(Max))
            {
                mMax = "50";
                return true;
            }
            int max;
            if (int.TryParse(Max, out max) == false)
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("The Max value must be a number."),
                                 "BadMax", ErrorCategory.InvalidArgument, Max));
                return false;
            }

            if (max < 1)
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("The Max value must be greater than or equal to 1."),
                                 "BadMax", ErrorCategory.InvalidArgument, Max));
                return false;
            }
            mMax = Max;
            return true;
        }
        /// <summary>
        /// Make sure any GUIDs file exists and adds it
        /// </summary>
        private bool ValidateGuids()
        {
            // With no Guids file, nothing is added and GetGuids falls back to the default sources.
            if (Guids == null || Guids.Length == 0)
            {
                return true;
            }

            // A relative path is taken from the current PowerShell location.
            string guidsPath = GetUnresolvedProviderPathFromPSPath(Guids);
            if (!File.Exists(guidsPath))
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("The GUID configuration file was not found."),
                                 "BadGuidFile", ErrorCategory.InvalidArgument, Guids));
                return false;
            }
            mGuidFiles.Add(guidsPath);

            return true;
        }
        /// <summary>
        /// Validates any name parameter
        /// </summary>
        private bool ValidateName()
        {
            if (string.IsNullOrEmpty(Name))
            {
                WriteError(new ErrorRecord(
                                 new ArgumentException("Session name is required."),
                                 "BadName", ErrorCategory.InvalidArgument, Name));
                return false;
            }
            // The session logman creates is always prefixed, so Name "Web" becomes "Scout_Web".
            mName = "Scout_" + Name;
            return true;
        }

        /// <summary>
        /// Validates the output parameter
        /// </summary>
        private bool ValidateOutput()
        {
            if (string.IsNullOrEmpty(Output))
            {
                string hostName = Dns.GetHostName();

                // Local time, with milliseconds, keeps default file names distinct.
                string localTimestamp = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                string filename = string.Format("Trace_{0}_{1}.etl", hostName, localTimestamp);

                mOutput = Path.Combine(Path.GetTempPath(), filename);

                return true;
            }

            mOutput = Output;
            return true;
        }

        /// <summary>
        /// Short-circuits at the first failing check, so only one error is written and the fields
        /// of later checks stay unset. On success, every field that StartSession reads is filled.
        /// </summary>
        public bool ValidateOptions()
        {
            return ValidateGuids()
                   && ValidateName()
                   && ValidateLevel()
                   && ValidateMax()
                   && ValidateOutput();
        }
        #endregion

        #region Methods
        /// <summary>
        /// Returns all of the GUIDs defined and avaliable in the given file
        /// </summary>
        private HashSet<Guid> GetGuidsFromCtlFile(String ctlFile)
        {
            // A missing file yields an empty set rather than an error.
            HashSet<Guid> guids = new HashSet<Guid>();

            if (!File.Exists(ctlFile))
            {
                return guids;
            }

            String[] lines = File.ReadAllLines(ctlFile);

            foreach (String line in lines)
            {
                // A line matches only when it holds a GUID in 8-4-4-4-12 hex form, whose
                // separators may each be '-' or ',', then whitespace and a single word, with
                // nothing else; braces, comments or a missing module name cause the line to be
                // skipped.
                Match match =
                            Regex.Match(line,
                                        "^\\s*(?<guid>[a-fA-F0-9]{8}[-,][a-fA-F0-9]{4}[-,][a-fA-F0-9]{4}[-,][a-fA-F0-9]{4}[-,][a-fA-F0-9]{12})\\s+(?<modname>\\w+)\\s*$");

                if (!match.Success)
                    continue;

                // Commas are turned into dashes so that "0123abcd,0123,4567,89ab,0123456789ab"
                // parses like the dashed form.
                String guidStr = match.Groups["guid"].Value.Replace(",", "-");

                try
                {
                    guids.Add(new Guid(guidStr));
                }
                catch (Exception)
                {
                }
            }

            return guids;
        }
        #endregion

        #region CDF/AOT Tracing
        /// <summary>
        /// Tries the current-user key, then the machine key, then the 32-bit Wow6432Node view, and
        /// returns the first InstallFolder found. Any exception while reading the registry yields
        /// null, the same as no install at all.
        /// </summary>
        public string GetIcaClientInstallPath()
        {
            string[] keyPaths = {
            @"HKEY_CURRENT_USER\Software\Obrotro\Install\ICA Client",
            @"HKEY_LOCAL_MACHINE\Software\Obrotro\Install\ICA Client",
            @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Obrotro\Install\ICA Client"
        };

            try
            {
                foreach (string keyPath in keyPaths)
                {
                    // Each path names its hive; a missing key gives null.
                    Object pathObj = Registry.GetValue(keyPath, "InstallFolder", null);

                    if (pathObj != null)
                    {
                        return pathObj.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns null when there is no install path or the control file is not in that folder.
        /// </summary>
        public string GetIcaClientCtlFile()
        {
            string installPath = GetIcaClientInstallPath();

            if (string.IsNullOrEmpty(installPath))
            {
                return null;
            }

            var ctlPath = Path.Combine(installPath, "IcaClientTraceProviders.ctl");

            if (File.Exists(ctlPath))
            {
                return ctlPath;
            }

            return null;
        }
        private List<string> GetDefaultCtlFiles()
        {
            List<string> ctlFiles = new List<string>();

            string clientCtlFile = GetIcaClientCtlFile();

            if (!string.IsNullOrEmpty(clientCtlFile))
            {
                ctlFiles.Add(clientCtlFile);
            }

            return ctlFiles;
        }

        /// <summary>
        /// The choice depends on the raw Guids parameter. When it is set, only the validated file
        /// in mGuidFiles is used. When it is empty, the install control file and the component
        /// registry are merged.
        /// </summary>
        private HashSet<Guid> GetGuids()
        {
            if (Guids == null || Guids.Length == 0)
            {
                List<String> ctlFiles = GetDefaultCtlFiles();
                HashSet<Guid> ctlGuids = GetGuidsFromCtlFiles(ctlFiles);

                String tracingRoot = @"SYSTEM\CurrentControlSet\Control\Obrotro\Tracing\Modules";
                HashSet<Guid> compGuids = GetCDFGuidsFromComponentRegistry(tracingRoot);

                HashSet<Guid> result = new HashSet<Guid>(ctlGuids);
                result.UnionWith(compGuids);

                return result;
            }

            return GetGuidsFromCtlFiles(mGuidFiles);
        }

        private HashSet<Guid> GetGuidsFromCtlFiles(List<String> ctlFiles)
        {
            HashSet<Guid> guids = new HashSet<Guid>();

            foreach (String file in ctlFiles)
            {
                HashSet<Guid> set = GetGuidsFromCtlFile(file);
                guids.UnionWith(set);
            }

            return guids;
        }
        /// <summary>
        /// Returns the GUIDs for the CDF providers
        /// </summary>
        /// <param name="tracingRoot">The root key path</param>
        private HashSet<Guid> GetCDFGuidsFromComponentRegistry(String tracingRoot)
        {
            HashSet<Guid> set = new HashSet<Guid>();

            using (RegistryKey pRoot = Registry.LocalMachine.OpenSubKey(tracingRoot))
            {
                if (pRoot != null)
                {
                    String[] componentNames = pRoot.GetSubKeyNames();

                    foreach (String cName in componentNames)
                    {
                        using (RegistryKey pComponent = pRoot.OpenSubKey(cName))
                        {
                            // Components that carry an AOT value are left out; only the remaining
                            // ones supply a GUID.
                            if (pComponent != null && pComponent.GetValue("AOT") == null)
                            {
                                // A component without a GUID value gives null, which the catch below skips.
                                String guidStr = pComponent.GetValue("GUID")?.ToString().Replace(",", "-");
                                try
                                {
                                    set.Add(new Guid(guidStr));
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
            }

            return set;
        }
        #endregion

        #region LogMan
        /// <summary>
        /// Creates a file with cdf guids that logman will use for starting the session
        /// </summary>
        private string CreateRandonProvidersFile(HashSet<Guid> set, int level = 16, int flags = 0x0fffffff)
        {
            // Uses a random file name in the temp folder, so concurrent runs don't overwrite each
            // other's providers file.
            string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            using (StreamWriter sw = new StreamWriter(temp, false, Encoding.ASCII))
            {
                foreach (Guid guid in set)
                {
                    // Each line is the braced GUID, the flags in lowercase hex and the level; the
                    // default flags 0x0fffffff print as "0xfffffff", giving a line like "{guid}
                    // 0xfffffff 16".
                    sw.WriteLine(string.Format("{{{0}}}  0x{1:x} {2}", guid.ToString(), flags, level));
                }
            }

            return temp;
        }

        /// <summary>
        /// Synchronous wait for complition
        /// </summary>
        private PSDataCollection<PSObject> InvokePS(PowerShell ps, CancellationToken cancel)
        {
            IAsyncResult async = ps.BeginInvoke();

            // Returns when the pipeline finishes or the token is cancelled; on cancel the pipeline
            // is stopped before the OperationCanceledException is thrown.
            WaitHandle.WaitAny(new[] { async.AsyncWaitHandle, cancel.WaitHandle });

            if (cancel.IsCancellationRequested)
            {
                ps.Stop();
            }

            //Make sure we throw if someone cancelled
            cancel.ThrowIfCancellationRequested();

            return ps.EndInvoke(async);
        }

        /// <summary>
        /// Treats the script's last output object as an exit code and returns the earlier objects
        /// as lines of text. errorCode is 3 for any error-stream record, of which only the first
        /// message is returned, or when the last output is not "0". It is 1 for a RuntimeException
        /// and 0 otherwise, which includes a script with no output. Exceptions of other kinds
        /// propagate to the caller.
        /// </summary>
        public string GetPSScriptOutputEx(string script, out int errorCode)
        {
            StringBuilder sb = new StringBuilder();

            errorCode = 0;

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.AddScript(script);
                    PSDataCollection<PSObject> results = InvokePS(ps, CancellationToken.None);

                    if (ps.Streams.Error.Count > 0)
                    {
                        errorCode = 3;
                        sb.AppendLine(ps.Streams.Error[0].Exception.Message);
                        return sb.ToString();
                    }

                    int count = 0;
                    foreach (PSObject result in results)
                    {
                        // For logman output ["The command completed successfully.", "0"], the
                        // first line is returned as text and the "0" sets errorCode to 0.
                        if (count == results.Count - 1)
                        {
                            if (result.ToString().Trim().Equals("0"))
                            {
                                errorCode = 0;
                            }
                            else
                            {
                                errorCode = 3;
                            }

                        }
                        else
                        {
                            sb.AppendLine(result.ToString());
                        }
                        count++;
                    }

                    return sb.ToString();
                }
            }
            catch (RuntimeException e)
            {
                errorCode = 1;
                sb.AppendLine(e.Message);
                return sb.ToString();
            }
        }

        /// <summary>
        /// Quotes a value as a literal PowerShell string argument.
        /// </summary>
        private static string QuotePSArgument(string value)
        {
            // Wraps the value in single quotes and doubles every straight or curly single quote,
            // since PowerShell treats all of them as quote characters; O'Brien becomes 'O''Brien',
            // and null becomes ''. A single-quoted string also keeps $ and backticks from being
            // expanded.
            StringBuilder sb = new StringBuilder("'");

            foreach (char c in value ?? string.Empty)
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    sb.Append(c);
                }
                sb.Append(c);
            }

            sb.Append("'");
            return sb.ToString();
        }

        /// <summary>
        /// Starts a logman session.
        /// </summary>
        private void StartSession(string name, string max, string providersFile, string output)
        {
            // -ets creates and starts the session at once. The trailing $LASTEXITCODE makes
            // logman's exit code the last output object that GetPSScriptOutputEx checks. The
            // user-supplied values are all quoted, while the fixed options are literal.
            string script =
                            "" +
                            "logman create trace -ets" +
                            " -n " + QuotePSArgument(name) +
                            " -f bin" +
                            " -ow" +
                            " -max " + QuotePSArgument(max) +
                            " -pf " + QuotePSArgument(providersFile) +
                            " -o " + QuotePSArgument(output) +
                            " -bs 32" +
                            " -ft " + 10 +
                            "" +
                            ";" +
                            "$LASTEXITCODE" +
                            "";

            int errorCode;
            string rt = GetPSScriptOutputEx(script, out errorCode);

            // A non-zero code reports the collected output text as the error message.
            if (errorCode != 0)
            {
                WriteError(new ErrorRecord(new Exception(rt), "StartTraceFailed", ErrorCategory.WriteError, null));
            }
            else
            {

                WriteObject("The tracing session has started successfully.");
            }
        }

        private void StartSession()
        {
            HashSet<Guid> guids = GetGuids();
            // mLevel was checked by ValidateLevel, so this parse does not fail; the flags passed
            // here are the same as the default.
            string providersFile = CreateRandonProvidersFile(guids,
                                                             Int32.Parse(mLevel),
                                                             0x0fffffff);

            StartSession(mName, mMax, providersFile, mOutput);
        }
        #endregion

        protected override void ProcessRecord()
        {
            try
            {
                // Confirmation is asked only after validation passes, so invalid input never
                // prompts; the prompt shows Name without the prefix.
                if (ValidateOptions() && ShouldProcess(Name, "Start trace session"))
                {
                    StartSession();
                }
            }
            catch (Exception ex)
            {
                ExceptionHandle(ex);
            }

            base.ProcessRecord();
        }

        private void ExceptionHandle(Exception ex)
        {
            // Walks to the innermost exception so the reported message is the root cause and not a
            // wrapper.
            for (; ex.InnerException != null; ex = ex.InnerException) ;

            WriteError(new ErrorRecord(ex, null, ErrorCategory.WriteError, null)
            { ErrorDetails = new ErrorDetails(ex.Message) });
        }

    }
}
