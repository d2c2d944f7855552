/*
 * Configures a trace session for the HDX provider set. Its cache points at the shared
 * common-application-data folder with its own file prefix and size limit, listener state comes
 * from the parsed listener settings, and the provider list is the fixed HDX whitelist.
 */
using System;
using System.Collections.Concurrent;
using System.IO;


using Telemetry.Collection;

namespace Telemetry.Tracing
{
    public class HDXTraceSession : TraceSession
    {
        public HDXTraceSession(string sessionName = "Obrotro HDX Telemetry", bool isListenerEnabled = true)
            : base(sessionName, isListenerEnabled)
        {
            var cacheParentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                             @"Obrotro\TelemetryService\ObrotroAOT");
            // Shares the folder with WppTraceSession. The distinct prefix keeps the two sets of
            // files apart, because listing and cleanup match on prefix.
            _aotTraceCache = new HDXAotTraceCache(cacheParentFolder, filePrefix: "HDXTrace", maxTraceSizeInMB: ScoutCollector.ConstantStrings.HDXTraceSizeLimitInMB);
        }

        protected override bool GetAndSetListenerEnabled()
        {
            // Stores the result so the session field reflects the latest setting as well as
            // returning it.
            _isListenerEnabled = ListenerParameterParser.IsHDXListenerEnabled("trace");
            return _isListenerEnabled;
        }

        protected override AotProvider[] GetProviders()
        {
            return ProviderWhiteList.HDXProviders;
        }
    }
}
