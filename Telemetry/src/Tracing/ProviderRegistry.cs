/*
 * Builds the list of trace providers to enable from two registry sources: a multi-string of GUIDs
 * sharing one level, read through RegistryHelpers, and those subkeys under a modules root that
 * carry an AOT value. The module scan also records the Guids it found in a static set, and
 * IsAOTGuidsFromComponentRegistryChanged rescans and compares against it to detect changes. Read
 * failures are logged and skipped, so callers get whatever providers could be read.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Telemetry.Tracing
{
    public static class ProviderRegistry
    {
        public const string MultiStrAOTRegPath = @"HKLM:Software\Obrotro\Telemetry\AOT[AotProviderGuids]";
        public const string MultiStrAotRegTraceLevel = @"HKLM:Software\Obrotro\Telemetry\AOT[Level]";
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE by the module scan; each subkey is one module.
        /// </summary>
        public const string TraceModulesRegistryRoot = @"SYSTEM\CurrentControlSet\Control\Obrotro\Tracing\Modules";

        /// <summary>
        /// GUID set of all AOT reg modules
        /// </summary>
        private static HashSet<Guid> currAOTflagRegGuidSet;

        public static AotProvider[] GetWppProviders()
        {
            List<AotProvider> trace_providers = new List<AotProvider>();

            // Multi-string providers come first and module providers follow, with no merging, so a
            // Guid listed in both sources appears twice.
            var multiStringProviders = GetProvidersFromMultiStrRegKey(MultiStrAOTRegPath, MultiStrAotRegTraceLevel);

            var moduleProviders = GetAOTGuidsFromComponentRegistry(TraceModulesRegistryRoot);

            trace_providers.AddRange(multiStringProviders);
            trace_providers.AddRange(moduleProviders);

            return trace_providers.ToArray();
        }

        /// <summary>
        /// Get current AOT flag reg GUID set and compare if there is change
        /// </summary>
        public static bool IsAOTGuidsFromComponentRegistryChanged()
        {
            // Copy of the set from the previous scan, taken before the rescan replaces the static
            // field. An earlier scan, such as GetWppProviders, must have set the field, since
            // UnionWith rejects null.
            HashSet<Guid> curr = new HashSet<Guid>();
            curr.UnionWith(currAOTflagRegGuidSet);

            // Called only to refill currAOTflagRegGuidSet; the returned list is discarded.
            GetAOTGuidsFromComponentRegistry(TraceModulesRegistryRoot);

            return !curr.SetEquals(currAOTflagRegGuidSet);
        }
        /// <summary>
        /// Fetch the AOT GUIDs from CDF trace modules registry root
        /// </summary>
        /// <param name="tracingRoot"></param>
        private static List<AotProvider> GetAOTGuidsFromComponentRegistry(string tracingRoot)
        {
            // Replaced before any read, so a scan that fails partway leaves only the Guids found
            // before the failure.
            currAOTflagRegGuidSet = new HashSet<Guid>();

            List<AotProvider> result = new List<AotProvider>();

            try
            {
                using (RegistryKey traceModuleKey = Registry.LocalMachine.OpenSubKey(tracingRoot))
                {
                    if (traceModuleKey != null)
                    {
                        foreach (string moduleName in traceModuleKey.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey moduleKey = traceModuleKey.OpenSubKey(moduleName))
                                {
                                    // Any value named AOT marks the module, whatever its content.
                                    if (moduleKey != null && moduleKey.GetValue("AOT") != null)
                                    {
                                        // Commas in the stored text become hyphens before parsing.
                                        // A module with AOT but no GUID value, or unparsable text,
                                        // throws here and is logged and skipped like other subkey
                                        // failures.
                                        var guid = moduleKey.GetValue("GUID").ToString().Replace(",", "-");
                                        Guid moduleGuid = new Guid(guid);

                                        currAOTflagRegGuidSet.Add(moduleGuid);
                                        // Module providers always get 16 and uint.MaxValue; the
                                        // configured level is not applied to them.
                                        result.Add(new AotProvider(moduleGuid, 16, uint.MaxValue));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Access-denied messages are logged at Debug and other subkey
                                // errors at Error; either way the loop moves on to the next
                                // module.
                                if (ex.Message.Contains("registry access is not allowed"))
                                {
                                    TraceLogging.Debug(string.Format("Registry access is not allowed for subkey {0} with exception: {1}", moduleName, ex.Message));
                                }
                                else
                                {
                                    TraceLogging.Error(string.Format("Open subkey {0} failed with exception: {1}", moduleName, ex.Message));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure opening the root or listing its subkeys still returns the modules
                // collected so far.
                TraceLogging.Error(string.Format("Load AOT providers from the CDF trace modules registry exception: {0}", e.Message));
            }
            return result;
        }

        /// <summary>
        /// Fetch the AOT GUIDs from Telemetry's own registry root
        /// </summary>
        /// <param name="providersRegKey"></param>
        /// <param name="levelRegKey"></param>
        private static List<AotProvider> GetProvidersFromMultiStrRegKey(string providersRegKey, string levelRegKey)
        {
            List<AotProvider> result = new List<AotProvider>();
            // Holds the entry being parsed so the log names the Guid that failed; it stays empty
            // if reading the keys themselves fails.
            string current = "";
            try
            {
                string[] providersInRegistry = RegistryHelpers.GetMultiString(providersRegKey, new string[0]);
                // The level defaults to 8 when unset, and the cast keeps only the low byte of the
                // stored value.
                byte level = (byte)RegistryHelpers.Get<int>(levelRegKey, 8);

                foreach (string item in providersInRegistry)
                {
                    current = item;
                    // One invalid GUID string ends the loop: earlier entries are kept and later
                    // ones are skipped.
                    result.Add(new AotProvider(new Guid(item), level, uint.MaxValue));
                }
            }
            catch (Exception e)
            {
                TraceLogging.Error(string.Format("Load multi string registry AOT provider GUID {0} exception: {1}", current, e.Message));
            }
            return result;
        }
    }
}
