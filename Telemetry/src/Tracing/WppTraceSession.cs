/*
 * Configures the main trace session. Its cache uses the shared common-application-data folder with
 * the "AOTTrace" prefix and the default size limit, and listener state comes from the parsed
 * settings. The provider set is the WPP whitelist merged with providers found in the registry.
 * Each provider lookup also rewrites a text file in that folder listing the enabled GUIDs, one per
 * line.
 */
using System;
using System.Linq;
using System.IO;
using Telemetry.Collection;

namespace Telemetry.Tracing
{
    public class WppTraceSession : TraceSession
    {
        public WppTraceSession(string sessionName = "Obrotro Telemetry", bool isListenerEnabled = true)
            : base(sessionName, isListenerEnabled)
        {
            var cacheParentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             @"Obrotro\TelemetryService\ObrotroAOT");
            _aotTraceCache = new WppAotTraceCache(cacheParentFolder, filePrefix: "AOTTrace");
        }

        public bool IsAOTGuidsFromComponentRegistryChanged()
        {
            return ProviderRegistry.IsAOTGuidsFromComponentRegistryChanged();
        }

        protected override bool GetAndSetListenerEnabled()
        {
            _isListenerEnabled = ListenerParameterParser.IsListenerEnabled("trace");
            return _isListenerEnabled;
        }

        protected override AotProvider[] GetProviders()
        {
            // Whitelist entries win when a registry provider has the same GUID; ToDictionary
            // throws if the whitelist itself repeats a GUID.
            var guidProviderPair = ProviderWhiteList.WppProviders.ToDictionary(obj => obj.guid, obj=>obj);

            foreach (var newProvider in ProviderRegistry.GetWppProviders())
            {
                if (!guidProviderPair.ContainsKey(newProvider.guid))
                {
                    guidProviderPair[newProvider.guid] = newProvider;
                }
            }

            // write to file AOTGuids.txt and provide to those un-supported components to refer which GUIDs to enable listener
            WriteAOTFile(guidProviderPair.Keys.ToArray());

            return guidProviderPair.Values.ToArray();
        }

        /// <summary>
        /// The file is overwritten on each call, in the dictionary's key order. Failures are logged
        /// and swallowed, so GetProviders still returns its providers when the write fails.
        /// </summary>
        private void WriteAOTFile(Guid[] guidArr)
        {
            try
            {
                var cacheParentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             @"Obrotro\TelemetryService\ObrotroAOT");
                Directory.CreateDirectory(cacheParentFolder);
                string fileName = "AOTGuids.txt";

                using (StreamWriter streamWriter = new StreamWriter(Path.Combine(cacheParentFolder, fileName)))
                {
                    foreach (var guid in guidArr)
                    {
                        streamWriter.WriteLine("{0}", guid);
                    }
                    streamWriter.Close();
                }
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Write AOT GUIDs to txt file failed with exception: {ex.Message}");
            }
        }

    }
}
