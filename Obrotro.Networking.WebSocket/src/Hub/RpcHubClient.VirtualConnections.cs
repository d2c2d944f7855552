/*
 * Keeps a process-wide registry of hub clients, keyed by exact type and instance name, with weak
 * references and a reference count. It also schedules connection-check timer runs when the
 * underlying RPC client restarts or a network address changes. Its main job is to reconcile the
 * virtual connections a gateway reports as removed or added. Under the lock on
 * m_connectionsByHostId it updates that per-HostId map and the owner's m_connections collection,
 * replaces older connections, publishes a fresh m_connections snapshot array and raises the
 * removed and added events. Two further handlers pass gateway forward and dispatch failures to
 * FailVirtualConnection, each with a factory for the exception to raise.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Linq;

using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Tracing;
using Obrotro.Networking.WebSocket.Hub.Configuration;
using Obrotro.Diagnostics.Tracing;
using System.Collections.Concurrent;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient : IDisposable
    {
        /// <summary>
        /// Resets all server-list and connection state, then replaces the check timer and asks for
        /// an immediate run. The work runs synchronously under ThisLock, so the returned task is
        /// always already completed.
        /// </summary>
        private Task RpcClient_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(RpcClient_RestartedAsync)))
            {
                lock (ThisLock)
                {
                    // Both revision counters go back to zero and the server list is dropped, so
                    // nothing fetched before the restart carries over.
                    m_serversListRevision = m_serversListRevisionToFetch = 0;
                    m_serversList = null;
                    // ThisLock is taken first and m_connectionsByHostId second; any code that
                    // needs both locks should take them in this same order.
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();
                        // The empty array is swapped in atomically, so code that reads
                        // m_connections without the lock sees either the old snapshot or the empty
                        // one, never a half-cleared one.
                        Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                    }
                    // A new timer is created on each restart and the old one is disposed. When no
                    // sequencer is configured, a FibonacciIntervalSequencer is used.
                    m_sequencedTimer?.Dispose();
                    m_sequencedTimer = new SequencedTimer(m_clientOptions.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(null, null), m_tcms);
                    // The handler is attached only after the new timer is built, so DispatchAsync
                    // runs OnSequencedTimerAsync for the current timer.
                    m_sequencedTimer.DispatchAsync += OnSequencedTimerAsync;
                    Log.Hub.TraceInformation(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(RpcClient_RestartedAsync) + " - Scheduling timer run...");
                    // TimeSpan.Zero requests a run right away; Task.Run lets this method return
                    // without awaiting the scheduling task while ThisLock is held.
                    Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero));
                }
                return Task.CompletedTask;
            }                
        }

        /// <summary>
        /// Asks for an immediate connection check whenever a network address changes. Before the
        /// first restart has created the timer, the event is ignored.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(NetworkChange_NetworkAddressChanged)))
            {
                lock (ThisLock)
                {
                    // Beware that we can possibly receive this event from several threads, thus
                    // we'll wrap invocations of ScheduleInAsync within Task.Run
                    if (m_sequencedTimer != null)
                    {
                        Log.Hub.TraceInformation(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(NetworkChange_NetworkAddressChanged) + " - Scheduling timer run...");
                        // The lambda reads the m_sequencedTimer field when it runs, not when it is
                        // queued, so a restart in between makes it schedule the newer timer.
                        Task.Run(() => m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the singleton instance of a Cluster Manager Client.
        /// </summary>
        /// <typeparam name="T">A type of RPC Hub client.</typeparam>
        /// <param name="instanceName">Name of the Cluster Manager client instance.</param>
        /// <param name="newInstance">Factory delegate to create the Cluster Manager client.</param>
        protected static T GetInstance<T>(string instanceName, Func<T> newInstance) where T : RpcHubClient
        {
            // Both arguments are required; a null name would otherwise build a key that only an
            // empty name can match.
            if (instanceName == null)
                throw new ArgumentNullException(nameof(instanceName));
            if (newInstance == null)
                throw new ArgumentNullException(nameof(newInstance));

            // The key pairs the exact type with the name; for a name of "Main" it ends in ",
            // InstanceName=Main", because nameof yields the literal text "InstanceName".
            string instanceKey = (typeof(T).AssemblyQualifiedName +
                ", " + nameof(RpcHubClient.InstanceName) + "=" + instanceName);

            lock (s_instances)
            {
                T instance;
                // A live entry is reused, and each caller that receives it adds one reference; a
                // dead entry falls through and is replaced by a new instance.
                if (s_instances.TryGetValue(instanceKey, out var weakRef) && weakRef.IsAlive)
                {
                    instance = (T)weakRef.Target;
                    instance.AddRef();
                }
                else
                {
                    // The factory runs inside the s_instances lock, so two callers asking for the
                    // same key cannot both create an instance. Monitor locks are reentrant, so the
                    // factory may call these static methods on the same thread.
                    instance = newInstance();

                    // The exact-type check keeps the key's type part equal to the instance's real
                    // type; the typed lookups below depend on it. When the check fails, nothing is
                    // stored.
                    if (instance.GetType() != typeof(T))
                        throw new InvalidOperationException("Plymorphism not allowed. Instance must be of exactly the same type as typeof(T).");

                    // A dead weak reference still stored under the same key is replaced.
                    s_instances[instanceKey] = new WeakReference(instance, trackResurrection: true);
                }

                // A newly created instance is returned as the factory built it; only a reused
                // instance gets AddRef here.
                return instance;
            }
        }

        /// <summary>
        /// Add a reference to this instance.
        /// </summary>
        public void AddRef()
        {
            // Interlocked keeps concurrent callers from losing increments. The methods below treat
            // an m_refCount of zero as the instance being released.
            Interlocked.Increment(ref m_refCount);
        }

        /// <summary>
        /// Lookup instances of the RPC Client by instance name.
        /// </summary>
        public static RpcHubClient LookupInstance(string instanceName)
        {
            // Matches on the name suffix alone, so any type registered under that name can be
            // returned. When several types share a name, which one comes first depends on how
            // s_instances enumerates. A null name becomes the suffix ", InstanceName=", which
            // matches only an empty name.
            string instanceNameKeySuffix = ", " + nameof(RpcHubClient.InstanceName) + "=" + instanceName;
            lock (s_instances)
            {
                return s_instances
                    .Where(item => item.Key.EndsWith(instanceNameKeySuffix, StringComparison.Ordinal) && item.Value.IsAlive)
                    .Select(item => (RpcHubClient)item.Value.Target)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Lookup instances of the RPC Client by type and instance name.
        /// </summary>
        /// <typeparam name="T">Type of the RPC Hub client.</typeparam>
        public static T LookupInstance<T>(string instanceName) where T : RpcHubClient
        {
            // Builds the same exact key as GetInstance, so it finds only an instance registered
            // under exactly T. The lookup returns null when there is no entry or the instance has
            // been collected.
            string instanceKey = (typeof(T).AssemblyQualifiedName +
                ", " + nameof(RpcHubClient.InstanceName) + "=" + instanceName);

            lock (s_instances)
            {
                if (s_instances.TryGetValue(instanceKey, out var weakRef) && weakRef.IsAlive)
                    return (T)weakRef.Target;
                return null;
            }
        }

        /// <summary>
        /// Get all of the instances.
        /// </summary>
        public static RpcHubClient[] GetInstances()
        {
            lock (s_instances)
            {
                // The lookups skip dead weak references but do not remove them; in this code only
                // GetInstance overwrites such an entry.
                return s_instances
                    .Where(item => item.Value.IsAlive)
                    .Select(item => (RpcHubClient)item.Value.Target)
                    .EnumerableToVector();
            }
        }

        /// <summary>
        /// Get all of the instances of a specific type.
        /// </summary>
        /// <typeparam name="T">Type of the RPC Hub client.</typeparam>
        public static T[] GetInstances<T>() where T : RpcHubClient
        {
            lock (s_instances)
            {
                // The exact type comparison leaves out subclasses of T, matching the rule
                // GetInstance enforces at registration.
                return s_instances
                    .Where(item => item.Value.IsAlive && item.Value.Target.GetType() == typeof(T))
                    .Select(item => (T)item.Value.Target)
                    .EnumerableToVector();
            }
        }

        /// <summary>
        /// The state argument is not used. Nothing happens once the reference count has dropped to
        /// zero. Any failure from the restart is logged and swallowed, so the caller never sees an
        /// exception.
        /// </summary>
        protected void RestartOwner(object state)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + ".ReStartOwner"))
            {
                try
                {
                    if (m_refCount == 0)
                        return;

                    var owner = Owner; // Capture it since we need it after Dispose()
                    // The null-conditional skips the whole chain when Owner is null. Otherwise
                    // GetResult blocks this thread until RestartAsync finishes and rethrows its
                    // exception into the catch below.
                    owner?.RestartAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Log.Hub.TraceError(new TC(m_tcms), nameof(RpcHubClient) + ".ReStartOwner - Error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Applies one gateway update. Removals are processed first, then additions, all under the
        /// m_connectionsByHostId lock. After that the snapshot is published and the events are
        /// raised, still inside that lock. isClient decides whether new connections announce
        /// themselves with client or server connected arguments.
        /// </summary>
        internal void UpdateVirtualConnections(RpcClient rpcOwner,
            bool isClient,
            RpcHubConnection gatewayHubConnection, RpcHubGatewayUpdateConnectionsRequest request)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - From: [{0}]", gatewayHubConnection))
            {
                try
                {
                    RpcConnection gatewayConnection = gatewayHubConnection.Connection;
                    // The gateway's ConnectionId, used as a relative Uri, identifies the gateway
                    // route. It is compared with == against each existing virtual connection's
                    // RequestUri, both for removals and for deciding on replacements.
                    var gatewayRelativeUri = new Uri(gatewayConnection.ConnectionId, UriKind.Relative);

                    lock (m_connectionsByHostId)
                    {
                        // We need to update which (virtual) connections have been added and removed from the Gateway that 
                        // sent this request. For removed connections, we'll first look up a virtual connection with 
                        // which HostId has one with the given ConnectionId, and then remove that connection. For
                        // added ones, we need to register a virtual connection for the particular HostId pointing to
                        // the incoming connection.

                        List<RpcHubConnection> removedVirtualConnections = null;
                        List<RpcHubConnection> addedVirtualConnections = null;

                        // A null Removed list means there is nothing to remove. The list of
                        // removals is created even when nothing matches, which is why the event
                        // further down also checks Count.
                        if (request.Removed != null)
                        {
                            removedVirtualConnections = new List<RpcHubConnection>();
                            foreach (var removedVirtualConnection in request.Removed)
                            {
                                // Shortcut out of here if we're being disposed
                                if (m_refCount == 0)
                                    return;

                                // Compare the incoming Uri directly against the RequestUri, rather than
                                // doing any string decoding/encoding.

                                bool isMatchingConnection = false;
                                // Both the ConnectionId and the gateway route must match. For
                                // example, when HostId "A" now maps to a newer connection from
                                // another gateway, a removal naming the old ConnectionId leaves
                                // the current entry in place.
                                if (m_connectionsByHostId.TryGetValue(removedVirtualConnection.HostId, out var existing))
                                {
                                    // Verify it's the same connection.
                                    isMatchingConnection = (existing.ConnectionId == removedVirtualConnection.ConnectionId)
                                        && (gatewayRelativeUri == existing.RequestUri);
                                }

                                if (isMatchingConnection)
                                {
                                    // The removed entry is the same object as existing, because
                                    // the match above was checked under this lock.
                                    m_connectionsByHostId.TryRemove(removedVirtualConnection.HostId, out var revokedConnection);

                                    removedVirtualConnections.Add(revokedConnection);

                                    Log.Hub.TraceInformation(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Remove [{0}]", revokedConnection);


                                    // When rpcOwner is null the expression is null, not false, so
                                    // no warning is logged; the warning fires only when the owner
                                    // exists and had no such ConnectionId.
                                    if (rpcOwner?.m_connections.TryRemove(removedVirtualConnection.ConnectionId, out var revokedRpcConnection) == false)
                                    {
                                        if (m_refCount == 0)
                                            return;
                                        Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Remove " +
                                            "[HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] successfully removed from Hub collection " +
                                            "but it doesn't exist in Rpc collection",
                                            removedVirtualConnection.HostId,
                                            removedVirtualConnection.ConnectionId,
                                            removedVirtualConnection.ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            removedVirtualConnection.ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                    }

                                    // The disconnect runs on the thread pool, so its handlers do
                                    // not execute while the m_connectionsByHostId lock is held.
                                    // The continue then skips the fallback removal below.
                                    Task.Run(() =>
                                        existing.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionRemoved));

                                    continue;
                                }

                                // Since the virtual connections are created on demand, there may not be
                                // a corresponding server for this Hub, but the connection was still accepted on
                                // the Gateway, so we need to look for it and remove that still.
                                if (rpcOwner != null && rpcOwner.m_connections.TryRemove(removedVirtualConnection.ConnectionId, out var removedConnection))
                                {
                                    // A connection removed only through this fallback is not
                                    // disconnected here and is not added to the removed list, so
                                    // no removal event mentions it.
                                    if (m_refCount == 0)
                                        return;
                                    Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Remove " +
                                        "[HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] was not found in Hub " +
                                        "collection but was successfully removed from Rpc collection",
                                        removedVirtualConnection.HostId,
                                        removedVirtualConnection.ConnectionId,
                                        removedVirtualConnection.ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                        removedVirtualConnection.ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture));
                                }
                            }
                        }

                        // Additions need rpcOwner, because each new RpcConnection is created for
                        // it and registered in its m_connections collection.
                        if (rpcOwner != null && request.Added != null)
                        {
                            bool canAddConnections;
                            // Additions are refused as a whole when the calling gateway connection
                            // is closed or closing, or when this client is a gateway client and
                            // the caller is not the connection registered for its HostId.
                            if (gatewayHubConnection.IsClosedOrClosing)
                            {
                                Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Not adding any virtual connections " +
                                    "because calling Gateway connection: [{0}] is closed or closing. " +
                                    "\nNot added: {{\n   {1}\n}}", gatewayHubConnection, String.Join(",\n   ", request.Added.Select(c => "[" + c + "]")));
                                canAddConnections = false;
                            }
                            else if (m_isGatewayClient)
                            {
                                // We're calling in Gateway to Gateway; the caller must be the current
                                // connection registered for its HostId.

                                if (!m_connectionsByHostId.TryGetValue(gatewayHubConnection.HostId, out var registeredConnection))
                                {
                                    Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Not adding any virtual connections " +
                                        "because GatewayClient connection: [{0}] cannot be looked up by HostId. " +
                                        "\nNot added: {{\n   {1}\n}}", gatewayHubConnection, String.Join(",\n   ", request.Added.Select(c => "[" + c + "]")));
                                    // Without a registered connection for the caller's HostId,
                                    // there is no way to confirm the caller, so nothing is added.
                                    canAddConnections = false;
                                }
                                else if (gatewayHubConnection != registeredConnection)
                                {
                                    // m_connectionsByHostId should have a single connection per HostId, and the connection we look up should be
                                    // the connection that Rpc called us on. If it's a different RpcHubConnection object, we only log this
                                    // information and add nothing.
                                    Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Not adding any virtual connections " +
                                        "because the current GatewayClient connection: [{0}] (with Hashcode={1}) \nis is not the same as the caller: [{2}] (with Hashcode={3}). " +
                                        "\nNot added: {{\n   {4}\n}}", registeredConnection, registeredConnection.GetHashCode(), gatewayHubConnection, gatewayHubConnection.GetHashCode(),
                                        String.Join(",\n   ", request.Added.Select(c => "[" + c + "]")));
                                    // The check compares object references: a different
                                    // RpcHubConnection object for the same HostId counts as a
                                    // mismatch, even when its fields look the same.
                                    canAddConnections = false;
                                }
                                else
                                {
                                    // The caller is the current GatewayClient connection.
                                    canAddConnections = true;
                                }
                            }
                            else
                            {
                                // The remote Gateway is a normal Gateway with default settings.
                                canAddConnections = true;
                            }

                            // When canAddConnections is false, addedVirtualConnections stays null
                            // and no added event is raised.
                            if (canAddConnections)
                            {
                                addedVirtualConnections = new List<RpcHubConnection>();
                                foreach (var addedVirtualConnection in request.Added)
                                {
                                    // Shortcut out of here if we're being disposed
                                    if (m_refCount == 0)
                                        return;

                                    // When the lookup fails, existingRpcHubConnection is null, and
                                    // the null check further down uses that to pick a plain add
                                    // over a replacement.
                                    if (m_connectionsByHostId.TryGetValue(addedVirtualConnection.HostId, out var existingRpcHubConnection))
                                    {
                                        // An entry is skipped only when it comes over the same
                                        // gateway route and IncomingConnectionIsNewer returns
                                        // false. An existing entry from a different gateway is
                                        // always replaced, whatever the sequence or time.
                                        if ((gatewayRelativeUri == existingRpcHubConnection.RequestUri) &&
                                            !IncomingConnectionIsNewer(addedVirtualConnection.HostId,
                                                existingRpcHubConnection.ConnectSequence, existingRpcHubConnection.ConnectTime,
                                                addedVirtualConnection.ConnectSequence, addedVirtualConnection.ConnectTime))
                                        {
                                            Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Not adding " +
                                                "[HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] because existing connection [{4}] is newer",
                                                addedVirtualConnection.HostId,
                                                addedVirtualConnection.ConnectionId,
                                                addedVirtualConnection.ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                addedVirtualConnection.ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                existingRpcHubConnection);
                                            continue;
                                        }
                                    }

                                    // We need to create a new Connection object whose I/O goes through a virtual
                                    // transport over the owning Gateway's connection.

                                    var virtualTransport = new RpcVirtualTransport(gatewayConnection);
                                    // The transport is bound to the gateway's connection and given
                                    // this virtual connection's id before the RpcConnection is
                                    // built over it.
                                    virtualTransport.InitHeader(addedVirtualConnection.ConnectionId);
                                    var rpcConnection = new RpcConnection(rpcOwner, isClient, addedVirtualConnection.ConnectionId, virtualTransport);
                                    // A null RpcHubVersion defaults to "1.0". A malformed version
                                    // string makes the Version constructor throw, which ends the
                                    // whole update in the outer catch; the remaining entries, the
                                    // snapshot and both events are then skipped.
                                    var hubConnection = new RpcHubConnection(
                                        new Version(addedVirtualConnection.RpcHubVersion ?? "1.0"),
                                        this, rpcConnection,
                                        addedVirtualConnection.HostId, gatewayRelativeUri, null,
                                        addedVirtualConnection.ConnectSequence, addedVirtualConnection.ConnectTime);

                                    // Tag links the RpcConnection back to its hub wrapper.
                                    rpcConnection.Tag = hubConnection;

                                    Log.Hub.TraceInformation(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Add [{0}]", hubConnection);

                                    // Both branches raise OnConnected before the connection enters
                                    // the owner's collection, and neither checks the result of
                                    // TryAdd.
                                    if (isClient)
                                    {
                                        var clientConnectedEventArgs = new RpcClientConnectedEventArgs(rpcConnection);
                                        rpcConnection.OnConnected(clientConnectedEventArgs);

                                        rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                                    }
                                    else
                                    {
                                        var serverConnectedEventArgs = new RpcServerConnectedEventArgs(rpcConnection);
                                        rpcConnection.OnConnected(serverConnectedEventArgs);

                                        rpcOwner.m_connections.TryAdd(rpcConnection.ConnectionId, rpcConnection);
                                    }

                                    // If we are replacing a virtual connection, we need to disconnect the other one.
                                    if (existingRpcHubConnection != null)
                                    {
                                        // Replacement order is as follows. The old connection is
                                        // marked with the new id and the current revision, then
                                        // disconnected in the background and removed from the
                                        // owner's collection. Finally the map entry for the HostId
                                        // is overwritten.
                                        if (m_refCount == 0)
                                            return;

                                        existingRpcHubConnection.MarkAsReplaced(hubConnection.ConnectionId, m_connectionsRevision);

                                        Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Add " +
                                            "[HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] replacing existing connection: [{4}]",
                                            addedVirtualConnection.HostId,
                                            addedVirtualConnection.ConnectionId,
                                            addedVirtualConnection.ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            addedVirtualConnection.ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            existingRpcHubConnection);

                                        // As with removals, the disconnect is queued on the thread
                                        // pool rather than run while the lock is held.
                                        Task.Run(() =>
                                            existingRpcHubConnection.Connection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionReplaced));

                                        // The removal uses the old connection's ConnectionId,
                                        // while the warning below prints the new entry's fields.
                                        if (!rpcOwner.m_connections.TryRemove(existingRpcHubConnection.ConnectionId, out var revokedRpcConnection))
                                        {
                                            if (m_refCount == 0)
                                                return;
                                            Log.Hub.TraceWarning(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - Add: UNEXPECTED " +
                                                "[HostId '{0}', GatewayId='{1}', ConnectSequence={2}, ConnectTime={3}] was not found in Rpc collection",
                                                addedVirtualConnection.HostId,
                                                addedVirtualConnection.ConnectionId,
                                                addedVirtualConnection.ConnectSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                                addedVirtualConnection.ConnectTime.ToString(System.Globalization.CultureInfo.InvariantCulture));

                                        }

                                        // The indexer overwrites the HostId entry, whereas the
                                        // plain add path uses TryAdd for a HostId not yet present.
                                        m_connectionsByHostId[addedVirtualConnection.HostId] = hubConnection;

                                    }
                                    else
                                        m_connectionsByHostId.TryAdd(addedVirtualConnection.HostId, hubConnection);

                                    // Advance the revision number by one.
                                    m_connectionsRevision++;

                                    // The revision rises once per added connection, and removals
                                    // leave it alone. For example, from 5, a request adding three
                                    // connections ends at 8, and the first of them, if it replaces
                                    // an entry, marks that entry with 5.
                                    addedVirtualConnections.Add(hubConnection);
                                }
                            }
                        }

                        // Publish the current set of virtual connections.
                        System.Threading.Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());

                        // The snapshot is published even when nothing changed. The removed event
                        // goes before the added event, and both carry the gateway's
                        // request.Revision rather than m_connectionsRevision.
                        if (removedVirtualConnections != null && removedVirtualConnections.Count > 0)
                            OnVirtualConnectionsRemoved(new RpcHubVirtualConnectionsRemovedEventArgs(removedVirtualConnections, request.Revision));

                        if (addedVirtualConnections != null && addedVirtualConnections.Count > 0)
                            OnVirtualConnectionsAdded(new RpcHubVirtualConnectionsAddedEventArgs(addedVirtualConnections, request.Revision));

                    }
                }
                catch (Exception e)
                {
                    // Errors are swallowed; they are logged only while the client is not disposed.
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(UpdateVirtualConnections) + " - From: [{0}]. Error: {1}", gatewayHubConnection, e);
                }
            }
        }


        /// <summary>
        /// Reports that the gateway has lost the target server for a virtual connection. The
        /// factory names the hub connection in short form, or the raw ConnectionId when it is given
        /// null.
        /// </summary>
        private void GatewayForwardFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(GatewayForwardFailed) + " - From: [{0}]", gatewayHubConnection))
            {
                try
                {
                    FailVirtualConnection(rpcOwner, request.ConnectionId, (rpcHubConnection) =>
                    {
                        // The message is formatted with the current culture and names the gateway
                        // by HostId and ConnectionId.
                        return new RpcGatewayForwardTargetNotFoundException(String.Format(System.Globalization.CultureInfo.CurrentCulture,
                            "Gateway [HostId=\"{0}\", ConnectionId=\"{1}\"] is no longer connected to the requested target Server for: [{2}]",
                            gatewayHubConnection.HostId,
                            gatewayHubConnection.ConnectionId,
                            rpcHubConnection != null ? rpcHubConnection.ToShortString() : "ConnectionId=\"" + request.ConnectionId + "\""));
                    });
                }
                catch (Exception e)
                {
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(GatewayForwardFailed) + " - From: [{0}]. Error: {1}", gatewayHubConnection, e);
                }
            }
        }

        /// <summary>
        /// Reports that the gateway reached the other gateway, but no matching remote virtual
        /// connection exists there. Unlike the forward case, the message uses the full ToString of
        /// both connections.
        /// </summary>
        private void GatewayDispatchFailed(RpcClient rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(GatewayDispatchFailed) + " - From: [{0}]", gatewayHubConnection))
            {
                try
                {
                    FailVirtualConnection(rpcOwner, request.ConnectionId, (rpcHubConnection) =>
                    {
                        return new RpcGatewayDispatchDestinationNotFoundException(String.Format(System.Globalization.CultureInfo.CurrentCulture,
                            "Gateway for: [{0}] successfully contacted the requested InterGateway, but there's no corresponding remote virtual connection for: [{1}]",
                            gatewayHubConnection,
                            rpcHubConnection != null ? rpcHubConnection.ToString() : "ConnectionId=\"" + request.ConnectionId + "\""));
                    });
                }
                catch (Exception e)
                {
                    // As in the other handlers, a failure is logged only when the client is not
                    // disposed and never propagates to the caller.
                    if (!IsDisposed)
                        Log.Hub.TraceError(new TC(m_tcms), nameof(RpcHubClient) + "." + nameof(GatewayDispatchFailed) + " - From: [{0}]. Error: {1}", gatewayHubConnection, e);
                }
            }
        }
    }
}
