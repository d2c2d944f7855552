/*
 * Describes what a connection serves and what it calls. RpcService subclasses pair a contract type
 * with a per-connection target factory and find operations by name and argument count. RpcProxy
 * subclasses name a contract to call, and RpcChannelProxy turns calls on a contract interface into
 * requests on an RpcConnection. Both services and proxies default their ServiceId to the
 * contract's full type name, so a proxy and a service for the same contract match unless one of
 * them overwrites m_serviceId.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// A service a connection serves: a contract and how to make its target per connection.
    /// </summary>
    public abstract class RpcService
    {
        internal string m_serviceId;
        /// <summary>
        /// Operation lists per contract type, shared by all services and built once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, MethodInfo[]> s_operations = new ConcurrentDictionary<Type, MethodInfo[]>();

        public string ServiceId => m_serviceId;

        public abstract Type ContractType { get; }

        /// <summary>
        /// Another service whose target also serves this contract, or null.
        /// </summary>
        public string AliasServiceId { get; protected set; }

        internal abstract object CreateTarget(RpcConnection connection);

        internal static MethodInfo[] GetOperations(Type contractType)
        {
            // GetMethods on an interface leaves out the methods of the interfaces it extends, so
            // the contract's own methods are joined with those of every inherited interface; for
            // IB : IA this yields IB's methods, then IA's.
            return s_operations.GetOrAdd(contractType, t => new[] { t }.Concat(t.GetInterfaces()).SelectMany(i => i.GetMethods()).ToArray());
        }

        internal MethodInfo FindOperation(string operationId, int argCount)
        {
            // Matches on name and parameter count only. Among overloads with the same count, the
            // first in GetOperations order wins, and no match gives null.
            return GetOperations(ContractType).FirstOrDefault(m => m.Name == operationId && m.GetParameters().Length == argCount);
        }
    }

    public class RpcService<TContract> : RpcService where TContract : class
    {
        protected RpcService()
        {
            // The full type name is the default ServiceId; RpcBytesService and RpcStreamer
            // overwrite it after this runs.
            m_serviceId = typeof(TContract).FullName;
        }

        public RpcService(string aliasServiceId)
            : this()
        {
            AliasServiceId = aliasServiceId;
        }

        public override Type ContractType => typeof(TContract);

        /// <summary>
        /// This level makes no target per connection; the two-parameter subclass supplies one.
        /// </summary>
        internal override object CreateTarget(RpcConnection connection) => null;
    }

    public class RpcService<TContract, TTarget> : RpcService<TContract> where TContract : class where TTarget : class, TContract
    {
        private readonly Func<RpcConnection, TTarget> m_createTarget;

        public RpcService()
        {
            // TTarget needs a public parameterless constructor; otherwise creation fails at the
            // moment a connection asks for the target.
            m_createTarget = connection => Activator.CreateInstance<TTarget>();
        }

        public RpcService(Func<RpcConnection, TTarget> createTarget)
        {
            // The factory receives the connection, so a target can keep it, as RpcStreamer's
            // Target does.
            m_createTarget = createTarget ?? throw new ArgumentNullException(nameof(createTarget));
        }

        internal override object CreateTarget(RpcConnection connection) => m_createTarget(connection);
    }

    /// <summary>
    /// The service that takes bytes streams no target stream waits for.
    /// </summary>
    public class RpcBytesService<TTarget> : RpcService<IRpcBytesReceiver> where TTarget : class, IRpcBytesReceiver
    {
        public RpcBytesService()
        {
            m_serviceId = "*RpcBytes";
        }

        /// <summary>
        /// Passing true also allows a non-public parameterless constructor.
        /// </summary>
        internal override object CreateTarget(RpcConnection connection) => Activator.CreateInstance(typeof(TTarget), true);
    }

    /// <summary>
    /// A service a connection calls.
    /// </summary>
    public class RpcProxy
    {
        internal string m_serviceId;

        public string ServiceId => m_serviceId;

        public virtual Type ContractType => null;
    }

    public class RpcProxy<TContract> : RpcProxy where TContract : class
    {
        public RpcProxy()
        {
            m_serviceId = typeof(TContract).FullName;
        }

        public override Type ContractType => typeof(TContract);
    }

    /// <summary>
    /// The channel object GetChannel hands out: each contract call becomes a request on the
    /// connection. A void method is one-way; Task and Task&lt;T&gt; complete with the reply; any
    /// other return type waits for the reply.
    /// </summary>
    public class RpcChannelProxy : DispatchProxy, IRpcProxy
    {
        /// <summary>
        /// CastAsync is looked up once, and Invoke closes it over each Task&lt;T&gt; result type.
        /// </summary>
        private static readonly MethodInfo s_castMethod = typeof(RpcChannelProxy).GetMethod(nameof(CastAsync), BindingFlags.NonPublic | BindingFlags.Static);
        private string m_serviceId;

        public RpcConnection Connection { get; private set; }

        internal static TContract Create<TContract>(RpcConnection connection, string serviceId) where TContract : class
        {
            // DispatchProxy.Create returns the generated type as TContract; that type derives from
            // RpcChannelProxy, so the cast through object reaches the fields to set.
            var proxy = Create<TContract, RpcChannelProxy>();
            var channel = (RpcChannelProxy)(object)proxy;
            channel.Connection = connection;
            channel.m_serviceId = serviceId;
            return proxy;
        }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // Any member declared on IRpcProxy returns the connection, which lets a caller holding
            // only the contract reach it.
            if (targetMethod.DeclaringType == typeof(IRpcProxy))
            {
                return Connection;
            }
            var returnType = targetMethod.ReturnType;
            if (returnType == typeof(void))
            {
                // Void methods send one-way and return at once, without awaiting a reply.
                Connection.SendOneWay(m_serviceId, targetMethod.Name, args);
                return null;
            }
            var call = Connection.InvokeAsync(m_serviceId, targetMethod.Name, args);
            if (returnType == typeof(Task))
            {
                return call;
            }
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // T is known only at run time, so CastAsync<T> is built by reflection; e.g.
                // Task<int> runs CastAsync<int>, which converts the reply with the owner's
                // EncodersFactory.
                return s_castMethod.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, new object[] { Connection, call });
            }
            try
            {
                // Any other return type blocks the calling thread until the reply arrives, then
                // converts the reply to that type.
                return Connection.Owner.EncodersFactory.ConvertTo(call.ConfigureAwait(false).GetAwaiter().GetResult(), returnType);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
            {
                // An AggregateException wrapping a single error is rethrown as that inner error,
                // so callers see the failure's own type.
                throw ex.InnerException;
            }
        }

        private static async Task<T> CastAsync<T>(RpcConnection connection, Task<object> call)
        {
            return (T)connection.Owner.EncodersFactory.ConvertTo(await call.ConfigureAwait(false), typeof(T));
        }
    }
}
