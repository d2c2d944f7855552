/*
 * Gathers real-time trace messages into a bounded concurrent queue and runs two background tasks
 * per session. One task calls the registered start delegate and then idles until cancelled; the
 * other hands the queue to AOTEventsSender. StartCollection starts only when the shared settings
 * enable collection and give an endpoint, and StopCollection calls the stop delegate, cancels and
 * waits for both tasks, and disposes the token source. The host has to assign StartRealTimeFunc
 * and StopRealTimeFunc before starting or stopping. RealTimeAoTMsg is the all-string message
 * record the queue carries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Telemetry.Tracing
{
    public class RealTimeAoTMsg
    {
        public string TimeStamp;
        public string Source;
        public string Message;
        public string Level;
        public string Module;
        public string ProcessName;
        public string ProcessId;
        public string Thread;
        public string Cpu;
        public string SessionId;
        public string Class;

        public override string ToString()
        {
            return $"TimeStamp: {TimeStamp}, Source: {Source} Message: {Message}, Level: {Level}, Module: {Module}, ProcessName: {ProcessName}, ProcessId: {ProcessId}, Thread: {Thread}, Cpu: {Cpu}, SessionId: {SessionId}, Class: {Class}";
        }

        /// <summary>
        /// Field values are JSON-escaped before they are inserted.
        /// </summary>
        public string ToJson()
        {
            // Every field is always emitted as a JSON string, so a null field becomes an empty
            // string value.
            return $"{{\"TimeStamp\":\"{EscapeJson(TimeStamp)}\",\"Source\":\"{EscapeJson(Source)}\",\"Message\":\"{EscapeJson(Message)}\",\"Level\":\"{EscapeJson(Level)}\",\"Module\":\"{EscapeJson(Module)}\",\"ProcessName\":\"{EscapeJson(ProcessName)}\",\"ProcessId\":\"{EscapeJson(ProcessId)}\",\"Thread\":\"{EscapeJson(Thread)}\",\"Cpu\":\"{EscapeJson(Cpu)}\",\"SessionId\":\"{EscapeJson(SessionId)}\",\"Class\":\"{EscapeJson(Class)}\"}}";
        }

        private static string EscapeJson(string s)
        {
            // JsonConvert.ToString quotes as well as escapes; the template already has the quotes.
            string quoted = JsonConvert.ToString(s ?? string.Empty);
            // Strips the outer quote characters: for the input He said "hi", JsonConvert returns
            // "He said \"hi\"" and this keeps He said \"hi\".
            return quoted.Substring(1, quoted.Length - 2);
        }
    }

    public class RealTimeAOTTraceSession
    {
        protected bool _isRealTimeAOTEnabled;
        private CancellationTokenSource _cancellationTokenSource;
        private Task _collectionTask;
        private Task _eventsSendTask;
        private readonly ConcurrentQueue<RealTimeAoTMsg> _bufferQueue;
        private readonly AOTEventsSender _aotEventsSender;
        /// <summary>
        /// Set on a successful start and cleared by StopCollection; both methods return early based
        /// on it.
        /// </summary>
        public bool isSessionStarted = false;
        public delegate void StartRealTimeAoT();
        public delegate void StopRealTimeAoT();
        public StartRealTimeAoT StartRealTimeFunc;
        public StopRealTimeAoT StopRealTimeFunc;

        /// <summary>
        /// Shared instance; the constructor is also public, so other instances can exist.
        /// </summary>
        public static readonly RealTimeAOTTraceSession instance = new RealTimeAOTTraceSession();

        private string _role;

        public void AddMsgToQueue(RealTimeAoTMsg msg)
        {
            // Null or empty messages are dropped before any conversion.
            if (string.IsNullOrEmpty(msg.Message))
            {
                return;
            }
            msg.TimeStamp = Utils.ConvertToUtc(msg.TimeStamp);
            // Discards the oldest message to make room; with one producer the count peaks at
            // 10001.
            if (_bufferQueue.Count > 10000)
            {
                TraceLogging.Warning("Buffer queue is full, removing the first element");
                _bufferQueue.TryDequeue(out RealTimeAoTMsg _);
            }
            _bufferQueue.Enqueue(msg);
        }

        public RealTimeAOTTraceSession()
        {
            _bufferQueue = new ConcurrentQueue<RealTimeAoTMsg>();
            // _role is still null here; StartCollection passes the real role through updateRole.
            this._aotEventsSender = new AOTEventsSender(_bufferQueue, _role);
        }

        public void StartCollection(string role)
        {
            this._role = role;
            // The role reaches the sender even when a session is already running.
            _aotEventsSender.updateRole(this._role);

            if (isSessionStarted)
            {
                TraceLogging.Info("StartCollection: already started");
                return;
            }
            TraceLogging.Warning("StartCollection: Begin");
            try
            {
                if (!RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled || string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint))
                {
                    TraceLogging.Info("StartCollection: RealTimeAOT is not enabled or AotDataStoreEndpoint is empty");
                    return;
                }

                this.StopCollection();
                _cancellationTokenSource = new CancellationTokenSource();

                // Both tasks share one token, so the single Cancel in StopCollection ends both.
                this._collectionTask = Task.Run(() =>
                {
                    StartSession(_cancellationTokenSource.Token);
                });

                this._eventsSendTask = Task.Run(() =>
                {
                    return StartSendEvents(_cancellationTokenSource.Token);
                });
                // Set once both tasks are queued, not when they succeed; start-up failures inside
                // the tasks are only logged.
                isSessionStarted = true;
            }
            catch (Exception e)
            {
                TraceLogging.Error("StartCollection: exception : " + e);
            }
        }

        private async Task StartSendEvents(CancellationToken cancellationToken)
        {
            try
            {
                TraceLogging.Warning("StartSendEvents: Begin");
                // Runs until ProcessQueue returns; a TaskCanceledException is logged as a normal
                // stop.
                await _aotEventsSender.ProcessQueue(cancellationToken);
                TraceLogging.Info("StartSendEvents: End");
            }
            catch (TaskCanceledException)
            {
                TraceLogging.Info("StartSendEvents: canceled by request.");
            }
            catch (Exception e)
            {
                TraceLogging.Error("StartSendEvents: exception : " + e);
            }
        }

        private void StartSession(CancellationToken cancellationToken)
        {
            try
            {
                TraceLogging.Info("StartSession: Begin");
                // Any exception, including one from an unassigned delegate, is caught below and
                // logged at Info level, and the task ends.
                StartRealTimeFunc();
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Polls once a second, so the task ends up to about a second after
                    // cancellation.
                    Thread.Sleep(1000);
                }
                TraceLogging.Info("StartSession: End");
                isSessionStarted = true;
            }
            catch (Exception e)
            {
                TraceLogging.Info("StartSession: exception : " + e);
            }
        }

        public void StopCollection()
        {
            if (!isSessionStarted)
            {
                TraceLogging.Warning("StopCollection: already stopped");
                return;
            }
            TraceLogging.Warning("StopCollection: Begin");
            // Cleared before the stop work, so a repeated call returns early.
            isSessionStarted = false;
            try
            {
                // The stop delegate runs before cancellation, while the session task is still
                // polling.
                StopRealTimeFunc();

                _cancellationTokenSource?.Cancel();

                if (_collectionTask != null)
                {
                    try
                    {
                        // Wait wraps a task failure in AggregateException; only the first inner
                        // message is logged.
                        _collectionTask.Wait();
                    }
                    catch (AggregateException ex)
                    {
                        TraceLogging.Error("An exception occurred while waiting for the collection task to complete: " + ex.InnerException.Message);
                    }
                }
                if (_eventsSendTask != null)
                {
                    try
                    {
                        _eventsSendTask.Wait();
                    }
                    catch (AggregateException ex)
                    {
                        TraceLogging.Error("An exception occurred while waiting for the events send task to complete: " + ex.InnerException.Message);
                    }
                }

                TraceLogging.Info("etw session stoped");

            }
            catch (Exception e)
            {
                TraceLogging.Error("StopCollection: exception : " + e);
            }
            finally
            {
                // Disposed even if stopping failed; StartCollection creates a fresh token source
                // for each start.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
                isSessionStarted = false;
                TraceLogging.Info("StopCollection: End");
            }
        }
    }
}
