/*
 * Handles what happens around the life of hub connections: a connection dropping, periodic health
 * checks against the hub servers, the revisions of the servers list, and the numbering of connect
 * attempts. When a connection drops, the handler removes it from m_connectionsByHostId under that
 * map's lock and publishes a new m_connections snapshot with a higher m_connectionsRevision. For a
 * gateway client it then reports the virtual connections carried by that gateway as removed, and
 * it schedules m_sequencedTimer after a clamped reconnect delay. CheckExistingConnectionsAsync
 * calls CheckConnectionAsync on each non-virtual client connection, passes any servers list it
 * receives to NewServersListAsync, and returns true when the caller should reset. The servers list
 * fields m_serversList, m_serversListRevision and m_serversListRevisionToFetch are shared by the
 * check, NewServersListAsync and OnRefreshServersListAsync, and each of them changes those fields
 * under ThisLock.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;
using Obrotro.Networking.WebSocket.Rpc.Serialization;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Provides services to RPC Hub Client Endpoints
    /// </summary>
    public partial class RpcHubClient : IDisposable, IHaveRpcRequestReplyInspectors, IHaveRpcInspectorsCallerSide, IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector, IHaveRpcInspectorsDispatchSide, IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
        /// <summary>
        /// Notification of disconnection of RpcClient
        /// </summary>
        private async Task RpcClient_ClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs)
        {
            // The outer try/finally runs the exit trace on every path, including the early return
            // for a missing tag and any exception swallowed by the inner catch.
            try
            {
                // The revision reported with the disconnect event: the incremented
                // m_connectionsRevision when this call removed the connection, otherwise the
                // revision recorded on the connection itself.
                long nexConnectionsRevision = 0L;
                // Stays null unless this call removed the connection from the map; later steps
                // treat null as nothing removed and skip the gateway cleanup.
                RpcHubConnection[] previousConnectionsSnapshot = null;

                try
                {
                    // The hub connection comes from the Tag of the underlying connection; a Tag of
                    // another type makes the cast throw, and the inner catch below handles it.
                    RpcHubConnection rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
                    Tracing.Log.Hub.TraceEntry("RpcHubClient.RpcClient_ClientDisconnectedAsync - [{0}]", rpcHubConnection);

                    // The map itself is the lock object, so the lookup, the removal, the snapshot
                    // rebuild and the revision increment happen as one step for any code locking
                    // the same map.
                    lock (m_connectionsByHostId)
                    {
                        if (rpcHubConnection == null)
                        {
                            return;
                        }

                        // A connection that already has a replacement is not removed here; the
                        // else branch only reads the revision it recorded.
                        if (rpcHubConnection.GetReplacedBy() == null)
                        {
                            if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out RpcHubConnection existingRpcHubConnection))
                            {
                                // The normal case is that the map still holds this exact
                                // connection. When the map holds a different connection under the
                                // HostId, that live entry is left alone and, as for a connection
                                // that is not found, its own revision is reported.
                                if (object.ReferenceEquals(existingRpcHubConnection, rpcHubConnection))
                                {
                                    // Removal uses the HostId key, which the enclosing check has
                                    // just confirmed maps to this very connection object.
                                    m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out existingRpcHubConnection);
                                    // Interlocked.Exchange publishes an array built from the
                                    // remaining entries and returns the old one, which still holds
                                    // the removed connection; e.g. map {A, B}, A drops:
                                    // m_connections becomes [B] and the previous snapshot is [A,
                                    // B].
                                    previousConnectionsSnapshot = Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                    // Pre-increment makes the reported value the new revision;
                                    // e.g. 7 becomes 8 and 8 is reported.
                                    nexConnectionsRevision = ++m_connectionsRevision;
                                }
                                else
                                {
                                    previousConnectionsSnapshot = null;
                                    nexConnectionsRevision = rpcHubConnection.GetConnectionsRevision();
                                    Tracing.Log.Hub.TraceWarning(TC.Add("*Event").Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - UNEXPECTED: disconnected connection: {0} \nis not the same as existing connection: {1}", rpcHubConnection, existingRpcHubConnection);
                                }
                            }
                            else
                            {
                                previousConnectionsSnapshot = null;
                                nexConnectionsRevision = rpcHubConnection.GetConnectionsRevision();
                                Tracing.Log.Hub.TraceWarning(TC.Add("*Event").Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A"), "RpcHubClient.RpcClient_ClientDisconnectedAsync - UNEXPECTED: Failed to lookup disconnected connection: {0}", rpcHubConnection);
                            }
                        }
                        else
                        {
                            previousConnectionsSnapshot = null;
                            nexConnectionsRevision = rpcHubConnection.GetConnectionsRevision();
                        }
                    }

                    // Virtual connections are cleaned up only when this client is a gateway
                    // client, the dropped connection was a gateway connection, and this call
                    // actually removed it.
                    if (m_isGatewayClient && rpcHubConnection.IsGatewayClient && previousConnectionsSnapshot != null)
                    {
                        // Clears m_gatewayConnection only if it still refers to the dropped
                        // connection, so a different gateway connection stored there is left in
                        // place.
                        Interlocked.CompareExchange(ref m_gatewayConnection, null, rpcHubConnection);

                        // Searches the previous snapshot, not the updated map, and matches by
                        // reference the connections whose Gateway is the underlying connection
                        // that closed.
                        RpcHubConnection[] removedClients =
                            previousConnectionsSnapshot
                                .Where(c => object.ReferenceEquals(c.Connection.Gateway, eventArgs.Connection))
                                .EnumerableToVector();

                        if (removedClients.Length > 0)
                        {
                            // Removed is a deferred Select over removedClients; each entry carries
                            // host id, connection id, version text, connect sequence and connect
                            // time.
                            RpcGatewayClientUpdateConnectionsRequest request =
                                new RpcGatewayClientUpdateConnectionsRequest
                                {
                                    Removed = removedClients.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime)),
                                };

                            // Above 100 removed connections only the count is traced, so the
                            // verbose line stays bounded.
                            if (removedClients.Length <= 100)
                            {
                                Tracing.Log.Hub.TraceVerbose("RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Updating self: [{1}] with Removed: {2} Connection(s): {3}, \nConnectionsRevision={4}",
                                                        rpcHubConnection.ConnectionId,
                                                        this,
                                                        removedClients.Length,
                                                        "\n{\n   " + String.Join(",\n   ", removedClients.Select(c => $"[{c}]")) + "\n}",
                                                        nexConnectionsRevision);
                            }
                            else
                            {
                                Tracing.Log.Hub.TraceVerbose("RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Updating self: [{1}] with Removed: {2} Connection(s), ConnectionsRevision={3}",
                                                        rpcHubConnection.ConnectionId,
                                                        this,
                                                        removedClients.Length,
                                                        nexConnectionsRevision);
                            }

                            // Applies the removal to this client's own view of virtual
                            // connections, naming the dropped gateway connection as its source.
                            UpdateVirtualConnections(m_rpcClient, true, rpcHubConnection, request);
                        }
                    }
                    else if (previousConnectionsSnapshot == null)
                    {
                        // A connection that was replaced or not found reports the revision it
                        // recorded; a removed one keeps the revision incremented above.
                        nexConnectionsRevision = rpcHubConnection.GetConnectionsRevision();
                    }

                    // For an exception only the base exception's type name and message are traced,
                    // not the full stack.
                    Tracing.Log.Hub.TraceInformation("RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}', HostId='{1}', Uri='{2}'], ConnectionsRevision={3}, Reason={4}, Description={5}{6}",
                                                        rpcHubConnection.ConnectionId,
                                                        rpcHubConnection.HostId,
                                                        rpcHubConnection.RequestUri,
                                                        nexConnectionsRevision,
                                                        eventArgs.Reason,
                                                        eventArgs.CloseStatusDescription,
                                                        eventArgs.ExceptionCaught != null
                                                        ? ", Exception=" + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().GetType().FullName + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message
                                                        : String.Empty);

                    RpcHubClientDisconnectedEventArgs args = new RpcHubClientDisconnectedEventArgs(rpcHubConnection, nexConnectionsRevision, eventArgs.CloseStatusDescription, eventArgs.ExceptionCaught);

                    // How long the dropped connection lived, measured in UTC from ConnectedAt
                    // until now.
                    TimeSpan connectedFor = DateTime.UtcNow - rpcHubConnection.ConnectedAt;
                    // The delay is what remains of MinReconnectInterval; a connection that lived
                    // longer than the interval gives a negative value.
                    args.ScheduleReconnectIn = m_clientOptions.MinReconnectInterval - connectedFor;

                    // Under one second the delay becomes ten seconds after a clean close, or one
                    // second after an exception. Otherwise a clean close is raised to at least ten
                    // seconds, while after an exception the computed delay is kept. E.g. interval
                    // 30 s and lifetime 25 s give 5 s: a clean close yields 10 s and an exception
                    // keeps 5 s. A lifetime of 40 s gives -10 s, which becomes 10 s or 1 s.
                    if (args.ScheduleReconnectIn < Constants.TimeSpanOneSecond)
                    {
                        args.ScheduleReconnectIn = (eventArgs.ExceptionCaught == null ? Constants.TimeSpanTenSeconds : Constants.TimeSpanOneSecond);
                    }
                    else if (eventArgs.ExceptionCaught == null)
                    {
                        if (args.ScheduleReconnectIn < Constants.TimeSpanTenSeconds)
                        {
                            args.ScheduleReconnectIn = Constants.TimeSpanTenSeconds;
                        }
                    }

                    // Handlers may overwrite ScheduleReconnectIn, so the value is checked again
                    // after they run.
                    await OnClientDisconnectedAsync(args).ConfigureAwait(false);

                    // Whatever the handlers set, the timer is not scheduled sooner than one
                    // second.
                    if (args.ScheduleReconnectIn < Constants.TimeSpanOneSecond)
                    {
                        args.ScheduleReconnectIn = Constants.TimeSpanOneSecond;
                    }

                    // m_sequencedTimer is read under ThisLock; when it is null, no reconnect run
                    // is scheduled.
                    lock (ThisLock)
                    {
                        if (m_sequencedTimer != null)
                        {
                            Tracing.Log.Hub.TraceInformation("RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}'] Scheduling timer run in {1} seconds...", rpcHubConnection.ConnectionId, args.ScheduleReconnectIn.TotalSeconds);
                            // Scheduling runs on a separate task that is not awaited, so ThisLock
                            // is not held across the timer call. It also asks for existing
                            // connections to be checked and forces the run.
                            _ = Task.Run(() => m_sequencedTimer.ScheduleInAsync(args.ScheduleReconnectIn, checkExistingConnections: true, force: true));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // After disposal, failures here are expected and are not traced.
                    if (!IsDisposed)
                    {
                        Tracing.Log.Hub.TraceError("RpcHubClient.RpcClient_ClientDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
            finally
            {
                // Uses eventArgs directly because the hub connection may be null or its cast may
                // have failed.
                Tracing.Log.Hub.TraceExit("RpcHubClient.RpcClient_ClientDisconnectedAsync - [ConnectionId='{0}']", eventArgs.Connection.ConnectionId);
            }
        }
        /// <summary>
        /// Increment Connect Sequence number
        /// </summary>
        /// <returns></returns>
        private int IncrementConnectSequence()
        {
            lock (ThisLock)
            {
                // At Int32.MaxValue the next value is 1, which skips the negative numbers and zero
                // that plain overflow would produce.
                if (m_connectSequence == Int32.MaxValue)
                {
                    m_connectSequence = 1;
                }
                else
                {
                    m_connectSequence++;
                }

                // The value is returned while ThisLock is still held, so two concurrent callers
                // cannot receive the same increment.
                return m_connectSequence;
            }
        }
        /// <summary>
        /// Decrement Connect Sequence number
        /// </summary>
        private void DecrementConnectSequence()
        {
            lock (ThisLock)
            {
                // Only a sequence of exactly 0 changes, to -1; every other value is left
                // untouched.
                if (m_connectSequence == 0)
                {
                    m_connectSequence = -1;
                }
            }
        }
        /// <summary>
        /// Compare Connect Sequence and Time of existing and incoming RpcHubConnection
        /// </summary>
        /// <param name="hostId"></param>
        /// <param name="existingConnectSequence"></param>
        /// <param name="existingConnectTime"></param>
        /// <param name="incomingConnectSequence"></param>
        /// <param name="incomingConnectTime"></param>
        /// <returns></returns>
        protected bool IncomingConnectionIsNewer(string hostId, Int32 existingConnectSequence, DateTime existingConnectTime, Int32 incomingConnectSequence, DateTime incomingConnectTime)
        {
            Tracing.Log.Hub.TraceEntry("RpcHubClient.IsNewConnectSequence - [HostId={0}] [CurrentSequence={1}, CurrentTime={2}] [IncomingSequence={3}, IncomingTime={4}]", hostId, existingConnectSequence, existingConnectTime, incomingConnectSequence, incomingConnectTime);
            // The sequence is compared first, and a higher incoming sequence wins whatever the
            // times are.
            if (incomingConnectSequence > existingConnectSequence)
            {
                Tracing.Log.Hub.TraceExit("RpcHubClient.IsNewConnectSequence - - Return true because incoming has higher sequence");
                return true;
            }
            // When the sequence is not higher, even when it is lower, a later incoming time still
            // returns true; e.g. existing (5, t) and incoming (3, t + 1 s) gives true.
            if (incomingConnectTime > existingConnectTime)
            {
                Tracing.Log.Hub.TraceExit("RpcHubClient.IsNewConnectSequence - Return true because incoming has newer time");
                return true;
            }
            Tracing.Log.Hub.TraceExit("RpcHubClient.IsNewConnectSequence - Return false");
            // Reached only when the incoming sequence is not higher and the incoming time is equal
            // or earlier.
            return false;
        }
        /// <summary>
        /// Notification of CheckConnection call about to be made
        /// </summary>
        /// <param name="request"></param>
        internal virtual void BeforeCheckConnection(RpcHubCheckConnectionRequest request)
        {
        }
        /// <summary>
        /// Notification of CheckConnection call that was made
        /// </summary>
        /// <param name="rpcHubConnection"></param>
        /// <param name="reply"></param>
        internal virtual void AfterCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionReply reply)
        {
        }
        /// <summary>
        /// CheckConnectionAsync with all RPC Hub Servers
        /// </summary>
        /// <returns></returns>
        private async Task<bool> CheckExistingConnectionsAsync(RpcHubCheckConnectionRequest rpcHubCheckConnectionRequest)
        {
            // TraceEntryExit returns a disposable, so the exit trace also runs on the early
            // returns inside the using block.
            using (Tracing.Log.Hub.TraceEntryExit("RpcHubClient.CheckExistingConnectionsAsync - Check existing connections"))
            {
                // Called once before any server is contacted, with the same request object that is
                // then sent to each server in turn.
                BeforeCheckConnection(rpcHubCheckConnectionRequest);

                // serversList keeps the last list received during this pass.
                // checkConnectionAsyncCalled records whether at least one check completed. doReset
                // records a Reset status.
                IReadOnlyDictionary<string, Uri> serversList = null;
                bool checkConnectionAsyncCalled = false;
                bool doReset = false;

                // The m_connections array is captured once, so removals made during the awaits do
                // not change this loop; only real client connections, not virtual ones, are
                // checked.
                foreach (var rpcHubConnection in m_connections.Where(c => !c.IsVirtual && c.IsClient))
                {
                    try
                    {
                        IRpcHubServer rpcHubServer = rpcHubConnection.GetChannel<IRpcHubServer>(RpcHubServerServiceId);
                        // The caller-side send timeout is set just before the call so that the
                        // check uses CheckConnectionTimeout.
                        RpcContext.CallerSide.SendTimeout = m_clientOptions.CheckConnectionTimeout;

                        var reply = await rpcHubServer.CheckConnectionAsync(rpcHubCheckConnectionRequest).ConfigureAwait(false);

                        // A Reset from any server stops the loop, leaving the remaining servers
                        // unchecked; the method still runs the dangling-connection step and then
                        // returns true.
                        if (reply.Status == RpcHubCheckConnectionStatus.Reset)
                        {
                            doReset = true;
                            Tracing.Log.Hub.TraceWarning("RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}', Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);
                            break;
                        }

                        Tracing.Log.Hub.TraceInformation("RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}', Status={2}]", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, reply.Status);

                        // A received list is stored and announced, and its revision is written
                        // into the request, so servers checked later with this request report
                        // against that revision.
                        if (reply.ServersList != null)
                        {
                            await NewServersListAsync(rpcHubConnection, reply.ServersList, reply.ServersListRevisionNumber).ConfigureAwait(false);
                            serversList = reply.ServersList;
                            rpcHubCheckConnectionRequest.ServersListRevisionNumber = reply.ServersListRevisionNumber;
                        }

                        // Records the connected-client count reported by this server.
                        m_connectedClients.Record(reply.ConnectedClients);

                        AfterCheckConnection(rpcHubConnection, reply);

                        // Set only at the end of the success path, so a call that throws does not
                        // count as a completed check.
                        checkConnectionAsyncCalled = true;
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            // A failure on a connection that is already closing is traced only as
                            // a warning; on an open connection it is traced as an error and the
                            // connection is disconnected.
                            if (rpcHubConnection.Connection.IsClosedOrClosing)
                            {
                                Tracing.Log.Hub.TraceWarning(TC.Add("*Event").Add("EventName", "CheckConnectionAsyncFailed"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}'] Disconnected", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
                            }
                            else
                            {
                                Tracing.Log.Hub.TraceError(TC.Add("*Event").Add("EventName", "CheckConnectionAsyncFailed"), "RpcHubClient.CheckExistingConnectionsAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);

                                // A failed disconnect is traced and swallowed, so the loop moves
                                // on to the next connection.
                                try
                                {
                                    await rpcHubConnection.Connection.DisconnectAsync().ConfigureAwait(false);
                                }
                                catch (Exception innerEx)
                                {
                                    if (!IsDisposed)
                                    {
                                        Tracing.Log.Hub.TraceError("RpcHubClient.CheckExistingConnectionsAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", rpcHubConnection, innerEx);
                                    }
                                }
                            }
                        }
                    }
                }

                if (m_isGatewayClient)
                {
                    // Dangling means a virtual connection that is still open while its gateway
                    // connection is closed or closing.
                    RpcHubConnection[] danglingConnections =
                        m_connections
                            .Where(c => c.IsVirtual && !c.IsClosedOrClosing && c.Gateway.IsClosedOrClosing)
                            .EnumerableToVector();

                    if (danglingConnections.Length > 0)
                    {
                        // The dangling connections are disconnected one by one, ten seconds later
                        // on the thread pool scheduler; each one is checked again first, so those
                        // that closed during the wait are skipped.
                        StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Constants.TimeSpanTenSeconds, _ =>
                        {
                            foreach (var connection in danglingConnections)
                            {
                                try
                                {
                                    if(!connection.IsClosedOrClosing)
                                    {
                                        Tracing.Log.Hub.TraceWarning(TC.Add("*Event").Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A"), "RpcHubClient.CheckExistingConnectionsAsync - UNEXPECTED: Removing dangling Virtual connection [HostId='{0}', ConnectionId='{1}']", connection.HostId, connection.ConnectionId);
                                        // Blocks the scheduler callback until each disconnect
                                        // finishes, and any failure goes to the catch for that
                                        // connection alone.
                                        connection.Connection.DisconnectAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (!IsDisposed)
                                    {
                                        Tracing.Log.Hub.TraceError("RpcHubClient.CheckExistingConnectionsAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}", connection, ex);
                                    }
                                }
                            }
                        });
                    }
                }

                // A reset returns before the received servers list is applied to the connections.
                if (doReset)
                {
                    return true;
                }

                if (serversList != null)
                {
                    // Each non-virtual connection whose HostId appears in the newest list takes
                    // the listed Uri; hosts that are not in the map are ignored.
                    foreach (var item in serversList)
                    {
                        if (m_connectionsByHostId.TryGetValue(item.Key, out var rpcHubConnection) && !rpcHubConnection.IsVirtual)
                        {
                            rpcHubConnection.RequestUri = item.Value;
                        }
                    }
                }
                else if (checkConnectionAsyncCalled && rpcHubCheckConnectionRequest.ServersListRevisionNumber < m_serversListRevisionToFetch)
                {
                    // Reached when a check completed but no list arrived while the request's
                    // revision is below the revision awaiting fetch; e.g. request 4, to-fetch 6,
                    // giving revisions 0, no list and a return of true.
                    lock (ThisLock)
                    {
                        m_serversListRevision = m_serversListRevisionToFetch = 0L;
                        m_serversList = null;
                    }

                    Tracing.Log.Hub.TraceWarning("RpcHubClient.CheckExistingConnectionsAsync - ServersList was expected but never retrieved.");

                    return true;
                }
            }

            // False means no server reported Reset and no expected servers list went missing.
            return false;
        }

        private async Task NewServersListAsync(RpcHubConnection rpcHubConnection, IReadOnlyDictionary<string, Uri> serversList, Int64 serversListRevision)
        {
            // The list and its revision are replaced outright, while the to-fetch revision only
            // moves up; e.g. to-fetch 9 and received 7 give revision 7 with to-fetch still 9.
            lock (ThisLock)
            {
                m_serversListRevision = serversListRevision;
                m_serversList = serversList;

                if (serversListRevision > m_serversListRevisionToFetch) { m_serversListRevisionToFetch = serversListRevision; }
            }

            // Formatted with the invariant culture; the doubled braces print as literal braces
            // around the list, with one entry per line.
            string strServersList =
                String.Format(CultureInfo.InvariantCulture, "RpcHubClient.NewServersList - [Count={0}, Revision={1}]" + Environment.NewLine +
                "{{" + Environment.NewLine +
                "   {2}" + Environment.NewLine +
                "}}" + Environment.NewLine +
                "Received from: [{3}]",
                    serversList.Count,
                    serversListRevision,
                    String.Join("," + Environment.NewLine + "   ", serversList.Select(item => String.Format(CultureInfo.InvariantCulture, "{{ '{0}', '{1}' }}", item.Key, item.Value))),
                    rpcHubConnection);

            Tracing.Log.Hub.TraceInformation(strServersList);

            // The event is raised only after the state under ThisLock has been updated and traced.
            await OnServersListReceivedAsync(new RpcHubServersListReceivedEventArgs(rpcHubConnection, serversList, serversListRevision)).ConfigureAwait(false);
        }
        /// <summary>
        /// Notification that a newer servers list revision is available
        /// </summary>
        /// <param name="from"></param>
        /// <param name="newRevision"></param>
        /// <param name="delay"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        private Task<Int64> OnRefreshServersListAsync(RpcHubConnection from, Int64 newRevision, TimeSpan delay, bool force)
        {
            lock (ThisLock)
            {
                // Force zeroes the known and the pending revisions so that any positive
                // newRevision, even a lower one, triggers a refresh.
                if (force) { m_serversListRevision = m_serversListRevisionToFetch = 0L; }

                // A refresh is scheduled only when newRevision exceeds both the known and the
                // pending revision and a timer exists; e.g. known 3 and pending 5: newRevision 5
                // does nothing, while 6 sets pending to 6 and schedules a run.
                if (newRevision > m_serversListRevision && newRevision > m_serversListRevisionToFetch && m_sequencedTimer != null)
                {
                    Tracing.Log.Hub.TraceInformation("RpcHubClient.OnRefreshServersListAsync - [From='{0}', CurrentRevision={1}, RevisionToFetch={2}, NewRevision={3}, Force={4}]", from.HostId, m_serversListRevision, m_serversListRevisionToFetch, newRevision, force);
                    m_serversListRevisionToFetch = newRevision;
                    Tracing.Log.Hub.TraceInformation("RpcHubClient.OnRefreshServersListAsync - Scheduling timer run...");
                    // The run comes after the given delay, is forced and skips the
                    // existing-connection check; it is started without being awaited.
                    _ = Task.Run(() => m_sequencedTimer.ScheduleInAsync(delay, checkExistingConnections: false, force: true));
                }

                // Returns the known revision, not the pending one, so a forced call returns 0.
                return Task.FromResult(m_serversListRevision);
            }
        }
        /// <summary>
        /// Fisher–Yates shuffle
        /// </summary>
        /// <param name="list"></param>
        private static void Shuffle(RpcHubUriInfo[] list)
        {
            // n starts at the last index, and arrays of zero or one element are returned
            // unchanged.
            int n = list.Length - 1;
            if (n < 1) { return; }
            int k;
            RpcHubUriInfo value;

            do
            {
                // k is drawn from 0 to n inclusive, so an element may stay where it is; e.g. for
                // length 3 the first pass fills index 2 from 0..2, the second fills index 1 from
                // 0..1, and the loop ends with index 0 holding what remains.
                k = s_rng.Next(0, n + 1);
                value = list[n];
                list[n] = list[k];
                list[k] = value;
            }
            while (--n > 0);
        }
    }
}
