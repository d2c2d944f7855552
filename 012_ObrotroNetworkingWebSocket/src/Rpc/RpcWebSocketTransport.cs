using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Whole messages over a System.Net.WebSockets.WebSocket; sends are one at a time.
    /// </summary>
    public class RpcWebSocketTransport
    {
        private readonly System.Net.WebSockets.WebSocket m_webSocket;
        private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1);

        public RpcWebSocketTransport(System.Net.WebSockets.WebSocket webSocket)
        {
            m_webSocket = webSocket;
        }

        public string CloseStatusDescription => m_webSocket?.CloseStatusDescription;

        internal virtual async Task SendAsync(byte[] bytes, bool isText)
        {
            await m_sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await m_webSocket.SendAsync(new ArraySegment<byte>(bytes), isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                m_sendLock.Release();
            }
        }

        /// <summary>
        /// The next whole message, or null once the peer closed (after answering its close).
        /// </summary>
        internal virtual async Task<Tuple<byte[], bool>> ReceiveAsync()
        {
            var buffer = new byte[16 * 1024];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    var result = await m_webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (m_webSocket.State == WebSocketState.CloseReceived)
                        {
                            await CloseOutputAsync(result.CloseStatusDescription, Constants.TimeSpanTenSeconds).ConfigureAwait(false);
                        }
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return Tuple.Create(message.ToArray(), result.MessageType == WebSocketMessageType.Text);
                    }
                }
            }
        }

        internal virtual async Task CloseOutputAsync(string description, TimeSpan timeout)
        {
            if (m_webSocket.State != WebSocketState.Open && m_webSocket.State != WebSocketState.CloseReceived)
            {
                return;
            }
            await m_sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                using (var cts = new CancellationTokenSource(timeout))
                {
                    await m_webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, description, cts.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                m_sendLock.Release();
            }
        }

        internal virtual void Abort()
        {
            try
            {
                m_webSocket.Abort();
                m_webSocket.Dispose();
            }
            catch (Exception)
            {
                // already gone
            }
        }
    }

    /// <summary>
    /// The transport of a gateway's own socket. Relaying frames to other gateways is not
    /// implemented, so it carries only the gateway's own calls.
    /// </summary>
    public class RpcGatewayTransport : RpcWebSocketTransport
    {
        public RpcGatewayTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, RpcDispatchThreadPool sendQueueThreadPool)
            : base(webSocket)
        {
        }
    }

    /// <summary>
    /// A connection relayed through a gateway connection. Relaying is not implemented: sends fail.
    /// </summary>
    public class RpcVirtualTransport : RpcWebSocketTransport
    {
        private readonly TaskCompletionSource<Tuple<byte[], bool>> m_closed = new TaskCompletionSource<Tuple<byte[], bool>>();

        public RpcVirtualTransport(RpcConnection gateway)
            : base(null)
        {
            Gateway = gateway;
        }

        public RpcConnection Gateway { get; }

        public string DestinationId { get; private set; }

        public void InitHeader(string destinationId)
        {
            DestinationId = destinationId;
        }

        internal override Task SendAsync(byte[] bytes, bool isText)
        {
            throw new NotSupportedException("Relaying calls through a gateway is not implemented.");
        }

        internal override Task<Tuple<byte[], bool>> ReceiveAsync() => m_closed.Task;

        internal override Task CloseOutputAsync(string description, TimeSpan timeout)
        {
            m_closed.TrySetResult(null);
            return Task.CompletedTask;
        }

        internal override void Abort()
        {
            m_closed.TrySetResult(null);
        }
    }
}
