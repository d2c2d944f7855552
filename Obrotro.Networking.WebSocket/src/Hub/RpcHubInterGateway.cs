/*
 * Joins gateway hosts into a mesh in which each host runs both an inter-gateway server and an
 * inter-gateway client, and the ordinal order of HostIds decides the direction of each link. A
 * host connects out only to peers whose HostId sorts lower. It probes higher peers with a
 * connection attempt that they reject with 409, and on that rejection they schedule their own
 * sequenced timer. StartInterGatewayAsync must run first, because it binds the owner RpcHubServer
 * that most other members dereference. Per-group client counts are swapped with peers during
 * connection checks and feed load summaries, least-loaded lookups and rebalance coordination. Peer
 * connect and disconnect callbacks multicast virtual-server changes to the owner's gateway clients
 * and notify the mesh monitor.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectionRejectedException=Obrotro.Networking.WebSocket.Core.ConnectionRejectedException;
using TC=Obrotro.Diagnostics.Tracing.TC;
using ThreadStaticStringBuilder=Obrotro.Diagnostics.Tracing.ThreadStaticStringBuilder;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
   /// <remarks>
   /// All instances of RpcHubInterGateway are singletons.
   /// </remarks>
   [PublicAPI]
   public class RpcHubInterGateway : RpcHubServer
   {
      /// <summary>
      /// Text sent with the 409 rejection in OnServerAcceptConnectionAsync. WakeUpPeersAsync
      /// compares the rejection message to it exactly, so both sides of the wake-up handshake must
      /// use the same text.
      /// </summary>
      private const string RpcGatewayServerAcceptConnectionRejectedDescription = "Gateway peer resolved as client instead.";

      /// <summary>
      /// Bound once in StartInterGatewayAsync under ThisLock. Rebinding to the same server is
      /// allowed, but binding to a different one throws.
      /// </summary>
      private RpcHubServer m_ownerRpcHubServer;
      private RpcHubInterGatewayOptions m_options;
      /// <summary>
      /// Time of the latest rebalance announced by this host or by a peer, guarded by ThisLock. It
      /// starts at the default DateTime, so the first interval check in AdvertiseRebalanceIntent
      /// always passes.
      /// </summary>
      private DateTime m_lastRebalance;
      /// <summary>
      /// HostId that owns m_lastRebalance. It may be the owner's own HostId or a peer's.
      /// </summary>
      private string m_lastRebalanceHostId;
      /// <summary>
      /// Last load summary text. The timer callback replaces it only when the new text differs.
      /// </summary>
      private string m_loadSummaryString;
      /// <summary>
      /// Null until the callback given to MeshMonitor.DelayedStart stores the instance. Event
      /// handlers skip NodeAdded and NodeRemoved while it is null, and stop clears it.
      /// </summary>
      private MeshMonitor m_meshMonitor;

      /// <summary>
      /// This host's gateway-client count per group. It is seeded with zero for each configured
      /// rebalance group, sent to peers in connection checks, and added into GetLoadSummary and
      /// GetTotalGatewayClients.
      /// </summary>
      internal readonly ConcurrentDictionary<string, int> m_connectedClientsByGroup = new ConcurrentDictionary<string, int>();

      /// <summary>
      /// Protected so that instances are obtained through GetInterGatewayInstance.
      /// </summary>
      protected RpcHubInterGateway(string instanceName)
          : base(instanceName)
      {
      }

      /// <summary>
      /// Dispose members that need to be disposed post stop.
      /// </summary>
      protected override async Task InternalStopAsync(TimeSpan timeout)
      {
         using (Log.RpcDebug.TraceEntryExit("RpcHubInterGateway.InternalStopAsync"))
         {
            // Tracks the remaining budget so that the base stop gets only what is left of the
            // timeout.
            var timeoutTracker = new TimeoutTracker(timeout);
            List<Exception> exceptions = null;

            // Swapping the field to null ensures that only one caller disposes the monitor. It
            // also makes later connect and disconnect handlers skip the monitor.
            var meshMonitor = Interlocked.Exchange(ref m_meshMonitor, null);
            if (meshMonitor != null)
            {
                try
                {
                    // A dispose failure is collected instead of thrown, so the base stop still
                    // runs.
                    meshMonitor.Dispose();
                }
                catch (Exception ex2)
                {
                    if (exceptions == null)
                    {
                        exceptions = new List<Exception>();
                    }
                    exceptions.Add(ex2);
                }
            }

            try
            {
               // Base stop errors are merged with the monitor error, so all of them are reported
               // together.
               await base.InternalStopAsync(timeoutTracker.TimeLeft).ConfigureAwait(false);
            }
            catch (AggregateException ex)
            {
               // Don't debug trace this exception because it is already traced in HandleInternalStopErrors or RpcHubClient.Dispose if we reach here.
               if (exceptions == null)
               {
                  // With no earlier error, the AggregateException is rethrown unchanged.
                  throw;
               }
               // The aggregate is flattened, so its inner exceptions sit beside the monitor error.
               // Example: a failed dispose plus a base aggregate of two gives an
               // AggregateException of three.
               exceptions.AddRange(ex.InnerExceptions);
            }
            catch (Exception ex)
            {
               // Don't debug trace this exception because it is already traced in HandleInternalStopErrors or RpcHubClient.Dispose if we reach here.
               if (exceptions == null)
               {
                  exceptions = new List<Exception>();
               }
               exceptions.Add(ex);
            }

            if (exceptions != null)
            {
               // A single error is thrown as itself. Two or more are wrapped in one
               // AggregateException.
               throw exceptions.Count == 1 ? exceptions[0] : new AggregateException(exceptions);
            }

            exceptions = null;
         }
      }

      public RpcHubInterGatewayOptions Options
      {
         get { return m_options; }
         // Sets base.Options to the same object, so the base class and this class read the same
         // options instance.
         protected set { base.Options = m_options = value; }
      }

      public RpcHubServer HubServer => m_ownerRpcHubServer;

      /// <summary>
      /// Merges per-group counts from each peer connection's GatewayClientsByGroup with this host's
      /// own counts, listed under the owner's HostId. Peers that have not reported counts are
      /// skipped but still counted in totalPeers. Example: peer A has {g1:3}, peer B has null, and
      /// local counts are {g1:2, g2:1}. This gives totalPeers 3, totalClients 6 and countsByGroup
      /// {g1:5, g2:1}.
      /// </summary>
      [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's complex but has to be one.")]
      public KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>[] GetLoadSummary(StringBuilder sb, out int totalPeers, out int totalClients, out IDictionary<string, int> countsByGroup)
      {
         var loadByServer = new List<KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>>();
         var countsByGroupSorted = new SortedDictionary<string, int>(StringComparer.Ordinal);

         var totalCnt = 0;
         // Snapshot of the connection array, so the loops and the Length used for totalPeers all
         // see the same set.
         var connections = m_connections;
         foreach (var rpcHubConnection in connections)
         {
            // Null until a connection check has stored the peer's counts on this connection.
            var gatewayClientsByGroup = rpcHubConnection.GatewayClientsByGroup;
            if (gatewayClientsByGroup != null)
            {
               loadByServer.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>(rpcHubConnection.HostId, gatewayClientsByGroup));

               foreach (var keyValuePair in gatewayClientsByGroup)
               {
                  totalCnt += keyValuePair.Value;

                  // Adds to the running total for a group already seen, or starts it for a new
                  // group. The sorted dictionary keeps groups in ordinal order.
                  if (countsByGroupSorted.TryGetValue(keyValuePair.Key, out var count))
                  {
                     countsByGroupSorted[keyValuePair.Key] = count + keyValuePair.Value;
                  }
                  else
                  {
                     countsByGroupSorted[keyValuePair.Key] = keyValuePair.Value;
                  }
               }
            }
         }

         // This host's own entry is keyed by the owner hub server's HostId and is appended after
         // the peers.
         loadByServer.Add(new KeyValuePair<string, IEnumerable<KeyValuePair<string, int>>>(m_ownerRpcHubServer.HostId, m_connectedClientsByGroup));
         foreach (var keyValuePair in m_connectedClientsByGroup)
         {
            totalCnt += keyValuePair.Value;
            if (countsByGroupSorted.TryGetValue(keyValuePair.Key, out var count))
            {
               countsByGroupSorted[keyValuePair.Key] = count + keyValuePair.Value;
            }
            else
            {
               countsByGroupSorted[keyValuePair.Key] = keyValuePair.Value;
            }
         }

         // The +1 counts this host itself.
         totalPeers = connections.Length + 1;
         totalClients = totalCnt;
         countsByGroup = countsByGroupSorted;
         // The returned array is ordered by HostId with the default string comparer. The text
         // written to sb follows collection order instead: peers first, then this host.
         var loadByServerSorted = loadByServer.OrderBy(i => i.Key).EnumerableToVector();
         foreach (var keyValuePair in loadByServer)
         {
            sb.Append("   Server: '").Append(keyValuePair.Key).AppendLine("' ");
            foreach (var keyValuePair2 in keyValuePair.Value)
            {
               // Group loads are formatted with the invariant culture, so the text does not depend
               // on the thread's culture.
               sb.Append("      Group: '").Append(keyValuePair2.Key).Append("' , Load: ").AppendLine(keyValuePair2.Value.ToString(CultureInfo.InvariantCulture));
            }
         }

         return loadByServerSorted;
      }

      public string LoadSummaryString => m_loadSummaryString;
  
      /// <summary>
      /// Gets raised after some IPs are added or removed; or after a gateway client connects or disconnects.
      /// </summary>
      /// <remarks>
      /// This is a singleton and may be reused multiple times.
      /// </remarks>
      public event AsyncEventHandler<RpcHubInterGatewayMeshChangedEventArgs> MeshChangedAsync;

      #region Initialization

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static RpcHubInterGateway GetInterGatewayInstance(string instanceName = "")
      {
          // Delegates to RpcHubClient.GetInstance and passes a factory that builds the gateway
          // under the same instance name.
          return RpcHubClient.GetInstance(instanceName, () => new RpcHubInterGateway(instanceName));
      }

      /// <summary>
      /// Startup sequence. It applies the options, binds the owner server, seeds the group
      /// counters, and registers the inter-gateway proxy and service. It then reads the peer list,
      /// starts the server and then the client, starts wake-up probes toward higher HostIds, and
      /// optionally starts the mesh monitor.
      /// </summary>
      protected internal virtual async Task StartInterGatewayAsync(RpcHubServer rpcHubServer, string hostId, RpcHubGetUrisToConnectTo getInterGatewayUris, RpcHubInterGatewayOptions interGatewayOptions)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.StartInterGatewayAsync"))
         {
            Options = interGatewayOptions;

            if (interGatewayOptions.MaxBaseUrisToConnectTo != 0)
            {
               // Overwrites the caller's options object and logs a warning, instead of failing.
               interGatewayOptions.MaxBaseUrisToConnectTo = 0;
               Log.Hub.TraceWarning("RpcHubInterGateway.StartInterGatewayAsync - Coerced MaxBaseUrisToConnectTo = 0 because it's the only value supported by RpcHubInterGateway.");
            }

            lock (ThisLock)
            {
               // Calling again with the same server is accepted, so only a second, different owner
               // is rejected.
               if (m_ownerRpcHubServer != null && m_ownerRpcHubServer != rpcHubServer)
               {
                  throw new InvalidOperationException("Already associated to a hub server.");
               }
               m_ownerRpcHubServer = rpcHubServer;
            }

            try
            {
                if (rpcHubServer.Options.RebalanceGroups != null)
                {
                    foreach (var pair in rpcHubServer.Options.RebalanceGroups)
                    {
                        // TryAdd keeps any existing count for a group, so seeding never resets a
                        // counter. A failure here is logged and startup continues, unless the
                        // gateway is already disposed, in which case startup silently stops.
                        m_connectedClientsByGroup.TryAdd(pair.Key, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                if (IsDisposed)
                {
                    return;
                }

                Log.Hub.TraceError("RpcHubInterGateway.StartInterGatewayAsync - Error initializing ConnectedClientsByGroup: {0}", ex);
            }
               
            // Add proxies
            AddProxies(new RpcProxy<IRpcInterGateway> { m_serviceId = RpcInterGatewayServiceId });

            // Add services
            AddServices(new RpcService<IRpcInterGateway, RpcInterGatewayTarget>(rpcConnection => new RpcInterGatewayTarget(m_ownerRpcHubServer)) { m_serviceId = RpcInterGatewayServiceId });

            RpcHubUriInfo[] uriInfos;
            try
            {
               // The peer list is read once here with a null argument, to plan the initial
               // wake-ups.
               var interGatewayUris = await getInterGatewayUris(null).ConfigureAwait(false);
               uriInfos = interGatewayUris.ToVector();
            }
            catch (Exception ex)
            {
               if (IsDisposed)
               {
                  return;
               }

               // Should not happen
               Log.Hub.TraceError("RpcHubInterGateway.StartInterGatewayAsync - GetInterGatewayUris failed. Error: {0}", ex);
               // A failed read leaves an empty list. That sends startup down the branch that
               // rebuilds the wake-up list later in RetryWakeUpPeersAsync.
               uriInfos = Array.Empty<RpcHubUriInfo>();
            }

            // Every HostId must be non-null, because HostIds are compared ordinally to decide link
            // direction and are used as wake-up keys.
            if (uriInfos.Any(uriInfo => uriInfo.HostId == null))
            {
               throw new InvalidOperationException("The getInterGatewayUris delegate returned invalid data.HostId are all required to be non-null.");
            }

            if (interGatewayOptions.ListenerThreads == 0)
            {
               // Defaults to a quarter of the processor count, with a minimum of 2. Example: 16
               // processors give 4, and 4 processors give 2.
               interGatewayOptions.ListenerThreads = Math.Max(2, Environment.ProcessorCount / 4);
            }

            // StartServerAsync
            await StartServerAsync(hostId, interGatewayOptions).ConfigureAwait(false);

            // The client re-reads the peer list on every call and keeps only HostIds that sort
            // ordinally below this host; its own HostId compares equal and is dropped. Example:
            // with own "B" and peers "A" and "C", only "A" is targeted, and "C" connects to "B"
            // under its own rule.
            RpcHubGetUrisToConnectTo getUrisToConnectTo = async (sequencedTimerEventArgs) =>
            {
               var interGatewayUris = await getInterGatewayUris(null).ConfigureAwait(false);
               return interGatewayUris.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) < 0);
            };
            // StartClientAsync
            await StartClientAsync(hostId, getUrisToConnectTo, interGatewayOptions, interGatewayOptions.WaitForFirstClientRun).ConfigureAwait(false);

            // RetryWakeUpPeersAsync
            if (uriInfos.Length != 0)
            {
               // Peers whose HostId sorts above this host's. They never connect to us on their
               // own, so they must be woken. HostIds are keyed case-insensitively, so duplicates
               // keep the first entry, and an empty list makes the wake-up report nothing left.
               var wakeUpList = new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
               foreach (var uriInfo in uriInfos.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, hostId) > 0))
               {
                  wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
               }

               bool retryWakeUp;
               try
               {
                  // True means some entries could not be confirmed, so a retry loop is needed.
                  retryWakeUp = await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false);
               }
               catch (Exception ex)
               {
                  if (IsDisposed)
                  {
                     return;
                  }

                  // A wake-up failure is not fatal; the retry loop takes over.
                  Log.Hub.TraceWarning("RpcHubInterGateway.StartInterGatewayAsync - Initial wake-up failed. Retrying later. Error: {0}", ex);
                  retryWakeUp = true;
               }

               if (retryWakeUp)
               {
                  // The retry loop runs on a long-running task that startup does not await, with a
                  // counter starting at 1.
                  Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, wakeUpList, 1), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
               }
            }
            else
            {
               // No peers were known at startup, so the retry loop starts with a null list and a
               // counter of 0, and builds the list from fresh data.
               Task.Factory.StartNew(() => RetryWakeUpPeersAsync(getInterGatewayUris, null, 0), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }

            // The monitor becomes visible to the connect and disconnect handlers only when the
            // DelayedStart callback stores it, so peer events before that point are not reported
            // to it.
            if (Options.MeshMonitorEnabled)
            {
               // Start mesh monitor
               MeshMonitor.DelayedStart(this,
                  Options.MeshMonitorInitialDelay,
                  Options.MeshMonitorNodeAddedDelay,
                  Options.MeshMonitorNodeRemovedDelay,
                  Options.MeshMonitorMaxPostponement,
                  meshMonitor => Interlocked.Exchange(ref m_meshMonitor, meshMonitor));
            }
         }
      }

      /// <summary>
      /// Retries wake-ups after growing delays until the list empties, every peer answers, or the
      /// counter limit is reached. Passes that do not throw and passes that throw share retryCount.
      /// A passing attempt returns when the value before its increment is 10, and a throwing
      /// attempt returns when that value is 35.
      /// </summary>
      private async Task RetryWakeUpPeersAsync(RpcHubGetUrisToConnectTo getInterGatewayUris, ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList, int retryCount /* start at zero */)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.RetryWakeUpPeersAsync"))
         {
            // Each loop calls GetNext, so the wait before every attempt follows the Fibonacci
            // sequence of this tracker.
            var fibonacciTimeSpan = new FibonacciTimeSpan();

            while (true)
            {
               // Wait
               await StaticThreadPoolDeferredScheduler.Instance.Delay(fibonacciTimeSpan.GetNext()).ConfigureAwait(false);

               // Wake up all peers that are missing
               try
               {
                  if (wakeUpList == null)
                  {
                     // The list is built from current data with HostIds above this host's. If no
                     // such peer exists it stays null, this pass skips the wake-up, and the list
                     // is rebuilt on the next pass.
                     var interGatewayUris = await getInterGatewayUris(null).ConfigureAwait(false);
                     foreach (var uriInfo in interGatewayUris.Where(uriInfo => string.CompareOrdinal(uriInfo.HostId, m_hostId) > 0))
                     {
                        wakeUpList ??= new ConcurrentDictionary<string, RpcHubUriInfo>(StringComparer.OrdinalIgnoreCase);
                        wakeUpList.TryAdd(uriInfo.HostId, uriInfo);
                     }
                  }
                  else
                  {
                     // Remove what was already connected
                     foreach (var part in Connections)
                     {
                        // Connections is keyed by HostId, as is the list, so peers that are
                        // already linked are dropped before probing again.
                        wakeUpList.TryRemove(part.Key, out var uriInfo);
                     }
                  }

                  if (wakeUpList != null)
                  {
                     // An empty list means every targeted peer is already connected or has
                     // answered the probe.
                     if (wakeUpList.IsEmpty)
                     {
                        // Done. This only happens if none of the clients got a disconnect or were dropped.
                        return;
                     }

                     if (!await WakeUpPeersAsync(wakeUpList).ConfigureAwait(false))
                     {
                        // Everybody connected. No need to retry
                        return;
                     }
                  }

                  // Counts only attempts that did not throw. Example: a loop started at 1 returns
                  // after its tenth such attempt.
                  if (retryCount++ == 10)
                  {
                     return;
                  }
               }
               catch (Exception ex)
               {
                  // Errors after disposal end the loop silently.
                  if (IsDisposed)
                  {
                     return;
                  }

                  // Counts attempts that threw. When the value before the increment reaches 35,
                  // the error is logged and the loop gives up.
                  if (retryCount++ == 35)
                  {
                     Log.Hub.TraceError("RpcHubInterGateway.RetryWakeUpPeersAsync - Last attempt {0} failed. Error: {1}", retryCount, ex);
                     return;
                  }

                  Log.Hub.TraceWarning("RpcHubInterGateway.RetryWakeUpPeersAsync - Attempt {0} failed. Ignoring error: {1}", retryCount, ex);
               }
            }
         }
      }

      /// <summary>
      /// Probes every entry in parallel. A peer already in Connections is skipped but not removed,
      /// so it still counts as remaining until the retry loop prunes it. Other peers get a
      /// connection attempt that carries this host's HostId in the X-RpcHub-HostId header. The
      /// expected 409 wake-up rejection removes the entry, while any other error is rethrown after
      /// cleanup, so Task.WhenAll faults and the caller treats it as a failed attempt.
      /// </summary>
      private async Task<bool> WakeUpPeersAsync(ConcurrentDictionary<string, RpcHubUriInfo> wakeUpList)
      {
         await Task.WhenAll(wakeUpList.Select(async item =>
         {
            var uriInfo = item.Value;
            // Used only for the exit trace.
            var succeeded = false;

            Log.Hub.TraceEntry("RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: '{0}'", uriInfo.HostId);
            try
            {
               RpcConnection rpcConnection = null;
               Exception caughtException = null;
               try
               {
                  bool connected;
                  // The connection table is read under ThisLock.
                  lock (ThisLock)
                  {
                     connected = Connections.ContainsKey(uriInfo.HostId);
                  }

                  if (!connected)
                  {
                     // TraceExceptions is off because the expected rejection is normal. The header
                     // tells the peer which host is calling.
                     var connectOptions = new ConnectOptions { Proxy = DefaultWebProxy, TraceExceptions = false }.SetRequestHeader("X-RpcHub-HostId", m_hostId);

                     // A connection that does open is only a probe and is closed below.
                     rpcConnection = await Owner.ConnectAsync(uriInfo.Uri, connectOptions).ConfigureAwait(false);
                  }
               }
               catch (Exception ex)
               {
                  // Matches exactly the shape of the wake-up rejection produced by
                  // OnServerAcceptConnectionAsync. That shape is a ConnectionRejectedException
                  // carrying the shared description, wrapping a WebSocketException, which wraps a
                  // WebException whose message contains "(409)", each with a specific HResult. Any
                  // other shape, including the same text with different HResults, counts as a
                  // failure.
                  if (ex is ConnectionRejectedException connectionRejectedException &&
                      connectionRejectedException.HResult == -2146233088 &&
                      connectionRejectedException.Message == RpcGatewayServerAcceptConnectionRejectedDescription &&
                      connectionRejectedException.InnerException is WebSocketException webSocketException &&
                      webSocketException.HResult == -2147467259 &&
                      webSocketException.WebSocketErrorCode == WebSocketError.Success &&
                      webSocketException.InnerException is WebException webException &&
                      webException.HResult == -2146233079 &&
                      webException.Message.Contains("(409)"))
                  {
                     succeeded = true;

                     // A peer that answered the probe is removed, so it is not probed again.
                     wakeUpList.TryRemove(uriInfo.HostId, out var uriInfo2);
                  }
                  else
                  {
                     if (IsDisposed)
                     {
                        // After disposal, the entry stays in the list and no error is raised.
                        return;
                     }

                     caughtException = ex;
                  }
               }

               if (rpcConnection != null)
               {
                  // The probe connection is closed before any captured error is rethrown, so a
                  // failure does not leave it open.
                  await rpcConnection.DisconnectAsync().ConfigureAwait(false);
               }

               if (caughtException != null)
               {
                  // ExceptionDispatchInfo rethrows with the original stack trace kept.
                  ExceptionDispatchInfo.Capture(caughtException).Throw();
               }
            }
            finally
            {
               Log.Hub.TraceExit("RpcHubInterGateway.WakeUpPeersAsync - Attempt to wakeup: '{0}'. Succeeded={1}", uriInfo.HostId, succeeded);
            }
         })).ConfigureAwait(false);

         // True while any entry remains, including peers skipped as already connected.
         return !wakeUpList.IsEmpty;
      }

      #endregion Initialization

      /// <summary>
      /// Brings a newly connected gateway client and the peers into line. The client gets every
      /// current peer connection at m_connectionsRevision, then each peer is told about the new
      /// client at serverConnectionsRevision. With no peers, the method returns early, and neither
      /// message is sent.
      /// </summary>
      internal void SendUpdatesForNewGatewayClient(RpcHubConnection newGatewayClientConnection, long serverConnectionsRevision)
      {
         var connections = m_connections;

         long connectionsRevision;
         lock (ThisLock)
         {
            // Peers are checked and the revision is read under ThisLock. The connection array
            // itself was captured just before.
            if (connections.Length == 0)
            {
               return;
            }
            connectionsRevision = m_connectionsRevision;
         }

         var added = new RpcGatewayClientUpdateConnectionsRequest
                        {
                           Revision = connectionsRevision,
                           Added = connections.Select(c => new RpcInterGatewayVirtualConnectionInfo(
                                                                                                       c.HostId,
                                                                                                       c.ConnectionId,
                                                                                                       c.RpcHubVersion.ToString(),
                                                                                                       c.ConnectSequence,
                                                                                                       c.ConnectTime))
                        };
         // At most 100 connections are listed in full in the trace. Above that, only the count is
         // traced.
         if (connections.Length <= 100)
         {
            Log.Hub.TraceVerbose("RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s): {2},\nConnectionsRevision={3}",
                                   newGatewayClientConnection, connections.Length, "\n{\n   " + string.Join(",\n   ", connections.Select(c => $"[{c}]")) + "\n}", connectionsRevision);
         }
         else
         {
            Log.Hub.TraceVerbose("RpcHubServer.SendUpdatesForNewGatewayClient - Updating gateway client: [{0}] with Added: {1} Connection(s), ConnectionsRevision={2}",
                                   newGatewayClientConnection, connections.Length, connectionsRevision);
         }
         // One-way send; the new client's reply is not awaited.
         newGatewayClientConnection.GetChannel<IRpcGatewayClient>(RpcGatewayClientServiceId).UpdateConnectionsOneWay(added);

         // A single added entry describes the new gateway client to the peers.
         var request = new RpcInterGatewayUpdateConnectionsRequest
                          {
                              Revision = serverConnectionsRevision,
                              Added = new[] { new RpcInterGatewayVirtualConnectionInfo(newGatewayClientConnection.HostId, 
                                                                                     newGatewayClientConnection.ConnectionId, 
                                                                                     newGatewayClientConnection.RpcHubVersion.ToString(), 
                                                                                     newGatewayClientConnection.ConnectSequence, 
                                                                                     newGatewayClientConnection.ConnectTime) }
                          };

         // The same request object is sent to every peer connection.
         ForEachConnectionOneWay(peerConnection =>
         {
            Log.Hub.TraceVerbose("RpcHubServer.SendUpdatesForNewGatewayClient - Updating peer: [{0}] with Added: [{1}], ConnectionsRevision={2}",
                                   peerConnection, newGatewayClientConnection, serverConnectionsRevision);
            peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).UpdateConnectionsOneWay(request);
         });
      }

      #region RpcHubServer overrides

      /// <summary>
      /// Handle a timer event
      /// </summary>
      protected override async Task OnSequencedTimerAsync(SequencedTimerEventArgs e)
      {
         try
         {
            await base.OnSequencedTimerAsync(e).ConfigureAwait(false);

            var elapsedSinceSequenceStart = e.ElapsedSinceSequenceStart;
            Log.Hub.TraceInformation("RpcHubInterGateway.OnSequencedTimerAsync - ElapsedSinceSequenceStart={0}", elapsedSinceSequenceStart.TotalSeconds);

            // A load summary is built only when rebalance groups are configured and no rebalance
            // took place on this tick. Example: with an interval of 5 minutes and 2 minutes
            // elapsed, RebalanceGatewayClients is not called and the summary is built. At 6
            // minutes, if it returns true, the summary is skipped.
            if (m_ownerRpcHubServer.Options.RebalanceGroups != null &&
                            (elapsedSinceSequenceStart >= m_ownerRpcHubServer.Options.RebalanceInterval ?
                                m_ownerRpcHubServer.RebalanceGatewayClients() : false) == false)
            {
               // The thread-static builder must be released through ReleaseToString, which also
               // returns the text.
               var sb = ThreadStaticStringBuilder.Acquire();
               var loadByServer = GetLoadSummary(sb, out var totalPeers, out var totalCnt, out var countsByGroup);
               var loadSummaryString = ThreadStaticStringBuilder.ReleaseToString(sb);
               var tc = new TC(m_tcms);
               // When this callback runs, m_loadSummaryString is replaced only if the text has
               // changed. The "*Event" entry is added only when this host is alone or its HostId
               // is first in the sorted summary.
               tc.Add(c => {
                   if (loadSummaryString != m_loadSummaryString)
                   {
                       m_loadSummaryString = loadSummaryString;
                       if (totalPeers == 1 || loadByServer[0].Key == HostId) // If not master, then this is for the metrics
                       {
                           c.Add("*Event");
                       }
                   }
                   // Each group's total is added under the group name as invariant-culture text.
                   foreach (var countsByGroupKeyValuePair in countsByGroup)
                   {
                      c.Add(countsByGroupKeyValuePair.Key, countsByGroupKeyValuePair.Value.ToString(CultureInfo.InvariantCulture));
                   }
               });
               tc.Add("EventName", "LoadSummary");
               tc.Add("TotalPeers", totalPeers);
               tc.Add("TotalClients", totalCnt);
               Log.Hub.TraceVerbose(tc, "RpcHubServer.OnSequencedTimerAsync - Load summary: \n" + loadSummaryString);
            }
         }
         catch (Exception ex)
         {
            // Errors after disposal are dropped. Any other error is logged, so the timer sequence
            // keeps running.
            if (IsDisposed)
            {
               return;
            }

            Log.Hub.TraceError("RpcHubInterGateway.OnSequencedTimerAsync - Error: {0}", ex);
         }
      }

      /// <summary>
      /// Client connection request
      /// </summary>
      protected override async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnClientConnectingAsync"))
         {
            await base.OnClientConnectingAsync(eventArgs).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Handle failure attempts to connect to a client
      /// </summary>
      protected override async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnClientConnectingFailedAsync"))
         {
            await base.OnClientConnectingFailedAsync(eventArgs).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Client was allowed to connect by the business logic
      /// </summary>
      protected override async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnClientConnectionAcceptedAsync"))
         {
            await base.OnClientConnectionAcceptedAsync(eventArgs).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Client connected
      /// </summary>
      protected override async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
      {
         // Three independent steps, each in its own try block so one failure does not block the
         // next: base handling, announcing the new virtual server to the owner's gateway clients,
         // and informing the mesh monitor.
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnClientConnectedAsync"))
         {
            try
            {
               await base.OnClientConnectedAsync(eventArgs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
               }
            }

            try
            {
               // Runs after the base handler, so the base has processed the connection before
               // gateway clients learn of it.
               m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
               }
            }

            // The field is null until DelayedStart stores the monitor and again after stop, so
            // early and late events are not reported.
            if (m_meshMonitor != null)
            {
                try
                {
                   m_meshMonitor.NodeAdded();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientConnectedAsync - Error: {0}", ex);
                    }
                }
            }

         }
      }

      /// <summary>
      /// Happens after a client disconnects
      /// </summary>
      protected override async Task OnClientDisconnectedAsync(RpcHubClientDisconnectedEventArgs eventArgs)
      {
         // Mirrors the connect path, but the removal is multicast before the base handler runs.
         // Each step still has its own try block.
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnClientDisconnectedAsync"))
         {
            try
            {
               m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
               }
            }

            try
            {
               await base.OnClientDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
               }
            }

            if (m_meshMonitor != null)
            {
                try
                {
                   // The monitor is told about the removed node only if it has started and has not
                   // been cleared.
                   m_meshMonitor.NodeRemoved();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubInterGateway.OnClientDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
         }
      }

      /// <summary>
      /// Copying the event to a local means a handler unsubscribed at the same moment does not
      /// leave a null delegate between the check and the call. Handler errors are logged unless the
      /// gateway is disposed.
      /// </summary>
      protected internal virtual async Task OnMeshChangedAsync(RpcHubInterGatewayMeshChangedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubServer.OnMeshChangedAsync"))
         {
            try
            {
               var onMeshChanged = MeshChangedAsync;
               if (onMeshChanged != null)
               {
                  await onMeshChanged.InvokeAsync(eventArgs).ConfigureAwait(false);
               }
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubServer.OnMeshChanged - Error: {0}", ex);
               }
            }
         }
      }

      /// <summary>
      /// "Server -> Server" Connection is about the 'Accepting'
      /// </summary>
      protected override async Task OnServerAcceptConnectionAsync(RpcHubServerAcceptConnectionEventArgs eventArgs)
      {
         // A connection from a lower HostId is a wake-up probe. It is rejected with 409 and the
         // shared description, and this host schedules its sequenced timer to run at once. Equal
         // or higher HostIds go to the base handler. Example: as host "M", an incoming "C" is
         // rejected and an incoming "X" is passed on.
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnServerAcceptConnectionAsync"))
         {
            if (String.CompareOrdinal(eventArgs.HostId, m_hostId) < 0)
            {
               eventArgs.Reject(409, RpcGatewayServerAcceptConnectionRejectedDescription);

               Log.Hub.TraceInformation("RpcHubClient.OnServerAcceptConnectionAsync - Wakeup call received");

               await m_sequencedTimer.ScheduleInAsync(TimeSpan.Zero, true, true).ConfigureAwait(false);
            }
            else
            {
               await base.OnServerAcceptConnectionAsync(eventArgs).ConfigureAwait(false);
            }
         }
      }

      /// <summary>
      /// Receiver has responded with success to RpcHubServer.OnServerAcceptConnectionAsync
      /// </summary>
      protected override async Task OnServerConnectingAsync(RpcHubServerConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnServerConnectingAsync"))
         {
            await base.OnServerConnectingAsync(eventArgs).ConfigureAwait(false);
         }
      }

      /// <summary>
      /// Server connected
      /// </summary>
      protected override async Task OnServerConnectedAsync(RpcHubServerConnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnServerConnectedAsync"))
         {
            try
            {
               await base.OnServerConnectedAsync(eventArgs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
               }
            }

            try
            {
               m_ownerRpcHubServer.MulticastAddedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
               }
            }

            if (m_meshMonitor != null)
            {
                try
                {
                   m_meshMonitor.NodeAdded();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerConnectedAsync - Error: {0}", ex);
                    }
                }
            }

         }
      }

      /// <summary>
      /// Server peer has disconnected
      /// </summary>
      protected override async Task OnServerDisconnectedAsync(RpcHubServerDisconnectedEventArgs eventArgs)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.OnServerDisconnectedAsync"))
         {
            try
            {
               m_ownerRpcHubServer.MulticastRemovedVirtualServerToAllGatewayClients(eventArgs.Connection);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
               }
            }

            try
            {
               await base.OnServerDisconnectedAsync(eventArgs).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
               }
            }

            if (m_meshMonitor != null)
            {
                try
                {
                   m_meshMonitor.NodeRemoved();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed)
                    {
                        Log.Hub.TraceError("RpcHubInterGateway.OnServerDisconnectedAsync - Error: {0}", ex);
                    }
                }
            }
         }
      }

      /// <summary>
      /// Swaps in the inter-gateway client, whose transport and forwarding lookups differ from the
      /// base.
      /// </summary>
      protected override RpcClient CreateInternalRpcClient()
         => new InterGatewayRpcClient(this, m_rpcOptions);

      /// <summary>
      /// Swaps in the inter-gateway server variant for the same reason.
      /// </summary>
      protected override RpcServer CreateInternalRpcServer()
         => new InterGatewayRpcServer(this, m_rpcOptions);

      /// <summary>
      /// Tells the peer that sent a forward that the destination is unknown here. The peer's
      /// RpcInterGatewayTarget passes the message to GatewayForwardFailed.
      /// </summary>
      internal override void HandleForwardTargetNotFound(RpcHubConnection rpcHubConnection, string destinationId)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.HandleForwardTargetNotFound", "RpcHubInterGateway.HandleForwardTargetNotFound - For: [{0}]", rpcHubConnection))
         {
            try
            {
               rpcHubConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).ForwardFailedOneWay(new RpcGatewayForwardFailedRequest
               {
                  ConnectionId = destinationId
               });
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.HandleForwardTargetNotFound - Error: {0}", ex);
               }
            }
         }
      }

      /// <summary>
      /// Client side of the inter-gateway link. It uses the gateway transport and resolves
      /// forwarding targets among the connections accepted by the owner hub server's RpcServer. Its
      /// constructor dereferences m_ownerRpcHubServer, so it can be built only after
      /// StartInterGatewayAsync has bound the owner.
      /// </summary>
      sealed class InterGatewayRpcClient : RpcHubClient.InternalRpcClient
      {
         private readonly RpcHubInterGateway m_rpcHubInterGateway;

         /// <summary>
         /// The RpcServer.m_connections will be updated on each RpcServer stop/start after RpcHubServer.
         /// </summary>
         private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

         public InterGatewayRpcClient(RpcHubClient rpcHubInterGateway, RpcOptions rpcOptions)
            : base(rpcHubInterGateway, rpcOptions)
         {
            m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

            var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;  // will always be referencing the same field

            // After each stop of the owner's RpcServer, the cached dictionary is swapped for the
            // one the server then holds.
            rpcServer.StoppedAsync += e =>
            {
                Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                return Task.CompletedTask;
             };
            // Sets the first value only if the StoppedAsync handler has not already stored one.
            Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
         }

         internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            => new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);

         internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
         {
            // Keys use Guid.ToString() in its default hyphenated lowercase form. A missing id
            // returns null.
            m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var rpcConnection);
            return rpcConnection;
         }

         internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
         {
            // The connection's Tag must hold the RpcHubConnection, because the cast fails
            // otherwise.
            m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
         }
      }

      /// <summary>
      /// Server side of the inter-gateway link, built like InterGatewayRpcClient. It has the same
      /// precondition that the owner is bound before construction.
      /// </summary>
      internal class InterGatewayRpcServer : RpcHubServer.InternalRpcServer
      {
         private readonly RpcHubInterGateway m_rpcHubInterGateway;

          /// <summary>
          /// The RpcServer.m_connections will be updated on each RpcServer stop/start after RpcHubServer.
          /// </summary>
          private ConcurrentDictionary<string, RpcConnection> m_rpcServerConnections;

         public InterGatewayRpcServer(RpcHubServer rpcHubInterGateway, RpcOptions rpcOptions) : base(rpcHubInterGateway, rpcOptions)
         {
            m_rpcHubInterGateway = (RpcHubInterGateway)rpcHubInterGateway;

            var rpcServer = m_rpcHubInterGateway.m_ownerRpcHubServer.m_rpcServer;  // will always be referencing the same field

            rpcServer.StoppedAsync += e =>
            {
                Interlocked.Exchange(ref m_rpcServerConnections, rpcServer.m_connections);
                return Task.CompletedTask;
             };
            Interlocked.CompareExchange(ref m_rpcServerConnections, rpcServer.m_connections, null);
      }

         internal override RpcWebSocketTransport CreateTransport(System.Net.WebSockets.WebSocket webSocket)
            => new RpcGatewayTransport(webSocket, m_options.m_sendMultipleAcks, m_sendQueueThreadPool);

         internal override RpcConnection LookupConnectionForForwarding(Guid connectionId)
         {
            m_rpcServerConnections.TryGetValue(connectionId.ToString(), out var rpcConnection);
            return rpcConnection;
         }

         internal override void HandleGatewayDestinationNotFound(RpcConnection rpcConnection, string destinationId)
         {
            m_rpcHubInterGateway.PropagateGatewayDestinationNotFound((RpcHubConnection)rpcConnection.Tag, destinationId);
         }
      }

      /// <summary>
      /// Handles inter-gateway calls that arrive on one connection and passes them to the owner hub
      /// server. The Connected callbacks record the RpcHubConnection from the connection's Tag,
      /// which each forwarded call then passes as the source.
      /// </summary>
      private sealed class RpcInterGatewayTarget : IRpcInterGateway, IRpcClientService, IRpcServerService
      {
         private readonly RpcHubServer m_rpcHubServer;
         /// <summary>
         /// Calls that arrive before either Connected callback pass null as the source connection.
         /// </summary>
         private RpcHubConnection m_rpcHubConnection;

         public RpcInterGatewayTarget(RpcHubServer rpcHubServer)
         {
            m_rpcHubServer = rpcHubServer;
         }

         void IRpcServerService.Connected(RpcService rpcService, RpcServerConnectedEventArgs eventArgs)
         {
            if (rpcService == null)
            {
               throw new ArgumentNullException(nameof(rpcService));
            }
            if (eventArgs == null)
            {
               throw new ArgumentNullException(nameof(eventArgs));
            }

            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }

         /// <summary>
         /// Peer connection changes update the owner's virtual connections through its RpcServer.
         /// </summary>
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcInterGateway.UpdateConnectionsOneWay(RpcInterGatewayUpdateConnectionsRequest request)
            => m_rpcHubServer.UpdateVirtualConnections(m_rpcHubServer.m_rpcServer, false, m_rpcHubConnection, request);

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcInterGateway.DispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            => m_rpcHubServer.OnServerDispatchFailed(m_rpcHubConnection, request.ConnectionId);

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcInterGateway.ClientDispatchFailedOneWay(RpcGatewayDispatchFailedRequest request)
            => m_rpcHubServer.HandleClientDispatchFailed(m_rpcHubConnection, request.ConnectionId);

         /// <summary>
         /// Goes through the owner's m_interGateway to this class's private BeforeRebalanceOneWay.
         /// </summary>
         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcInterGateway.BeforeRebalanceOneWay(RpcGatewayBeforeRebalanceRequest request)
            => m_rpcHubServer.m_interGateway.BeforeRebalanceOneWay(m_rpcHubConnection, request);

         [MethodImpl(MethodImplOptions.AggressiveInlining)]
         void IRpcInterGateway.ForwardFailedOneWay(RpcGatewayForwardFailedRequest request)
            => m_rpcHubServer.GatewayForwardFailed(m_rpcHubServer.m_rpcServer, m_rpcHubConnection, request);

         void IRpcClientService.Connected(RpcService rpcService, RpcClientConnectedEventArgs eventArgs)
         {
            if (rpcService == null)
            {
               throw new ArgumentNullException(nameof(rpcService));
            }
            if (eventArgs == null)
            {
               throw new ArgumentNullException(nameof(eventArgs));
            }

            m_rpcHubConnection = (RpcHubConnection)eventArgs.Connection.Tag;
         }
      }

      /// <summary>
      /// Sends DispatchFailedOneWay back on the given peer connection, which that peer handles in
      /// OnServerDispatchFailed. Send errors are logged, not thrown.
      /// </summary>
      internal void PropagateGatewayDestinationNotFound(RpcHubConnection interGatewayConnection, string connectionId)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.PropagateGatewayDestinationNotFound", "RpcHubInterGateway.PropagateGatewayDestinationNotFound - From: [{0}], ConnectionId='{1}'", interGatewayConnection, connectionId))
         {
            try
            {
               interGatewayConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).DispatchFailedOneWay(new RpcGatewayDispatchFailedRequest
               {
                  ConnectionId = connectionId
               });
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.PropagateGatewayDestinationNotFound - Error: {0}", ex);
               }
            }
         }
      }

      /// <summary>
      /// Finds the connection in the client table first and then in the server table. If neither
      /// has it, nothing is sent. The message carries the reporting server connection's id.
      /// </summary>
      internal void PropagateClientDispatchFailed(RpcHubConnection serverConnection, string connectionId)
      {
         using (Log.Hub.TraceEntryExit("RpcHubInterGateway.PropagateClientDispatchFailed", "RpcHubInterGateway.PropagateClientDispatchFailed - From: [{0}]", serverConnection))
         {
            try
            {
               if (m_rpcClient.m_connections.TryGetValue(connectionId, out var clientConnection) ||
                           m_rpcServer.m_connections.TryGetValue(connectionId, out clientConnection))
               {
                  clientConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).ClientDispatchFailedOneWay(new RpcGatewayDispatchFailedRequest
                  {
                     ConnectionId = serverConnection.ConnectionId
                  });
               }
            }
            catch (Exception ex)
            {
               if (!IsDisposed)
               {
                  Log.Hub.TraceError("RpcHubInterGateway.PropagateClientDispatchFailed - Error: {0}", ex);
               }
            }
         }
      }

      internal override void BeforeCheckConnection(RpcHubCheckConnectionRequest request)
      {
          // Our counts ride on every outgoing connection check.
          request.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
      }

      internal override void HandleCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionRequest request, RpcHubCheckConnectionReply reply)
      {
          // The peer's counts from the request are stored on this connection, and our counts go
          // back in the reply, so each check updates both sides.
          rpcHubConnection.GatewayClientsByGroup = request.GatewayClientsByGroup;
          reply.GatewayClientsByGroup = m_connectedClientsByGroup.CollectionToVector();
      }

      internal override void AfterCheckConnection(RpcHubConnection rpcHubConnection, RpcHubCheckConnectionReply reply)
      {
          // The requester stores the counts the peer returned.
          rpcHubConnection.GatewayClientsByGroup = reply.GatewayClientsByGroup;
      }

      /// <summary>
      /// Adds a group's client count across peers that report the group and this host, and keeps
      /// the smallest single load. Example: peers report 4 and 1, a third lacks the group, and we
      /// have 3. This gives (8, 1). A group this host lacks counts as 0 here, so the smallest load
      /// becomes 0.
      /// </summary>
      internal (int Clients, int SmallestLoad) GetTotalGatewayClients(string groupName)
      {
          Log.Hub.TraceEntry("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}]", groupName);
          int peersTotal = 0;
          int smallestLoad = Int32.MaxValue;
          var connections = m_connections;
          foreach (var peerConnection in connections)
          {
              var items = peerConnection.GatewayClientsByGroup;
              if (items != null)
              {
                  foreach (var keyValuePair in items)
                  {
                      if (keyValuePair.Key == groupName)
                      {
                          peersTotal += keyValuePair.Value;
                          if (keyValuePair.Value < smallestLoad)
                          {
                              smallestLoad = keyValuePair.Value;
                          }
                          Log.Hub.TraceVerbose("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}, SmallestLoad={4}]",
                                                  groupName, peerConnection.HostId, keyValuePair.Value, peersTotal, smallestLoad);
                          // Only the first entry for the group per peer is used.
                          break;
                      }
                  }
              }
          }

          m_connectedClientsByGroup.TryGetValue(groupName, out var cnt);
          var total = cnt + peersTotal;
          if (cnt < smallestLoad)
          {
              smallestLoad = cnt;
          }
          Log.Hub.TraceVerbose("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, HostId='{1}, Load={2}, PeersTotal={3}, SmallestLoad={4}]",
                                  groupName, m_hostId, cnt, total, smallestLoad);

          Log.Hub.TraceExit("RpcHubInterGateway.GetTotalGatewayClients - [GroupName={0}, Peers={1}, Mine={2}, Total={3}, SmallestLoad={4}]", groupName, peersTotal, cnt, total, smallestLoad);
          return (total, smallestLoad);
      }

      /// <summary>
      /// Finds the peer, never this host, with the lowest load for the group. Ties keep the earlier
      /// peer. It stops at a load of 0, and returns a null key with Int32.MaxValue when no peer
      /// reports the group.
      /// </summary>
      internal KeyValuePair<string, int> GetLeastLoadedServer(string groupName)
      {
          Log.Hub.TraceEntry("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}]", groupName);
          string leastLoadedServer = null;
          int smallestLoad = Int32.MaxValue;
          var connections = m_connections;
          foreach(var peerConnection in connections)
          {
              var items = peerConnection.GatewayClientsByGroup;
              if (items != null)
              {
                  foreach (var keyValuePair in items)
                  {
                      if (keyValuePair.Key == groupName)
                      {
                          if (keyValuePair.Value < smallestLoad)
                          {
                              smallestLoad = keyValuePair.Value;
                              leastLoadedServer = peerConnection.HostId;
                          }
                          Log.Hub.TraceVerbose("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, HostId='{1}, Load={2}, Min={3}]", groupName, peerConnection.HostId, keyValuePair.Value, smallestLoad);
                          break;
                      }
                  }

                  if (smallestLoad == 0)
                  {
                       break;
                  }
              }
          }

          Log.Hub.TraceExit("RpcHubInterGateway.GetLeastLoadedServer - [GroupName={0}, Result='{1}', Min={2}]", groupName, leastLoadedServer, smallestLoad);
          return new KeyValuePair<String, int>(leastLoadedServer, smallestLoad);
      }

      /// <summary>
      /// Keeps only the newest announced rebalance. An equal or older timestamp from a peer leaves
      /// the current record in place.
      /// </summary>
      private void BeforeRebalanceOneWay(RpcHubConnection interGatewayConnection, RpcGatewayBeforeRebalanceRequest request)
      {
          var timestamp = request.Timestamp;
          try
          {
              lock(ThisLock)
              {
                  if (timestamp > m_lastRebalance)
                  {
                      m_lastRebalance = timestamp;
                      m_lastRebalanceHostId = interGatewayConnection.HostId;
                      Log.Hub.TraceInformation("RpcHubInterGateway.BeforeRebalanceOneWay - Update [LastRebalance='{0}', LastRebalanceHostId={1}]", m_lastRebalance, m_lastRebalanceHostId);
                  }
                  else
                  {
                      Log.Hub.TraceInformation(
                          "RpcHubInterGateway.BeforeRebalanceOneWay - Keep [LastRebalance='{0}', LastRebalanceHostId={1}] Ignore request with [LastRebalance='{2}', LastRebalanceHostId={3}]", 
                          m_lastRebalance, 
                          m_lastRebalanceHostId,
                          timestamp,
                          interGatewayConnection.HostId);
                  }
              }
          }
          catch (Exception ex)
          {
               if (IsDisposed)
               {
                   return;
               }

               Log.Hub.TraceError("RpcHubInterGateway.BeforeRebalanceOneWay - From: [{0}]. Error: {1}", interGatewayConnection, ex);
          }
      }

      /// <summary>
      /// Returns the HostId of whichever host rebalanced within the interval, which may be our own.
      /// Otherwise it claims the slot for this host, tells every peer, and returns null. Example:
      /// with an interval of 10 minutes and a peer's announcement 3 minutes old, the peer's HostId
      /// is returned.
      /// </summary>
      internal string AdvertiseRebalanceIntent()
      {
          DateTime now;
          lock (ThisLock)
          {
              now = DateTime.UtcNow;
              var sinceLastRebalance = now - m_lastRebalance;
              if (sinceLastRebalance < m_ownerRpcHubServer.Options.RebalanceInterval)
              {
                  Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return: '{0}' because it advertised at {1} ({2} seconds ago)", m_lastRebalanceHostId, m_lastRebalance, sinceLastRebalance.TotalSeconds);
                  return m_lastRebalanceHostId;
              }
              // Checking and claiming under one lock prevents two callers in this process from
              // both claiming the slot.
              m_lastRebalance = now;
              m_lastRebalanceHostId = m_ownerRpcHubServer.HostId;
          }

          var connections = m_connections;
          foreach(var peerConnection in connections)
          {
              try
              {
                 Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Advertising rebalance intent to: '{0}'", peerConnection.HostId);
                 // Each peer records the timestamp through BeforeRebalanceOneWay. A failed send is
                 // logged and the remaining peers are still told.
                 peerConnection.GetChannel<IRpcInterGateway>(RpcInterGatewayServiceId).BeforeRebalanceOneWay(new RpcGatewayBeforeRebalanceRequest
                    {
                        Timestamp = now
                    });
              }
              catch (Exception ex)
              {
                 if (!IsDisposed)
                 {
                    Log.Hub.TraceError("RpcHubInterGateway.AdvertiseRebalanceIntent - Error: {0}", ex);
                 }
              }
          }

          return null;
      }

      internal TimeSpan TimeElapsedSinceLastRebalance()
      {
          TimeSpan elapsed;

          lock (ThisLock)
          {
              // Measured from the latest timestamp, whether it came from this host or from a peer.
              elapsed = DateTime.UtcNow - m_lastRebalance; 
          }

          Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return: {0}", elapsed);
          return elapsed;
      }

      internal string GetRebalancingPeerHostId()
      {
          lock(ThisLock)
          {
              // Returns the recorded HostId when it is not the owner's, which may be null if
              // nothing has been recorded. It returns null when this host made the last claim.
              if (m_ownerRpcHubServer.m_hostId != m_lastRebalanceHostId)
              {
                  Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - HostId='{0}' LastRebalanceHostId='{1}'", m_ownerRpcHubServer.m_hostId, m_lastRebalanceHostId);
                  return m_lastRebalanceHostId;
              }
          }
          Log.Hub.TraceVerbose("RpcHubInterGateway.CanRebalance - Return null because LastRebalanceHostId='{0}' has not changed", m_lastRebalanceHostId);
          return null;
      }

      #endregion RpcHubServer overrides
   }
}
