using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc;
using Obrotro.Networking.WebSocket.Tracing;

namespace Obrotro.Networking.WebSocket.Hub
{
	/// <summary>
	/// It represents an RPC hub client that accepts multiple connections in concurrency.
	/// </summary>
	public partial class RpcHubClient : IDisposable, IHaveRpcRequestReplyInspectors
	{
		#region Public API

		/// <summary>
		/// Tries to get the channel in zero-based index offset.
		/// </summary>
		/// <param name="serviceId">It represents the service ID.</param>
		/// <param name="rpcHubConnection">It represents the connection in zero-based index offset.</param>
		/// <returns>The channel if a connection exists; otherwise, null.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByIndex<TContract>(string serviceId, out RpcHubConnection rpcHubConnection) where TContract : class
		{
			// The field is read once into a local so the length check and the element access see
			// the same array, even if the field is swapped to a new array in between.
			RpcHubConnection[] connections = m_connections;

			if (connections.Length == 0)
			{
				rpcHubConnection = null;
				return null;
			}

			// This overload always uses the first connection. An empty array yields null for both
			// the channel and the out connection, and it never throws.
			rpcHubConnection = connections[0];
			return connections[0].Connection.GetChannel<TContract>(serviceId);
		}

		/// <summary>
		/// Tries to get the channel in the specified index.
		/// </summary>
		/// <param name="index">It represents the zero-based index. If this index is invalid or there is no connection established, null is returned.</param>
		/// <returns>It represents the operation channel.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByIndex<TContract>(string serviceId, int index, out RpcHubConnection rpcHubConnection) where TContract : class
		{
			RpcHubConnection[] connections = m_connections;

			// A negative index or one past the end returns null instead of throwing. For example,
			// with 3 connections, index 3 returns null.
			if (index < 0 || connections.Length <= index)
			{
				rpcHubConnection = null;
				return null;
			}

			rpcHubConnection = connections[index];
			return connections[index].Connection.GetChannel<TContract>(serviceId);
		}

		/// <summary>
		/// Gets a specified connection by index.
		/// </summary>
		/// <returns>It represents the RPC Hub Connection. If the connection doesn't exist, null is returned.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RpcHubConnection TryGetConnectionByIndex()
		{
			RpcHubConnection[] connections = m_connections;
			return connections.Length == 0 ? null : connections[0];
		}

		/// <summary>
		/// Gets a specified connection by index.
		/// </summary>
		/// <param name="index">It represents the zero-based index. If this index is invalid or there is no connection established, null is returned.</param>
		/// <returns>It represents the RPC Hub Connection. If the connection doesn't exist, null is returned.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RpcHubConnection TryGetConnectionByIndex(int index)
		{
			RpcHubConnection[] connections = m_connections;
			return index < 0 || connections.Length <= index ? null : connections[index];
		}

		/// <summary>
		/// Gets the interface of a channel based on the service ID and connection ID.
		/// </summary>
		/// <pre>
		///  void GetChannel[RpcContractName]()
		/// </pre>
		/// <param name="connectionId">It represents the connection ID.</param>
		/// <returns>It returns the interface of the channel.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByConnectionId<TContract>(string connectionId) where TContract : class
		{
			// An unknown connection ID returns null instead of throwing.
			if (m_rpcClient.m_connections.TryGetValue(connectionId, out var connection))
			{
				return connection.GetChannel<TContract>();
			}
			return null;
		}

		/// <summary>
		/// Gets the interface of a channel based on the service ID and connection ID.
		/// </summary>
		/// <pre>
		///  void GetChannel[RpcContractName]()
		/// </pre>
		/// <param name="serviceId">It represents the service ID.</param>
		/// <param name="connectionId">It represents the connection ID.</param>
		/// <returns>It returns the interface of the channel.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId) where TContract : class
		{
			if (m_rpcClient.m_connections.TryGetValue(connectionId, out var connection))
			{
				return connection.GetChannel<TContract>(serviceId);
			}
			return null;
		}

