/*
 * Debounces mesh changes for an inter-gateway. Each peer change reschedules a single deferred work
 * item, and when that item runs it raises the gateway's mesh-changed event with the gateway's
 * current connection count. The start of the window is kept in m_firstChange and cleared when the
 * event is raised.
 */
using System;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Raises the inter-gateway's MeshChanged once peers stop coming and going: each added or
    /// removed peer postpones it by its delay, but never past maxPostponement from the first change.
    /// </summary>
    internal sealed class MeshMonitor : IDisposable
    {
        private readonly RpcHubInterGateway m_interGateway;
        private readonly TimeSpan m_nodeAddedDelay;
        private readonly TimeSpan m_nodeRemovedDelay;
        private readonly TimeSpan m_maxPostponement;
        private readonly object m_lock = new object();
        private IDeferredSchedulerWorkItem m_workItem;
        private DateTime? m_firstChange;
        private bool m_isDisposed;

        private MeshMonitor(RpcHubInterGateway interGateway, TimeSpan nodeAddedDelay, TimeSpan nodeRemovedDelay, TimeSpan maxPostponement)
        {
            m_interGateway = interGateway;
            m_nodeAddedDelay = nodeAddedDelay;
            m_nodeRemovedDelay = nodeRemovedDelay;
            m_maxPostponement = maxPostponement;
        }

        /// <summary>
        /// After initialDelay the monitor is made, unless the gateway has been disposed by then. It
        /// is handed to started and then scheduled to raise at once, so the owner holds the monitor
        /// before the first event.
        /// </summary>
        public static void DelayedStart(RpcHubInterGateway interGateway, TimeSpan initialDelay, TimeSpan nodeAddedDelay, TimeSpan nodeRemovedDelay, TimeSpan maxPostponement, Action<MeshMonitor> started)
        {
            StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(initialDelay, state =>
            {
                if (interGateway.IsDisposed)
                {
                    return;
                }
                var meshMonitor = new MeshMonitor(interGateway, nodeAddedDelay, nodeRemovedDelay, maxPostponement);
                started(meshMonitor);
                meshMonitor.Schedule(TimeSpan.Zero);
            }, null);
        }

        public void NodeAdded() => Schedule(m_nodeAddedDelay);

        public void NodeRemoved() => Schedule(m_nodeRemovedDelay);

        private void Schedule(TimeSpan delay)
        {
            lock (m_lock)
            {
                if (m_isDisposed)
                {
                    return;
                }
                var now = DateTime.UtcNow;
                m_firstChange = m_firstChange ?? now;
                // latest is how much of the postponement window is left, and the smaller of latest
                // and delay is used. Example: with maxPostponement 30 s, a first change at 0 s and
                // another at 25 s with a 10 s delay give latest 5 s, so the event fires at 30 s. A
                // negative latest is clamped to zero by the scheduler.
                var latest = m_firstChange.Value + m_maxPostponement - now;
                // Cancelling the pending item first leaves at most one raise scheduled; cancelling
                // an item that already ran, or null, does nothing.
                StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(delay < latest ? delay : latest, state => Raise(), null);
            }
        }

        private void Raise()
        {
            lock (m_lock)
            {
                // Clearing the window start first means a change that arrives while the event is
                // being raised opens a new window.
                m_firstChange = null;
            }
            // The event is raised outside the lock, and a faulted handler task is only traced.
            m_interGateway.OnMeshChangedAsync(new RpcHubInterGatewayMeshChangedEventArgs(m_interGateway.m_connections.Length)).ContinueWith(
                task => Log.Hub.TraceError(new TC(m_interGateway.Tcms), "MeshMonitor - Error: {0}", task.Exception),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }

        public void Dispose()
        {
            // After this, Schedule returns without scheduling and the pending raise is cancelled;
            // a raise that is already running is not stopped.
            lock (m_lock)
            {
                m_isDisposed = true;
                StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
            }
        }
    }
}
