/*
 * Declares the contracts of the RPC layer. They cover what a call carries (request, reply and
 * timings) and the per-call context for headers and timeouts on each side. They also cover the
 * inspector hooks that run as requests and replies go out and come in, and the service and
 * bytes-stream callbacks that a connection drives. RpcConnection passes its work item for a call
 * to each inspector hook. It also calls Connected on the service targets it creates for a new
 * link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// MessageId pairs a request with its reply on one connection; a reply whose id matches no
    /// waiting call is dropped.
    /// </summary>
    public interface IRpcRequestInfo
    {
        string MessageId { get; }

        string ServiceId { get; }

        string OperationId { get; }

        /// <summary>
        /// On the dispatching side, each argument is converted to the matching parameter type of
        /// the operation before the request-in inspector sees the call.
        /// </summary>
        object[] Args { get; }

        IDictionary<string, string> RequestHeaders { get; }

        RpcSemantics Semantic { get; }
    }

    public interface IRpcReplyInfo
    {
        IDictionary<string, string> ReplyHeaders { get; }

        object Result { get; }

        Exception Exception { get; }

        RpcReplyTypes ReplyType { get; }
    }

    /// <summary>
    /// Timings seen by the caller once a reply is in; RpcConnection.OnReply passes LocalElapsed,
    /// NetworkLatency, DispatchLatency and TotalLatency on to RpcClient.OnRpcRoundtrip, with
    /// DispatchTime as the remote elapsed time.
    /// </summary>
    public interface IRpcTimesCallerSide
    {
        TimeSpan MethodTime { get; }

        TimeSpan DispatchTime { get; }

        TimeSpan DispatchLatency { get; }

        TimeSpan LocalElapsed { get; }

        TimeSpan TotalLatency { get; }

        TimeSpan NetworkLatency { get; }
    }

    /// <summary>
    /// The part of the timings that the dispatching side can measure on its own.
    /// </summary>
    public interface IRpcTimesDispatchSide
    {
        TimeSpan MethodTime { get; }

        TimeSpan DispatchTime { get; }

        TimeSpan DispatchLatency { get; }
    }

    public interface IRpcCall
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }

        IRpcReplyInfo ReplyInfo { get; }

        IRpcTimesCallerSide TimesCallerSide { get; }

        IRpcTimesDispatchSide TimesDispatchSide { get; }
    }

    public interface IRpcRoundtripArgs
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }

        IRpcReplyInfo ReplyInfo { get; }
    }

    /// <summary>
    /// RpcConnection passes its work item for the call here, and makes it the current RpcContext
    /// while the hook runs.
    /// </summary>
    public interface IRpcInspectorContext
    {
        RpcConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }

        IRpcReplyInfo ReplyInfo { get; }

        IRpcTimesCallerSide TimesCallerSide { get; }

        IRpcTimesDispatchSide TimesDispatchSide { get; }
    }

    /// <summary>
    /// Lets an inspector keep per-call state, either one unnamed value or values stored by key.
    /// </summary>
    public interface IRpcInspectorState
    {
        object CallState { get; set; }

        object GetCallState(string key);

        void SetCallState(string key, object value);

        IDictionary<string, object> NamedCallStates { get; set; }
    }

    public interface IRpcContext
    {
        IRpcContextCallerSide CallerSide { get; }

        IRpcContextDispatchSide DispatchSide { get; }
    }

    /// <summary>
    /// RpcConnection.InvokeAsync applies the sticky flag, outbound request headers and send timeout
    /// of the context it takes; a null SendTimeout keeps RpcClient.SendTimeout.
    /// </summary>
    public interface IRpcContextCallerSide
    {
        bool Sticky { get; set; }

        TimeSpan? SendTimeout { get; set; }

        string GetOutboundRequestHeader(string key);

        void SetOutboundRequestHeader(string key, string value);

        IDictionary<string, string> OutboundRequestHeaders { get; set; }

        string GetInboundReplyHeader(string key);

        IDictionary<string, string> InboundReplyHeaders { get; }
    }

    /// <summary>
    /// The dispatch-side view of a call that is running: the headers that came with the request,
    /// and the headers to send back with the reply.
    /// </summary>
    public interface IRpcContextDispatchSide
    {
        RpcConnection Connection { get; }

        string GetInboundRequestHeader(string key);

        string GetOutboundReplyHeader(string key);

        void SetOutboundReplyHeader(string key, string value);

        IDictionary<string, string> InboundRequestHeaders { get; }

        IDictionary<string, string> OutboundReplyHeaders { get; set; }
    }

    /// <summary>
    /// These setter views let a hook replace a call's arguments or headers at one of the four
    /// points; the reply variants replace the result instead.
    /// </summary>
    public interface IOnRequestOutArgs
    {
        void SetArgs(object[] args);

        void SetOutboundRequestHeaders(IDictionary<string, string> outboundRequestHeaders);
    }

    public interface IOnRequestInArgs
    {
        void SetArgs(object[] args);

        void SetInboundRequestHeaders(IDictionary<string, string> inboundRequestHeaders);
    }

    public interface IOnReplyOutArgs
    {
        void SetResult(object result);

        void SetOutboundReplyHeaders(IDictionary<string, string> outboundReplyHeaders);
    }

    public interface IOnReplyInArgs
    {
        void SetResult(object result);

        void SetInboundReplyHeaders(IDictionary<string, string> inboundReplyHeaders);
    }

    /// <summary>
    /// Runs just before a request is sent. RpcConnection catches and logs anything it throws, so a
    /// failing inspector never stops the call.
    /// </summary>
    public interface IRpcRequestOutInspector
    {
        void OnRequestOut(IRpcInspectorContext context);
    }

    /// <summary>
    /// Runs on the dispatching side after the arguments are converted and before the operation
    /// runs; exceptions are logged and ignored.
    /// </summary>
    public interface IRpcRequestInInspector
    {
        void OnRequestIn(IRpcInspectorContext context);
    }

    /// <summary>
    /// Runs after the operation has returned or faulted, just before the reply is sent; one-way
    /// requests never reach it.
    /// </summary>
    public interface IRpcReplyOutInspector
    {
        void OnReplyOut(IRpcInspectorContext context);
    }

    /// <summary>
    /// Runs on the calling side as a reply comes in.
    /// </summary>
    public interface IRpcReplyInInspector
    {
        void OnReplyIn(IRpcInspectorContext context);
    }

    public interface IHaveRpcRequestOutInspector
    {
        IRpcRequestOutInspector RequestOutInspector { get; set; }
    }

    public interface IHaveRpcRequestInInspector
    {
        IRpcRequestInInspector RequestInInspector { get; set; }
    }

    public interface IHaveRpcReplyOutInspector
    {
        IRpcReplyOutInspector ReplyOutInspector { get; set; }
    }

    public interface IHaveRpcReplyInInspector
    {
        IRpcReplyInInspector ReplyInInspector { get; set; }
    }

    /// <summary>
    /// The caller side owns the request-out and reply-in hooks; the dispatching side owns
    /// request-in and reply-out.
    /// </summary>
    public interface IHaveRpcInspectorsCallerSide : IHaveRpcRequestOutInspector, IHaveRpcReplyInInspector
    {
    }

    public interface IHaveRpcInspectorsDispatchSide : IHaveRpcRequestInInspector, IHaveRpcReplyOutInspector
    {
    }

    public interface IHaveRpcRequestReplyInspectors : IHaveRpcInspectorsCallerSide, IHaveRpcInspectorsDispatchSide
    {
    }

    public interface IRpcProxy
    {
        RpcConnection Connection { get; }
    }

    /// <summary>
    /// RpcConnection calls this on a server-side connection's target after every target for that
    /// connection has been created.
    /// </summary>
    public interface IRpcServerService
    {
        void Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs);
    }

    /// <summary>
    /// The client-side counterpart, called from RpcConnection.OnConnected before the receive loop
    /// reads any request.
    /// </summary>
    public interface IRpcClientService
    {
        void Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs);
    }

    /// <summary>
    /// RpcConnection calls this on the target of the options' BytesService, and only for
    /// server-side connections.
    /// </summary>
    public interface IRpcServerBytesService
    {
        void Connected(RpcServerConnectedEventArgs eventArgs);
    }

    /// <summary>
    /// Receives a bytes stream that the peer sent to an id with no target stream here; the stream
    /// is complete and rewound to position 0.
    /// </summary>
    public interface IRpcBytesReceiver
    {
        void BytesReceived(RpcConnection rpcConnection, Stream stream);
    }

    /// <summary>
    /// Task completes when the stream ends, faults or its connection closes.
    /// </summary>
    public interface IRpcBytesStream
    {
        string Id { get; }

        string Name { get; set; }

        object Tag { get; set; }

        Stream Stream { get; }

        Task Task { get; }
    }

    public interface IRpcBytesTargetStream : IRpcBytesStream
    {
    }

    public interface IRpcBytesSourceStream : IRpcBytesStream
    {
        /// <summary>
        /// Fails the stream's Task; returns false if the Task has already completed.
        /// </summary>
        bool TrySetException(Exception exception);
    }
}
