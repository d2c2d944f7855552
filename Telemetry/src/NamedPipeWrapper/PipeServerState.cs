namespace Telemetry.NamedPipeWrapper
{
    using System.Collections.Generic;
    using System.IO.Pipes;
    using System.Threading;

    /// <summary>
    /// Used to maintain state between calls to 
    /// <see cref="NamedPipeServerStream.BeginWaitForConnection"/> and
    /// <see cref="NamedPipeServerStream.BeginRead"/>.
    /// </summary>
    internal class PipeServerState
    {
        /// <summary>
        /// Size of the receive buffer.
        /// </summary>
        private const int BufferSize = 1024;

        /// <summary>
        /// Buffer used to receive incoming messages.
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// The wrapped <see cref="NamedPipeServerStream"/>.
        /// </summary>
        public NamedPipeServerStream PipeServer { get; set; }

        /// <summary>
        /// Create a new empty <see cref="PipeServerState"/>.
        /// </summary>
        public PipeServerState(NamedPipeServerStream pipeServer, CancellationToken token)
            : this (pipeServer, new byte[BufferSize], token)
        {
        }

        /// <summary>
        /// Create a new <see cref="PipeServerState"/> using the
        /// specified buffer.
        /// </summary>
        /// <param name="pipeServer">The server stream.</param>
        /// <param name="buffer">The receive buffer.</param>
        /// <param name="token">The external cancellation token.</param>
        public PipeServerState(NamedPipeServerStream pipeServer, byte[] buffer, CancellationToken token)
        {
            // Buffer is reused for every read, while Message keeps accumulating fragments across
            // reads until a whole message arrives.
            PipeServer = pipeServer;
            Buffer = buffer;
            ExternalCancellationToken = token;
            Message = new List<byte>();
        }

        /// <summary>
        /// The external cancellation token.
        /// </summary>
        public CancellationToken ExternalCancellationToken { get; private set; }

        /// <summary>
        /// The currently received message fragment 
        /// (or entire message if <see cref="PipeServer.IsMessageComplete"/> is true, or in byte mode
        /// once as many bytes as its length prefix gives are in).
        /// </summary>
        public List<byte> Message { get; private set; }
    }
}
