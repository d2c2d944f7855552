/*
 * Configuration for an RPC endpoint, plus the pools that run dispatched work. RpcOptions gathers
 * services, proxies, inspectors and known types. Services and proxies are merged by ServiceId,
 * while the known-type lists only grow. CreateDefaultEncodersFactory passes the options object
 * itself to the factory. RpcDispatchThreadPool is a single queueing entry point with three forms:
 * two of them simply hand work to Task.Run, and a bounded one limits concurrency with a semaphore
 * and is shared by reference counting.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Rpc.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Services, proxies, encoders, pools and inspectors of an RpcClient or RpcServer; read by
    /// reference, so changes after the client is created still count.
    /// </summary>
    public class RpcOptions : IHaveRpcRequestReplyInspectors
    {
        /// <summary>
        /// Internal so internal code can read the flag directly; the SendMultipleAcks property
        /// reads and writes this same field.
        /// </summary>
        internal bool m_sendMultipleAcks;
        /// <summary>
        /// These lists only grow: they are exposed as IReadOnlyList and have no remove path.
        /// </summary>
        private readonly List<Type> m_encoderKnownTypes = new List<Type>();
        private readonly List<Type> m_decoderKnownTypes = new List<Type>();

        public RpcService[] Inbound { get; set; } = Array.Empty<RpcService>();

        public RpcProxy[] Outbound { get; set; } = Array.Empty<RpcProxy>();

        public RpcEncodersFactory EncodersFactory { get; set; }

        public RpcDispatchThreadPool DispatchThreadPool { get; set; }

        public RpcDispatchThreadPool SendQueueThreadPool { get; set; }

        public RpcDispatchThreadPool StreamingQueueThreadPool { get; set; }

        public int MaxMessageSize { get; set; }

        public bool BytesEnabled { get; set; }

        public RpcService BytesService { get; set; }

        public int MaxBatchSize { get; set; }

        public int MaxPendingAcks { get; set; }

        public bool SendMultipleAcks
        {
            get => m_sendMultipleAcks;
            set => m_sendMultipleAcks = value;
        }

        public bool DumpSerialization { get; set; }

        public bool PassThroughKnownExceptions { get; set; }

        public IRpcRequestOutInspector RequestOutInspector { get; set; }

        public IRpcRequestInInspector RequestInInspector { get; set; }

        public IRpcReplyOutInspector ReplyOutInspector { get; set; }

        public IRpcReplyInInspector ReplyInInspector { get; set; }

        public IReadOnlyList<Type> EncoderKnownTypes => m_encoderKnownTypes;

        public IReadOnlyList<Type> DecoderKnownTypes => m_decoderKnownTypes;

        /// <summary>
        /// Adds services; one with the same ServiceId replaces the earlier one.
        /// </summary>
        public void AddServices(params RpcService[] services)
        {
            // Existing services keep their order minus any whose ServiceId reappears, and the new
            // ones are appended in argument order. For example, Inbound A,B plus AddServices(B2,C)
            // gives A,B2,C. Two arguments sharing an id are both kept.
            Inbound = Inbound.Where(s => services.All(n => n.ServiceId != s.ServiceId)).Concat(services).ToArray();
        }

        public void AddProxies(params RpcProxy[] proxies)
        {
            // Same merge as AddServices, keyed on ServiceId: for example, Outbound P,Q plus
            // AddProxies(Q2) gives P,Q2.
            Outbound = Outbound.Where(s => proxies.All(n => n.ServiceId != s.ServiceId)).Concat(proxies).ToArray();
        }

        /// <summary>
        /// AddRange does no de-duplication, so adding a type twice lists it twice.
        /// </summary>
        public void AddEncoderKnownTypes(params Type[] knownTypes) => m_encoderKnownTypes.AddRange(knownTypes);

        public void AddDecoderKnownTypes(params Type[] knownTypes) => m_decoderKnownTypes.AddRange(knownTypes);

        /// <summary>
        /// Passes this options object to the new factory, which replaces any EncodersFactory set
        /// earlier.
        /// </summary>
        public void CreateDefaultEncodersFactory(bool useJsonEncoding, CompressionLevel compressionLevel)
        {
            EncodersFactory = new RpcEncodersFactory(useJsonEncoding, compressionLevel, this);
        }
    }

    /// <summary>
    /// Where dispatched calls and sends run.
    /// </summary>
    public abstract class RpcDispatchThreadPool
    {
        /// <summary>
        /// Returns void, so callers cannot await the work item's completion or see its exceptions
        /// through this call.
        /// </summary>
        public abstract void QueueWorkItem(Func<Task> work);
    }

    public sealed class StaticClrDispatchThreadPool : RpcDispatchThreadPool
    {
        /// <summary>
        /// A single shared instance, so every user of it queues onto the same unbounded CLR pool.
        /// </summary>
        public static readonly StaticClrDispatchThreadPool Instance = new StaticClrDispatchThreadPool();

        public override void QueueWorkItem(Func<Task> work) => Task.Run(work);
    }

    public sealed class DefaultUnbondedDispatchThreadPool : RpcDispatchThreadPool
    {
        private static readonly DefaultUnbondedDispatchThreadPool s_instance = new DefaultUnbondedDispatchThreadPool();

        public static DefaultUnbondedDispatchThreadPool GetInstance() => s_instance;

        /// <summary>
        /// GetInstance always returns the same static instance, and each work item is started with
        /// Task.Run without any limit.
        /// </summary>
        public override void QueueWorkItem(Func<Task> work) => Task.Run(work);
    }

    /// <summary>
    /// Runs at most maxConcurrency work items at once.
    /// </summary>
    public sealed class DefaultBondedDispatchThreadPool : RpcDispatchThreadPool, IRefCountedDisposable
    {
        private readonly SemaphoreSlim m_semaphore;
        /// <summary>
        /// Starts at 1 to count the creator's own reference.
        /// </summary>
        private int m_refCount = 1;

        private DefaultBondedDispatchThreadPool(int maxConcurrency)
        {
            m_semaphore = new SemaphoreSlim(maxConcurrency);
        }

        /// <summary>
        /// Each call builds a new pool with its own semaphore and a reference count of 1, so
        /// separate calls share no concurrency limit.
        /// </summary>
        public static DefaultBondedDispatchThreadPool GetInstance(int maxConcurrency, TimeSpan maxThreadIdleTime) => new DefaultBondedDispatchThreadPool(maxConcurrency);

        public override void QueueWorkItem(Func<Task> work)
        {
            // Each item starts at once and then waits asynchronously for a slot. For example, with
            // maxConcurrency 2 and five items queued, three wait until a running item finishes.
            Task.Run(async () =>
            {
                await m_semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    await work().ConfigureAwait(false);
                }
                finally
                {
                    // Released in finally, so a work item that throws still frees its slot.
                    m_semaphore.Release();
                }
            });
        }

        /// <summary>
        /// Every AddRef must be paired with one Dispose, or the semaphore is never disposed.
        /// </summary>
        public void AddRef() => Interlocked.Increment(ref m_refCount);

        public void Dispose()
        {
            // The semaphore is disposed only when the count reaches zero. For example, creation
            // (1), AddRef (2), Dispose (1), Dispose (0) disposes it.
            if (Interlocked.Decrement(ref m_refCount) == 0)
            {
                m_semaphore.Dispose();
            }
        }
    }
}
