/*
 * Entry point for the capture service executable: with no arguments it hands a CdfCaptureService
 * to the service control manager, and with arguments it acts as a console tool. Main attaches an
 * assembly-resolve handler, then MainWithAssemblyResolve parses the command line, picks the trace
 * provider and branches on the parsed switch. Install and uninstall drive InstallUtil and the
 * installed service's state. Flush, rotate, apply-config and stop send a custom command to the
 * running service under a shared global mutex and wait on a shared global event, while run hosts
 * the service in-process through Debug. The resolve handler lets a different assembly version
 * stand in for the requested one, or insists on the exact one, depending on an app setting.
 */
using System;
using System.Globalization;
using System.IO;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.Utils;
using Obrotro.Xaxd.Utils.Windows;
using System.Security.AccessControl;
using System.Reflection;
using System.ServiceProcess;
using System.Configuration;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    /// <summary>
    /// Holds no instance state; s_userInteractive is assigned only in MainWithAssemblyResolve and
    /// read through UserInteractive.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// True when at least one command-line argument was given; any argument at all, even one
        /// that no branch recognizes, counts as a console run.
        /// </summary>
        private static bool s_userInteractive;

        /// <summary>
        /// Started with arguments (a console run), not by the service control manager.
        /// </summary>
        internal static bool UserInteractive => s_userInteractive;

        /// <summary>
        /// Per-thread reentrancy flag for AppDomain_AssemblyResolve. It is set around each
        /// Assembly.Load made inside the handler, so a nested resolve request raised by that load
        /// on the same thread returns null instead of recursing. Because it is thread-static,
        /// resolves on other threads are not affected.
        /// </summary>
        [ThreadStatic]
        private static bool inAppDomainAssemblyResolve;

        static int Main(string[] args)
        {
            // The handler is attached here and all other work runs in a separate method. The
            // runtime loads the assemblies a method references when that method is JIT-compiled,
            // so keeping those references out of Main means they are resolved only after the
            // handler is in place.
            AppDomain.CurrentDomain.AssemblyResolve += AppDomain_AssemblyResolve;
            return MainWithAssemblyResolve(args);
        }

        private static int MainWithAssemblyResolve(string[] args) {
            // Debugger support is configured before argument parsing, so it applies to console and
            // service runs alike.
            SetupDebuggerSupport();
            ServiceCommandLine.Instance.ProcessArgs(args);
            // ProcessArgs runs before this flag is set, so parsing does not depend on the mode.
            // With no arguments, the process is treated as started by the service control manager.
            s_userInteractive = (args.Length > 0);
            // The console provider is chosen only for a debug or run switch on an interactive
            // start without the no-console option. For example, a run switch alone selects
            // QueuedConsoleProvider, while a run switch with the no-console option, or a service
            // start, selects QueuedCsvProvider. Only the type name is stored.
            TraceProviderFactory.ProviderType = (
                ((ServiceCommandLine.Instance.IsDebug || ServiceCommandLine.Instance.IsRun) && s_userInteractive && !ServiceCommandLine.Instance.NoConsole) ?
                typeof(QueuedConsoleProvider).Name : typeof(QueuedCsvProvider).Name
                );

            // OR-ing adds TLS 1.2 to whatever protocols are already enabled rather than replacing
            // them.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;

            if (s_userInteractive) {
                System.Diagnostics.FileVersionInfo fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                Console.WriteLine(((AssemblyTitleAttribute)Attribute.GetCustomAttribute(
                    typeof(Program).Assembly, typeof(AssemblyTitleAttribute))).Title + " [Version: {0}]", fileVersion.FileVersion);
                Console.WriteLine(((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(
                    typeof(Program).Assembly, typeof(AssemblyCopyrightAttribute))).Copyright + Environment.NewLine);

                // Every console command switches to the private log before any branch below writes
                // to it.
                Log.UsePrivateLog();

                if (ServiceCommandLine.Instance.IsHelp) {
                    // Help prints the embedded usage text through the console log and returns 0
                    // without touching the service.
                    using (var input = new StreamReader(
                        typeof(Program).Assembly.GetManifestResourceStream("Obrotro.Xaxd.CdfCapture.Service.CommandLineUsage.txt"))
                        ) {
                        Log.Console.TraceInformation(new TC(), input.ReadToEnd());
                        return 0;
                    }
                }
                else if (ServiceCommandLine.Instance.IsUninstall) {
                    // Stop the service.
                    try {
                        // Any failure here, such as the service not being installed, is logged and
                        // uninstallation still goes ahead. A service that does not reach Stopped
                        // within 30 seconds makes WaitForStatus throw, and that is likewise only
                        // logged.
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            if (sc.Status != ServiceControllerStatus.Stopped) {
                                using (Log.Default.TraceEntryExit(new TC(), "Stop service")) {
                                    sc.Stop();
                                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30.0));
                                }
                            }
                        }
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }

                    // InstallUtil's result is not checked, so uninstall returns 0 whatever
                    // InstallUtil reports.
                    InstallUtilHelper.LaunchInstallUtil(typeof(Program).Assembly.Location,
                        InstallUtilHelper.BuildInstallUtilArgs("/u"), true, true, true);

                    return 0;
                }
                else if (ServiceCommandLine.Instance.IsInstall) {
                    // Install runs InstallUtil first and returns its exit code at once if it is
                    // non-zero; only a zero result goes on to start the service.
                    int installResult = InstallUtilHelper.LaunchInstallUtil(typeof(Program).Assembly.Location,
                        InstallUtilHelper.BuildInstallUtilArgs("/i"), true, true, true);
                    if (installResult != 0) {
                        return installResult;
                    }
                    // A start failure or a 30-second timeout is logged but not reflected in the
                    // exit code, which is already 0 at this point.
                    try {
                        // Start the service.
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30.0));
                        }
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                    return installResult;
                }
                else if (ServiceCommandLine.Instance.IsFlush) {
                    // Flush, rotate, apply-config and stop share one sequence. The exit code is 1
                    // if the service is not Running, 0 once the command has been sent and the
                    // event signalled, and -1 if anything throws, with the exception logged.
                    try {
                        using (Log.Default.TraceEntryExit(new TC(), "Program.Main - Flush"))
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            // This check returns before the inner try, so Done is not printed when
                            // the service is not running.
                            if (sc.Status != ServiceControllerStatus.Running) {
                                Log.Console.TraceInformation(new TC(), "ERROR: The service is not running.");
                                return 1;
                            }
                            try {
                                Log.Console.TraceInformation(new TC(), "Flushing...");
                                // The global mutex is held from sending the command until the
                                // event is signalled, so at most one process at a time is waiting
                                // on the shared event for a command it sent.
                                using (
                                    System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                    using (
                                        System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                        // The mutex is acquired before the command is sent.
                                        // WaitOne on the event has no timeout, so the client
                                        // blocks until the event is signalled.
                                        mutex.WaitOne();
                                        try {
                                            // ExecuteCommand delivers the numeric code to the
                                            // service's custom-command handler. The mutex is
                                            // released in finally so that a throw here does not
                                            // leave other clients blocked.
                                            sc.ExecuteCommand(((int)CustomCommands.Flush));
                                            eventWaitHandle.WaitOne();
                                        }
                                        finally {
                                            mutex.ReleaseMutex();
                                        }
                                    }
                                }
                            }
                            finally {
                                Log.Console.TraceInformation(new TC(), "Done.");
                            }
                        }
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                    return -1;
                }
                else if (ServiceCommandLine.Instance.IsRotate) {
                    // Same sequence as flush, with the Rotate code. The mutex and event names must
                    // stay identical across all these branches and Debug, or the clients would no
                    // longer exclude one another.
                    try {
                        using (Log.Default.TraceEntryExit(new TC(), "Program.Main - Rotate"))
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            if (sc.Status != ServiceControllerStatus.Running) {
                                Log.Console.TraceInformation(new TC(), "ERROR: The service is not running.");
                                return 1;
                            }
                            try {
                                Log.Console.TraceInformation(new TC(), "Rotating...");
                                using (
                                    System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                    using (
                                        System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                        mutex.WaitOne();
                                        try {
                                            sc.ExecuteCommand(((int)CustomCommands.Rotate));
                                            eventWaitHandle.WaitOne();
                                        }
                                        finally {
                                            mutex.ReleaseMutex();
                                        }
                                    }
                                }
                            }
                            finally {
                                Log.Console.TraceInformation(new TC(), "Done.");
                            }
                        }
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                    return -1;
                }
                else if (ServiceCommandLine.Instance.IsApplyConfig) {
                    // Same sequence, with the ApplyConfig code.
                    try {
                        using (Log.Default.TraceEntryExit(new TC(), "Program.Main - ApplyConfig"))
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            if (sc.Status != ServiceControllerStatus.Running) {
                                Log.Console.TraceInformation(new TC(), "ERROR: The service is not running.");
                                return 1;
                            }
                            try {
                                Log.Console.TraceInformation(new TC(), "Applying new configuration...");
                                using (
                                    System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                    using (
                                        System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                        mutex.WaitOne();
                                        try {
                                            sc.ExecuteCommand(((int)CustomCommands.ApplyConfig));
                                            eventWaitHandle.WaitOne();
                                        }
                                        finally {
                                            mutex.ReleaseMutex();
                                        }
                                    }
                                }
                            }
                            finally {
                                Log.Console.TraceInformation(new TC(), "Done.");
                            }
                        }
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                    return -1;
                }
                else if (ServiceCommandLine.Instance.IsStop) {
                    // Same sequence, with the Stop code. This sends Stop as a custom command,
                    // which is separate from stopping the service through the service control
                    // manager as uninstall does.
                    try {
                        using (Log.Default.TraceEntryExit(new TC(), "Program.Main - Stop"))
                        using (ServiceController sc = new ServiceController(ComponentInstaller.ServiceName)) {
                            if (sc.Status != ServiceControllerStatus.Running) {
                                Log.Console.TraceInformation(new TC(), "ERROR: The service is not running.");
                                return 1;
                            }
                            try {
                                Log.Console.TraceInformation(new TC(), "Stopping...");
                                using (
                                    System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                    using (
                                        System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                        mutex.WaitOne();
                                        try {
                                            sc.ExecuteCommand(((int)CustomCommands.Stop));
                                            eventWaitHandle.WaitOne();
                                        }
                                        finally {
                                            mutex.ReleaseMutex();
                                        }
                                    }
                                }
                            }
                            finally {
                                Log.Console.TraceInformation(new TC(), "Done.");
                            }
                        }
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                    return -1;
                }
                else if (ServiceCommandLine.Instance.IsRun) {
                    try {
                        Debug(args);
                        return 0;
                    }
                    catch (Exception ex) {
                        Log.Default.TraceError(new TC(), ex.ToString());
                    }
                }
                // Reached when Run threw, or when arguments were given but no branch above
                // returned.
                return -1;
            }
            else {
                // With no arguments, logging goes to CDF, and ServiceBase.Run blocks while the
                // service runs and returns once it has stopped, giving 0.
                Log.UseCdf();
                ServiceBase[] ServicesToRun = new ServiceBase[] { new CdfCaptureService(Log.Default) };
                ServiceBase.Run(ServicesToRun);
                return 0;
            }
        }

        /// <summary>
        /// Points debugger support at the registry key under Software\Obrotro\ named after the
        /// service, with the Diagnostics subkey.
        /// </summary>
        public static void SetupDebuggerSupport() {
            // Both values are set before anything else in MainWithAssemblyResolve, so every mode
            // reads the same registry location.
            DebuggerSupport.RegBasePath = @"Software\Obrotro\" + ComponentInstaller.ServiceName;
            DebuggerSupport.SubkeyName = @"Diagnostics";
        }

        /// <summary>
        /// Hosts a CdfCaptureService in this console process and turns key presses into the same
        /// custom commands the command-line switches send. F flushes, R rotates and A applies
        /// configuration; S sends Stop and then stops; Esc stops without sending Stop. Other keys
        /// are ignored.
        /// </summary>
        static void Debug(string[] args)
        {
            // Cleared whenever ExecuteStart or ExecuteStop throws, so the outer catch does not log
            // those exceptions; any other failure is logged there once.
            bool logFailure = true;
            try {
                // Counts processes with this executable's name, including this one. A count above
                // one means another instance, such as the installed service running from the same
                // file, already exists, and nothing is started.
                if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1) {
                    Log.Default.TraceWarning(new TC(), "Already running.");
                    return;
                }
                using (CdfCaptureService service = new CdfCaptureService(Log.Default)) {
                    try {
                        try {
                            // A start failure is rethrown past the key loop, and the finally below
                            // still calls ExecuteStop.
                            service.ExecuteStart(args);
                        }
                        catch (Exception) {
                            logFailure = false;
                            throw;
                        }
                        Log.Default.TraceInformation(new TC(), "Press the [Esc] key to exit...");
                        while (true) {
                            // ReadKey(true) keeps the key from being echoed. Esc returns at once:
                            // the finally below still runs ExecuteStop, but no Stop custom command
                            // is sent.
                            ConsoleKey key = Console.ReadKey(true).Key;
                            if (key == ConsoleKey.Escape)
                                return;
                            else if (key == ConsoleKey.F) {
                                try {
                                    Log.Console.TraceInformation(new TC(), "Flushing...");
                                    using (
                                        System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                        using (
                                            System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                            mutex.WaitOne();
                                            try {
                                                // In-process, the command goes straight to
                                                // ExecuteCustomCommand instead of through the
                                                // service control manager. The same global mutex and
                                                // event are still used, so a command-line client in
                                                // another process cannot interleave with it.
                                                service.ExecuteCustomCommand(((int)CustomCommands.Flush));
                                                eventWaitHandle.WaitOne();
                                            }
                                            finally {
                                                mutex.ReleaseMutex();
                                            }
                                        }
                                    }
                                }
                                finally {
                                    Log.Console.TraceInformation(new TC(), "Done.");
                                }
                            }
                            else if (key == ConsoleKey.R) {
                                try {
                                    Log.Console.TraceInformation(new TC(), "Rotating...");
                                    using (
                                        System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                        using (
                                            System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                            mutex.WaitOne();
                                            try {
                                                service.ExecuteCustomCommand(((int)CustomCommands.Rotate));
                                                eventWaitHandle.WaitOne();
                                            }
                                            finally {
                                                mutex.ReleaseMutex();
                                            }
                                        }
                                    }
                                }
                                finally {
                                    Log.Console.TraceInformation(new TC(), "Done.");
                                }
                            }
                            else if (key == ConsoleKey.A) {
                                try {
                                    Log.Console.TraceInformation(new TC(), "ApplyConfig...");
                                    using (
                                        System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                        using (
                                            System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                            mutex.WaitOne();
                                            try {
                                                service.ExecuteCustomCommand(((int)CustomCommands.ApplyConfig));
                                                eventWaitHandle.WaitOne();
                                            }
                                            finally {
                                                mutex.ReleaseMutex();
                                            }
                                        }
                                    }
                                }
                                finally {
                                    Log.Console.TraceInformation(new TC(), "Done.");
                                }
                            }
                            else if (key == ConsoleKey.S) {
                                // S leaves the loop so that the Stop custom command below is sent
                                // before ExecuteStop.
                                break;
                            }
                        }
                        // Reached only through S; the exchange mirrors the one used for the other
                        // keys.
                        try {
                            Log.Console.TraceInformation(new TC(), "Stopping...");
                            using (
                                System.Threading.Mutex mutex = Mutex.OpenOrCreate("Global\\CdfCaptureService:CustomCommandMutex", MutexRights.Modify | MutexRights.Synchronize, 100)) {
                                using (
                                    System.Threading.EventWaitHandle eventWaitHandle = Event.OpenOrCreate("Global\\CdfCaptureService:CustomCommandEvent", EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100)) {
                                    mutex.WaitOne();
                                    try {
                                        service.ExecuteCustomCommand(((int)CustomCommands.Stop));
                                        eventWaitHandle.WaitOne();
                                    }
                                    finally {
                                        mutex.ReleaseMutex();
                                    }
                                }
                            }
                        }
                        finally {
                            Log.Console.TraceInformation(new TC(), "Done.");
                        }
                    }
                    finally {
                        try {
                            // Runs on every exit from the block, whether normal, through Esc or
                            // through an exception. If it throws, its exception replaces any
                            // pending one and is not logged by the outer catch.
                            service.ExecuteStop();
                        }
                        catch (Exception) {
                            logFailure = false;
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Exceptions from ExecuteStart and ExecuteStop are not logged here; other
                // failures, such as a failed custom command, are.
                if (logFailure)
                    Log.Default.TraceError(new TC(), "CdfCaptureService.Debug - Error: {0}", ex);
            }
        }

        private static Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args) {
            // Requests for satellite resource assemblies are left unresolved by returning null.
            if (args.Name.Contains(".resources, ")) return null;
            // A load started by this handler on the same thread is not handled again, which stops
            // unbounded recursion.
            if (inAppDomainAssemblyResolve) return null;
            AssemblyName assemblyName = new AssemblyName(args.Name);
            // A name without a version cannot be relaxed any further, so it is left unresolved.
            if (assemblyName.Version == null) {
                return null;
            }
            // The requested version is kept for the comparison below. Clearing it on the name lets
            // Assembly.Load accept whichever version it can find under the same name.
            Version version = assemblyName.Version;
            if (version != null) {
                assemblyName.Version = null;
            }
            Assembly result;
            try {
                // If this relaxed load throws, the exception leaves the handler after the flag has
                // been reset in finally.
                inAppDomainAssemblyResolve = true;
                result = Assembly.Load(assemblyName);
            }
            finally {
                inAppDomainAssemblyResolve = false;
            }
            AssemblyName loadedAssemblyName = new AssemblyName(result.FullName);
            // Version's inequality operator compares component values, so a matching version
            // returns the loaded assembly without consulting configuration.
            if (loadedAssemblyName.Version != version) {
                bool ignoreAssemblyVersions = false;
                // A missing or non-boolean setting fails to parse and keeps the check strict; only
                // a value that parses as true, such as true or True, relaxes it.
                if (!bool.TryParse(ConfigurationManager.AppSettings["Diagnostics.IgnoreAssemblyVersions"], out ignoreAssemblyVersions)) {
                    ignoreAssemblyVersions = false;
                }
                if (!ignoreAssemblyVersions) {
                    try {
                        inAppDomainAssemblyResolve = true;
                        // The original full name, version included, is loaded again; if that
                        // succeeds, the exact assembly replaces the relaxed result.
                        result = Assembly.Load(args.Name);
                    }
                    catch (Exception lastError) {
                        // The inner exception is kept, and the message is formatted with the
                        // current culture.
                        throw new FileLoadException(string.Format(CultureInfo.CurrentCulture, "Version compiled against: {0}. Available version: {1}", version, loadedAssemblyName.Version), lastError);
                    }
                    finally {
                        inAppDomainAssemblyResolve = false;
                    }
                }
            }
            return result;
        }
    }
}
