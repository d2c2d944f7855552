/*
 * Declares the library's trace modules as static fields, one per area and named after its
 * namespace; classes such as RpcServer write through them, e.g. Log.Rpc.
 */
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Networking.WebSocket.Tracing
{
    /// <summary>
    /// The library's trace sources.
    /// </summary>
    public static class Log
    {
        public static readonly TraceModule Rpc = new TraceModule("Obrotro.Networking.WebSocket.Rpc");

        public static readonly TraceModule RpcDebug = new TraceModule("Obrotro.Networking.WebSocket.RpcDebug");

        public static readonly TraceModule Core = new TraceModule("Obrotro.Networking.WebSocket.Core");

        public static readonly TraceModule Hub = new TraceModule("Obrotro.Networking.WebSocket.Hub");
    }
}
