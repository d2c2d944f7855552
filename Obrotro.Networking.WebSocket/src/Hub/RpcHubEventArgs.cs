/*
 * Event argument types that the hub raises over a connection's life: connecting and its failure,
 * accept, connected, received properties, servers lists, raw bytes, virtual connections,
 * disconnect and gateway mesh size. Most derive from RpcHubConnectionEventArgs and hold a
 * read-only Connection along with values fixed in their constructors. The few settable properties
 * are the places where a handler writes an answer back: Response, ServersList with NewRevision,
 * ScheduleReconnectIn, and the accept data and properties. Both accept types wrap arguments from
 * the lower RPC layer and read through to them on every access, so rejection and IsAccepted act on
 * the wrapped object.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Base class for every per-connection event here; the connection is set once in the
    /// constructor and cannot be replaced.
    /// </summary>
    public class RpcHubConnectionEventArgs : EventArgs
    {
        public RpcHubConnectionEventArgs(RpcHubConnection connection)
        {
            Connection = connection;
        }

        public RpcHubConnection Connection { get; }
    }

    /// <summary>
    /// Raised before any connection exists, so it carries a host id, URI, sequence and time instead
    /// of a RpcHubConnection.
    /// </summary>
    public class RpcHubClientConnectingEventArgs : EventArgs
    {
        public RpcHubClientConnectingEventArgs(string hostId, Uri uri, int connectSequence, DateTime connectTime)
        {
            HostId = hostId;
            RequestUri = uri;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public string HostId { get; }

        public Uri RequestUri { get; }

        public int ConnectSequence { get; }

        public DateTime ConnectTime { get; }
    }

    public class RpcHubClientConnectingFailedEventArgs : RpcHubClientConnectingEventArgs
    {
        /// <summary>
        /// Copies the four values from the connecting args it is given, so a null connecting throws
        /// NullReferenceException before Exception is set.
        /// </summary>
        public RpcHubClientConnectingFailedEventArgs(RpcHubClientConnectingEventArgs connecting, Exception exception)
            : base(connecting.HostId, connecting.RequestUri, connecting.ConnectSequence, connecting.ConnectTime)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    public class RpcHubClientConnectionAcceptedEventArgs : EventArgs
    {
        /// <summary>
        /// Keeps the lower layer's connected args and derives HostId, RequestUri and AcceptData
        /// from them on each read.
        /// </summary>
        public RpcHubClientConnectionAcceptedEventArgs(RpcClientConnectedEventArgs rpcEventArgs)
        {
            RpcEventArgs = rpcEventArgs;
        }

        public RpcClientConnectedEventArgs RpcEventArgs { get; }

        /// <summary>
        /// Yields null when the accept data is null or is not an RpcHubAcceptData, because of the
        /// as cast and the ?. operator; a null RpcEventArgs throws instead.
        /// </summary>
        public string HostId => (RpcEventArgs.AcceptData as RpcHubAcceptData)?.HostId;

        public Uri RequestUri => RpcEventArgs.RequestUri;

        /// <summary>
        /// Returns only the AppData part of the hub's accept data, not the whole RpcHubAcceptData
        /// object.
        /// </summary>
        public object AcceptData => (RpcEventArgs.AcceptData as RpcHubAcceptData)?.AppData;
    }

    /// <summary>
    /// Adds the accepted args, the connections revision after the connect and the id of the
    /// connection this one replaced.
    /// </summary>
    public class RpcHubClientConnectedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubClientConnectedEventArgs(RpcHubConnection connection, RpcHubClientConnectionAcceptedEventArgs acceptedEventArgs, long connectionsRevision, string replacedConnectionId)
            : base(connection)
        {
            AcceptedEventArgs = acceptedEventArgs;
            ConnectionsRevision = connectionsRevision;
            ReplacedConnectionId = replacedConnectionId;
        }

        public RpcHubClientConnectionAcceptedEventArgs AcceptedEventArgs { get; }

        public long ConnectionsRevision { get; }

        public string ReplacedConnectionId { get; }
    }

    /// <summary>
    /// Unlike the server-side disconnected args it has no Reason, but it does carry a writable
    /// reconnect delay.
    /// </summary>
    public class RpcHubClientDisconnectedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubClientDisconnectedEventArgs(RpcHubConnection connection, long connectionsRevision, string closeStatusDescription, Exception exceptionCaught)
            : base(connection)
        {
            ConnectionsRevision = connectionsRevision;
            CloseStatusDescription = closeStatusDescription;
            ExceptionCaught = exceptionCaught;
        }

        public long ConnectionsRevision { get; }

        public string CloseStatusDescription { get; }

        public Exception ExceptionCaught { get; }

        /// <summary>
        /// When the timer runs next to reconnect; a handler may change it.
        /// </summary>
        public TimeSpan ScheduleReconnectIn { get; set; }
    }

    /// <summary>
    /// Scenario and IsOneWay describe how the properties arrived; Response starts out null until a
    /// handler sets it.
    /// </summary>
    public class RpcHubClientPropertiesReceivedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubClientPropertiesReceivedEventArgs(RpcHubConnection connection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
            : base(connection)
        {
            Properties = properties;
            Scenario = scenario;
            IsOneWay = isOneWay;
        }

        public DynamicProperties Properties { get; }

        public PropertiesReceivedScenario Scenario { get; }

        public bool IsOneWay { get; }

        /// <summary>
        /// The properties sent back to the caller.
        /// </summary>
        public DynamicProperties Response { get; set; }
    }

    /// <summary>
    /// Adds no members, so server handlers get the same Response slot as client handlers.
    /// </summary>
    public class RpcHubServerPropertiesReceivedEventArgs : RpcHubClientPropertiesReceivedEventArgs
    {
        public RpcHubServerPropertiesReceivedEventArgs(RpcHubConnection connection, DynamicProperties properties, PropertiesReceivedScenario scenario, bool isOneWay)
            : base(connection, properties, scenario, isOneWay)
        {
        }
    }

    public class RpcHubClientPreDisconnectEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubClientPreDisconnectEventArgs(RpcHubConnection connection, DynamicProperties properties)
            : base(connection)
        {
            Properties = properties;
        }

        public DynamicProperties Properties { get; }
    }

    /// <summary>
    /// The list is read-only to handlers and comes with the revision it belongs to.
    /// </summary>
    public class RpcHubServersListReceivedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubServersListReceivedEventArgs(RpcHubConnection connection, IReadOnlyDictionary<string, Uri> serversList, long serversListRevision)
            : base(connection)
        {
            ServersList = serversList;
            ServersListRevision = serversListRevision;
        }

        public IReadOnlyDictionary<string, Uri> ServersList { get; }

        public long ServersListRevision { get; }
    }

    /// <summary>
    /// CurrentRevision is the client's revision; both answer properties start at null and 0 until a
    /// handler sets them.
    /// </summary>
    public class RpcHubQueryServersListEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubQueryServersListEventArgs(RpcHubConnection connection, long currentRevision)
            : base(connection)
        {
            CurrentRevision = currentRevision;
        }

        public long CurrentRevision { get; }

        /// <summary>
        /// Set by a handler, with a NewRevision above CurrentRevision, to send the client a list.
        /// </summary>
        public IDictionary<string, Uri> ServersList { get; set; }

        public long NewRevision { get; set; }
    }

    /// <summary>
    /// Hands handlers the received stream as given, without copying it into a buffer.
    /// </summary>
    public class RpcHubBytesReceivedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubBytesReceivedEventArgs(RpcHubConnection connection, Stream stream)
            : base(connection)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }

    /// <summary>
    /// One event covers a batch of connections that share a single revision number.
    /// </summary>
    public class RpcHubVirtualConnectionsAddedEventArgs : EventArgs
    {
        public RpcHubVirtualConnectionsAddedEventArgs(IReadOnlyList<RpcHubConnection> connections, long revision)
        {
            Connections = connections;
            Revision = revision;
        }

        public IReadOnlyList<RpcHubConnection> Connections { get; }

        public long Revision { get; }
    }

    /// <summary>
    /// Derives from the added args, so code that accepts RpcHubVirtualConnectionsAddedEventArgs
    /// also accepts removal events unless it checks the type.
    /// </summary>
    public class RpcHubVirtualConnectionsRemovedEventArgs : RpcHubVirtualConnectionsAddedEventArgs
    {
        public RpcHubVirtualConnectionsRemovedEventArgs(IReadOnlyList<RpcHubConnection> connections, long revision)
            : base(connections, revision)
        {
        }
    }

    public class RpcHubServerAcceptConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// The lower layer's accept args; Context, IsAccepted and Reject all forward to this
        /// object.
        /// </summary>
        private readonly RpcServerAcceptConnectionEventArgs m_rpcEventArgs;

        /// <summary>
        /// IsGatewayClient tells gateway connections apart from ordinary clients at accept time,
        /// next to the host id, URI and connect sequence.
        /// </summary>
        public RpcHubServerAcceptConnectionEventArgs(RpcServerAcceptConnectionEventArgs rpcEventArgs, Version rpcHubVersion, string hostId, Uri requestUri, bool isGatewayClient, int connectSequence, DateTime connectTime)
        {
            m_rpcEventArgs = rpcEventArgs;
            RpcHubVersion = rpcHubVersion;
            HostId = hostId;
            RequestUri = requestUri;
            IsGatewayClient = isGatewayClient;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public RpcListenerContext Context => m_rpcEventArgs.Context;

        public Version RpcHubVersion { get; }

        public string HostId { get; }

        public Uri RequestUri { get; }

        public bool IsGatewayClient { get; }

        public int ConnectSequence { get; }

        public DateTime ConnectTime { get; }

        /// <summary>
        /// Read from the wrapped args on every access rather than captured at construction, so it
        /// reflects any later Reject.
        /// </summary>
        public bool IsAccepted => m_rpcEventArgs.IsAccepted;

        /// <summary>
        /// Application data sent to the client with the accept.
        /// </summary>
        public object AcceptData { get; set; }

        /// <summary>
        /// Properties the client receives once connected.
        /// </summary>
        public DynamicProperties AcceptProperties { get; set; }

        /// <summary>
        /// Properties of the client's side of the connection.
        /// </summary>
        public DynamicProperties ClientConnectionProperties { get; set; }

        /// <summary>
        /// Properties of the server's side of the connection.
        /// </summary>
        public DynamicProperties ServerConnectionProperties { get; set; }

        /// <summary>
        /// Passes the status code and description to the wrapped args unchanged; nothing here
        /// checks their values.
        /// </summary>
        public void Reject(int statusCode, string statusDescription) => m_rpcEventArgs.Reject(statusCode, statusDescription);
    }

    /// <summary>
    /// Carries the accept args that were used for this connection, so handlers can read back what
    /// accept set.
    /// </summary>
    public class RpcHubServerConnectedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubServerConnectedEventArgs(RpcHubConnection connection, RpcHubServerAcceptConnectionEventArgs acceptEventArgs, long connectionsRevision, string replacedConnectionId)
            : base(connection)
        {
            AcceptEventArgs = acceptEventArgs;
            ConnectionsRevision = connectionsRevision;
            ReplacedConnectionId = replacedConnectionId;
        }

        public RpcHubServerAcceptConnectionEventArgs AcceptEventArgs { get; }

        public long ConnectionsRevision { get; }

        public string ReplacedConnectionId { get; }
    }

    /// <summary>
    /// Reason exists only on the server side; CloseStatusDescription and ExceptionCaught may each
    /// be null.
    /// </summary>
    public class RpcHubServerDisconnectedEventArgs : RpcHubConnectionEventArgs
    {
        public RpcHubServerDisconnectedEventArgs(RpcHubConnection connection, long connectionsRevision, DisconnectedReason reason, string closeStatusDescription, Exception exceptionCaught)
            : base(connection)
        {
            ConnectionsRevision = connectionsRevision;
            Reason = reason;
            CloseStatusDescription = closeStatusDescription;
            ExceptionCaught = exceptionCaught;
        }

        public long ConnectionsRevision { get; }

        public DisconnectedReason Reason { get; }

        public string CloseStatusDescription { get; }

        public Exception ExceptionCaught { get; }
    }

    /// <summary>
    /// Carries only a node count, with no identities of the gateways in the mesh.
    /// </summary>
    public class RpcHubInterGatewayMeshChangedEventArgs : EventArgs
    {
        public RpcHubInterGatewayMeshChangedEventArgs(int nodes)
        {
            Nodes = nodes;
        }

        public int Nodes { get; }
    }
}
