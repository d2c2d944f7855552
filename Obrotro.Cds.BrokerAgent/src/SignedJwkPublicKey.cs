/*
 * Models a signed public key for Newtonsoft.Json using camel-case names: the key, its current
 * signature and a previous signature, each with signer, date, algorithm, key id and value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Obrotro.Cds.BrokerAgent
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class SignedJwkPublicKey
    {
        public JwkPublicKey Key { get; set; }

        public JwkSignature Signature { get; set; }

        public JwkSignature PreviousSignature { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class JwkSignature
    {
        public string SigningEntity { get; set; }

        public System.DateTime Date { get; set; }

        /// <summary>
        /// The camel-case strategy serializes these as alg and kid.
        /// </summary>
        public string Alg { get; set; }

        public string Kid { get; set; }

        public string Value { get; set; }
    }
}
