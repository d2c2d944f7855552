/*
 * Models app protection settings for JSON through Newtonsoft.Json, where the camel-case strategy
 * maps members to names such as policyInfo and antiKeyboardLoggingEnabled.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Obrotro.Cds.BrokerAgent
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class AppProtectionData
    {
        /// <summary>
        /// Stays null when the JSON has no policyInfo, so callers must check it before reading the
        /// flags.
        /// </summary>
        public PolicyInfo PolicyInfo { get; set; }
    }
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PolicyInfo
    {
        public bool AntiKeyboardLoggingEnabled { get; set; }
        public bool AntiScreenCaptureEnabled { get; set; }
    }
}
