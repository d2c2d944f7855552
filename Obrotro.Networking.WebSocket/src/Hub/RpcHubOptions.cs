using System;
using System.Collections.Generic;
using System.IO.Compression;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;

namespace Obrotro.Networking.WebSocket.Hub
{
    public class RpcHubClientOptions
    {
        /// <summary>
        /// How long a call waits for its reply.
        /// </summary>
        public TimeSpan SendTimeout { get; set; } = TimeSpan.FromSeconds(60);

        public TimeSpan CheckConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// When the connect and check timer runs; null gives Fibonacci seconds up to five minutes.
        /// </summary>
        public IIntervalSequencer CheckConnectionsIntervalSequencer { get; set; }

        /// <summary>
        /// The least time between a connect and the reconnect after it drops.
        /// </summary>
        public TimeSpan MinReconnectInterval { get; set; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// How many of the URIs to connect to; zero connects to all.
        /// </summary>
        public int MaxBaseUrisToConnectTo { get; set; }

        /// <summary>
        /// Connects as a gateway client: the gateway relays this client's virtual connections to
        /// the servers and gateway clients of its peer gateways.
        /// </summary>
        public bool IsGatewayClient { get; set; }

        public bool UseJsonEncoding { get; set; } = true;

        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.NoCompression;

        public bool BytesEnabled { get; set; } = true;

        public int MaxBatchSize { get; set; }

        public int MaxPendingAcks { get; set; }

        public bool SendMultipleAcks { get; set; }

        public bool DumpSerialization { get; set; }

        /// <summary>
        /// -1 runs calls on the CLR pool, 0 unbounded, more bounds the concurrent calls.
        /// </summary>
        public int MaxDispatchConcurrency { get; set; } = -1;

        public TimeSpan MaxDispatchThreadIdleTime { get; set; } = TimeSpan.FromMinutes(1);

        public bool FavorSynchronousOutbound { get; set; }

        public IRpcRequestOutInspector ClientRequestOutInspector { get; set; }

        public IRpcRequestInInspector ClientRequestInInspector { get; set; }

        public IRpcReplyOutInspector ClientReplyOutInspector { get; set; }

        public IRpcReplyInInspector ClientReplyInInspector { get; set; }
    }

    public class RpcHubServerOptions : RpcHubClientOptions
    {
        /// <summary>
        /// URL prefixes to listen on, such as "http://127.0.0.1:8080/hub/".
        /// </summary>
        public string[] Urls { get; set; }

        public int ListenerThreads { get; set; } = 1;

        public int MaxMessageSize { get; set; }

        public bool PassThroughKnownExceptions { get; set; }

        public TimeSpan MinConnectionReplacedInterval { get; set; } = TimeSpan.FromSeconds(1);

        public TimeSpan ConnectionReplaceRejectDelay { get; set; }

        public TimeSpan SequentialDisconnectInterval { get; set; } = TimeSpan.FromMilliseconds(100);

        public IDictionary<string, Func<RpcHubConnection, bool>> RebalanceGroups { get; set; }

        public TimeSpan RebalanceInterval { get; set; } = TimeSpan.FromMinutes(5);

        public Func<RpcHubConnection, RpcHubConnection, DynamicProperties> GetRebalanceRequestProperties { get; set; }

        public IRpcRequestOutInspector ServerRequestOutInspector { get; set; }

        public IRpcRequestInInspector ServerRequestInInspector { get; set; }

        public IRpcReplyOutInspector ServerReplyOutInspector { get; set; }

        public IRpcReplyInInspector ServerReplyInInspector { get; set; }
    }

    public class RpcHubInterGatewayOptions : RpcHubServerOptions
    {
        public bool WaitForFirstClientRun { get; set; }

        public bool MeshMonitorEnabled { get; set; }

        public TimeSpan MeshMonitorInitialDelay { get; set; } = TimeSpan.FromMinutes(1);

        public TimeSpan MeshMonitorNodeAddedDelay { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan MeshMonitorNodeRemovedDelay { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan MeshMonitorMaxPostponement { get; set; } = TimeSpan.FromMinutes(5);
    }
}
