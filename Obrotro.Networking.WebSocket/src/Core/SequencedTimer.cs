/*
 * Runs a repeating asynchronous callback whose delay between runs comes from an
 * IIntervalSequencer, and marks some runs as long-interval runs. ScheduleInAsync arms a run
 * through StaticThreadPoolDeferredScheduler. Each run of InternalDispatchAsync asks the sequencer
 * for the next interval, raises DispatchAsync with the timing details, and arms the following run
 * in its finally block, so the chain keeps itself going until disposal. ThisLock guards the
 * sequencer and the two pending tasks, the delay (m_deferredSchedulerTask) and the dispatch that
 * follows it (m_dispatchTask). Disposal nulls the sequencer, which is what IsDisposed checks, and
 * cancels the pending delay.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Core
{
    public class SequencedTimer : IDisposable
    {
        /// <summary>
        /// MaxInterval is read once here, so a later tick still has a fallback interval if the
        /// sequencer's property throws. A null tcms becomes an empty string before it is passed to
        /// each TC trace context.
        /// </summary>
        public SequencedTimer(IIntervalSequencer intervalSequencer, string tcms = "")
        {
            if (intervalSequencer == null)
            {
                throw new ArgumentNullException(nameof(intervalSequencer));
            }

            m_maxInterval = intervalSequencer.MaxInterval;
            m_intervalSequencer = intervalSequencer;
            m_tcms = tcms ?? string.Empty;
        }

        public event AsyncEventHandler<SequencedTimerEventArgs> DispatchAsync;

        /// <summary>
        /// Raises DispatchAsync through a local copy of the delegate, so a concurrent Dispose that
        /// clears the event cannot null it between the check and the call. Handler exceptions are
        /// logged, unless the timer is already disposed, and are never rethrown, so
        /// InternalDispatchAsync still goes on to arm the next run.
        /// </summary>
        protected virtual async Task OnDispatchAsync(SequencedTimerEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(m_tcms), $"{nameof(SequencedTimer)}.{nameof(OnDispatchAsync)}"))
            {
                var dispatch = DispatchAsync;
                if (dispatch != null)
                {
                    try
                    {
                        await dispatch.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // swallow
                        if (!IsDisposed)
                        {
                            Log.Rpc.TraceError(new TC(m_tcms),
                                $"{nameof(SequencedTimer)}.{nameof(OnDispatchAsync)} - Error: {{0}}", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arms a run after delayBy and returns the task for that dispatch, or a completed task
        /// once disposed. When a pending delay can be cancelled, the new delay replaces it. The
        /// cancelled delay's continuation is NotOnCanceled, so it never calls
        /// InternalDispatchAsync.
        /// </summary>
        public Task ScheduleInAsync(TimeSpan delayBy, bool restartIntervalSequence = true,
            bool runAgainIfCurrentlyRunning = true)
        {
            lock (ThisLock)
            {
                if (IsDisposed)
                {
                    return Task.CompletedTask;
                }

                // TryCancel failing while m_dispatchTask is unfinished means the delay already
                // fired and a dispatch is in progress. m_dispatchTask starts as
                // Task.CompletedTask, so a first call with nothing armed falls through to arming.
                if (!StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask) &&
                    m_dispatchTask.Status < TaskStatus.RanToCompletion)
                {
                    // The current dispatch call is still in progress.
                    if (runAgainIfCurrentlyRunning)
                    {
                        // Retries the whole call once the current dispatch ends. By then that
                        // dispatch has armed its own next run, which the retried TryCancel can
                        // cancel and replace. Unwrap yields the retried call's dispatch task
                        // rather than the outer continuation.
                        return m_dispatchTask.ContinueWith(task => ScheduleInAsync(delayBy, restartIntervalSequence,
                            runAgainIfCurrentlyRunning), CancellationToken.None, TaskContinuationOptions.AttachedToParent,
                            TaskScheduler.Default).Unwrap();
                    }

                    // Without a retry the caller just gets the dispatch that is already running.
                    return m_dispatchTask;
                }

                // Restarting marks now as the start of the long-interval window and resets the
                // sequencer, so the next tick sees IsReset and treats itself as a long-interval
                // run.
                if (restartIntervalSequence)
                {
                    m_longIntervalStart = DateTime.Now;
                    m_intervalSequencer.Reset();
                }

                m_deferredSchedulerTask = StaticThreadPoolDeferredScheduler.Instance.Delay(delayBy);
                m_dispatchTask = m_deferredSchedulerTask.ContinueWith(task => InternalDispatchAsync(),
                    CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default).Unwrap();

                // AsyncState of a scheduler delay task is its work item, which carries the start
                // time logged below.
                IDeferredSchedulerWorkItem workItem = (IDeferredSchedulerWorkItem) m_deferredSchedulerTask.AsyncState;
                Log.Core.TraceInformation(new TC(m_tcms),
                    $"{nameof(SequencedTimer)}.{nameof(ScheduleInAsync)} - Next run in {{0}} (at: {{1}})", delayBy,
                    workItem.StartTime.ToLocalTime());

                return m_dispatchTask;
            }
        }

        /// <summary>
        /// One timer tick. It works out the interval and the long-interval flags, raises
        /// DispatchAsync, then picks the delay for the following tick. The finally block arms that
        /// tick unless the timer has been disposed.
        /// </summary>
        private async Task InternalDispatchAsync()
        {
            using (Log.Core.TraceEntryExit(new TC(m_tcms),
                $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)}"))
            {
                TimeSpan nextInterval;

                // Initially set this to Max Interval (and adjust after calling GetNext below).
                try
                {
                    nextInterval = m_intervalSequencer.MaxInterval;
                }
                catch (Exception ex)
                {
                    // This method has no mechanism to deal with failures or the caller, so just swallow the exceptions.
                    if (IsDisposed)
                    {
                        // This return sits before the try/finally below, so a disposed timer whose
                        // MaxInterval throws arms no further run.
                        return;
                    }

                    Log.Core.TraceError(new TC(m_tcms),
                        $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - Error: {{0}}", ex);
                    nextInterval = m_maxInterval;
                }

                bool isSequenceReset;
                DateTime longIntervalStart;
                TimeSpan timeToNextLongIntervalRun;
                try
                {
                    lock (ThisLock)
                    {
                        if (IsDisposed)
                        {
                            return;
                        }

                        // Since we last ran the task (T1), has there been a reset of the sequence?...
                        isSequenceReset = m_intervalSequencer.IsReset;
                        // IsReset and GetNext are read under the lock because Dispose nulls
                        // m_intervalSequencer under the same lock. Returning above still passes
                        // through the finally, which skips rearming once disposed.
                        nextInterval = m_intervalSequencer.GetNext();
                    }

                    // Now copy out the variables that can be modified.
                    longIntervalStart = m_longIntervalStart;

                    DateTime now = DateTime.Now;
                    TimeSpan elapsed = now - longIntervalStart;

                    // Determine if this is to be considered a long-interval run...
                    bool isLongInterval = isSequenceReset || elapsed + nextInterval >= m_intervalSequencer.MaxInterval;

                    // If it is and there was a delay from the previous long-interval run, determine how long to wait
                    // before checking the ResetDelay value.
                    timeToNextLongIntervalRun = longIntervalStart + m_intervalSequencer.MaxInterval +
                                                m_intervalSequencer.MaxInterval - now;

                    // If it is a long-interval run, reset the LI start time to now.
                    if (isLongInterval)
                    {
                        m_longIntervalStart = now;

                        // The limit is two MaxIntervals after the old window start. With
                        // MaxInterval 60s and a start 100s ago, that is 120s − 100s = 20s, which
                        // is raised here to a full 60s because a new window has just begun at now.
                        // The rounding below then turns, say, 20.3s into 21s.
                        if (timeToNextLongIntervalRun < m_intervalSequencer.MaxInterval)
                        {
                            // Ensure the handler has the opportunity to abort the process as quickly as possible.
                            timeToNextLongIntervalRun = m_intervalSequencer.MaxInterval;
                        }
                    }

                    // Round up to the nearest second because we don't need, and can't really be that precise.
                    timeToNextLongIntervalRun =
                        TimeSpan.FromSeconds(Math.Ceiling(timeToNextLongIntervalRun.TotalSeconds));

                    Log.Core.TraceVerbose(new TC(m_tcms),
                        $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - " +
                        "LongIntervalStart={0}, Elapsed={1}, NextInterval={2}, IsLongInterval={3}, MaxTimeToNextLongIntervalRun={4}",
                        longIntervalStart, elapsed, nextInterval, isLongInterval, timeToNextLongIntervalRun);

                    // On a long-interval run m_longIntervalStart already holds now, while elapsed
                    // was still measured from the old start.
                    SequencedTimerEventArgs eventArgs = new SequencedTimerEventArgs(this, m_longIntervalStart, elapsed,
                        nextInterval, isLongInterval, timeToNextLongIntervalRun);
                    await OnDispatchAsync(eventArgs).ConfigureAwait(false);

                    // A handler's positive ResetDelay only takes effect once the interval has
                    // reached the maximum captured at construction. The return still runs the
                    // finally, which arms the next tick after ResetDelay on a freshly reset
                    // sequence and skips the processing-time adjustment.
                    if (eventArgs.ResetDelay > TimeSpan.Zero && nextInterval >= m_maxInterval)
                    {
                        // This is to reset the sequencer, so overwrite the nextInterval with the DelayValue.
                        nextInterval = eventArgs.ResetDelay;
                        m_intervalSequencer.Reset();
                        Log.Core.TraceVerbose(new TC(m_tcms),
                            $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - " +
                            "Delay reset sequence timer NextInterval={0}",
                            nextInterval);
                        return;
                    }

                    if (isLongInterval)
                    {
                        // Adjust for time spent processing so the timer is running with consistent intervals.
                        TimeSpan processingTime = DateTime.Now - now;
                        // Only long-interval runs subtract handler time, which keeps their start
                        // times on a steady grid. With a 60s interval and 2s of processing, the
                        // next tick is armed 58s out.
                        nextInterval -= processingTime;
                        // Never schedule with a negative delay.
                        if (nextInterval < TimeSpan.Zero)
                        {
                            nextInterval = TimeSpan.Zero;
                        }

                        Log.Core.TraceVerbose(new TC(m_tcms),
                            $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - Adjusted NextInterval={{0}}",
                            nextInterval);
                    }
                }
                catch (Exception ex)
                {
                    // Swallow
                    if (!IsDisposed)
                    {
                        Log.Core.TraceError(new TC(m_tcms),
                            $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - Error: {{0}}",
                            ex);
                    }
                }
                finally
                {
                    // Rearming under ThisLock keeps it from interleaving with ScheduleInAsync or
                    // Dispose. If a step above threw, nextInterval still holds MaxInterval or the
                    // GetNext value, so the chain continues.
                    lock (ThisLock)
                    {
                        if (!IsDisposed)
                        {
                            m_deferredSchedulerTask =
                                StaticThreadPoolDeferredScheduler.Instance.Delay(nextInterval);
                            m_dispatchTask = m_deferredSchedulerTask.ContinueWith(task => InternalDispatchAsync(),
                                CancellationToken.None, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default)
                                .Unwrap();

                            IDeferredSchedulerWorkItem workItem =
                                (IDeferredSchedulerWorkItem) m_deferredSchedulerTask.AsyncState;
                            Log.Core.TraceInformation(new TC(m_tcms),
                                $"{nameof(SequencedTimer)}.{nameof(InternalDispatchAsync)} - Next run in {{0}} (at: {{1}})",
                                nextInterval, workItem.StartTime.ToLocalTime());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposal is signalled only by the sequencer reference becoming null, so every disposed
        /// check reads that reference rather than a separate flag.
        /// </summary>
        public virtual bool IsDisposed => m_intervalSequencer == null;

        public void Dispose()
        {
            try
            {
                Dispose(true);
            }
            finally
            {
                GC.SuppressFinalize(this);
            }
        }

        ~SequencedTimer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Cleanup runs the same way under ThisLock whether called from Dispose or the finalizer.
        /// The sequencer is disposed if it implements IDisposable and is then cleared, which turns
        /// IsDisposed on before the pending tasks are touched.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (ThisLock)
            {
                if (m_intervalSequencer != null)
                {
                    var intervalSequencerDisposable = m_intervalSequencer as IDisposable;
                    if (intervalSequencerDisposable != null)
                    {
                        try
                        {
                            intervalSequencerDisposable.Dispose();
                        }
                        catch (Exception ex)
                        {
                            Log.Rpc.TraceError(new TC(m_tcms),
                                $"{nameof(SequencedTimer)}.{nameof(Dispose)} - Error: {{0}}", ex);
                        }
                    }

                    m_intervalSequencer = null;
                }

                try
                {
                    // m_deferredSchedulerTask stays null until a run is first armed, so a timer
                    // that was never scheduled skips this step.
                    if (m_deferredSchedulerTask != null)
                    {
                        // Always try to cancel the current item.
                        StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_deferredSchedulerTask);
                        // Only a dispatch already in the Running state is waited for,
                        // synchronously and while the lock is held. A dispatch not yet running
                        // finds IsDisposed set when it takes the lock, so it neither raises the
                        // event nor rearms.
                        if (m_dispatchTask.Status == TaskStatus.Running)
                        {
                            try
                            {
                                m_dispatchTask.ConfigureAwait(false).GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                Log.Rpc.TraceError(new TC(m_tcms),
                                    $"{nameof(SequencedTimer)}.{nameof(Dispose)} - Error: {{0}}", ex);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Core.TraceError(new TC(m_tcms),
                        $"{nameof(SequencedTimer)}.{nameof(Dispose)} - Error: {{0}}", ex);
                }

                try
                {
                    // Clearing the event drops every handler, so any later raise has nothing to
                    // call.
                    DispatchAsync = null;
                }
                catch (Exception ex)
                {
                    Log.Core.TraceError(new TC(m_tcms),
                        $"{nameof(SequencedTimer)}.{nameof(Dispose)} - Error: {{0}}", ex);
                }
            }
        }

        /// <summary>
        /// Guards m_intervalSequencer, m_deferredSchedulerTask and m_dispatchTask across
        /// ScheduleInAsync, each tick and Dispose.
        /// </summary>
        private readonly object ThisLock = new object();
        private IIntervalSequencer m_intervalSequencer;
        /// <summary>
        /// Starts completed so the first ScheduleInAsync sees no dispatch in progress.
        /// </summary>
        private Task m_dispatchTask = Task.CompletedTask;
        private readonly TimeSpan m_maxInterval;
        /// <summary>
        /// Start of the current long-interval window. ScheduleInAsync writes it when restarting the
        /// sequence, and each long-interval tick writes it too.
        /// </summary>
        private DateTime m_longIntervalStart;
        private Task m_deferredSchedulerTask;
        private readonly string m_tcms;
    }
}