		/// <summary>
		/// Gets the interface of a channel based on the service ID and connection ID.
		/// </summary>
		/// <pre>
		///  void GetChannel[RpcContractName](string connectionId);
		/// </pre>
		/// <param name="connectionId">It represents the connection ID.</param>
		/// <param name="rpcHubConnection">It represents the RPC Hub Connection.</param>
		/// <returns>It returns the interface of the channel.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByConnectionId<TContract>(string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
		{
			if (m_rpcClient.m_connections.TryGetValue(connectionId, out var connection))
			{
				// The hub connection is taken from the underlying connection's Tag. This relies on
				// the Tag always holding the RpcHubConnection wrapper for that connection.
				rpcHubConnection = (RpcHubConnection)connection.Tag;
				return connection.GetChannel<TContract>();
			}
			rpcHubConnection = null;
			return null;
		}

		/// <summary>
		/// Gets the interface of a channel based on the service ID and connection ID.
		/// </summary>
		/// <pre>
		///  void GetChannel[RpcContractName](string connectionId);
		/// </pre>
		/// <param name="connectionId">It represents the connection ID.</param>
		/// <param name="rpcHubConnection">It represents the RPC Hub Connection.</param>
		/// <returns>It returns the interface of the channel.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public TContract TryGetChannelByConnectionId<TContract>(string serviceId, string connectionId, out RpcHubConnection rpcHubConnection) where TContract : class
		{
			if (m_rpcClient.m_connections.TryGetValue(connectionId, out var connection))
			{
				rpcHubConnection = (RpcHubConnection)connection.Tag;
				return connection.GetChannel<TContract>(serviceId);
			}
			rpcHubConnection = null;
			return null;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RpcHubConnection TryGetConnectionById(string connectionId)
		{
			if (!m_rpcClient.m_connections.TryGetValue(connectionId, out var connection))
			{
				return null;
			}
			return (RpcHubConnection)connection.Tag;
		}

		/// <summary>
		/// It calls all connections and gets the result asynchronously.
		/// </summary>
		/// <typeparam name="TResult">It represents the result type.</typeparam>
		/// <param name="call">It represents the callback to call a channel interface to invoke a method.</param>
		/// <param name="maxDegreeOfParallelism">It represents the maximum degree of parallelism. 0 or small value means that the parallelism equals to the processor count * 8.</param>
		/// <returns>It returns the result of each connection.</returns>
		public async Task<IDictionary<RpcHubConnection, object>> ForEachConnectionAsync<TResult>(Func<RpcHubConnection, Task<TResult>> call, int maxDegreeOfParallelism = 0)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync"))
			{
				// Zero or a negative value selects the processor count times eight. For example, 4
				// cores give 32 concurrent calls. A positive value is used as given.
				if (maxDegreeOfParallelism <= 0)
				{
					maxDegreeOfParallelism = Environment.ProcessorCount * 8;
				}
				var results = new ConcurrentDictionary<RpcHubConnection, object>();
				using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
				// The lambda runs once per connection in the array captured here, so connections
				// added or removed while the calls run are not included. Task.WhenAll only returns
				// once every lambda has finished, so the semaphore is never disposed while a call
				// still holds it.
				await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
				{
					// The wait sits inside the lambda but outside the try, so Release in finally
					// only runs after a slot was actually taken. With the default on an 8-core
					// machine, at most 64 calls run at once and the rest queue here.
					await semaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
					try
					{
						Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
						using (Log.Hub.TracePerformance(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Took: {{Elapsed}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
						{
							// The result is boxed into object so a success and a caught exception
							// can share one dictionary. The caller must check each value's type to
							// tell a result from a failure.
							results.TryAdd(rpcHubConnection, await call(rpcHubConnection).ConfigureAwait(continueOnCapturedContext: false));
						}
					}
					catch (Exception ex)
					{
						// A failure does not cancel the other connections or fault the whole call.
						// The exception is stored as that connection's value and the loop goes on.
						results.TryAdd(rpcHubConnection, ex);
						// Errors are expected while the hub is being torn down, so they are still
						// recorded in the results but are only traced while the client is live.
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.ForEachConnectionAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
						}
					}
					finally
					{
						semaphore.Release();
					}
				})).ConfigureAwait(continueOnCapturedContext: false);
				return results;
			}
		}

		/// <summary>
		/// It calls all connections without getting the result.
		/// </summary>
		/// <param name="call">It represents the callback to call a channel interface to invoke a method.</param>
		public void ForEachConnectionOneWay(Action<RpcHubConnection> call)
		{
			// The calls run in order on the caller's thread. An exception from one call stops the
			// loop, so later connections are not called.
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.ForEachConnectionOneWay"))
			{
				foreach (var connection in m_connections)
				{
					call(connection);
				}
			}
		}

