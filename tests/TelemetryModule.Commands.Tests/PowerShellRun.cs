/*
 * Starts powershell.exe under mono with one -Command string, points the child's environment at a
 * machine folder, and collects its exit code, standard output and standard error. Callers pass a
 * folder from NewMachine to several runs to keep state between commands, or pass none to get a
 * fresh one.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TelemetryModule.Commands.Tests
{
    /// <summary>
    /// Runs the stand-in powershell.exe -Command as callers do, with PSModulePath naming the module
    /// folder and logman's stand-in on PATH. Each machine folder holds its own registry
    /// (MONO_REGISTRY_PATH), logman sessions and temp folder, so tests do not see each other's state.
    /// </summary>
    internal class PowerShellRun
    {
        /// <summary>
        /// Four levels up from the test binary folder is the tree that holds the stubs and the
        /// module's bin folder; the paths below are joined to it.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        internal int ExitCode;
        internal string Output;
        internal string Errors;

        internal static string NewMachine()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "tmc-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        internal static PowerShellRun Run(string command, string machine = null)
        {
            machine = machine ?? NewMachine();
            // Escapes the command for mono's argument line: backslashes are doubled first and then
            // quotes get a backslash, so the new backslashes are not doubled again. Get-X "a\b"
            // becomes Get-X \"a\\b\".
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs/powershell/bin/Debug/powershell.exe") + "\" -Command \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["PSModulePath"] = Path.Combine(Root, "TelemetryModule.Commands/bin/Debug");
            // The logman stub folder comes first on PATH, so logman resolves to it ahead of any
            // other.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs/logman/bin/Debug") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(machine, "registry");
            psi.EnvironmentVariables["LOGMAN_STATE_FILE"] = Path.Combine(machine, "logman.json");
            // MONO_IOMAP=all lets mono map Windows-style paths, with backslashes and any letter
            // case, to files.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Temp files land in the machine folder as well.
            psi.EnvironmentVariables["TMPDIR"] = machine;
            using (var process = Process.Start(psi))
            {
                // Standard error is read asynchronously while standard output is read to the end;
                // reading the two streams one after the other could block once the unread pipe
                // fills.
                var errors = process.StandardError.ReadToEndAsync();
                var run = new PowerShellRun { Output = process.StandardOutput.ReadToEnd() };
                process.WaitForExit();
                run.Errors = errors.Result;
                run.ExitCode = process.ExitCode;
                return run;
            }
        }
    }
}
