using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    /// <summary>
    /// A hub's view of one connection: the peer's host id, how it connected, and whether a newer
    /// connection of the same host replaced it.
    /// </summary>
    public class RpcHubConnection
    {
        private readonly RpcHubClient m_owner;
        private string m_replacedBy;
        private long m_connectionsRevision;

        public RpcHubConnection(Version rpcHubVersion, RpcHubClient owner, RpcConnection connection, string hostId, Uri requestUri, DynamicProperties connectionProperties, int connectSequence, DateTime connectTime)
        {
            RpcHubVersion = rpcHubVersion;
            m_owner = owner;
            Connection = connection;
            HostId = hostId;
            RequestUri = requestUri;
            ConnectionProperties = connectionProperties;
            ConnectSequence = connectSequence;
            ConnectTime = connectTime;
            ConnectedAt = DateTime.UtcNow;
            // A server learns the flag from the connection's accept step; a client's own
            // connection to its gateway is a gateway-client connection.
            IsGatewayClient = connection.IsClient
                ? owner.m_isGatewayClient && connection.Gateway == null
                : (connection.m_acceptTag as RpcHubServerAcceptConnectionEventArgs)?.IsGatewayClient ?? false;
        }

        public RpcConnection Connection { get; }

        public string ConnectionId => Connection.ConnectionId;

        public string HostId { get; }

        public Uri RequestUri { get; set; }

        public Version RpcHubVersion { get; }

        public DynamicProperties ConnectionProperties { get; }

        public int ConnectSequence { get; }

        public DateTime ConnectTime { get; }

        public DateTime ConnectedAt { get; }

        public bool IsVirtual => Connection.Gateway != null;

        public bool IsClient => Connection.IsClient;

        public bool IsGatewayClient { get; }

        public bool IsClosedOrClosing => Connection.IsClosedOrClosing;

        public RpcConnection Gateway => Connection.Gateway;

        public KeyValuePair<string, int>[] GatewayClientsByGroup { get; set; }

        public string RemoteEndPointAddress { get; set; }

        public TContract GetChannel<TContract>(string serviceId) where TContract : class => Connection.GetChannel<TContract>(serviceId);

        public void MarkAsReplaced(string replacedByConnectionId, long connectionsRevision)
        {
            m_connectionsRevision = connectionsRevision;
            m_owner.m_replacedAtByHostId[HostId] = DateTime.UtcNow;
            Volatile.Write(ref m_replacedBy, replacedByConnectionId);
        }

        /// <summary>
        /// The ConnectionId of the connection that replaced this one, or null.
        /// </summary>
        public string GetReplacedBy() => Volatile.Read(ref m_replacedBy);

        /// <summary>
        /// When this host's connection was last replaced; the connection that replaced it answers
        /// too, so its owner can refuse a host that keeps replacing itself.
        /// </summary>
        public bool TryGetReplacedAt(out DateTime replacedAt) => m_owner.m_replacedAtByHostId.TryGetValue(HostId, out replacedAt);

        public long GetConnectionsRevision() => m_connectionsRevision;

        public string ToShortString() => $"HostId=\"{HostId}\", ConnectionId=\"{ConnectionId}\"";

        public override string ToString() => $"HostId='{HostId}', ConnectionId='{ConnectionId}', Uri='{RequestUri}', IsClient={IsClient}, IsVirtual={IsVirtual}, IsGatewayClient={IsGatewayClient}";
    }
}
