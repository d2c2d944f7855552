// Stands in for the vendor's CDC tool behind CDC.ps1, as ScoutCLI's startcdc/stopcdc (ScoutUtil StartCDCCommand,
// StopCDCCommand, CdcUtil) use it. Its state is CDCConfig.json beside the script (Constants.tempCdcConfigFile):
//  - validate (-ConfigFilePath <config>): copies the config there with Status "Success" when its JSON parses and
//    names a LogsLocation, else "Failure"; says "Status of config file is set to <Status>";
//  - start (-ConfigFilePath <CDCConfig.json> -start): needs Status "Success"; sets "Running" and starts one tool per
//    Collect* key that reads true, each a powershell.exe (found on PATH) running Invoke-CdcStandInTool, which
//    appends a sample of this machine's processes to <LogsLocation>/<Name>.log every second while the Status is
//    "Running"; logs to <LogsLocation>/StartScriptLog.txt, ending with "start script ended";
//  - stop (-stop): sets "stopping", waits up to 10 s for each tool to write its "stopped" line, sets "Stopped" and
//    logs to <LogsLocation>/StopScriptLog.txt. The collected files stay in LogsLocation.
// The Windows tools themselves (netsh, Procmon, Perfmon, WPR, ...) are not run; no tool runs off a stop.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Web.Script.Serialization;

namespace CdcStandIn
{
    [Cmdlet(VerbsLifecycle.Invoke, "CdcStandIn")]
    public class InvokeCdcStandInCommand : Cmdlet
    {
        [Parameter] public string ScriptRoot { get; set; }
        [Parameter] public string ConfigFilePath { get; set; }
        [Parameter] public SwitchParameter Start { get; set; }
        [Parameter] public SwitchParameter Stop { get; set; }

        private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private string log;

        internal static Dictionary<string, object> Read(string path) => (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(path));

        private void Say(string line)
        {
            File.AppendAllText(log, DateTime.Now.ToString("o") + " " + line + Environment.NewLine);
            WriteObject(line);
        }

        protected override void ProcessRecord()
        {
            bool stop = Stop;
            string state = Path.Combine(ScriptRoot, "CDCConfig.json");
            if (!stop && string.IsNullOrEmpty(ConfigFilePath)) throw new ArgumentException("CDC.ps1 needs -ConfigFilePath or -stop.");
            var config = Read(stop ? state : ConfigFilePath);
            config.TryGetValue("LogsLocation", out object location);
            config.TryGetValue("Status", out object status);
            string logs = Convert.ToString(location);
            if (!stop && !Start)
            {
                config["Status"] = string.IsNullOrEmpty(logs) ? "Failure" : "Success";
                File.WriteAllText(state, json.Serialize(config));
                WriteObject($"Status of config file is set to {config["Status"]}" + (string.IsNullOrEmpty(logs) ? ": LogsLocation is not set." : "."));
                return;
            }
            if (Convert.ToString(status) != (stop ? "Running" : "Success"))
                throw new InvalidOperationException($"CDC cannot {(stop ? "stop" : "start")}: the status of {(stop ? state : ConfigFilePath)} is '{status}'.");
            Directory.CreateDirectory(logs);
            log = Path.Combine(logs, stop ? "StopScriptLog.txt" : "StartScriptLog.txt");
            var tools = config.Where(kv => kv.Key.StartsWith("Collect") && Convert.ToString(kv.Value).ToLower() == "true").Select(kv => kv.Key.Substring(7)).ToList();
            config["Status"] = stop ? "stopping" : "Running";
            File.WriteAllText(state, json.Serialize(config));
            foreach (string tool in tools)
            {
                string output = Path.Combine(logs, tool + ".log");
                bool Stopped() => File.Exists(output) && File.ReadAllText(output).Contains(tool + " stopped");
                if (stop)
                {
                    for (int i = 0; i < 100 && !Stopped(); i++) Thread.Sleep(100);
                    Say(Stopped() ? $"Stopped {tool}: {output}" : $"{tool} did not stop: {output}");
                    continue;
                }
                string command = $"Invoke-CdcStandInTool -Name '{tool.Replace("'", "''")}' -OutputPath '{output.Replace("'", "''")}' -StatePath '{state.Replace("'", "''")}'";
                var psi = new ProcessStartInfo("powershell.exe", "-Command \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(psi)) Say($"Started {tool} (process {p.Id}): {output}");
            }
            if (stop)
            {
                config["Status"] = "Stopped";
                File.WriteAllText(state, json.Serialize(config));
            }
            Say(stop ? "stop script ended" : "start script ended");
        }
    }

    [Cmdlet(VerbsLifecycle.Invoke, "CdcStandInTool")]
    public class InvokeCdcStandInToolCommand : Cmdlet
    {
        [Parameter(Mandatory = true)] public string Name { get; set; }
        [Parameter(Mandatory = true)] public string OutputPath { get; set; }
        [Parameter(Mandatory = true)] public string StatePath { get; set; }

        private void Write(string line) => File.AppendAllText(OutputPath, $"{DateTime.Now:o} {line}{Environment.NewLine}");

        private bool Running()
        {
            try { return Convert.ToString(InvokeCdcStandInCommand.Read(StatePath)["Status"]) == "Running"; }
            catch (IOException) { return false; }
            catch (ArgumentException) { return true; } // read while the stop rewrites it
        }

        protected override void ProcessRecord()
        {
            Write($"{Name} started (process {Process.GetCurrentProcess().Id})");
            while (Running())
            {
                var processes = Process.GetProcesses();
                long workingSet = processes.Sum(p => { try { return p.WorkingSet64; } catch (Exception) { return 0L; } });
                Write($"{processes.Length} processes, {workingSet >> 20} MB working set");
                Thread.Sleep(1000);
            }
            Write($"{Name} stopped");
        }
    }
}
