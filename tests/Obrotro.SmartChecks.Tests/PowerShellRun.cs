/*
 * Starts powershell.exe under Mono with a PowerShell command and collects its exit code, standard
 * output and standard error into a PowerShellRun. The module paths and port numbers reach the
 * child only through environment variables, and both output streams are drained before the exit
 * code is read.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Obrotro.SmartChecks.Tests
{
    /// <summary>
    /// Runs the stand-in powershell.exe -Command as callers do, with PSModulePath naming LicenseServerCheck's module
    /// folder and the licensing-script stand-ins' module folder, and the stand-in site's licence
    /// server ports set.
    /// </summary>
    internal class PowerShellRun
    {
        /// <summary>
        /// Four levels above the test binaries' folder; the powershell.exe path and both module
        /// folders below are resolved from here.
        /// </summary>
        internal static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        internal int ExitCode;
        internal string Output;
        internal string Errors;

        internal static PowerShellRun Run(string command, int licenseServerPort, int webServicePort)
        {
            // The exe path and the command are each put in double quotes, so spaces inside them
            // stay within one argument.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "stubs/powershell/bin/Debug/powershell.exe") + "\" -Command \"" + command + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Path.PathSeparator joins the two folders, giving ':' on Unix, so PowerShell searches
            // both for modules.
            psi.EnvironmentVariables["PSModulePath"] = Path.Combine(Root, "Obrotro.SmartChecks.LicenseServerCheck/bin/Debug") + Path.PathSeparator + Path.Combine(Root, "stubs/LicenseServerScripts/bin/Debug");
            psi.EnvironmentVariables["LICENSESERVER_PORT"] = licenseServerPort.ToString();
            psi.EnvironmentVariables["LICENSESERVER_WEB_PORT"] = webServicePort.ToString();
            // Makes Mono ignore differences in case and in backslashes when it resolves paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(psi))
            {
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither pipe can fill up and stall the child.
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
