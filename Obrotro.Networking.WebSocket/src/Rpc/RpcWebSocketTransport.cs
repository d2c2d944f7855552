/*
 * Moves whole messages for an RpcConnection. RpcWebSocketTransport sends over a WebSocket under a
 * one-slot lock, because a WebSocket takes one send at a time, and it reassembles received
 * fragments; a null from ReceiveAsync means the peer closed. RpcVirtualTransport keeps that
 * contract without a socket. Its sends become Forward items on a gateway connection, and Deliver
 * queues received messages until ReceiveAsync takes them.
 */
using System;
using System.Collections.Concurrent;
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
        /// <summary>
        /// One slot, so data sends and the close frame never overlap on the socket.
        /// </summary>
        private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1);

        public RpcWebSocketTransport(System.Net.WebSockets.WebSocket webSocket)
        {
            m_webSocket = webSocket;
        }

        /// <summary>
        /// The null-conditional covers RpcVirtualTransport, which has no socket and reports null.
        /// </summary>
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
            // Reads in 16 KiB chunks until EndOfMessage; a 40 KiB message takes three reads (16,
            // 16 and 8 KiB) joined in the MemoryStream.
            var buffer = new byte[16 * 1024];
            using (var message = new MemoryStream())
            {
                while (true)
                {
                    var result = await m_webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // CloseReceived means the peer started the close, so its close frame is
                        // answered; after a close this side started, the state is already past
                        // that and nothing is sent.
                        if (m_webSocket.State == WebSocketState.CloseReceived)
                        {
                            await CloseOutputAsync(result.CloseStatusDescription, Constants.TimeSpanTenSeconds).ConfigureAwait(false);
                        }
                        return null;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // The flag is true for a text message and false for binary, matching the
                        // isText argument of SendAsync.
                        return Tuple.Create(message.ToArray(), result.MessageType == WebSocketMessageType.Text);
                    }
                }
            }
        }

        internal virtual async Task CloseOutputAsync(string description, TimeSpan timeout)
        {
            // A close frame can only go out from Open or CloseReceived; in any other state, such
            // as after a close was already sent, this returns without sending.
            if (m_webSocket.State != WebSocketState.Open && m_webSocket.State != WebSocketState.CloseReceived)
            {
                return;
            }
            await m_sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The token bounds only the close send; on timeout the send throws, and the
                // finally block still releases the lock.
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
                // Either call may throw when the socket is already torn down, and that is ignored.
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
    /// The transport of a gateway link: besides the link's own calls it carries frames relayed for
    /// virtual connections (RpcItemType.Forward and Forwarded), which the connection routes through
    /// its owner's LookupConnectionForForwarding. Each frame is sent on its own, so the batching
    /// and ack settings are not used.
    /// </summary>
    public class RpcGatewayTransport : RpcWebSocketTransport
    {
        public RpcGatewayTransport(System.Net.WebSockets.WebSocket webSocket, bool sendMultipleAcks, RpcDispatchThreadPool sendQueueThreadPool)
            : base(webSocket)
        {
        }
    }

    /// <summary>
    /// A connection relayed through a gateway connection: each frame is sent over the gateway link
    /// as Forward to DestinationId, and the link delivers the frames Forwarded from it.
    /// </summary>
    public class RpcVirtualTransport : RpcWebSocketTransport
    {
        /// <summary>
        /// Messages delivered from the gateway. Each Deliver adds one item and one release of
        /// m_receivedCount, so a woken ReceiveAsync always finds an item.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<byte[], bool>> m_received = new ConcurrentQueue<Tuple<byte[], bool>>();
        private readonly SemaphoreSlim m_receivedCount = new SemaphoreSlim(0);
        /// <summary>
        /// 0 while open and 1 after Abort; it is read with Volatile and set with Interlocked from
        /// any thread.
        /// </summary>
        private int m_isClosed;

        public RpcVirtualTransport(RpcConnection gateway)
            : base(null)
        {
            Gateway = gateway;
        }

        public RpcConnection Gateway { get; }

        public string DestinationId { get; private set; }

        public void InitHeader(string destinationId)
        {
            // Must be set before the first send, because it becomes the MessageId of every Forward
            // item.
            DestinationId = destinationId;
        }

        internal override Task SendAsync(byte[] bytes, bool isText)
        {
            // Fails fast when this side was aborted or the gateway link is closing, instead of
            // queueing on a dead link.
            if (Volatile.Read(ref m_isClosed) != 0 || Gateway.IsClosedOrClosing)
            {
                throw new IOException("The gateway link of the virtual connection '" + DestinationId + "' is closed.");
            }
            return Gateway.SendItemAsync(new RpcItem { ItemType = RpcItemType.Forward, MessageId = DestinationId, Data = bytes, IsText = isText });
        }

        internal void Deliver(Tuple<byte[], bool> message)
        {
            m_received.Enqueue(message);
            m_receivedCount.Release();
        }

        internal override async Task<Tuple<byte[], bool>> ReceiveAsync()
        {
            await m_receivedCount.WaitAsync().ConfigureAwait(false);
            m_received.TryDequeue(out var message);
            return message;
        }

        internal override Task CloseOutputAsync(string description, TimeSpan timeout)
        {
            // There is no close handshake of its own, so closing only aborts; description and
            // timeout are not used.
            Abort();
            return Task.CompletedTask;
        }

        internal override void Abort()
        {
            // Only the first Abort queues the null entry, so ReceiveAsync returns null once, as
            // the base does when the peer closed.
            if (Interlocked.Exchange(ref m_isClosed, 1) == 0)
            {
                Deliver(null);
            }
        }
    }
}
