/*
 * Event-argument and option types carried through an RPC connection's life: an accept decision on
 * the incoming upgrade request, the connected notifications on each side, the disconnected
 * notifications with a reason, and the options for an outgoing connect.
 * RpcServerAcceptConnectionEventArgs is the one with behavior. It wraps the request in an
 * RpcListenerContext, and a handler records its decision by calling Accept or Reject. The other
 * types only carry values set through their constructors or setters.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace Obrotro.Networking.WebSocket.Rpc
{
    public enum DisconnectedReason
    {
        LocalClose,
        RemoteClose,
        Error,
        Timeout,
        VirtualConnectionRemoved,
        VirtualConnectionReplaced
    }

    public class RpcClientConnectedEventArgs : EventArgs
    {
        public RpcClientConnectedEventArgs(RpcConnection connection)
        {
            Connection = connection;
        }

        public RpcConnection Connection { get; }

        public object AcceptData { get; set; }

        public object AcceptTag { get; set; }

        public object ConnectTag { get; set; }

        public Uri RequestUri { get; set; }
    }

    public class RpcServerConnectedEventArgs : EventArgs
    {
        public RpcServerConnectedEventArgs(RpcConnection connection)
        {
            Connection = connection;
        }

        public RpcConnection Connection { get; }

        public object AcceptTag { get; set; }
    }

    public class RpcClientDisconnectedEventArgs : EventArgs
    {
        public RpcClientDisconnectedEventArgs(RpcConnection connection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
        {
            Connection = connection;
            Reason = reason;
            CloseStatusDescription = closeStatusDescription;
            ExceptionCaught = exceptionCaught;
        }

        public RpcConnection Connection { get; }

        public DisconnectedReason Reason { get; }

        public string CloseStatusDescription { get; }

        public Exception ExceptionCaught { get; }
    }

    /// <summary>
    /// Derives from the client type, so a handler written against RpcClientDisconnectedEventArgs
    /// can also take the server-side arguments.
    /// </summary>
    public class RpcServerDisconnectedEventArgs : RpcClientDisconnectedEventArgs
    {
        public RpcServerDisconnectedEventArgs(RpcConnection connection, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
            : base(connection, reason, closeStatusDescription, exceptionCaught)
        {
        }
    }

    /// <summary>
    /// The upgrade request of an incoming connection, shaped like HttpListenerContext.
    /// </summary>
    public class RpcListenerContext
    {
        public RpcListenerContext(RpcListenerRequest request)
        {
            Request = request;
        }

        public RpcListenerRequest Request { get; }
    }

    public class RpcListenerRequest
    {
        public RpcListenerRequest(NameValueCollection headers, Uri url, IPEndPoint remoteEndPoint)
        {
            Headers = headers;
            Url = url;
            RemoteEndPoint = remoteEndPoint;
        }

        public NameValueCollection Headers { get; }

        public Uri Url { get; }

        public IPEndPoint RemoteEndPoint { get; }
    }

    public class RpcServerAcceptConnectionEventArgs : EventArgs
    {
        public RpcServerAcceptConnectionEventArgs(RpcListenerContext context)
        {
            Context = context;
        }

        public RpcListenerContext Context { get; }

        /// <summary>
        /// Starts false, so a handler that calls neither Accept nor Reject leaves the request
        /// rejected with the default 403 "Forbidden".
        /// </summary>
        public bool IsAccepted { get; private set; }

        public object AcceptData { get; private set; }

        public object AcceptTag { get; set; }

        public int RejectStatusCode { get; private set; } = 403;

        public string RejectStatusDescription { get; private set; } = "Forbidden";

        /// <summary>
        /// The last call wins: calling Accept after Reject sets IsAccepted back to true, but the
        /// reject status fields keep their values.
        /// </summary>
        public void Accept(object acceptData)
        {
            AcceptData = acceptData;
            IsAccepted = true;
        }

        /// <summary>
        /// Does not clear AcceptData, so data from an earlier Accept stays readable after the
        /// request is rejected.
        /// </summary>
        public void Reject(int statusCode, string statusDescription)
        {
            RejectStatusCode = statusCode;
            RejectStatusDescription = statusDescription;
            IsAccepted = false;
        }
    }

    public class ConnectOptions
    {
        public IWebProxy Proxy { get; set; }

        public bool TraceExceptions { get; set; }

        /// <summary>
        /// Handed to the client's connected event args as ConnectTag.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Getter-only and created per instance, so headers are added through SetRequestHeader or
        /// the collection itself, never by replacing it.
        /// </summary>
        public NameValueCollection RequestHeaders { get; } = new NameValueCollection();

        /// <summary>
        /// The NameValueCollection indexer setter replaces any earlier values for the name. For
        /// example, chaining SetRequestHeader("a","1").SetRequestHeader("a","2") leaves only "2".
        /// Returning this allows the calls to be chained.
        /// </summary>
        public ConnectOptions SetRequestHeader(string name, string value)
        {
            RequestHeaders[name] = value;
            return this;
        }
    }
}
