/*
 * Runs one real-time ETW session on a dedicated background thread, enabling each provider from the
 * supplied map and passing parsed events to a replaceable handler. Start builds the object and
 * launches the thread. The thread creates a session named after the process, applies buffer and
 * flush settings from app settings, then blocks in Process until the session is disposed. Dispose
 * calls Stop, which sets a flag, disposes the session to end Process, and joins the thread. The
 * flag covers a Stop that arrives before the session exists. Handler exceptions are caught and
 * logged so one failing event does not end the capture.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils
{
    class EtwCapture : IDisposable
    {
        /// <summary>
        /// Read on the capture thread for every event, and the setter can swap it while capture
        /// runs.
        /// </summary>
        private IEtwTraceEventHandler _traceEventHandler;
        private Thread _captureThread;
        /// <summary>
        /// Shared by reference with the caller. It is read when enabling providers and by
        /// HasModuleName.
        /// </summary>
        private readonly Dictionary<string, TraceProviderInfo> _traceProviderInfosByName;
        /// <summary>
        /// Swapped through Interlocked.Exchange by both the capture thread and Stop, so whichever
        /// side takes it out disposes it.
        /// </summary>
        private TraceEventSession _traceEventSession;
        private readonly TraceModule _traceModule;
        private readonly bool _dockerEtwEnabled;
        /// <summary>
        /// Set to 1 by Stop. It is an int so it can be used with Interlocked and Volatile.
        /// </summary>
        private int _stopRequested;

        public IEtwTraceEventHandler TraceEventHandler
        {
            get
            {
                return _traceEventHandler;
            }
            set
            {
                _traceEventHandler = value;
            }
        }

        /// <summary>
        /// Lookup uses the key comparer of the map passed to Start.
        /// </summary>
        public bool HasModuleName(string moduleName)
        {
            return _traceProviderInfosByName.ContainsKey(moduleName);
        }

        public static EtwCapture Start(IEtwTraceEventHandler traceRecordHandler, TraceModule traceModule, Dictionary<string, TraceProviderInfo> traceProviderInfosByName, bool dockerEtwEnabled)
        {
            if (traceRecordHandler == null)
                throw new ArgumentNullException("traceRecordHandler");

            var capture = new EtwCapture(traceRecordHandler, traceModule, traceProviderInfosByName, dockerEtwEnabled);
            // If starting the thread throws, the half-built object is disposed, errors from
            // dispose are swallowed, and the original exception is rethrown.
            try
            {
                capture.InternalStart();
                return capture;
            }
            catch
            {
                try { capture.Dispose(); } catch { }
                throw;
            }
        }

        private EtwCapture(IEtwTraceEventHandler traceRecordHandler, TraceModule traceModule, Dictionary<string, TraceProviderInfo> traceProviderInfosByName, bool dockerEtwEnabled)
        {
            _dockerEtwEnabled = dockerEtwEnabled;
            _traceEventHandler = traceRecordHandler;
            _traceProviderInfosByName = traceProviderInfosByName;
            _traceModule = traceModule ?? throw new ArgumentNullException("traceModule");
        }

        private void InternalStart()
        {
            _captureThread = new Thread(CaptureThread);
            // Runs as a background thread, so it does not keep the process alive. Errors inside it
            // are logged and never reach Start.
            _captureThread.IsBackground = true;
            _captureThread.Name = "EtwCaptureThread";
            _captureThread.Start();
        }

        private void CaptureThread()
        {
            try
            {
                // The session name is also used to open the event source and to set the flush
                // interval below.
                var sessionName = GetDefaultSessionName();
                // Published before the stop check, so a concurrent Stop can find the session and
                // dispose it.
                Interlocked.Exchange(ref _traceEventSession, new TraceEventSession(sessionName, null)
                {
                    StopOnDispose = true
                });
                // Handles a Stop that ran before the session was published. The exchange means
                // only one side disposes it.
                if (Volatile.Read(ref _stopRequested) != 0)
                {
                    Interlocked.Exchange(ref _traceEventSession, null)?.Dispose();
                    return;
                }

                // QuantumSize - configurable; the bigger the value, the less frequent the disk syncs
                int bufferQuantumKB;
                // A setting that is missing, not a number or below 1 keeps the session's default.
                // Example: "0" or "abc" keeps it, while "64" sets 64 KB.
                if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.BufferQuantumKB"], out bufferQuantumKB) || bufferQuantumKB < 1)
                    bufferQuantumKB = _traceEventSession.BufferQuantumKB; // Keep the default
                _traceModule.TraceInformation("EtwCapture.CaptureThread - BufferQuantumKB = {0}", bufferQuantumKB);
                // Assigned only when it differs, so the default is left untouched.
                if (bufferQuantumKB != _traceEventSession.BufferQuantumKB)
                    _traceEventSession.BufferQuantumKB = bufferQuantumKB;

                int bufferSizeMB;
                if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.BufferSizeMB"], out bufferSizeMB) || bufferSizeMB < 1)
                    bufferSizeMB = _traceEventSession.BufferSizeMB; // Keep the default
                _traceModule.TraceInformation("EtwCapture.CaptureThread - BufferSizeMB = {0}", bufferSizeMB);
                if (bufferSizeMB != _traceEventSession.BufferSizeMB)
                    _traceEventSession.BufferSizeMB = bufferSizeMB;

                // Opens the live session by name. Parsers attached here receive events once
                // Process runs.
                using (var etwTraceEventSource = new ETWTraceEventSource(sessionName, TraceEventSourceType.Session))
                {
                    var cdfNetTraceEventParser = new TraceEventParsers.CdfNetTraceEventParser(etwTraceEventSource, _traceModule);
                    cdfNetTraceEventParser.CdfRecord += HandleCdfNetTraceEvent;

                    // Parse Docker ETW events. If running inside a container, it provides its own ETW source. Otherwise, it gets events from dockerd on the host.
                    TraceEventParsers.DockerEtwEventParser dockerEtwEventParser = null;
                    if (_dockerEtwEnabled)
                    {
                        dockerEtwEventParser = new TraceEventParsers.DockerEtwEventParser(etwTraceEventSource, _traceModule);
                        dockerEtwEventParser.CdfRecord += HandleDockerTraceEvent;
                    }

                    DynamicTraceEventParser dynamicTraceEventParser = null;
                    try
                    {
                        dynamicTraceEventParser = new DynamicTraceEventParser(etwTraceEventSource);
                        dynamicTraceEventParser.All += HandleDynamicTraceEvent;

                        // Enable the captures
                        foreach (var traceProviderInfo in _traceProviderInfosByName.Values)
                        {
                            // A failed enable is logged and skipped, so the remaining providers
                            // still get enabled.
                            try
                            {
                                // Class is cast to uint before widening to ulong, so the keyword
                                // mask stays within the low 32 bits.
                                _traceEventSession.EnableProvider(traceProviderInfo.Guid, (TraceEventLevel)traceProviderInfo.Level, (ulong)(uint)traceProviderInfo.Class);
                            }
                            catch (Exception ex)
                            {
                                _traceModule.TraceError("Enable provider failed with invalid provider GUID: {0} - Error: {1}", traceProviderInfo, ex);
                            }
                        }

                        int flushInterval;
                        // An unparsable value falls back to 3600. Unlike the buffer settings, no
                        // lower bound is checked.
                        if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.FlushInterval"], out flushInterval))
                            flushInterval = 3600;
                        _traceModule.TraceInformation("EtwCapture.CaptureThread - FlushInterval = {0}", flushInterval);

                        try
                        {
                            Obrotro.Diagnostics.Tracing.CdfCapture.SetFlushInterval(sessionName, flushInterval);
                        }
                        catch (Exception ex)
                        {
                            try { _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", ex); }
                            catch { }
                            // Don't kill the Cdf capture service for this, just log.
                        }

                        etwTraceEventSource.Process(); // Blocking Call - breaks out when the session is disposed
                    }
                    finally
                    {
                        // Handlers are detached in finally, so they are unsubscribed even when
                        // Process throws, before the source is disposed.
                        if (cdfNetTraceEventParser != null)
                        {
                            try { cdfNetTraceEventParser.CdfRecord -= HandleCdfNetTraceEvent; }
                            catch (Exception ex) { try { _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", ex); } catch { } }
                        }
                        if (dockerEtwEventParser != null)
                        {
                            try { dockerEtwEventParser.CdfRecord -= HandleDockerTraceEvent; }
                            catch (Exception ex) { try { _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", ex); } catch { } }
                        }
                        if (dynamicTraceEventParser != null)
                        {
                            try { dynamicTraceEventParser.All -= HandleDynamicTraceEvent; }
                            catch (Exception ex) { try { _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", ex); } catch { } }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Can't do much. This should work. Unless caller of Start didn't call Dispose/Join!
                try { _traceModule.TraceError("EtwCapture.CaptureThread - Error: {0}", ex); }
                catch { }
            }
        }

        /// <summary>
        /// Handler exceptions are logged and swallowed so they do not unwind Process and end the
        /// capture.
        /// </summary>
        private void HandleCdfNetTraceEvent(TraceEvents.CdfNetTraceEvent data)
        {
            try
            {
                _traceEventHandler.OnHandleTraceEvent(data);
            }
            catch (Exception ex)
            {
                try { _traceModule.TraceError("EtwCapture.HandleCdfNetTraceEvent - Error: {0}", ex); }
                catch { }
            }
        }

        private void HandleDockerTraceEvent(TraceEvents.DockerTraceEvent data)
        {
            try
            {
                _traceEventHandler.OnHandleTraceEvent(data);
            }
            catch (Exception ex)
            {
                try { _traceModule.TraceError("EtwCapture.HandleDockerEtw - Error: {0}", ex); }
                catch { }
            }
        }

        /// <summary>
        /// Events from the dynamic parser go to the same handler, except the skipped ones below.
        /// </summary>
        private void HandleDynamicTraceEvent(TraceEvent data)
        {
            try
            {
                // Skip events with ID 0xFFFE and kernel system trace events
                if ((uint)data.ID != 0xFFFE && data.ProviderName != "MSNT_SystemTrace")
                    _traceEventHandler.OnHandleTraceEvent(data);
            }
            catch (Exception ex)
            {
                try { _traceModule.TraceError("EtwCapture.HandleDynamicTraceEvent - Error: {0}", ex); }
                catch { }
            }
        }

        /// <summary>
        /// Example: "Foo.vshost.exe" gives "Foo", and "Foo.exe" also gives "Foo". Any other name is
        /// used unchanged.
        /// </summary>
        private static string GetDefaultSessionName()
        {
            string processName = AppDomain.CurrentDomain.FriendlyName;
            if (processName.EndsWith(".vshost.exe", StringComparison.OrdinalIgnoreCase))
                processName = processName.Substring(0, processName.Length - ".vshost.exe".Length);
            else if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                processName = processName.Substring(0, processName.Length - ".exe".Length);
            return processName;
        }

        /// <summary>
        /// Needs the session created by the capture thread. The field is null after Stop, or before
        /// the thread has created it.
        /// </summary>
        public void Flush()
        {
            _traceEventSession.Flush();
            Obrotro.Diagnostics.Tracing.CdfCapture.Flush(_traceEventSession.SessionName);
        }

        #region Destructor, Disposers and Stopper

        public void Dispose()
        {
            try { Dispose(true); }
            finally { GC.SuppressFinalize(this); }
        }
        /// <summary>
        /// The finalizer path does nothing, because Stop works on managed objects.
        /// </summary>
        ~EtwCapture() { Dispose(false); }
        protected virtual void Dispose(bool disposing /* true: safe to free managed & unmanaged resources, false: only free unmanaged resources */)
        {
            if (disposing)
                Stop();
        }

        private void Stop()
        {
            try
            {
                // Set first, so a capture thread that has not yet published its session disposes
                // it itself.
                Interlocked.Exchange(ref _stopRequested, 1);
                if (_traceEventSession != null)
                    Interlocked.Exchange(ref _traceEventSession, null)?.Dispose(); // Interrupts the blocking ETWTraceEventSource.Process()

                // Join waits for Process to return and the handlers to be detached. Exchanging the
                // field to null makes repeated Stop calls do nothing.
                if (_captureThread != null)
                    Interlocked.Exchange(ref _captureThread, null)?.Join();
            }
            catch (Exception e)
            {
                // Stop errors are only logged, so Dispose does not throw from here.
                _traceModule.TraceError("EtwCapture.Stop - Error: {0}", e);
            }
        }
        #endregion
    }
}
