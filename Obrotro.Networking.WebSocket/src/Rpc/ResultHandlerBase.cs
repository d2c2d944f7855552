/*
 * Shared base for the objects that track one outgoing call until its reply arrives. It stores the
 * request and connection, starts the send stopwatch, and provides Try completion methods that
 * derived handlers override. Here those methods do nothing and report success, which matches the
 * OneWay semantics this base reports.
 */
using Obrotro.Networking.WebSocket.Core;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Rpc
{
    internal class ResultHandlerBase : RpcWorkItem, IRpcCall
    {
        #region Accessors
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public ResultHandlerBase(RpcItem request, RpcConnection rpcConnection)
        {
            // Started at construction, so caller-side times such as LocalElapsed and
            // NetworkLatency count from when the handler is created.
            SendStopwatch = Stopwatch.StartNew();
            Request = request;
            Connection = rpcConnection;
        }
		#endregion Accessors
        #region Completion
        public virtual bool TrySetResult(RpcItem reply)
        {
            return true;
        }
        
        public virtual bool TrySetCanceled(string message)
        {
            return true;
        }

        public virtual bool TrySetException(RpcItem reply, Exception exception)
        {
            return true;
        }
		#endregion Completion

		public override RpcSemantics Semantic
		{
			get
			{
				return RpcSemantics.OneWay;
			}
		}

        #region IRpcCall
        RpcConnection IRpcCall.Connection
        {
            get
            {
                return Connection;
            }
        }

        /// <summary>
        /// Each view below returns this object, since RpcWorkItem already implements all of these
        /// interfaces.
        /// </summary>
        IRpcRequestInfo IRpcCall.RequestInfo
        {
            get
            {
                return this;
            }
        }

        IRpcReplyInfo IRpcCall.ReplyInfo
        {
            get
            {
                return this;
            }
        }

        IRpcTimesCallerSide IRpcCall.TimesCallerSide
        {
            get
            {
                return this;
            }
        }

        IRpcTimesDispatchSide IRpcCall.TimesDispatchSide
        {
            get
            {
                return this;
            }
        }
        #endregion IRpcCall
    }
}
