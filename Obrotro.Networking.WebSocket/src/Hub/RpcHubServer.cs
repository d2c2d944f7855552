using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

using System.Net;
using System.Net.WebSockets;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Represents a RpcHub server.
    /// </summary>
    public class RpcHubServer : RpcHubClient
    {
        internal RpcServer m_rpcServer;
        private RpcHubServerOptions m_serverOptions;
        internal RpcHubInterGateway m_interGateway;

        /// <summary>
        /// Gets the RpcHub server's options as specified in <see cref="StartServerAsync"/>.
        /// </summary>
        public RpcHubServerOptions Options
        {
            get => m_serverOptions;
            // Setting the options also sets the client options, so both sides share one object.
            protected set => m_clientOptions = m_serverOptions = value;
        }

        /// <summary>
        /// Gets or sets TCMS related information for the RpcHub server.
        /// </summary>
        public string Tcms
        {
            get => m_tcms;
            set
            {
                // Null is stored as an empty string and passed to the server and client that
                // already exist.
                m_tcms = value ?? string.Empty;

                // RpcHubClient defines Tcms and ensure Tcms is set through it, but
                // RpcHubServer while being a sub class also has references to RpcServer and RpcClient
                // and we want to ensure Tcms is set there as well.

                if( m_rpcServer != null )
                {
                    m_rpcServer.Tcms = m_tcms;
                }

                if( m_rpcClient != null )
                {
                    m_rpcClient.Tcms = m_tcms;
                }
            }
        }

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="ServerAcceptConnectionAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerAcceptConnectionEventArgs> ServerAcceptConnectionAsync;

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="ServerConnectingAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectingAsync;

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="ServerConnectedAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerConnectedEventArgs> ServerConnectedAsync;

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="ServerDisconnectedAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerDisconnectedEventArgs> ServerDisconnectedAsync;

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="OnServerPropertiesReceivedAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubServerPropertiesReceivedEventArgs> ServerPropertiesReceivedAsync;

        /// <summary>
        /// Enables a task-based asynchronous handler for the <see cref="QueryServersListAsync"/> event.
        /// </summary>
        public event AsyncEventHandler<RpcHubQueryServersListEventArgs> QueryServersListAsync;

        /// <summary>
        /// Gets a value indicating whether the server has been enabled to also act as a gateway towards more server-less clients.
        /// </summary>
        /// <seealso cref="RpcHubInterGateway"/>
        public bool IsGatewayServer => m_interGateway != null;

        /// <summary>
        /// Gets the reference to the inter-gateway object, if the server is a gateway server. Otherwise, returns null.
        /// </summary>
        /// <seealso cref="RpcHubInterGateway"/>
        public RpcHubInterGateway InterGateway => m_interGateway;

        ///<summary>
        ///Gets a RpcHub server with the specified name.
        ///</summary>
        ///<param name="instanceName">The name for the instance. The empty string ("") is used by default.</param>
        ///<returns>The RpcHub server associated with the specified name.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static RpcHubServer GetServerInstance(string instanceName = "") => GetInstance(instanceName, () => new RpcHubServer(instanceName));

        /// <summary>
        /// Initializes a new instance of the RpcHubServer class and defines the instance name.
        /// Use <see cref="GetServerInstance(string)"/> to get an instance.
        /// </summary>
        /// <param name="instanceName">The name for the instance. The empty string ("") is used by default.</param>
        protected RpcHubServer(string instanceName)
            : base(instanceName)
        {
            // The hub client proxy, the hub server service and the bytes service are registered in
            // every instance before it is started.
            AddProxies(new RpcProxy<IRpcHubClient>() { m_serviceId = RpcHubClientServiceId });
            AddServices(new RpcService<IRpcHubServer, RpcHubServerTarget>() { m_serviceId = RpcHubServerServiceId });

            m_rpcOptions.BytesService = new RpcBytesService<RpcHubBytesTarget>();
        }

        /// <summary>
        /// Adds services.
        /// </summary>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer AddServices(params RpcService[] services)
        {
            m_rpcOptions.AddServices(services);
            return this;
        }

        /// <summary>
        /// Adds proxies.
        /// </summary>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer AddProxies(params RpcProxy[] proxies)
        {
            m_rpcOptions.AddProxies(proxies);
            return this;
        }

        /// <summary>
        /// Clears the user defined services.
        /// </summary>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer ClearServices()
        {
            // Only the built-in services, whose ids start with "*", are kept. ClearProxies applies
            // the same rule to proxies.
            m_rpcOptions.Inbound = m_rpcOptions.Inbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }

        /// <summary>
        /// Clears the user defined proxies.
        /// </summary>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer ClearProxies()
        {
            m_rpcOptions.Outbound = m_rpcOptions.Outbound.Where(s => s.ServiceId.StartsWith("*", StringComparison.Ordinal)).EnumerableToVector();
            return this;
        }

        /// <summary>
        /// Used to add any known types for the encoder that are not automatically discoverable.
        /// </summary>
        /// <param name="knownTypes">The types.</param>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer AddEncoderKnownTypes(params Type[] knownTypes)
        {
            m_rpcOptions.AddEncoderKnownTypes(knownTypes);
            return this;
        }

        /// <summary>
        /// Used to add any known types for the decoder that are not automatically discoverable.
        /// </summary>
        /// <param name="knownTypes">The types.</param>
        /// <returns><see cref="RpcHubServer"/>.</returns>
        public RpcHubServer AddDecoderKnownTypes(params Type[] knownTypes)
        {
            m_rpcOptions.AddDecoderKnownTypes(knownTypes);
            return this;
        }

        /// <summary>
        /// Starts an RpcHub server.
        /// </summary>
        /// <param name="hostId">The unique hostid (fully qualified domain name) for this RpcHub server.</param>
        /// <param name="options">The options for the RpcHub server. For details, see <see cref="RpcHubServerOptions"/>.</param>
        /// <returns>A Task instance, representing the asynchronous operation of starting the server.</returns>
        /// <exception cref="ArgumentNullException">Thrown when hostid or options are null.</exception>
        public Task StartServerAsync(string hostId, RpcHubServerOptions options)
        {
            return this.StartServerAsync(hostId, options, interGateway: null, getInterGatewayUris: null, interGatewayOptions: null);
        }

        /// <summary>
        /// Starts an RpcHub server with inter-gateway functionality.
        /// </summary>
        /// <param name="hostId">The unique hostid (fully qualified domain name) for this RpcHub server.</param>
        /// <param name="options">The options for the RpcHub server. For details, see <see cref="RpcHubServerOptions"/>.</param>
        /// <param name="interGateway">An instance of RpcHubInterGateway.</param>
        /// <param name="getInterGatewayUris">A call back to get the URIs of "peer" gateways to which this gateway should connect to.</param>
        /// <param name="interGatewayOptions">The inter-gateway specific options.</param>
        /// <returns>A Task instance, representing the asynchronous operation of starting the server.</returns>
        /// <exception cref="ArgumentNullException">Thrown when hostid or options are null.</exception>
        public virtual async Task StartServerAsync(string hostId, RpcHubServerOptions options, RpcHubInterGateway interGateway, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
        {
            if (hostId == null) throw new ArgumentNullException(nameof(hostId));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Starting a second time is only allowed when a client already set the host id, and
            // then the host id has to match.
            lock( ThisLock )
            {
                if( m_hostId != null )
                {
                    if( m_rpcClient != null )
                    {
                        if( m_hostId != hostId ) throw new InvalidOperationException("Server and Client must use the same HostId.");
                    }
                    else
                    {
                        throw new InvalidOperationException("Already started.");
                    }
                }

                m_hostId = hostId;
            }
            
            // The Tcms value is built once the host id is set, and it is passed to the RPC server
            // as soon as that server is created.
            m_tcms = BuildTcms();

            using (Log.Hub.TraceEntryExit($"RpcHubServer.StartServerAsync"))
            {

                Options = options;

                // The gateway service and proxy are added before the RPC server is created, so the
                // server is built from the final options.
                if (interGateway != null)
                {
                    AddServices(new RpcService<IRpcGatewayServer>(RpcHubServerServiceId) { m_serviceId = RpcGatewayServerServiceId });
                    AddProxies(new RpcProxy<IRpcGatewayClient>() { m_serviceId = RpcGatewayClientServiceId });
                    
                    m_interGateway = interGateway;
                }

                m_rpcOptions.MaxMessageSize = options.MaxMessageSize;
                m_rpcOptions.PassThroughKnownExceptions = options.PassThroughKnownExceptions;
                m_rpcServer = CreateInternalRpcServer();
                m_rpcServer.SendTimeout = m_serverOptions.SendTimeout;
                m_rpcServer.Tag = this;

                m_rpcServer.Tcms = m_tcms;

                m_rpcOptions.RequestOutInspector = options.ServerRequestOutInspector;
                m_rpcOptions.RequestInInspector = options.ServerRequestInInspector;
                m_rpcOptions.ReplyOutInspector = options.ServerReplyOutInspector;
                m_rpcOptions.ReplyInInspector = options.ServerReplyInInspector;

                var urls = m_serverOptions.Urls;

                // Every URL is given a trailing slash, in place in the options array.
                for (int i = urls.Length - 1; i >= 0; --i)
                {
                    if (!urls[i].EndsWith("/", StringComparison.Ordinal))
                    {
                        urls[i] += "/";
                    }

                    Log.Hub.TraceInformation($"RpcHubServer.StartServerAsync - Url[{i}]='{urls[i]}'");
                }


                if (!IsGatewayServer)
                {
                    m_rpcServer.RestartedAsync += RpcServer_RestartedAsync;
                }

                await this.EnsureStartedAsync().ConfigureAwait(false);

                await m_rpcServer.StartServerAsync(options.ListenerThreads, urls).ConfigureAwait(false);

                // For a gateway, bytes support is switched on after the listener starts. Init runs
                // only after the inter-gateway has started, because it reads the inter-gateway's
                // client and server.
                if (m_interGateway != null)
                {
                    if (!options.BytesEnabled)
                    {
                        options.BytesEnabled = true;
                        Log.Hub.TraceWarning($"RpcHubServer.StartServerAsync - Coerced {nameof(RpcHubServerOptions.BytesEnabled)} = {bool.TrueString} because it's for Gateway client functionality.");
                    }

                    await m_interGateway.StartInterGatewayAsync(this, hostId, getInterGatewayUris, interGatewayOptions).ConfigureAwait(false);
                    
                    ((GatewayRpcServer)m_rpcServer).Init();
                }
            }
        }

        /// <summary>
        /// Notifies all the connected RpcHub clients to refresh their servers lists via. <see cref="ServerPropertiesReceivedAsync"/> event.
        /// </summary>
        /// <param name="newRevision">The new revision number of the servers list.</param>
        /// <param name="force">Indicates to the client whether the new revision number of the servers list should be updated even if the revision number is lesser than the revision number known to the servers list provider.</param>
        /// <returns>Task instance, representing the asynchronous operation of refreshing the RpcHub client servers list of all clients. Returns TrySetRevisionResult: a Task of TrySetRevisionResult and Exception.</returns>
        /// <seealso cref="RpcHubClient.TrySetRevisionNumber"/>
        /// <exception cref="ArgumentNullException">Thrown when request is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when request is null.</exception>
        public Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevision, bool force = false)
        {
            return this.RefreshServersListAsync(newRevision, m_serverOptions.SequentialDisconnectInterval, force);
        }
        
        /// <summary>
        /// Notifies all the connected RpcHub clients to refresh their servers lists via. <see cref="ServerPropertiesReceivedAsync"/> event.
        /// </summary>
        /// <param name="newRevision">The new revision number of the servers list.</param>
        /// <param name="staggerInterval">Interval time between each client's refresh. E.g. Server has 100 clients connected, staggerInterval = 300 milliseconds, it will gradually engage by sending refresh message to the next client in every 300 milliseconds. If staggerInterval is 0, it will send the notification all at once.</param>
        /// <param name="force">Indicates to the client whether the new revision number of the servers list should be updated even if the revision number is lesser than the revision number known to the servers list provider.</param>
        /// <returns>Task instance, representing the asynchronous operation of refreshing the RpcHub client servers list of all clients. Returns TrySetRevisionResult: a Task of TrySetRevisionResult and Exception.</returns>
        /// <seealso cref="RpcHubClient.TrySetRevisionNumber"/>
        /// <exception cref="ArgumentNullException">Thrown when request is null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when request is null.</exception>
        public async Task<IDictionary<RpcHubConnection, object>> RefreshServersListAsync(long newRevision, TimeSpan staggerInterval, bool force = false)
        {
            // Negative intervals act as zero, which sends every refresh at once.
            if (staggerInterval <= TimeSpan.Zero) staggerInterval = TimeSpan.Zero;

            using (Log.Hub.TraceEntryExit($"RpcHubServer.RefreshServersListAsync - Force={force}"))
            {

                var request = new RpcHubRefreshServersListRequest()
                {
                    NewRevisionNumber = newRevision,
                    Force = force
                };


                var results = new ConcurrentDictionary<RpcHubConnection, object>();

                int delay = 0;
                int interval = (int)staggerInterval.TotalMilliseconds;

                // At most eight refreshes per processor core are in flight at once.
                using (var semaphore = new SemaphoreSlim(Environment.ProcessorCount * 8))
                {
                    // Virtual connections are skipped. Every result is either the client's current
                    // revision or the exception from that client.
                    await Task.WhenAll(m_connections
                        .Where(item => !item.IsVirtual)
                        .Select(async rpcHubConnection =>
                        {
                            await semaphore.WaitAsync().ConfigureAwait(false);

                            try
                            {
                                // Each send is given a growing delay hint. With interval 300 ms,
                                // the sends get 300, 600, 900 ms and so on, in the order they take
                                // the semaphore. The request object is shared, so the delay is
                                // only reliable at the moment it is set.
                                request.Delay = TimeSpan.FromMilliseconds(Interlocked.Add(ref delay, interval));

                                long currentRevision = 0;

                                Log.Hub.TraceInformation($"RpcHubServer.RefreshServersListAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}'] Sending...");

                                using (Log.Hub.TracePerformance($"RpcHubServer.RefreshServersListAsync", sw => $"RpcHubServer.RefreshServersListAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}', CurrentRevision={currentRevision}] Took: {sw.Elapsed}"))
                                {
                                    var reply = await rpcHubConnection.Connection.GetChannel<IRpcHubClient>(RpcHubClientServiceId).RefreshServersListAsync(request).ConfigureAwait(false);
                                    currentRevision = reply.CurrentRevisionNumber;
                                    results.TryAdd(rpcHubConnection, currentRevision);
                                }
                            }
                            catch (Exception ex)
                            {
                                results.TryAdd(rpcHubConnection, ex);
                                if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RefreshServersListAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}'] Error: {ex}");
                            }
                            finally
                            {
                                semaphore.Release();
                            }

                        }))
                        .ConfigureAwait(false);
                }

                return results;
            }
        }

        /// <summary>
        /// Disconnects all the non-inter-gateway clients from the RPC hub server.
        /// </summary>
        /// <param name="properties">The additional properties to be sent as part of disconnect notification to each client. For versions prior to 1.5.1, this should be null.</param>
        /// <param name="closeStatusDescription">The description of why the disconnect was requested.</param>
        /// <returns>A Task instance, representing the asynchronous operation of disconnecting clients. Returns Dictionary of RpcHubConnection and Task completion status or an exception (if any) for result.</returns>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return this.DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, m_serverOptions.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Disconnects all the non-inter-gateway clients from the RPC hub server.
        /// </summary>
        /// <param name="staggerInterval">Interval time between each client disconnecting. E.g. Server has 100 clients connected, staggerInterval = 300 milliseconds, it will disconnect all gradually in every 300 milliseconds. If staggerInterval is 0, it will send the notification all at once.</param>
        /// <param name="properties">The additional properties to be sent as part of disconnect notification to each client. For versions prior to 1.5.1, this should be null.</param>
        /// <param name="closeStatusDescription">The description of why the disconnect was requested.</param>
        /// <returns>A Task instance, representing the asynchronous operation of disconnecting clients. Returns Dictionary of RpcHubConnection and Task completion status or an exception (if any) for result.</returns>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectNonGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return this.DisconnectSequentiallyAsync(item => !item.IsGatewayClient && !item.IsVirtual, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Disconnects all the inter-gateway clients from the RPC hub server.
        /// </summary>
        /// <param name="properties">The additional properties to be sent as part of disconnect notification to each client. For versions prior to 1.5.1, this should be null.</param>
        /// <param name="closeStatusDescription">The description of why the disconnect was requested.</param>
        /// <returns>Task instance, representing the asynchronous operation of disconnecting clients. Returns Dictionary of RpcHubConnection and Task completion status or an exception (if any) for result.</returns>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return this.DisconnectSequentiallyAsync(item => item.IsGatewayClient, m_serverOptions.SequentialDisconnectInterval, properties, closeStatusDescription);
        }

        /// <summary>
        ///  Disconnects all the inter-gateway clients from the RPC hub server.
        /// </summary>
        /// <param name="staggerInterval">Interval time between each client disconnecting. E.g. Server has 100 clients connected, staggerInterval = 300 milliseconds, it will disconnect all gradually in every 300 milliseconds. If staggerInterval is 0, it will send the notification all at once.</param>
        /// <param name="properties">The additional properties to be sent as part of disconnect notification to each client. For versions prior to 1.5.1, this should be null.</param>
        /// <param name="closeStatusDescription">The description of why the disconnect was requested.</param>
        /// <returns>Task instance, representing the asynchronous operation of disconnecting clients. Returns Dictionary of RpcHubConnection and Task completion status or an exception (if any) for result.</returns>
        public Task<IDictionary<RpcHubConnection, Exception>> DisconnectGatewayClientsAsync(TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            return this.DisconnectSequentiallyAsync(item => item.IsGatewayClient, staggerInterval, properties, closeStatusDescription);
        }

        /// <summary>
        /// Disconnects all the clients matching the predicate sequentially.
        /// </summary>
        /// <param name="predicate">The predicate to select which clients are to disconnect.</param>
        /// <param name="staggerInterval">Interval time between each client disconnecting. E.g. Server has 100 clients connected, staggerInterval = 300 milliseconds, it will disconnect all gradually in every 300 milliseconds. If staggerInterval is 0, it will send the notification all at once.</param>        
        /// <param name="properties">The additional properties to be sent as part of disconnect notification to each client. For versions prior to 1.5.1, this should be null.</param>
        /// <param name="closeStatusDescription">The description of why the disconnect was requested.</param>
        /// <returns>Task instance, representing the asynchronous operation of disconnecting clients. Returns Dictionary of RpcHubConnection and Task completion status or an exception (if any) for result.</returns>
        public async Task<IDictionary<RpcHubConnection, Exception>> DisconnectSequentiallyAsync(Func<RpcHubConnection, bool> predicate, TimeSpan staggerInterval, DynamicProperties properties = null, string closeStatusDescription = null)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.DisconnectSequentiallyAsync"))
            {
                var results = new ConcurrentDictionary<RpcHubConnection, Exception>();

                if (staggerInterval <= TimeSpan.Zero) staggerInterval = TimeSpan.Zero;

                var props = new Properties()
                {
                    Dictionary = (Dictionary<string, object>)properties
                };

                var tasks = new List<Task>();

                foreach (var rpcHubConnection in m_connections.Where(predicate))
                {
                    try
                    {
                        // Each client gets a best-effort pre-disconnect notice with a ten-second
                        // send timeout, and is then always disconnected, even if the notice fails.
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                try
                                {

                                    var proxy = rpcHubConnection.GetChannel<IRpcHubClient>(RpcHubClientServiceId);
                                    RpcContext.CallerSide.SendTimeout = Constants.TimeSpanTenSeconds;
                                    await proxy.PreDisconnectAsync(props).ConfigureAwait(false);
                                }
                                catch (Exception ex)
                                {

                                    if (!IsDisposed)
                                        Log.Hub.TraceError($"RpcHubServer.DisconnectSequentiallyAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}'] Error: {ex}");

                                }
                            }
                            finally
                            {
                                Log.Hub.TraceInformation($"RpcHubServer.DisconnectSequentiallyAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}'] Disconnecting...");
                                await rpcHubConnection.Connection.DisconnectAsync(closeStatusDescription).ConfigureAwait(false);
                            }
                        }));

                        // The stagger is applied between starting each client's disconnect. A null
                        // result only means the disconnect was started.
                        await Task.Delay(staggerInterval).ConfigureAwait(false);
                        results.TryAdd(rpcHubConnection, null);
                    }
                    catch (Exception ex)
                    {
                        results.TryAdd(rpcHubConnection, ex);
                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.DisconnectSequentiallyAsync - [HostId='{rpcHubConnection.HostId}', ConnectionId='{rpcHubConnection.ConnectionId}'] Error: {ex}");
                    }
                }

                await Task.WhenAll(tasks).ConfigureAwait(false);

                return results;

            }
        }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately prior to the serialization and sending of an outgoing RPC request.
        /// </summary>
        /// <value>The request out inspector.</value>
        public IRpcRequestOutInspector ServerRequestOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.RequestOutInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.RequestOutInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately after reception and de-serialization of an incoming RPC request.
        /// </summary>
        /// <value>The request in inspector.</value>
        public IRpcRequestInInspector ServerRequestInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.RequestInInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.RequestInInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately prior to the serialization and sending of an outgoing RPC reply.
        /// </summary>
        /// <value>The reply out inspector.</value>
        public IRpcReplyOutInspector ServerReplyOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.ReplyOutInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.ReplyOutInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately after reception and de-serialization of an incoming RPC reply.
        /// </summary>
        /// <value>The reply in inspector.</value>
        public IRpcReplyInInspector ServerReplyInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => m_rpcServer.ReplyInInspector; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => m_rpcServer.ReplyInInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately prior to the serialization and sending of an outgoing RPC request or reply.
        /// </summary>
        /// <value>The request out inspector.</value>
        public override IRpcRequestOutInspector RequestOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ServerRequestOutInspector == ClientRequestOutInspector ? ServerRequestOutInspector : null; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ServerRequestOutInspector = ClientRequestOutInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately after reception and de-serialization of an incoming RPC request or reply.
        /// </summary>
        /// <value>The request in inspector.</value>
        public override IRpcRequestInInspector RequestInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ServerRequestInInspector == ClientRequestInInspector ? ServerRequestInInspector : null; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ServerRequestInInspector = ClientRequestInInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately prior to the serialization and sending of an outgoing RPC reply.
        /// </summary>
        /// <value>The reply out inspector.</value>
        public override IRpcReplyOutInspector ReplyOutInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ServerReplyOutInspector == ClientReplyOutInspector ? ServerReplyOutInspector : null; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ServerReplyOutInspector = ClientReplyOutInspector = value; }

        /// <summary>
        /// Gets or sets the inspector that gets called immediately after reception and de-serialization of an incoming RPC reply.
        /// </summary>
        /// <value>The reply in inspector.</value>
        public override IRpcReplyInInspector ReplyInInspector { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ServerReplyInInspector == ClientReplyInInspector ? ServerReplyInInspector : null; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => ServerReplyInInspector = ClientReplyInInspector = value; }
        

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId) where TContract : class
        {
            // The server's own connections are searched first, then the client's connections if a
            // client exists. Null is returned when neither has the id.
            if( m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection) ||
                ( m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection) ) )
            {
                return rpcConnection.GetChannel<TContract>();
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection) ||
                (m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection)))
            {
                return rpcConnection.GetChannel<TContract>(serviceId);
            }

            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection) ||
                (m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection)))
            {
                rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                return rpcConnection.GetChannel<TContract>();
            }

            rpcHubConnection = null;
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
        {
            if (m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection) ||
                (m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection)))
            {
                rpcHubConnection = (RpcHubConnection)rpcConnection.Tag;
                return rpcConnection.GetChannel<TContract>(serviceId);
            }

            rpcHubConnection = null;
            return null;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public RpcHubConnection TryGetConnectionById(string connectionId)
        {
            if( m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection) ||
                ( m_rpcClient != null && m_rpcClient.m_connections.TryGetValue(connectionId, out rpcConnection) ) )
            {
                return (RpcHubConnection)rpcConnection.Tag;
            }

            return null;
        }

        /// <summary>
        /// Called before accepting an incoming connection. This allows the implementation to accept or reject the incoming connection.
        /// Return <see cref="EventArgs"/> with <see cref="Rejected"/> both false and <see cref="ServerAcceptConnectionAsync"/> false to reject the incoming connection. To accept, return <see cref="EventArgs"/> with <see cref="Accepted"/> true. You may also return <see cref="EventArgs"/> with <see cref="Rejected"/> true to explicitly indicate the client that the incoming connection is rejected, if desired.
        /// </summary>
        /// <param name="eventArgs"><see cref="EventArgs"/> containing information about the incoming connection.</param>
        protected virtual async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnServerAcceptConnectionAsync"))
            {
                var handlers = ServerAcceptConnectionAsync;

                if (handlers != null)
                {
                    try
                    {
                        await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.OnServerAcceptConnectionAsync - Error: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Called just before the connection is established, at which point the <see cref="ProtocolExtensions"/> and sub protocol have been negotiated.
        /// </summary>
        /// <param name="eventArgs"><see cref="EventArgs"/> containing information about the newly established connection to a server.</param>
        protected virtual async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnServerConnectingAsync"))
            {
                var handlers = ServerConnectingAsync;

                if (handlers != null)
                {
                    try
                    {
                        await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.OnServerConnectingAsync - Error: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Called as soon as the connection is confirmed as fully established, at which point communication may start. This is not called until after the remote server has confirmed the reception of the local "Hello" containing the response to the "Challenge", at which point is it guaranteed the local client can accept invocations from remote servers.
        /// </summary>
        /// <param name="eventArgs"><see cref="EventArgs"/> containing information about a newly connected client.</param>
        protected virtual async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnServerConnectedAsync"))
            {
                // Above 100 connections only the new one is logged, to keep log entries bounded.
                if( m_connections.Length <= 100 )
                {
                    Log.Hub.TraceVerbose($"RpcHubServer.OnServerConnectedAsync - {m_connections.Length} Connection(s): {( m_connections.Length > 0 ? "\n{\n  " + string.Join(",\n  ", m_connections.Select(c => ( eventArgs.Connection == c ? "*[" : " [" ) + c + "]" ) ) + "\n}" : "{ }" )} \nConnectionsRevision={eventArgs.ConnectionsRevision}");
                }
                else
                {
                    Log.Hub.TraceVerbose($"RpcHubServer.OnServerConnectedAsync - {m_connections.Length} Connection(s): \n{{\n  *[{eventArgs.Connection}]\n   . . .\n}} ConnectionsRevision={eventArgs.ConnectionsRevision}");
                }

                var handlers = ServerConnectedAsync;

                if (handlers != null)
                {
                    try
                    {
                        await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.OnServerConnectedAsync - Error: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Called when a client is no longer connected to the RpcHub server (for whatever reason).
        /// </summary>
        /// <param name="eventArgs"><see cref="EventArgs"/> containing informaton about the disconnected client.</param>
        protected virtual async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnServerDisconnectedAsync - [{eventArgs.Connection}]"))
            {
                if (Connections.Count <= 100)
                {
                    Log.Hub.TraceVerbose($"RpcHubServer.OnServerDisconnectedAsync - {Connections.Count} Connection(s): {(Connections.Count > 0 ? "\n{\n   " + string.Join(",\n   ", Connections.Select(c => "[" + c.Value + "]")) + "\n}" : "{ }")}");
                }
                else
                {
                    Log.Hub.TraceVerbose($"RpcHubServer.OnServerDisconnectedAsync - {Connections.Count} Connection(s): {{ . . . }}");
                }

                var handlers = ServerDisconnectedAsync;

                if (handlers != null)
                {
                    try
                    {
                        await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.OnServerDisconnectedAsync - Error: {ex}");
                    }
                }
            }
        }

        /// <summary>
        /// Called when when a peer sends <see cref="RpcHubClient.ExchangePropertiesAsync(Properties)"/>.
        /// </summary>
        /// <param name="from">The connection where the call originated.</param>
        /// <param name="properties">The dynamic properties received from the remote side.</param>
        /// <returns>Returns the dynamic properties to be sent back to the remote side.</returns>
        protected virtual async Task<DynamicProperties> OnServerPropertiesReceivedAsync(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnServerPropertiesReceivedAsync"))
            {
                var handlers = ServerPropertiesReceivedAsync;

                if (handlers != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);

                    // Handler exceptions are not caught here and reach the remote caller. A null
                    // return means no handlers are attached.
                    await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);

                    return eventArgs.Response;
                }

                return null;
            }
        }

        /// <summary>
        /// Called when when a peer sends <see cref="RpcHubClient.SendPropertiesOneWay(Properties)"/>.
        /// </summary>
        /// <param name="from">The connection where the call originated.</param>
        /// <param name="properties">The dynamic properties recevied from the remote side.</param>
        protected virtual void OnPropertiesReceivedOneWay(RpcHubConnection from, DynamicProperties properties, PropertiesReceivedScenario scenario)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnPropertiesReceivedOneWay"))
            {
                var handlers = ServerPropertiesReceivedAsync;

                if (handlers != null)
                {
                    var eventArgs = new RpcHubServerPropertiesReceivedEventArgs(from, properties, scenario, false);

                    // The one-way call is not awaited and handler failures are not observed.
                    Task.Run(() => handlers.InvokeAsync(eventArgs));
                }
            }
        }

        /// <summary>
        /// Called when the client is requesting for the updated servers list. Returns servers list and revision number down to the client in <see cref="RpcHubQueryServersListEventArgs"/>.
        /// </summary>
        /// <seealso cref="RpcHubClient"/>
        /// <seealso cref="RpcHubQueryServersListEventArgs"/>
        /// <exception cref="ArgumentException">Thrown when Server lis is null.</exception>
        /// <exception cref="ArgumentException">Thrown when Revision number is invalid.</exception>
        /// <exception cref="InvalidOperationException">Thrown when Selected URI has failed.</exception>
        protected virtual async Task OnQueryServersListAsync(RpcHubQueryServersListEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.OnQueryServersListAsync"))
            {
                try
                {
                    var handlers = QueryServersListAsync;

                    if (handlers != null)
                    {
                        await handlers.InvokeAsync(eventArgs).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.OnQueryServersListAsync - Error: {ex}");
                }
            }
        }

        /// <summary>
        /// Gets the Owner RpcClient/RpcServer.
        /// </summary>
        protected override RpcClient Owner => m_rpcServer;

        /// <summary>
        /// Called when a roundtrip has been measured.
        /// </summary>
        /// <param name="rpcHubRoundtripArgs">The specific rpc hub roundtrip args.</param>
        /// <param name="localElapsed">The time measured locally for the completion of the remote invocation.</param>
        /// <param name="remoteElapsed">The time measured remotely for the completion locally for the remote invocation.</param>
        /// <param name="sendLatency">The local latency between the request serialization start on the sending side to the start of execution of the dispatching on the remote side.</param>
        /// <param name="networkLatency">The network latency, calculated as localElapsed - remoteElapsed - sendLatency - dispatchLatency.</param>
        /// <param name="dispatchLatency">The dispatch latency between the remote thread start execution of the dispatching and the transport stack starting to execution of the request.</param>
        /// <param name="totalLatency">The total latency, which should be sendLatency + networkLatency + dispatchLatency.</param>        
        protected internal override void OnRpcRoundtrip(IRpcHubRoundtripArgs rpcHubRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
            Log.Rpc.TraceInformation
            (
                new TC(m_tcms, 1113, nameof(OnRpcRoundtrip))
                    .Add("ConnectionId", rpcHubRoundtripArgs.Connection.ConnectionId),
                $"RpcHubServer.OnRpcRoundtrip - [MessageId='{rpcHubRoundtripArgs.RequestInfo.MessageId}', ServiceId='{rpcHubRoundtripArgs.RequestInfo.ServiceId}', OperationId='{rpcHubRoundtripArgs.RequestInfo.OperationId}', Local={localElapsed.TotalMilliseconds:0.00}, Remote={remoteElapsed.TotalMilliseconds:0.00}, SL={sendLatency.TotalMilliseconds:0.00}, NL={networkLatency.TotalMilliseconds:0.00}, DL={dispatchLatency.TotalMilliseconds:0.00}, TL={totalLatency.TotalMilliseconds:0.00}, HostId='{rpcHubRoundtripArgs.Connection.HostId}']"
            );
        }
        
        /// <summary>
        /// Called to create the underlying (but inter-related with) <see cref="RpcServer"/>. Override this and return a more specific derived implementation type.
        /// </summary>
        protected virtual RpcServer CreateInternalRpcServer()
        {
            // Gateway servers get the forwarding-capable server type. This relies on
            // m_interGateway being set before this method is called.
            if (m_interGateway != null)
            {
                return new GatewayRpcServer(this, m_rpcOptions);
            }

            return new InternalRpcServer(this, m_rpcOptions);
        }

        /// <summary>
        /// Called to create the underlying <see cref="HttpListener"/>. Override this and return a more specific derived implementation type.
        /// </summary>
        protected virtual HttpListener CreateHttpListener()
        {
            return new HttpListener();
        }

        protected override object ConvertExceptionToResult(RpcHubConnection rpcHubConnection, Exception exception)
        {
            return m_rpcServer.InternalConvertExceptionToResult(rpcHubConnection.Connection, exception);
        }

        protected override Exception ConvertResultToException(RpcHubConnection rpcHubConnection, IRpcRequestInfo requestInfo, object result)
        {
            return m_rpcServer.InternalConvertResultToException(rpcHubConnection.Connection, requestInfo, result);
        }

        private async Task RpcServer_ServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.RpcServer_ServerAcceptConnectionAsync"))
            {
                var headers = eventArgs.Context.Request.Headers;

                var hostId = headers[HostIdHeaderKey];

                // Every client must send a host id header, because all connection bookkeeping is
                // keyed by host id.
                if (hostId == null)
                {
                    eventArgs.Reject(417, "Missing required http header: \"X-RpcHub-HostId\".");
                    return;
                }

                // A host whose connection was replaced within MinConnectionReplacedInterval is
                // rejected, after an optional delay. This damps two instances of the same host
                // repeatedly taking over from each other.
                if (m_connectionsByHostId.TryGetValue(hostId, out var existingRpcHubConnection) &&
                    existingRpcHubConnection.TryGetReplacedAt(out var replacedAt) &&
                    DateTime.UtcNow - replacedAt < m_serverOptions.MinConnectionReplacedInterval)
                {
                    if (m_serverOptions.ConnectionReplaceRejectDelay > TimeSpan.Zero)
                    {
                        await Task.Delay(m_serverOptions.ConnectionReplaceRejectDelay).ConfigureAwait(false);
                    }

                    eventArgs.Reject(417, $"Connection with X-RpcHub-HostId: \"{hostId}\" was already replaced les than {m_serverOptions.MinConnectionReplacedInterval} ago.");
                    return;
                }

                // The gateway client header is only honoured when this server is a gateway server.
                // Elsewhere every client counts as an ordinary client.
                var gatewayClientHeader = m_interGateway != null ? headers[GatewayClientHeaderKey] : null;
                var isGatewayClient = gatewayClientHeader != null && gatewayClientHeader.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);

                // A missing or malformed sequence header leaves the sequence at 0.
                int.TryParse(headers[ConnectSequenceHeaderKey], out var connectSequence);

                // A missing or unparseable RFC1123 time falls back to the time of receipt.
                var connectTime = DateTimeOffset.TryParseExact(headers[ConnectTimeHeaderKey], "R", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedConnectTime)
                    ? parsedConnectTime.UtcDateTime
                    : DateTime.UtcNow;

                // Clients that send no version header are treated as version "1.0".
                var rpcHubAcceptConnectionEventArgs = new RpcHubServerAcceptConnectionEventArgs(eventArgs, RpcHubClient.RpcHubVersionFromString(headers[RpcHubVersionHeaderKey] ?? "1.0"), hostId, eventArgs.Context.Request.Url, isGatewayClient, connectSequence, connectTime);

                await OnServerAcceptConnectionAsync(rpcHubAcceptConnectionEventArgs).ConfigureAwait(false);

                if (rpcHubAcceptConnectionEventArgs.IsAccepted)
                {
                    var acceptData = new RpcHubAcceptData()
                    {
                        RpcHubVersion = RpcHubClient.RpcHubVersion.ToString(),
                        HostId = m_hostId,
                        ConnectionProperties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.ClientConnectionProperties,
                        Properties = (Dictionary<string, object>)rpcHubAcceptConnectionEventArgs.AcceptProperties,
                        AppData = rpcHubAcceptConnectionEventArgs.AcceptData
                    };

                    eventArgs.Accept(acceptData);
                }

                // The accept args travel to the connecting handler through AcceptTag. That handler
                // casts them back and replaces them with the connected args for the connected
                // handler.
                eventArgs.AcceptTag = rpcHubAcceptConnectionEventArgs;
            }
        }

        private async Task RpcServer_ServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.RpcServer_ServerConnectingAsync"))
            {
                try
                {
                    var acceptEventArgs = (RpcHubServerAcceptConnectionEventArgs)eventArgs.AcceptTag;

                    var rpcHubConnection = new RpcHubConnection(acceptEventArgs.RpcHubVersion, this, eventArgs.Connection, acceptEventArgs.HostId, acceptEventArgs.RequestUri, acceptEventArgs.ServerConnectionProperties, acceptEventArgs.ConnectSequence, acceptEventArgs.ConnectTime)
                    {
                        RemoteEndPointAddress = acceptEventArgs.Context.Request.RemoteEndPoint.Address.ToString()
                    };

                    Log.Hub.TraceInformation($"RpcHubServer.RpcServer_ServerConnectingAsync - [{rpcHubConnection}]");

                    long connectionsRevision;
                    string replacedConnectionId;

                    // Every change to m_connectionsByHostId, the m_connections snapshot and
                    // m_connectionsRevision happens under this lock, so the three always agree.
                    // The disconnect handler and the restart handler take the same lock.
                    lock (m_connectionsByHostId)
                    {
                        // Checked inside the lock so that a connection closing before registration
                        // is never added. Otherwise the disconnect handler could run first and
                        // find nothing to remove, leaving a dead entry.
                        if (eventArgs.Connection.IsClosedOrClosing)
                        {
                            throw new InvalidOperationException($"The incoming connection has already closed. HostId={rpcHubConnection.HostId}, ConnectionId={rpcHubConnection.ConnectionId}");
                        }

                        // The tag is set before the connection is published. The disconnect
                        // handler relies on it, and a null tag there means the connection was
                        // never registered.
                        eventArgs.Connection.Tag = rpcHubConnection;

                        var isNewer = true;
                        var exists = m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out var existingRpcHubConnection);

                        // Only gateway clients are compared by connect sequence and time. An
                        // ordinary client with the same host id always replaces the existing one.
                        if (exists && rpcHubConnection.IsGatewayClient)
                        {
                            isNewer = IncomingConnectionIsNewer(rpcHubConnection.HostId, existingRpcHubConnection.ConnectSequence, existingRpcHubConnection.ConnectTime, rpcHubConnection.ConnectSequence, rpcHubConnection.ConnectTime);
                        }

                        if (exists)
                        {
                            if (!isNewer)
                            {
                                throw new InvalidOperationException($"The incoming connection is not the latest connection. HostId={rpcHubConnection.HostId}, ConnectionId={rpcHubConnection.ConnectionId}");
                            }

                            // A replacement produces two revision bumps, one for the removal and
                            // one for the add. The replaced connection keeps the removal revision,
                            // and the new connection's event carries the add revision.
                            m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;

                            // Marking the old connection as replaced makes its later disconnect
                            // reuse the stored revision instead of removing the new entry for the
                            // same host.
                            existingRpcHubConnection.MarkAsReplaced(rpcHubConnection.ConnectionId, connectionsRevision);
                            replacedConnectionId = existingRpcHubConnection.ConnectionId;

                            Log.Hub.TraceWarning($"RpcHubServer.RpcServer_ServerConnectingAsync - Existing connection found for HostId '{rpcHubConnection.HostId}': [ConnectionId='{replacedConnectionId}'] being replaced by: [ConnectionId='{rpcHubConnection.ConnectionId}']");

                            // The old connection is disconnected in the background so the lock is
                            // not held across network I/O. Failures are only logged.
                            Task.Run(() =>
                            {
                                return existingRpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.LocalClose, m_serverOptions.SendTimeout).ContinueWith(task =>
                                {
                                    try
                                    {
                                        task.Wait();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RpcServer_ServerConnectingAsync - Error attempting to disconnect [{existingRpcHubConnection}]:{Environment.NewLine}{ex}");
                                    }

                                }, TaskScheduler.Default);
                            });

                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                        }
                        else
                        {
                            replacedConnectionId = null;

                            m_connectionsByHostId.TryAdd(rpcHubConnection.HostId, rpcHubConnection);
                            Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                            connectionsRevision = ++m_connectionsRevision;
                        }
                    }

                    var connectedEventArgs = new RpcHubServerConnectedEventArgs(rpcHubConnection, acceptEventArgs, connectionsRevision, replacedConnectionId);
                    eventArgs.AcceptTag = connectedEventArgs;

                    await OnServerConnectingAsync(connectedEventArgs).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RpcServer_ServerConnectingAsync - Error: {ex}");
                    throw;
                }
            }
        }

        private async Task RpcServer_ServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.RpcServer_ServerConnectedAsync"))
            {
                try
                {
                    var rpcHubServerConnectedEventArgs = (RpcHubServerConnectedEventArgs)eventArgs.AcceptTag;

                    await OnServerConnectedAsync(rpcHubServerConnectedEventArgs).ConfigureAwait(false);

                    // Peer gateways learn about the new gateway client only after the connected
                    // event, once it can accept calls.
                    if (m_interGateway != null && rpcHubServerConnectedEventArgs.Connection.IsGatewayClient)
                    {
                        try
                        {
                            m_interGateway.SendUpdatesForNewGatewayClient(rpcHubServerConnectedEventArgs.Connection, rpcHubServerConnectedEventArgs.ConnectionsRevision);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RpcServer_ServerConnectedAsync - Error: {ex}");
                            throw;
                        }

                        if (m_serverOptions.RebalanceGroups != null)
                        {
                            foreach (var group in m_serverOptions.RebalanceGroups)
                            {
                                // Counts the client in the first rebalance group whose predicate
                                // matches, and only that group.
                                if (group.Value(rpcHubServerConnectedEventArgs.Connection))
                                {
                                    lock (m_interGateway.m_connectedClientsByGroup)
                                    {
                                        m_interGateway.m_connectedClientsByGroup.TryGetValue(group.Key, out var count);
                                        m_interGateway.m_connectedClientsByGroup[group.Key] = count + 1;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RpcServer_ServerConnectedAsync - Error: {ex}");
                    throw;
                }
            }
        }

        private async Task RpcServer_ServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.RpcServer_ServerDisconnectedAsync"))
            {
                try
                {
                    var rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
                    long connectionsRevision;

                    lock (m_connectionsByHostId)
                    {
                        // A null tag means the connection never got past the connecting stage, so
                        // there is nothing to remove and no event is raised.
                        if (rpcHubConnection == null)
                        {
                            return;
                        }

                        // A replaced connection is no longer in the map. It reports the revision
                        // recorded when it was replaced and must not remove its successor.
                        if (rpcHubConnection.GetReplacedBy() != null)
                        {
                            connectionsRevision = rpcHubConnection.GetConnectionsRevision();
                        }
                        else if (m_connectionsByHostId.TryGetValue(rpcHubConnection.HostId, out var existingRpcHubConnection))
                        {
                            // Removal only happens when the map still holds this very instance. A
                            // different instance under the same host is left untouched.
                            if (ReferenceEquals(existingRpcHubConnection, rpcHubConnection))
                            {
                                m_connectionsByHostId.TryRemove(rpcHubConnection.HostId, out _);
                                Interlocked.Exchange(ref m_connections, m_connectionsByHostId.Select(i => i.Value).ToArray());
                                connectionsRevision = ++m_connectionsRevision;
                            }
                            else
                            {
                                connectionsRevision = rpcHubConnection.GetConnectionsRevision();

                                Log.Hub.TraceWarning
                                (
                                    new TC(m_tcms, 1515, nameof(RpcServer_ServerDisconnectedAsync))
                                        .Add("*Event")
                                        .Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A"),
                                    $"RpcHubServer.RpcServer_ServerDisconnectedAsync - UNEXPECTED: disconnected connection: [{rpcHubConnection}]\nis not the same as existing connection: [{existingRpcHubConnection}]"
                                );
                            }
                        }
                        else
                        {
                            connectionsRevision = rpcHubConnection.GetConnectionsRevision();

                            Log.Hub.TraceWarning
                            (
                                new TC(m_tcms, 1529, nameof(RpcServer_ServerDisconnectedAsync))
                                    .Add("*Event")
                                    .Add("Guid", "45DBFF1A-32E7-4919-93BB-E4BA14E1D56A"),
                                $"RpcHubServer.RpcServer_ServerDisconnectedAsync - UNEXPECTED: Failed to lookup disconnected connection: [{rpcHubConnection}]"
                            );
                        }
                    }

                    Log.Hub.TraceInformation($"RpcHubServer.RpcServer_ServerDisconnectedAsync - [{rpcHubConnection}] ConnectionsRevision={connectionsRevision}{(eventArgs.ExceptionCaught != null ? " caused by: " + Environment.NewLine + eventArgs.ExceptionCaught.GetBaseException().Message : string.Empty)}");

                    var disconnectedEventArgs = new RpcHubServerDisconnectedEventArgs(rpcHubConnection, connectionsRevision, eventArgs.Reason, eventArgs.CloseStatusDescription, eventArgs.ExceptionCaught);

                    await OnServerDisconnectedAsync(disconnectedEventArgs).ConfigureAwait(false);

                    // Peers are told a gateway client left so that they drop the matching virtual
                    // connection.
                    if (m_interGateway != null && rpcHubConnection.IsGatewayClient)
                    {
                        var request = new RpcInterGatewayUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = new RpcInterGatewayVirtualConnectionInfo[]
                            {
                                new RpcInterGatewayVirtualConnectionInfo(rpcHubConnection.HostId, eventArgs.Connection.ConnectionId, rpcHubConnection.RpcHubVersion.ToString(), rpcHubConnection.ConnectSequence, rpcHubConnection.ConnectTime)
                            }
                        };

                        m_interGateway.ForEachConnectionOneWay(peerConnection =>
                        {
                            Log.Hub.TraceVerbose($"RpcHubServer.RpcServer_ServerDisconnectedAsync - Updating peer: [{peerConnection}] with Removed: [{rpcHubConnection}], ConnectionsRevision={connectionsRevision}");
                            peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(request);
                        });

                        if (m_serverOptions.RebalanceGroups != null)
                        {
                            foreach (var group in m_serverOptions.RebalanceGroups)
                            {
                                if (group.Value(rpcHubConnection))
                                {
                                    lock (m_interGateway.m_connectedClientsByGroup)
                                    {
                                        m_interGateway.m_connectedClientsByGroup.TryGetValue(group.Key, out var count);
                                        // Mirrors the increment in the connected handler. The
                                        // first matching group wins in both, so the counts stay
                                        // paired.
                                        m_interGateway.m_connectedClientsByGroup[group.Key] = count - 1;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.RpcServer_ServerDisconnectedAsync - Error: {ex}");
                }
            }
        }

        private Task RpcServer_RestartedAsync(EventArgs e)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.RpcServer_RestartedAsync"))
            {
                // After a restart of the underlying server, a non-gateway server drops all host
                // entries because the old connections are gone. The handler is only subscribed for
                // non-gateway servers.
                if (!IsGatewayServer)
                {
                    lock (m_connectionsByHostId)
                    {
                        m_connectionsByHostId.Clear();
                        Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                    }
                }

                return Task.CompletedTask;
            }
        }

        internal class InternalRpcServer : RpcServer
        {
            protected RpcHubServer m_rpcHubServer;

            public InternalRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                :base(rpcOptions)
            {
                m_rpcHubServer = rpcHubServer;
            }

            protected override HttpListener CreateHttpListener()
            {
                return m_rpcHubServer.CreateHttpListener();
            }

            protected override async Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs)
            {
                await m_rpcHubServer.RpcServer_ServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);

                // The base accept only runs when the hub handler accepted. A rejected or undecided
                // connection never reaches it.
                if (eventArgs.IsAccepted)
                {
                    await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
                }
            }

            protected override async Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs)
            {
                // The hub bookkeeping is updated before the base handler runs.
                await m_rpcHubServer.RpcServer_ServerDisconnectedAsync(eventArgs).ConfigureAwait(false);

                await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs)
            { 
                await m_rpcHubServer.RpcServer_ServerConnectingAsync(eventArgs).ConfigureAwait(false);

                await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
            }

            protected override async Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs)
            {
                // Unlike the other hooks, the base runs first and the hub handler second, so the
                // base connection setup is finished before the hub reacts.
                await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);

                await m_rpcHubServer.RpcServer_ServerConnectedAsync(eventArgs).ConfigureAwait(false);
            }

            protected internal override void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                m_rpcHubServer.OnRpcRoundtrip((IRpcHubRoundtripArgs)rpcRoundtripArgs, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            protected internal override object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
            {
                return m_rpcHubServer.ConvertExceptionToResult((RpcHubConnection)rpcConnection.Tag, exception);
            }
            
            protected internal override Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
            {
                return m_rpcHubServer.ConvertResultToException((RpcHubConnection)rpcConnection.Tag, requestInfo, result);
            }

            internal override void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
            {
                m_rpcHubServer.HandleForwardTargetNotFound((RpcHubConnection)rpcConnection.Tag, interGatewayId);
            }
        }

        private sealed class GatewayRpcServer : InternalRpcServer
        {
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayClientConnections;
            private ConcurrentDictionary<string, RpcConnection> m_interGatewayServerConnections;
            
            internal void Init()
            {
                // When an inter-gateway client or server stops, the cached connection map is
                // refreshed from it. The initial CompareExchange only sets a map that is not
                // already set.
                m_rpcHubServer.m_interGateway.m_rpcClient.StoppedAsync += (EventArgs e) =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcClient != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections);
                    }
                    return Task.CompletedTask;
                };

                Interlocked.CompareExchange(ref m_interGatewayClientConnections, m_rpcHubServer.m_interGateway.m_rpcClient.m_connections, null);

                m_rpcHubServer.m_interGateway.m_rpcServer.StoppedAsync += (EventArgs e) =>
                {
                    if (m_rpcHubServer.m_interGateway.m_rpcServer != null)
                    {
                        Interlocked.Exchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections);
                    }
                    return Task.CompletedTask;
                };

                Interlocked.CompareExchange(ref m_interGatewayServerConnections, m_rpcHubServer.m_interGateway.m_rpcServer.m_connections, null);
            }

            public GatewayRpcServer(RpcHubServer rpcHubServer, RpcOptions rpcOptions)
                :base(rpcHubServer, rpcOptions)
            {
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            {
                return new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);
            }

            /// <summary>
            /// Forwarding targets are looked up first among inter-gateway client connections and
            /// then among server connections.
            /// </summary>
            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                if (!m_interGatewayClientConnections.TryGetValue(connectionId.ToString(), out var rpcConnection))
                {
                    m_interGatewayServerConnections.TryGetValue(connectionId.ToString(), out rpcConnection);
                }
                return rpcConnection;
            }

            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                m_rpcHubServer.HandleForwardTargetNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
            }
        }

        private sealed class RpcHubServerTarget : IRpcServerService, IRpcHubServer, IRpcGatewayServer, IDisposable
        {
            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;
            private IDeferredSchedulerWorkItem m_workItem;

            void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
            {
                if (rpcService == null) throw new ArgumentNullException(nameof(rpcService));
                if (eventArgs == null) throw new ArgumentNullException(nameof(eventArgs));

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            async Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request)
            {
                try
                {
                    //  When check connection arrives, we can cancel the "disconnect" deferred work item scheduled soon after 
                    //  receiving the last check connection request.

                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);

                    var reply = new RpcHubCheckConnectionReply(); 

                    if (request != null)
                    {
                        //  Retrieve the current revision number from the consumen and send it down to the caller
                        var rpcHubQueryServersListEventArgs = new RpcHubQueryServersListEventArgs(m_rpcHubConnection, request.ServersListRevisionNumber);

                        await m_rpcHubOwner.OnQueryServersListAsync(rpcHubQueryServersListEventArgs).ConfigureAwait(false);

                        if (rpcHubQueryServersListEventArgs.ServersList != null)
                        {
                            // The servers list is only sent when the new revision is strictly
                            // higher than the client's current one.
                            if (rpcHubQueryServersListEventArgs.NewRevision <= rpcHubQueryServersListEventArgs.CurrentRevision)
                            {
                                Log.Hub.TraceWarning($"RpcHubServerTarget.CheckConnectionAsync - Unexpected: {nameof(rpcHubQueryServersListEventArgs.NewRevision)}={rpcHubQueryServersListEventArgs.NewRevision} {nameof(rpcHubQueryServersListEventArgs.CurrentRevision)}={rpcHubQueryServersListEventArgs.CurrentRevision}. Servers list will not be sent to the client.");
                            }
                            else
                            {
                                //  Send the revision number down to the caller
                                reply.ServersListRevisionNumber = rpcHubQueryServersListEventArgs.NewRevision;
                                reply.ServersList = rpcHubQueryServersListEventArgs.ServersList.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
                            }
                        }
                    }

                    string message = "";
                    TimeSpan timeout;

                    // A connection whose host is no longer registered, for example one that was
                    // replaced, is disconnected after one second.
                    if (!m_rpcHubOwner.m_connectionsByHostId.ContainsKey(m_rpcHubConnection.HostId))
                    {
                        timeout = Constants.TimeSpanOneSecond;
                        Log.Hub.TraceWarning($"RpcHubServerTarget.CheckConnectionAsync - [{m_rpcHubConnection}] is invalid. Disconnect the connection in {timeout}");
                    }
                    else if (request == null || request.NextCallIn <= TimeSpan.Zero)
                    {
                        var defaultMaxInterval = IntervalSequencer.DefaultMaxInterval;
                        // With no valid next call interval from the client, the default maximum
                        // interval is used. Either way 120 seconds of grace is added, so a client
                        // promising its next call in 30 s is dropped after 150 s of silence.
                        timeout = defaultMaxInterval + TimeSpan.FromSeconds(120d);
                        message = $"Timeout: {defaultMaxInterval} ";
                        Log.Hub.TraceInformation($"RpcHubServerTarget.CheckConnectionAsync - [{m_rpcHubConnection}] is OK. Next call expected within {defaultMaxInterval} (default)");

                        m_rpcHubOwner.HandleCheckConnection(m_rpcHubConnection, request, reply);
                    }
                    else
                    {
                        timeout = request.NextCallIn + TimeSpan.FromSeconds(120d);
                        message = $"Timeout: {request.NextCallIn} ";
                        Log.Hub.TraceInformation($"RpcHubServerTarget.CheckConnectionAsync - [{m_rpcHubConnection}] is OK. Next call expected within {request.NextCallIn}");

                        // The connected client count is only reported when the client supplied a
                        // next call interval.
                        reply.ConnectedClients = m_rpcHubOwner.m_connections.Length;
                        m_rpcHubOwner.HandleCheckConnection(m_rpcHubConnection, request, reply);
                    }

                    m_workItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(timeout, (state) =>
                    {
                        Log.Hub.TraceWarning($"RpcHubServerTarget.CheckConnectionAsync - {message}Disconnecting [{m_rpcHubConnection}]");

                        Task.Run(() =>
                        {
                            return m_rpcHubConnection.Connection.DisconnectAsync(DisconnectedReason.Timeout, RpcConnection.DefaultDisconnectTimeout).ContinueWith(task =>
                            {
                                try
                                {
                                    task.Wait();
                                }
                                catch (Exception ex)
                                {
                                    if (!m_rpcHubOwner.IsDisposed) Log.Hub.TraceError($"RpcHubServerTarget.CheckConnectionAsync - Error attempting to disconnect [{m_rpcHubConnection}]:{Environment.NewLine}{ex}");
                                }
                                
                            }, TaskScheduler.Default);
                        });
                    }, m_rpcHubConnection);

                    return reply;
                }
                catch (Exception ex)
                {
                    if (!m_rpcHubOwner.IsDisposed) Log.Hub.TraceError($"RpcHubServerTarget.CheckConnectionAsync - Error: {ex}");
                    throw;
                }
            }
            
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties) =>
                m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ContinueWith(t => new Properties() { Dictionary = (Dictionary<string, object>)t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties) =>
                m_rpcHubOwner.OnServerPropertiesReceivedAsync(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast).ContinueWith(t => new Properties() { Dictionary = (Dictionary<string, object>)t.Result }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.SendPropertiesOneWay(Properties properties) =>
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.SingleTarget);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcHub.MulticastPropertiesOneWay(Properties properties) =>
                m_rpcHubOwner.OnPropertiesReceivedOneWay(m_rpcHubConnection, (DynamicProperties)properties.Dictionary, PropertiesReceivedScenario.Multicast);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcGatewayServer.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request) => 
                m_rpcHubOwner.ClientDispatchFailed(m_rpcHubConnection, request);
            
            /// <summary>
            /// Dispose cancels any pending timeout disconnect. A failed cancel is ignored.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(m_workItem);
                }
                catch
                {
                }
            }
        }

        private sealed class RpcHubBytesTarget : IRpcBytesReceiver, IRpcServerBytesService
        {
            private RpcHubServer m_rpcHubOwner;
            private RpcHubConnection m_rpcHubConnection;

            void IRpcServerBytesService.Connected(RpcServerConnectedEventArgs eventArgs)
            {
                if (eventArgs == null) throw new ArgumentNullException(nameof(eventArgs));

                m_rpcHubOwner = (RpcHubServer)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            void IRpcBytesReceiver.BytesReceived(RpcConnection rpcConnection, Stream stream) => 
                m_rpcHubOwner.OnBytesReceived(m_rpcHubConnection, stream);
        }

        internal virtual void HandleCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
        {
        }

        /// <summary>
        /// Internal method responsible to Stop the RpcHubServer. This method is surfaced as <see cref="StopAsync(TimeSpan)"/>.
        /// </summary>
        protected override async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.RpcDebug.TraceEntryExit($"RpcHubServer.InternalStopAsync"))
            {
                // Whatever time the earlier steps leave is passed to the base stop, but never less
                // than one second.
                var timeoutTracker = new TimeoutTracker(timeout)
                {
                    MinTimeLeft = Constants.TimeSpanOneSecond
                };

                List<Exception> exceptions = null;

                // The server reference is swapped out atomically so that concurrent stops stop and
                // dispose it only once.
                if (m_rpcServer != null)
                {
                    var rpcServer = Interlocked.Exchange(ref m_rpcServer, null);

                    if (rpcServer != null)
                    {
                        try
                        {
                            await rpcServer.StopAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            if (exceptions == null) exceptions = new List<Exception>();
                            exceptions.Add(ex);
                        }

                        try
                        {
                            rpcServer.Dispose();
                        }
                        catch (Exception ex)
                        {
                            if (exceptions == null) exceptions = new List<Exception>();
                            exceptions.Add(ex);
                        }
                    }
                }

                if (m_interGateway != null)
                {
                    try
                    {
                        await m_interGateway.StopAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        if (exceptions == null) exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }

                    try
                    {
                        m_interGateway.Dispose();
                    }
                    catch (Exception ex)
                    {
                        if (exceptions == null) exceptions = new List<Exception>();
                        exceptions.Add(ex);
                    }

                    m_interGateway = null;
                }

                try
                {
                    await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
                }
                catch (AggregateException ae)
                {
                    if (exceptions == null)
                        throw;

                    exceptions.AddRange(ae.InnerExceptions);
                }
                catch (Exception ex)
                {
                    if (exceptions == null) exceptions = new List<Exception>();
                    exceptions.Add(ex);
                }

                if (exceptions != null)
                    throw (exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions));

                return;
            }
        }

        internal virtual void HandleForwardTargetNotFound(RpcHubConnection rpcHubConnection, string destinationId)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.HandleForwardTargetNotFound - For: [{rpcHubConnection}]"))
            {
                try
                {
                    var rpcChannel = rpcHubConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId);

                    rpcChannel.ForwardFailedOneWay(new RpcGatewayForwardFailedRequest()
                    {
                        ConnectionId = destinationId
                    });
                }
                catch(Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.HandleForwardTargetNotFound - Error: {ex}");
                }
            }
        }

        internal void GatewayForwardFailed(RpcServer rpcOwner, RpcHubConnection gatewayHubConnection, RpcGatewayForwardFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.GatewayForwardFailed - From: [{gatewayHubConnection}]"))
            {
                try
                {
                    FailVirtualConnection(rpcOwner, request.ConnectionId, rpcHubConnection => new RpcGatewayForwardTargetNotFoundException($"Gateway [HostId=\"{gatewayHubConnection.HostId}\", ConnectionId=\"{gatewayHubConnection.ConnectionId}\"] is no longer connected to the requested target Client for: [{(rpcHubConnection != null ? rpcHubConnection.ToShortString() : $"ConnectionId=\"{request.ConnectionId}\"")}]"));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.GatewayForwardFailed - From: [{gatewayHubConnection}]. Error: {ex}");
                }
            }
        }

        internal void MulticastAddedVirtualServerToAllGatewayClients(RpcHubConnection newInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Added: [{newInterGatewayConnection}]"))
            {
                // Works on one snapshot of the connections. The revision is read under the lock,
                // so updates sent carry a consistent revision.
                var connections = m_connections;
                long connectionsRevision;

                lock (ThisLock)
                {
                    if (connections.Length == 0)
                    {
                        return;
                    }

                    connectionsRevision = m_connectionsRevision;
                }

                var update = new RpcGatewayClientUpdateConnectionsRequest()
                {
                    Revision = connectionsRevision,
                    Added = new RpcInterGatewayVirtualConnectionInfo[]
                    {
                        new RpcInterGatewayVirtualConnectionInfo(newInterGatewayConnection.HostId, newInterGatewayConnection.ConnectionId, newInterGatewayConnection.RpcHubVersion.ToString(), newInterGatewayConnection.ConnectSequence, newInterGatewayConnection.ConnectTime)
                    }
                };

                foreach (var item in connections)
                {
                    if (item.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose($"RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating gateway client: [{item}] with Added: [{newInterGatewayConnection}], ConnectionsRevision={connectionsRevision}");
                        try
                        {
                            item.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(update);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Error: {ex}");
                        }
                    }
                }


                // Now get the new client to see all the other connected servers' clients, as that's still required.

                var connectedClients = connections.Where(c => c.IsGatewayClient).EnumerableToVector();

                if (connectedClients.Length > 0)
                {
                    var updateOther = new RpcInterGatewayUpdateConnectionsRequest()
                    {
                        Revision = connectionsRevision,
                        Added = connectedClients.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime))
                    };

                    if (connectedClients.Length <= 100)
                    {
                        Log.Hub.TraceVerbose($"RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{newInterGatewayConnection}] with Added: {connectedClients.Length} Connection(s): {"\n{\n   " + string.Join(",\n   ", connectedClients.Select(c => "[" + c + "]")) + "\n}"},\nConnectionsRevision={connectionsRevision}");
                    }
                    else
                    {
                        Log.Hub.TraceVerbose($"RpcHubServer.MulticastAddedVirtualServerToAllGatewayClients - Updating peer: [{newInterGatewayConnection}] with Added: {connectedClients.Length} Connection(s), ConnectionsRevision={connectionsRevision}");
                    }

                    newInterGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(updateOther);
                }

            }
        }

        internal void MulticastRemovedVirtualServerToAllGatewayClients(RpcHubConnection removedInterGatewayConnection)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Removed: [{removedInterGatewayConnection}]"))
            {
                var connections = m_connections;
                long connectionsRevision;

                lock (ThisLock)
                {
                    if (connections.Length == 0)
                    {
                        return;
                    }

                    connectionsRevision = m_connectionsRevision;

                    // Local virtual connections routed through the removed peer are failed here
                    // first, before gateway clients are told about the peer's removal.
                    var impactedRemoteConnections = connections.Where(c => c.Connection.Gateway == removedInterGatewayConnection.Connection).EnumerableToVector();
                    if (impactedRemoteConnections.Length > 0)
                    {
                        var update = new RpcGatewayClientUpdateConnectionsRequest()
                        {
                            Revision = connectionsRevision,
                            Removed = impactedRemoteConnections.Select(c => new RpcInterGatewayVirtualConnectionInfo(c.HostId, c.ConnectionId, c.RpcHubVersion.ToString(), c.ConnectSequence, c.ConnectTime))
                        };

                        if (impactedRemoteConnections.Length <= 100)
                        {
                            Log.Hub.TraceVerbose($"RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{this}] with Removed: {impactedRemoteConnections.Length} Connection(s): {"\n{\n   " + string.Join(",\n   ", impactedRemoteConnections.Select(c => "[" + c + "]")) + "\n}"},\nConnectionsRevision={connectionsRevision}");
                        }
                        else
                        {
                            Log.Hub.TraceVerbose($"RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating self: [{this}] with Removed: {impactedRemoteConnections.Length} Connection(s), ConnectionsRevision={connectionsRevision}");
                        }
                        UpdateVirtualConnections(m_rpcServer, false, removedInterGatewayConnection, update);
                    }
                }

                var request = new RpcGatewayClientUpdateConnectionsRequest()
                {
                    Revision = connectionsRevision,
                    Removed = new RpcInterGatewayVirtualConnectionInfo[]
                    {
                    new RpcInterGatewayVirtualConnectionInfo(removedInterGatewayConnection.HostId, removedInterGatewayConnection.ConnectionId, removedInterGatewayConnection.RpcHubVersion.ToString(), removedInterGatewayConnection.ConnectSequence, removedInterGatewayConnection.ConnectTime)
                    }
                };


                foreach (var item in connections)
                {
                    if (item.IsGatewayClient)
                    {
                        Log.Hub.TraceVerbose($"RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Updating gateway client: [{item}] with Removed: [{removedInterGatewayConnection}], ConnectionsRevision={connectionsRevision}");
                        try
                        {
                            item.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(request);
                        }
                        catch (Exception ex)
                        {
                            if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients - Error: {ex}");
                        }
                    }
                }
            }
        }

        internal void OnServerDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.PropagateGatewayDispatchFailed - From: [{interGatewayConnection}]"))
            {
                try
                {
                    if (m_rpcServer.m_connections.TryGetValue(connectionId, out var rpcConnection))
                    {
                        var destinationHubConnection = (RpcHubConnection)rpcConnection.Tag;
                        Log.Hub.TraceWarning($"RpcHubServer.PropagateGatewayDispatchFailed - To: [{destinationHubConnection}]");
                        var rpcChannel = rpcConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId);
                        rpcChannel.DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest() { ConnectionId = interGatewayConnection.ConnectionId });
                    }
                    else
                    {
                        Log.Hub.TraceWarning($"RpcHubServer.PropagateGatewayDispatchFailed - DestinationId '{connectionId}' not found.");
                    }
                }
                catch(Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.PropagateGatewayDispatchFailed - Error: {ex}");
                }
             }
        }

        private void ClientDispatchFailed(RpcHubConnection gatewayHubConnection, RpcGatewayDispatchFailedRequest request)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.ClientDispatchFailed - From: [{gatewayHubConnection}] "))
            {
                try
                {
                    m_interGateway.PropagateClientDispatchFailed(gatewayHubConnection, request.ConnectionId);
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.ClientDispatchFailed - From: [{gatewayHubConnection}]. Error: {ex}");
                }
            }
        }

        internal void HandleClientDispatchFailed(RpcHubConnection interGatewayConnection, string connectionId)
        {
            using (Log.Hub.TraceEntryExit($"RpcHubServer.PropagateGatewayDispatchFailed - From: [{interGatewayConnection}]"))
            {
                try
                {
                    FailVirtualConnection(m_rpcServer, connectionId, rpcHubConnection => new RpcGatewayDispatchDestinationNotFoundException($"Remote virtual connection for: [{(rpcHubConnection != null ? rpcHubConnection.ToString() : $"ConnectionId=\"{connectionId}\"")}] does not exist on the Client"));
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) Log.Hub.TraceError($"RpcHubServer.PropagateGatewayDispatchFailed - Error: {ex}");
                }
             }
        }

        /// <summary>
        /// Returns true only when a deferred rebalance was scheduled. The outcome of that work is
        /// not reflected in the return value.
        /// </summary>
        internal bool RebalanceGatewayClients()
        {
            var elapsed = m_interGateway.TimeElapsedSinceLastRebalance();

            // Throttles rebalancing. Within RebalanceInterval of the previous rebalance this
            // returns false without doing anything.
            if( elapsed < m_serverOptions.RebalanceInterval )
            {
                Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - Too early to rebalance [{nameof(m_interGateway.TimeElapsedSinceLastRebalance)}={elapsed}, {nameof(m_serverOptions.RebalanceInterval)}={m_serverOptions.RebalanceInterval}]");
                return false;
            }

            var groups = new Dictionary<string, Func<RpcHubConnection, bool>>();

            foreach( var group in m_serverOptions.RebalanceGroups )
            {
                var matches = m_connections.Where(group.Value);
                var count = matches.Count(c => c.IsGatewayClient);

                // A group with fewer than two local gateway clients is never rebalanced here, so a
                // gateway never gives away its only client of a group.
                if( count >= 2 )
                {
                    var mesh = m_interGateway.GetTotalGatewayClients(group.Key);
                    var total = m_interGateway.m_connections.Length;

                    // With no peer gateways connected there is nowhere to move clients. The check
                    // also keeps the later division from running with only self as the divisor.
                    if( total == 0 )
                    {
                        Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] No peers to rebalance to");
                    }
                    else
                    {
                        // Increment it to account for "self".
                        total += 1; 

                        // Integer average of gateway clients per gateway across the mesh, self
                        // included. Example: 10 clients over 3 gateways gives 3 with carry 1, so
                        // the threshold becomes 4; 9 clients over 3 gives 3 with carry 0, so the
                        // threshold stays 3.
                        var actualAverageClientsPerGateway = Math.DivRem(mesh.Clients, total, out var actualAverageClientsCarry);
                        var averageClientsPerGatewayThreshold = actualAverageClientsCarry > 0 ? actualAverageClientsPerGateway + 1 : actualAverageClientsPerGateway;

                        // Rebalance when this gateway holds more than the threshold. It also
                        // rebalances when the clients do not divide evenly, this gateway sits
                        // exactly at the rounded-up threshold, and the mesh's smallest load is
                        // below the floor average. Example: 10 clients, 3 gateways, count 4 and
                        // mesh.SmallestLoad 2 all qualify.
                        if(
                            ( count > averageClientsPerGatewayThreshold ) ||
                            ( 
                                actualAverageClientsCarry > 0 && count == averageClientsPerGatewayThreshold && mesh.SmallestLoad < actualAverageClientsPerGateway ) // subtle...
                            )
                        {
                            // Only the first group that needs rebalancing advertises intent. If a
                            // peer already advertised, this gateway yields and nothing is
                            // scheduled, so two gateways do not move clients at the same time.
                            if( groups.Count == 0 )
                            {
                                var peer = m_interGateway.AdvertiseRebalanceIntent();
                                if( peer != null )
                                {
                                    Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - Yield to peer '{peer}'");
                                    return false;
                                }

                                Log.Hub.TraceInformation($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] Advertised rebalance intent. [MeshClients={mesh.Clients}, MeshServers={total}, MyGatewayClients={count}] need REBALANCE.");
                            }
                            else
                            {
                                Log.Hub.TraceInformation($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] [MeshClients={mesh.Clients}, MeshServers={total}, MyGatewayClients={count}] need REBALANCE.");
                            }

                            groups.Add(group.Key, group.Value);
                        }
                        else
                        {
                            Log.Hub.TraceVerbose($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] [MeshClients={mesh.Clients}, MeshServers={total}, MyGatewayClients={count}] rebalance not needed.");
                        }
                    }
                }
            }

            if (groups.Count == 0)
            {
                Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - Nothing to rebalance");
                return false;
            }

            // The real move runs ten seconds later, giving peers time to see the advertised
            // intent. All statistics are recomputed at that point because connections can change
            // in the meantime.
            _ = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(Constants.TimeSpanTenSeconds, (_) =>
            {
                try
                {
                    //  Yield if any peer is also rebalancing

                    var rebalancingPeer = m_interGateway.GetRebalancingPeerHostId();

                    var sb = ThreadStaticStringBuilder.Acquire().AppendLine("RpcHubServer.RebalanceGatewayClients - Load summary: \n");

                    m_interGateway.GetLoadSummary(sb, out var totalPeers, out var totalClients, out var countsByGroup);

                    Log.Hub.TraceVerbose
                    (
                        new TC(m_tcms, 2498, nameof(RebalanceGatewayClients))
                            .Add(tc =>
                            {
                                if (rebalancingPeer == null) tc.Add("*Event");

                                foreach (var item in countsByGroup)
                                {
                                    tc.Add(item.Key, item.Value.ToString(CultureInfo.InvariantCulture));
                                }
                            })
                            .Add("EventName", "LoadSummary")
                            .Add("TotalPeers", totalPeers)
                            .Add("TotalClients", totalClients),
                        ThreadStaticStringBuilder.ReleaseToString(sb)
                    );


                    // The load summary is logged even when yielding. The "*Event" marker is only
                    // added when no peer is rebalancing.
                    if( rebalancingPeer != null )
                    {
                        Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - Yield to peer '{rebalancingPeer}'");
                        return;
                    }

                    foreach( var group in groups )
                    {
                        try
                        {
                            // Recounted over the connections as they are now: the array is
                            // replaced on every change, so the one seen ten seconds ago is stale.
                            var matches = m_connections.Where(group.Value);
                            var count = matches.Count(c => c.IsGatewayClient);
                            if( count < 2 )
                            {
                                continue;
                            }

                            // Now, before we even ask for a suggestion, recompute all these statistics...:

                            var mesh = m_interGateway.GetTotalGatewayClients(group.Key);
                            var total = m_interGateway.m_connections.Length;

                            if( total == 0 )
                            {
                                Log.Hub.TraceEntryExit($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] No peers to rebalance to");
                                continue;
                            }

                            // Increment it to account for "self".
                            total += 1;

                            var actualAverageClientsPerGateway = Math.DivRem(mesh.Clients, total, out var actualAverageClientsCarry);
                            var averageClientsPerGatewayThreshold = actualAverageClientsCarry > 0 ? actualAverageClientsPerGateway + 1 : actualAverageClientsPerGateway;

                            if(
                                (count > averageClientsPerGatewayThreshold ) ||
                                (
                                    actualAverageClientsCarry > 0 && count == averageClientsPerGatewayThreshold && mesh.SmallestLoad < actualAverageClientsPerGateway) // subtle...
                                )
                            {
                                var suggestion = m_interGateway.GetLeastLoadedServer(group.Key);

                                // A move is only requested when the least loaded peer holds
                                // strictly fewer clients than this gateway. Equal loads would just
                                // swap clients back and forth.
                                if( suggestion.Value < count ) // yes, rebalance.
                                {
                                    Log.Hub.TraceVerbose($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] LeastLoadedServer: [HostId='{suggestion.Key}', Load={suggestion.Value}], MyGatewayClients={count}");

                                    var rebalanceRequest = new RpcGatewayClientRebalanceRequest()
                                    {
                                        SuggestedServer = suggestion.Key
                                    };

                                    // Exactly one gateway client is asked to move per group per
                                    // run. Further moves wait for later calls after
                                    // RebalanceInterval has passed.
                                    var gatewayClientConnection = matches.First(c => c.IsGatewayClient);

                                    // Extra request properties are only attached when a callback
                                    // is configured and the suggested host is a currently
                                    // connected peer.
                                    if (
                                        m_serverOptions.GetRebalanceRequestProperties != null && 
                                        m_interGateway.m_connectionsByHostId.TryGetValue(suggestion.Key, out var peerConnection)
                                        )
                                    {
                                        rebalanceRequest.Properties = (Dictionary<string, object>)m_serverOptions.GetRebalanceRequestProperties(gatewayClientConnection, peerConnection);

                                        Log.Hub.TraceInformation
                                        (
                                            new TC(m_tcms, 2575, nameof(RebalanceGatewayClients))
                                                .Add("*Event")
                                                .Add("EventName", "RebalanceSent"),

                                            $"RpcHubServer.RebalanceGatewayClients - " +
                                                $"[Group='{group.Key}'] " +
                                                $"SuggestedServer:'{rebalanceRequest.SuggestedServer}', " +
                                                $"Properties: [{ (DynamicProperties)rebalanceRequest.Properties }], " +
                                                $"Calling RebalanceOneWay on [{ gatewayClientConnection }]"
                                        );
                                    }
                                    else
                                    {
                                        Log.Hub.TraceInformation
                                        (
                                            new TC(m_tcms, 2588, nameof(RebalanceGatewayClients))
                                                .Add("*Event")
                                                .Add("EventName", "RebalanceSent"),

                                            $"RpcHubServer.RebalanceGatewayClients - " +
                                                $"[Group='{group.Key}'] " +
                                                $"SuggestedServer:'{rebalanceRequest.SuggestedServer}', " +
                                                $"Calling RebalanceOneWay on [{ gatewayClientConnection }]"
                                        );
                                    }

                                    gatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).RebalanceOneWay(rebalanceRequest);
                                }
                                else
                                {
                                    Log.Hub.TraceVerbose($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] Abort rebalance because LeastLoadedServer: [HostId='{suggestion.Key}', Load={suggestion.Value}] is not less loaded than me (MyGatewayClients={count})");
                                }
                            }
                            else
                            {
                                Log.Hub.TraceVerbose($"RpcHubServer.RebalanceGatewayClients - [Group='{group.Key}'] [MeshClients={mesh.Clients}, MeshServers={total}, MyGatewayClients={count}] rebalance not needed.");
                            }


                        }
                        catch( Exception ex )
                        {
                            if( !IsDisposed ) Log.Hub.TraceError($"RpcHubServer.RebalanceGatewayClients - Error processing group '{group.Key}': {ex}");
                        }
                    }
                }
                catch( Exception ex )
                {
                    if( !IsDisposed ) Log.Hub.TraceError($"RpcHubServer.RebalanceGatewayClients - Error: {ex}");
                }
            });

            return true;
        }
    }
}
