/*
 * Runs the capture as a Windows service. OnStart picks a capture session from the "Site" app
 * setting, starts it, and then moves logging to CDF. Custom control commands flush, rotate,
 * reapply config or stop that session. Every custom command ends by setting a named global event,
 * whether it succeeds, fails or is unknown, so the process that sent it can wait for completion.
 * The session, the entry/exit tracker and the components container are shared fields; each is
 * swapped to null with Interlocked.Exchange before disposal, so OnStop and Dispose can both run
 * without disposing any of them twice.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.ServiceProcess;

using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Obrotro.Xaxd.CdfCapture.Service.Utils;
using Obrotro.Xaxd.Utils.Windows;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    /// <summary>
    /// Each capture session is handed this instance in its constructor.
    /// </summary>
    internal class CdfCaptureService : ServiceBase, ICdfCaptureService
    {
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Stays at its default until OnStart runs, and holds SiteIds.All when the Site setting is
        /// missing or cannot be parsed.
        /// </summary>
        private SiteIds _siteId;
        private ICaptureSession _captureSession;
        /// <summary>
        /// Returned by TraceEntryExit in the session's start callback. It is held until OnStop or
        /// DisposeSession disposes it, so its entry/exit span covers the running service.
        /// </summary>
        private IDisposable _entryExitTracker;
        private readonly TraceModule _traceModule;

        public const string CustomCommandMutexName = @"Global\CdfCaptureService:CustomCommandMutex";
        /// <summary>
        /// OnCustomCommand sets this event after every command so the sender can wait for
        /// completion. The Global prefix places it in the machine-wide namespace, so it is shared
        /// across sessions.
        /// </summary>
        public const string CustomCommandEventName = @"Global\CdfCaptureService:CustomCommandEvent";

        /// <summary>
        /// The ServiceName set here is replaced in the constructor by
        /// ComponentInstaller.ServiceName.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        public SiteIds SiteId
        {
            get
            {
                return _siteId;
            }
        }

        public ICaptureSession CaptureSession
        {
            get
            {
                return _captureSession;
            }
        }

        /// <summary>
        /// Holds the command being dispatched and is reset to 0 in OnCustomCommand's finally, so a
        /// nonzero value means a command is in progress.
        /// </summary>
        public ServiceCommands ServiceCommand { get; private set; }

        public CdfCaptureService(TraceModule traceModule)
        {
            InitializeComponent();
            this.ServiceName = ComponentInstaller.ServiceName;
            this.AutoLog = true;
            // A null trace module is rejected here because every lifecycle method traces through
            // it.
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
        }

        /// <summary>
        /// The Execute methods expose the protected ServiceBase callbacks, so code outside the
        /// service host can drive start, commands and stop.
        /// </summary>
        public void ExecuteStart(string[] args)
        {
            OnStart(args);
        }

        public void ExecuteCustomCommand(Int32 command)
        {
            OnCustomCommand(command);
        }

        public void ExecuteStop()
        {
            OnStop();
        }

        /// <summary>
        /// Returns true only on Windows, and only when the parent process is named services
        /// (compared case-insensitively), which is the Service Control Manager's process. Any other
        /// parent, or no parent found, gives false.
        /// </summary>
        static private Boolean IsWindowsService()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return false;
            }

            var parentProcess = Obrotro.Xaxd.Utils.Windows.Process.GetParentProcess();
            if (parentProcess == null)
            {
                return false;
            }

            return String.Equals("services", parentProcess.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This method is called when the service gets a request to start. 
        /// </summary>
        protected override void OnStart(string[] args)
        {
            DebuggerSupport.WaitForDebuggerAttached();
            // Extra start time is requested only when a debugger is attached and the process runs
            // under the Service Control Manager; 600000 ms is ten minutes.
            if (Debugger.IsAttached && IsWindowsService())
            {
                // The time window to attach a debugger to Windows services is 30 seconds in 20H2!
                RequestAdditionalTime(600000);
            }

            using (_traceModule.TraceEntryExit(new TC(), $"{nameof(CdfCaptureService)}.OnStart"))
            {
                try
                {
                    // Note: _siteId might be reset by AppSettings.
                    if (!Enum.TryParse<SiteIds>(ConfigurationManager.AppSettings["Site"], /*ignoreCase*/ true, out _siteId))
                    {
                        // TryParse returns false for a missing (null) setting or an unknown name,
                        // so an absent Site key yields All. Numeric strings still parse, even when
                        // they match no named member.
                        _siteId = SiteIds.All;
                    }

                    // Only CSSDev gets an EtlSession; every other site, including All, gets a
                    // CsvSession.
                    _captureSession =
                        (_siteId == SiteIds.CSSDev) ? (ICaptureSession)new CaptureSessions.EtlSession(this, _traceModule) :
                        /* Else */                    (ICaptureSession)new CaptureSessions.CsvSession(this, _traceModule);

                    // The callback passed to the session's OnStart creates the entry/exit tracker,
                    // and the session decides when to invoke it.
                    _captureSession.OnStart(() =>
                    {
                        _entryExitTracker = _traceModule.TraceEntryExit(new TC(), "\"{0}\" (Process Id={1}) running as: \"{2}\" on machine: \"{3}\"", typeof(Program).Assembly.Location, System.Diagnostics.Process.GetCurrentProcess().Id, System.Security.Principal.WindowsIdentity.GetCurrent().Name, Environment.MachineName);
                    });
                }

                catch (Exception e)
                {
                    _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnStart - Error: {{0}}", e);
                    // Rethrowing makes the start fail, so the CDF switch below never runs after a
                    // session error.
                    throw;
                }
            }

            try
            {
                // Switching to CDF logging happens only after the session has started without
                // error, and not in a console run, which keeps its private log. A failure here is
                // traced and rethrown, so the start fails.
                if (!Program.UserInteractive)
                    Log.UseCdf();
            }
            catch (Exception ex)
            {
                _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnStart - Error: {{0}}", ex);
                throw;
            }
        }

        protected override void OnCustomCommand(Int32 command)
        {
            // The raw command number is cast to ServiceCommands only for the trace, so an
            // undefined value prints as its number.
            using (_traceModule.TraceEntryExit(new TC(), $"{nameof(CdfCaptureService.OnCustomCommand)}({{0}})", (ServiceCommands)command))
            {
                try
                {
                    if ((ServiceCommands)command == ServiceCommands.CustomApplyConfig)
                    {
                        _traceModule.TraceInformation(new TC(), $"{nameof(CdfCaptureService)}.OnCustomCommand - ApplyConfig is starting");
                    }

                    // Values with no matching case pass through the switch and do nothing, but
                    // they still reach the finally that signals the event.
                    ServiceCommand = (ServiceCommands)command;

                    switch (ServiceCommand)
                    {
                        case ServiceCommands.CustomFlushLog:
                        {
                            FlushCommand();
                            break;
                        }

                        case ServiceCommands.CustomRotateLog:
                        {
                            RotateCommand();
                            break;
                        }

                        case ServiceCommands.CustomApplyConfig:
                        {
                            ApplyConfigCommand();
                            break;
                        }

                        case ServiceCommands.CustomStopService:
                        {
                            StopCommand();
                            break;
                        }
                    }
                }

                // NoThrow
                catch (Exception e)
                {
                    // Command failures are traced and swallowed so the service keeps running; the
                    // inner catch also swallows failures of the trace itself.
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnCustomCommand - Error: {{0}}", e);
                    }
                    catch { }
                }

                finally
                {
                    try
                    {
                        // OpenExisting throws when no sender has created the event, and the catch
                        // below traces that. Modify rights are enough to call Set.
                        using (var customCommandEvent = EventWaitHandle.OpenExisting(CustomCommandEventName, System.Security.AccessControl.EventWaitHandleRights.Modify))
                        {
                            customCommandEvent.Set();
                        }
                    }

                    // NoThrow
                    catch (Exception e)
                    {
                       try
                        {
                            _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnCustomCommand - Error: {{0}}", e);
                        }
                        catch { }
                    }

                    finally
                    {
                        // Reset after the event step so ServiceCommand returns to 0 even when
                        // signalling fails.
                        ServiceCommand = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Returns quietly when the session cannot flush. Otherwise it times the session flush and
        /// then also flushes the private log.
        /// </summary>
        private void FlushCommand()
        {
            if (!CaptureSession.CanFlush)
            {
                return;
            }

            _traceModule.TraceInformation(new TC(), $"{nameof(CdfCaptureService)}.FlushCommand...");
            using (_traceModule.TracePerformance(new TC(), $"{nameof(CdfCaptureService)}.FlushCommand - Took: {{Elapsed}}"))
            {
                CaptureSession.Flush();
            }

            Log.FlushPrivateLog();
        }

        /// <summary>
        /// Same pattern as FlushCommand: a capability check, a timed session call, then a private
        /// log flush.
        /// </summary>
        private void RotateCommand()
        {
            if (!CaptureSession.CanRotate)
            {
                return;
            }

            _traceModule.TraceInformation(new TC(), $"{nameof(CdfCaptureService)}.RotateCommand...");
            using (_traceModule.TracePerformance(new TC(), $"{nameof(CdfCaptureService)}.RotateCommand - Took: {{{{Elapsed}}}}"))
            {
                CaptureSession.Rotate();
            }

            Log.FlushPrivateLog();
        }

        /// <summary>
        /// Runs ApplyConfig with isOwner false between a move to the private log and a move back to
        /// CDF. If ApplyConfig throws, the move back is skipped and the exception reaches
        /// OnCustomCommand's handler.
        /// </summary>
        private void ApplyConfigCommand()
        {
            if (!CaptureSession.CanApplyConfig)
            {
                return;
            }

            _traceModule.TraceInformation(new TC(), $"{nameof(CdfCaptureService)}.ApplyConfigCommand...");
            using (_traceModule.TracePerformance(new TC(), $"{nameof(CdfCaptureService)}.ApplyConfigCommand - Took: {{{{Elapsed}}}}"))
            {
                try
                {
                    // Logging moves to the private log while the session reapplies its
                    // configuration and returns to CDF afterwards (a console run stays on its
                    // private log). Either switch may fail without stopping the reapply.
                    Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Tracing.Log.UsePrivateLog();
                }

                // NoThrow
                catch (Exception e)
                {
                    _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.ApplyConfigCommand - Error: {{0}}", e);
                }

                CaptureSession.ApplyConfig(/*isOwner*/false);

                try
                {
                    if (!Program.UserInteractive)
                        CaptureSessions.Tracing.Log.UseCdf();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.ApplyConfigCommand - Error: {{0}}", e);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Stops the session, releases the trace provider, and then asks for the service named by
        /// ComponentInstaller.ServiceName to be stopped with a 30 second timeout.
        /// </summary>
        public void StopCommand()
        {
            if (!CaptureSession.CanStop)
            {
                return;
            }

            _traceModule.TraceInformation(new TC(), $"{nameof(CdfCaptureService)}.StopCommand...");
            using (_traceModule.TracePerformance(new TC(), $"{nameof(CdfCaptureService)}.StopCommand - Took: {{{{Elapsed}}}}"))
            {
                CaptureSession.Stop();
            }

            Log.FlushPrivateLog();
            // DisposeLogger also moves Log to the private log, which the flush in the catch below
            // writes out.
            DisposeLogger();

            try
            {
                Services.StopService(ComponentInstaller.ServiceName, TimeSpan.FromSeconds(30));
            } 

            // NoThrow
            catch (Exception e)
            {
                try
                {
                    // When the stop request throws, the error is traced unless running in debug
                    // mode, the private log is flushed and the current process is killed. Any
                    // failure during these steps is swallowed.
                    if (!ServiceCommandLine.Instance.IsDebug)
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.{nameof(StopCommand)} - Failed to stop service. Will kill process. Error: {{0}}.", e);
                    }

                    Log.FlushPrivateLog();
                    System.Diagnostics.Process.GetCurrentProcess().Kill();
                }

                // NoThrow
                catch
                {}
            }
        }

        /// <summary>
        /// This method is called when the service gets a request to stop. Error and unhandled exception handling are a
        /// concern here.
        /// </summary>
        protected override void OnStop()
        {
            // DisposeLogger runs first, releasing the trace provider and moving Log to the private
            // log before the session is stopped.
            DisposeLogger();
            using (_traceModule.TraceEntryExit(new TC(), $"{nameof(CdfCaptureService)}.OnStop"))
            {
                try
                {
                    // Each step has its own try, so a failing session stop does not prevent the
                    // tracker from being disposed.
                    CaptureSession.OnStop();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnStop - Error: {{0}}", e);
                    }
                    catch { }
                }

                try
                {
                    DisposeEntryExitTracker();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.OnStop - Error: {{0}}", e);
                    }
                    catch { }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only when disposing; base.Dispose runs in both cases.
            if (disposing)
            {
                try
                {
                    DisposeSession();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.Dispose - Error: {{0}}", e);
                    }
                    catch {}
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Both steps swallow every exception, so StopCommand and OnStop can call this without
        /// failing.
        /// </summary>
        private void DisposeLogger()
        {
            try
            {
                ((IDisposable)_traceModule.TraceProvider)?.Dispose();
            }

            // NoThrow
            catch { }

            try
            {
                CaptureSessions.Tracing.Log.UsePrivateLog();
            }

            // NoThrow
            catch { }
        }

        /// <summary>
        /// Releases the session, the components container and the entry/exit tracker, each in its
        /// own try so one failure does not skip the others.
        /// </summary>
        private void DisposeSession()
        {
            if (CaptureSession != null)
            {
                // Interlocked.Exchange takes the session and leaves null in one step, so only one
                // caller disposes it. The cast throws if the session is not IDisposable, and that
                // is traced below.
                try
                {
                    ((IDisposable)Interlocked.Exchange(ref _captureSession, null))?.Dispose();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.{nameof(DisposeSession)} - Error: {{0}}", e);
                    }
                    catch {}
                }
            }

            try
            {
                if (components != null)
                {
                    Interlocked.Exchange(ref components, null)?.Dispose();
                }
            }

            // NoThrow
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.Dispose - Error: {{0}}", e);
                }
                catch {}
            }

            try
            {
                DisposeEntryExitTracker();
            }

            // NoThrow
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.Dispose - Error: {{0}}", e);
                }
                catch {}
            }
        }

        /// <summary>
        /// The field is exchanged to null before disposal, so a later call, such as from
        /// DisposeSession after OnStop, finds null and does nothing.
        /// </summary>
        private void DisposeEntryExitTracker()
        {
            if (_entryExitTracker != null)
            {
                try
                {
                    Interlocked.Exchange(ref _entryExitTracker, null)?.Dispose();
                }

                // NoThrow
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError(new TC(), $"{nameof(CdfCaptureService)}.{nameof(DisposeEntryExitTracker)} - Error: {{0}}", e);
                    }
                    catch {}
                }
            }
        }
    }
}
