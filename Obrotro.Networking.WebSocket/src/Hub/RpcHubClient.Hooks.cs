/*
 * Raises the hub client's public events from its internal hooks, prepares the RPC options each
 * time the client starts again, and records accepted hub connections by host. Most hooks copy the
 * event field to a local, invoke it, and write a trace for a failing subscriber only while the
 * client is not disposed. OnClientPropertiesReceivedAsync and OnClientPreDisconnectAsync instead
 * let handler exceptions reach their caller. EnsureStartedAsync waits for a pending stop task,
 * clears it through MarkAsStarted, then copies settings from m_clientOptions into the shared
 * m_rpcOptions. RpcClient_ClientConnectingAsync builds an RpcHubConnection, replaces any older
 * connection for the same HostId, republishes the m_connections snapshot and stashes the result in
 * the accept tag for RpcClient_ClientConnectedAsync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System.Threading;
using Obrotro.Networking.WebSocket.Resources;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    public partial class RpcHubClient : IHaveRpcRequestReplyInspectors, IDisposable
    {
        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnClientDisconnectedAsync(Obrotro.Networking.WebSocket.Hub.RpcHubClientDisconnectedEventArgs)"]/*' />
        protected virtual async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
        {
            // The using scope traces entry and exit of the whole method, including the handler
            // call below.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientDisconnectedAsync - [{0}]", eventArgs.Connection))
            {
                // The connection dump is written only for up to 100 connections, which keeps the
                // trace line bounded; with 3 connections each one is printed as "[connection]" on
                // its own indented line, and with 0 the text is "{ }".
                if (m_connections.Length <= 100)
                {
                    Log.Hub.TraceVerbose(new TC(m_tcms),
                        "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}",
                        m_connections.Length, m_connections.Length > 0 ? "\n{\n   " + string.Join(",\n   ", m_connections.Select(c => $"[{c}]")) + "\n}" : "{ }", eventArgs.ConnectionsRevision);
                }
                else
                {
                    // Past 100 connections only the count is written; "{{ . . . }}" is an escaped
                    // format literal that prints as "{ . . . }".
                    Log.Hub.TraceVerbose(new TC(m_tcms),
                        "RpcHubClient.OnClientDisconnectedAsync - {0} Connection(s): {{ . . . }} ConnectionsRevision={1}",
                        m_connections.Length, eventArgs.ConnectionsRevision);
                }

                // Copying the event field to a local means a subscriber that detaches between the
                // null check and the call cannot turn the call into a null dereference.
                var eventHandler = ClientDisconnectedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        // ConfigureAwait(false) lets the rest of the method continue without
                        // returning to a captured synchronization context.
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A handler exception thrown once the client is disposed is swallowed
                        // without a trace; otherwise it is logged, and in neither case does it
                        // reach the caller.
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(new TC(m_tcms),
                                "RpcHubClient.OnClientDisconnectedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnClientPropertiesReceivedAsync(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,Obrotro.Networking.WebSocket.Core.DynamicProperties,Obrotro.Networking.WebSocket.Hub.PropertiesReceivedScenario)"]/*' />
        protected virtual async Task<DynamicProperties> OnClientPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            // Unlike the other async hooks, this one has no try/catch, so a handler exception
            // propagates to whoever asked for the properties response.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPropertiesReceivedAsync"))
            {
                // With no subscriber the method returns null, so callers must treat null as "no
                // response properties".
                var eventHandler = ClientPropertiesReceivedAsync;
                if (eventHandler != null)
                {
                    var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties, scenario, false);
                    // The handlers run first, and the method then returns whatever value they left
                    // in eventArgs.Response.
                    await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    return eventArgs.Response;
                }

                return null;
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnPropertiesReceivedOneWayAsync(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,Obrotro.Networking.WebSocket.Core.DynamicProperties,Obrotro.Networking.WebSocket.Hub.PropertiesReceivedScenario)"]/*' />
        protected virtual async Task OnPropertiesReceivedOneWayAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            // The one-way variant raises the same ClientPropertiesReceivedAsync event, but it
            // discards the response and logs handler failures instead of throwing them.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnPropertiesReceivedOneWayAsync"))
            {
                var eventHandler = ClientPropertiesReceivedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        // The event args are built inside the try, so a failure in the constructor
                        // is logged the same way as a handler failure.
                        var eventArgs = new RpcHubClientPropertiesReceivedEventArgs(from, properties,
                            scenario, false);
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(new TC(m_tcms),
                                "RpcHubClient.OnPropertiesReceivedOneWayAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnServersListReceivedAsync(Obrotro.Networking.WebSocket.Hub.RpcHubServersListReceivedEventArgs)"]/*' />
        protected virtual async Task OnServersListReceivedAsync(RpcHubServersListReceivedEventArgs eventArgs)
        {
            // The event args are passed through from the caller unchanged, and handler failures
            // are logged rather than rethrown.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync"))
            {
                var eventHandler = ServersListReceivedAsync;
                if (eventHandler != null)
                {
                    try
                    {
                        await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);

                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnServersListReceivedAsync - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnClientPreDisconnectAsync(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,Obrotro.Networking.WebSocket.Core.DynamicProperties)"]/*' />
        protected virtual async Task OnClientPreDisconnectAsync(RpcHubConnection from, DynamicProperties properties)
        {
            // There is no try/catch here, so a failing pre-disconnect handler surfaces to the
            // caller of this hook.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientPreDisconnectAsync"))
            {
                var eventHandler = ClientPreDisconnectAsync;
                if (eventHandler != null)
                {
                    // The sending connection and the properties it sent are wrapped together as
                    // the handlers' only input.
                    var eventArgs = new RpcHubClientPreDisconnectEventArgs(from, properties);
                    await eventHandler.InvokeAsync(eventArgs).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Exposes the internal RpcClient that the conversion methods below delegate to; derived
        /// classes can override what is returned.
        /// </summary>
        protected virtual RpcClient Owner
        {
            get
            {
                return m_rpcClient;
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnRpcRoundtrip(Obrotro.Networking.WebSocket.Rpc.IRpcHubRoundtripArgs,System.TimeSpan,System.TimeSpan,System.TimeSpan,System.TimeSpan,System.TimeSpan,System.TimeSpan)"]/*' />
        protected internal virtual void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            // The ConnectionId is attached to the trace context, so the roundtrip line can be
            // correlated with other traces for the same connection.
            var tc = new TC(m_tcms);
            tc.Add("ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId);
            // Every duration is written in milliseconds with two decimals; for example, a 1.5 ms
            // send latency appears as "SL=1.50".
            Log.Rpc.TraceInformation(tc,
                "RpcHubClient.OnRpcRoundtrip - [MessageId='{0}', ServiceId='{1}', OperationId='{2}', Local={3:0.00}, Remote={4:0.00}, SL={5:0.00}, NL={6:0.00}, DL={7:0.00}, TL={8:0.00}, HostId='{9}']",
                    rpcHubRoundtripArgs.RequestInfo.MessageId, rpcHubRoundtripArgs.RequestInfo.ServiceId, rpcHubRoundtripArgs.RequestInfo.OperationId,
                    localElapsed.TotalMilliseconds, remoteElapsed.TotalMilliseconds,
                    sendLatency.TotalMilliseconds, networkLatency.TotalMilliseconds,
                    dispatchLatency.TotalMilliseconds, totalLatency.TotalMilliseconds,
                    rpcHubRoundtripArgs.Connection.HostId);
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.CreateInternalRpcClient"]/*' />
        protected virtual RpcClient CreateInternalRpcClient()
        {
            // m_isGatewayClient selects the RpcClient subclass; both receive this hub client and
            // the same m_rpcOptions object that EnsureStartedAsync fills in.
            if (m_isGatewayClient)
            {
                return new GatewayRpcClient(this, m_rpcOptions);
            }
            else
            {
                return new InternalRpcClient(this, m_rpcOptions);
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnVirtualConnectionsAdded(Obrotro.Networking.WebSocket.Hub.RpcHubVirtualConnectionsAddedEventArgs)"]/*' />
        protected virtual void OnVirtualConnectionsAdded(RpcHubVirtualConnectionsAddedEventArgs eventArgs)
        {
            // This event is synchronous and uses the standard sender/args delegate form, with this
            // client as the sender.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded"))
            {
                var eventHandler = VirtualConnectionsAdded;
                if (eventHandler != null)
                {
                    try
                    {
                        // A subscriber exception is caught below, so it cannot escape into the
                        // code that reported the added virtual connections.
                        eventHandler?.Invoke(this, eventArgs);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsAdded - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnVirtualConnectionsRemoved(Obrotro.Networking.WebSocket.Hub.RpcHubVirtualConnectionsRemovedEventArgs)"]/*' />
        protected virtual void OnVirtualConnectionsRemoved(RpcHubVirtualConnectionsRemovedEventArgs eventArgs)
        {
            // Mirrors OnVirtualConnectionsAdded for removals, with the same synchronous invocation
            // and logging of subscriber failures.
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsRemoved"))
            {
                var eventHandler = VirtualConnectionsRemoved;
                if (eventHandler != null)
                {
                    try
                    {
                        eventHandler?.Invoke(this, eventArgs);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnVirtualConnectionsRemoved - Error: {0}", ex);
                        }
                    }
                }
            }
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.ConvertExceptionToResult(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,System.Exception)"]/*' />
        protected virtual object ConvertExceptionToResult(RpcHubConnection rpcHubConnection, Exception exception)
        {
            // Unwraps the hub connection to its underlying Connection and lets the internal
            // RpcClient produce the result object.
            return m_rpcClient.InternalConvertExceptionToResult(rpcHubConnection.Connection, exception);
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.ConvertResultToException(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,Obrotro.Networking.WebSocket.Rpc.IRpcRequestInfo,System.Object)"]/*' />
        protected virtual Exception ConvertResultToException(RpcHubConnection rpcHubConnection, IRpcRequestInfo requestInfo, object result)
        {
            // This is the reverse of ConvertExceptionToResult; the request info is passed along so
            // the RpcClient can build the exception for that specific call.
            return m_rpcClient.InternalConvertResultToException(rpcHubConnection.Connection, requestInfo, result);
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.OnBytesReceived(Obrotro.Networking.WebSocket.Hub.RpcHubConnection,System.IO.Stream)"]/*' />
        protected internal virtual void OnBytesReceived(RpcHubConnection rpcHubConnection, Stream stream)
        {
            // Raised synchronously, with the stream passed directly to the handlers inside the
            // event args.
            var eventHandler = BytesReceived;
            if (eventHandler != null)
            {
                try
                {
                    // A new event args object is created for each call, and a subscriber exception
                    // is logged below rather than rethrown.
                    eventHandler(this, new RpcHubBytesReceivedEventArgs(rpcHubConnection, stream));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnBytesReceived - Error: {0}", ex);
                    }
                }
            }
        }

        /// <summary>
        /// A null m_internalStopAsyncTask means the client is already started, so the fast path
        /// returns a completed task without queuing any work.
        /// </summary>
        protected virtual Task EnsureStartedAsync()
        {
            lock (ThisLock)
            {
                if (m_internalStopAsyncTask == null)
                    return Task.CompletedTask;
            }
            // The slow path runs on the thread pool because it blocks synchronously on the stop
            // task.
            return Task.Run(() =>
            {
                try
                {
                    // The check is repeated under the lock because another caller may have started
                    // the client between the first check and this point.
                    lock (ThisLock)
                    {
                        if (m_internalStopAsyncTask == null)
                            return Task.CompletedTask;

                        // This blocks until the pending stop finishes; its bool result is used
                        // below to force the encoders factory to be rebuilt, and the log calls it
                        // isRestarting.
                        var encoderInstallModeFlagsUpdated = m_internalStopAsyncTask.ConfigureAwait(false).GetAwaiter().GetResult();

                        // MarkAsStarted takes ThisLock again, which succeeds because Monitor locks
                        // are reentrant on the same thread; it clears m_internalStopAsyncTask so
                        // that later calls take the fast path, and its return value is ignored
                        // here.
                        MarkAsStarted();

                        using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.BeforeStartAsync"))
                        {
                            // Each start gets a fresh MovingAverage, so no values from a previous
                            // run carry over.
                            m_connectedClients = new MovingAverage(10);

                            // Registers the proxy for calls to the hub server and the service that
                            // answers hub-client calls, each under its fixed service id.
                            m_rpcOptions.AddProxies(new RpcProxy[] { new RpcProxy<IRpcHubServer>() { m_serviceId = RpcHubServerServiceId } });
                            m_rpcOptions.AddServices(new RpcService[] { new RpcService<IRpcHubClient, RpcHubClientTarget>() { m_serviceId = RpcHubClientServiceId } });

                            // These option values are copied again on every start, so changes made
                            // to m_clientOptions between runs take effect on the next start.
                            m_rpcOptions.BytesEnabled = m_clientOptions.BytesEnabled;
                            m_rpcOptions.MaxBatchSize = m_clientOptions.MaxBatchSize;
                            m_rpcOptions.MaxPendingAcks = m_clientOptions.MaxPendingAcks;
                            m_rpcOptions.SendMultipleAcks = m_clientOptions.SendMultipleAcks;
                            m_rpcOptions.DumpSerialization = m_clientOptions.DumpSerialization;

                            // A dispatch pool is chosen only when none was supplied: -1 selects
                            // the static CLR pool, 0 selects the unbounded default, and any other
                            // value selects a bounded pool. For example, 8 calls GetInstance(8,
                            // idle time), and -2 also ends up in the bounded branch.
                            if (m_rpcOptions.DispatchThreadPool == null)
                            {
                                if (m_clientOptions.MaxDispatchConcurrency == -1)
                                {
                                    m_rpcOptions.DispatchThreadPool = StaticClrDispatchThreadPool.Instance;
                                }
                                else if (m_clientOptions.MaxDispatchConcurrency == 0)
                                {
                                    m_rpcOptions.DispatchThreadPool = DefaultUnbondedDispatchThreadPool.GetInstance();
                                }
                                else
                                {
                                    m_rpcOptions.DispatchThreadPool = DefaultBondedDispatchThreadPool.GetInstance(m_clientOptions.MaxDispatchConcurrency, m_clientOptions.MaxDispatchThreadIdleTime);
                                }
                            }

                            // FavorSynchronousOutbound makes the send and streaming queues run on
                            // the dispatch pool.
                            if (m_clientOptions.FavorSynchronousOutbound)
                            {
                                if (m_clientOptions.MaxDispatchConcurrency >= 0 || m_rpcOptions.DispatchThreadPool != null)
                                {
                                    // The pools are re-pointed only when the three are not already
                                    // the same object, so a restart with aligned pools does not
                                    // add references again.
                                    if (m_rpcOptions.StreamingQueueThreadPool != m_rpcOptions.SendQueueThreadPool || m_rpcOptions.SendQueueThreadPool != m_rpcOptions.DispatchThreadPool)
                                    {
                                        m_rpcOptions.SendQueueThreadPool = m_rpcOptions.DispatchThreadPool;
                                        m_rpcOptions.StreamingQueueThreadPool = m_rpcOptions.DispatchThreadPool;

                                        // The pool is now held by two more option slots, so a
                                        // ref-counted pool gets one AddRef for each slot.
                                        var refCounted = m_rpcOptions.DispatchThreadPool as IRefCountedDisposable;
                                        if (refCounted != null)
                                        {
                                            refCounted.AddRef();
                                            refCounted.AddRef();
                                        }
                                    }
                                }
                            }

                            // The encoders factory is built when none exists or when the stop
                            // result requests a rebuild; otherwise the existing factory is kept.
                            if ((m_rpcOptions.EncodersFactory == null) || encoderInstallModeFlagsUpdated)
                            {
                                using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.EnsureStartedAsync - Calling CreateDefaultEncodersFactory... [EncodersFactory {0} null] [isRestarting={1}]",
                                            (m_rpcOptions.EncodersFactory == null ? "==" : "!="), encoderInstallModeFlagsUpdated))
                                {
                                    // Encoding format and compression level come from the client
                                    // options.
                                    m_rpcOptions.CreateDefaultEncodersFactory(m_clientOptions.UseJsonEncoding, m_clientOptions.CompressionLevel);
                                }
                            }
                            else
                            {
                                Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.EnsureStartedAsync - CreateDefaultEncodersFactory skipped because [Options.EncodersFactory != null && isRestarting == false]");
                            }
                        }
                    }

                    // Returning a completed task from the lambda lets the unwrapped task returned
                    // by Task.Run complete once this setup is done.
                    return Task.CompletedTask;
                }
                catch
                {
                    // Any failure during setup disposes the client and rethrows, so the returned
                    // task faults with the original exception.
                    Dispose();
                    throw;
                }
            });
        }

        /// <include file='../Hub/Documentation.xml' path='doc/members/member[@name="M:Obrotro.Networking.WebSocket.Hub.RpcHubClient.MarkAsStarted"]/*' />
        protected bool MarkAsStarted()
        {
            // Reports whether the client had been disposed and was brought back by this call.
            bool wasDisposed = false;
            lock (ThisLock)
            {
                // A null stop task means the client has already started, so a second start throws.
                if (m_internalStopAsyncTask == null)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_AlreadyStarted);
                }

                // A stop that is still running, or that faulted or was canceled, also blocks the
                // start.
                if (m_internalStopAsyncTask.Status != TaskStatus.RanToCompletion)
                {
                    throw new InvalidOperationException(MainResources.DatagramClient_Exception_StopAsyncInProgress);
                }

                // A disposed client is brought back to life: the flag is cleared and the object is
                // registered for finalization again, and the method then returns true.
                if (m_isDisposed)
                {
                    wasDisposed = true;
                    m_isDisposed = false;
                    GC.ReRegisterForFinalize(this);
                }
                m_internalStopAsyncTask = null;
            }
            return wasDisposed;
        }

        /// <summary>
        /// The casts below expect the hub's own accept data, connect tag and accept tag; any other
        /// type throws, and the exception is logged and rethrown by the catch.
        /// </summary>
        private Task RpcClient_ClientConnectingAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync"))
            {
                try
                {
                    var acceptData = (RpcHubAcceptData)eventArgs.AcceptData;
                    RpcHubClientConnectingEventArgs connectingEventArgs = (RpcHubClientConnectingEventArgs)eventArgs.ConnectTag;
                    var rpcHubConnection = new RpcHubConnection(RpcHubVersionFromString(acceptData.RpcHubVersion), this, eventArgs.Connection, acceptData.HostId, eventArgs.RequestUri, (DynamicProperties)acceptData.ConnectionProperties, connectingEventArgs.ConnectSequence, connectingEventArgs.ConnectTime);

                    // The Tag links the raw connection back to its hub wrapper.
                    eventArgs.Connection.Tag = rpcHubConnection;

                    Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - [HostId='{0}', ConnectionId='{1}', Uri='{2}']",
                        rpcHubConnection.HostId, rpcHubConnection.ConnectionId, rpcHubConnection.RequestUri);

                    var eventArgsTag = (RpcHubClientAcceptTag)eventArgs.AcceptTag;

                    // The lock keeps the revision bump, the dictionary update and the snapshot
                    // rebuild together as one step with respect to other connects.
                    lock (m_connectionsByHostId)
                    {
                        // The revision is incremented and stored in both the field and the tag;
                        // for example, 4 becomes 5 and both then hold 5.
                        m_connectionsRevision = eventArgsTag.ConnectionsRevision = ++m_connectionsRevision;

                        // A second connection from the same HostId replaces the first one, so at
                        // most one connection per host stays in the dictionary.
                        if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out var existingRpcHubConnection))
                        {
                            // Disconnect the older connection, because this new connection
                            // is replacing it...
                            //
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out var _);
                            // The snapshot array is rebuilt and swapped in atomically, so readers
                            // such as OnClientDisconnectedAsync see a whole array rather than one
                            // being changed under them.
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            // The old connection is told which ConnectionId and revision replaced
                            // it before it is disconnected.
                            existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, eventArgsTag.ConnectionsRevision);

                            eventArgsTag.ReplacedConnectionId = existingRpcHubConnection.ConnectionId;

                            Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Existing connection found for HostId '{0}': [ConnectionId='{1}'] being replaced by: [ConnectionId='{2}'] ConnectionsRevision={3}",
                                rpcHubConnection.HostId, eventArgsTag.ReplacedConnectionId, rpcHubConnection.ConnectionId, eventArgsTag.ConnectionsRevision);

                            // The old connection is disconnected in the background with the send
                            // timeout, so the new connect does not wait for it; the continuation
                            // uses task.Wait to surface and log any failure.
                            Task.Run(() => existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose,
                                m_clientOptions.SendTimeout)).ContinueWith(task =>
                                   {
                                       try
                                       {
                                           task.Wait();
                                       }
                                       catch (Exception ex)
                                       {
                                           if (!IsDisposed)
                                           {
                                               Log.Hub.TraceError(new TC(m_tcms),
                                                   "RpcHubClient.RpcClient_ClientConnectingAsync - Error attempting to disconnect [{0}]:" + Environment.NewLine + "{1}",
                                                   existingRpcHubConnection, ex);
                                           }
                                       }
                                   }, TaskScheduler.Default);
                        }

                        // Add this connection to the clients dictionary...
                        m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                        // The snapshot is rebuilt after the add so it includes the new connection.
                        Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                    }

                    // The initial properties are delivered in the background without being
                    // awaited; the one-way hook logs handler failures itself.
                    if (acceptData.Properties != null)
                    {
                        Task.Run(() => OnPropertiesReceivedOneWayAsync(rpcHubConnection, (DynamicProperties)acceptData.Properties, PropertiesReceivedScenario.OnConnected));
                    }

                    // If a servers list is known and has an entry for this HostId, the
                    // connection's RequestUri is replaced with that redirect URI.
                    if (m_serversList != null && m_serversList.TryGetValue(rpcHubConnection.HostId, out var redirectUri))
                    {
                        _ = rpcHubConnection.RequestUri;
                        rpcHubConnection.RequestUri = redirectUri;
                    }

                    // The finished connection is stashed in the accept tag, which is where
                    // RpcClient_ClientConnectedAsync reads it from.
                    eventArgsTag.RpcHubConnection = rpcHubConnection;
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectingAsync - Error: {0}", ex);
                    }
                    // The exception is rethrown after logging, so the RpcClient sees the connect
                    // fail.
                    throw;
                }

                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// This relies on RpcClient_ClientConnectingAsync having already filled the same accept tag
        /// with the connection, revision and replaced id.
        /// </summary>
        private async Task RpcClient_ClientConnectedAsync(RpcClientConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.RpcClient_ClientConnectedAsync"))
            {
                var eventArgsTag = (RpcHubClientAcceptTag)eventArgs.AcceptTag;
                // The connected event is raised with the revision and replaced ConnectionId
                // recorded while the connection was being accepted.
                await OnClientConnectedAsync(new RpcHubClientConnectedEventArgs(eventArgsTag.RpcHubConnection, eventArgsTag.RpcHubClientConnectionAcceptedEventArgs, eventArgsTag.ConnectionsRevision, eventArgsTag.ReplacedConnectionId)).ConfigureAwait(false);

                // If the server is this client's gateway, remember this connection as the gateway connection.
                if (eventArgsTag.RpcHubConnection.IsGatewayClient)
                {
                    // The gateway connection is published with an atomic exchange, and only after
                    // the connected event has been raised.
                    Interlocked.Exchange(ref m_gatewayConnection, eventArgsTag.RpcHubConnection);
                }
            }
        }
    }
}
