/*
 * Declares the calls that hub clients, hub servers and gateways make on each other, and the
 * request, reply and property types those calls carry. Each request/reply call returns a Task,
 * while every OneWay method returns void and gives its caller nothing back. IRpcHubClient extends
 * the shared IRpcHub with a servers-list refresh and a pre-disconnect call. Gateway connection
 * changes travel as a revision number plus sets of added and removed
 * RpcInterGatewayVirtualConnectionInfo. The closing delegate turns a timer tick into the host ids
 * and URIs a client should connect to.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// Calls shared by both ends of a hub connection, whose direction is fixed by IRpcHubServer and
    /// IRpcHubClient.
    /// </summary>
    public interface IRpcHub
    {
        Task<RpcHubCheckConnectionReply> CheckConnectionAsync(RpcHubCheckConnectionRequest request);

        Task<Properties> ExchangePropertiesAsync(Properties properties);

        Task<Properties> MulticastPropertiesAsync(Properties properties);

        /// <summary>
        /// The one-way variants return void rather than Task, so the sender has no reply and
        /// nothing to await.
        /// </summary>
        void SendPropertiesOneWay(Properties properties);

        void MulticastPropertiesOneWay(Properties properties);
    }

    /// <summary>
    /// Adds no members, so a server end offers exactly the IRpcHub calls.
    /// </summary>
    public interface IRpcHubServer : IRpcHub
    {
    }

    /// <summary>
    /// Only the client end can be told to refresh its servers list or to prepare for a disconnect.
    /// </summary>
    public interface IRpcHubClient : IRpcHub
    {
        Task<RpcHubRefreshServersListReply> RefreshServersListAsync(RpcHubRefreshServersListRequest request);

        Task PreDisconnectAsync(Properties properties);
    }

    /// <summary>
    /// DispatchFailedOneWay also appears on IRpcGatewayClient and IRpcInterGateway, and all three
    /// take the same RpcGatewayDispatchFailedRequest.
    /// </summary>
    public interface IRpcGatewayServer
    {
        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);
    }

    public interface IRpcGatewayClient
    {
        void UpdateConnectionsOneWay(RpcGatewayClientUpdateConnectionsRequest request);

        void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);

        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        void RebalanceOneWay(RpcGatewayClientRebalanceRequest request);
    }

    public interface IRpcInterGateway
    {
        void UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request);

        void DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        void ClientDispatchFailedOneWay(RpcGatewayDispatchFailedRequest request);

        void BeforeRebalanceOneWay(RpcGatewayBeforeRebalanceRequest request);

        void ForwardFailedOneWay(RpcGatewayForwardFailedRequest request);
    }

    /// <summary>
    /// Read-only view of one round trip, pairing the hub connection with the request and reply
    /// information of the lower RPC layer.
    /// </summary>
    public interface IRpcHubRoundtripArgs
    {
        RpcHubConnection Connection { get; }

        IRpcRequestInfo RequestInfo { get; }

        IRpcReplyInfo ReplyInfo { get; }
    }

    public enum PropertiesReceivedScenario
    {
        SingleTarget,
        Multicast,
        OnConnected
    }

    public enum RpcHubCheckConnectionStatus
    {
        Ok,
        Reset
    }

    /// <summary>
    /// Nothing here creates the dictionary, so Dictionary stays null until a caller assigns it.
    /// </summary>
    public class Properties
    {
        public Dictionary<string, object> Dictionary { get; set; }
    }

    /// <summary>
    /// RpcHubClientConnectionAcceptedEventArgs reads HostId and AppData back out of this type;
    /// RpcHubVersion is a string here, while the server-side accept args carry a Version.
    /// </summary>
    public class RpcHubAcceptData
    {
        public string RpcHubVersion { get; set; }

        public string HostId { get; set; }

        public Dictionary<string, object> ConnectionProperties { get; set; }

        public Dictionary<string, object> Properties { get; set; }

        public object AppData { get; set; }
    }

    /// <summary>
    /// What the client's connect steps hand on to each other.
    /// </summary>
    public class RpcHubClientAcceptTag
    {
        /// <summary>
        /// The four properties match, in order, the constructor arguments of
        /// RpcHubClientConnectedEventArgs.
        /// </summary>
        public RpcHubClientConnectionAcceptedEventArgs RpcHubClientConnectionAcceptedEventArgs { get; set; }

        public RpcHubConnection RpcHubConnection { get; set; }

        public long ConnectionsRevision { get; set; }

        public string ReplacedConnectionId { get; set; }
    }

    /// <summary>
    /// GatewayClientsByGroup is an array of string-to-int pairs rather than a dictionary, so
    /// duplicate keys are not rejected.
    /// </summary>
    public class RpcHubCheckConnectionRequest
    {
        public TimeSpan NextCallIn { get; set; }

        public long ServersListRevisionNumber { get; set; }

        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }
    }

    /// <summary>
    /// ServersList travels together with ServersListRevisionNumber, so a receiver can compare it
    /// with the revision it sent in the request.
    /// </summary>
    public class RpcHubCheckConnectionReply
    {
        public RpcHubCheckConnectionStatus Status { get; set; }

        public int ConnectedClients { get; set; }

        public long ServersListRevisionNumber { get; set; }

        public Dictionary<string, Uri> ServersList { get; set; }

        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }
    }

    /// <summary>
    /// Carries the revision to move to, a Delay and a Force flag; the reply returns only the
    /// revision the client currently holds.
    /// </summary>
    public class RpcHubRefreshServersListRequest
    {
        public long NewRevisionNumber { get; set; }

        public TimeSpan Delay { get; set; }

        public bool Force { get; set; }
    }

    public class RpcHubRefreshServersListReply
    {
        public long CurrentRevisionNumber { get; set; }
    }

    public class RpcInterGatewayVirtualConnectionInfo
    {
        /// <summary>
        /// Leaves every property at its default: null strings, ConnectSequence 0 and ConnectTime
        /// DateTime.MinValue.
        /// </summary>
        public RpcInterGatewayVirtualConnectionInfo()
        {
        }

        public RpcInterGatewayVirtualConnectionInfo(string hostId, string connectionId, string rpcHubVersion, int connectSequence, DateTime connectTime)
        {
            HostId = hostId;
            ConnectionId = connectionId;
            RpcHubVersion = rpcHubVersion;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
        }

        public string HostId { get; set; }

        public string ConnectionId { get; set; }

        public string RpcHubVersion { get; set; }

        public int ConnectSequence { get; set; }

        public DateTime ConnectTime { get; set; }

        /// <summary>
        /// Prints only the two ids, for example HostId='h1', ConnectionId='c7'; a null id prints as
        /// empty quotes.
        /// </summary>
        public override string ToString() => $"HostId='{HostId}', ConnectionId='{ConnectionId}'";
    }

    /// <summary>
    /// The two subclasses add no members, so they differ only by type, one for the gateway-client
    /// path and one for the inter-gateway path.
    /// </summary>
    public class RpcHubGatewayUpdateConnectionsRequest
    {
        public long Revision { get; set; }

        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Added { get; set; }

        public IEnumerable<RpcInterGatewayVirtualConnectionInfo> Removed { get; set; }
    }

    public class RpcGatewayClientUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    public class RpcInterGatewayUpdateConnectionsRequest : RpcHubGatewayUpdateConnectionsRequest
    {
    }

    public class RpcGatewayForwardFailedRequest
    {
        public string ConnectionId { get; set; }
    }

    public class RpcGatewayDispatchFailedRequest
    {
        public string ConnectionId { get; set; }
    }

    public class RpcGatewayBeforeRebalanceRequest
    {
        public DateTime Timestamp { get; set; }

        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }
    }

    /// <summary>
    /// SuggestedServer is a plain string, and Properties is a raw dictionary rather than a
    /// Properties wrapper.
    /// </summary>
    public class RpcGatewayClientRebalanceRequest
    {
        public string SuggestedServer { get; set; }

        public Dictionary<string, object> Properties { get; set; }
    }

    public class RpcHubUriInfo
    {
        public string HostId { get; set; }

        public Uri Uri { get; set; }
    }

    public delegate Task<IEnumerable<RpcHubUriInfo>> RpcHubGetUrisToConnectTo(Core.SequencedTimerEventArgs eventArgs);
}

namespace Obrotro.Networking.WebSocket.Hub.Configuration
{
    /// <summary>
    /// The hub's option classes live in Obrotro.Networking.WebSocket.Hub; this namespace is kept
    /// for its callers' using.
    /// </summary>
    internal static class ConfigurationNamespace
    {
    }
}
