/*
 * Completes one outgoing call whose caller awaits a task. AsyncResultHandler<TResult> extends
 * ResultHandlerBase and finishes its TaskCompletionSource from whichever of TrySetResult,
 * TrySetCanceled or TrySetException runs first. An atomic swap of Target from null to an empty
 * string lets exactly one of them proceed, and the rest return false. Before the task is
 * completed, the connection's reply inspector and then the call's own inspector each see the
 * reply, with RpcContext._current pointing at this handler while they run. Inspector exceptions
 * are traced and swallowed, so the task is still completed.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
	/// <summary>
	/// Re-lists IRpcReplyInfo so that its explicit members below replace those of RpcWorkItem
	/// whenever this handler is viewed as IRpcReplyInfo, for example through ReplyInfo.
	/// </summary>
	internal class AsyncResultHandler<TResult> : ResultHandlerBase, IRpcReplyInfo
	{
		public IDeferredSchedulerWorkItem WorkItem;
		public readonly TaskCompletionSource<TResult> Tcs;
		/// <summary>
		/// Copy of the reply's result that this class fills in only when an inspector is about to
		/// run; IRpcReplyInfo.Result returns this field rather than Reply.Result.
		/// </summary>
		protected object Result;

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
		public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection)
			: base(request, rpcConnection)
		{
			// Continuations run asynchronously, so code awaiting Tcs does not execute inline on
			// the thread that calls one of the Try methods.
			Tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public AsyncResultHandler(RpcItem request, RpcConnection rpcConnection, object state)
			: base(request, rpcConnection)
		{
			// The state object becomes the AsyncState of Tcs.Task.
			Tcs = new TaskCompletionSource<TResult>(state, TaskCreationOptions.RunContinuationsAsynchronously);
		}
		#endregion Accessors
		#region Semantic
		public override RpcSemantics Semantic
		{
			get
			{
				return RpcSemantics.Async;
			}
		}
		#endregion Semantic
		#region Completion
		public override bool TrySetResult(RpcItem reply)
		{
			// First completion wins: only the call that swaps Target from null to an empty string
			// continues. A later call, even to a different Try method, returns false and leaves
			// the task untouched.
			if (Interlocked.CompareExchange(ref Target, String.Empty, null) != null)
				return false;
			Reply = reply;
			// The cast happens before any inspector runs. A result of the wrong type faults the
			// task here, since Target is already set.
			TResult result;
			try { result = (TResult)reply.Result; }
			catch (Exception e) { Tcs.SetException(e); return true; }
			// The connection-wide inspector runs before the call's own one, and the else branch
			// runs the call's inspector alone when there is no connection inspector. Because
			// result was cast above, a change an inspector makes to Reply.Result does not reach
			// the task.
			if (Connection.m_replyInInspector != null)
			{
				Result = reply.Result;
				m_replyType = RpcReplyTypes.Result;
				// RpcContext._current exposes this handler to inspector code during the calls and
				// is reset to null afterwards, even when an inspector throws.
				RpcContext._current.Value = this;
				try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) {	Tracing.Log.Rpc.TraceError(new TC(842, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetResult - Connection's OnReplyIn failed. Error: {0}", e); }
				if (m_replyInInspector != null)
				{
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(855, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", e); }
				}
				RpcContext._current.Value = null;
			}
			else if (m_replyInInspector != null)
			{
				Result = reply.Result;
				m_replyType = RpcReplyTypes.Result;
				RpcContext._current.Value = this;
				try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(873, "TrySetResult", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetResult - RpcContext's OnReplyIn failed. Error: {0}", e); }
				RpcContext._current.Value = null;
			}
			Tcs.SetResult(result);
			return true;
		}

		/// <summary>
		/// The task ends Faulted and holds a TaskCanceledException rather than ending Canceled,
		/// because SetException is used; awaiting it still throws TaskCanceledException.
		/// </summary>
		public override bool TrySetCanceled(string message)
		{
			if (Interlocked.CompareExchange(ref Target, String.Empty, null) != null)
				return false;
			if (Connection.m_replyInInspector != null)
			{
				m_replyType = RpcReplyTypes.Cancelled;
				RpcContext._current.Value = this;
				try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(899, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetCanceled - Connection's OnReplyIn failed. Error: {0}", e); }
				if (m_replyInInspector != null)
				{
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(912, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", e); }
				}
				RpcContext._current.Value = null;
			}
			else if (m_replyInInspector != null)
			{
				m_replyType = RpcReplyTypes.Cancelled;
				RpcContext._current.Value = this;
				try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(929, "TrySetCanceled", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetCanceled - RpcContext's OnReplyIn failed. Error: {0}", e); }
				RpcContext._current.Value = null;
			}
			Tcs.SetException(new TaskCanceledException(message));
			return true;
		}

		/// <summary>
		/// Records both the failing reply and the exception for inspectors, then faults the task
		/// with that same exception.
		/// </summary>
		public override bool TrySetException(RpcItem reply, Exception exception)
		{
			if (Interlocked.CompareExchange(ref Target, String.Empty, null) != null)
				return false;
			Reply = reply;
			if (Connection.m_replyInInspector != null)
			{
				m_exception = exception;
				m_replyType = RpcReplyTypes.Exception;
				RpcContext._current.Value = this;
				try { Connection.m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(958, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetException - Connection's OnReplyIn failed. Error: {0}", e); }
				if (m_replyInInspector != null)
				{
					try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(971, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", e); }
				}
				RpcContext._current.Value = null;
			}
			else if (m_replyInInspector != null)
			{
				m_exception = exception;
				m_replyType = RpcReplyTypes.Exception;
				RpcContext._current.Value = this;
				try { m_replyInInspector.OnReplyIn(this); } catch (Exception e) { Tracing.Log.Rpc.TraceError(new TC(989, "TrySetException", @"C:\tc\work\d6d969c21b095cf9\libs\csharp\websocket\src\rpc\ResultHandler.cs"), "AsyncResultHandler.TrySetException - RpcContext's OnReplyIn failed. Error: {0}", e); }
				RpcContext._current.Value = null;
			}
			Tcs.SetException(exception);
			return true;
		}
		#endregion Completion
	}
}
