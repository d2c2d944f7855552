/*
 * Drives an RPC hub over WebSockets end to end on loopback ports: plain calls, property exchange,
 * file streaming, raw byte streams, exceptions, timeouts, servers-list revisions, roundtrip timing
 * and a two-gateway mesh. The Hubs fixture starts a named server that hosts Calculator, then a
 * client whose connect callback points only at that server, and tests call the service through the
 * ICalculator channel proxy. StartMeshAsync builds two gateways that link to each other, and
 * gateway tests hang clients off them. Events are observed through TaskCompletionSource results
 * raced against Task.Delay, or by polling state with Until, so a missing event fails the test
 * rather than hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;
using Xunit;

namespace Obrotro.Networking.WebSocket.Tests
{
    /// <summary>
    /// Service contract used on both sides: the server registers it with Calculator as the
    /// implementation, and clients get channels for it keyed by its FullName.
    /// </summary>
    public interface ICalculator
    {
        Task<int> AddAsync(int a, int b);

        Task FailAsync(string message);

        Task<string> SlowAsync(int milliseconds);

        Task<string> EchoHeaderAsync(string key, int milliseconds);
    }

    public class Calculator : ICalculator
    {
        public Task<int> AddAsync(int a, int b) => Task.FromResult(a + b);

        /// <summary>
        /// The throw happens when the method is invoked, before any Task exists, and
        /// ServiceExceptionReachesCallerAsForwardedOrKnownException still sees it arrive at the
        /// caller.
        /// </summary>
        public Task FailAsync(string message) => throw new InvalidOperationException(message);

        public async Task<string> SlowAsync(int milliseconds)
        {
            await Task.Delay(milliseconds);
            return "done";
        }

        /// <summary>
        /// Returns the request header key, sends it back with "!" as a reply header, after a delay.
        /// </summary>
        public async Task<string> EchoHeaderAsync(string key, int milliseconds)
        {
            // The dispatch-side context of the call being served is where the inbound request
            // headers are read and the outbound reply headers are set.
            var dispatchSide = RpcContext.Current.DispatchSide;
            var value = dispatchSide.GetInboundRequestHeader(key);
            // The reply header carries the request value with "!" appended, so a request header of
            // "ada" comes back as "ada!".
            dispatchSide.SetOutboundReplyHeader(key, value + "!");
            // The delay comes after the header is set, so the call has a measurable dispatch time
            // (300 ms in the roundtrip test) while the reply header is already fixed.
            await Task.Delay(milliseconds);
            return value;
        }
    }

    /// <summary>
    /// A hub server and a hub client connected to it on 127.0.0.1.
    /// </summary>
    internal sealed class Hubs : IDisposable
    {
        /// <summary>
        /// Shared by every Hubs instance; the atomic increment gives each fixture distinct server,
        /// client and host names, even when tests run in parallel.
        /// </summary>
        private static int s_next;

        public Hubs(Action<RpcHubServer> configure = null, RpcHubServerOptions serverOptions = null, RpcHubClientOptions clientOptions = null)
        {
            var n = Interlocked.Increment(ref s_next);
            // The port is taken from FreePort before the server starts, so the URL is known up
            // front and can be handed to both the server options and the client callback.
            Url = "http://127.0.0.1:" + FreePort() + "/hub/";
            Server = RpcHubServer.GetServerInstance("test-server-" + n);
            Server.AddServices(new RpcService<ICalculator, Calculator>());
            // Runs before StartServerAsync, so event handlers and extra services added by a test
            // are in place before any connection arrives.
            configure?.Invoke(Server);
            serverOptions = serverOptions ?? new RpcHubServerOptions();
            // Overwrites any Urls the caller set on serverOptions, so every fixture listens only
            // on its own port.
            serverOptions.Urls = new[] { Url };
            // A constructor cannot await, so start-up blocks here; the fixture is usable as soon
            // as it is built.
            Server.StartServerAsync("server-" + n, serverOptions).GetAwaiter().GetResult();
            ServerHostId = "server-" + n;
            Client = RpcHubClient.GetClientInstance("test-client-" + n);
            // The callback always returns this one server under ServerHostId. With waitForFirstRun
            // true, tests can read the connection straight away, as
            // ClientConnectsToServerAndCallGetsReply does.
            Client.StartClientAsync("client-" + n, e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(new[] { new RpcHubUriInfo { HostId = ServerHostId, Uri = new Uri(Url) } }),
                clientOptions ?? new RpcHubClientOptions(), waitForFirstRun: true).GetAwaiter().GetResult();
        }

        public string Url { get; }

        public string ServerHostId { get; }

        public RpcHubServer Server { get; }

        public RpcHubClient Client { get; }

        /// <summary>
        /// A new lookup runs on every read; the out value is discarded, so callers get only the
        /// channel returned for ICalculator.
        /// </summary>
        public ICalculator Calculator => Client.TryGetChannelByIndex<ICalculator>(typeof(ICalculator).FullName, out _);

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port. The listener is stopped right after its
        /// port is read, so the hub can bind that port next.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The client is disposed before the server it is connected to.
        /// </summary>
        public void Dispose()
        {
            Client.Dispose();
            Server.Dispose();
        }
    }

    public class WebSocketHubTests
    {
        [Fact]
        public async Task ClientConnectsToServerAndCallGetsReply()
        {
            using (var hubs = new Hubs())
            {
                Assert.Equal(hubs.ServerHostId, hubs.Client.TryGetConnectionByIndex().HostId);
                // 40 + 2 goes through the channel to Calculator.AddAsync on the server and comes
                // back as 42.
                Assert.Equal(42, await hubs.Calculator.AddAsync(40, 2));
                // Only the fixture's own client is connected, so the server holds exactly one
                // connection.
                Assert.Single(hubs.Server.Connections);
            }
        }

        [Fact]
        public async Task ExchangePropertiesReachesServerHandlerAndReturnsItsResponse()
        {
            using (var hubs = new Hubs(server => server.ServerPropertiesReceivedAsync += e =>
            {
                // The handler's Response is what ExchangePropertiesAsync returns to the client:
                // "ada" comes back under "echo" as "ada!".
                e.Response = new DynamicProperties { { "echo", (string)e.Properties["name"] + "!" } };
                return Task.CompletedTask;
            }))
            {
                var reply = await hubs.Client.ExchangePropertiesAsync(new DynamicProperties { { "name", "ada" } });
                Assert.Equal("ada!", reply["echo"]);
            }
        }

        [Fact]
        public async Task FileStreamerCopiesRemoteDirectory()
        {
            var source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rpcfs-src-" + Guid.NewGuid())).FullName;
            var target = Path.Combine(Path.GetTempPath(), "rpcfs-dst-" + Guid.NewGuid());
            try
            {
                File.WriteAllText(Path.Combine(source, "a.txt"), "alpha");
                // The casts wrap i into 0..255, so the 70000-byte file has a repeating pattern
                // that is compared byte for byte after the copy.
                File.WriteAllBytes(Path.Combine(source, "b.bin"), Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
                var streamer = new RpcFileStreamer();
                // Only the server hosts the streamer's Inbound service; the client side calls
                // GetSourcesAsync and ReceiveAsync through the connection.
                using (var hubs = new Hubs(server => server.AddServices(streamer.Inbound)))
                {
                    var connection = hubs.Client.TryGetConnectionByIndex();
                    // The returned map is keyed by file name relative to the source directory, and
                    // each entry carries the file's length.
                    var sources = await streamer.GetSourcesAsync(connection, source);
                    Assert.Equal(new[] { "a.txt", "b.bin" }, sources.Keys.OrderBy(k => k).ToArray());
                    Assert.Equal(70000, sources["b.bin"].Length);

                    // Files are written under target, which has not been created yet; the finally
                    // block deletes it only if it exists.
                    await streamer.ReceiveAsync(connection, source, sources, target);
                    Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(source, "b.bin")), File.ReadAllBytes(Path.Combine(target, "b.bin")));
                }
            }
            finally
            {
                Directory.Delete(source, true);
                if (Directory.Exists(target)) Directory.Delete(target, true);
            }
        }

        [Fact]
        public async Task FileStreamerRefusesPathTraversal()
        {
            var streamer = new RpcFileStreamer();
            using (var hubs = new Hubs(server => server.AddServices(streamer.Inbound)))
            {
                // The key "../escape.txt" would resolve outside the target path, and ReceiveAsync
                // rejects it with InvalidOperationException.
                var sources = new Dictionary<string, RpcFileStreamerFileInfo> { { "../escape.txt", new RpcFileStreamerFileInfo() } };
                await Assert.ThrowsAsync<InvalidOperationException>(() => streamer.ReceiveAsync(hubs.Client.TryGetConnectionByIndex(), Path.GetTempPath(), sources, Path.GetTempPath()));

                // The sending side keeps a requested key inside the source path too.
                var source = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rpcfs-src-" + Guid.NewGuid())).FullName;
                // A sibling of the source directory: for a source of /tmp/rpcfs-src-X it is
                // /tmp/rpcfs-src-X.txt, so the key "../rpcfs-src-X.txt" points at it from inside
                // the source.
                var outside = source + ".txt";
                File.WriteAllText(outside, "outside");
                try
                {
                    var connection = hubs.Client.TryGetConnectionByIndex().Connection;
                    var received = new MemoryStream();
                    // Registers a local stream to receive data under target.Id, which the request
                    // below names as its destination.
                    var target = connection.AddTargetStream(received);
                    var request = new RpcStreamingSendStreamsRequest
                    {
                        Targets = new List<RpcStreamingTarget> { new RpcStreamingTarget { Key = "../" + Path.GetFileName(outside), Id = target.Id } },
                        Properties = new RpcFileStreamerSendStreamsProperties { SourcePath = source }
                    };
                    // The request is sent straight to the streamer's Outbound service, so the
                    // server side gets the escaping key without the client-side check in
                    // ReceiveAsync.
                    await Assert.ThrowsAnyAsync<Exception>(() => connection.GetChannel<IRpcStreamer>(streamer.Outbound.ServiceId).SendStreamsAsync(request));
                    // Nothing from the outside file reached the registered stream.
                    Assert.Equal(0, received.Length);
                    // Drops the target registration so it does not stay on the connection after
                    // the test.
                    connection.TryRemoveTargetStream(target.Id);
                }
                finally
                {
                    Directory.Delete(source);
                    File.Delete(outside);
                }
            }
        }

        [Fact]
        public async Task SequencedTimerRunsAgainAtSequencerIntervalsUntilDisposed()
        {
            int runs = 0;
            var threeRuns = new TaskCompletionSource<bool>();
            // The sequencer is built from the two spans, 20 ms and 60 ms, so three runs fit well
            // within the 5 second wait.
            var timer = new SequencedTimer(new FibonacciIntervalSequencer(TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(60)));
            timer.DispatchAsync += e =>
            {
                // The handler can run on other threads, so the count is incremented atomically and
                // the third run completes the wait.
                if (Interlocked.Increment(ref runs) == 3) threeRuns.TrySetResult(true);
                return Task.CompletedTask;
            };
            // A zero delay starts the first run at once; the later runs come only from the
            // sequencer.
            await timer.ScheduleInAsync(TimeSpan.Zero);
            Assert.Same(threeRuns.Task, await Task.WhenAny(threeRuns.Task, Task.Delay(5000)));
            timer.Dispose();
            // Read once after Dispose; the 200 ms wait below then shows that no further run
            // happened.
            var afterDispose = Volatile.Read(ref runs);
            await Task.Delay(200);
            Assert.Equal(afterDispose, Volatile.Read(ref runs));
        }

        [Fact]
        public async Task StopClosesListenerAndClientSeesNewerRevision()
        {
            // The fixture is not in a using block because the server is stopped by hand and the
            // client is stopped and disposed afterwards.
            var hubs = new Hubs();
            var disconnected = new TaskCompletionSource<RpcHubClientDisconnectedEventArgs>();
            hubs.Client.ClientDisconnectedAsync += e => { disconnected.TrySetResult(e); return Task.CompletedTask; };
            await hubs.Server.StopAsync();

            Assert.Same(disconnected.Task, await Task.WhenAny(disconnected.Task, Task.Delay(5000)));
            // Connected at revision 1, removed at revision 2.
            Assert.Equal(2, disconnected.Task.Result.ConnectionsRevision);
            // After the disconnect, the client has no connection left to return.
            Assert.Null(hubs.Client.TryGetConnectionByIndex());
            using (var socket = new ClientWebSocket())
            {
                // The server's listener is closed, so a fresh WebSocket handshake to the same URL
                // fails.
                await Assert.ThrowsAnyAsync<Exception>(() => socket.ConnectAsync(new Uri(hubs.Url.Replace("http:", "ws:")), CancellationToken.None));
            }
            await hubs.Client.StopAsync();
            hubs.Dispose();
        }

        [Fact]
        public async Task ServiceExceptionReachesCallerAsForwardedOrKnownException()
        {
            using (var hubs = new Hubs())
            {
                // Without PassThroughKnownExceptions, the caller gets RpcForwardedException whose
                // message contains the original type name and text.
                var forwarded = await Assert.ThrowsAsync<RpcForwardedException>(() => hubs.Calculator.FailAsync("boom"));
                Assert.Contains("InvalidOperationException: boom", forwarded.Message);
            }
            using (var hubs = new Hubs(serverOptions: new RpcHubServerOptions { PassThroughKnownExceptions = true }))
            {
                // With PassThroughKnownExceptions set, the original exception type and message are
                // thrown at the caller.
                var known = await Assert.ThrowsAsync<InvalidOperationException>(() => hubs.Calculator.FailAsync("boom"));
                Assert.Equal("boom", known.Message);
            }
        }

        [Fact]
        public async Task ServerRejectsConnectionWithoutHostIdHeader()
        {
            using (var hubs = new Hubs())
            using (var socket = new ClientWebSocket())
            {
                // The raw socket sends no host id header, so the handshake is refused.
                await Assert.ThrowsAnyAsync<WebSocketException>(() => socket.ConnectAsync(new Uri(hubs.Url.Replace("http:", "ws:")), CancellationToken.None));
                // The refused socket was not added, leaving only the fixture's client.
                Assert.Single(hubs.Server.Connections);
            }
        }

        [Fact]
        public async Task CallPastSendTimeoutIsCanceled()
        {
            using (var hubs = new Hubs())
            {
                var calculator = hubs.Calculator;
                // The send timeout is set on the caller-side context before the calls below, so it
                // applies to them.
                RpcContext.CallerSide.SendTimeout = TimeSpan.FromMilliseconds(100);
                // 3000 ms of work is far past the 100 ms timeout, so the call ends as canceled.
                await Assert.ThrowsAsync<TaskCanceledException>(() => calculator.SlowAsync(3000));
                // A 1 ms call on the same channel still finishes, so the channel keeps working
                // after the cancellation.
                Assert.Equal("done", await calculator.SlowAsync(1));
            }
        }

        /// <summary>
        /// Builds a connect callback that always offers the one host id and URL given.
        /// </summary>
        private static RpcHubGetUrisToConnectTo Uris(string hostId, string url) => e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(new[] { new RpcHubUriInfo { HostId = hostId, Uri = new Uri(url) } });

        /// <summary>
        /// Polls up to 150 times at 100 ms, about 15 s in all, then checks once more so that a
        /// timeout fails with an assertion.
        /// </summary>
        private static async Task Until(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++) await Task.Delay(100);
            Assert.True(condition());
        }

        /// <summary>
        /// Gateway b starts first (it dials the lower id a, which is not up yet); a then wakes b.
        /// The letters name a and b.
        /// </summary>
        private static async Task<(RpcHubServer A, RpcHubServer B, string[] Urls, Task[] Meshed)> StartMeshAsync(string n, string letters = "ab")
        {
            // Four free ports: urls[0] and urls[1] are the hub URLs of a and b, and urls[2] and
            // urls[3] are their inter-gateway URLs.
            var urls = Enumerable.Range(0, 4).Select(i => "http://127.0.0.1:" + Hubs.FreePort() + "/hub/").ToArray();
            var meshed = new[] { new TaskCompletionSource<bool>(), new TaskCompletionSource<bool>() };
            var gateways = new RpcHubServer[2];
            foreach (var i in new[] { 1, 0 })
            {
                var hostId = "gw" + letters[i] + "-" + n;
                var interGateway = RpcHubInterGateway.GetInterGatewayInstance("ig-" + hostId);
                // The foreach variable is a new one on each pass, so each handler completes its
                // own gateway's entry once the mesh reports one other node.
                interGateway.MeshChangedAsync += e => { if (e.Nodes == 1) meshed[i].TrySetResult(true); return Task.CompletedTask; };
                gateways[i] = RpcHubServer.GetServerInstance(hostId).AddServices(new RpcService<ICalculator, Calculator>());
                // Each gateway is pointed at its peer's inter-gateway URL: b (i = 1) is given gwa
                // at urls[2], and a (i = 0) is given gwb at urls[3].
                await gateways[i].StartServerAsync(hostId, new RpcHubServerOptions { Urls = new[] { urls[i] } }, interGateway, Uris("gw" + letters[1 - i] + "-" + n, urls[3 - i]),
                    new RpcHubInterGatewayOptions { Urls = new[] { urls[2 + i] }, MeshMonitorEnabled = true, MeshMonitorInitialDelay = TimeSpan.Zero, MeshMonitorNodeAddedDelay = TimeSpan.FromMilliseconds(100) });
            }
            // Tasks of the same index match the gateways: Meshed[0] belongs to A and Meshed[1] to
            // B.
            return (gateways[0], gateways[1], urls, meshed.Select(m => (Task)m.Task).ToArray());
        }

        [Fact]
        public async Task TwoGatewaysFormMeshAndMeshChangedFiresOnBoth()
        {
            var mesh = await StartMeshAsync("m");
            try
            {
                var both = Task.WhenAll(mesh.Meshed);
                Assert.Same(both, await Task.WhenAny(both, Task.Delay(15000)));
                // Each gateway's inter-gateway connections are keyed by peer host id, and each
                // side holds only the other.
                Assert.Equal("gwb-m", mesh.A.InterGateway.Connections.Keys.Single());
                Assert.Equal("gwa-m", mesh.B.InterGateway.Connections.Keys.Single());
            }
            finally
            {
                mesh.A.Dispose();
                mesh.B.Dispose();
            }
        }

        [Fact]
        public async Task GatewayClientsReachPeerGatewayAndItsClientsThroughVirtualConnections()
        {
            var mesh = await StartMeshAsync("r");
            var clientOfA = RpcHubClient.GetClientInstance("gca-r");
            // A server instance that also acts as a client, so it hosts Calculator for calls that
            // reach it through the mesh.
            var clientOfB = RpcHubServer.GetServerInstance("gcb-r").AddServices(new RpcService<ICalculator, Calculator>());
            try
            {
                // The gateway link must be up first, or the clients could connect before their
                // gateways can route to each other.
                await Until(() => mesh.A.InterGateway.Connections.Count == 1);
                await clientOfA.StartClientAsync("gca-r", Uris("gwa-r", mesh.Urls[0]), new RpcHubClientOptions { IsGatewayClient = true }, true);
                await clientOfB.StartClientAsync("gcb-r", Uris("gwb-r", mesh.Urls[1]), new RpcHubClientOptions { IsGatewayClient = true }, true);
                // A sees B's client as a connection of its own, and A's client sees gateway B,
                // both by host id and both through the mesh.
                await Until(() => mesh.A.Connections.ContainsKey("gcb-r") && clientOfA.Connections.ContainsKey("gwb-r"));

                var virtualToClientOfB = mesh.A.Connections["gcb-r"];
                Assert.True(virtualToClientOfB.IsVirtual);
                // The call is made on A's virtual connection and is answered by the Calculator on
                // B's client, clientOfB.
                Assert.Equal(42, await virtualToClientOfB.GetChannel<ICalculator>(typeof(ICalculator).FullName).AddAsync(40, 2));
                // A's client reaches gateway B's own Calculator through its gateway connection.
                Assert.Equal(5, await clientOfA.Connections["gwb-r"].GetChannel<ICalculator>(typeof(ICalculator).FullName).AddAsync(2, 3));
                Assert.True(clientOfB.Connections["gwb-r"].IsGatewayClient);
            }
            finally
            {
                clientOfA.Dispose();
                clientOfB.Dispose();
                mesh.A.Dispose();
                mesh.B.Dispose();
            }
        }

        [Fact]
        public async Task ClientRawBytesRaiseServerBytesReceived()
        {
            var received = new TaskCompletionSource<byte[]>();
            using (var hubs = new Hubs(server => server.BytesReceived += (sender, e) =>
            {
                // The event stream is copied before the handler returns, and the copy is what the
                // test compares.
                var copy = new MemoryStream();
                e.Stream.CopyTo(copy);
                received.TrySetResult(copy.ToArray());
            }))
            {
                // 40000 bytes whose values wrap through 0..255, compared exactly against what the
                // server handler saw.
                var bytes = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
                // The key is a new GUID and the third argument is null; awaiting Task waits for
                // the source stream to complete on the sending side.
                await hubs.Client.TryGetConnectionByIndex().Connection.AddSourceStream(Guid.NewGuid().ToString(), new MemoryStream(bytes), null).Task;
                Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
                Assert.Equal(bytes, received.Task.Result);
            }
        }

        public class Tripwire
        {
            /// <summary>
            /// Counts constructor runs; the serialization test requires that it stays zero.
            /// </summary>
            public static int Built;

            public Tripwire() => Interlocked.Increment(ref Built);
        }

        [Fact]
        public async Task PeerNamingUnknownTypeIsRefusedWhileServersListDecodes()
        {
            using (var hubs = new Hubs(server => server.QueryServersListAsync += e =>
            {
                // Serves one entry and bumps the revision, so the hub client gets a servers list
                // it can decode after the raw peer is refused.
                e.ServersList = new Dictionary<string, Uri> { { "other", new Uri("http://127.0.0.1:1/hub/") } };
                e.NewRevision = e.CurrentRevision + 1;
                return Task.CompletedTask;
            }))
            using (var socket = new ClientWebSocket())
            {
                var serversList = new TaskCompletionSource<IReadOnlyDictionary<string, Uri>>();
                hubs.Client.ServersListReceivedAsync += e => { serversList.TrySetResult(e.ServersList); return Task.CompletedTask; };

                // A host id header is set, so this raw socket passes the handshake check that
                // refused the socket in ServerRejectsConnectionWithoutHostIdHeader.
                socket.Options.SetRequestHeader(RpcHubClient.HostIdHeaderKey, "raw-peer");
                await socket.ConnectAsync(new Uri(hubs.Url.Replace("http:", "ws:")), CancellationToken.None);
                var buffer = new ArraySegment<byte>(new byte[65536]);
                // Reads one incoming message before sending, so the next receive waits only for
                // what follows the request.
                await socket.ReceiveAsync(buffer, CancellationToken.None);
                // A hand-written call to AddAsync whose first argument carries a "$type" naming
                // Tripwire in place of an int.
                var request = "{\"ItemType\":0,\"MessageId\":\"1\",\"ServiceId\":\"" + typeof(ICalculator).FullName + "\",\"OperationId\":\"AddAsync\",\"Args\":[{\"$type\":\"" + typeof(Tripwire).AssemblyQualifiedName + "\"},2]}";
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None);
                var closed = Task.Run(async () =>
                {
                    // A close frame or a socket error both count as the server having closed this
                    // peer.
                    try { return (await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType; }
                    catch (WebSocketException) { return WebSocketMessageType.Close; }
                });
                Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(5000)));
                Assert.Equal(WebSocketMessageType.Close, closed.Result);
                // Tripwire's constructor never ran while the request was processed.
                Assert.Equal(0, Tripwire.Built);

                // The regular hub client still gets the servers list over its own connection.
                Assert.Same(serversList.Task, await Task.WhenAny(serversList.Task, Task.Delay(10000)));
                Assert.Equal(new Uri("http://127.0.0.1:1/hub/"), serversList.Task.Result["other"]);
            }
        }

        private sealed class RequestOutRecorder : IRpcRequestOutInspector
        {
            public readonly TaskCompletionSource<string> Seen = new TaskCompletionSource<string>();

            public void OnRequestOut(IRpcInspectorContext context)
            {
                // Filters to ICalculator requests so other traffic on the connection does not
                // complete Seen; TrySetResult makes later calls harmless.
                if (context.RequestInfo.ServiceId == typeof(ICalculator).FullName) Seen.TrySetResult(context.RequestInfo.OperationId);
            }
        }

        [Fact]
        public async Task ClientRequestInspectorFromOptionsSeesRequest()
        {
            var recorder = new RequestOutRecorder();
            // The inspector is given through client options, so it applies to calls made on the
            // fixture's connection.
            using (var hubs = new Hubs(clientOptions: new RpcHubClientOptions { ClientRequestOutInspector = recorder }))
            {
                Assert.Equal(3, await hubs.Calculator.AddAsync(1, 2));
                Assert.Equal("AddAsync", await recorder.Seen.Task);
            }
        }
            [Fact]
        public async Task StoppedGatewayFreesInterGatewayPortAndPeerSeesLinkGo()
        {
            var mesh = await StartMeshAsync("s");
            try
            {
                // Waits until B sees the link before stopping A.
                await Until(() => mesh.B.InterGateway.Connections.Count == 1);
                await mesh.A.StopAsync();
                using (var probe = new TcpClient())
                {
                    // Port of A's inter-gateway URL: nothing accepts TCP connections there once A
                    // has stopped.
                    await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, new Uri(mesh.Urls[2]).Port));
                }
                // B then drops its connection to A.
                await Until(() => mesh.B.InterGateway.Connections.Count == 0);
            }
            finally
            {
                mesh.A.Dispose();
                mesh.B.Dispose();
            }
        }

        [Fact]
        public async Task GatewayStartsWhileThePeerToWakeIsDownAndLinksWithPeerWhoseIdDiffersInCase()
        {
            // "gwB" sorts before "gwa" ordinally, so B must wake a, which is not up when B starts,
            // and a then dials B.
            var mesh = await StartMeshAsync("c", "aB");
            try
            {
                // Both sides must hold the link, whichever of them dialed it.
                await Until(() => mesh.A.InterGateway.Connections.Count == 1 && mesh.B.InterGateway.Connections.Count == 1);
            }
            finally
            {
                mesh.A.Dispose();
                mesh.B.Dispose();
            }
        }

        [Fact]
        public async Task PropertiesAlternateOverConnectionsOfHubThatIsServerAndClient()
        {
            var received = new ConcurrentQueue<string>();
            // Logs which side got each property message and answers with that side's name, so
            // results show where each call went.
            Func<string, RpcHubClientPropertiesReceivedEventArgs, Task> record = (peer, e) =>
            {
                received.Enqueue(peer + " " + e.Properties["kind"]);
                e.Response = new DynamicProperties { { "from", peer } };
                return Task.CompletedTask;
            };
            using (var upstream = new Hubs(server => server.ServerPropertiesReceivedAsync += e => record("upstream", e)))
            using (var hubs = new Hubs())
            {
                hubs.Client.ClientPropertiesReceivedAsync += e => record("client", e);
                // hubs.Server becomes a client of upstream too, so it now has two connections: the
                // one from hubs.Client and its own link to upstream.
                await hubs.Server.StartClientAsync(hubs.ServerHostId, Uris(upstream.ServerHostId, upstream.Url), new RpcHubClientOptions(), true);

                var first = await hubs.Server.ExchangePropertiesAsync(new DynamicProperties { { "kind", "exchange" } });
                var second = await hubs.Server.ExchangePropertiesAsync(new DynamicProperties { { "kind", "exchange" } });
                // Two exchanges go one to each connection; the order is not checked, so the names
                // are sorted before comparing.
                Assert.Equal(new[] { "client", "upstream" }, new[] { (string)first["from"], (string)second["from"] }.OrderBy(f => f));
                hubs.Server.SendPropertiesOneWay(new DynamicProperties { { "kind", "one-way" } });
                hubs.Server.SendPropertiesOneWay(new DynamicProperties { { "kind", "one-way" } });
                // Two one-way sends plus two exchanges give four entries, one of each kind on each
                // side.
                await Until(() => received.Count == 4);
                // Entries come from two connections in no fixed order, so they are sorted
                // ordinally before comparing.
                Assert.Equal(new[] { "client exchange", "client one-way", "upstream exchange", "upstream one-way" }, received.OrderBy(r => r, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void CollectedInstanceNameCanBeUsedAgain()
        {
            // Made on a thread of its own, and IsAlive (which reads Target) is read only after the
            // collections, so no stack slot of this thread keeps the instance alive.
            WeakReference weak = null;
            // The weak reference tracks resurrection, so it stays alive while the instance is only
            // pending finalization.
            var thread = new Thread(() => weak = new WeakReference(RpcHubClient.GetClientInstance("collected"), true));
            thread.Start();
            thread.Join();
            // Collecting and draining finalizers several times lets the instance be finalized and
            // reclaimed before IsAlive is read.
            for (int i = 0; i < 3; i++)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            Assert.False(weak.IsAlive);
            // With the first instance gone, the same name returns a working instance.
            var again = RpcHubClient.GetClientInstance("collected");
            Assert.Equal("collected", again.InstanceName);
            again.Dispose();
        }

        [Fact]
        public async Task ForcedLowerRevisionRefreshesAndUndeliveredRevisionRestartsWithOneTimer()
        {
            long providerRevision = 5;
            int queries = 0;
            using (var hubs = new Hubs(server => server.QueryServersListAsync += e =>
            {
                Interlocked.Increment(ref queries);
                // A list is served only when the provider's revision is above the one the client
                // reports, so with both at 5 the check returns nothing.
                if (Interlocked.Read(ref providerRevision) > e.CurrentRevision)
                {
                    e.ServersList = new Dictionary<string, Uri> { { "other", new Uri("http://127.0.0.1:1/hub/") } };
                    e.NewRevision = Interlocked.Read(ref providerRevision);
                }
                return Task.CompletedTask;
            }))
            {
                var timers = new ConcurrentDictionary<SequencedTimer, bool>();
                var revisions = new ConcurrentQueue<long>();
                int disconnects = 0;
                var client = RpcHubClient.GetClientInstance("revisions-client");
                client.ServersListReceivedAsync += e => { revisions.Enqueue(e.ServersListRevision); return Task.CompletedTask; };
                client.ClientDisconnectedAsync += e => { Interlocked.Increment(ref disconnects); return Task.CompletedTask; };
                try
                {
                    // Each timer the client passes to the callback is recorded, to show later that
                    // only one timer stays running.
                    await client.StartClientAsync("revisions-client", e => { timers[e.Timer] = true; return Uris(hubs.ServerHostId, hubs.Url)(e); },
                        new RpcHubClientOptions { CheckConnectionsIntervalSequencer = new FibonacciIntervalSequencer(TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(200)) }, true);
                    await Until(() => revisions.Contains(5));

                    // The provider restarts at revision 1: a forced refresh takes it, and later checks keep the connection.
                    Interlocked.Exchange(ref providerRevision, 1);
                    await hubs.Server.RefreshServersListAsync(1, force: true);
                    await Until(() => revisions.Contains(1));
                    // Counts the queries seen so far; three more show that periodic checks keep
                    // going after the lower revision.
                    var checks = Volatile.Read(ref queries);
                    await Until(() => Volatile.Read(ref queries) >= checks + 3);
                    Assert.Equal(0, Volatile.Read(ref disconnects));

                    // Revision 7 is announced and never delivered: the next check restarts the connections on a new timer,
                    // and the first one stops.
                    var first = timers.Keys.Single();
                    // Without force, revision 7 is only announced; the provider stays at 1, so the
                    // handler never serves it.
                    await hubs.Server.RefreshServersListAsync(7);
                    await Until(() => first.IsDisposed);
                    await client.StopAsync();
                    // Stopping the client disposes every timer it ever used, the replacement
                    // included.
                    Assert.All(timers.Keys, t => Assert.True(t.IsDisposed));
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        private sealed class RoundtripClient : RpcHubClient
        {
            // Completed on the connection's receive loop, so the test does not go on (and stop) there.
            public readonly TaskCompletionSource<Tuple<IDictionary<string, string>, TimeSpan[]>> Roundtrip =
                new TaskCompletionSource<Tuple<IDictionary<string, string>, TimeSpan[]>>(TaskCreationOptions.RunContinuationsAsynchronously);

            private RoundtripClient(string instanceName) : base(instanceName)
            {
            }

            /// <summary>
            /// Instances are made through GetInstance with a factory, so a named instance of this
            /// subclass is returned.
            /// </summary>
            public static RoundtripClient Get(string instanceName) => GetInstance(instanceName, () => new RoundtripClient(instanceName));

            /// <summary>
            /// Runs for every roundtrip; only the EchoHeaderAsync call is captured.
            /// </summary>
            protected override void OnRpcRoundtrip(IRpcHubRoundtripArgs args, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
            {
                if (args.RequestInfo.OperationId == nameof(ICalculator.EchoHeaderAsync))
                {
                    // The latencies are stored in the order send, network, dispatch, total, which
                    // the test's indexes rely on.
                    Roundtrip.TrySetResult(Tuple.Create(args.ReplyInfo.ReplyHeaders, new[] { sendLatency, networkLatency, dispatchLatency, totalLatency }));
                }
            }
        }

        [Fact]
        public async Task ServiceReadsRequestHeaderSetsReplyHeaderAndRoundtripLatenciesAddUp()
        {
            using (var hubs = new Hubs())
            {
                var client = RoundtripClient.Get("roundtrip-client");
                try
                {
                    await client.StartClientAsync("roundtrip-client", Uris(hubs.ServerHostId, hubs.Url), new RpcHubClientOptions(), true);
                    var calculator = client.TryGetChannelByIndex<ICalculator>(typeof(ICalculator).FullName, out _);
                    // The header is set on the caller-side context before the call and is read on
                    // the server by EchoHeaderAsync.
                    RpcContext.CallerSide.SetOutboundRequestHeader("X-Test", "ada");
                    Assert.Equal("ada", await calculator.EchoHeaderAsync("X-Test", 300));

                    Assert.Same(client.Roundtrip.Task, await Task.WhenAny(client.Roundtrip.Task, Task.Delay(5000)));
                    Assert.Equal("ada!", client.Roundtrip.Task.Result.Item1["X-Test"]);
                    var times = client.Roundtrip.Task.Result.Item2;
                    // SendTime is read when the send's continuation runs on the pool, so on a busy
                    // machine NetworkLatency can dip a little below zero; counting the 300 ms method
                    // twice gave about -300 ms.
                    Assert.InRange(times[1].TotalMilliseconds, -50, 5000);
                    // Send, network and dispatch latency add up to the total latency within 50 ms
                    // either way.
                    Assert.InRange((times[0] + times[1] + times[2] - times[3]).TotalMilliseconds, -50, 50);
                }
                finally
                {
                    client.Dispose();
                }
            }
        }
    }
}
