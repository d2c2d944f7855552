/*
 * Completes one outgoing call whose caller blocks on this handler object. Each of the three Try
 * methods takes the handler's own lock and checks Target, so only the first completion proceeds.
 * The winner stores the reply, result or exception, then runs the connection's reply inspector and
 * after it the call's own inspector. Finally it calls Monitor.Pulse to wake a thread waiting on
 * the same object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
	internal sealed class ResultHandler : ResultHandlerBase, IRpcReplyInfo
	{
		/// <summary>
		/// Set on every successful completion, unlike the asynchronous handler, and returned
		/// through IRpcReplyInfo.Result.
		/// </summary>
		public object Result;

		#region IRpcReplyInfo
		IDictionary<string, string> IRpcReplyInfo.ReplyHeaders
		{
			get
			{
				return Reply.Headers;
			}
		}

		object IRpcReplyInfo.Result
		{
			get
			{
				return Result;
			}
		}

		Exception IRpcReplyInfo.Exception
		{
			get
			{
				return m_exception;
			}
		}
		#endregion IRpcReplyInfo

		#region Accessors
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public ResultHandler(RpcItem request, RpcConnection rpcConnection)
			: base(request, rpcConnection)
		{
		}
		#endregion Accessors

		/// <summary>
		/// Reports the blocking semantics; RpcWorkItem.DispatchSide lists this value, so the
		/// dispatch-side view is available on this handler.
		/// </summary>
		public override RpcSemantics Semantic
		{
			get
			{
				return RpcSemantics.Synchronows;
			}
		}

		#region Completion
		public override bool TrySetResult(RpcItem reply)
		{
			// The lock guards Target, Reply, Result and m_exception, and it is the same monitor
			// that Pulse signals. Inspectors run while it is held, so a slow inspector delays both
			// the waiting thread and any competing completion. That competing call blocks until
			// the lock is free and then returns false.
			lock (this)
			{
				// Target null means not yet completed; setting it to an empty string marks the
				// handler done, so later calls return false.
				if (Target != null)
					return false;
				Target = String.Empty;
				Reply = reply;
				Result = reply.Result;
				// Connection inspector first, then the call's inspector; the else branch covers a
				// call inspector without a connection one. Each inspector failure is traced and
				// ignored, so the waiter is still pulsed.
				if (Connection.m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Result;
					RpcContext._current.Value = this;
					try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(584, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetResult - Connection's OnReplyIn failed. Error: {0}", e); }
					if (m_replyInInspector != null)
					{
						try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(597, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", e); }
					}
					RpcContext._current.Value = null;
				}
				else if (m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Result;
					RpcContext._current.Value = this;
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(614, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", e); }
					RpcContext._current.Value = null;
				}
				// Pulse wakes at most one thread already in Monitor.Wait on this object. A pulse
				// with no waiter is not remembered, so a waiter must check Target under the same
				// lock before waiting.
				Monitor.Pulse(this);
				return true;
			}
		}

		public override bool TrySetCanceled(string message)
		{
			lock (this)
			{
				if (Target != null)
					return false;
				Target = String.Empty;
				// Cancellation is recorded as a TaskCanceledException in m_exception, the same
				// field TrySetException fills, and Reply is left unchanged.
				m_exception = new TaskCanceledException(message);
				if (Connection.m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Cancelled;
					RpcContext._current.Value = this;
					try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(653, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetCanceled - Connection's OnReplyIn failed. Error: {0}", e); }
					if (m_replyInInspector != null)
					{
						try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(669, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", e); }
					}
					RpcContext._current.Value = null;
				}
				else if (m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Cancelled;
					RpcContext._current.Value = this;
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(690, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", e); }
					RpcContext._current.Value = null;
				}
				Monitor.Pulse(this);
				return true;
			}
		}

		/// <summary>
		/// Unlike TrySetCanceled, this stores the failing reply as well, so inspectors can read its
		/// headers through ReplyHeaders.
		/// </summary>
		public override bool TrySetException(RpcItem reply, Exception exception)
		{
			lock (this)
			{
				if (Target != null)
					return false;
				Target = String.Empty;
				m_exception = exception;
				Reply = reply;
				if (Connection.m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Exception;
					RpcContext._current.Value = this;
					try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(730, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetException - Connection's OnReplyIn failed. Error: {0}", e); }
					if (m_replyInInspector != null)
					{
						try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(743, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", e); }
					}
					RpcContext._current.Value = null;
				}
				else if (m_replyInInspector != null)
				{
					m_replyType = RpcReplyTypes.Exception;
					RpcContext._current.Value = this;
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(760, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "ResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", e); }
					RpcContext._current.Value = null;
				}
				Monitor.Pulse(this);
				return true;
			}
		}
		#endregion Completion
	}
}
