/*
 * Declares the streaming contract IRpcStreamer with its request and reply shapes, plus
 * RpcStreamer, which exposes the contract as both a service and a proxy under one ServiceId. On
 * the serving side each connection gets a private Target. Each call on it builds event args and
 * passes them to the owner's overridable OnBefore methods, which raise BeforeGetSources or
 * BeforeSendStreams. Handlers answer by filling in the reply. The byte-count hooks do nothing here
 * and are left for subclasses to override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Calls a dispatched operation on its target.
    /// </summary>
    public delegate object OperationInvoker(object target, object[] args);

    public interface IRpcStreamer
    {
        RpcStreamingGetSourcesReply GetSources(RpcStreamingGetSourcesRequest request);

        Task<RpcStreamingGetSourcesReply> GetSourcesAsync(RpcStreamingGetSourcesRequest request);

        Task SendStreamsAsync(RpcStreamingSendStreamsRequest request);
    }

    public class RpcStreamingGetSourcesRequest
    {
        public object Criteria { get; set; }

        public DynamicProperties Other { get; set; }
    }

    public class RpcStreamingGetSourcesReply
    {
        /// <summary>
        /// Starts as an empty list, so a reply that no handler touched still has Sources, just with
        /// no entries.
        /// </summary>
        public List<RpcStreamingSource> Sources { get; set; } = new List<RpcStreamingSource>();

        public DynamicProperties Other { get; set; }
    }

    public class RpcStreamingSource
    {
        public string Key { get; set; }

        public object Properties { get; set; }
    }

    public class RpcStreamingTarget
    {
        public string Key { get; set; }

        public string Id { get; set; }
    }

    public class RpcStreamingSendStreamsRequest
    {
        public List<RpcStreamingTarget> Targets { get; set; }

        public object Properties { get; set; }

        public DynamicProperties Other { get; set; }
    }

    public class RpcFileStreamerCriteria
    {
        public string SourcePath { get; set; }

        public string SearchPattern { get; set; }

        public SearchOption SearchOption { get; set; }
    }

    public class RpcFileStreamerFileInfo
    {
        public string Name { get; set; }

        public string DirectoryName { get; set; }

        public long Length { get; set; }

        public FileAttributes Attributes { get; set; }

        public DateTime CreationTimeUtc { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }
    }

    public class RpcFileStreamerSendStreamsProperties
    {
        public string SourcePath { get; set; }
    }

    public class GetSourcesEventArgs : EventArgs
    {
        public GetSourcesEventArgs(RpcConnection connection, RpcStreamingGetSourcesRequest request)
        {
            Connection = connection;
            Request = request;
        }

        public RpcConnection Connection { get; }

        public RpcStreamingGetSourcesRequest Request { get; }

        /// <summary>
        /// Created together with the args and has no setter, so handlers add sources to this reply
        /// rather than replace it, and Target returns it.
        /// </summary>
        public RpcStreamingGetSourcesReply Reply { get; } = new RpcStreamingGetSourcesReply();

        public bool IsHandled { get; set; }
    }

    public class SendStreamsEventArgs : EventArgs
    {
        public SendStreamsEventArgs(RpcConnection connection, RpcStreamingSendStreamsRequest request)
        {
            Connection = connection;
            Request = request;
        }

        public RpcConnection Connection { get; }

        public RpcStreamingSendStreamsRequest Request { get; }

        public bool IsHandled { get; set; }
    }

    /// <summary>
    /// Streams between peers: Inbound is the service to add on the serving side, Outbound the
    /// proxy to add on the calling side (both under the same ServiceId).
    /// </summary>
    public class RpcStreamer
    {
        public const string DefaultServiceId = "*RpcStreamer";

        public RpcStreamer(string serviceId)
        {
            // A null serviceId falls back to "*RpcStreamer", so both sides match without
            // configuring one.
            var id = serviceId ?? DefaultServiceId;
            // The initializer replaces the contract-name ServiceId set by the base constructor;
            // the factory makes one Target per connection, bound to this streamer.
            Inbound = new RpcService<IRpcStreamer, Target>(connection => new Target(this, connection)) { m_serviceId = id };
            // Uses the same id as Inbound, so a proxy on one peer reaches the service on the
            // other.
            Outbound = new RpcProxy<IRpcStreamer>() { m_serviceId = id };
        }

        public RpcService Inbound { get; }

        public RpcProxy Outbound { get; }

        public event EventHandler<GetSourcesEventArgs> BeforeGetSources;

        public event EventHandler<SendStreamsEventArgs> BeforeSendStreams;

        /// <summary>
        /// Empty here; a subclass overrides these two to see each read or write count.
        /// </summary>
        protected internal virtual void OnBytesRead(IRpcBytesSourceStream rpcBytesSourceStream, int count)
        {
        }

        protected internal virtual void OnBytesWritten(IRpcBytesTargetStream rpcBytesTargetStream, int count)
        {
        }

        protected internal virtual void OnBeforeGetSources(GetSourcesEventArgs eventArgs)
        {
            // Handlers run synchronously on the calling thread; with no handler the reply stays
            // empty.
            BeforeGetSources?.Invoke(this, eventArgs);
        }

        protected internal virtual Task OnBeforeGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            // Raises the same event as the synchronous path, then completes at once; an override
            // can do asynchronous work instead.
            BeforeGetSources?.Invoke(this, eventArgs);
            return Task.CompletedTask;
        }

        protected internal virtual Task OnBeforeSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            // The method is not async, so a throwing handler throws out of this call directly
            // instead of returning a faulted task.
            BeforeSendStreams?.Invoke(this, eventArgs);
            return Task.CompletedTask;
        }

        private sealed class Target : IRpcStreamer
        {
            private readonly RpcStreamer m_owner;
            private readonly RpcConnection m_connection;

            public Target(RpcStreamer owner, RpcConnection connection)
            {
                m_owner = owner;
                m_connection = connection;
            }

            public RpcStreamingGetSourcesReply GetSources(RpcStreamingGetSourcesRequest request)
            {
                var eventArgs = new GetSourcesEventArgs(m_connection, request);
                m_owner.OnBeforeGetSources(eventArgs);
                // Whatever the handlers put in Reply is the answer sent back to the calling peer.
                return eventArgs.Reply;
            }

            public async Task<RpcStreamingGetSourcesReply> GetSourcesAsync(RpcStreamingGetSourcesRequest request)
            {
                var eventArgs = new GetSourcesEventArgs(m_connection, request);
                await m_owner.OnBeforeGetSourcesAsync(eventArgs).ConfigureAwait(false);
                return eventArgs.Reply;
            }

            /// <summary>
            /// Returns the hook's task directly, so the caller's completion waits on an overriding
            /// OnBeforeSendStreamsAsync.
            /// </summary>
            public Task SendStreamsAsync(RpcStreamingSendStreamsRequest request) => m_owner.OnBeforeSendStreamsAsync(new SendStreamsEventArgs(m_connection, request));
        }
    }
}
