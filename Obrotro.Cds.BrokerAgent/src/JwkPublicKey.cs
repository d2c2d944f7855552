using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Obrotro.Cds.BrokerAgent
{
    /// <summary>
    /// The public half of an RSA JSON Web Key, serialized with camelCase names.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JwkPublicKey
    {
        public string Kty { get; set; }

        public string Kid { get; set; }

        public string Alg { get; set; }

        public string Use { get; set; }

        public string N { get; set; }

        public string E { get; set; }
    }
}
