using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Networking.WebSocket.Rpc.Serialization
{
    /// <summary>
    /// Encodes an RpcItem as JSON (type names kept for object slots): a text frame when
    /// useJsonEncoding, otherwise a binary frame of the UTF-8 JSON, deflated unless
    /// compressionLevel is NoCompression.
    /// </summary>
    public class RpcEncodersFactory
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Converters = { new DynamicPropertiesConverter() }
        };

        private static readonly JsonSerializer s_serializer = JsonSerializer.Create(Settings);

        public RpcEncodersFactory(bool useJsonEncoding, CompressionLevel compressionLevel)
        {
            UseJsonEncoding = useJsonEncoding;
            CompressionLevel = compressionLevel;
        }

        public bool UseJsonEncoding { get; }

        public CompressionLevel CompressionLevel { get; }

        public byte[] Encode(RpcItem item, out bool isText)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(item, Settings));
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
            return JsonConvert.DeserializeObject<RpcItem>(Encoding.UTF8.GetString(bytes, 0, count), Settings);
        }

        /// <summary>
        /// The value as the given type: as is when it fits, else converted (a JSON number read as
        /// long to int, a string to TimeSpan, a JSON object to its class).
        /// </summary>
        public static object ConvertTo(object value, Type type)
        {
            if (type == typeof(void) || value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            var token = value as JToken ?? JToken.FromObject(value, s_serializer);
            return token.ToObject(type, s_serializer);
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
