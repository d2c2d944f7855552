/*
 * Schedules one-shot work on thread-pool timers. Each WorkItem owns a Timer that fires once after
 * the delay, completes the item's TaskCompletionSource and runs the optional action. Cancellation
 * and firing race through one interlocked flag, so exactly one of them takes effect for each item.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IDeferredSchedulerWorkItem
    {
        DateTime StartTime { get; }
    }

    /// <summary>
    /// Runs work on the thread pool after a delay; a pending item can be cancelled.
    /// </summary>
    public sealed class StaticThreadPoolDeferredScheduler
    {
        public static readonly StaticThreadPoolDeferredScheduler Instance = new StaticThreadPoolDeferredScheduler();

        private StaticThreadPoolDeferredScheduler()
        {
        }

        /// <summary>
        /// A task that completes after delay; its AsyncState is the work item.
        /// </summary>
        public Task Delay(TimeSpan delay)
        {
            // The TaskCompletionSource was created with the work item as its state, so the task's
            // AsyncState is that item and TryCancel(Task) can find it.
            return new WorkItem(delay, null, null).Completion.Task;
        }

        public IDeferredSchedulerWorkItem ScheduleIn(TimeSpan delay, Action<object> action, object state = null)
        {
            return new WorkItem(delay, action, state);
        }

        public bool TryCancel(Task task) => TryCancel(task?.AsyncState as IDeferredSchedulerWorkItem);

        /// <summary>
        /// Null, or an item this scheduler did not make, gives false.
        /// </summary>
        public bool TryCancel(IDeferredSchedulerWorkItem workItem) => (workItem as WorkItem)?.TryCancel() ?? false;

        private sealed class WorkItem : IDeferredSchedulerWorkItem
        {
            private readonly Timer m_timer;
            private readonly Action<object> m_action;
            private readonly object m_state;
            /// <summary>
            /// 0 while pending, 1 once the item has either run or been cancelled.
            /// </summary>
            private int m_done;

            public WorkItem(TimeSpan delay, Action<object> action, object state)
            {
                Completion = new TaskCompletionSource<object>(this);
                m_action = action;
                m_state = state;
                // Timer rejects negative delays other than the infinite one, so a negative delay
                // is clamped to zero and the item runs at once.
                if (delay < TimeSpan.Zero)
                {
                    delay = TimeSpan.Zero;
                }
                StartTime = DateTime.UtcNow + delay;
                // Timeout.InfiniteTimeSpan as the period makes the timer fire only once.
                m_timer = new Timer(Run, null, delay, Timeout.InfiniteTimeSpan);
            }

            public TaskCompletionSource<object> Completion { get; }

            public DateTime StartTime { get; }

            /// <summary>
            /// Returns false when the item has already run or been cancelled; otherwise it stops
            /// the timer and ends the task as cancelled.
            /// </summary>
            public bool TryCancel()
            {
                if (Interlocked.Exchange(ref m_done, 1) != 0)
                {
                    return false;
                }
                m_timer.Dispose();
                Completion.TrySetCanceled();
                return true;
            }

            private void Run(object unused)
            {
                if (Interlocked.Exchange(ref m_done, 1) != 0)
                {
                    return;
                }
                // The timer can fire before the constructor has stored it.
                m_timer?.Dispose();
                // The task completes before the action runs, so awaiters of Delay go on whether or
                // not the action throws. An exception from the action is traced and goes no
                // further.
                Completion.TrySetResult(null);
                try
                {
                    m_action?.Invoke(m_state);
                }
                catch (Exception ex)
                {
                    Tracing.Log.Core.TraceError("StaticThreadPoolDeferredScheduler - Work item failed. Error: {0}", ex);
                }
            }
        }
    }
}
