/*
 * Accepts WebSocket RPC connections over raw TCP. StartServerAsync binds one TcpListener per URL
 * prefix and starts accept loops. HandleClientAsync parses each HTTP upgrade request by hand,
 * routes it on its path, lets OnServerAcceptConnectionAsync reject it, answers 101 and wraps the
 * stream as a server WebSocket. ServeAsync then builds an RpcConnection, runs the connecting hook,
 * registers it in the inherited m_connections, sends Hello and runs the connection until it ends.
 * StopAsync stops the listeners, which ends every accept loop, and InternalConnectionClosedAsync
 * unregisters server-side connections and raises OnServerDisconnectedAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Log = Obrotro.Networking.WebSocket.Tracing.Log;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Serves RPC connections on http:// URL prefixes. Mono's HttpListener cannot accept WebSockets,
    /// so a TcpListener reads the upgrade request and the WebSocketProtocol package frames the
    /// socket; the accept step sees the request as Context.Request (Headers, Url, RemoteEndPoint).
    /// </summary>
    public class RpcServer : RpcClient
    {
        private readonly List<Listener> m_listeners = new List<Listener>();

        public RpcServer(RpcOptions options)
            : base(options)
        {
        }

        public async Task StartServerAsync(int listenerThreads, string[] urls)
        {
            // Null or empty input is rejected before any listener is bound.
            if (urls == null || urls.Length == 0) throw new ArgumentException("At least one URL prefix is required.", nameof(urls));
            foreach (var url in urls)
            {
                var prefix = new Uri(url.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0"));
                // A loopback host name such as "localhost" is not an IP literal, so it maps to
                // IPAddress.Loopback; any other host must be an IP literal, or IPAddress.Parse
                // throws.
                var address = prefix.IsLoopback && !IPAddress.TryParse(prefix.Host, out _) ? IPAddress.Loopback : IPAddress.Parse(prefix.Host);
                var tcpListener = new TcpListener(address, prefix.Port);
                tcpListener.Start();
                var listener = new Listener(tcpListener, prefix.AbsolutePath);
                m_listeners.Add(listener);
                Log.Rpc.TraceInformation(new TC(Tcms), "RpcServer.StartServerAsync - Listening on {0}", url);
                // Math.Max keeps at least one accept loop per prefix even when listenerThreads is
                // zero or negative; with 4, four loops await AcceptTcpClientAsync on the same
                // listener at once.
                for (int i = 0; i < Math.Max(1, listenerThreads); i++)
                {
                    _ = Task.Run(() => AcceptLoopAsync(listener));
                }
            }
            // Returns once every prefix is bound and its loops are started; it does not wait for
            // any connection.
            await Task.CompletedTask.ConfigureAwait(false);
        }

        public override async Task StopAsync()
        {
            foreach (var listener in m_listeners)
            {
                // Stopping a TcpListener makes its pending accepts throw, which ends each
                // AcceptLoopAsync.
                listener.TcpListener.Stop();
            }
            m_listeners.Clear();
            await base.StopAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Not used on this platform (see the class remarks); kept for overrides.
        /// </summary>
        protected virtual HttpListener CreateHttpListener() => null;

        protected virtual Task OnServerAcceptConnectionAsync(RpcServerAcceptConnectionEventArgs eventArgs) => Task.CompletedTask;

        protected virtual Task OnServerConnectingAsync(RpcServerConnectedEventArgs eventArgs) => Task.CompletedTask;

        protected virtual Task OnServerConnectedAsync(RpcServerConnectedEventArgs eventArgs) => Task.CompletedTask;

        protected virtual Task OnServerDisconnectedAsync(RpcServerDisconnectedEventArgs eventArgs) => Task.CompletedTask;

        internal virtual void HandleInterGatewayNotFound(RpcConnection rpcConnection, string interGatewayId)
        {
        }

        internal override async Task InternalConnectionClosedAsync(RpcConnection connection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            // Connections this instance opened as a client keep the base close handling; accepted
            // ones are removed from m_connections before OnServerDisconnectedAsync runs.
            if (connection.IsClient)
            {
                await base.InternalConnectionClosedAsync(connection, reason, closeStatusDescription, exceptionCaught).ConfigureAwait(false);
                return;
            }
            m_connections.TryRemove(connection.ConnectionId, out _);
            try
            {
                await OnServerDisconnectedAsync(new RpcServerDisconnectedEventArgs(connection, reason, closeStatusDescription, exceptionCaught)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception from the override is logged and swallowed, so it cannot fault the
                // close path.
                Log.Rpc.TraceError(new TC(Tcms), "RpcServer.OnServerDisconnectedAsync - Error: {0}", ex);
            }
        }

        private async Task AcceptLoopAsync(Listener listener)
        {
            while (true)
            {
                TcpClient tcpClient;
                try
                {
                    tcpClient = await listener.TcpListener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Any exception from the accept, such as the one StopAsync causes, ends this
                    // loop for good.
                    return; // stopped
                }
                // Each client is handled on its own task, so a slow handshake never holds up the
                // next accept.
                _ = Task.Run(() => HandleClientAsync(listener, tcpClient));
            }
        }

        private async Task HandleClientAsync(Listener listener, TcpClient tcpClient)
        {
            var stream = tcpClient.GetStream();
            try
            {
                // Reads only up to the blank line. The request line comes first, e.g. "GET /rpc
                // HTTP/1.1", so requestLine[1] is the target path and query.
                var requestLines = await ReadRequestHeadAsync(stream).ConfigureAwait(false);
                var requestLine = requestLines[0].Split(' ');
                var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                foreach (var line in requestLines.Skip(1))
                {
                    var colon = line.IndexOf(':');
                    // Lines without a colon, or that start with one, are skipped; a repeated name
                    // keeps every value, and the indexer reads them back comma-joined.
                    if (colon > 0) headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
                // Rebuilds the absolute URL from the Host header, falling back to localhost, so
                // the request's Url carries host, path and query.
                var url = new Uri("http://" + (headers["Host"] ?? "localhost") + requestLine[1]);
                // Listener.Path always ends in "/". With Path "/rpc/", a request for "/rpc/x"
                // passes the prefix test, "/rpc" passes the second test, and "/other" gets 404.
                if (!url.AbsolutePath.StartsWith(listener.Path, StringComparison.OrdinalIgnoreCase) && url.AbsolutePath + "/" != listener.Path)
                {
                    await WriteStatusAsync(stream, 404, "Not Found").ConfigureAwait(false);
                    return;
                }
                var key = headers["Sec-WebSocket-Key"];
                // Header names match ignoring case, and the Upgrade value must equal "websocket"
                // ignoring case; a missing key or any other value gets 400.
                if (key == null || !"websocket".Equals(headers["Upgrade"], StringComparison.OrdinalIgnoreCase))
                {
                    await WriteStatusAsync(stream, 400, "WebSocket upgrade required").ConfigureAwait(false);
                    return;
                }
                var acceptArgs = new RpcServerAcceptConnectionEventArgs(new RpcListenerContext(new RpcListenerRequest(headers, url, (IPEndPoint)tcpClient.Client.RemoteEndPoint)));
                // The request starts out accepted, so an override only has to act when it rejects.
                acceptArgs.Accept(null);
                await OnServerAcceptConnectionAsync(acceptArgs).ConfigureAwait(false);
                if (!acceptArgs.IsAccepted)
                {
                    Log.Rpc.TraceWarning(new TC(Tcms), "RpcServer - Rejected [{0}]: {1} {2}", tcpClient.Client.RemoteEndPoint, acceptArgs.RejectStatusCode, acceptArgs.RejectStatusDescription);
                    // The reject status and description from the override become the HTTP
                    // response, and the finally block then closes the socket.
                    await WriteStatusAsync(stream, acceptArgs.RejectStatusCode, acceptArgs.RejectStatusDescription).ConfigureAwait(false);
                    return;
                }
                string accept;
                using (var sha1 = SHA1.Create())
                {
                    // The handshake answer is the base64 of SHA-1 over the client key joined with
                    // the protocol's fixed GUID; the client checks it to confirm that a WebSocket
                    // server answered.
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                }
                var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
                // Frames the same stream as the server end, with a 30-second keep-alive interval
                // and no subprotocol; the 101 response must be fully written first, because any
                // later write is framed.
                var webSocket = WebSocketProtocol.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
                // From here the WebSocket owns the stream, so clearing tcpClient stops the finally
                // block from closing the socket under the running connection.
                tcpClient = null;
                await ServeAsync(webSocket, acceptArgs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceError(new TC(Tcms), "RpcServer - Connection setup failed. Error: {0}", ex);
            }
            finally
            {
                // Closes the socket on every early return (404, 400 or rejection) and on any
                // failure before the upgrade completed.
                tcpClient?.Close();
            }
        }

        private async Task ServeAsync(System.Net.WebSockets.WebSocket webSocket, RpcServerAcceptConnectionEventArgs acceptArgs)
        {
            var transport = CreateTransport(webSocket);
            var connection = new RpcConnection(this, false, Guid.NewGuid().ToString(), transport);
            var eventArgs = new RpcServerConnectedEventArgs(connection) { AcceptTag = acceptArgs.AcceptTag };
            // The tag is kept on the connection as well as on the event args, so it outlives this
            // handshake.
            connection.m_acceptTag = acceptArgs.AcceptTag;
            try
            {
                // The connecting hook runs before registration; if it throws, the catch below
                // refuses the connection.
                await OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
                // The connection is registered before Hello is sent, so it can be found as soon as
                // the peer learns it is up.
                m_connections[connection.ConnectionId] = connection;
                connection.OnConnected(eventArgs);
                // Hello carries the accept step's AcceptData as its Result, so it is the first
                // item the peer gets on the new connection.
                await connection.SendItemAsync(new RpcItem { ItemType = RpcItemType.Hello, Result = acceptArgs.AcceptData }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceError(new TC(Tcms), "RpcServer - Connecting [ConnectionId='{0}'] failed. Error: {1}", connection.ConnectionId, ex);
                m_connections.TryRemove(connection.ConnectionId, out _);
                // A failed setup sends a close bounded by 5 seconds, then aborts the socket; the
                // connection never runs.
                await transport.CloseOutputAsync("Connecting failed", TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                transport.Abort();
                return;
            }
            // The receive loop starts before OnServerConnectedAsync, so calls made from that hook
            // can get replies; awaiting run keeps this task alive for the connection's whole
            // lifetime.
            var run = connection.RunAsync();
            await OnServerConnectedAsync(eventArgs).ConfigureAwait(false);
            await run.ConfigureAwait(false);
        }

        internal static async Task<string[]> ReadRequestHeadAsync(Stream stream)
        {
            var head = new StringBuilder();
            var buffer = new byte[1];
            // Reads one byte at a time so nothing past the blank line is consumed; frames the
            // client sends right after the request stay in the stream for the WebSocket.
            while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
            {
                if (await stream.ReadAsync(buffer, 0, 1).ConfigureAwait(false) == 0) throw new EndOfStreamException("The request ended before its headers.");
                // Each byte becomes the char with the same code, 0 to 255.
                head.Append((char)buffer[0]);
                // Caps the head at 64 KiB (65,536 chars), so an endless header cannot grow memory
                // without bound.
                if (head.Length > 64 * 1024) throw new InvalidDataException("The request headers are too long.");
            }
            // RemoveEmptyEntries drops the empty pieces left by the final blank line.
            return head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static async Task WriteStatusAsync(Stream stream, int statusCode, string description)
        {
            // CR and LF in the description become spaces, so it cannot end the status line and
            // start header lines; Connection: close with a zero-length body tells the client
            // nothing follows.
            var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " " + (description ?? string.Empty).Replace("\r", " ").Replace("\n", " ") + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(response, 0, response.Length).ConfigureAwait(false);
        }

        private sealed class Listener
        {
            public Listener(TcpListener tcpListener, string path)
            {
                TcpListener = tcpListener;
                // Adds a trailing slash where missing, e.g. "/rpc" becomes "/rpc/" while "/" stays
                // "/"; the path test in HandleClientAsync relies on this.
                Path = path.EndsWith("/", StringComparison.Ordinal) ? path : path + "/";
            }

            public TcpListener TcpListener { get; }

            public string Path { get; }
        }
    }
}
