using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public enum RpcItemType
    {
        Request,
        OneWay,
        Result,
        Fault,
        Hello,
        Bytes,
        BytesEnd,
        BytesFault,
        Forward,
        Forwarded
    }

    public enum RpcSemantics
    {
        None,
        OneWay,
        Async,
        Asynchronows,
        Synchronows,
        Subscribe
    }

    public enum RpcReplyTypes
    {
        Result,
        Exception,
        Cancelled
    }

    /// <summary>
    /// One message on the wire: a request, its reply, the accept data, a chunk of a bytes stream, or
    /// a frame relayed through a gateway link (Forward: MessageId names the destination connection;
    /// Forwarded: MessageId names the connection it came from; Data holds the frame).
    /// </summary>
    public class RpcItem
    {
        public RpcItemType ItemType { get; set; }

        public string MessageId { get; set; }

        public string ServiceId { get; set; }

        public string OperationId { get; set; }

        public object[] Args { get; set; }

        public IDictionary<string, string> Headers { get; set; }

        public object Result { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// Whether a relayed frame in Data was a text frame.
        /// </summary>
        public bool IsText { get; set; }

        public TimeSpan MethodTime { get; set; }

        public TimeSpan DispatchTime { get; set; }
    }

    /// <summary>
    /// An exception sent back as a reply.
    /// </summary>
    public class RpcFault
    {
        public string ExceptionType { get; set; }

        public string Message { get; set; }

        /// <summary>
        /// Set by a server with PassThroughKnownExceptions: the caller raises the same type.
        /// </summary>
        public bool PassThrough { get; set; }

        public override string ToString() => ExceptionType + ": " + Message;
    }

    public static class RpcContext
    {
        internal static readonly AsyncLocal<RpcWorkItem> _current = new AsyncLocal<RpcWorkItem>();

        [ThreadStatic]
        private static RpcWorkItem s_next;

        /// <summary>
        /// The call being dispatched or completed on this flow, or null.
        /// </summary>
        public static IRpcContext Current => _current.Value;

        /// <summary>
        /// Settings for the next call made on this thread.
        /// </summary>
        public static IRpcContextCallerSide CallerSide => s_next ?? (s_next = new RpcWorkItem());

        internal static RpcWorkItem TakeNext()
        {
            var next = s_next;
            s_next = null;
            return next;
        }
    }

    [Serializable]
    public class RpcGatewayForwardTargetNotFoundException : Exception
    {
        public RpcGatewayForwardTargetNotFoundException(string message) : base(message)
        {
        }
    }
}