		/// <summary>
		/// It acts like a loopback between a server and a client; it picks up a connection then sends dynamic properties to the remote peer 
		/// and receives a response from the remote peer.
		/// </summary>
		/// <param name="properties">It represents dynamic properties to send.</param>
		/// <returns>It returns a response from the remote peer.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public async Task<DynamicProperties> ExchangePropertiesAsync(DynamicProperties properties)
		{
			// When no connection exists, this throws instead of returning null, unlike the TryGet
			// methods.
			RpcHubConnection rpcHubConnection = GetConnectionRoundRobin();
			if (rpcHubConnection is null)
			{
				throw new InvalidOperationException("No channels are aavailable.");
			}
			// The service ID is chosen by which side opened the connection. If this side is the
			// client, it calls the server's hub service; otherwise it calls the client's.
			Properties result = await rpcHubConnection.Connection.GetChannel<IRpcHub>(
				rpcHubConnection.Connection.IsClient
					? RpcHubServerServiceId
					: RpcHubClientServiceId
			).ExchangePropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(continueOnCapturedContext: false);
			return result.Dictionary;
		}

		/// <summary>
		/// It keeps alive a peer if an infrastructure requires a client to send a ping message actively.
		/// This method delivers a dynamic properties to a specified remote peer by Host ID. The remote peer acts in  
		/// the echo mode then responds properties to this peer.
		/// </summary>
		/// <param name="hostId">It represents the host ID of the remote peer.</param>
		/// <param name="properties">It represents dynamic properties to send.</param>
		/// <returns>It returns a response from the remote peer.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public async Task<DynamicProperties> ExchangePropertiesAsync(string hostId, DynamicProperties properties)
		{
			// A host ID with no connection throws, with the ID shown in the message.
			if (!m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
			{
				throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "HostId '{0}' not found", hostId));
			}
			Properties result = await rpcHubConnection.Connection.GetChannel<IRpcHub>(
				rpcHubConnection.Connection.IsClient
					? RpcHubServerServiceId
					: RpcHubClientServiceId
			).ExchangePropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(continueOnCapturedContext: false);
			return result.Dictionary;
		}

		/// <summary>
		/// It picks up a connection then sends dynamic properties to the remote peer without a response.
		/// </summary>
		/// <param name="properties">It represents dynamic properties to send.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SendPropertiesOneWay(DynamicProperties properties)
		{
			// This is the same selection as the exchange call, but it does not wait for a reply.
			RpcHubConnection rpcHubConnection = GetConnectionRoundRobin();
			if (rpcHubConnection is null)
			{
				throw new InvalidOperationException("No channels are aavailable.");
			}
			rpcHubConnection.Connection.GetChannel<IRpcHub>(
				rpcHubConnection.Connection.IsClient
					? RpcHubServerServiceId
					: RpcHubClientServiceId
			).SendPropertiesOneWay(new Properties { Dictionary = properties });
		}

