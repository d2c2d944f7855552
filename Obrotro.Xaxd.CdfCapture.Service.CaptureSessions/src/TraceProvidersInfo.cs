/*
 * Builds the capture configuration once, at construction. It loads TraceProviders.json from beside
 * the entry assembly and lays TraceProviders.new.json over it. It then finds a GUID for each named
 * provider and produces the providers to enable, plus optional Splunk filters keyed by provider
 * name. A file that is missing, empty or unreadable falls back to defaults, and the error is
 * logged rather than thrown. A provider's GUID comes from its setting, then from the trace-module
 * registry, then from a GUID derived from its name. When NeedRegGuids is unset or true, the
 * resolved settings are written back to TraceProviders.json after the old file is backed up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using System.IO;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Holds the results in readonly fields. A single static read in the constructor fills them,
    /// and this class never reassigns them afterwards.
    /// </summary>
    sealed class TraceProvidersInfo
    {
        public readonly CdfCaptureConfig CdfCaptureConfig;
        private readonly TraceModule _traceModule;

        /// <summary>
        /// Maps a provider name to its Splunk filter. Entries exist only for captured providers,
        /// and only when SplunkEnabled is true and the filter is not null. Keys compare ordinally,
        /// so names are case-sensitive.
        /// </summary>
        public readonly Dictionary<string, CdfFilter> SplunkFiltersByName;
        public readonly Dictionary<string, CdfFilter> SplunkEventFiltersByName;
        /// <summary>
        /// Maps a provider name to the GUID, class and level to enable, in the form
        /// EtwCapture.Start accepts.
        /// </summary>
        public readonly Dictionary<string, TraceProviderInfo> TraceProviderInfosByName;

        public TraceProvidersInfo(TraceModule traceModule)
        {
            _traceModule = traceModule ?? throw new ArgumentNullException("traceModule");
            // The out parameters let the static reader assign the readonly fields from inside the
            // constructor.
            CdfCaptureConfig = ReadTraceProvidersJson(_traceModule, out SplunkFiltersByName, out SplunkEventFiltersByName, out TraceProviderInfosByName);
        }

        private static CdfCaptureConfig ReadTraceProvidersJson(TraceModule traceModule, out Dictionary<string, CdfFilter> outSplunkFiltersByName, out Dictionary<string, CdfFilter> outSplunkEventFiltersByName, out Dictionary<string, TraceProviderInfo> outTraceProviderInfosByName)
        {
            var splunkFiltersByName = new Dictionary<string, CdfFilter>(StringComparer.Ordinal);
            var splunkEventFiltersByName = new Dictionary<string, CdfFilter>(StringComparer.Ordinal);
            // One serializer is reused to read both files and to write the merged result back.
            var serializer = new DataContractJsonSerializer(typeof(CdfCaptureConfig));
            // The path is resolved beside the entry assembly, not the working directory. This same
            // file is the one rewritten at the end.
            var fileInfo = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TraceProviders.json"));
            CdfCaptureConfig cdfCaptureConfig = null;
            if (fileInfo.Exists)
            {
                try
                {
                    using (var fileStream = File.OpenRead(fileInfo.FullName))
                    {
                        // A zero-length file leaves the config null, so it gets the defaults below
                        // instead of going to the deserializer.
                        if (fileStream.Length > 0)
                            cdfCaptureConfig = (CdfCaptureConfig)serializer.ReadObject(fileStream);
                    }
                }
                catch (Exception ex)
                {
                    // Read errors are logged, not rethrown, so a malformed file falls back to the
                    // default configuration.
                    traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to read/deserialize '{0}'. Error: {1}.", fileInfo.FullName, ex);
                }
            }
            // This branch is reached alike for a missing, an empty or an unparseable base file.
            if (cdfCaptureConfig == null)
            {
                // does not exist, create default CdfCaptureConfig
                cdfCaptureConfig = new CdfCaptureConfig("1.0", false, null, null, null, null, false, true, false, null);
            }

            // Apply settings from TraceProviders.new.json on top of TraceProviders.json
            var newProvidersByName = new Dictionary<string, TraceProviderSetting>(StringComparer.Ordinal);
            // The overrides file is optional. Unlike the base file, its zero length is checked
            // through FileInfo before it is opened.
            var fileInfoNew = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "TraceProviders.new.json"));
            if (fileInfoNew.Exists && fileInfoNew.Length > 0)
            {
                try
                {
                    CdfCaptureConfig cdfCaptureConfigOverrides = null;
                    using (var fileStream = File.OpenRead(fileInfoNew.FullName))
                    {
                        cdfCaptureConfigOverrides = (CdfCaptureConfig)serializer.ReadObject(fileStream);
                    }

                    // Override scalar settings from TraceProviders.new.json
                    if (cdfCaptureConfigOverrides.Version != null)
                        cdfCaptureConfig.Version = cdfCaptureConfigOverrides.Version;
                    // Each scalar override applies only when present. A null in the overrides file
                    // keeps the base value.
                    if (cdfCaptureConfigOverrides.SplunkEnabled != null)
                        cdfCaptureConfig.SplunkEnabled = cdfCaptureConfigOverrides.SplunkEnabled;
                    if (cdfCaptureConfigOverrides.UseCcAgentLogger != null)
                        cdfCaptureConfig.UseCcAgentLogger = cdfCaptureConfigOverrides.UseCcAgentLogger;
                    if (cdfCaptureConfigOverrides.DockerEtwEnabled != null)
                        cdfCaptureConfig.DockerEtwEnabled = cdfCaptureConfigOverrides.DockerEtwEnabled;

                    // Override providers from the Providers array
                    if (cdfCaptureConfigOverrides.Providers != null)
                    {
                        // Override entries go into the map first, so for a name found in both
                        // files the override wins. Within the overrides file the first entry for a
                        // name is kept, and unnamed entries are dropped.
                        foreach (var provSetting in cdfCaptureConfigOverrides.Providers)
                        {
                            if (provSetting.Name != null && !newProvidersByName.ContainsKey(provSetting.Name))
                                newProvidersByName.Add(provSetting.Name, provSetting);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and reading continues with the configuration as changed so
                    // far.
                    traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to apply '{0}'. Error: {1}.", fileInfoNew.FullName, ex);
                }
            }

            // Merge all providers: new overrides + base Providers
            if (cdfCaptureConfig.Providers != null)
            {
                // Base entries are added only for names not already taken. Example: overrides name
                // B and C and the base names A and B, so the map ends with B and C from the
                // overrides plus A from the base.
                foreach (var provSetting in cdfCaptureConfig.Providers)
                {
                    if (provSetting.Name != null && !newProvidersByName.ContainsKey(provSetting.Name))
                        newProvidersByName.Add(provSetting.Name, provSetting);
                }
            }

            var traceProviderInfosByName = new Dictionary<string, TraceProviderInfo>(StringComparer.Ordinal);

            // Read from the registry, because we need GUIDs for providers that were given names only.
            // Only do it if the json file asks for it, or if we don't have any providers at all.
            IDictionary<string, string> allTraceModulesFromRegistry = null;
            // NeedRegGuids counts as true when absent, so such a file triggers the registry read.
            // With no named providers at all, the registry is read anyway for the fallback branch
            // below.
            if (cdfCaptureConfig.NeedRegGuids.GetValueOrDefault(true) || newProvidersByName.Count == 0)
            {
                try
                {
                    allTraceModulesFromRegistry = Obrotro.Diagnostics.Tracing.CdfCapture.GetAllTraceModulesFromRegistry();
                }
                catch (Exception ex)
                {
                    // A null registry map then sends every unresolved name to the name-derived
                    // GUID.
                    traceModule.TraceError("Failed to read trace modules from registry. Error: {0}", ex);
                    // Don't throw
                }
            }

            // Capture all Docker ETW events
            if (cdfCaptureConfig.DockerEtwEnabled.GetValueOrDefault(false))
            {
                // Uses the indexer rather than Add, and enables Docker events for all classes at
                // level 255.
                traceProviderInfosByName["DockerEtw"] = new TraceProviderInfo(TraceEvents.DockerTraceEvent.ProviderGuid, CdfClass.All, 255);
            }

            // If we have providers in a json file(s), get their GUIDs, then the filters to capture
            if (newProvidersByName.Count > 0)
            {
                var splunkEnabled = cdfCaptureConfig.SplunkEnabled;
                foreach (var provSetting in newProvidersByName.Values)
                {
                    // Get the GUID
                    if (provSetting.Guid != null)
                    {
                        // An unparsable GUID string is cleared, so the block below treats this
                        // setting as name-only.
                        if (!Guid.TryParse(provSetting.Guid, out Guid guid))
                        {
                            provSetting.Guid = null; // Clear it. Maybe we'll be able to get it from the registry later.
                        }
                        else if (provSetting.Capture)
                        {
                            // The caller provided the GUID. Add to TraceProviderInfosByName. Don't need to check the registry.
                            traceProviderInfosByName.Add(provSetting.Name, new TraceProviderInfo(guid, provSetting.CaptureFilter.Class, provSetting.CaptureFilter.Level));
                        }
                    }
                    // Also reached right after an invalid GUID was cleared. A setting with a valid
                    // GUID but Capture false skips both blocks and is not enabled.
                    if (provSetting.Guid == null)
                    {
                        // The checks short-circuit in order. A missing registry map, a name not in
                        // the registry or an unparsable registry value each lead to the
                        // name-derived GUID.
                        if (allTraceModulesFromRegistry == null || !allTraceModulesFromRegistry.TryGetValue(provSetting.Name, out string guidString) || !Guid.TryParse(guidString, out Guid guid))
                        {
                            // Name has no registered GUID, so derive a deterministic GUID from the name
                            guid = Rfc4122.GenerateGuidFromName(provSetting.Name);
                        }
                        // Settings with Capture false still get a GUID resolved here but are not
                        // enabled, and their stored Guid stays null.
                        if (provSetting.Capture)
                            traceProviderInfosByName.Add(provSetting.Name, new TraceProviderInfo(guid, provSetting.CaptureFilter.Class, provSetting.CaptureFilter.Level));
                    }
                    // Add Splunk filters
                    if (provSetting.Capture && splunkEnabled.GetValueOrDefault(false))
                    {
                        // Splunk filters need both Capture and SplunkEnabled, and a null
                        // SplunkEnabled counts as off.
                        if (provSetting.SplunkFilter != null)
                            splunkFiltersByName.Add(provSetting.Name, provSetting.SplunkFilter);
                        if (provSetting.SplunkEventFilter != null)
                            splunkEventFiltersByName.Add(provSetting.Name, provSetting.SplunkEventFilter);
                    }
                }
            }
            else
            {
                // In the registry fallback, providers are listed in the settings but only the
                // service's own module is marked for capture.
                if (allTraceModulesFromRegistry != null && allTraceModulesFromRegistry.Count > 0)
                {
                    // Either there are no providers in the json file(s), or we don't have a json file at all. Add one provider setting per TraceProvider found in the registry, with its friendly name
                    if (cdfCaptureConfig.Providers == null)
                    {
                        // Providers is filled only when the configuration has none, so an empty
                        // array from a file is kept as it is. A registry entry with an empty value
                        // gets the name-derived GUID.
                        cdfCaptureConfig.Providers = allTraceModulesFromRegistry.Select(i => new TraceProviderSetting()
                        {
                            Capture = (Tracing.Log.CdfModuleName == i.Key), // Only capture the CdfModuleName
                            CaptureFilter = new CdfFilter(),
                            Guid = !string.IsNullOrEmpty(i.Value) ? i.Value : Rfc4122.GenerateGuidFromName(i.Key).ToString(),
                            Name = i.Key,
                        }).ToArray();
                    }
                    traceModule.TraceWarning("TraceProviders.json and TraceProviders.new.json have no providers. Will capture all {0} providers from the registry.", allTraceModulesFromRegistry.Count);
                }
                else
                {
                    // Just add the default of capturing us.
                    if (cdfCaptureConfig.Providers == null)
                    {
                        cdfCaptureConfig.Providers = new[]
                        {
                            new TraceProviderSetting()
                            {
                                Capture = true,
                                CaptureFilter = new CdfFilter(),
                                Guid = Tracing.Log.CdfModuleGuid,
                                Name = Tracing.Log.CdfModuleName,
                            }
                        };
                    }
                    traceModule.TraceWarning("TraceProviders.json and TraceProviders.new.json have no providers, and there are no providers from the registry.");
                }

                // Always trace to own log
                traceProviderInfosByName[Tracing.Log.CdfModuleName] = new TraceProviderInfo(Guid.Parse(Tracing.Log.CdfModuleGuid), CdfClass.All, 255);
            }

            // Update the provider settings with the GUID, class and level that will be captured
            if (cdfCaptureConfig.Providers != null && traceProviderInfosByName.Count > 0)
            {
                // Copies the resolved values back into each captured setting, so the saved file
                // records the GUID, class and level actually enabled. A Guid string the setting
                // already has is kept.
                foreach (var traceProviderSetting in cdfCaptureConfig.Providers)
                {
                    if (traceProviderSetting.Capture && traceProviderSetting.Name != null && traceProviderInfosByName.TryGetValue(traceProviderSetting.Name, out TraceProviderInfo currentTraceProviderInfo))
                    {
                        if (string.IsNullOrEmpty(traceProviderSetting.Guid))
                            traceProviderSetting.Guid = currentTraceProviderInfo.Guid.ToString();
                        // CaptureFilter is replaced with a new filter built from the enabled class
                        // and level, not edited in place.
                        traceProviderSetting.CaptureFilter = new CdfFilter(currentTraceProviderInfo.Class, currentTraceProviderInfo.Level);
                    }
                }
            }

            {
                // Save the providers with their GUIDs back to the json file, if indicated
                if (cdfCaptureConfig.NeedRegGuids.GetValueOrDefault(true))
                {
                    try
                    {
                        // Cleared before serializing, so a later start from the saved file skips
                        // the registry unless it has no named providers.
                        cdfCaptureConfig.NeedRegGuids = false;
                        // Providers are sorted by Name with the default string comparer before
                        // saving. A null list is saved as empty.
                        cdfCaptureConfig.Providers = Enumerable2.EnumerableToVector((cdfCaptureConfig.Providers ?? new TraceProviderSetting[0]).OrderBy(prov => prov.Name));
                        using (MemoryStream ms = new MemoryStream())
                        {
                            serializer.WriteObject(ms, cdfCaptureConfig);
                            // Rewinds the stream so the reader starts at the serialized JSON
                            // rather than at its end.
                            ms.Position = 0;
                            string json;
                            using (var reader = new StreamReader(ms, Encoding.ASCII, false))
                                json = JsonTextFormatter.Format(reader.ReadToEnd(), 2);

                            // Example: TraceProviders.json gives TraceProviders.bak.json. Any
                            // existing backup is overwritten.
                            string bakJsonFile = Path.ChangeExtension(fileInfo.FullName, ".bak.json");
                            if (fileInfo.Exists)
                                File.Copy(fileInfo.FullName, bakJsonFile, true);
                            // Replaces the whole base file with UTF-8 that has no byte-order mark.
                            // The overrides file is never rewritten here.
                            using (var writer = new StreamWriter(fileInfo.FullName, /*append*/ false, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true), 4096))
                                writer.Write(json);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed write is only logged. The in-memory configuration, with
                        // NeedRegGuids already false, is still returned.
                        traceModule.TraceError("TraceProvidersInfo.ReadTraceProvidersJson - Failed to overwrite '{0}'. Error: {1}.", fileInfo.FullName, ex);
                    }
                }
            }

            outSplunkFiltersByName = splunkFiltersByName;
            outSplunkEventFiltersByName = splunkEventFiltersByName;
            outTraceProviderInfosByName = traceProviderInfosByName;
            return cdfCaptureConfig;
        }
    }

    /// <summary>
    /// Immutable set of GUID, class and level used when a provider is enabled. The defaults mean
    /// every class at level 255.
    /// </summary>
    sealed class TraceProviderInfo
    {
        public readonly Guid Guid;
        public readonly CdfClass Class;
        /// <summary>
        /// Passed on as the ETW trace level when the provider is enabled.
        /// </summary>
        public readonly int Level;
        public TraceProviderInfo(Guid guid, CdfClass cdfClass = CdfClass.All, int level = 255)
        {
            Guid = guid;
            Class = cdfClass;
            Level = level;
        }
    }
}
