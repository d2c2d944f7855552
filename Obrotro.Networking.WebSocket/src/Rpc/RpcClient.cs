/*
 * Opens client-side RPC connections over WebSockets and keeps them while they are open.
 * ConnectAsync performs the upgrade, either directly over TCP or through ClientWebSocket when a
 * proxy is set, and then waits for the server's Hello item. It then runs the accepted and
 * connecting hooks, registers the connection, creates its targets and starts its receive loop;
 * InternalConnectionClosedAsync removes the connection again. The client also supplies what every
 * RpcConnection reads from its owner: the options, the encoders factory, the inspectors, the send
 * timeout and the conversions between exceptions and fault results. Subclasses extend it through
 * the protected virtual hooks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc.Serialization;
using Log = Obrotro.Networking.WebSocket.Tracing.Log;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Opens connections to RPC servers and keeps them by ConnectionId.
    /// </summary>
    public class RpcClient : IDisposable, IHaveRpcRequestReplyInspectors
    {
        /// <summary>
        /// Open connections by ConnectionId, compared ordinally. RestartAsync swaps in a new
        /// dictionary, so this field is not readonly.
        /// </summary>
        internal ConcurrentDictionary<string, RpcConnection> m_connections = new ConcurrentDictionary<string, RpcConnection>(StringComparer.Ordinal);
        protected internal readonly RpcOptions m_options;
        protected internal readonly RpcDispatchThreadPool m_sendQueueThreadPool;
        /// <summary>
        /// Never null; it is passed as the trace context of every log line this client and its
        /// connections write.
        /// </summary>
        private string m_tcms = string.Empty;
        private IRpcRequestOutInspector m_requestOutInspector;
        private IRpcRequestInInspector m_requestInInspector;
        private IRpcReplyOutInspector m_replyOutInspector;
        private IRpcReplyInInspector m_replyInInspector;

        public RpcClient(RpcOptions options)
        {
            m_options = options ?? throw new ArgumentNullException(nameof(options));
            m_sendQueueThreadPool = options.SendQueueThreadPool;
        }

        public event AsyncEventHandler<EventArgs> StoppedAsync;

        public event AsyncEventHandler<EventArgs> RestartedAsync;

        public object Tag { get; set; }

        public string Tcms
        {
            get => m_tcms;
            // Null is stored as an empty string, so the trace context never receives null.
            set => m_tcms = value ?? string.Empty;
        }

        /// <summary>
        /// How long a call waits for its reply; zero or less waits without end.
        /// </summary>
        public TimeSpan SendTimeout { get; set; }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// This client's inspectors; one left unset is the options' inspector (a hub client and a
        /// hub server that share one RpcOptions keep their own inspectors this way).
        /// </summary>
        public IRpcRequestOutInspector RequestOutInspector { get => m_requestOutInspector ?? m_options.RequestOutInspector; set => m_requestOutInspector = value; }

        public IRpcRequestInInspector RequestInInspector { get => m_requestInInspector ?? m_options.RequestInInspector; set => m_requestInInspector = value; }

        public IRpcReplyOutInspector ReplyOutInspector { get => m_replyOutInspector ?? m_options.ReplyOutInspector; set => m_replyOutInspector = value; }

        public IRpcReplyInInspector ReplyInInspector { get => m_replyInInspector ?? m_options.ReplyInInspector; set => m_replyInInspector = value; }

        /// <summary>
        /// Created on first use and stored in the shared options, so every owner of those options
        /// then uses the same factory.
        /// </summary>
        internal RpcEncodersFactory EncodersFactory => m_options.EncodersFactory ?? (m_options.EncodersFactory = new RpcEncodersFactory(true, System.IO.Compression.CompressionLevel.NoCompression, m_options));

        /// <summary>
        /// Connects to uri; the server's first message carries its accept data. Runs the accepted,
        /// connecting and connected steps, then returns the open connection.
        /// </summary>
        public async Task<RpcConnection> ConnectAsync(Uri uri, ConnectOptions connectOptions)
        {
            if (IsDisposed) throw new ObjectDisposedException(GetType().Name);
            // A null argument means default connect options: no proxy, no tag and no extra
            // headers.
            connectOptions = connectOptions ?? new ConnectOptions();
            // The server's http:// URL prefix names the same endpoint as ws://.
            var webSocketUri = uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps
                ? new UriBuilder(uri) { Scheme = uri.Scheme == Uri.UriSchemeHttp ? "ws" : "wss", Port = uri.Port }.Uri
                : uri;
            System.Net.WebSockets.WebSocket webSocket;
            try
            {
                // Without a proxy, UpgradeAsync performs the handshake so that a refusal arrives
                // as ConnectionRejectedException carrying the server's status text; with a proxy,
                // ClientWebSocket does the work.
                webSocket = connectOptions.Proxy == null
                    ? await UpgradeAsync(webSocketUri, connectOptions.RequestHeaders).ConfigureAwait(false)
                    : await ConnectThroughProxyAsync(webSocketUri, connectOptions).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The error is traced only when the options ask for it; the exception is always
                // rethrown unchanged.
                if (connectOptions.TraceExceptions) Log.Rpc.TraceError(new TC(m_tcms), "RpcClient.ConnectAsync - [Uri='{0}'] Error: {1}", uri, ex);
                throw;
            }
            var transport = CreateTransport(webSocket);
            // True marks this as the client side; the connection id is a fresh GUID string that
            // only this side knows.
            var connection = new RpcConnection(this, true, Guid.NewGuid().ToString(), transport);
            try
            {
                // The first message must be the server's Hello item; a null receive means the
                // socket closed before the server accepted.
                var hello = await transport.ReceiveAsync().ConfigureAwait(false)
                    ?? throw new ConnectionRejectedException("The server closed the connection before accepting it.", null);
                var item = EncodersFactory.Decode(hello.Item1, hello.Item1.Length, hello.Item2);
                if (item.ItemType != RpcItemType.Hello)
                {
                    throw new ConnectionRejectedException("The server sent " + item.ItemType + " instead of its accept data.", null);
                }
                var eventArgs = new RpcClientConnectedEventArgs(connection) { AcceptData = item.Result, ConnectTag = connectOptions.Tag, RequestUri = uri };
                // Each hook runs only after the previous one returns. An exception from the
                // accepted or connecting hook aborts the transport, so the connection never enters
                // m_connections.
                await OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);
                await OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
                // Registered before the receive loop starts, so InternalConnectionClosedAsync
                // always finds an entry to remove.
                m_connections[connection.ConnectionId] = connection;
                // Creates the service targets and calls their Connected methods before the loop
                // can read and dispatch any incoming request.
                connection.OnConnected(eventArgs);
                // The loop runs detached; when it ends, it reports the close back to this client.
                _ = Task.Run(() => connection.RunAsync());
                await OnClientConnectedAsync(eventArgs).ConfigureAwait(false);
                return connection;
            }
            catch
            {
                // Any failure after the socket opened aborts it, so a half-accepted link is not
                // left open.
                transport.Abort();
                throw;
            }
        }

        /// <summary>
        /// Copies every request header onto the ClientWebSocket and disposes the socket if the
        /// connect fails.
        /// </summary>
        private static async Task<System.Net.WebSockets.WebSocket> ConnectThroughProxyAsync(Uri uri, ConnectOptions connectOptions)
        {
            var webSocket = new ClientWebSocket();
            foreach (string name in connectOptions.RequestHeaders)
            {
                webSocket.Options.SetRequestHeader(name, connectOptions.RequestHeaders[name]);
            }
            webSocket.Options.Proxy = connectOptions.Proxy;
            try
            {
                await webSocket.ConnectAsync(uri, System.Threading.CancellationToken.None).ConfigureAwait(false);
                return webSocket;
            }
            catch
            {
                webSocket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The upgrade handshake over a TcpClient (Mono's ClientWebSocket hides the status of a
        /// refused upgrade). A refusal throws ConnectionRejectedException with the status text as
        /// its message, over a WebSocketException over a WebException naming the status code.
        /// </summary>
        private static async Task<System.Net.WebSockets.WebSocket> UpgradeAsync(Uri uri, NameValueCollection headers)
        {
            // The TcpClient is closed on any failure, including a refused upgrade.
            var tcpClient = new TcpClient();
            try
            {
                await tcpClient.ConnectAsync(uri.Host, uri.Port).ConfigureAwait(false);
                Stream stream = tcpClient.GetStream();
                // For wss the stream is wrapped in TLS and the server is authenticated against
                // uri.Host.
                if (uri.Scheme == "wss")
                {
                    var sslStream = new SslStream(stream);
                    await sslStream.AuthenticateAsClientAsync(uri.Host).ConfigureAwait(false);
                    stream = sslStream;
                }
                // The request line uses PathAndQuery, and Host uses Authority so that a
                // non-default port is kept. The key is the 16 bytes of a new GUID, Base64-encoded.
                var request = new StringBuilder("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\r\n");
                foreach (string name in headers)
                {
                    request.Append(name).Append(": ").Append(headers[name]).Append("\r\n");
                }
                // The empty line ends the request head.
                var bytes = Encoding.ASCII.GetBytes(request.Append("\r\n").ToString());
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                // The response head is read with the server's own head reader. Its first line is
                // split into at most three parts: "HTTP/1.1 403 Forbidden" gives "HTTP/1.1", "403"
                // and "Forbidden", and a reason phrase containing spaces stays whole.
                var statusLine = (await RpcServer.ReadRequestHeadAsync(stream).ConfigureAwait(false))[0].Split(new[] { ' ' }, 3);
                // Any status other than 101 Switching Protocols is a refusal.
                if (statusLine[1] != "101")
                {
                    var description = statusLine.Length > 2 ? statusLine[2] : string.Empty;
                    throw new ConnectionRejectedException(description, new WebSocketException("Unable to connect to the remote server",
                        new WebException("The remote server returned an error: (" + statusLine[1] + ") " + description + ".", null, WebExceptionStatus.ProtocolError, null)));
                }
                // Wraps the upgraded stream as a client-side WebSocket (false means not the
                // server) with no subprotocol and a 30-second keep-alive interval.
                return WebSocketProtocol.CreateFromStream(stream, false, null, TimeSpan.FromSeconds(30));
            }
            catch
            {
                tcpClient.Close();
                throw;
            }
        }

        /// <summary>
        /// Closes every connection, then starts again with an empty table before raising
        /// RestartedAsync.
        /// </summary>
        public virtual async Task RestartAsync()
        {
            await DisconnectAllAsync().ConfigureAwait(false);
            m_connections = new ConcurrentDictionary<string, RpcConnection>(StringComparer.Ordinal);
            await RestartedAsync.InvokeAsync(EventArgs.Empty).ConfigureAwait(false);
        }

        public virtual async Task StopAsync()
        {
            // Connections are not cleared here, because each one removes itself through
            // InternalConnectionClosedAsync as it closes.
            await DisconnectAllAsync().ConfigureAwait(false);
            await StoppedAsync.InvokeAsync(EventArgs.Empty).ConfigureAwait(false);
        }

        /// <summary>
        /// Disconnects every open connection at once. Each failure is logged without stopping the
        /// others, so the returned task does not fault because of a disconnect.
        /// </summary>
        private Task DisconnectAllAsync()
        {
            return Task.WhenAll(m_connections.Values.Select(async connection =>
            {
                try
                {
                    await connection.DisconnectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Rpc.TraceError(new TC(m_tcms), "RpcClient.StopAsync - [{0}] Error: {1}", connection, ex);
                }
            }));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only sets the flag: later ConnectAsync calls throw ObjectDisposedException, while
            // open connections are left as they are.
            IsDisposed = true;
        }

        /// <summary>
        /// ConnectAsync calls these in order: accepted, connecting, then connected after
        /// registration. An exception from the first two aborts the connection.
        /// </summary>
        protected virtual Task OnClientConnectionAcceptedAsync(RpcClientConnectedEventArgs eventArgs) => Task.CompletedTask;

        protected virtual Task OnClientConnectingAsync(RpcClientConnectedEventArgs eventArgs) => Task.CompletedTask;

        protected virtual Task OnClientConnectedAsync(RpcClientConnectedEventArgs eventArgs) => Task.CompletedTask;

        /// <summary>
        /// Runs after the connection has left the table; an exception from it is logged by
        /// InternalConnectionClosedAsync.
        /// </summary>
        protected virtual Task OnClientDisconnectedAsync(RpcClientDisconnectedEventArgs eventArgs) => Task.CompletedTask;

        /// <summary>
        /// Called on the caller side after each reply completes its call. remoteElapsed is the
        /// dispatch side's DispatchTime and sendLatency is how long the request took to send;
        /// RpcConnection logs any exception this throws.
        /// </summary>
        protected internal virtual void OnRpcRoundtrip(IRpcRoundtripArgs rpcRoundtripArgs, TimeSpan localElapsed, TimeSpan remoteElapsed, TimeSpan sendLatency, TimeSpan networkLatency, TimeSpan dispatchLatency, TimeSpan totalLatency)
        {
        }

        /// <summary>
        /// Used on the dispatching side to turn an operation's exception into the Result of a Fault
        /// reply.
        /// </summary>
        protected internal virtual object ConvertExceptionToResult(RpcConnection rpcConnection, Exception exception) => InternalConvertExceptionToResult(rpcConnection, exception);

        protected internal virtual Exception ConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result) => InternalConvertResultToException(rpcConnection, requestInfo, result);

        /// <summary>
        /// The fault sent back for an exception thrown by a service.
        /// </summary>
        public object InternalConvertExceptionToResult(RpcConnection rpcConnection, Exception exception)
        {
            // Only the full name of the type and the message are sent; PassThrough tells the
            // caller whether it may rebuild the type.
            return new RpcFault { ExceptionType = exception.GetType().FullName, Message = exception.Message, PassThrough = m_options.PassThroughKnownExceptions };
        }

        /// <summary>
        /// The exception a fault reply raises at the caller: when the serving side passes known
        /// exceptions through, the same type if it is an mscorlib exception with a message
        /// constructor; otherwise an RpcForwardedException.
        /// </summary>
        public Exception InternalConvertResultToException(RpcConnection rpcConnection, IRpcRequestInfo requestInfo, object result)
        {
            // A result that does not convert to RpcFault becomes a fault whose Message is its
            // text.
            var fault = EncodersFactory.ConvertTo(result, typeof(RpcFault)) as RpcFault ?? new RpcFault { Message = Convert.ToString(result) };
            if (fault.PassThrough && fault.ExceptionType != null)
            {
                // Only types from the assembly that defines Exception are looked up:
                // "System.ArgumentException" is rebuilt with its message, while a type from any
                // other assembly falls through.
                var type = typeof(Exception).Assembly.GetType(fault.ExceptionType, false);
                if (type != null && typeof(Exception).IsAssignableFrom(type) && type.GetConstructor(new[] { typeof(string) }) != null)
                {
                    return (Exception)Activator.CreateInstance(type, fault.Message);
                }
            }
            // Any other fault becomes an RpcForwardedException built from the fault's text.
            return new RpcForwardedException(fault.ToString());
        }

        internal virtual RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket) => new RpcWebSocketTransport(webSocket);

        /// <summary>
        /// A plain client keeps no forwarding table, so RpcConnection.OnRelayedAsync treats every
        /// forward destination as not found.
        /// </summary>
        internal virtual RpcConnection LookupConnectionForForwarding(Guid connectionId) => null;

        internal virtual void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
        {
        }

        /// <summary>
        /// Called by RpcConnection.OnClosedAsync. The entry is removed before the disconnected hook
        /// runs, and a failing hook is only logged, so its exception never reaches the connection's
        /// close path.
        /// </summary>
        internal virtual async Task InternalConnectionClosedAsync(RpcConnection connection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            m_connections.TryRemove(connection.ConnectionId, out _);
            try
            {
                await OnClientDisconnectedAsync(new RpcClientDisconnectedEventArgs(connection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceError(new TC(m_tcms), "RpcClient.OnClientDisconnectedAsync - Error: {0}", ex);
            }
        }
    }
}