		/// <summary>
		/// It delivers the dynamic properties to a remote peer by the host ID without a response.
		/// </summary>
		/// <param name="hostId">It represents the destination identifier.</param>
		/// <param name="properties">It represents dynamic properties to send.</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SendPropertiesOneWay(string hostId, DynamicProperties properties)
		{
			if (!m_connectionsByHostId.TryGetValue(hostId, out var rpcHubConnection))
			{
				throw new InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "HostId '{0}' not found", hostId));
			}
			rpcHubConnection.Connection.GetChannel<IRpcHub>(
				rpcHubConnection.Connection.IsClient
					? RpcHubServerServiceId
					: RpcHubClientServiceId
			).SendPropertiesOneWay(new Properties { Dictionary = properties });
		}

		/// <summary>
		/// It multicast dynamic properties to all connections and gets the result asynchronously.
		/// </summary>
		/// <param name="properties">It represents dynamic properties to send.</param>
		/// <param name="oneWay">It represents whether or not the result should be ignored.</param>
		/// <param name="maxDegreeOfParallelism">It represents the maximum degree of parallelism. 0 or small value means that the parallelism equals to the processor count * 8.</param>
		/// <returns>It returns a response from the remote peer.</returns>
		public async Task<IDictionary<RpcHubConnection, object>> MulticastPropertiesAsync(DynamicProperties properties, bool oneWay = true, int maxDegreeOfParallelism = 0)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync"))
			{
				if (maxDegreeOfParallelism <= 0)
				{
					maxDegreeOfParallelism = Environment.ProcessorCount * 8;
				}
				var results = new ConcurrentDictionary<RpcHubConnection, object>();
				using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism);
				// Results are stored only when oneWay is false. In one-way mode the dictionary
				// holds only the connections whose send threw.
				await Task.WhenAll(m_connections.Select(async (rpcHubConnection) =>
				{
					await semaphore.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
					try
					{
						Log.Hub.TraceInformation(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Sending...", rpcHubConnection.HostId, rpcHubConnection.ConnectionId);
						using (Log.Hub.TracePerformance(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Took: {{Elapsed}}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId))
						{
							var destination = rpcHubConnection.Connection.GetChannel<IRpcHub>(
								rpcHubConnection.Connection.IsClient
									? RpcHubServerServiceId
									: RpcHubClientServiceId
							);
							if (oneWay)
							{
								destination.MulticastPropertiesOneWay(new Properties { Dictionary = properties });
							}
							else
							{
								// Only the reply's dictionary is kept for each connection, not the
								// wrapper.
								results.TryAdd(rpcHubConnection, (await destination.MulticastPropertiesAsync(new Properties { Dictionary = properties }).ConfigureAwait(continueOnCapturedContext: false)).Dictionary);
							}
						}
					}
					catch (Exception ex)
					{
						results.TryAdd(rpcHubConnection, ex);
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.MulticastPropertiesAsync - [HostId='{0}', ConnectionId='{1}'] Error: {2}", rpcHubConnection.HostId, rpcHubConnection.ConnectionId, ex);
						}
					}
					finally
					{
						semaphore.Release();
					}
				})).ConfigureAwait(continueOnCapturedContext: false);
				return results;
			}
		}
		#endregion

		#region Protected API

		/// <summary>
		/// Gets or sets the custom outgoing request Rpc msgs inspector for client. By default, this property is null.
		/// </summary>
		public IRpcRequestOutInspector ClientRequestOutInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_rpcClient.RequestOutInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => m_rpcClient.RequestOutInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom incoming request Rpc msgs inspector for client. By default, this property is null.
		/// </summary>
		public IRpcRequestInInspector ClientRequestInInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_rpcClient.RequestInInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => m_rpcClient.RequestInInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom outgoing reply Rpc msgs inspector for client. By default, this property is null.
		/// </summary>
		public IRpcReplyOutInspector ClientReplyOutInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_rpcClient.ReplyOutInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => m_rpcClient.ReplyOutInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom incoming reply Rpc msgs inspector for client. By default, this property is null.
		/// </summary>
		public IRpcReplyInInspector ClientReplyInInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => m_rpcClient.ReplyInInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => m_rpcClient.ReplyInInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom outgoing request Rpc msgs inspector. By default, this property is null.
		/// </summary>
		public virtual IRpcRequestOutInspector RequestOutInspector
		{
			// The general inspector properties forward to the client-specific ones, so setting
			// either property changes the same inspector on the underlying client.
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ClientRequestOutInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => ClientRequestOutInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom incoming request Rpc msgs inspector. By default, this property is null.
		/// </summary>
		public virtual IRpcRequestInInspector RequestInInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ClientRequestInInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => ClientRequestInInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom outgoing reply Rpc msgs inspector. By default, this property is null.
		/// </summary>
		public virtual IRpcReplyOutInspector ReplyOutInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ClientReplyOutInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => ClientReplyOutInspector = value;
		}

		/// <summary>
		/// Gets or sets the custom incoming reply Rpc msgs inspector. By default, this property is null.
		/// </summary>
		public virtual IRpcReplyInInspector ReplyInInspector
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => ClientReplyInInspector;
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			set => ClientReplyInInspector = value;
		}

		/// <summary>
		/// It builds a TC Metadata string.
		/// </summary>
		/// <returns>TC Metadata.</returns>
		protected virtual string BuildTcms()
		{
			// The current metadata is parsed into a dictionary, HostId is set or overwritten, and
			// the result is serialized again. Any other keys already in the metadata are kept.
			var tc = new TC(default, m_tcms);
			var metadata = tc.ToMetadataDictionary();
			metadata["HostId"] = m_hostId;
			return tc.Clear().Add(metadata).ToMetadata();
		}

		/// <summary>
		/// It is called when this client is connecting to a RPC Hub server. This method invokes the ClientConnectingAsync event.
		/// </summary>
		/// <param name="eventArgs">It represents an RPC Hub Client connecting event args.</param>
		/// <returns>A task that represents the result of an asynchronous operation.</returns>
		protected virtual async Task OnClientConnectingAsync(RpcHubClientConnectingEventArgs eventArgs)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync"))
			{
				// The event is copied to a local so that a handler unsubscribing between the null
				// check and the call cannot cause a null invocation. Handler exceptions are traced
				// and swallowed, so they never stop the connect flow.
				var ev = ClientConnectingAsync;
				if (ev is not null)
				{
					try
					{
						await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception ex)
					{
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingAsync - Error: {0}", ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// It is called when this client fails to connect to a RPC Hub server. This method invokes the ClientConnectingFailedAsync event.
		/// </summary>
		/// <param name="eventArgs">It represents an RPC Hub Client connecting failed event args.</param>
		/// <returns>A task that represents the result of an asynchronous operation.</returns>
		protected virtual async Task OnClientConnectingFailedAsync(RpcHubClientConnectingFailedEventArgs eventArgs)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync"))
			{
				var ev = ClientConnectingFailedAsync;
				if (ev is not null)
				{
					try
					{
						await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception ex)
					{
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectingFailedAsync - Error: {0}", ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// It is called when a connection is accepted. This method invokes the ClientConnectionAcceptedAsync event.
		/// </summary>
		/// <param name="eventArgs">It represents an RPC Hub Client connection accepted event args.</param>
		/// <returns>A task that represents the result of an asynchronous operation.</returns>
		protected virtual async Task OnClientConnectionAcceptedAsync(RpcHubClientConnectionAcceptedEventArgs eventArgs)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync"))
			{
				var ev = ClientConnectionAcceptedAsync;
				if (ev is not null)
				{
					try
					{
						await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception ex)
					{
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectionAcceptedAsync - Error: {0}", ex);
						}
					}
				}
			}
		}

		/// <summary>
		/// It is called when this client has connected to a RPC Hub server and it established a communication route. 
		/// This method invokes the ClientConnectedAsync event.
		/// </summary>
		/// <param name="eventArgs">It represents an RPC Hub Client connected event args.</param>
		/// <returns>A task that represents the result of an asynchronous operation.</returns>
		protected virtual async Task OnClientConnectedAsync(RpcHubClientConnectedEventArgs eventArgs)
		{
			using (Log.Hub.TraceEntryExit(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync"))
			{
				// The full connection list is logged only up to 100 entries, to keep log lines
				// bounded. Above that, only the new connection is printed. In the full list, the
				// new connection is marked with '*'.
				if (m_connections.Length <= 100)
				{
					Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): {1} \nConnectionsRevision={2}",
						m_connections.Length, m_connections.Length == 0
							? "{ }"
							: "\n{\n  " + string.Join(",\n  ", m_connections.Select(c => (eventArgs.Connection == c ? "*[" : " [")+c+"]")) + "\n}", eventArgs.ConnectionsRevision);
				}
				else
				{
					// The doubled braces are format escapes that print literal braces around the
					// abbreviated list.
					Log.Hub.TraceVerbose(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - {0} Connection(s): \n{{\n  *[{1}]\n   . . .\n}} ConnectionsRevision={2}", m_connections.Length, eventArgs.Connection, eventArgs.ConnectionsRevision);
				}
				var ev = ClientConnectedAsync;
				if (ev is not null)
				{
					try
					{
						await ev.InvokeAsync(eventArgs).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (Exception ex)
					{
						if (!IsDisposed)
						{
							Log.Hub.TraceError(new TC(m_tcms), "RpcHubClient.OnClientConnectedAsync - Error: {0}", ex);
						}
					}
				}
			}
		}
		#endregion
	}
}
