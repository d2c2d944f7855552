using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// These helpers belong to Obrotro.Networking.WebSocket's namespace (Obrotro.Networking.WebSocket.Core), which
// TraceProvidersInfo imports; this assembly does not reference that library, so the ones it calls live here.
namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Name-based GUIDs as ETW derives an EventSource's provider GUID from its name: SHA-1 over
    /// the namespace bytes and the upper-cased name in UTF-16BE, then the version 5 bits.
    /// </summary>
    public static class Rfc4122
    {
        private static readonly byte[] EventSourceNamespace = { 0x48, 0x2C, 0x2D, 0xB2, 0xC3, 0x90, 0x47, 0xC8, 0x87, 0xF8, 0x1A, 0x15, 0xBF, 0xC1, 0x30, 0xFB };

        public static Guid GenerateGuidFromName(string name)
        {
            byte[] hash;
            using (var sha1 = SHA1.Create())
            {
                var bytes = EventSourceNamespace.Concat(Encoding.BigEndianUnicode.GetBytes(name.ToUpperInvariant())).ToArray();
                hash = sha1.ComputeHash(bytes);
            }
            var guid = new byte[16];
            Array.Copy(hash, guid, 16);
            guid[7] = (byte)((guid[7] & 0x0F) | 0x50);
            return new Guid(guid);
        }
    }

    public static class JsonTextFormatter
    {
        /// <summary>
        /// The JSON re-indented by indent spaces.
        /// </summary>
        public static string Format(string json, int indent)
        {
            using (var text = new System.IO.StringWriter())
            using (var writer = new JsonTextWriter(text) { Formatting = Formatting.Indented, Indentation = indent })
            {
                JToken.Parse(json).WriteTo(writer);
                writer.Flush();
                return text.ToString();
            }
        }
    }

    public static class Enumerable2
    {
        public static T[] EnumerableToVector<T>(IEnumerable<T> items) => items?.ToArray();
    }
}
