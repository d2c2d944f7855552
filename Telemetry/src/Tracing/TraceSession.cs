/*
 * Abstract base for a named Windows ETW session that logs to files managed by an AotTraceCache. A
 * subclass supplies the enabled check, the provider list and the _aotTraceCache instance, which
 * must exist before StartCollection runs. StartCollection applies the cache settings and cleans
 * old files. Then, on a pool thread, it stops any session already using the name, starts a
 * file-backed session and enables each provider. GetLogFiles restarts the session before listing
 * recent files, and OnEnableChanged starts or stops collection when the enabled state changes.
 */
using System;
using System.Security.Principal;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Telemetry.Tracing
{
    public abstract class TraceSession
    {
        protected bool _isListenerEnabled;
        /// <summary>
        /// Taken only by GetLogFiles, around the file listing.
        /// </summary>
        private readonly object _syncObject = new object();
        private readonly string _sessionName;
        /// <summary>
        /// Handle from StartTrace; zero until a session has started.
        /// </summary>
        private ulong _sessionHandle;
        private EventTracePropertiesWrapper _wrapper;
        private Task _collectionTask;
        protected AotTraceCache _aotTraceCache;

        protected TraceSession(string sessionName, bool isListenerEnabled)
        {
            this._sessionName = sessionName;
            this._isListenerEnabled = isListenerEnabled;
        }

        protected abstract bool GetAndSetListenerEnabled();

        protected abstract AotProvider[] GetProviders();

        public void StartCollection()
        {
            try
            {
                // A false result starts nothing and leaves the cache untouched.
                if (!this.GetAndSetListenerEnabled())
                {
                    return;
                }

                this._aotTraceCache.SetConfigurations();
                this._aotTraceCache.CleanTraceFiles();

                // Session setup runs on the thread pool; StopCollection waits for this task before
                // stopping the session.
                this._collectionTask = Task.Run(() =>
                            {
                                this.StartSession();
                            });
            }
            catch (Exception e)
            {
                TraceLogging.Error("Trace Session " + this._sessionName + " StartCollection: exception : " + e.Message);
            }
        }

        private void StartSession()
        {
            try
            {
                this.InitSession();
                this.EnableProviders(this.GetProviders());
                TraceLogging.Info("Trace Session " + this._sessionName + " StartSession: End");
            }
            catch (Exception e)
            {
                TraceLogging.Error("Trace Session " + this._sessionName + " StartSession: exception : " + e.Message);
            }
        }

        /// <summary>
        /// Set EventTrace Properties
        /// </summary>
        private void SetEventTraceProperties()
        {
            this._wrapper.LoggerName = this._sessionName;
            this._wrapper.LogFileName = this._aotTraceCache.GetNewFileNameWithPath();
            this._wrapper.MaximumFileSizeInMB = this._aotTraceCache.MaxTraceSizeInMB;
        }

        /// <summary>
        /// set eventtrace properties and create a session
        /// </summary>
        private void InitSession()
        {
            this._wrapper = new EventTracePropertiesWrapper();

            int error = TraceEventNativeMethods.ControlTrace(0, this._sessionName, this._wrapper.NativePointer, 0);//query session status
            // StartTrace fails for a name already in use, so a live session with this name, for
            // example from an earlier run, is stopped first.
            if (error == 0)
            {
                error = TraceEventNativeMethods.ControlTrace(0, this._sessionName, this._wrapper.NativePointer, 1);//stop opened session
            }

            // Set after the query and stop calls, which share the same properties buffer, so the
            // new file name and size limit are in place for StartTrace.
            SetEventTraceProperties();

            error = TraceEventNativeMethods.StartTrace(out this._sessionHandle, this._sessionName, this._wrapper.NativePointer);
            // A non-zero status is only logged; providers are still enabled against the handle
            // that was returned.
            TraceLogging.Info("InitSession: Start Trace Session status = " + error);
        }

        private void EnableProviders(ulong sessionHandle, AotProvider[] providers)
        {
            for (int i = 0; i < providers.Length; i++)
            {
                Guid guidProvider = providers[i].guid;
                // Control code 1 enables the provider at its level with its keyword mask, no
                // match-all keywords, no timeout and no filter parameters.
                int error = TraceEventNativeMethods.EnableTraceEx2(
                                sessionHandle,
                                ref guidProvider,
                                1,
                                providers[i].traceLevel,
                                providers[i].classFlags,
                                0ul,
                                0,
                                IntPtr.Zero);
                // A failure is logged and the loop goes on to the remaining providers.
                if (error != 0)
                {
                    TraceLogging.Error("EnableProviders: status = " + error);
                }
            }
        }

        private void EnableProviders(AotProvider[] providers)
        {
            this.EnableProviders(this._sessionHandle, providers);
        }

        public void StopCollection()
        {
            if (this._collectionTask != null)
            {
                // Waiting first means a pending start has finished and set _sessionHandle before
                // it is used.
                this._collectionTask.Wait();
            }

            if (this._sessionHandle != 0)
            {
                // Stops the session by handle with the same stop code InitSession uses.
                int status = TraceEventNativeMethods.ControlTrace(this._sessionHandle, null, this._wrapper.NativePointer, 1);
                TraceLogging.Debug("StopCollection: Trace session control stop status = " + status);
            }
            TraceLogging.Info("Trace Session " + this._sessionName + " StopCollection: End");
        }

        /// <summary>
        /// Exceptions thrown by StopCollection's wait or native call are caught and logged here;
        /// StartCollection catches its own.
        /// </summary>
        public void RestartCollection()
        {
            try
            {
                this.StopCollection();
                this.StartCollection();
                TraceLogging.Info("Trace Session " + this._sessionName + " RestartCollection: End");
            }
            catch (Exception e)
            {
                TraceLogging.Error("Trace Session " + this._sessionName + " RestartCollection failure: " + e.Message);
            }
        }

        private void FlushTrace()
        {
            // Stopping closes the current log file so it can be listed, and starting again opens a
            // new file.
            this.RestartCollection();
        }

        public System.IO.FileInfo[] GetLogFiles(int traceDuration)
        {
            System.IO.FileInfo[] tracefiles = null;
         
             this.FlushTrace();

            lock (this._syncObject)
            {
                tracefiles = this._aotTraceCache.GetTraceFilesByTime(traceDuration);
            }

            return tracefiles;
        }


        public void OnEnableChanged()
        {
            bool oldVal = this._isListenerEnabled;
            this._isListenerEnabled = this.GetAndSetListenerEnabled();
            // Collection starts or stops only when the state changes; the cache settings below are
            // reapplied in every case.
            if (this._isListenerEnabled != oldVal)
            {
                if (this._isListenerEnabled)
                {
                    this.StartCollection();
                }
                else
                {
                    this.StopCollection();
                }
            }

            this._aotTraceCache.SetConfigurations();
        }
    }
}
