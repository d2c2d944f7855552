/*
 * Holds everything known about one RPC call: the request, the reply, timing and per-call state. It
 * presents that data through many narrow interfaces, each an explicit implementation that reads or
 * writes the same fields. Inspectors, caller code and dispatch code thus share one object, and the
 * headers, call state and arguments they set land directly on Request, Reply or lazily created
 * dictionaries. Timing views combine the local stopwatches with the MethodTime and DispatchTime
 * carried in the reply. Most reply-related members dereference Reply, while most caller-side
 * timing members return zero until a reply exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Derived handlers override Semantic and may re-list interfaces such as IRpcReplyInfo to
    /// replace the explicit members below.
    /// </summary>
    internal class RpcWorkItem : IRpcHubRoundtripArgs, IRpcInspectorState, IRpcRoundtripArgs, IRpcInspectorContext, IRpcContext, IRpcContextCallerSide, IHaveRpcReplyInInspector, IRpcContextDispatchSide, IRpcTimesCallerSide, IRpcTimesDispatchSide, IRpcRequestInfo, IRpcReplyInfo, IOnRequestOutArgs, IOnRequestInArgs, IOnReplyOutArgs, IOnReplyInArgs
    {
        #region Variables
        /// <summary>
        /// Set by completion handlers to Result, Cancelled or Exception just before reply
        /// inspectors run, and exposed through ReplyType.
        /// </summary>
        protected RpcReplyTypes m_replyType;

        // inbound arguments
        public Exception m_exception;

		// outbound arguments
		internal IDictionary<string, string> m_outboundRequestHeaders;
        public bool m_sticky;
        public TimeSpan? m_sendTimeout;
        public IRpcReplyInInspector m_replyInInspector;
        public object m_callState;
        /// <summary>
        /// Created on the first SetCallState; until then both GetCallState and NamedCallStates
        /// return null.
        /// </summary>
        private IDictionary<string, object> m_namedCallStates;

        public OperationInvoker Invoker;
        /// <summary>
        /// The completion handlers use this as a done flag: null while the call is pending, and an
        /// empty string once a Try method has won.
        /// </summary>
        public object Target;
        public RpcConnection Connection;
        public RpcItem Request;
        public Stopwatch SendStopwatch;
        /// <summary>
        /// Time spent sending, which NetworkLatency subtracts.
        /// </summary>
        public TimeSpan SendTime;
        /// <summary>
        /// Drives the dispatch-side times and must be assigned before those are read, since
        /// DispatchTime uses it without a check.
        /// </summary>
        public Stopwatch ReplyStopwatch;
        public RpcItem Reply;
        public SegmentedStream BytesStream;
        /// <summary>
        /// Link to another work item, so items can be chained into a singly linked list.
        /// </summary>
        public RpcWorkItem Next;
        #endregion Variables

        #region Properties
        RpcHubConnection IRpcHubRoundtripArgs.Connection
        {
            get
            {
                // Tag must hold an RpcHubConnection. Any other non-null type makes this cast throw
                // InvalidCastException, and a null Tag yields null.
                return ((RpcHubConnection)Connection.Tag);
            }
        }

        IRpcRequestInfo IRpcHubRoundtripArgs.RequestInfo
        {
            get
            {
                return this;
            }
        }

        IRpcReplyInfo IRpcHubRoundtripArgs.ReplyInfo
        {
            get
            {
                return this;
            }
        }

        RpcConnection IRpcRoundtripArgs.Connection
        {
            get
            {
                return Connection;
            }
        }

        IRpcRequestInfo IRpcRoundtripArgs.RequestInfo
        {
            get
            {
                return this;
            }
        }

        IRpcReplyInfo IRpcRoundtripArgs.ReplyInfo
        {
            get
            {
                return this;
            }
        }
        
        RpcConnection IRpcInspectorContext.Connection
        {
            get
            {
                return Connection;
            }
        }

        IRpcRequestInfo IRpcInspectorContext.RequestInfo
        {
            get
            {
                return this;
            }
        }

        IRpcReplyInfo IRpcInspectorContext.ReplyInfo
        {
            get
            {
                // Null before a reply exists, which lets an inspector tell the request phase from
                // the reply phase.
                if (Reply == null)
                    return null;
                return this;
            }
        }

        IRpcTimesCallerSide IRpcInspectorContext.TimesCallerSide
        {
            get
            {
                return this;
            }
        }

        IRpcTimesDispatchSide IRpcInspectorContext.TimesDispatchSide
        {
            get
            {
                return this;
            }
        }
              
        string IRpcRequestInfo.MessageId
        {
            get
            {
                return Request.MessageId;
            }
        }

        string IRpcRequestInfo.ServiceId
        {
            get
            {
                return Request.ServiceId;
            }
        }

        string IRpcRequestInfo.OperationId
        {
            get
            {
                return Request.OperationId;
            }
        }

        object[] IRpcRequestInfo.Args
        {
            get
            {
                return Request.Args;
            }
        }

        IDictionary<string, string> IRpcRequestInfo.RequestHeaders
        {
            get
            {
                return Request.Headers;
            }
        }

        public virtual RpcSemantics Semantic
        {
            get
            {
                return RpcSemantics.None;
            }
        }

        public RpcReplyTypes ReplyType
        {
            get { return m_replyType; }
        }

        /// <summary>
        /// Requires Reply to be assigned; unlike the timing members, this has no null check.
        /// </summary>
        IDictionary<string, string> IRpcReplyInfo.ReplyHeaders
        {
            get
            {
                return Reply.Headers;
            }
        }
 
        /// <summary>
        /// Reads the result live from Reply, so a change made through IOnReplyInArgs.SetResult
        /// shows up here. AsyncResultHandler and ResultHandler replace this with their own Result
        /// field.
        /// </summary>
        object IRpcReplyInfo.Result
        {
            get
            {
                return Reply.Result;
            }
        }
        
        Exception IRpcReplyInfo.Exception
        {
            get
            {
                return m_exception;
            }
        }

        TimeSpan IRpcTimesCallerSide.MethodTime
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                return Reply.MethodTime;
            }
        }

        TimeSpan IRpcTimesCallerSide.DispatchTime
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
				return Reply.DispatchTime;
			}
        }

        /// <summary>
        /// For example, a DispatchTime of 12 ms and a MethodTime of 5 ms give a DispatchLatency of
        /// 7 ms.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.DispatchLatency
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                return Reply.DispatchTime - Reply.MethodTime;
            }
        }

        /// <summary>
        /// Has no Reply check and keeps growing while SendStopwatch runs, so a read before the
        /// reply and a read after it return different values.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.LocalElapsed
        {
            get
            {
                return SendStopwatch.Elapsed;
            }
        }

        /// <summary>
        /// The whole round trip as seen locally minus the method's own time, for example 50 - 5 =
        /// 45 ms.
        /// </summary>
        TimeSpan IRpcTimesCallerSide.TotalLatency
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                return SendStopwatch.Elapsed - Reply.MethodTime;
            }
        }
        
        TimeSpan IRpcTimesCallerSide.NetworkLatency
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                // What remains after removing dispatch and send time (MethodTime is part of
                // DispatchTime), for example 50 - 12 - 5 = 33 ms.
                return SendStopwatch.Elapsed - Reply.DispatchTime - SendTime;
            }
        }

        TimeSpan IRpcTimesDispatchSide.MethodTime
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                return Reply.MethodTime;
            }
        }

        TimeSpan IRpcTimesDispatchSide.DispatchTime
        {
            get
            {
                // Unlike the other timing members, this needs no Reply, only a ReplyStopwatch.
                return ReplyStopwatch.Elapsed;
            }
        }

        TimeSpan IRpcTimesDispatchSide.DispatchLatency
        {
            get
            {
                if (Reply == null)
                    return TimeSpan.Zero;
                // For example, 20 ms on ReplyStopwatch and a MethodTime of 5 ms give 15 ms.
                return ReplyStopwatch.Elapsed - Reply.MethodTime;
            }
        }

        public IRpcContextCallerSide CallerSide
        {
            get
            {
                return this;
            }
        }

        public IRpcContextDispatchSide DispatchSide
        {
            get
            {
                // Only the Subscribe, Asynchronows and Synchronows semantics get a dispatch-side
                // view; for any other value, including None and OneWay, this returns null.
                switch (Semantic)
                {
                    case RpcSemantics.Subscribe://fall through
                    case RpcSemantics.Asynchronows://fall through
                    case RpcSemantics.Synchronows:
                        return this;
                }
                return null;
            }
        }

        bool IRpcContextCallerSide.Sticky
        {
            get
            {
                return m_sticky;
            }
            set
            {
                m_sticky = value;
            }
        }

        TimeSpan? IRpcContextCallerSide.SendTimeout
        {
            get
            {
                return m_sendTimeout;
            }
            set
            {
                m_sendTimeout = value;
            }
        }

        /// <summary>
        /// Returns null both when no header was ever set and when the key is missing, since
        /// TryGetValue leaves value null on a miss.
        /// </summary>
        string IRpcContextCallerSide.GetOutboundRequestHeader(string key)
        {
			if (m_outboundRequestHeaders == null)
				return null;
			string value;
	        m_outboundRequestHeaders.TryGetValue(key, out value);
            return value;
        }

        void IRpcContextCallerSide.SetOutboundRequestHeader(string key, string value)
        {
            // Created on first write with an ordinal comparer, so header keys are matched
            // case-sensitively.
            if (m_outboundRequestHeaders == null)
				m_outboundRequestHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
            m_outboundRequestHeaders[key] = value;
        }

		IDictionary<string, string> IRpcContextCallerSide.OutboundRequestHeaders
		{
			get
			{
				// The getter creates the dictionary on demand so callers can add to it directly.
				// The setter may replace it with any dictionary or with null, and after null the
				// next read creates a fresh empty one.
				if (m_outboundRequestHeaders == null)
					m_outboundRequestHeaders = new Dictionary<string, string>(StringComparer.Ordinal);
				return m_outboundRequestHeaders;
			}
			set
			{
				m_outboundRequestHeaders = value;
			}
		}

		string IRpcContextCallerSide.GetInboundReplyHeader(string key)
        {
			// Requires Reply to be assigned; only a missing header dictionary is handled, and that
			// case returns null.
			if (Reply.Headers == null)
				return null;
			string value;
			Reply.Headers.TryGetValue(key, out value);
            return value;
        }
				
		IDictionary<string, string> IRpcContextCallerSide.InboundReplyHeaders
		{
			get
			{
				return Reply.Headers;
			}
		}

		RpcConnection IRpcContextDispatchSide.Connection
        {
            get
            {
                return Connection;
            }
        }

        string IRpcContextDispatchSide.GetInboundRequestHeader(string key)
        {
			// Same lookup as the reply-side getter, but against the request headers; null headers
			// or a missing key both yield null.
			if (Request.Headers == null)
				return null;
			string value;
			Request.Headers.TryGetValue(key, out value);
            return value;
        }

        string IRpcContextDispatchSide.GetOutboundReplyHeader(string key)
        {
			if (Reply.Headers == null)
				return null;
			string value;
			Reply.Headers.TryGetValue(key, out value);
            return value;
        }

        void IRpcContextDispatchSide.SetOutboundReplyHeader(string key, string value)
        {
            // Creates the reply headers on first write, with the same ordinal comparer as the
            // outbound request headers.
            if (Reply.Headers == null)
				Reply.Headers = new Dictionary<string, string>(StringComparer.Ordinal);
            Reply.Headers[key] = value;
        }

		IDictionary<string, string> IRpcContextDispatchSide.InboundRequestHeaders
		{
			get
			{
				return Request.Headers;
			}
		}

		IDictionary<string, string> IRpcContextDispatchSide.OutboundReplyHeaders
		{
			get
			{
				if (Reply.Headers == null)
					Reply.Headers = new Dictionary<string, string>(StringComparer.Ordinal);
				return Reply.Headers;
			}
			set
			{
				Reply.Headers = value;
			}
		}
		
		/// <summary>
		/// The call-level inspector that the completion handlers run after the connection's
		/// inspector.
		/// </summary>
		public IRpcReplyInInspector ReplyInInspector
        {
            get
            {
                return m_replyInInspector;
            }
            set
            {
                m_replyInInspector = value;
            }
        }

        object IRpcInspectorState.CallState
        {
            get
            {
                return m_callState;
            }
            set
            {
                m_callState = value;
            }
        }

        object IRpcInspectorState.GetCallState(string key)
        {
	        if (m_namedCallStates == null)
		        return null;
	        object value;
	        m_namedCallStates.TryGetValue(key, out value);
	        return value;
        }

        void IRpcInspectorState.SetCallState(string key, object value)
        {
            // Created on first use with ordinal keys; a repeated key overwrites the earlier value.
            if (m_namedCallStates == null)
				m_namedCallStates = new Dictionary<string, object>(StringComparer.Ordinal);
            m_namedCallStates[key] = value;
        }

        IDictionary<string, object> IRpcInspectorState.NamedCallStates
        {
            get
            {
                return m_namedCallStates;
            }
            set
            {
                m_namedCallStates = value;
            }
        }
        #endregion Properties

        #region Accessor methods

        /// <summary>
        /// The inbound and outbound SetArgs both assign to the same Request.Args, just as the
        /// header setters below assign to Request.Headers.
        /// </summary>
        void IOnRequestInArgs.SetArgs(object[] args)
        {
            Request.Args = args;
	    }
        
		void IOnRequestInArgs.SetInboundRequestHeaders(IDictionary<string, string> inboundRequestHeaders)
        {
            Request.Headers = inboundRequestHeaders;
        }

		void IOnRequestOutArgs.SetArgs(object[] args)
		{
			Request.Args = args;
		}

		void IOnRequestOutArgs.SetOutboundRequestHeaders(IDictionary<string, string> outboundRequestHeaders)
		{
			Request.Headers = outboundRequestHeaders;
		}

        void IOnReplyInArgs.SetResult(object result)
        {
            // Stores only the value and leaves ItemType as it is, unlike the outbound SetResult
            // below.
            Reply.Result = result;
        }

        void IOnReplyInArgs.SetInboundReplyHeaders(IDictionary<string, string> inboundReplyHeaders)
        {
            Reply.Headers = inboundReplyHeaders;
        }
        
        void IOnReplyOutArgs.SetResult(object result)
        {
            Reply.Result = result;
            // Marks the reply as a fault when the new result is an RpcFault, and as a plain result
            // for any other value, null included.
            Reply.ItemType = (result is RpcFault) ? RpcItemType.Fault : RpcItemType.Result;
        }

        void IOnReplyOutArgs.SetOutboundReplyHeaders(IDictionary<string, string> outboundReplyHeaders)
        {
            Reply.Headers = outboundReplyHeaders;
        }

		#endregion

		#region Debug
		/// <summary>
		/// Conditional on DEBUG, so calls to this method are removed from other builds and the
		/// check costs nothing there.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining), Conditional("DEBUG")]
        protected void AssertDispatchSide()
        {
            if (DispatchSide == null)
	            throw new InvalidOperationException("Only supported during dispatch");
        }
        #endregion Debug

        #region ToString
        public override string ToString()
        {
	        // Once a reply is attached, only its MessageId is shown; before that, the request's
	        // service, operation and message ids are shown.
	        if (Reply != null)
		        return "Reply: MessageId=" + Reply.MessageId;
	        return "Request: ServiceId=" + Request.ServiceId + ", OperationId=" + Request.OperationId + ", MessageId=" + Request.MessageId;
        }
        #endregion ToString        
    }
}
