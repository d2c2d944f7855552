/*
 * Data contracts for the trace capture service's provider configuration and for the event
 * forwarding settings. Order fixes the sequence in which members are written, and EmitDefaultValue
 * = false leaves out null or default members, so a saved file holds only the values that were set.
 * Each TraceProviderSetting turns capture on or off for one provider. It carries a CdfFilter of
 * classes and a level, with optional separate filters for Splunk.
 */
using System.Runtime.Serialization;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// TraceProviders.json / TraceProviders.new.json. A member missing from the file stays null.
    /// </summary>
    [DataContract]
    public sealed class CdfCaptureConfig
    {
        /// <summary>
        /// NeedRegGuids is not a parameter, so configs built here leave it null until the property
        /// is set.
        /// </summary>
        public CdfCaptureConfig(string version, bool? splunkEnabled, string splunkVersion, string splunkPropertiesWrapper, string[] splunkPropertiesWrapperExclude,
            string[] splunkExcludedProperties, bool? splunkEmbedJsonAlways, bool? useCcAgentLogger, bool? dockerEtwEnabled, TraceProviderSetting[] providers)
        {
            Version = version;
            SplunkEnabled = splunkEnabled;
            SplunkVersion = splunkVersion;
            SplunkPropertiesWrapper = splunkPropertiesWrapper;
            SplunkPropertiesWrapperExclude = splunkPropertiesWrapperExclude;
            SplunkExcludedProperties = splunkExcludedProperties;
            SplunkEmbedJsonAlways = splunkEmbedJsonAlways;
            UseCcAgentLogger = useCcAgentLogger;
            DockerEtwEnabled = dockerEtwEnabled;
            Providers = providers;
        }

        [DataMember(EmitDefaultValue = false, Order = 0)] public string Version { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 1)] public bool? NeedRegGuids { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 2)] public bool? SplunkEnabled { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 3)] public string SplunkVersion { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 4)] public string SplunkPropertiesWrapper { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 5)] public string[] SplunkPropertiesWrapperExclude { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 6)] public string[] SplunkExcludedProperties { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 7)] public bool? SplunkEmbedJsonAlways { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 8)] public bool? UseCcAgentLogger { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 9)] public bool? DockerEtwEnabled { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 10)] public TraceProviderSetting[] Providers { get; set; }
    }

    [DataContract]
    public sealed class TraceProviderSetting
    {
        /// <summary>
        /// Name and Capture lack EmitDefaultValue = false, so they are always written, even as null
        /// or false.
        /// </summary>
        [DataMember(Order = 0)] public string Name { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 1)] public string Guid { get; set; }
        [DataMember(Order = 2)] public bool Capture { get; set; }
        /// <summary>
        /// The initializer only runs for objects built in code; deserialization skips initializers,
        /// which is why OnDeserializing sets the same default.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 3)] public CdfFilter CaptureFilter { get; set; } = new CdfFilter();
        [DataMember(EmitDefaultValue = false, Order = 4)] public CdfFilter SplunkFilter { get; set; }
        [DataMember(EmitDefaultValue = false, Order = 5)] public CdfFilter SplunkEventFilter { get; set; }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Runs before members are read. An entry without CaptureFilter keeps this pass-all
            // filter, an entry with one overwrites it, and SplunkFilter and SplunkEventFilter stay
            // null when absent.
            CaptureFilter = new CdfFilter();
        }
    }

    /// <summary>
    /// Classes (flags) and the highest level that pass; by default everything passes.
    /// </summary>
    [DataContract]
    public sealed class CdfFilter
    {
        public CdfFilter()
            : this(CdfClass.All, 255)
        {
        }

        public CdfFilter(CdfClass cdfClass, int level)
        {
            Class = cdfClass;
            Level = level;
        }

        /// <summary>
        /// Public fields are serialized too; deserialization runs neither constructor, so an absent
        /// Class or Level reads as zero.
        /// </summary>
        [DataMember(Order = 0)] public CdfClass Class;
        [DataMember(Order = 1)] public int Level;
    }

    /// <summary>
    /// Splunk and Grafana Loki settings as the cloud stores them (DataStore "splunk" node,
    /// protected registry value SplunkConfig).
    /// </summary>
    [DataContract]
    public sealed class EventConfig
    {
        /// <summary>
        /// Name sets the camel-case member names used on the wire; null strings are not written.
        /// </summary>
        [DataMember(Name = "index", EmitDefaultValue = false)] public string Index { get; set; }
        [DataMember(Name = "token", EmitDefaultValue = false)] public string Token { get; set; }
        [DataMember(Name = "host", EmitDefaultValue = false)] public string Host { get; set; }
        [DataMember(Name = "grafanaLokiToken", EmitDefaultValue = false)] public string GrafanaLokiToken { get; set; }
        [DataMember(Name = "grafanaLokiTenantId", EmitDefaultValue = false)] public string GrafanaLokiTenantId { get; set; }
        [DataMember(Name = "grafanaLokiHost", EmitDefaultValue = false)] public string GrafanaLokiHost { get; set; }
        [DataMember(Name = "grafanaLokiGeo", EmitDefaultValue = false)] public string GrafanaLokiGeo { get; set; }
        /// <summary>
        /// For this bool, EmitDefaultValue = false means false is not written, and an absent member
        /// reads as false.
        /// </summary>
        [DataMember(Name = "grafanaLokiForwardingConnector", EmitDefaultValue = false)] public bool GrafanaLokiForwardingConnector { get; set; }
    }

    [DataContract]
    public sealed class AzureConfig
    {
        [DataMember(EmitDefaultValue = false)] public string sasToken { get; set; }
    }
}
