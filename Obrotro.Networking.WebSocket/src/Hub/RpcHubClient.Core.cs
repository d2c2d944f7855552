/*
 * Keeps one outgoing RPC connection per hub server host, identified by host id, and relays the
 * servers' calls to overridable handlers. StartClientAsync records the host id and options,
 * configures an RpcClient whose Tag points back to this instance, and starts a SequencedTimer
 * whose runs call OnSequencedTimerAsync. Each run checks the open connections and connects to URIs
 * that have none. InternalStopAsync tears this down in reverse so the instance can start again,
 * and Dispose releases a reference, disposing on the last one. Gateway clients use
 * GatewayRpcClient for virtual connections, and RpcHubClientTarget is the service the servers
 * call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// A named hub client: connects to the hub servers a delegate names, keeps one connection per
    /// host id, checks and restores them on a SequencedTimer.
    /// </summary>
    public partial class RpcHubClient
    {
        /// <summary>
        /// Service ids under which the hub, gateway and inter-gateway channels are registered and
        /// looked up.
        /// </summary>
        public const string RpcHubServerServiceId = "*RpcHubServer";
        public const string RpcHubClientServiceId = "*RpcHubClient";
        public const string RpcGatewayServerServiceId = "*RpcGatewayServer";
        public const string RpcGatewayClientServiceId = "*RpcGatewayClient";
        public const string RpcInterGatewayServiceId = "*RpcInterGateway";

        /// <summary>
        /// Headers sent with every connect attempt from OnSequencedTimerAsync; the gateway client
        /// header is sent only when this is a gateway client.
        /// </summary>
        public const string HostIdHeaderKey = "X-RpcHub-HostId";
        public const string GatewayClientHeaderKey = "X-RpcHub-GatewayClient";
        public const string ConnectSequenceHeaderKey = "X-RpcHub-ConnectSequence";
        public const string ConnectTimeHeaderKey = "X-RpcHub-ConnectTime";
        public const string RpcHubVersionHeaderKey = "X-RpcHub-Version";

        public static readonly Version RpcHubVersion = new Version(1, 0);

        /// <summary>
        /// Instances by name, held weakly so the registry does not keep a client alive;
        /// Dispose(true) removes every name whose target is this instance.
        /// </summary>
        private static readonly Dictionary<string, WeakReference> s_instances = new Dictionary<string, WeakReference>(StringComparer.Ordinal);
        private static readonly Random s_rng = new Random();

        /// <summary>
        /// Replaced as a whole rather than edited, so readers take one snapshot of the reference
        /// and iterate it without locking; InternalStopAsync swaps in an empty array.
        /// </summary>
        protected internal RpcHubConnection[] m_connections = Array.Empty<RpcHubConnection>();
        /// <summary>
        /// Keyed by the peer's host id; OnSequencedTimerAsync skips a URI whose host id is already
        /// here.
        /// </summary>
        protected internal readonly ConcurrentDictionary<string, RpcHubConnection> m_connectionsByHostId = new ConcurrentDictionary<string, RpcHubConnection>(StringComparer.Ordinal);
        internal readonly ConcurrentDictionary<string, DateTime> m_replacedAtByHostId = new ConcurrentDictionary<string, DateTime>(StringComparer.Ordinal);
        protected long m_connectionsRevision;
        protected internal RpcClient m_rpcClient;
        protected readonly RpcOptions m_rpcOptions = new RpcOptions();
        protected RpcHubClientOptions m_clientOptions;
        protected string m_tcms = string.Empty;
        /// <summary>
        /// Set by StartClientAsync and cleared by InternalStopAsync; while it is set, a start with
        /// a different host id is refused.
        /// </summary>
        protected internal string m_hostId;
        protected internal SequencedTimer m_sequencedTimer;
        /// <summary>
        /// Starts at one for the creator. Dispose decrements it, and only reaching zero disposes.
        /// </summary>
        private int m_refCount = 1;
        private bool m_isDisposed;
        private Task<bool> m_internalStopAsyncTask = Task.FromResult(false);
        /// <summary>
        /// Overrides from host id to URI: when a host id is listed here, OnSequencedTimerAsync
        /// connects to the listed URI instead of the one the delegate gave.
        /// </summary>
        private IReadOnlyDictionary<string, Uri> m_serversList;
        private long m_serversListRevision;
        private long m_serversListRevisionToFetch;
        /// <summary>
        /// The ConnectSequence header carries the value IncrementConnectSequence returns, and a
        /// failed connect calls DecrementConnectSequence.
        /// </summary>
        private int m_connectSequence;
        private RpcHubConnection m_gatewayConnection;
        internal bool m_isGatewayClient;
        /// <summary>
        /// Keeps the average of the last ten values recorded into it.
        /// </summary>
        private MovingAverage m_connectedClients = new MovingAverage(10);
        private RpcHubGetUrisToConnectTo m_getUrisToConnectTo;
        /// <summary>
        /// A counter that only grows, read by GetConnectionRoundRobin; only its value modulo the
        /// connection count matters.
        /// </summary>
        private int m_roundRobin;

        /// <summary>
        /// Mono closes NetworkChange's netlink socket when its last handler goes, yet that socket's
        /// SafeSocketHandle closes the fd number again when finalized, by then another file's or
        /// socket's. A handler that never goes keeps the socket open for the process.
        /// </summary>
        static RpcHubClient()
        {
            NetworkChange.NetworkAddressChanged += (sender, eventArgs) => { };
        }

        protected RpcHubClient(string instanceName)
        {
            InstanceName = instanceName ?? throw new ArgumentNullException(nameof(instanceName));
        }

        /// <summary>
        /// The finalizer only marks the instance disposed: Dispose(false) returns before stopping
        /// or unregistering.
        /// </summary>
        ~RpcHubClient()
        {
            Dispose(false);
        }

        public event AsyncEventHandler<RpcHubClientConnectingEventArgs> ClientConnectingAsync;

        public event AsyncEventHandler<RpcHubClientConnectingFailedEventArgs> ClientConnectingFailedAsync;

        public event AsyncEventHandler<RpcHubClientConnectionAcceptedEventArgs> ClientConnectionAcceptedAsync;

        public event AsyncEventHandler<RpcHubClientConnectedEventArgs> ClientConnectedAsync;

        public event AsyncEventHandler<RpcHubClientDisconnectedEventArgs> ClientDisconnectedAsync;

        public event AsyncEventHandler<RpcHubClientPropertiesReceivedEventArgs> ClientPropertiesReceivedAsync;

        public event AsyncEventHandler<RpcHubClientPreDisconnectEventArgs> ClientPreDisconnectAsync;

        public event AsyncEventHandler<RpcHubServersListReceivedEventArgs> ServersListReceivedAsync;

        public event EventHandler<RpcHubVirtualConnectionsAddedEventArgs> VirtualConnectionsAdded;

        public event EventHandler<RpcHubVirtualConnectionsRemovedEventArgs> VirtualConnectionsRemoved;

        public event EventHandler<RpcHubBytesReceivedEventArgs> BytesReceived;

        /// <summary>
        /// The proxy client connections use; null connects directly.
        /// </summary>
        public static IWebProxy DefaultWebProxy { get; set; }

        public string InstanceName { get; }

        public string HostId => m_hostId;

        public string Tcms
        {
            get => m_tcms;
            set
            {
                // Null is stored as empty, and a running RpcClient gets the new value too.
                m_tcms = value ?? string.Empty;
                if (m_rpcClient != null)
                {
                    m_rpcClient.Tcms = m_tcms;
                }
            }
        }

        public bool IsDisposed => m_isDisposed;

        /// <summary>
        /// The open connections by the peer's host id.
        /// </summary>
        public IReadOnlyDictionary<string, RpcHubConnection> Connections => m_connectionsByHostId;

        protected object ThisLock { get; } = new object();

        /// <summary>
        /// Hands GetInstance the name and a factory that builds a plain RpcHubClient for it.
        /// </summary>
        public static RpcHubClient GetClientInstance(string instanceName = "") => GetInstance(instanceName, () => new RpcHubClient(instanceName));

        /// <summary>
        /// Null or unparsable text reads as version 1.0, the same value as RpcHubVersion.
        /// </summary>
        public static Version RpcHubVersionFromString(string version) => Version.TryParse(version, out var parsed) ? parsed : new Version(1, 0);

        /// <summary>
        /// Connects to the URIs getUrisToConnectTo gives, now and on each timer run, as hostId.
        /// With waitForFirstRun, returns after the first connect round.
        /// </summary>
        public async Task StartClientAsync(string hostId, RpcHubGetUrisToConnectTo getUrisToConnectTo, RpcHubClientOptions options, bool waitForFirstRun = false)
        {
            if (hostId == null) throw new ArgumentNullException(nameof(hostId));
            if (getUrisToConnectTo == null) throw new ArgumentNullException(nameof(getUrisToConnectTo));
            if (options == null) throw new ArgumentNullException(nameof(options));

            // Checks and records under ThisLock: a set m_rpcClient means the client has already
            // started, and an earlier host id must match.
            lock (ThisLock)
            {
                if (m_rpcClient != null)
                {
                    throw new InvalidOperationException("Already started.");
                }
                if (m_hostId != null && m_hostId != hostId)
                {
                    throw new InvalidOperationException("Server and Client must use the same HostId.");
                }
                m_hostId = hostId;
                // Options already present are kept, so on a repeated start the options argument is
                // ignored and IsGatewayClient comes from the kept options.
                if (m_clientOptions == null)
                {
                    m_clientOptions = options;
                }
                m_isGatewayClient = m_clientOptions.IsGatewayClient;
                m_getUrisToConnectTo = getUrisToConnectTo;
            }
            m_tcms = BuildTcms();

            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.StartClientAsync"))
            {
                await EnsureStartedAsync().ConfigureAwait(false);
                if (m_isGatewayClient)
                {
                    // The gateway's connection updates reach the client target under the gateway client id.
                    m_rpcOptions.AddServices(new RpcService<IRpcGatewayClient>(RpcHubClientServiceId) { m_serviceId = RpcGatewayClientServiceId });
                }

                var rpcClient = CreateInternalRpcClient();
                // Tag = this is how RpcHubClientTarget.Connected finds its owner, through
                // Connection.Owner.Tag.
                rpcClient.Tag = this;
                rpcClient.Tcms = m_tcms;
                rpcClient.SendTimeout = m_clientOptions.SendTimeout;
                rpcClient.RequestOutInspector = m_clientOptions.ClientRequestOutInspector;
                rpcClient.RequestInInspector = m_clientOptions.ClientRequestInInspector;
                rpcClient.ReplyOutInspector = m_clientOptions.ClientReplyOutInspector;
                rpcClient.ReplyInInspector = m_clientOptions.ClientReplyInInspector;
                rpcClient.RestartedAsync += RpcClient_RestartedAsync;
                // m_rpcClient is published only after the client is fully configured, because
                // OnSequencedTimerAsync and the target read it without a lock.
                m_rpcClient = rpcClient;

                // Subscribed only after the client exists; InternalStopAsync unsubscribes it
                // first.
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;

                Task firstRun;
                lock (ThisLock)
                {
                    // With no sequencer in the options, the timer gets a Fibonacci sequencer of
                    // one-second steps capped at five minutes; the first run is scheduled with no
                    // delay.
                    m_sequencedTimer = new SequencedTimer(m_clientOptions.CheckConnectionsIntervalSequencer ?? new FibonacciIntervalSequencer(null, null), m_tcms);
                    m_sequencedTimer.DispatchAsync += OnSequencedTimerAsync;
                    firstRun = m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero);
                }
                // Without waitForFirstRun, the method returns before any connection is attempted.
                if (waitForFirstRun)
                {
                    await firstRun.ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Stops with a 30-second limit on the RpcClient's own stop.
        /// </summary>
        public Task StopAsync() => StopAsync(TimeSpan.FromSeconds(30));

        /// <summary>
        /// Closes the connections and the listeners; the instance can be started again.
        /// </summary>
        public async Task StopAsync(TimeSpan timeout)
        {
            Task stopTask;
            lock (ThisLock)
            {
                // A caller that finds m_internalStopAsyncTask set returns at once without waiting.
                // Otherwise InternalStopAsync starts under ThisLock, and the stored continuation
                // ends as false whether the stop faulted or not.
                if (m_internalStopAsyncTask != null)
                {
                    return;
                }
                stopTask = InternalStopAsync(timeout);
                m_internalStopAsyncTask = stopTask.ContinueWith(task => false, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            }
            await stopTask.ConfigureAwait(false);
        }

        protected virtual async Task InternalStopAsync(TimeSpan timeout)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.InternalStopAsync"))
            {
                // Teardown order: network and timer triggers go first, then the RpcClient, then
                // the connection state, then the identity, so a run still in progress sees the
                // missing client and stops.
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                SequencedTimer sequencedTimer;
                lock (ThisLock)
                {
                    sequencedTimer = m_sequencedTimer;
                    m_sequencedTimer = null;
                }
                sequencedTimer?.Dispose();

                // Swapping m_rpcClient to null makes the check m_rpcClient != rpcClient in
                // OnSequencedTimerAsync end its connect loop, and leaves a concurrent stop nothing
                // to stop.
                var rpcClient = Interlocked.Exchange(ref m_rpcClient, null);
                if (rpcClient != null)
                {
                    rpcClient.RestartedAsync -= RpcClient_RestartedAsync;
                    var stop = rpcClient.StopAsync();
                    // The client's stop is waited for at most timeout. It is awaited again only if
                    // it finished, to surface its exception, and the client is disposed either
                    // way.
                    if (await Task.WhenAny(stop, Task.Delay(timeout)).ConfigureAwait(false) == stop)
                    {
                        await stop.ConfigureAwait(false);
                    }
                    rpcClient.Dispose();
                }

                // Both connection collections are reset under one lock on m_connectionsByHostId.
                lock (m_connectionsByHostId)
                {
                    m_connectionsByHostId.Clear();
                    Interlocked.Exchange(ref m_connections, Array.Empty<RpcHubConnection>());
                }
                lock (ThisLock)
                {
                    // Clearing the host id and the servers list lets a later StartClientAsync use
                    // another host id and start without stale redirects.
                    m_hostId = null;
                    m_serversList = null;
                    m_serversListRevision = m_serversListRevisionToFetch = 0L;
                }
            }
        }

        /// <summary>
        /// Releases one reference; the last one stops the instance and forgets its name.
        /// </summary>
        public void Dispose()
        {
            // Later calls take the count below zero and reach Dispose(true), where m_isDisposed
            // makes them do nothing.
            if (Interlocked.Decrement(ref m_refCount) > 0)
            {
                return;
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set once under ThisLock, and only the first call goes on.
            lock (ThisLock)
            {
                if (m_isDisposed)
                {
                    return;
                }
                m_isDisposed = true;
            }
            if (!disposing)
            {
                return;
            }
            try
            {
                // The asynchronous stop is waited on synchronously; its errors are traced and do
                // not leave Dispose.
                StopAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.Dispose - Error: {0}", ex);
            }
            lock (s_instances)
            {
                foreach (var item in s_instances.Where(i => ReferenceEquals(i.Value.Target, this)).ToArray())
                {
                    s_instances.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// One timer run: checks the open connections, then connects to the URIs without one.
        /// </summary>
        protected virtual async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
        {
            using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnSequencedTimerAsync"))
            {
                // The client is captured once so the loop can tell whether it was stopped or
                // replaced in the meantime.
                var rpcClient = m_rpcClient;
                if (IsDisposed || rpcClient == null)
                {
                    return;
                }

                // The check is skipped when the timer was scheduled without it, which consumes
                // that flag, or when there are no connections. NextCallIn sends the sequencer's
                // cap, five minutes by default, together with the servers-list revision this
                // client holds.
                if (SequencedTimerHubExtensions.TakeCheckExistingConnections(e.Timer) && m_connections.Length > 0)
                {
                    var request = new RpcHubCheckConnectionRequest
                    {
                        NextCallIn = (m_clientOptions.CheckConnectionsIntervalSequencer?.MaxInterval ?? IntervalSequencer.DefaultMaxInterval),
                        ServersListRevisionNumber = m_serversListRevision
                    };
                    // When the check returns true, the restart runs on the thread pool without
                    // being awaited, and this run connects to nothing.
                    if (await CheckExistingConnectionsAsync(request).ConfigureAwait(false))
                    {
                        Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.OnSequencedTimerAsync - Restarting the connections");
                        _ = Task.Run(() => RestartOwner(null));
                        return;
                    }
                }

                // A null result counts as no URIs, and entries without a URI are dropped.
                var uriInfos = (await m_getUrisToConnectTo(e).ConfigureAwait(false) ?? Enumerable.Empty<RpcHubUriInfo>()).Where(u => u != null && u.Uri != null).ToArray();
                Shuffle(uriInfos);
                var serversList = m_serversList;
                int maxConnections = m_clientOptions.MaxBaseUrisToConnectTo;

                foreach (var uriInfo in uriInfos)
                {
                    // The loop ends when the instance is disposed, when the client was stopped or
                    // replaced, or when MaxBaseUrisToConnectTo non-virtual connections exist; zero
                    // or less means no limit. Example: with a limit of 2, two real connections
                    // stop the loop however many virtual ones there are.
                    if (IsDisposed || m_rpcClient != rpcClient || (maxConnections > 0 && m_connections.Count(c => !c.IsVirtual) >= maxConnections))
                    {
                        break;
                    }
                    // A URI is skipped if its host id already has a connection or, when it has no
                    // host id, if a connection was made to that very URI.
                    if (uriInfo.HostId != null ? m_connectionsByHostId.ContainsKey(uriInfo.HostId) : m_connections.Any(c => c.RequestUri == uriInfo.Uri))
                    {
                        continue;
                    }
                    var uri = uriInfo.HostId != null && serversList != null && serversList.TryGetValue(uriInfo.HostId, out var redirectUri) ? redirectUri : uriInfo.Uri;
                    // The connecting event runs before the attempt, with the sequence number and
                    // time that the headers then carry.
                    var connectingEventArgs = new RpcHubClientConnectingEventArgs(uriInfo.HostId, uri, IncrementConnectSequence(), DateTime.UtcNow);
                    await OnClientConnectingAsync(connectingEventArgs).ConfigureAwait(false);
                    // ConnectTime goes out in RFC 1123 form through the R format, and the sequence
                    // number as invariant digits.
                    var connectOptions = new ConnectOptions { Proxy = DefaultWebProxy, Tag = connectingEventArgs }
                        .SetRequestHeader(HostIdHeaderKey, m_hostId)
                        .SetRequestHeader(RpcHubVersionHeaderKey, RpcHubVersion.ToString())
                        .SetRequestHeader(ConnectSequenceHeaderKey, connectingEventArgs.ConnectSequence.ToString(CultureInfo.InvariantCulture))
                        .SetRequestHeader(ConnectTimeHeaderKey, connectingEventArgs.ConnectTime.ToString("R", CultureInfo.InvariantCulture));
                    if (m_isGatewayClient)
                    {
                        connectOptions.SetRequestHeader(GatewayClientHeaderKey, bool.TrueString);
                    }
                    try
                    {
                        await rpcClient.ConnectAsync(uri, connectOptions).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt gives back its sequence number, is traced unless the
                        // instance is disposed, raises the failed event and lets the loop go on to
                        // the next URI.
                        DecrementConnectSequence();
                        if (!IsDisposed)
                        {
                            Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.OnSequencedTimerAsync - [HostId='{0}', Uri='{1}'] Connect failed: {2}", uriInfo.HostId, uri, ex.GetBaseException().Message);
                        }
                        await OnClientConnectingFailedAsync(new RpcHubClientConnectingFailedEventArgs(connectingEventArgs, ex)).ConfigureAwait(false);
                    }
                }
            }
        }

        protected RpcHubConnection GetConnectionRoundRobin()
        {
            var connections = m_connections;
            // The unsigned cast keeps the index non-negative after the counter wraps. Example:
            // with three connections, a counter that wraps from int.MaxValue to int.MinValue reads
            // as 2147483648, which gives index 2.
            return connections.Length == 0 ? null : connections[(int)((uint)Interlocked.Increment(ref m_roundRobin) % (uint)connections.Length)];
        }

        protected TContract GetChannelRoundRobin<TContract>(string serviceId) where TContract : class
        {
            // With no connections this throws InvalidOperationException instead of returning null.
            var rpcHubConnection = GetConnectionRoundRobin() ?? throw new InvalidOperationException("No channels are available.");
            return rpcHubConnection.Connection.GetChannel<TContract>(serviceId);
        }

        /// <summary>
        /// Fails the calls waiting on a virtual connection with the exception createException
        /// gives, then closes it.
        /// </summary>
        internal void FailVirtualConnection(RpcClient owner, string connectionId, Func<RpcHubConnection, Exception> createException)
        {
            // An unknown or null id is only traced.
            if (owner == null || connectionId == null || !owner.m_connections.TryGetValue(connectionId, out var rpcConnection))
            {
                Log.Hub.TraceWarning(new TC(m_tcms), "RpcHubClient.FailVirtualConnection - ConnectionId='{0}' not found", connectionId);
                return;
            }
            rpcConnection.FailPendingCalls(createException(rpcConnection.Tag as RpcHubConnection));
            // Pending calls are failed first with the exception createException returns, and then
            // the disconnect is started without being awaited.
            _ = rpcConnection.InternalDisconnectedAsync(DisconnectedReason.VirtualConnectionRemoved);
        }

        /// <summary>
        /// The RpcClient of a hub client: its connect steps run the hub's handlers.
        /// </summary>
        protected internal class InternalRpcClient : RpcClient
        {
            protected readonly RpcHubClient m_rpcHubClient;

            public InternalRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions)
                : base(rpcOptions)
            {
                m_rpcHubClient = rpcHubClient;
            }

            protected override async Task OnClientConnectionAcceptedAsync(RpcClientConnectedEventArgs eventArgs)
            {
                var acceptedEventArgs = new RpcHubClientConnectionAcceptedEventArgs(eventArgs);
                // AcceptTag is set on the RpcClient's event arguments before the hub's handler
                // runs.
                eventArgs.AcceptTag = new RpcHubClientAcceptTag { RpcHubClientConnectionAcceptedEventArgs = acceptedEventArgs };
                await m_rpcHubClient.OnClientConnectionAcceptedAsync(acceptedEventArgs).ConfigureAwait(false);
            }

            protected override Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs) => m_rpcHubClient.RpcClient_ClientConnectingAsync(eventArgs);

            protected override Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs) => m_rpcHubClient.RpcClient_ClientConnectedAsync(eventArgs);

            protected override Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs) => m_rpcHubClient.RpcClient_ClientDisconnectedAsync(eventArgs);

            protected internal override void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                // The cast requires the round-trip arguments to implement IRpcHubRoundtripArgs.
                m_rpcHubClient.OnRpcRoundtrip((IRpcHubRoundtripArgs)rpcRoundtripArgs, localElapsed, remoteElapsed, sendLatency, networkLatency, dispatchLatency, totalLatency);
            }

            protected internal override object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
            {
                // Both conversions cast rpcConnection.Tag to RpcHubConnection, so every connection
                // of this client must carry one as its Tag.
                return m_rpcHubClient.ConvertExceptionToResult((RpcHubConnection)rpcConnection.Tag, exception);
            }

            protected internal override Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
            {
                return m_rpcHubClient.ConvertResultToException((RpcHubConnection)rpcConnection.Tag, requestInfo, result);
            }
        }

        /// <summary>
        /// The RpcClient of a gateway client: its gateway link carries the frames of the virtual
        /// connections, which are kept with the client's own connections by ConnectionId.
        /// </summary>
        protected internal class GatewayRpcClient : InternalRpcClient
        {
            public GatewayRpcClient(RpcHubClient rpcHubClient, RpcOptions rpcOptions)
                : base(rpcHubClient, rpcOptions)
            {
            }

            internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
                => new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);

            internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
            {
                // Virtual connections are looked up by the Guid's default string form, 32
                // lower-case hex digits with hyphens, so the keys must use that form; an unknown
                // id gives null.
                m_connections.TryGetValue(connectionId.ToString(), out var rpcConnection);
                return rpcConnection;
            }

            /// <summary>
            /// A frame for a virtual connection this client no longer has: the gateway is told, so
            /// the sending side fails its calls.
            /// </summary>
            internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
            {
                // The notice goes one way on the gateway server channel of the connection the
                // frame came in on.
                rpcConnection.GetChannel<IRpcGatewayServer>(RpcGatewayServerServiceId).DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest { ConnectionId = destinationId });
            }
        }

        /// <summary>
        /// What a hub server calls on this client.
        /// </summary>
        private sealed class RpcHubClientTarget : IRpcHubClient, IRpcGatewayClient, IRpcClientService
        {
            /// <summary>
            /// Both fields are set by Connected, and every other member uses them, so Connected
            /// must run first.
            /// </summary>
            private RpcHubClient m_owner;
            private RpcHubConnection m_rpcHubConnection;

            void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
            {
                m_owner = (RpcHubClient)eventArgs.Connection.Owner.Tag;
                m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
            }

            Task<RpcHubCheckConnectionReply> IRpcHub.CheckConnectionAsync(RpcHubCheckConnectionRequest request) =>
                Task.FromResult(new RpcHubCheckConnectionReply { ConnectedClients = m_owner.m_connections.Length });

            async Task<Properties> IRpcHub.ExchangePropertiesAsync(Properties properties) =>
                new Properties { Dictionary = await m_owner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, properties.Dictionary, PropertiesReceivedScenario.SingleTarget).ConfigureAwait(false) };

            async Task<Properties> IRpcHub.MulticastPropertiesAsync(Properties properties) =>
                new Properties { Dictionary = await m_owner.OnClientPropertiesReceivedAsync(m_rpcHubConnection, properties.Dictionary, PropertiesReceivedScenario.Multicast).ConfigureAwait(false) };

            void IRpcHub.SendPropertiesOneWay(Properties properties) =>
                _ = m_owner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, properties.Dictionary, PropertiesReceivedScenario.SingleTarget);

            void IRpcHub.MulticastPropertiesOneWay(Properties properties) =>
                _ = m_owner.OnPropertiesReceivedOneWayAsync(m_rpcHubConnection, properties.Dictionary, PropertiesReceivedScenario.Multicast);

            async Task<RpcHubRefreshServersListReply> IRpcHubClient.RefreshServersListAsync(RpcHubRefreshServersListRequest request) =>
                new RpcHubRefreshServersListReply { CurrentRevisionNumber = await m_owner.OnRefreshServersListAsync(m_rpcHubConnection, request.NewRevisionNumber, request.Delay, request.Force).ConfigureAwait(false) };

            Task IRpcHubClient.PreDisconnectAsync(Properties properties) =>
                m_owner.OnClientPreDisconnectAsync(m_rpcHubConnection, properties?.Dictionary);

            void IRpcGatewayClient.UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request) =>
                m_owner.UpdateVirtualConnections(m_owner.m_rpcClient, true, m_rpcHubConnection, request);

            void IRpcGatewayClient.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request) =>
                m_owner.GatewayForwardFailed(m_owner.m_rpcClient, m_rpcHubConnection, request);

            void IRpcGatewayClient.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request) =>
                m_owner.GatewayDispatchFailed(m_owner.m_rpcClient, m_rpcHubConnection, request);

            void IRpcGatewayClient.RebalanceOneWay(RpcGatewayClientRebalanceRequest request) =>
                _ = m_rpcHubConnection.Connection.DisconnectAsync("Rebalance");
        }
    }

    /// <summary>
    /// The hub's way to schedule its timer: checkExistingConnections false makes the next run skip
    /// the connection checks; force runs again after a run in progress.
    /// </summary>
    internal static class SequencedTimerHubExtensions
    {
        /// <summary>
        /// Held weakly per timer, so the flag does not keep a timer alive; a true value means the
        /// next run skips the check.
        /// </summary>
        private static readonly ConditionalWeakTable<SequencedTimer, StrongBox<bool>> s_skipCheck = new ConditionalWeakTable<SequencedTimer, StrongBox<bool>>();

        public static Task ScheduleInAsync(this SequencedTimer timer, TimeSpan delayBy, bool checkExistingConnections, bool force)
        {
            s_skipCheck.GetOrCreateValue(timer).Value = !checkExistingConnections;
            // Every call restarts the interval sequence, so later runs begin again from its first
            // interval.
            return timer.ScheduleInAsync(delayBy, restartIntervalSequence: true, runAgainIfCurrentlyRunning: force);
        }

        public static bool TakeCheckExistingConnections(SequencedTimer timer)
        {
            // Reads and clears the skip flag, so only the first run after such a scheduling skips
            // the check; a null or unknown timer always checks.
            if (timer != null && s_skipCheck.TryGetValue(timer, out var skip) && skip.Value)
            {
                skip.Value = false;
                return false;
            }
            return true;
        }
    }
}
