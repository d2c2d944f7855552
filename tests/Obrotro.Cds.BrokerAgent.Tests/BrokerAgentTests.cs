/*
 * Checks the JSON contract of the broker agent types with Newtonsoft.Json: property names come out
 * in camel case, unset members are written out as null or false, not left out, and values survive
 * a round trip. It also checks the placeholder used when a browser name is missing.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Obrotro.Cds.BrokerAgent;
using Xunit;

namespace Obrotro.Cds.BrokerAgent.Tests
{
    public class BrokerAgentTests
    {
        /// <summary>
        /// PreviousSignature is never set, so it is expected as an explicit JSON null and reads
        /// back as null.
        /// </summary>
        [Fact]
        public void SignedKeyRoundTripsWithCamelCaseNames()
        {
            var signed = new SignedJwkPublicKey
            {
                Key = new JwkPublicKey { Kty = "RSA", Kid = "k1", N = "AQAB-n", E = "AQAB" },
                Signature = new JwkSignature { SigningEntity = "broker", Date = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Alg = "RS256", Kid = "s1", Value = "sig" }
            };
            string json = JsonConvert.SerializeObject(signed);
            JObject parsed = JObject.Parse(json);
            Assert.Equal("RSA", (string)parsed["key"]["kty"]);
            Assert.Equal("broker", (string)parsed["signature"]["signingEntity"]);
            Assert.Equal(JTokenType.Null, parsed["previousSignature"].Type);

            var back = JsonConvert.DeserializeObject<SignedJwkPublicKey>(json);
            Assert.Equal("AQAB-n", back.Key.N);
            // The date is made as UTC, so an equal value after the round trip means neither its
            // kind nor its time shifted.
            Assert.Equal(signed.Signature.Date, back.Signature.Date);
            Assert.Null(back.PreviousSignature);
        }

        /// <summary>
        /// Only the screen-capture flag is in the input; the keyboard-logging flag must default to
        /// false and still be written when serialized.
        /// </summary>
        [Fact]
        public void AppProtectionFlagsReadFromCamelCaseAndDefaultToFalse()
        {
            var data = JsonConvert.DeserializeObject<AppProtectionData>("{\"policyInfo\":{\"antiScreenCaptureEnabled\":true}}");
            Assert.True(data.PolicyInfo.AntiScreenCaptureEnabled);
            Assert.False(data.PolicyInfo.AntiKeyboardLoggingEnabled);
            Assert.Contains("\"antiKeyboardLoggingEnabled\":false", JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Null and empty names both give the same placeholder, while any other name is kept
        /// unchanged.
        /// </summary>
        [Fact]
        public void TraceBrowserNameFallsBackToPlaceholder()
        {
            Assert.Equal("Edge", AgentTraceSupportMethods.TraceBrowserName("Edge"));
            Assert.Equal("<NO BROWSER NAME>", AgentTraceSupportMethods.TraceBrowserName(null));
            Assert.Equal("<NO BROWSER NAME>", AgentTraceSupportMethods.TraceBrowserName(""));
        }
    }
}
