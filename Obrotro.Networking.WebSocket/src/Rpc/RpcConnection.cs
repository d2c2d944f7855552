/*
 * Runs one RPC link over a transport. Calls go out through InvokeAsync or SendOneWay with a
 * message id counted per connection. A waiting call stays in m_pending until a reply, a timeout, a
 * send failure or the close removes it. RunAsync is the only reader: it decodes each message and
 * sends requests to DispatchAsync on a dispatch pool, replies to OnReply, bytes chunks to the
 * stream tables and relayed frames to OnRelayedAsync. When reading stops for any reason,
 * OnClosedAsync fails whatever is still pending, disposes the targets and tells the owner, then
 * completes m_closed, which DisconnectAsync waits on.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc.Serialization;
using Log = Obrotro.Networking.WebSocket.Tracing.Log;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// One peer link: sends requests and matches their replies by MessageId, dispatches incoming
    /// requests to the service targets made for this connection, and carries bytes streams.
    /// </summary>
    public class RpcConnection
    {
        /// <summary>
        /// Used by the parameterless disconnects, both for sending the close and for waiting until
        /// the loop has ended.
        /// </summary>
        public static readonly TimeSpan DefaultDisconnectTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Copied from the owner when the connection is built, so a later change to the owner's
        /// inspector does not reach this connection's field.
        /// </summary>
        internal IRpcReplyInInspector m_replyInInspector;
        internal object m_acceptTag;
        private readonly RpcWebSocketTransport m_transport;
        /// <summary>
        /// Calls waiting for replies, keyed by MessageId. Whichever of reply, timeout, send failure
        /// or close removes an entry first completes that call, so each call completes once.
        /// </summary>
        private readonly ConcurrentDictionary<string, ResultHandlerBase> m_pending = new ConcurrentDictionary<string, ResultHandlerBase>(StringComparer.Ordinal);
        /// <summary>
        /// One target per non-alias inbound service, plus the bytes service target on server-side
        /// connections, keyed by service id.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> m_targets = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Streams that can receive bytes, keyed by id: the ones opened with AddTargetStream and
        /// the ones the bytes service took on.
        /// </summary>
        private readonly ConcurrentDictionary<string, BytesStream> m_targetStreams = new ConcurrentDictionary<string, BytesStream>(StringComparer.Ordinal);
        /// <summary>
        /// Completed once OnClosedAsync finishes; with asynchronous continuations, awaiting
        /// disconnects do not run on the closing thread.
        /// </summary>
        private readonly TaskCompletionSource<object> m_closed = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Null until the close is explained; DisconnectAsync keeps the first reason it sets, while
        /// InternalDisconnectedAsync overwrites it.
        /// </summary>
        private DisconnectedReason? m_closeReason;
        /// <summary>
        /// 0 while open and 1 from the first disconnect or the end of the loop; it never returns to
        /// 0.
        /// </summary>
        private int m_isClosing;
        /// <summary>
        /// Incremented before use, so the first request gets the id "1".
        /// </summary>
        private long m_messageId;

        public RpcConnection(RpcClient owner, bool isClient, string connectionId, RpcWebSocketTransport transport)
        {
            Owner = owner;
            IsClient = isClient;
            ConnectionId = connectionId;
            m_transport = transport;
            m_replyInInspector = owner.ReplyInInspector;
        }

        public string ConnectionId { get; }

        public object Tag { get; set; }

        public bool IsClient { get; }

        public RpcClient Owner { get; }

        /// <summary>
        /// The gateway connection a virtual connection is relayed through; null otherwise.
        /// </summary>
        public RpcConnection Gateway => (m_transport as RpcVirtualTransport)?.Gateway;

        public bool IsClosedOrClosing => Volatile.Read(ref m_isClosing) != 0;

        /// <summary>
        /// Uses the service id of the outbound proxy registered for the contract, otherwise the
        /// contract's full name; an unregistered contract Foo.IBar calls the service "Foo.IBar".
        /// </summary>
        public TContract GetChannel<TContract>() where TContract : class
        {
            var proxy = Owner.m_options.Outbound.FirstOrDefault(p => p.ContractType == typeof(TContract));
            return GetChannel<TContract>(proxy?.ServiceId ?? typeof(TContract).FullName);
        }

        public TContract GetChannel<TContract>(string serviceId) where TContract : class
        {
            return RpcChannelProxy.Create<TContract>(this, serviceId);
        }

        public Task DisconnectAsync() => DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout);

        public Task DisconnectAsync(string closeStatusDescription) => DisconnectAsync(DisconnectedReason.LocalClose, DefaultDisconnectTimeout, closeStatusDescription);

        public Task DisconnectAsync(DisconnectedReason reason, TimeSpan timeout) => DisconnectAsync(reason, timeout, reason.ToString());

        /// <summary>
        /// Sends the close, then waits up to timeout for the receive loop to finish. After that it
        /// aborts the transport and waits without a limit for the close to complete. A failed close
        /// send is only logged, because the wait covers that case.
        /// </summary>
        private async Task DisconnectAsync(DisconnectedReason reason, TimeSpan timeout, string closeStatusDescription)
        {
            if (m_closeReason == null)
            {
                m_closeReason = reason;
            }
            // Set before the close goes out, so RunAsync treats the receive error that follows as
            // part of the local close and new calls fail at once.
            Interlocked.Exchange(ref m_isClosing, 1);
            try
            {
                await m_transport.CloseOutputAsync(closeStatusDescription, timeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.DisconnectAsync - [ConnectionId='{0}'] Error: {1}", ConnectionId, ex.Message);
            }
            // With the 10-second default, a peer that never answers the close is aborted after 10
            // seconds.
            if (await Task.WhenAny(m_closed.Task, Task.Delay(timeout)).ConfigureAwait(false) != m_closed.Task)
            {
                m_transport.Abort();
                await m_closed.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Ends a connection whose transport is gone (a removed virtual connection).
        /// </summary>
        public Task InternalDisconnectedAsync(DisconnectedReason reason)
        {
            // Replaces any earlier reason, because this path explains the close itself.
            m_closeReason = reason;
            m_transport.Abort();
            return m_closed.Task;
        }

        /// <summary>
        /// Creates the targets, then calls Connected on each inbound service in order; an alias
        /// service is given the target of the service it aliases.
        /// </summary>
        public void OnConnected(RpcClientConnectedEventArgs eventArgs)
        {
            CreateTargets();
            foreach (var service in Owner.m_options.Inbound)
            {
                (GetTarget(service) as IRpcClientService)?.Connected(service, eventArgs);
            }
            StartVirtualConnection();
        }

        public void OnConnected(RpcServerConnectedEventArgs eventArgs)
        {
            CreateTargets();
            foreach (var service in Owner.m_options.Inbound)
            {
                (GetTarget(service) as IRpcServerService)?.Connected(service, eventArgs);
            }
            if (Owner.m_options.BytesService != null)
            {
                var bytesTarget = Owner.m_options.BytesService.CreateTarget(this);
                // Stored under its service id so that GetTarget and AddBytesServiceStream can find
                // it.
                m_targets[Owner.m_options.BytesService.ServiceId] = bytesTarget;
                (bytesTarget as IRpcServerBytesService)?.Connected(eventArgs);
            }
            StartVirtualConnection();
        }

        /// <summary>
        /// A virtual connection reads the frames its gateway link delivers from the start.
        /// </summary>
        private void StartVirtualConnection()
        {
            // Only virtual connections have a Gateway; for a direct client link,
            // RpcClient.ConnectAsync starts the loop.
            if (Gateway != null)
            {
                _ = Task.Run(() => RunAsync());
            }
        }

        private void CreateTargets()
        {
            // Alias services get no target of their own, because GetTarget sends them to the
            // target of the service they alias.
            foreach (var service in Owner.m_options.Inbound.Where(s => s.AliasServiceId == null))
            {
                m_targets[service.ServiceId] = service.CreateTarget(this);
            }
        }

        private object GetTarget(RpcService service)
        {
            m_targets.TryGetValue(service.AliasServiceId ?? service.ServiceId, out var target);
            return target;
        }

        #region Calls
        /// <summary>
        /// Returns a task that completes with the reply, a converted fault, a timeout cancellation,
        /// a send failure or the close, whichever removes the pending entry first.
        /// </summary>
        internal Task<object> InvokeAsync(string serviceId, string operationId, object[] args)
        {
            var request = new RpcItem { ItemType = RpcItemType.Request, MessageId = NextMessageId(), ServiceId = serviceId, OperationId = operationId, Args = args };
            var handler = new AsyncResultHandler<object>(request, this);
            // Takes the context prepared for this call, if one exists; its headers, stickiness and
            // timeout apply to this call only.
            var next = RpcContext.TakeNext();
            var timeout = Owner.SendTimeout;
            if (next != null)
            {
                handler.m_sticky = next.m_sticky;
                handler.m_replyInInspector = next.m_replyInInspector;
                request.Headers = next.m_outboundRequestHeaders;
                timeout = next.m_sendTimeout ?? timeout;
            }
            // A call on a closing connection fails at once instead of waiting for a reply that
            // cannot arrive.
            if (IsClosedOrClosing)
            {
                handler.TrySetException(null, new IOException("The connection '" + ConnectionId + "' is closed."));
                return handler.Tcs.Task;
            }
            // Registered before the send so that a fast reply finds its handler.
            m_pending[request.MessageId] = handler;
            // A timeout of zero or less sets no timer. With a 30-second timeout and no reply, the
            // entry is removed after 30 seconds and the task is canceled with a message naming
            // service.operation.
            if (timeout > TimeSpan.Zero)
            {
                handler.WorkItem = StaticThreadPoolDeferredScheduler.Instance.ScheduleIn(timeout, state =>
                {
                    if (m_pending.TryRemove(request.MessageId, out _))
                    {
                        handler.TrySetCanceled("The call " + serviceId + "." + operationId + " timed out after " + timeout + ".");
                    }
                }, null);
            }
            // The outbound inspector runs before the request is sent.
            InspectRequestOut(handler);
            // The continuation records how long the send took; a failed send fails the call and
            // cancels its timer, but only while the call is still pending.
            SendItemAsync(request).ContinueWith(task =>
            {
                handler.SendTime = handler.SendStopwatch.Elapsed;
                if (task.IsFaulted && m_pending.TryRemove(request.MessageId, out _))
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel(handler.WorkItem);
                    handler.TrySetException(null, task.Exception.GetBaseException());
                }
            }, TaskScheduler.Default);
            return handler.Tcs.Task;
        }

        /// <summary>
        /// One-way calls get no pending entry and no timer; a failed send is only logged.
        /// </summary>
        internal void SendOneWay(string serviceId, string operationId, object[] args)
        {
            var request = new RpcItem { ItemType = RpcItemType.OneWay, MessageId = NextMessageId(), ServiceId = serviceId, OperationId = operationId, Args = args };
            var next = RpcContext.TakeNext();
            request.Headers = next?.m_outboundRequestHeaders;
            // The inspector gets a plain handler, since no reply will complete this call.
            InspectRequestOut(new ResultHandlerBase(request, this));
            SendItemAsync(request).ContinueWith(task => Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.SendOneWay - [ConnectionId='{0}'] {1}.{2} not sent: {3}", ConnectionId, serviceId, operationId, task.Exception.GetBaseException().Message),
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private void InspectRequestOut(RpcWorkItem workItem)
        {
            var inspector = Owner.RequestOutInspector;
            if (inspector != null)
            {
                // While the hook runs, the call is the current RpcContext; it is cleared again
                // afterwards.
                RpcContext._current.Value = workItem;
                try { inspector.OnRequestOut(workItem); } catch (Exception ex) { Log.Rpc.TraceError(new TC(Owner.Tcms), "RpcConnection - OnRequestOut failed. Error: {0}", ex); }
                RpcContext._current.Value = null;
            }
        }

        /// <summary>
        /// Unique only within this connection, in invariant digits: "1", "2", "3" and so on.
        /// </summary>
        private string NextMessageId() => Interlocked.Increment(ref m_messageId).ToString(System.Globalization.CultureInfo.InvariantCulture);

        internal Task SendItemAsync(RpcItem item)
        {
            var bytes = Owner.EncodersFactory.Encode(item, out var isText);
            // A MaxMessageSize of zero or less means no limit. The size is checked on the encoded
            // bytes and an oversize message throws synchronously.
            if (Owner.m_options.MaxMessageSize > 0 && bytes.Length > Owner.m_options.MaxMessageSize)
            {
                throw new InvalidOperationException("The message (" + bytes.Length + " bytes) is larger than MaxMessageSize (" + Owner.m_options.MaxMessageSize + ").");
            }
            return m_transport.SendAsync(bytes, isText);
        }

        private void OnReply(RpcItem reply)
        {
            // A reply whose call has already timed out or failed finds no entry and is dropped.
            if (!m_pending.TryRemove(reply.MessageId, out var handler))
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.OnReply - [ConnectionId='{0}'] No call waits for MessageId={1}", ConnectionId, reply.MessageId);
                return;
            }
            // Stops the timer; the cast yields null for a handler without one.
            StaticThreadPoolDeferredScheduler.Instance.TryCancel((handler as AsyncResultHandler<object>)?.WorkItem);
            if (reply.ItemType == RpcItemType.Fault)
            {
                // A Fault reply's result becomes an exception through the owner's conversion
                // before it completes the call.
                handler.TrySetException(reply, Owner.ConvertResultToException(this, handler, reply.Result));
            }
            else
            {
                handler.TrySetResult(reply);
            }
            IRpcTimesCallerSide times = handler;
            try
            {
                // The dispatch side's DispatchTime arrives as remoteElapsed, and the send duration
                // recorded in InvokeAsync as sendLatency.
                Owner.OnRpcRoundtrip(handler, times.LocalElapsed, times.DispatchTime, handler.SendTime, times.NetworkLatency, times.DispatchLatency, times.TotalLatency);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceError(new TC(Owner.Tcms), "RpcConnection.OnReply - OnRpcRoundtrip failed. Error: {0}", ex);
            }
        }

        /// <summary>
        /// A request being dispatched: its DispatchSide (request and reply headers) is itself.
        /// </summary>
        private sealed class DispatchWorkItem : RpcWorkItem
        {
            public override RpcSemantics Semantic => RpcSemantics.Asynchronows;
        }

        /// <summary>
        /// Finds the service, operation and target, converts the arguments, runs the request-in
        /// hook and then the operation, and sends back a Result or Fault with the same MessageId.
        /// Any failure along the way becomes a Fault; one-way requests get no reply.
        /// </summary>
        private async Task DispatchAsync(RpcItem request)
        {
            var workItem = new DispatchWorkItem
            {
                Connection = this,
                Request = request,
                ReplyStopwatch = Stopwatch.StartNew(),
                Reply = new RpcItem { ItemType = RpcItemType.Result, MessageId = request.MessageId }
            };
            try
            {
                // Inbound also lists alias services, so an alias id matches here, and GetTarget
                // resolves it to the shared target.
                var service = Owner.m_options.Inbound.FirstOrDefault(s => s.ServiceId == request.ServiceId)
                    ?? throw new InvalidOperationException("Service '" + request.ServiceId + "' not found.");
                var args = request.Args ?? Array.Empty<object>();
                // Looked up by operation id and by the number of arguments received.
                var method = service.FindOperation(request.OperationId, args.Length)
                    ?? throw new InvalidOperationException("Operation '" + request.ServiceId + "." + request.OperationId + "' not found.");
                var target = GetTarget(service) ?? throw new InvalidOperationException("Service '" + request.ServiceId + "' has no target.");
                var parameters = method.GetParameters();
                // Relies on the method found having at least args.Length parameters; each argument
                // is converted in place.
                for (int i = 0; i < args.Length; i++)
                {
                    args[i] = Owner.EncodersFactory.ConvertTo(args[i], parameters[i].ParameterType);
                }
                request.Args = args;
                // Made current before the request-in hook so that both the hook and the operation
                // see this call's dispatch-side context.
                RpcContext._current.Value = workItem;
                var requestIn = Owner.RequestInInspector;
                if (requestIn != null)
                {
                    try { requestIn.OnRequestIn(workItem); } catch (Exception ex) { Log.Rpc.TraceError(new TC(Owner.Tcms), "RpcConnection - OnRequestIn failed. Error: {0}", ex); }
                }
                var methodStopwatch = Stopwatch.StartNew();
                object result;
                try
                {
                    result = method.Invoke(target, request.Args);
                }
                catch (TargetInvocationException ex)
                {
                    // Unwraps reflection's wrapper so the fault names the operation's own
                    // exception, for example ArgumentException rather than
                    // TargetInvocationException.
                    throw ex.InnerException;
                }
                // A returned Task is awaited. A Task<T> gives its Result through reflection, so a
                // Task<int> finishing with 5 replies 5; a plain Task replies null.
                if (result is Task task)
                {
                    await task.ConfigureAwait(false);
                    result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
                }
                // Measures only the invoke and the await, not the lookups or the argument
                // conversion.
                workItem.Reply.MethodTime = methodStopwatch.Elapsed;
                workItem.Reply.Result = result;
            }
            catch (Exception ex)
            {
                // The exception is kept on the work item so that the reply-out inspector can see
                // it.
                workItem.m_exception = ex;
                workItem.Reply.ItemType = RpcItemType.Fault;
                workItem.Reply.Result = Owner.ConvertExceptionToResult(this, ex);
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.DispatchAsync - [ConnectionId='{0}'] {1}.{2} failed: {3}", ConnectionId, request.ServiceId, request.OperationId, ex.Message);
            }
            // One-way requests end here even when they fail; the failure has already been logged
            // above.
            if (request.ItemType == RpcItemType.OneWay)
            {
                RpcContext._current.Value = null;
                return;
            }
            var replyOut = Owner.ReplyOutInspector;
            if (replyOut != null)
            {
                RpcContext._current.Value = workItem;
                try { replyOut.OnReplyOut(workItem); } catch (Exception ex) { Log.Rpc.TraceError(new TC(Owner.Tcms), "RpcConnection - OnReplyOut failed. Error: {0}", ex); }
            }
            RpcContext._current.Value = null;
            // Covers the dispatch from its start up to the send, including the reply-out hook.
            workItem.Reply.DispatchTime = workItem.ReplyStopwatch.Elapsed;
            try
            {
                // A failed reply send is only logged; the caller then waits until its own timeout
                // or the close.
                await SendItemAsync(workItem.Reply).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.DispatchAsync - [ConnectionId='{0}'] Reply to MessageId={1} not sent: {2}", ConnectionId, request.MessageId, ex.Message);
            }
        }
        #endregion Calls

        #region Receive loop
        /// <summary>
        /// Reads messages until the connection closes, then tells the owner.
        /// </summary>
        internal async Task RunAsync()
        {
            Exception exceptionCaught = null;
            try
            {
                while (true)
                {
                    // Messages are read one at a time, in order; a null result means the peer
                    // closed.
                    var message = await m_transport.ReceiveAsync().ConfigureAwait(false);
                    if (message == null)
                    {
                        break;
                    }
                    var item = Owner.EncodersFactory.Decode(message.Item1, message.Item1.Length, message.Item2);
                    switch (item.ItemType)
                    {
                        case RpcItemType.Request:
                        case RpcItemType.OneWay:
                            (Owner.m_options.DispatchThreadPool ?? StaticClrDispatchThreadPool.Instance).QueueWorkItem(() => DispatchAsync(item));
                            break;
                        case RpcItemType.Result:
                        case RpcItemType.Fault:
                            OnReply(item);
                            break;
                        case RpcItemType.Bytes:
                        case RpcItemType.BytesEnd:
                        case RpcItemType.BytesFault:
                            OnBytes(item);
                            break;
                        case RpcItemType.Forward:
                        case RpcItemType.Forwarded:
                            // Relays are awaited here, so the loop reads nothing else until the
                            // frame has been passed on.
                            await OnRelayedAsync(item).ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An error while a local close is under way is expected and is not reported as the
                // cause of the close.
                if (!IsClosedOrClosing)
                {
                    exceptionCaught = ex;
                }
            }
            // Marks the connection closing so that new calls fail at once, and aborts the
            // transport whatever way the loop ended.
            Interlocked.Exchange(ref m_isClosing, 1);
            m_transport.Abort();
            await OnClosedAsync(exceptionCaught).ConfigureAwait(false);
        }

        /// <summary>
        /// A frame relayed over this gateway link. Forward goes on, as Forwarded from this
        /// connection, to the connection its destination id names; Forwarded goes to the virtual
        /// connection on this link that its id names. Otherwise the owner's not-found hooks run.
        /// </summary>
        private async Task OnRelayedAsync(RpcItem item)
        {
            // Only a gateway transport relays frames; on any other link they are logged and
            // dropped.
            if (!(m_transport is RpcGatewayTransport))
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.OnRelayedAsync - [ConnectionId='{0}'] Not a gateway link; {1} to '{2}' dropped", ConnectionId, item.ItemType, item.MessageId);
                return;
            }
            try
            {
                // For relayed frames, MessageId carries a connection GUID; a MessageId that is not
                // a GUID counts as not found.
                var target = Guid.TryParse(item.MessageId, out var id) ? Owner.LookupConnectionForForwarding(id) : null;
                if (item.ItemType == RpcItemType.Forwarded)
                {
                    // A Forwarded frame goes only to a virtual connection whose gateway is this
                    // link, and that connection's own loop decodes it.
                    if (target != null && target.Gateway == this)
                    {
                        ((RpcVirtualTransport)target.m_transport).Deliver(Tuple.Create(item.Data, item.IsText));
                    }
                    else
                    {
                        Owner.HandleGatewayDestinationNotFound(this, item.MessageId);
                    }
                }
                else if (target != null && target.Gateway == null && !target.IsClosedOrClosing)
                {
                    // The destination must be a direct, open connection. The frame is re-sent as
                    // Forwarded with this link's id, so the far gateway knows where it came from.
                    await target.SendItemAsync(new RpcItem { ItemType = RpcItemType.Forwarded, MessageId = ConnectionId, Data = item.Data, IsText = item.IsText }).ConfigureAwait(false);
                }
                else if (Owner is RpcServer server)
                {
                    // A server that cannot find the destination gets its own hook for the case.
                    server.HandleInterGatewayNotFound(this, item.MessageId);
                }
                else
                {
                    Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.OnRelayedAsync - [ConnectionId='{0}'] Destination '{1}' not found", ConnectionId, item.MessageId);
                }
            }
            catch (Exception ex)
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.OnRelayedAsync - [ConnectionId='{0}'] {1} to '{2}' not relayed: {3}", ConnectionId, item.ItemType, item.MessageId, ex.Message);
            }
        }

        /// <summary>
        /// Ends every call waiting for a reply with exception.
        /// </summary>
        internal void FailPendingCalls(Exception exception)
        {
            // Works over a snapshot of the keys; TryRemove decides against a reply that arrives at
            // the same time, so each call is completed once.
            foreach (var id in m_pending.Keys.ToArray())
            {
                if (m_pending.TryRemove(id, out var handler))
                {
                    StaticThreadPoolDeferredScheduler.Instance.TryCancel((handler as AsyncResultHandler<object>)?.WorkItem);
                    handler.TrySetException(null, exception);
                }
            }
        }

        internal async Task OnClosedAsync(Exception exceptionCaught)
        {
            // Wraps the exception that ended the loop, which is null for a clean close.
            var closed = new IOException("The connection '" + ConnectionId + "' was closed.", exceptionCaught);
            FailPendingCalls(closed);
            foreach (var stream in m_targetStreams.Values)
            {
                // Streams that have already completed ignore this; streams still open fail with
                // the close.
                stream.Completion.TrySetException(closed);
            }
            foreach (var target in m_targets.Values.OfType<IDisposable>())
            {
                // Each disposable target is disposed separately, so one failure does not skip the
                // rest.
                try { target.Dispose(); } catch (Exception ex) { Log.Rpc.TraceError(new TC(Owner.Tcms), "RpcConnection.OnClosedAsync - Error: {0}", ex); }
            }
            // A reason set by a disconnect wins; otherwise a caught exception means Error and a
            // clean end means RemoteClose. A peer's clean close therefore gives RemoteClose, while
            // a local DisconnectAsync gives LocalClose.
            var reason = m_closeReason ?? (exceptionCaught != null ? DisconnectedReason.Error : DisconnectedReason.RemoteClose);
            try
            {
                await Owner.InternalConnectionClosedAsync(this, reason, m_transport.CloseStatusDescription, exceptionCaught).ConfigureAwait(false);
            }
            finally
            {
                // Always completed, so DisconnectAsync waiters resume even if the owner's close
                // handling throws.
                m_closed.TrySetResult(null);
            }
        }
        #endregion Receive loop

        #region Bytes streams
        /// <summary>
        /// Adds a stream the peer can fill; its Id goes to the peer, its Task completes at the end.
        /// </summary>
        public IRpcBytesTargetStream AddTargetStream(Stream stream)
        {
            // The id is a new GUID string that the peer addresses its Bytes items to.
            var targetStream = new BytesStream(Guid.NewGuid().ToString(), stream);
            m_targetStreams[targetStream.Id] = targetStream;
            return targetStream;
        }

        public bool TryRemoveTargetStream(string id) => m_targetStreams.TryRemove(id, out _);

        /// <summary>
        /// Sends the stream to the peer's target stream id; the Task completes once all is sent.
        /// </summary>
        public IRpcBytesSourceStream AddSourceStream(string id, Stream stream, Action<IRpcBytesSourceStream> initialize)
        {
            var sourceStream = new BytesStream(id, stream);
            initialize?.Invoke(sourceStream);
            Task.Run(async () =>
            {
                try
                {
                    var buffer = new byte[16 * 1024];
                    int count;
                    while ((count = await stream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        // The chunk holds exactly count bytes, so Data has no unused tail from the
                        // reused buffer.
                        var chunk = new byte[count];
                        Buffer.BlockCopy(buffer, 0, chunk, 0, count);
                        await SendItemAsync(new RpcItem { ItemType = RpcItemType.Bytes, MessageId = id, Data = chunk }).ConfigureAwait(false);
                    }
                    await SendItemAsync(new RpcItem { ItemType = RpcItemType.BytesEnd, MessageId = id }).ConfigureAwait(false);
                    sourceStream.Completion.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    // The peer is told about the failure if the fault can still be sent; if that
                    // send fails too, the stream's Task still fails with the read or send error.
                    try { await SendItemAsync(new RpcItem { ItemType = RpcItemType.BytesFault, MessageId = id, Result = ex.Message }).ConfigureAwait(false); } catch (Exception) { }
                    sourceStream.Completion.TrySetException(ex);
                }
            });
            return sourceStream;
        }

        private void OnBytes(RpcItem item)
        {
            // An unknown id is offered to the bytes service; if that declines, the item is logged
            // and dropped.
            if (!m_targetStreams.TryGetValue(item.MessageId, out var targetStream) && (targetStream = AddBytesServiceStream(item)) == null)
            {
                Log.Rpc.TraceWarning(new TC(Owner.Tcms), "RpcConnection.OnBytes - [ConnectionId='{0}'] No target stream '{1}'", ConnectionId, item.MessageId);
                return;
            }
            try
            {
                switch (item.ItemType)
                {
                    case RpcItemType.Bytes:
                        // Written synchronously on the receive loop, so chunks land in the order
                        // they arrived.
                        targetStream.Stream.Write(item.Data, 0, item.Data.Length);
                        break;
                    case RpcItemType.BytesEnd:
                        targetStream.Stream.Flush();
                        targetStream.Completion.TrySetResult(null);
                        break;
                    default:
                        // A BytesFault carries the peer's error message as its Result.
                        targetStream.Completion.TrySetException(new RpcForwardedException(item.Result as string));
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed write or flush fails the stream's Task.
                targetStream.Completion.TrySetException(ex);
            }
        }

        /// <summary>
        /// A stream this side did not open goes to the bytes service: its bytes are gathered, and
        /// once complete the service's target receives them from the start.
        /// </summary>
        private BytesStream AddBytesServiceStream(RpcItem item)
        {
            var bytesService = Owner.m_options.BytesService;
            // A fault for a stream that was never opened here is dropped, and so is a stream when
            // the bytes target does not implement IRpcBytesReceiver.
            if (item.ItemType == RpcItemType.BytesFault || bytesService == null || !(GetTarget(bytesService) is IRpcBytesReceiver receiver))
            {
                return null;
            }
            // The bytes gather in a SegmentedStream under the peer's id until BytesEnd arrives.
            var targetStream = new BytesStream(item.MessageId, new SegmentedStream());
            m_targetStreams[item.MessageId] = targetStream;
            // The stream leaves the table however it ends; only a successful end rewinds it and
            // hands it to the receiver.
            targetStream.Task.ContinueWith(task =>
            {
                m_targetStreams.TryRemove(targetStream.Id, out _);
                if (task.Status == TaskStatus.RanToCompletion)
                {
                    targetStream.Stream.Position = 0;
                    receiver.BytesReceived(this, targetStream.Stream);
                }
            }, TaskScheduler.Default);
            return targetStream;
        }

        /// <summary>
        /// One type serves both roles; Completion backs Task for target streams and source streams
        /// alike.
        /// </summary>
        private sealed class BytesStream : IRpcBytesTargetStream, IRpcBytesSourceStream
        {
            public BytesStream(string id, Stream stream)
            {
                Id = id;
                Stream = stream;
            }

            public TaskCompletionSource<object> Completion { get; } = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);

            public string Id { get; }

            public string Name { get; set; }

            public object Tag { get; set; }

            public Stream Stream { get; }

            public Task Task => Completion.Task;

            public bool TrySetException(Exception exception) => Completion.TrySetException(exception);
        }
        #endregion Bytes streams

        /// <summary>
        /// Used in log messages, for example when a disconnect fails during RpcClient.StopAsync.
        /// </summary>
        public override string ToString() => "ConnectionId='" + ConnectionId + "', IsClient=" + IsClient;
    }
}
