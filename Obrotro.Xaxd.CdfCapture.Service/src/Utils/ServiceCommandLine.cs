/*
 * Turns the process arguments into boolean switches on one shared instance. ProcessArgs only ever
 * sets flags to true, so repeated calls accumulate, several switches can be set at once, and
 * unknown arguments are ignored without error.
 */
using System;

namespace Obrotro.Xaxd.CdfCapture.Service.Utils
{
    /// <summary>
    /// The switches of CdfCaptureService.exe (see CommandLineUsage.txt). A switch may start with
    /// '/' or '-' or nothing and is matched ignoring case; "debug" also runs in the console.
    /// </summary>
    public sealed class ServiceCommandLine
    {
        /// <summary>
        /// Created once per process; the flags keep their values for its lifetime.
        /// </summary>
        public static ServiceCommandLine Instance { get; } = new ServiceCommandLine();

        public bool IsHelp { get; private set; }
        public bool IsInstall { get; private set; }
        public bool IsUninstall { get; private set; }
        public bool IsFlush { get; private set; }
        public bool IsRotate { get; private set; }
        public bool IsApplyConfig { get; private set; }
        public bool IsStop { get; private set; }
        public bool IsRun { get; private set; }
        public bool IsDebug { get; private set; }
        public bool NoConsole { get; private set; }

        public void ProcessArgs(string[] args)
        {
            foreach (var arg in args)
            {
                // TrimStart removes any run of '/' and '-', so "--Install" and "/-install" both
                // become "install"; a null element throws.
                switch (arg.TrimStart('/', '-').ToLowerInvariant())
                {
                    case "?":
                    case "h":
                    case "help": IsHelp = true; break;
                    case "install": IsInstall = true; break;
                    case "uninstall": IsUninstall = true; break;
                    case "flush": IsFlush = true; break;
                    case "rotate": IsRotate = true; break;
                    case "applyconfig": IsApplyConfig = true; break;
                    case "stop": IsStop = true; break;
                    case "run": IsRun = true; break;
                    // Chained assignment: "debug" sets both IsDebug and IsRun, so code that checks
                    // IsRun also runs for it.
                    case "debug": IsDebug = IsRun = true; break;
                    case "noconsole": NoConsole = true; break;
                }
            }
        }
    }
}
