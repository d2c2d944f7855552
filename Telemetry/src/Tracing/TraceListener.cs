/*
 * Runs a background trace collection service. At start it waits for any interrupting process's
 * mutex, then starts the WPP and HDX trace sessions, sets up real-time AOT collection from
 * PowerShell-reported STF configuration and registry settings, and opens a named pipe. Pipe
 * clients use it to fetch collected log files, pause or resume WPP collection, and switch
 * real-time upload on or off. WPP collection stays paused while a named mutex held by another
 * process, or the CDFControlSessionName trace session, is active; background mutex-wait threads
 * and a one-minute timer restart it once the last holder is gone. Real-time settings live in the
 * RealtimeAOTCollectSettings singleton, which pipe requests, registry monitors and an hourly
 * PowerShell poll all rewrite before re-evaluating which real-time collectors run. Start must run
 * before any request arrives, because HandleRequest sends through the pipe server that Start
 * creates.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.Cis.Utils.Registry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceModel.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Management.Automation;

namespace Telemetry.Tracing
{
    /// <summary>
    /// Implements IRunnable through Start and Stop and IInterruptable through Interrupt; all pipe,
    /// registry and timer callbacks land on the private handlers below and may run on other
    /// threads.
    /// </summary>
    public class TraceListener : IRunnable, IInterruptable
    {
        private readonly WppTraceSession _wppTraceSession = new WppTraceSession("Obrotro Telemetry", isListenerEnabled: true);
        /// <summary>
        /// Interrupting mutexes currently being waited on, keyed by name; WPP collection is only
        /// resumed by a mutex-wait thread when this dictionary becomes empty, so one entry per name
        /// is kept and duplicates are rejected by TryAdd.
        /// </summary>
        private readonly ConcurrentDictionary<string, Mutex> mutexDict = new ConcurrentDictionary<string, Mutex>();
        /// <summary>
        /// Mutex names checked at start-up even when no pipe client asked for them; a held mutex
        /// here blocks Start until it is released.
        /// </summary>
        private readonly List<string> wellknownMutexNames = new List<string>() { "Global\\CDFControlInterruptAoTMutex" };
        /// <summary>
        /// Created lazily by startResumeWppCollectionTimer and reused afterwards, so its Elapsed
        /// handler is attached exactly once.
        /// </summary>
        private System.Timers.Timer resumeWppCollectionTimer;
        /// <summary>
        /// Interval in milliseconds for System.Timers.Timer, so the CDFControlSessionName session
        /// is polled once every 60 seconds.
        /// </summary>
        private const int RESUME_COLLECTION_TIMER_INTERVAL = 60000;
        private const string CDFControlSessionName = "CDFCONTROL_TRACE_SESSION";
        private readonly HDXTraceSession _hdxTraceSession = new HDXTraceSession("Obrotro HDX Telemetry", isListenerEnabled: true);

        /// <summary>
        /// Static, so it is shared by every TraceListener instance; FetchStoreResults disposes it
        /// on failure, which ends the hourly poll.
        /// </summary>
        private static System.Threading.Timer retrieveSTFConfigureTimer;

        private NamedPipeWrapper.PipeServer<TelemetryServiceMessageTypes> _PipeServer;
        /// <summary>
        /// Watches the whole policies tree only until the AOT policy key appears;
        /// OnVDAPoliciesRegistryTreeChanged then replaces it with realtimeAOTCollectValueMonitor
        /// and sets this back to null.
        /// </summary>
        private RegistryTreeChange vdaPoliciesRegistryTreeChange = null;
        private RegistryValueMonitor realtimeAOTCollectValueMonitor = null;

        /// <summary>
        /// Start AOT trace collection with event trace session
        /// </summary>
        public void Start()
        {
            TraceLogging.Info("Start TraceListener");
            // Runs synchronously and blocks while a well-known mutex is held, so HDX collection,
            // real-time setup and the pipe server below do not start until that mutex is released.
            checkMutexAndStartWppCollection();
            StartHDXCollection();
            CheckAndStartRealTimeAOTTraceSession();
            // Opened last, so a client request can only arrive after both trace sessions and the
            // real-time settings have been set up.
            StartPipeServer();
        }

        /// <summary>
        /// Stop and delete the event trace session
        /// </summary>
        public void Stop()   
        {
            TraceLogging.Info("Stop TraceListener");
            StopPipeServer();
            StopWppCollection();
            StopHDXCollection();
            StopVDAPoliciesRegistryTreeChangeMonitor();
            StopRealtimeAOTRegistryValueMonitor();
            StopRealTimeAOTTraceSession();
        }
        
        /// <summary>
        /// Asks each trace session to re-read its enable state; neither call touches the mutex
        /// dictionary, timers or real-time collectors.
        /// </summary>
        public void Interrupt()
        {
            OnWppEnableChanged();
            OnHDXEnableChanged();
        }
        
        private void OnWppEnableChanged()
        {
            _wppTraceSession.OnEnableChanged();
        }
        
        private void OnHDXEnableChanged()
        {
            _hdxTraceSession.OnEnableChanged();
        }

        private void StartPipeServer()
        {
            TraceLogging.Info("Start PipeServer " + Configuration.Current.AotProcessNamedPipeName);
            // Reassigns _PipeServer on every call; HandleRequest always replies through whatever
            // instance this field holds.
            _PipeServer = new NamedPipeWrapper.PipeServer<TelemetryServiceMessageTypes>(Configuration.Current.AotProcessNamedPipeName, PipeDirection.InOut);
            _PipeServer.MessageReceived += HandleRequest;
            _PipeServer.Start();
        }

        private void StopPipeServer()
        {
            if (_PipeServer != null)
            {
                _PipeServer.Stop();
            }
        }

        /// <summary>
        /// Dispatches one pipe message by type, deserializes the matching request, and sends the
        /// matching response type back; unknown types are only logged and get no reply.
        /// </summary>
        private void HandleRequest(object sender, NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes> evtArg)
        {
            switch (evtArg.MessageType)
            {
                case TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq:
                    {
                        TraceLogging.Info("Handle GetAOTTraceReq from the pipline client");
                        var req = NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<GetAOTTraceReq>(evtArg.GetMessage());
                        GetAOTTraceRsp resp = null;
                        //Run as client of the Pipe
                        _PipeServer.ServerStream.RunAsClient(() =>
                        {
                            resp = CollectAot(req.duration);
                        });
                        // If CollectAot threw inside the delegate, resp is still null here and a
                        // null response is what gets sent.
                        _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeGetAOTTraceRsp, resp);

                    }
                    break;

                case TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq:
                    {
                        TraceLogging.Info("Handle InterruptAOTTraceReq from the pipline client");
                        var req = NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<InterruptAOTTraceReq>(evtArg.GetMessage());
                        // An empty MutexName pauses WPP collection until the CDFControlSessionName
                        // session ends; a non-empty name pauses it until that named mutex is
                        // released.
                        var resp = interruptAndWaitMutex(req.MutexName);
                        _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceRsp, resp);
                    }
                    break;

                case TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq:
                    {
                        TraceLogging.Info("Handle ResumeAOTTraceReq from the pipline client");
                        var req = NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<ResumeAOTTraceReq>(evtArg.GetMessage());
                        // Restarts WPP collection at once, regardless of any mutex still in
                        // mutexDict or a running resume timer, and reports whether
                        // StartWppCollection threw.
                        var resp = new ResumeAOTTraceRsp(ResumeWppCollection());
                        _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceRsp, resp);
                    }
                    break;
               
                //real-time collect    
                case TelemetryServiceMessageTypes.MsgTypeEnableAOTUploadReq:      
                    {
                        var req = NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<EnableAOTUploadReq>(evtArg.GetMessage());
                        var resp = enableAOTUploadToDirector(req);
                        _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeEnableAOTUploadRsp, resp);
                    }
                    break;
                case TelemetryServiceMessageTypes.MsgTypeDisableAOTUploadReq:  
                    {
                        TraceLogging.Info("Handle DisableAOTUploadReq from the pipline client");
                        var req = NamedPipeWrapper.MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<DisableAOTUploadReq>(evtArg.GetMessage());
                        var resp = disableAOTUploadToDirector();
                        _PipeServer.Send(TelemetryServiceMessageTypes.MsgTypeDisableAOTUploadRsp, resp);
                    }
                    break;
                default:
                    {
                        TraceLogging.Info("Handle UnknownAOTReq from the pipline client");
                    }
                    break;
            }
        }

        /// <summary>
        /// Stores the endpoint and role from the request in the shared settings with the enabled
        /// flag set, then re-evaluates which real-time collectors run. The response reports success
        /// once the settings are stored, even if the following restart step throws.
        /// </summary>
        private EnableAOTUploadRsp enableAOTUploadToDirector(EnableAOTUploadReq reqEnableAOTUpload)
        {
            bool enableSuccess = false;
            try
            {
                TraceLogging.Warning("Got EnableAOTUploadReq: " + reqEnableAOTUpload.AotDataStoreEndpoint + " Role: " + reqEnableAOTUpload.Role);
                RealtimeAOTCollectSettings.UpdateRealtimeAOTCollectSettingsFromPSCmd(true, reqEnableAOTUpload.AotDataStoreEndpoint, reqEnableAOTUpload.Role);

                enableSuccess = true;
                StartOrStopRealTimeAOTTraceSession();
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"EnableAOTUploadReq Error: {ex}");
            }

            return new EnableAOTUploadRsp(enableSuccess);
        }

        /// <summary>
        /// Clears the real-time settings and re-evaluates the collectors; unlike the enable path,
        /// success is only reported when StartOrStopRealTimeAOTTraceSession also completes.
        /// </summary>
        private DisableAOTUploadRsp disableAOTUploadToDirector()
        {
            bool disableSuccess = false;
            try
            {
                TraceLogging.Info("DisableAOTUploadReq");
                RealtimeAOTCollectSettings.DisableRealtimeAOTCollectSettingsFromPSCmd();
                StartOrStopRealTimeAOTTraceSession();
                disableSuccess = true;
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"DisableAOTUploadRsp Error: {ex}");
            }

            return new DisableAOTUploadRsp(disableSuccess);
        }


        //return the success flag
        private InterruptAOTTraceRsp interruptAndWaitMutex(string mutexName)
        {
            bool result = false;
            try
            {
                // A null name is not treated as empty; it reaches Mutex.TryOpenExisting, whose
                // exception lands in the catch below and yields false.
                if (mutexName == "" || checkMutexAndResumeWppCollection(mutexName))
                {
                    StopWppCollection();
                    result = true;
                }
                if (mutexName == "")
                {
                    startResumeWppCollectionTimer();
                }
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"InterruptAndWaitMutex Error: {ex}");
            }

            return new InterruptAOTTraceRsp(result);
        }

        /// <summary>
        /// Opens the named mutex and, if it is new to mutexDict, starts a thread that blocks until
        /// the mutex is released and then resumes collection. It returns true without waiting,
        /// which lets the caller stop collection right away.
        /// </summary>
        private bool checkMutexAndResumeWppCollection(string mutexName)
        {
            Mutex _activeMutex;
            if (!Mutex.TryOpenExisting(mutexName, out _activeMutex))
            {
                TraceLogging.Info($"Mutex does not exsit with name: {mutexName}");
                return false;
            }

            // Returning false on a duplicate keeps only one waiting thread per mutex name, so the
            // first thread's removal is the one that can empty the dictionary.
            if (!mutexDict.TryAdd(mutexName, _activeMutex))
            {
                TraceLogging.Info($"Mutex list contains the name: {mutexName}");
                return false;
            }
            
            // The caller must not block on the mutex, so a dedicated thread waits for the release
            // and the pipe response can be sent immediately.
            new Thread(() =>
            {
                //Lock while the interrupting CDFControl process or UploadCDFController is alive
                mutexSafeWait(_activeMutex, "Resume Wpp collection");
                mutexDict.TryRemove(mutexName, out _);
                mutexSafeClose(_activeMutex, "Resume Wpp collection");

                // With several interrupting mutexes, for example "A" and "B", releasing "A" leaves
                // a count of 1 and nothing happens; only the thread for the last released mutex
                // resumes collection.
                if (mutexDict.Count == 0)
                {
                    TraceLogging.Info($"Resume Wpp collection for the last released mutex: {mutexName}");
                    ResumeWppCollection();
                }
            }).Start();

            return true;
        }

        /// <summary>
        /// Starts the polling timer if it is not already running; calling this again while it runs
        /// does not restart the 60-second interval.
        /// </summary>
        private void startResumeWppCollectionTimer()
        {
            if(resumeWppCollectionTimer == null)
            {
                resumeWppCollectionTimer = new System.Timers.Timer(RESUME_COLLECTION_TIMER_INTERVAL);
                resumeWppCollectionTimer.Elapsed += ResumeWppCollectionTimer_Elapsed;
            }
            if (resumeWppCollectionTimer.Enabled) { return; }
            resumeWppCollectionTimer.Start();
            TraceLogging.Info("Resume Wpp Collection Timer started");
        }

        /// <summary>
        /// Safe to call before the timer was ever created; it returns without doing anything in
        /// that case.
        /// </summary>
        private void stopResumeWppCollectionTimer()
        {
            if (resumeWppCollectionTimer == null || !resumeWppCollectionTimer.Enabled) { return; }
            resumeWppCollectionTimer.Stop();
            TraceLogging.Info("Resume Wpp Collection Timer stopped");
        }

        /// <summary>
        /// Runs on a thread-pool thread every interval (AutoReset defaults to true) and keeps
        /// polling until the CDFControlSessionName session no longer exists. It then stops itself
        /// and resumes WPP collection.
        /// </summary>
        private void ResumeWppCollectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!isTraceSessionExist(CDFControlSessionName))
            {
                // Stopped before resuming so a slow restart cannot overlap the next tick;
                // ResumeWppCollection also stops it, which is harmless because
                // stopResumeWppCollectionTimer returns early once the timer is disabled.
                resumeWppCollectionTimer.Stop();
                TraceLogging.Info("Resume Wpp Collection Timer stopped and resume collection when CDFControl trace session closed");
                ResumeWppCollection();
            }
        }

        /// <summary>
        /// Treats a zero return from ControlTrace, the Win32 success code, as meaning a session
        /// with that name exists; any error code counts as no session.
        /// </summary>
        private bool isTraceSessionExist(string sessionName)
        {
            try
            {
                // Provides the properties buffer that ControlTrace requires as its output
                // argument; its contents are not read afterwards.
                EventTracePropertiesWrapper eventTracePropertiesWrapper = new EventTracePropertiesWrapper();
                return TraceEventNativeMethods.ControlTrace(0UL, sessionName, eventTracePropertiesWrapper.NativePointer, 0U) == 0;
            }
            catch (TypeLoadException ex)
            {
                // No ETW on this system (DllNotFoundException or EntryPointNotFoundException), so no such session.
                TraceLogging.Error($"Query trace session {sessionName} failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Shared resume path for the pipe request, the mutex-wait thread and the timer. It cancels
        /// any pending timer first so collection is not started a second time, and reports false
        /// instead of throwing when StartWppCollection fails.
        /// </summary>
        private bool ResumeWppCollection()
        {
            stopResumeWppCollectionTimer();
            try
            {
                StartWppCollection();
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Resume Wpp Collection Exception: {ex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks until the mutex can be acquired and never throws. An AbandonedMutexException
        /// means the holder exited without releasing it, which is logged and then treated the same
        /// as a normal release.
        /// </summary>
        private void mutexSafeWait(Mutex mutex, string caller)
        {
            try
            {
                mutex.WaitOne();
            }
            catch (AbandonedMutexException ex)
            {
                TraceLogging.Error($"{caller} wait mutex raised AbandonedMutexException: {ex}");
            }
            catch (ObjectDisposedException ex)
            {
                TraceLogging.Error($"{caller} wait mutex raised ObjectDisposedException: {ex}");
            }
            catch (InvalidOperationException ex)
            {
                TraceLogging.Error($"{caller} wait mutex raised InvalidOperationException: {ex}");
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"{caller} wait mutex raised UnkownException: {ex}");
            }
        }

        /// <summary>
        /// Closes the local handle; closing never throws out of this method, so callers can
        /// continue with dictionary cleanup and the resume check.
        /// </summary>
        private void mutexSafeClose(Mutex mutex, string caller)
        {
            try
            {
                mutex.Close();
            }
            catch(Exception ex)
            {
                TraceLogging.Error($"{caller} close Mutex Exception: {ex}");
            }
        }

        /// <summary>
        /// Start-up path that adds the well-known mutexes to mutexDict, waits for each tracked
        /// mutex in turn, and starts WPP collection only when none remain. Even then, a running
        /// CDFControlSessionName session defers the start to the resume timer.
        /// </summary>
        private void checkMutexAndStartWppCollection()
        {
            TraceLogging.Info("Start Wpp collection check active mutex");

            //add wellknown mutex into dictionary
            foreach (var mutexName in wellknownMutexNames)
            {
                if(mutexDict.ContainsKey(mutexName))
                {
                    TraceLogging.Info($"Mutex list contains the name: {mutexName}");
                }
                Mutex _activeMutex;
                // A well-known mutex that does not exist is simply skipped; its absence means no
                // interrupting process is running.
                if (!Mutex.TryOpenExisting(mutexName, out _activeMutex))
                {
                    TraceLogging.Info($"Mutex is not exsit with name: {mutexName}");
                }
                else if(!mutexDict.TryAdd(mutexName, _activeMutex))
                {
                    TraceLogging.Info($"Mutex list contains the redundant name: {mutexName}");
                    // The duplicate handle opened by this loop is closed here because mutexDict
                    // already holds one for the same name.
                    mutexSafeClose(_activeMutex, "Start Wpp collection");
                }
            }

            // Iterates over a snapshot of the keys, because entries are removed inside the loop
            // and a mutex-wait thread may remove others concurrently.
            foreach (var mutexName in mutexDict.Keys.ToList())
            {
                // Re-checks membership because a background thread from
                // checkMutexAndResumeWppCollection may have removed this name after the snapshot
                // was taken.
                if(mutexDict.ContainsKey(mutexName))
                {
                    var mutex = mutexDict[mutexName];
                    // Blocks the calling thread, which is Start, until the interrupting process
                    // releases the mutex.
                    mutexSafeWait(mutex, "Start Wpp collection");
                    mutexDict.TryRemove(mutexName, out mutex);
                    mutexSafeClose(mutex, "Start Wpp collection");
                }
            }

            // If entries are still present, for example added by a pipe request during the waits,
            // collection is not started here; the thread for the last released mutex starts it
            // instead.
            if (mutexDict.Count == 0){
                if (isTraceSessionExist(CDFControlSessionName))
                {
                    TraceLogging.Info("Delay start Wpp collection when CDFControl trace session exist");
                    startResumeWppCollectionTimer();
                    return;
                }
                TraceLogging.Info("Start Wpp collection without any active mutex");
                StartWppCollection();
            }
        }

        private void StartWppCollection()
        {
            _wppTraceSession.StartCollection();
        }

        private void StopWppCollection()
        {
            _wppTraceSession.StopCollection();
        }

        private void RestartWppCollection()
        {
            _wppTraceSession.RestartCollection();
        }

        private void StartHDXCollection()
        {
            _hdxTraceSession.StartCollection();
        }

        private void StopHDXCollection()
        {
            _hdxTraceSession.StopCollection();
        }


        /// <summary>
        /// Logs the STF configuration and rewrites each file entry in place into a wildcard
        /// pattern. Callers pass the same object on to RealTimeAOTTraceForSTF, so the rewritten
        /// list is what collection uses. Null input only logs; empty LogServer or Stores only warns
        /// and leaves the object unchanged.
        /// </summary>
        public static void RecordSTFConfigutation(LogServerStores logServerStores)
        {
            if (logServerStores == null)
            {
                TraceLogging.Info("No data received from PowerShell.");
                return;
            }

            if (string.IsNullOrEmpty(logServerStores.LogServer) || logServerStores.Stores == null || logServerStores.Stores.Count == 0)
            {
                TraceLogging.Warning("LogServer or Stores is empty in the received data.");
            }
            else
            {
                TraceLogging.Warning("Received StoreFront AOT configuration:");
                TraceLogging.Warning("LogServer: " + logServerStores.LogServer);
                foreach (var store in logServerStores.Stores)
                {
                    TraceLogging.Warning("  StoreName: " + store.StoreName);
                    TraceLogging.Warning("  FileList:");
                    for (int i = 0; i < store.FileList.Count; ++i)
                    {
                        var filePath = store.FileList[i];
                        // The greedy first group takes everything up to the last dot that has no
                        // slash or backslash after it, and the second group is that final
                        // extension.
                        string pattern = @"(.*)(\.[^\\/]+)$";
                        // Entries that already contain "*." are left alone. Otherwise
                        // "C:\Logs\app.log" becomes "C:\Logs\app*.log", and a name with no dot in
                        // its last segment does not match, so it is left unchanged.
                        if (!Regex.IsMatch(filePath, @"\*\."))
                        {
                            // replace .* with *.*
                            filePath = Regex.Replace(filePath, pattern, "$1*$2");
                            store.FileList[i] = filePath;
                        }
                        TraceLogging.Warning("    " + filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Detect the StoreFront configuration and the AOT registry settings,
        /// then start real-time AOT collection for the configured roles.
        /// </summary>
        private void CheckAndStartRealTimeAOTTraceSession()
        {
            TraceLogging.Info("Start StoreFront Configuration Detection.");

            // Launches an external PowerShell process synchronously, so Start waits for it to
            // exit.
            var result = FetchStoreResults();

            if (result != null)
            {
                // A usable STF configuration turns real-time collection on and overrides the
                // endpoint with its LogServer, which may itself be null.
                RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = true;
                RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint = result.LogServer;
                RecordSTFConfigutation(result);
            }
            else
            {
                // With no STF configuration, the flag is kept only when no role is set; when a
                // role is present it is forced to false until the registry read below may set it
                // again.
                RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role) ? RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled : false;
                TraceLogging.Info("The StoreFront AOT configuration is empty at begining. And AOT enable flag is " + RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled.ToString());
            }

            // Passes a null result through when nothing was found; the second argument is false
            // here and true in DealWithOneRole.
            RealTimeAOTTraceForSTF.instance.StartCollection(result, false);
            StartSTFRetrieveTimer();

            // Reads registry settings after the STF values above, so matching registry values
            // overwrite them, and subscribes to later changes.
            CheckRegistryValue();

            // All three of flag, endpoint and role must be set; otherwise role-based collection is
            // skipped, although the STF collector and hourly timer started above keep running.
            if (!RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled || string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint) || String.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role))
            {
                TraceLogging.Info("The AOT registry settings are not exist or empty...");
                return;
            }

            // The role setting is a comma-separated list; each piece must parse as a Role name,
            // for example "DDC,WVDA" yields two entries, and unknown pieces are logged and
            // skipped.
            foreach (var singleRole in RealtimeAOTCollectSettings.Instance.Role.Split(','))
            {
                Role telemetryRole;
                if (Enum.TryParse(singleRole, out telemetryRole))
                {
                    if (telemetryRole == Role.DDC || 
                        telemetryRole == Role.WVDA)
                    {
                        DealWithDDCorVDA(singleRole);
                    }
                    else
                    {
                        TraceLogging.Info("The role is not exist in the enum or not supported yet.: " + singleRole);
                    }
                }
                else
                {
                    TraceLogging.Info("The role is not exist in the enum: " + singleRole); 
                }
            }
        }

        /// <summary>
        /// Prefers the local AOT key when both of its values exist; otherwise it falls back to the
        /// policy key. It then picks the monitor that fits, watching individual policy values when
        /// the policy key exists, or the parent policies tree so the key's creation is noticed.
        /// </summary>
        private void CheckRegistryValue()
        {
            if (RegistryHelpers.IsRegistryPathExist("HKLM:SOFTWARE\\Obrotro\\Telemetry\\AOT"))
            {
                TraceLogging.Info("Local registry path for AOT settings exists, reading local registry settings.");
                // Each path uses the "path[value]" form to test for a single named value under the
                // key.
                if (!RegistryHelpers.IsRegistryKeyExist(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[AotDataStoreEndpoint]") 
                    || !RegistryHelpers.IsRegistryKeyExist(@"HKLM:SOFTWARE\Obrotro\Telemetry\AOT[EnableAotDataCollection]"))
                {
                    TraceLogging.Info("Local registry key for AOT settings does not exist, check policy registry settings.");
                    if (RegistryHelpers.IsRegistryPathExist("HKLM:SOFTWARE\\Policies\\Obrotro\\AOT"))
                    {
                        TraceLogging.Info("Policy registry path for AOT settings exists, reading policy registry settings.");
                        RealtimeAOTCollectSettings.SetRealtimeAOTCollectSettingsFromPolicyRegistry();
                    }
                }
                else
                {
                    RealtimeAOTCollectSettings.SetRealtimeAOTCollectSettingsFromLocalRegistry();
                }
            }

            //Subscribe Change Notification for AOT registry.
            if (RegistryHelpers.IsRegistryPathExist("HKLM:SOFTWARE\\Policies\\Obrotro\\AOT"))
            {
                TraceLogging.Info("Policy registry path for AOT settings exists, monitor new changes");
                StartRealtimeAOTRegistryValueMonitor();
            }
            else
            {
                //Subscribe Change Notification for Obrotro registry to see if Policies\Obrotro\AOT is being created
                TraceLogging.Info("Policy registry path for AOT settings does not exist, start to monitor VDA policies registry tree change.");
                StartVDAPoliciesRegistryTreeChangeMonitor();
            }
        }


        /// <summary>
        /// Repeats the STF detection from CheckAndStartRealTimeAOTTraceSession every hour on a
        /// thread-pool thread, with the first run one hour after start. Each call replaces the
        /// static field with a new timer.
        /// </summary>
        private static void StartSTFRetrieveTimer()
        {
            retrieveSTFConfigureTimer = new System.Threading.Timer(_ =>
            {
                var result = FetchStoreResults();

                if (result != null)
                {
                    RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = true;
                    RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint = result.LogServer;
                    RecordSTFConfigutation(result);
                }
                else
                {
                    RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled = string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role) ? RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled : false;
                    TraceLogging.Info("The StoreFront AOT configuration is empty. And AOT enable flag is " + RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled.ToString());
                }

                // Called on every tick, even when nothing was found, so the STF collector always
                // receives the latest configuration or null.
                RealTimeAOTTraceForSTF.instance.StartCollection(result, false);

            }, null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
        }

        /// <summary>
        /// Runs the STF diagnostics cmdlet in a separate powershell.exe with JSON output and
        /// returns the parsed result. It returns null for empty output, unparseable JSON, or any
        /// launch error; a launch error also disposes the hourly timer, so polling stops for the
        /// rest of the process lifetime.
        /// </summary>
        private static LogServerStores FetchStoreResults()
        {
            try
            {
                string command = "Get-STFDiagnosticsLogServerData | ConvertTo-Json -Compress";
                TraceLogging.Info("Starting external PowerShell process for Get-STFDiagnosticsLogServerData. Command: " + command);
                
                var psi = new ProcessStartInfo
                {
                    FileName = @"powershell.exe",
                    Arguments = $"-NoProfile -Command \"{command}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                string output;
                string error;
                int exitCode = -1;
                using (var proc = Process.Start(psi))
                {
                    TraceLogging.Info("PowerShell process started. Waiting for output...");
                    // Stderr is drained asynchronously while stdout is read to the end, so neither
                    // redirected pipe can fill up and stall the child process.
                    var errorTask = proc.StandardError.ReadToEndAsync();
                    output = proc.StandardOutput.ReadToEnd();
                    error = errorTask.Result;
                    proc.WaitForExit();
                    // The exit code is only logged; a non-zero exit still proceeds to parse
                    // whatever stdout contained.
                    exitCode = proc.ExitCode;
                    TraceLogging.Info($"PowerShell process exited with code {exitCode}.");
                }
                
                // Error text alone is not a failure; output is still parsed when stdout also has
                // content.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    TraceLogging.Warning("Get-STFDiagnosticsLogServerData PowerShell error: " + error);
                }

                if (string.IsNullOrWhiteSpace(output))
                {
                    TraceLogging.Warning("Get-STFDiagnosticsLogServerData returned no output.");
                    return null;
                }

                // The log copy is capped at 500 characters; the full output is still parsed below.
                TraceLogging.Info("Get-STFDiagnosticsLogServerData PowerShell output: " + output.Substring(0, Math.Min(output.Length, 500)) + (output.Length > 500 ? "... (truncated)" : ""));

                LogServerStores logServerStores = ParseLogServerStoresFromJson(output);

                if (logServerStores == null)
                {
                    TraceLogging.Warning("Parsed PowerShell JSON output is null or invalid.");
                }
                else
                {
                    TraceLogging.Info("Successfully parsed PowerShell output and constructed LogServerStores object.");
                }
                return logServerStores;
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Exception happened when fetching StoreFront AOT configuration via external PowerShell. Returning empty list and stop timer: {ex}");
                retrieveSTFConfigureTimer?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Accepts either a single JSON object or an array, taking the first element of an array.
        /// An empty array yields null, and a missing LogServer leaves that property null.
        /// </summary>
        private static LogServerStores ParseLogServerStoresFromJson(string output)
        {
            try
            {
                JToken root = JToken.Parse(output);

                JToken resultObj = root.Type == JTokenType.Array ? ((JArray)root).First : root;

                if (resultObj == null) return null;

                return new LogServerStores
                {
                    LogServer = resultObj["LogServer"]?.ToString(),
                    Stores = ParseStores(resultObj["Stores"])
                };
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Error parsing PowerShell JSON output: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Returns an empty list rather than null when Stores is missing or not an array; each
        /// element becomes one entry, which is null when ParseStore rejects it.
        /// </summary>
        private static List<StoreInfo> ParseStores(JToken storesToken)
        {
            var stores = new List<StoreInfo>();

            if (storesToken == null || storesToken.Type != JTokenType.Array)
                return stores;

            foreach (var storeToken in (JArray)storesToken)
            {
                stores.Add(ParseStore(storeToken));
            }

            return stores;
        }

        /// <summary>
        /// Returns null for a missing or non-object store and otherwise reads only StoreName and
        /// FileList; a missing StoreName stays null, and FileList always becomes a list.
        /// </summary>
        private static StoreInfo ParseStore(JToken store)
        {
            TraceLogging.Info($"Parsing store: {store}");
            if (store == null || store.Type != JTokenType.Object)
            {
                TraceLogging.Warning("Store is null or not an object.");
                return null;
            }
            
            if (!(store is JObject))
            {
                //convert store to JObject
                TraceLogging.Debug($"Converting store to JObject via PSObject.");
                try
                {
                    store = JObject.FromObject(store);
                }
                catch (Exception ex)
                {
                    TraceLogging.Error($"Failed to convert store to JObject: {ex}");
                    return null;
                }
            }

            return new StoreInfo
            {
                StoreName = store["StoreName"]?.ToString(),
                FileList = ParseFileList(store["FileList"])
            };
        }

        /// <summary>
        /// Always returns a list, never null. An array keeps only its string elements, and a single
        /// string is scanned for Windows paths; any other token type gives an empty list.
        /// </summary>
        private static List<string> ParseFileList(JToken fileListToken)
        {
            var files = new List<string>();

            if (fileListToken == null) return files;

            if (fileListToken.Type == JTokenType.Array)
            {
                    foreach (var file in fileListToken)
                    {
                        if (file.Type == JTokenType.String)
                        {
                            TraceLogging.Info($"Adding file from array: {file}");
                            files.Add(file.ToString());
                        }
                    }
            }
            else if (fileListToken.Type == JTokenType.String)
            {
                string rawStr = fileListToken.ToString();  // the raw string with escaped characters
                TraceLogging.Info($"Raw file list string: {rawStr}");

                // Matches an uppercase drive letter, colon and backslash, optional folders, then a
                // final name ending in a dot and an extension of letters, digits or "*". For
                // example "C:\Logs\a.log;D:\x\*.txt" yields "C:\Logs\a.log" and "D:\x\*.txt",
                // because a colon cannot appear inside a match.
                var matches = Regex.Matches(rawStr, @"[A-Z]:\\(?:[^:<>\""\r\n]+?\\)*[^:<>\""\r\n]+\.[a-zA-Z0-9*]+");

                foreach (var match in matches)
                {
                    var filePath = match.ToString();
                    TraceLogging.Info($"Parsed file from string: {filePath}");
                    files.Add(filePath);
                }

                if (matches.Count == 0)
                {
                    TraceLogging.Warning($"No file paths extracted from: {rawStr}");
                }
            }
            else
            {
                TraceLogging.Warning($"Unexpected FileList format: {fileListToken}");
            }
            return files;
        }


        /// <summary>
        /// Watches the whole policies tree because the AOT policy key does not exist yet; a start
        /// failure is only logged, leaving the field set but the monitor not running.
        /// </summary>
        private void StartVDAPoliciesRegistryTreeChangeMonitor()
        {
            try
            {
                vdaPoliciesRegistryTreeChange = new RegistryTreeChange("HKEY_LOCAL_MACHINE", @"SOFTWARE\Policies\Obrotro", OnVDAPoliciesRegistryTreeChanged);
                vdaPoliciesRegistryTreeChange.Start();
            }catch (Exception ex)
            {
                TraceLogging.Info($"Exception happened when StartVDAPoliciesRegistryTreeChangeMonitor: {ex}");
            }
        }

        /// <summary>
        /// Tree-change callback that waits for the AOT policy key to appear, loads its values,
        /// re-evaluates collection and then switches to the narrower value monitor. Until the key
        /// exists, every change in the tree only logs and monitoring continues.
        /// </summary>
        private void OnVDAPoliciesRegistryTreeChanged()
        {
            TraceLogging.Info("VDA policies registry tree changed.");
            try
            {
                //check if AOT registry exists
                if (RegistryHelpers.IsRegistryPathExist(@"HKLM:SOFTWARE\Policies\Obrotro\AOT"))
                {
                    //retry 3 times to read the registry settings in case the AOT setting value is not written yet
                    int retryCount = 3;
                    // The body runs at most four times, with retryCount at 3, 2, 1 and then 0
                    // before the test fails, sleeping 200 ms before each read; it leaves early
                    // once the endpoint value exists.
                    do
                    {
                        System.Threading.Thread.Sleep(200);
                        TraceLogging.Info("Trying to read AOT registry settings, retry count: " + (3 - retryCount + 1));
                        RealtimeAOTCollectSettings.SetRealtimeAOTCollectSettingsFromPolicyRegistry();
                        if (RegistryHelpers.IsRegistryKeyExist(@"HKLM:SOFTWARE\Policies\Obrotro\AOT[AotDataStoreEndpoint]")) { break; }
                    } while (retryCount-- > 0);

                    // Runs even when all reads came back without an endpoint, so the last settings
                    // read decide which collectors start or stop.
                    StartOrStopRealTimeAOTTraceSession();

                    //change to monitor only the real-time AOT collection registry value for better performance
                    StartRealtimeAOTRegistryValueMonitor();
                    // Stopped only after the value monitor is started, and the field is nulled so
                    // StopVDAPoliciesRegistryTreeChangeMonitor later returns without doing
                    // anything.
                    vdaPoliciesRegistryTreeChange.Stop();
                    vdaPoliciesRegistryTreeChange = null;
                }
                else
                {
                    TraceLogging.Info("The AOT registry settings are not exist or empty, continue to monitor the VDA policies registry tree change.");
                }
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Exception happened when OnVDAPoliciesRegistryTreeChanged: {ex}");
            }
        }

        private void StopVDAPoliciesRegistryTreeChangeMonitor()
        {
            if(vdaPoliciesRegistryTreeChange == null) { return; }
            try
            {
                vdaPoliciesRegistryTreeChange.Stop();
                TraceLogging.Info("The VDA policies registry tree change monitor has been stopped.");
            }
            catch(Exception ex)
            {
                TraceLogging.Error($"Exception happened when stop VDA policies registry tree change monitor: {ex}");
            }
        }

        /// <summary>
        /// Watches the two policy values that drive real-time collection. The monitor object is
        /// assigned before Start, so StopRealtimeAOTRegistryValueMonitor still calls Stop on it
        /// even if Start threw.
        /// </summary>
        private void StartRealtimeAOTRegistryValueMonitor()
        {
            realtimeAOTCollectValueMonitor = new RegistryValueMonitor("HKEY_LOCAL_MACHINE", @"Software\\Policies\\Obrotro\\AOT", new List<string> { "EnableAotDataCollection", "AotDataStoreEndpoint" }, RealtimeAOTRegistrySettingChanged);
            try
            {
                realtimeAOTCollectValueMonitor.Start();
                TraceLogging.Info("The AOT registry value monitor has been started.");
                TraceLogging.Warning(@"DO NOT DELETE Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Obrotro\AOT path after you created it. Otherwise you need to restart aotlistener to make it contine to listen on modifications.");
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Exception happened when starting registry value monitor: {ex}");
            }
        }

        private void StopRealtimeAOTRegistryValueMonitor()
        {
            if(realtimeAOTCollectValueMonitor == null) { return; }
            try
            {
                realtimeAOTCollectValueMonitor.Stop();
                TraceLogging.Info("The AOT registry value monitor has been stopped.");
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Exception happened when stop registry value monitor: {ex}");
            }
        }

        /// <summary>
        /// Any change to either watched value reloads all policy settings, not just the changed
        /// value, and then re-evaluates which collectors run.
        /// </summary>
        private void RealtimeAOTRegistrySettingChanged(object sender, RegistryValueChangedEventArgs e)
        {
            TraceLogging.Info("RealtimeAOTRegistrySettingChanged: " + e.RegistryValueChangeData.ValueName);
            RealtimeAOTCollectSettings.SetRealtimeAOTCollectSettingsFromPolicyRegistry();
            StartOrStopRealTimeAOTTraceSession();
        }

        /// <summary>
        /// Central re-evaluation after a settings change. When disabled, it stops both real-time
        /// collectors. With an empty role, it changes nothing, so collectors already running keep
        /// running. Otherwise it starts collection for each parsable role in the comma-separated
        /// list.
        /// </summary>
        private void StartOrStopRealTimeAOTTraceSession()
        {
            if (!RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled)
            {
                StopRealTimeAOTTraceSession();
                return;
            }

            if (string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.Role))
            {
                TraceLogging.Warning("The Role is empty, do nothing.");
                return;
            }

            foreach (var singleRole in RealtimeAOTCollectSettings.Instance.Role.Split(','))
            {
                Role telemetryRole;
                if (Enum.TryParse(singleRole, out telemetryRole))
                {
                    DealWithOneRole(singleRole, telemetryRole);
                }
                else
                {
                   TraceLogging.Error("The role is not exist in the enum: " + singleRole);
                }
            }
        }

        /// <summary>
        /// DDC and WVDA share one path, StoreFront starts the STF collector with no configuration
        /// object and the second argument true, and any other parsed role is only logged.
        /// </summary>
        private static void DealWithOneRole(string role, Role telemetryRole)
        {
            switch (telemetryRole)
            {
                case Role.DDC:
                case Role.WVDA:
                    DealWithDDCorVDA(role);
                    break;
                case Role.StoreFront:
                    RealTimeAOTTraceForSTF.instance.StartCollection(null, true);
                    break;
                default:
                    TraceLogging.Info("The role is not exist in the enum: " + role);
                    break;
            }
        }

        /// <summary>
        /// Chooses the collection role from the machine itself rather than from the role argument,
        /// which is used only in the error log. IsVDA is checked first, so a "DDC" setting on a
        /// machine detected as a VDA starts WVDA collection, and a machine that is neither starts
        /// nothing.
        /// </summary>
        private static void DealWithDDCorVDA(string role)
        {
            string ddcOrVda = string.Empty;
            if (Utils.IsVDA())
            {
                ddcOrVda = Role.WVDA.ToString();
            }
            else if (Utils.IsDDC())
            {
                ddcOrVda = Role.DDC.ToString();
            }
            else
            {
                TraceLogging.Error("The role passsed : " + role + " doesn't exist in the system, do nothing.");
                return;
            }

            TraceLogging.Warning("Start RealTimeAOTTraceSession for " + ddcOrVda);
            RealTimeAOTTraceSession.instance.StartCollection(ddcOrVda);
        }

        /// <summary>
        /// Stops both real-time collectors together, whichever roles started them.
        /// </summary>
        private void StopRealTimeAOTTraceSession()
        {
            RealTimeAOTTraceForSTF.instance.StopCollection();
            RealTimeAOTTraceSession.instance.StopCollection();
        }


        /// <summary>
        ///  Main logic of collecting logs for both WPP and HDX
        ///     1.Collect WPP logs and HDX logs
        ///     2.Combine the two log in result package
        /// </summary>
        /// <param name="traceDuration">Collection duration</param>
        /// <returns>GetAOTTraceRsp</returns>
        public GetAOTTraceRsp CollectAot(int traceDuration)
        {
            // Each source stays null when its lookup did not run or threw, which the merge below
            // uses to decide what to return.
            FileInfo[] wppLogFilesWithinTimePeriod = null;
            FileInfo[] hdxLogFilesWithinTimePeriod = null;
            FileInfo[] collectedLogFilesWithinTimePeriod = null;
            List<TraceItem> fetchedMappingList = new List<TraceItem>();
            List<TraceItem> fetchedTracePoints = new List<TraceItem>();

            try
            {
                ACLChecker aclChecker = new ACLChecker();
                // Runs under the pipe client's identity when called from HandleRequest, so access
                // is checked against that caller; a refusal is thrown and caught below, leaving
                // both file arrays null.
                if (!aclChecker.AllowAccess(System.Security.Principal.WindowsIdentity.GetCurrent()))
                {
                    throw new SecurityAccessDeniedException("ACL check fails, skip collecting");
                }

                //get wpp log
                wppLogFilesWithinTimePeriod = _wppTraceSession.GetLogFiles(traceDuration);

                //get hdx log
                hdxLogFilesWithinTimePeriod = _hdxTraceSession.GetLogFiles(traceDuration);

            }
            catch (Exception ex)
            {
                TraceLogging.Error($"CollectAot exception: {ex}");
            }

            // Merges whichever sources succeeded, WPP files first. For example 3 WPP files and 2
            // HDX files give an array of 5; if both sources failed, the response carries a null
            // file array.
            if (wppLogFilesWithinTimePeriod != null && hdxLogFilesWithinTimePeriod != null)
            {
                //combine two collection results
                collectedLogFilesWithinTimePeriod = wppLogFilesWithinTimePeriod.Concat(hdxLogFilesWithinTimePeriod).ToArray();
            }
            else if (wppLogFilesWithinTimePeriod != null)
            {
                collectedLogFilesWithinTimePeriod = wppLogFilesWithinTimePeriod;
            }
            else if (hdxLogFilesWithinTimePeriod != null)
            {
                collectedLogFilesWithinTimePeriod = hdxLogFilesWithinTimePeriod;
            }

            return new GetAOTTraceRsp(fetchedTracePoints, fetchedMappingList, collectedLogFilesWithinTimePeriod);
        }
    }
}
