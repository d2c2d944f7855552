/*
 * Prints a fixed usage text and never fails. The mHelp array holds the lines in display order,
 * covering the verbs, each verb's options and example command lines, and Execute writes them out
 * one by one. The options passed to the constructor go to the base command, and nothing here reads
 * them. The collector names listed under Collect's -exclude are the ones
 * CollectCommand.ValidateExclude matches exactly, so a change to one list should be made in the
 * other.
 */
using System;
using System.Collections.Generic;
using ScoutUtil.Utils;
using System.Management.Automation;
using System.Web.Script.Serialization;

namespace ScoutUtil.CLI
{
    /// <summary>
    /// A command that displays the usage help
    /// </summary>
    public class HelpCommand : AbstractCommand
    {
        /// <summary>
        /// Options are ignored; help text is the same whatever is passed.
        /// </summary>
        public HelpCommand(string name, Dictionary<string, string> options) : base(name, options) { }

        /// <summary>
        /// Array of strings that represent the content of the Help display
        /// </summary>
        private readonly string[] mHelp = new string[] {
            "",
            "",
            "Usage:",
            "",
            @"C:\Program Files\Obrotro\Telemetry Service\ScoutCLI.exe" + " [Collect|StartTrace|StopTrace|ListSession|StartCDC|StopCDC] " + "[options]",
            "",
            "",
            "Verbs:",
            "  Collect               Runs a one-time diagnostics collection on machines that you select in a site, ",
            "                        and saves the file to the specific location.",
            "  StartTrace            Starts a manual tracing on the machines that you select, ",
            "                        then you re-create issues on those machines. ",
            "  StopTrace             Stops a running tracing on the machines that you select, ",
            "                        then collects the diagnostics and saves the file to the specific location.",
            "  ListSession           List the running tracing collector details.",
            "  StartCDC              Start CDC to collect diagnostics by a bundle of tools, including Wireshark, netsh, ",
            "                        Procmon, Procdump, Perfmon, WPR, Kerberos logging and PSR.",
            "  StopCDC               Stop CDC.",
            "",
            "",
            "Options (Collect):",
            "  -exclude <collector>  Excludes the diagnostics from specified collectors(wmi, process, registry, ",
            "                        crashreport, header, trace, msi, vcu, tooltelemetry and localdata). ",
            "  -o <filename>         Specifies where to save the output log file with .zip as the suffix.",
            "  -fqdn <hostname>      Collects diagnostics on specified machines in a site.",
            "",
            "Options (StartTrace):",
            "  -guids                Collects target modules’ logs for the specified GUIDs.",
            "  -n <name>             Defines the name of the tracing session.",
            "  -o <filename>         Specifies where to save the output log file with .etl as the suffix.",
            "  -max <value>          Specifies the maximum log file size in MB (default: 50).",
            "  -level <value>        Selects the log level to log target diagnostic details (default: 16).",
            "  -fqdn <hostname>      Starts tracing on specified machines in a site.",
            "  ",
            "Options (StopTrace):",
            "  -n <name>             Tells the specified tracing session to stop.",
            "  -o <filename>         Specifies where to save the output log file with .etl as the suffix.",
            "  -fqdn <hostname>      Stops tracing on specified machines in a site, ",
            "                        -o option is needed to assign the local path where the remote .etl will be copied to.",
            "",
            "Options (ListSession):",
            "  [-n] <name>           Shows details for the specified tracing session. ",
            "                        If no name is specified, shows details for all running tracing sessions.",
            "  -fqdn <hostname>      Shows tracing details on specified machines in a site.",
            "",
            "Options (StartCDC):",
            "  -config               Specifies the JSON configuration file for the CDC tool parameters.",
            "  -p <path>             Specifies where the output log files will be saved.",
            "  ",
            "Options (StopCDC):",
            "",
            "Options:",
            "  -h                    Displays context sensitive help.",
            "  -v                    Displays the tool version.",
            "",
            "",
            "Examples:",
            "  ScoutCLI.exe Collect -exclude wmi,process -o C:\\Logs\\mydata.zip",
            "  ScoutCLI.exe Collect -fqdn hostname -o C:\\Logs\\mydata.zip",
            "  ScoutCLI.exe StartTrace -guids C:\\Logs\\myproviders.ctl -n session1 -max 50 -level 2 -o C:\\Logs\\mydata.etl",
            "  ScoutCLI.exe StopTrace -n session1",
            "  ScoutCLI.exe StopTrace -n session1 -fqdn hostname -o C:\\Logs\\mydata.etl",
            "  ScoutCLI.exe ListSession -n session1",
            "  ScoutCLI.exe ListSession -fqdn hostname -n session1",
            "  SCoutCLI.exe StartCDC -config C:\\Logs\\mytoolsconfig.json -p C:\\Logs\\",
            "  SCoutCLI.exe StopCDC",
            ""
        };

        /// <summary>
        /// Always returns 0, since showing help cannot fail.
        /// </summary>
        public override int Execute() { 
            // The array is walked in declaration order, so the array order is the printed order;
            // the empty strings print the blank lines that separate the sections.
            foreach (string line in mHelp)
            {
                // Each element becomes exactly one console line because WriteLine adds the line
                // break, so long entries are split by hand into continuation strings padded to
                // line up under the description column.
                Console.WriteLine(line);
            }

            return 0;
        }
    }
}
