using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc.Serialization
{
    /// <summary>
    /// Encodes an RpcItem as JSON (type names kept for object slots): a text frame when
    /// useJsonEncoding, otherwise a binary frame of the UTF-8 JSON, deflated unless
    /// compressionLevel is NoCompression. A type name read from a peer resolves only to a known
    /// type (see KnownTypesBinder).
    /// </summary>
    public class RpcEncodersFactory
    {
        private readonly JsonSerializerSettings m_settings;
        private readonly JsonSerializer m_serializer;

        public RpcEncodersFactory(bool useJsonEncoding, CompressionLevel compressionLevel)
            : this(useJsonEncoding, compressionLevel, null)
        {
        }

        /// <summary>
        /// With options, their services' parameter types and known-type lists are known types too.
        /// </summary>
        public RpcEncodersFactory(bool useJsonEncoding, CompressionLevel compressionLevel, RpcOptions options)
        {
            UseJsonEncoding = useJsonEncoding;
            CompressionLevel = compressionLevel;
            m_settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new KnownTypesBinder(options),
                Converters = { new DynamicPropertiesConverter(), new SequenceConverter() }
            };
            m_serializer = JsonSerializer.Create(m_settings);
        }

        public bool UseJsonEncoding { get; }

        public CompressionLevel CompressionLevel { get; }

        public byte[] Encode(RpcItem item, out bool isText)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item, m_settings));
            isText = UseJsonEncoding;
            if (UseJsonEncoding || CompressionLevel == CompressionLevel.NoCompression)
            {
                return bytes;
            }
            using (var output = new MemoryStream())
            {
                using (var deflate = new DeflateStream(output, CompressionLevel, true))
                {
                    deflate.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        public RpcItem Decode(byte[] bytes, int count, bool isText)
        {
            if (!isText && CompressionLevel != CompressionLevel.NoCompression)
            {
                using (var input = new DeflateStream(new MemoryStream(bytes, 0, count), CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    bytes = output.ToArray();
                    count = bytes.Length;
                }
            }
            return JsonConvert.DeserializeObject<RpcItem>(Encoding.UTF8.GetString(bytes, 0, count), m_settings);
        }

        /// <summary>
        /// The value as the given type: as is when it fits, else converted (a JSON number read as
        /// long to int, a string to TimeSpan, a JSON object to its class).
        /// </summary>
        public object ConvertTo(object value, Type type)
        {
            if (type == typeof(void) || value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            var token = value as JToken ?? JToken.FromObject(value, m_serializer);
            return token.ToObject(type, m_serializer);
        }

        /// <summary>
        /// Resolves type names only to the library's own types, plain .NET values (primitives,
        /// enums, string, Uri, System structs), generic collections and arrays of known types, the
        /// parameter and return types of the options' services and proxies, and the options' known
        /// types. Any other name is refused before its type is built.
        /// </summary>
        private sealed class KnownTypesBinder : DefaultSerializationBinder
        {
            private static readonly Assembly[] s_frameworkAssemblies = { typeof(object).Assembly, typeof(Uri).Assembly, typeof(HashSet<>).Assembly };
            private readonly RpcOptions m_options;
            private Tuple<RpcService[], RpcProxy[], HashSet<Type>> m_serviceTypes;

            public KnownTypesBinder(RpcOptions options)
            {
                m_options = options;
            }

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                if (!IsKnown(type))
                {
                    throw new JsonSerializationException("The type '" + type.AssemblyQualifiedName + "' is not a known type.");
                }
                return type;
            }

            private bool IsKnown(Type type)
            {
                if (IsListed(type))
                {
                    return true;
                }
                if (type.IsArray)
                {
                    return IsKnown(type.GetElementType());
                }
                if (type.IsGenericType && !type.IsGenericTypeDefinition)
                {
                    return IsKnown(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsKnown);
                }
                return type.Assembly == typeof(RpcItem).Assembly
                    || (s_frameworkAssemblies.Contains(type.Assembly)
                        && (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Uri) || (type.IsValueType && type.Namespace == "System") || type.Namespace == "System.Collections.Generic"));
            }

            private bool IsListed(Type type)
            {
                var options = m_options;
                if (options == null)
                {
                    return false;
                }
                if (options.EncoderKnownTypes.Contains(type) || options.DecoderKnownTypes.Contains(type))
                {
                    return true;
                }
                return ServiceTypes(options).Contains(type);
            }

            /// <summary>
            /// The parameter and return types (and a Task's result type) of the options' services and
            /// proxies, worked out again only when the options' service or proxy list is replaced.
            /// </summary>
            private HashSet<Type> ServiceTypes(RpcOptions options)
            {
                var inbound = options.Inbound;
                var outbound = options.Outbound;
                var cached = m_serviceTypes;
                if (cached != null && cached.Item1 == inbound && cached.Item2 == outbound)
                {
                    return cached.Item3;
                }
                var types = new HashSet<Type>(inbound.Select(s => s.ContractType).Concat(outbound.Select(p => p.ContractType)).Where(t => t != null)
                    .SelectMany(RpcService.GetOperations)
                    .SelectMany(m => m.GetParameters().Select(p => p.ParameterType).Concat(new[] { m.ReturnType }))
                    .SelectMany(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Task<>) ? new[] { t, t.GetGenericArguments()[0] } : new[] { t }));
                m_serviceTypes = Tuple.Create(inbound, outbound, types);
                return types;
            }
        }

        /// <summary>
        /// Writes a LINQ sequence (a Select result and the like) as a plain array, which the peer
        /// reads into the declared collection type, instead of naming the iterator's private type.
        /// </summary>
        private sealed class SequenceConverter : JsonConverter
        {
            public override bool CanRead => false;

            public override bool CanConvert(Type objectType) => objectType.Namespace == "System.Linq" && typeof(IEnumerable).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var elementType = value.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0] ?? typeof(object);
                writer.WriteStartArray();
                foreach (var element in (IEnumerable)value)
                {
                    serializer.Serialize(writer, element, elementType);
                }
                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) => throw new NotSupportedException();
        }

        private sealed class DynamicPropertiesConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(DynamicProperties);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                serializer.Serialize(writer, (Dictionary<string, object>)(DynamicProperties)value);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return (DynamicProperties)serializer.Deserialize<Dictionary<string, object>>(reader);
            }
        }
    }
}
