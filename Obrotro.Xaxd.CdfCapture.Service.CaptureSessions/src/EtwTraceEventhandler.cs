/*
 * Receives ETW events from a CDF capture session, passes them to a CSV record handler and forwards
 * those that pass per-module filters to Splunk and Grafana Loki senders, enriched with static
 * metadata and, on SiteIds.ORT, a polled provisioning state. The constructor does all setup:
 * optional sorting wrapper, identity values, sender settings tried from encrypted registry data,
 * then a plain registry key, then app settings, sender tuning and the process-wide web proxy.
 * OnHandleTraceEvent splits CDF-managed and native ETW events into two paths that share the
 * _traceNumber counter. Dispose flushes the senders before the CSV side.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    sealed class EtwTraceEventhandler : IEtwTraceEventHandler, IDisposable
    {
        /// <summary>
        /// Its SiteId picks the configuration branch in the constructor, and its CaptureSession
        /// counts errors for every CDF-managed event, so it must be non-null; the constructor reads
        /// SiteId before the try block, so a null service throws out of the constructor.
        /// </summary>
        private readonly ICdfCaptureService _cdfCaptureService;
        /// <summary>
        /// Either the CsvProvider passed in or a CdfTraceRecordSortingHandler wrapping it;
        /// FlushSortingHandler casts to the sorting type whenever _sortingHeapEnabled is true, so
        /// the two fields must stay in step.
        /// </summary>
        private readonly ICdfCaptureTraceRecordHandler _csvProvider;
        /// <summary>
        /// Keyed by module name, or by provider name for native ETW events; a name missing from the
        /// dictionary means the record is not forwarded by MatchSplunkFilter. It is read without a
        /// null check whenever a sender exists.
        /// </summary>
        private readonly Dictionary<string, CdfFilter> _splunkFiltersByName;
        /// <summary>
        /// Consulted only for records carrying "*Event" metadata; unlike the main filter, a module
        /// missing here lets the record through.
        /// </summary>
        private readonly Dictionary<string, CdfFilter> _splunkEventFiltersByName;
        /// <summary>
        /// Null means Splunk forwarding is off; Dispose swaps it to null, so events arriving
        /// afterwards skip forwarding.
        /// </summary>
        private SplunkSender _splunkSender;
        /// <summary>
        /// Same null rule as the Splunk sender: null disables Loki forwarding, and Dispose clears
        /// it.
        /// </summary>
        private GrafanaLokiSender _grafanaLokiSender;
        /// <summary>
        /// True only when DockerEtwEnabled is true and the heap size is above 1; then the sorting
        /// handler assigns trace numbers and records queued to it are clones or fresh copies.
        /// </summary>
        private readonly bool _sortingHeapEnabled;
        /// <summary>
        /// Holds the next number to hand out; each use is a post-increment, so a record gets the
        /// current value and the counter moves on. FlushSortingHandler resets it to 1.
        /// </summary>
        private long _traceNumber = 1;
        /// <summary>
        /// When true, native ETW events are forwarded with a null message instead of
        /// FormattedMessage; a missing or unparseable setting leaves it false.
        /// </summary>
        private readonly bool _suppressEtwAotMessage;
        private readonly TraceModule _traceModule;

        /// <summary>
        /// Created only on SiteIds.ORT; ObtainProvisioningState sets it to null once an unmuted
        /// state is seen, and every reader uses ?. so a null field simply adds no
        /// ProvisioningState.
        /// </summary>
        private LazyWithRetryAndAsyncRefresh<string> _provisioningState;
        /// <summary>
        /// Opened lazily by ObtainProvisioningState and disposed and cleared by the retry callback
        /// or when an unmuted state ends polling, so the next read reopens it if needed.
        /// </summary>
        private RegistryKey _provisioningKey;
        /// <summary>
        /// Lowercased and wrapped in leading and trailing semicolons so ObtainProvisioningState can
        /// match whole entries with a plain substring search.
        /// </summary>
        private readonly string _unmutedProvisioningStates;

        // Static metadata to be appended to all trace events.
        private readonly Dictionary<string, string> _staticMetadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Hides the SplunkSender from outside callers.
        public bool IsSplunkInitialized => (_splunkSender != null);

        /// <summary>
        /// Filled by site role: cloud proxy registry on connectors, Config registry on DDCs, app
        /// settings elsewhere; null when the source has no value.
        /// </summary>
        public string TenantIdValue { get; private set; }

        public string ControlPlaneIdValue { get; private set; }

        /// <summary>
        /// Assigned only on connector sites; stays null on every other site.
        /// </summary>
        public string CustomerIdValue { get; }

        public string SasTokenValue { get; }




        /// <summary>
        /// traceNumber seeds both the local counter and the sorting handler, so a restarted session
        /// can continue numbering. grafanaLokiForwarding gates every Loki setup path except the
        /// connector one, which uses GrafanaLokiForwardingConnector from the encrypted config
        /// instead.
        /// </summary>
        public EtwTraceEventhandler(ICdfCaptureService cdfCaptureService, TraceModule traceModule,
            CsvProvider csvProvider,
            CdfCaptureConfig cdfCaptureConfig,
            Dictionary<string, CdfFilter> splunkFiltersByName,
            Dictionary<string, CdfFilter> splunkEventFiltersByName,
            bool grafanaLokiForwarding,
            long traceNumber = 1
            )
        {
            // Checked first because every later step, including the catch at the end, logs through
            // the trace module.
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));

            // In ORT we have to refresh the value of the ProvisioningState as a slot switch may take place afer the session is started
            // For this we poll the value of the ProvisioningState and refresh it as necessary
            if (!TimeSpan.TryParse(ConfigurationManager.AppSettings["CsvSession.ProvisioningStatePollInterval"], out var provisioningStatePollInterval))
            {
                // A missing or unparseable interval falls back to one minute of polling.
                provisioningStatePollInterval = TimeSpan.FromMinutes(1);
            }

            if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.SuppressEtwAotMessage"], out _suppressEtwAotMessage))
            {
                // Missing or non-boolean settings mean the ETW message is kept when forwarding
                // native events.
                _suppressEtwAotMessage = false;
            }

            // Only in ORT
            if (cdfCaptureService.SiteId == SiteIds.ORT)
            {
                // Semicolon-separated list of provisioning states; when one of them is reached,
                // polling stops and ProvisioningState is no longer attached.
                var unmutedProvisioningStates = ConfigurationManager.AppSettings["CsvSession.UnmutedProvisioningStates"] ?? "contentswitchingcomplete;startingpointofnoreturn;completedupgrademain;completednew;completedupgrade;secondarycomplete";
                unmutedProvisioningStates = unmutedProvisioningStates.ToLowerInvariant();
                // Example: a setting of "Completed;Done" becomes "completed;done" and then
                // ";completed;done;", so each entry is enclosed by semicolons for the lookup in
                // ObtainProvisioningState.
                if (!unmutedProvisioningStates.StartsWith(";", StringComparison.Ordinal))
                {
                    unmutedProvisioningStates = ";" + unmutedProvisioningStates;
                }

                if (!unmutedProvisioningStates.EndsWith(";", StringComparison.Ordinal))
                {
                    unmutedProvisioningStates += ";";
                }

                _unmutedProvisioningStates = unmutedProvisioningStates;
                // On a failed read the callback disposes and clears the cached registry key
                // through Interlocked.Exchange, so the next ObtainProvisioningState call opens a
                // fresh key, and returns null.
                _provisioningState = new LazyWithRetryAndAsyncRefresh<string>(ObtainProvisioningState, provisioningStatePollInterval,
                    (exception, lastValue, fallbackCount) =>
                    {
                        // If we let it retry then close the provisioning key so ObtainProvisioningState will open it later
                        Interlocked.Exchange(ref _provisioningKey, null)?.Dispose();
                        return null;
                    });
                _provisioningState.Refresh();
            }

            // Assigned without null checks; the filter dictionaries are dereferenced later only
            // when a sender exists.
            _cdfCaptureService = cdfCaptureService;
            _traceNumber = traceNumber;
            _splunkFiltersByName = splunkFiltersByName;
            _splunkEventFiltersByName = splunkEventFiltersByName;
            // Only an explicit true takes the sorting path; any other value hands records straight
            // to the CsvProvider.
            if (cdfCaptureConfig.DockerEtwEnabled == true)
            {
                if (!int.TryParse(ConfigurationManager.AppSettings["CsvSession.SortingHeapSize"], out int sortingHeapSize))
                {
                    // A missing or non-numeric setting gives a heap of 1000 records.
                    sortingHeapSize = 1000;
                }

                // Sizes of 1 or less, including 0 and negatives, disable sorting; for example 1
                // goes to the else branch and the CsvProvider is used directly.
                if (sortingHeapSize > 1)
                {
                    _traceModule.TraceInformation($"EtwTraceEventhandler.Ctor - DockerEtwEnabled = true, CsvSession.SortingHeapSize = {sortingHeapSize}");
                    // The sorting handler receives the starting trace number, so numbering
                    // continues from it rather than from the local counter.
                    _csvProvider = new CdfTraceRecordSortingHandler(csvProvider, sortingHeapSize, traceNumber);
                    _sortingHeapEnabled = true;
                }
                else
                {
                    _traceModule.TraceInformation($"EtwTraceEventhandler.Ctor - DockerEtwEnabled = true, SortingHeap DISABLED because CsvSession.SortingHeapSize is less than 1 ({sortingHeapSize})");
                    _csvProvider = csvProvider;
                }
            }
            else
            {
                _traceModule.TraceInformation($"EtwTraceEventhandler.Ctor - DockerEtwEnabled = false");
                _csvProvider = csvProvider;
            }

            // A null setting counts as true, which on connectors prefers the file-based Splunk
            // sender.
            bool useCcAgentLogger = cdfCaptureConfig.UseCcAgentLogger ?? true;

            // Everything below is guarded: an exception is logged and leaves the handler with
            // whatever senders and metadata were set so far, while _csvProvider is already
            // assigned and CSV capture keeps working.
            try
            {
                // The site role decides where identity values and encrypted sender settings come
                // from.
                bool isConnector = _cdfCaptureService.SiteId == SiteIds.PrimarySiteId;
                bool isDdc = _cdfCaptureService.SiteId == SiteIds.MainSiteId;

                _traceModule.TraceVerbose($"EtwTraceEventhandler.ctor - SiteId = {_cdfCaptureService.SiteId}");
                // Connectors read ControlPlaneId and TenantId from the cloud proxy key and the
                // customer name from the agent foundation key; a missing or non-string value
                // becomes null through the as-cast.
                if (isConnector)
                {
                    // replacement for cc agent registry used in cloud proxy
                    this.ControlPlaneIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ControlPlaneId", null) as string;
                    this.TenantIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "TenantId", null) as string;
                    this.CustomerIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "CustomerName", null) as string;
                }
                else if (isDdc)
                {
                    // DDC sites read both identity values from the Config registry key.
                    this.ControlPlaneIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
                    this.TenantIdValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;
                }
                else
                {
                    // Any other site takes them from app settings, where absent keys give null.
                    this.ControlPlaneIdValue = ConfigurationManager.AppSettings["CsvSession.ControlPlaneId"];
                    this.TenantIdValue = ConfigurationManager.AppSettings["CsvSession.TenantId"];
                }

                _traceModule.TraceVerbose($"EtwTraceEventhandler.ctor - [ControlPlaneIdValue='{this.ControlPlaneIdValue}', TenantIdValue='{this.TenantIdValue}', isDdc={isDdc}, isConnector={isConnector}]");

                // Add standard fields
                if (!string.IsNullOrEmpty(this.ControlPlaneIdValue))
                {
                    _staticMetadata.Add("DDC:ControlPlaneId", this.ControlPlaneIdValue);
                }

                if (!string.IsNullOrEmpty(this.TenantIdValue))
                {
                    _staticMetadata.Add("DDC:TenantId", this.TenantIdValue);
                }

                if (!string.IsNullOrEmpty(this.CustomerIdValue))
                {
                    _staticMetadata.Add("CustomerId", this.CustomerIdValue);
                }

                // Static optional registry configuration values
                using (var splunkMetadataKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\SplunkMetadata", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (splunkMetadataKey != null)
                    {
                        foreach (var splunkMetadataName in splunkMetadataKey.GetValueNames())
                        {
                            // The indexer overwrites, and the dictionary ignores case, so a
                            // registry value named "customerid" replaces the CustomerId added
                            // above. Non-string values such as DWORDs become null through the
                            // as-cast.
                            _staticMetadata[splunkMetadataName] = splunkMetadataKey.GetValue(splunkMetadataName, string.Empty)
                                as string;
                        }
                    }
                }

                // Encrypted sender settings are read only on connector and DDC sites.
                if(isConnector || isDdc)
                {

                    // The value must be stored as binary; a missing value or any other type skips
                    // the whole encrypted path.
                    if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfig", null) is byte[] splunkConfigValue)
                    {
                        EventConfig eventConfigParam;
                        try
                        {
                            // the protector is using a scope of "same user account running trusted cloud proxy" (= "trusted cloud proxy" here)
                            var edgeServerId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "EdgeServerId", null) as string;
                            // Example: with EdgeServerId present the specific purposes are
                            // [TenantId, EdgeServerId], otherwise just [TenantId].
                            string[] optionalEntropy = edgeServerId == null ? new[] { this.TenantIdValue } : new[] { this.TenantIdValue, edgeServerId };
                            // Application name, primary purpose and specific purposes must match
                            // those used when the data was protected; a change in ControlPlaneId,
                            // TenantId or EdgeServerId makes Unprotect throw into the catch below.
                            var dpapiProtector = new DpapiDataProtector("CdfCaptureService", this.ControlPlaneIdValue, optionalEntropy);
                            var unprotectedSplunkConfigBytes = dpapiProtector.Unprotect(splunkConfigValue);

                            using (var ms = new MemoryStream(unprotectedSplunkConfigBytes))
                            {
                                // The decrypted bytes are JSON deserialized into EventConfig.
                                var eventconfigjsonserializer = new DataContractJsonSerializer(typeof(EventConfig));
                                eventConfigParam = (EventConfig)eventconfigjsonserializer.ReadObject(ms);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in reading, unprotecting or parsing is logged and
                            // replaced by a default EventConfig, so the constructor continues
                            // toward the fallbacks below.
                            eventConfigParam = new EventConfig();
                            _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Ctor - Unable to obtain SplunkConfig. Error: {ex}");
                        }

                        // Folder under the common application data path where the connector's
                        // file-based sender writes.
                        var connectorLogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro\\WorkspaceCloud\\Logs\\Plugins\\CdfCaptureService");

                        // Connector-only Loki sender: needs a token and the
                        // GrafanaLokiForwardingConnector flag from the encrypted config, but
                        // ignores the grafanaLokiForwarding argument. new Uri throws on a null or
                        // invalid host, which ends setup in the outer catch.
                        if (isConnector && !string.IsNullOrWhiteSpace(eventConfigParam.GrafanaLokiToken) && eventConfigParam.GrafanaLokiForwardingConnector)
                        {
                            // Removes every "cp" followed by one digit; for example "eu-cp1-a"
                            // becomes "eu--a".
                            var controlPlaneCluster = !string.IsNullOrEmpty(this.ControlPlaneIdValue) ? Regex.Replace(this.ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                            var environment = !string.IsNullOrEmpty(eventConfigParam.GrafanaLokiGeo) ? eventConfigParam.GrafanaLokiGeo : string.Empty;
                            var product = "CVAD";
                            var component = $"CdfCapture:{_cdfCaptureService.SiteId}";
                            _traceModule.TraceInformation($"CdfCaptureService.EtwTraceEventhandler.Ctor - GrafanaSender is being created");
                            _grafanaLokiSender = GrafanaLokiSender.GetInstance(
                                controlPlaneCluster,
                                environment,
                                product,
                                component,
                                eventConfigParam.GrafanaLokiTenantId,
                                eventConfigParam.GrafanaLokiToken,
                                new Uri(eventConfigParam.GrafanaLokiHost), _traceModule);
                        }

                        // Connectors prefer the file-based sender when the agent logger is
                        // requested or no token exists; if the folder is missing, the sender stays
                        // null and the token path below may still apply.
                        if (isConnector)
                        {
                            if (useCcAgentLogger || string.IsNullOrWhiteSpace(eventConfigParam.Token))
                            {
                                if (Directory.Exists(connectorLogFolder))
                                {
                                    // This overload writes to CdfCaptureService.log instead of
                                    // posting to a host URL.
                                    _splunkSender = SplunkSender.GetInstance(eventConfigParam.Index,
                                        Path.Combine(connectorLogFolder, "CdfCaptureService.log"),
                                        saveSasTokenInfo: true,
                                        traceModule: _traceModule);

                                    _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - Using encrypted parameters: OutputFolder={_splunkSender.OutputFile}");
                                }
                            }
                        }

                        // Reached on DDCs, and on connectors that got no file-based sender; it
                        // needs a non-blank token and a Host accepted by new Uri.
                        if ((_splunkSender == null) && !string.IsNullOrWhiteSpace(eventConfigParam.Token))
                        {
                            _splunkSender = SplunkSender.GetInstance(eventConfigParam.Index, eventConfigParam.Token, new Uri(eventConfigParam.Host), traceModule: _traceModule);
                            _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - " +
                                $"Using encrypted parameters: HostUrl={_splunkSender.HttpEventCollectorUri}, Index={_splunkSender.SplunkIndex}");

                            // This Loki sender also needs the grafanaLokiForwarding argument and
                            // non-blank tenant, token and host; its environment comes from the
                            // Config registry Region value.
                            if (grafanaLokiForwarding && !string.IsNullOrWhiteSpace(eventConfigParam.GrafanaLokiTenantId) && !string.IsNullOrWhiteSpace(eventConfigParam.GrafanaLokiToken) && !string.IsNullOrWhiteSpace(eventConfigParam.GrafanaLokiHost))
                            {
                                var controlPlaneCluster = !string.IsNullOrEmpty(this.ControlPlaneIdValue) ? Regex.Replace(this.ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                var environment = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", string.Empty) as string;
                                var product = "CVAD";
                                var component = $"CdfCapture:{_cdfCaptureService.SiteId}";
                                _grafanaLokiSender = GrafanaLokiSender.GetInstance(
                                    controlPlaneCluster,
                                    environment,
                                    product,
                                    component,
                                    eventConfigParam.GrafanaLokiTenantId,
                                    eventConfigParam.GrafanaLokiToken,
                                    new Uri(eventConfigParam.GrafanaLokiHost), _traceModule);
                            }
                        }
                    }
                }

                // Tracked so the SourceType default near the end applies only when neither
                // fallback below assigned a value.
                string sourceType = null, version = null;
                // Second fallback, used only when the encrypted path produced no Splunk sender.
                if (_splunkSender == null)
                {
                    using (var splunkConfigKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\SplunkConfig", RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (splunkConfigKey != null)
                        {
                            var splunkIndex = splunkConfigKey.GetValue("Index", string.Empty) as string;
                            var splunkToken = splunkConfigKey.GetValue("Token", string.Empty) as string;
                            var splunkHostUrl = splunkConfigKey.GetValue("HostUrl", string.Empty) as string;
                            sourceType = splunkConfigKey.GetValue("SourceType", string.Empty) as string;
                            version = splunkConfigKey.GetValue("Version", string.Empty) as string;
                            // Token and HostUrl are required, Index is not; an empty Index still
                            // creates the sender.
                            if (!string.IsNullOrEmpty(splunkToken) && !string.IsNullOrEmpty(splunkHostUrl))
                            {
                                _splunkSender = SplunkSender.GetInstance(splunkIndex, splunkToken, new Uri(splunkHostUrl), traceModule: _traceModule);
                                if (!string.IsNullOrEmpty(sourceType))
                                {
                                    // Empty registry values leave the sender's own SourceType and
                                    // Version untouched.
                                    _splunkSender.SourceType = sourceType;
                                }

                                if (!string.IsNullOrEmpty(version))
                                {
                                    _splunkSender.Version = version;
                                }

                                _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - Using SplunkConfig registry key: HostUrl={splunkHostUrl}, Index={splunkIndex}");
                            }
                            else
                            {
                                // An existing key without token or URL is logged as an error,
                                // unlike a missing key, which is silent.
                                _traceModule.TraceError($"EtwTraceEventhandler.ctor - SplunkConfig registry key has incomplete data");
                            }

                            // Loki fallback is tried here only when no Splunk sender came from the
                            // encrypted path, and it reads TenantId, Token and HostUrl from the
                            // same SplunkConfig subkey.
                            if (grafanaLokiForwarding && _grafanaLokiSender == null)
                            {
                                using var grafanaLokiConfigKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\CdfCaptureService\\SplunkConfig", RegistryKeyPermissionCheck.ReadSubTree);
                                if (grafanaLokiConfigKey != null)
                                {
                                    var grafanaLokiTenantId = grafanaLokiConfigKey.GetValue("TenantId", string.Empty) as string;
                                    var grafanaLokiToken = grafanaLokiConfigKey.GetValue("Token", string.Empty) as string;
                                    var grafanaLokiHostUrl = grafanaLokiConfigKey.GetValue("HostUrl", string.Empty) as string;
                                    // All three values must be non-empty before a sender is built.
                                    if (!string.IsNullOrEmpty(grafanaLokiTenantId) && !string.IsNullOrEmpty(grafanaLokiToken) && !string.IsNullOrEmpty(grafanaLokiHostUrl))
                                    {
                                        var controlPlaneCluster = !string.IsNullOrEmpty(this.ControlPlaneIdValue) ? Regex.Replace(this.ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                                        var environment = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", string.Empty) as string;
                                        var product = "CVAD";
                                        var component = $"CdfCapture:{_cdfCaptureService.SiteId}";
                                        _grafanaLokiSender = GrafanaLokiSender.GetInstance(
                                            controlPlaneCluster,
                                            environment,
                                            product,
                                            component,
                                            grafanaLokiTenantId,
                                            grafanaLokiToken,
                                            new Uri(grafanaLokiHostUrl), _traceModule);
                                    }
                                    else
                                    {
                                        _traceModule.TraceError($"EtwTraceEventhandler.ctor - GrafanaLokiConfig registry key has incomplete data");
                                    }
                                }
                            }
                        }
                    }
                }

                // Last fallback: app settings, used only when neither registry source produced a
                // Splunk sender.
                if (_splunkSender == null)
                {
                    var splunkIndex = ConfigurationManager.AppSettings["SplunkSender.Default.Index"];
                    var splunkToken = ConfigurationManager.AppSettings["SplunkSender.Default.Token"];
                    var splunkHostUrl = ConfigurationManager.AppSettings["SplunkSender.Default.HostUrl"];
                    sourceType = ConfigurationManager.AppSettings["SplunkSender.Default.SourceType"];
                    version = ConfigurationManager.AppSettings["SplunkSender.Default.Version"];
                    if (!string.IsNullOrEmpty(splunkToken) && !string.IsNullOrEmpty(splunkHostUrl))
                    {
                        // Like the registry path, token and host URL are required and the index
                        // may be null.
                        _splunkSender = SplunkSender.GetInstance(splunkIndex, splunkToken, new Uri(splunkHostUrl), traceModule: _traceModule);
                        if (!string.IsNullOrEmpty(sourceType))
                        {
                            _splunkSender.SourceType = sourceType;
                        }

                        if (!string.IsNullOrEmpty(version))
                        {
                            _splunkSender.Version = version;
                        }

                        _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - Using AppConfig SplunkSender.Default configuration : HostUrl={splunkHostUrl}, Index={splunkIndex}");
                    }
                    else
                    {
                        _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - No SplunkSender config data was found. Splunk forwarding will be disabled.");
                    }

                    // Loki defaults from app settings are tried only inside this last fallback and
                    // only when no Loki sender exists yet.
                    if (grafanaLokiForwarding && _grafanaLokiSender == null)
                    {
                        var grafanaLokiTenantId = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.TenantId"];
                        var grafanaLokiToken = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Token"];
                        var grafanaLokiHostUrl = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.HostUrl"];
                        var environment = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Environment"];
                        var geo = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Geo"];
                        var product = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Product"];
                        var component = ConfigurationManager.AppSettings["GrafanaLokiSender.Default.Component"];
                        if (!string.IsNullOrEmpty(grafanaLokiTenantId) && !string.IsNullOrEmpty(grafanaLokiToken) && !string.IsNullOrEmpty(grafanaLokiHostUrl))
                        {
                            var controlPlaneCluster = !string.IsNullOrEmpty(this.ControlPlaneIdValue) ? Regex.Replace(this.ControlPlaneIdValue, @"cp\d", string.Empty) : string.Empty;
                            // Geo wins when set; otherwise the Config registry Region value is
                            // used.
                            var lokiEnvironment = !string.IsNullOrEmpty(geo) ? geo : Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "Region", string.Empty) as string;
                            // Product and component fall back to fixed values when their settings
                            // are empty.
                            var lokiProduct = !string.IsNullOrEmpty(product) ? product : "CVAD";
                            var lokiComponent = !string.IsNullOrEmpty(component) ? component : $"CdfCapture:{_cdfCaptureService.SiteId}";
                            _grafanaLokiSender = GrafanaLokiSender.GetInstance(
                                controlPlaneCluster,
                                lokiEnvironment,
                                lokiProduct,
                                lokiComponent,
                                grafanaLokiTenantId,
                                grafanaLokiToken,
                                new Uri(grafanaLokiHostUrl), _traceModule);
                        }
                        else
                        {
                            _traceModule.TraceInformation($"EtwTraceEventhandler.ctor - No GrafanaLokiSender config data was found. Grafana Loki forwarding will be disabled.");
                        }
                    }
                }

                // Tuning comes only from app settings; a missing or unparseable value keeps the
                // sender's own default.
                if (_splunkSender != null)
                {
                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxMessageCharLength"], out int maxMessageCharLength))
                    {
                        _splunkSender.MaxMessageCharLength = maxMessageCharLength;
                        _traceModule.TraceInformation($"Splunk sender MaxMessageCharLength: {_splunkSender.MaxMessageCharLength}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxEventCharLength"], out int maxEventCharLength))
                    {
                        _splunkSender.MaxEventCharLength = maxEventCharLength;
                        _traceModule.TraceInformation($"Splunk sender MaxEventCharLength: {_splunkSender.MaxEventCharLength}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.Splunk.MaxBatchCharLength"], out int maxBatchCharLength))
                    {
                        _splunkSender.MaxBatchCharLength = maxBatchCharLength;
                        _traceModule.TraceInformation($"Splunk sender MaxBatchCharLength: {_splunkSender.MaxBatchCharLength}");
                    }

                    if (TimeSpan.TryParse(ConfigurationManager.AppSettings["SplunkSender.Default.AutoFlushInterval"], out TimeSpan autoFlushInterval))
                    {
                        _splunkSender.AutoFlushInterval = autoFlushInterval;
                        _traceModule.TraceInformation($"Splunk sender AutoFlushInterval: {_splunkSender.AutoFlushInterval}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["SplunkSender.Default.ThrottlingThreshold"], out int throttlingThreshold))
                    {
                        _splunkSender.ThrottlingThreshold = throttlingThreshold;
                        _traceModule.TraceInformation($"Splunk sender ThrottlingThreshold: {_splunkSender.ThrottlingThreshold}");
                    }

                    // sourceType stays null after the encrypted path and after the app-settings
                    // fallback when its key is absent; the registry fallback yields an empty
                    // string for a missing value, which skips this default.
                    if (sourceType == null)
                    {
                        // overrides the 'sourcetype' http sender header
                        _splunkSender.SourceType = "XaXd:CdfCapture";
                    }

                    // Overrides any Version set from the registry or app settings above; with
                    // neither config nor app setting, Version becomes null.
                    if (!string.IsNullOrEmpty(cdfCaptureConfig.SplunkVersion))
                    {
                        _splunkSender.Version = cdfCaptureConfig.SplunkVersion;
                    }
                    else
                    {
                        _splunkSender.Version = ConfigurationManager.AppSettings["SplunkSender.Default.Version"];
                    }


                    //custom serialization support
                    if (!string.IsNullOrEmpty(cdfCaptureConfig.SplunkPropertiesWrapper))
                    {
                        _splunkSender.PropertiesWrapper = cdfCaptureConfig.SplunkPropertiesWrapper;
                    }
                    else
                    {
                        _splunkSender.PropertiesWrapper = ConfigurationManager.AppSettings["SplunkSender.Default.PropertiesWrapper"];
                    }

                    // A non-empty exclude array from the capture config wins; otherwise a
                    // space-separated app setting is split, so "a  b" gives ["a", "b"].
                    if (cdfCaptureConfig.SplunkPropertiesWrapperExclude != null && cdfCaptureConfig.SplunkPropertiesWrapperExclude.Length > 0)
                    {
                        _splunkSender.PropertiesWrapperExclude = cdfCaptureConfig.SplunkPropertiesWrapperExclude;
                    }
                    else
                    {
                        var exclProps = ConfigurationManager.AppSettings["SplunkSender.Default.PropertiesWrapperExclude"];
                        if (exclProps != null)
                        {
                            _splunkSender.PropertiesWrapperExclude = exclProps.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        }

                    }

                    // TraceNumber is always excluded; configured names are appended through
                    // Except, which also drops repeats, so ["A", "TraceNumber", "A"] adds only
                    // "A".
                    _splunkSender.ExcludedProperties = new[] { "TraceNumber" }; // default exclution
                    if (cdfCaptureConfig.SplunkExcludedProperties != null && cdfCaptureConfig.SplunkExcludedProperties.Length > 0)
                    {
                        _splunkSender.ExcludedProperties = _splunkSender.ExcludedProperties.Concat(cdfCaptureConfig.SplunkExcludedProperties.Except(_splunkSender.ExcludedProperties));
                    }

                    // Left at the sender's default unless the capture config sets it.
                    if (cdfCaptureConfig.SplunkEmbedJsonAlways.HasValue)
                    {
                        _splunkSender.EmbedJsonAlways = cdfCaptureConfig.SplunkEmbedJsonAlways.Value;
                    }
                }

                // Loki tuning mirrors the Splunk block but with its own app-setting keys.
                if (_grafanaLokiSender != null)
                {
                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxMessageCharLength"], out int grafanaLokiMaxMessageCharLength))
                    {
                        _grafanaLokiSender.MaxMessageCharLength = grafanaLokiMaxMessageCharLength;
                        _traceModule.TraceInformation($"Grafana Loki sender MaxMessageCharLength: {_grafanaLokiSender.MaxMessageCharLength}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxEventCharLength"], out int grafanaLokiMaxEventCharLength))
                    {
                        _grafanaLokiSender.MaxEventCharLength = grafanaLokiMaxEventCharLength;
                        _traceModule.TraceInformation($"Grafana Loki sender MaxEventCharLength: {_grafanaLokiSender.MaxEventCharLength}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["CsvSession.GrafanaLoki.MaxBatchCharLength"], out int grafanaLokiMaxBatchCharLength))
                    {
                        _grafanaLokiSender.MaxBatchCharLength = grafanaLokiMaxBatchCharLength;
                        _traceModule.TraceInformation($"Grafana Loki sender MaxBatchCharLength: {_grafanaLokiSender.MaxBatchCharLength}");
                    }

                    if (TimeSpan.TryParse(ConfigurationManager.AppSettings["GrafanaLokiSender.Default.AutoFlushInterval"], out TimeSpan grafanaLokiAutoFlushInterval))
                    {
                        _grafanaLokiSender.AutoFlushInterval = grafanaLokiAutoFlushInterval;
                        _traceModule.TraceInformation($"Grafana Loki sender AutoFlushInterval: {_grafanaLokiSender.AutoFlushInterval}");
                    }

                    if (int.TryParse(ConfigurationManager.AppSettings["GrafanaLokiSender.Default.ThrottlingThreshold"], out int grafanaLokiThrottlingThreshold))
                    {
                        _grafanaLokiSender.ThrottlingThreshold = grafanaLokiThrottlingThreshold;
                        _traceModule.TraceInformation($"Grafana Loki sender ThrottlingThreshold: {_grafanaLokiSender.ThrottlingThreshold}");
                    }

                    // custom serialization support
                    if (!string.IsNullOrEmpty(cdfCaptureConfig.SplunkPropertiesWrapper))
                    {
                        _grafanaLokiSender.PropertiesWrapper = cdfCaptureConfig.SplunkPropertiesWrapper;
                    }

                    if (cdfCaptureConfig.SplunkPropertiesWrapperExclude != null && cdfCaptureConfig.SplunkPropertiesWrapperExclude.Length > 0)
                    {
                        _grafanaLokiSender.PropertiesWrapperExclude = cdfCaptureConfig.SplunkPropertiesWrapperExclude;
                    }

                    // Same default exclusion and merge as for Splunk, so TraceNumber never reaches
                    // Loki.
                    _grafanaLokiSender.ExcludedProperties = new[] { "TraceNumber" }; // default exclution
                    if (cdfCaptureConfig.SplunkExcludedProperties != null && cdfCaptureConfig.SplunkExcludedProperties.Length > 0)
                    {
                        _grafanaLokiSender.ExcludedProperties = _grafanaLokiSender.ExcludedProperties.Concat(cdfCaptureConfig.SplunkExcludedProperties.Except(_grafanaLokiSender.ExcludedProperties));
                    }

                    if (cdfCaptureConfig.SplunkEmbedJsonAlways.HasValue)
                    {
                        _grafanaLokiSender.EmbedJsonAlways = cdfCaptureConfig.SplunkEmbedJsonAlways.Value;
                    }
                }

                // The proxy is set process-wide, and only when at least one sender exists.
                if (_splunkSender != null || _grafanaLokiSender != null)
                {
                    ConfigWebProxy(traceModule);
                }
            }
            catch (Exception e)
            {
                // The log call has its own try so a failing trace module cannot throw out of the
                // constructor.
                try
                {
                    _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Ctor - Error: {e}");
                }
                catch { }
            }
        }


        /// <summary>
        /// Sets the static WebRequest.DefaultWebProxy, which affects every WebRequest user in the
        /// process, not only this handler's senders.
        /// </summary>
        private static void ConfigWebProxy(TraceModule traceModule)
        {
            if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.UseDefaultWebProxy"], out bool useDefaultWebProxy))
            {
                // A missing or unparseable setting keeps the WinHttp proxy.
                useDefaultWebProxy = true;
            }

            traceModule.TraceInformation($"EtwTraceEventhandler.ConfigWebProxy - CsvSession.UseDefaultWebProxy={useDefaultWebProxy}");

            // DefaultWebProxy is the WebProxy used by SplunkSender (.Net HttpClient)
            WebRequest.DefaultWebProxy = WinHttp.GetWebProxy();
            traceModule.TraceInformation($"EtwTraceEventhandler.ConfigWebProxy - {(useDefaultWebProxy ? "USING" : "IGNORING")} WinHttp configured WebProxy: [{WebRequest.DefaultWebProxy}]");
            // The http probe result is only logged; only the https probe decides. When the WinHttp
            // proxy would send https traffic directly, it is replaced by an empty WebProxy.
            if (useDefaultWebProxy)
            {
                var httpTestUri = new Uri("http://test.uri.com/");
                var httpsTestUri = new Uri("https://test.uri.com/");
                TestWebProxy(httpTestUri, traceModule);
                if (TestWebProxy(httpsTestUri, traceModule))
                {
                    WebRequest.DefaultWebProxy = new WebProxy();
                }
            }
            else
            {
                // Ignoring the WinHttp proxy installs an empty WebProxy.
                WebRequest.DefaultWebProxy = new WebProxy();
            }
        }

        /// <summary>
        /// Returns true when GetProxy hands back the test URI itself, which is how IWebProxy
        /// reports that a destination bypasses the proxy; the comparison ignores case.
        /// </summary>
        private static bool TestWebProxy(Uri testUri, TraceModule traceModule)
        {
            // https://docs.microsoft.com/en-gb/dotnet/api/system.net.webrequest.defaultwebproxy?view=netframework-4.8#remarks
            // DefaultWebProxy - Gets or sets the global HTTP proxy that is used by WebRequest-based objects when a proxy is not specified explicitly.
            // If no global proxy is specified and no proxy is specified for an individual request, the DefaultWebProxy will be used for default internet access.
            // GetProxy - Returns the proxy server used for Internet access.
            var proxyUri = WebRequest.DefaultWebProxy.GetProxy(testUri);
            traceModule.TraceInformation($"EtwTraceEventhandle.TestWebProxy - WebRequest.DefaultWebProxy.GetProxy(\"{testUri.AbsoluteUri}\") returns: \"{proxyUri.AbsoluteUri}\"");

            return proxyUri.AbsoluteUri.Equals(testUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// A record passes only if its module has a filter, shares at least one class bit with it
        /// and has a level no higher than the filter's. Example: filter level 3 rejects a level 4
        /// record even when class bits overlap.
        /// </summary>
        private bool MatchSplunkFilter(ICdfTraceRecord cdfTraceRecord)
        {
            return _splunkFiltersByName.TryGetValue(cdfTraceRecord.ModuleName, out var filter) &&
                (cdfTraceRecord.Class & filter.Class) != 0 &&
                cdfTraceRecord.Level <= filter.Level;
        }

        /// <summary>
        /// Same class and level test as MatchSplunkFilter, but a module with no event filter
        /// passes.
        /// </summary>
        private bool MatchSplunkEventFilter(ICdfTraceRecord cdfTraceRecord)
        {
            // default: if no filter found, then CAS events will be forwarded to Splunk
            return !_splunkEventFiltersByName.TryGetValue(cdfTraceRecord.ModuleName, out var filter) ||
                ((cdfTraceRecord.Class & filter.Class) != 0 &&
                cdfTraceRecord.Level <= filter.Level);
        }

        /// <summary>
        /// All exceptions are caught here, so a bad event is logged and dropped without stopping
        /// the session.
        /// </summary>
        public void OnHandleTraceEvent(TraceEvent traceEvent)
        {
            try
            {
                // Events from the CDF and Docker providers already implement ICdfTraceRecord and
                // take the cast below; any other provider takes the native path.
                if (traceEvent.ProviderGuid.Equals(TraceEvents.CdfNetTraceEvent.ProviderGuid) ||
                    traceEvent.ProviderGuid.Equals(TraceEvents.DockerTraceEvent.ProviderGuid))
                {
                    // Those are managed ETW events from CDF.
                    // Here we just want to apply the filters (for Splunk forwarding only).

                    var record = (ICdfTraceRecord)traceEvent;
                    // Error counting runs before any filter, so it sees every CDF-managed event.
                    _cdfCaptureService.CaptureSession.CountErrors(record);
                    // With no sender, the record only goes to CSV.
                    if (_splunkSender == null && _grafanaLokiSender == null)
                    {
                        // Wasting effort but still keep the Csv writer happy
                        if (_sortingHeapEnabled)
                        {
                            // TraceEvent reuses the event object for later callbacks, and the
                            // sorting handler keeps records after this call returns, so it
                            // receives a clone and numbers it itself.
                            record = record.Clone();
                        }
                        else
                        {
                            // Without sorting, the record is numbered in place from the shared
                            // counter.
                            record.TraceNumber = _traceNumber++;
                        }
                        _csvProvider.OnHandleRecord(record);
                    }
                    else
                    {
                        // A "*Event" metadata key marks event-style records; its value selects the
                        // CSV behaviour below.
                        bool usingEvents = record.Metadata.TryGetValue("*Event", out var eventMode);
                        // Event-style records pass through either filter; other records only
                        // through the main filter.
                        if ((usingEvents && MatchSplunkEventFilter(record)) || MatchSplunkFilter(record))
                        {
                            // (A) One-to-one ICdfTraceRecord conversion: no need for TC's
                            var cdfTraceRecord = new CdfTraceRecord(record);

                            // Original properties plus auto-added 'static' ones
                            var extendedProperties = ((IHaveMetadataDictionary)cdfTraceRecord.Metadata).GetDictionary();

                            if (usingEvents)
                            {
                                // "NoCDF", in any case, keeps an event-style record out of the CSV
                                // and sends it only to the senders.
                                if (!"NoCDF".Equals(eventMode, StringComparison.OrdinalIgnoreCase))
                                {
                                    // The copy is numbered only without sorting; with sorting the
                                    // handler assigns the number.
                                    if (!_sortingHeapEnabled)
                                    {
                                        cdfTraceRecord.TraceNumber = _traceNumber++;
                                    }
                                    _csvProvider.OnHandleRecord(cdfTraceRecord);
                                }

                                // Force cleanup CAS events: remove residual '*Event' key
                                extendedProperties.Remove("*Event");
                            }
                            else
                            {
                                if (!_sortingHeapEnabled)
                                {
                                    cdfTraceRecord.TraceNumber = _traceNumber++;
                                }
                                _csvProvider.OnHandleRecord(cdfTraceRecord);
                            }

                            // Add the 'static' metadata
                            foreach (var entry in _staticMetadata)
                            {
                                if (!extendedProperties.ContainsKey(entry.Key))
                                {
                                    extendedProperties.Add(entry.Key, entry.Value);
                                }
                            }

                            // Reading Value through ?. skips the lookup on non-ORT sites and after
                            // polling has stopped.
                            var provisioningState = _provisioningState?.Value;
                            if (provisioningState != null)
                            {
                                extendedProperties.Add("ProvisioningState", provisioningState);
                            }

                            // The same enriched copy goes to both senders.
                            if (_splunkSender != null)
                            {
                                _splunkSender.Send(cdfTraceRecord);
                            }

                            _grafanaLokiSender?.Send(cdfTraceRecord);
                        }
                        else
                        {
                            // Records that fail the filters still go to CSV, with the same
                            // clone-or-number rule as above.
                            if (_sortingHeapEnabled)
                            {
                                record = record.Clone();
                            }
                            else
                            {
                                record.TraceNumber = _traceNumber++;
                            }
                            _csvProvider.OnHandleRecord(record);
                        }
                    }
                }
                else
                {
                    //Native ETW not handled by CDF (Trace Source), 
                    //wrap it into ICdfTraceRecord and apply filters

                    var tc = new TC(default(TC.Empty))
                        .Add("EventID", traceEvent.ID.ToString())
                        .Add("EventName", traceEvent.EventName)
                        .Add("Task", traceEvent.Task.ToString())
                        .Add("TaskName", traceEvent.TaskName);
                    // Payload names are collected so static metadata below cannot overwrite a
                    // payload field of the same name.
                    var payloadNames = new HashSet<string>();
                    for (int i = 0; i < traceEvent.PayloadNames.Length; i++)
                    {
                        var key = traceEvent.PayloadNames[i];
                        payloadNames.Add(key);
                        tc.Add(key, traceEvent.PayloadValue(i).ToString());
                    }

                    // Wrap native ETW records
                    var record = new CdfTraceRecord(
                        _sortingHeapEnabled ? 0 : _traceNumber++,
                        traceEvent.TimeStamp,
                        CdfTimeSource.TraceStart,
                        traceEvent.ProcessID,
                        traceEvent.ThreadID,
                        traceEvent.ProcessorNumber,
                        traceEvent.ProviderName,
                        CdfClassFromTraceEventLevel(traceEvent.Level),
                        0,
                        traceEvent.FormattedMessage,
                        null,
                        null,
                        0,
                        tc.ToString());

                    // Add TC from CdfCaptureService configuration
                    foreach (var entry in _staticMetadata)
                    {
                        // These additions come after tc.ToString() was passed to the record, and
                        // are carried by the EventTrace sent below.
                        if (!payloadNames.Contains(entry.Key))
                        {
                            tc.Add(entry.Key, entry.Value);
                        }
                    }

                    //add to csv provider - for capture
                    _csvProvider.OnHandleRecord(record);

                    //send to splunk
                    if (_splunkSender != null || _grafanaLokiSender != null)
                    {
                        // Native events use only the main filter; event filters apply only to
                        // CDF-managed records.
                        if (MatchSplunkFilter(record))
                        {
                            var provisioningState = _provisioningState?.Value;
                            if (provisioningState != null)
                            {
                                tc.Add("ProvisioningState", provisioningState);
                            }

                            // These extra ETW fields are added only for forwarded events.
                            tc.Add("ActivityID", traceEvent.ActivityID.ToString())
                              .Add("EventIndex", traceEvent.EventIndex.ToString())
                              .Add("Channel", traceEvent.Channel.ToString())
                              .Add("Source", traceEvent.Source.ToString()) // Source is ETW_EVENT_SOURCE aka TraceEventNativeMethods.ETW_EVENT_SOURCE, private and undocumented
                              .Add("Level", traceEvent.Level.ToString())
                              .Add("Opcode", traceEvent.Opcode.ToString())
                              .Add("OpcodeName", traceEvent.OpcodeName)
                              .Add("Keywords", traceEvent.Keywords.ToString());

                            // Invariant culture keeps the numbers free of locale-specific
                            // formatting.
                            tc.Add("ProcessID", traceEvent.ProcessID.ToString(CultureInfo.InvariantCulture))
                              .Add("ThreadID", traceEvent.ThreadID.ToString(CultureInfo.InvariantCulture))
                              .Add("ProcessorNumber", traceEvent.ProcessorNumber.ToString(CultureInfo.InvariantCulture));

                            // Suppression affects only forwarding; the CSV record above always
                            // gets FormattedMessage.
                            var message = _suppressEtwAotMessage ? null : traceEvent.FormattedMessage;

                            // The ETW source type separates native events from CDF records in the
                            // senders' output.
                            var eventTrace = new EventTrace(traceEvent.TimeStamp, traceEvent.ProviderName, tc, message)
                            {
                                SourceType = "XaXd:CdfCapture.ETW" // overrides the 'sourcetype' http sender header
                            };

                            _splunkSender?.Send(eventTrace);
                            _grafanaLokiSender?.Send(eventTrace);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A NullReferenceException while the capture session is null is dropped without
                // logging, which keeps events arriving around session shutdown from filling the
                // log.
                if (_cdfCaptureService.CaptureSession == null && e is NullReferenceException)
                {
                    return;
                }

                try
                {
                    _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.OnHandleTraceEvent - Error: {e}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the provisioning state while it is not in the unmuted list, and null when the
        /// key or value is missing or when an unmuted state ends polling.
        /// </summary>
        private string ObtainProvisioningState()
        {
            if (_provisioningKey == null)
            {
                // A missing key leaves the field null, so each later poll retries the open.
                _provisioningKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Obrotro\\Provisioning");
            }

            if (_provisioningKey != null)
            {
                var provisioningState = _provisioningKey.GetValue("State") as string;
                if (!string.IsNullOrEmpty(provisioningState))
                {
                    // Example: "CompletedNew" becomes ";completednew;", which matches the default
                    // list as a whole entry, while a state "complete" would not match because
                    // ";complete;" is not a substring.
                    var cmp = ";" + provisioningState.ToLowerInvariant() + ";";

                    // CDF like 'cmp' logic
                    if (_unmutedProvisioningStates.IndexOf(cmp, StringComparison.Ordinal) != -1)
                    {
                        // Stop watching provisioningState
                        Interlocked.Exchange(ref _provisioningState, null)?.Dispose();

                        // Release provisioning reg key
                        Interlocked.Exchange(ref _provisioningKey, null)?.Dispose();

                        return null;
                    }

                    // The state is returned in its original case, not lowercased.
                    return provisioningState;
                }
            }

            return null;
        }

        /// <summary>
        /// Always, Critical and Error map to Error; Warning and Verbose map directly; Informational
        /// and any other value fall to Information.
        /// </summary>
        private static CdfClass CdfClassFromTraceEventLevel(TraceEventLevel level)
        {
            switch (level)
            {
                case TraceEventLevel.Always:
                case TraceEventLevel.Critical:
                case TraceEventLevel.Error:
                    return CdfClass.Error;

                case TraceEventLevel.Warning:
                    return CdfClass.Warning;

                case TraceEventLevel.Verbose:
                    return CdfClass.Verbose;
            }
            return CdfClass.Information;
        }

        #region Dispose Pattern

        /// <summary>
        /// Order: Splunk sender, then Loki sender, then the CSV sorting flush; each step logs its
        /// own failure so the later steps still run.
        /// </summary>
        public void Dispose()
        {
            if (_splunkSender != null)
            {
                // Splunk 'EventMaxCharLength' handling may cause SplunkSender.Enqueue to pause for the async processing to complete,
                // therefore the actual 'Dispose' call is suspended by design until some other app code invokes SplunkSender.Enqueue again.
                // In our specific case the Cdf Capture service is being stopped and it just make sense to send all the data before Dispose.

                var splunkSender = Interlocked.Exchange(ref _splunkSender, null);
                // Interlocked.Exchange hands the sender to a single caller, so concurrent or
                // repeated Dispose calls flush and dispose it at most once.
                if (splunkSender != null)
                {
                    // Flush pending data
                    try
                    {
                        // Flushing before Dispose sends pending data, since the existing comment
                        // notes Dispose may otherwise wait on a later enqueue.
                        splunkSender.Flush();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {e}");
                        }
                        catch { }
                    }

                    // Sync code, like 10 seconds POST to Splunk
                    try
                    {
                        splunkSender.Dispose();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {e}");
                        }
                        catch { }
                    }
                }
            }

            // Same swap, flush and dispose sequence as for Splunk.
            if (_grafanaLokiSender != null)
            {
                var grafanaLokiSender = Interlocked.Exchange(ref _grafanaLokiSender, null);
                if (grafanaLokiSender != null)
                {
                    // Flush pending data
                    try
                    {
                        grafanaLokiSender.Flush();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {e}");
                        }
                        catch { }
                    }

                    // Sync code, like 10 seconds POST to Grafana Loki
                    try
                    {
                        grafanaLokiSender.Dispose();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {e}");
                        }
                        catch { }
                    }
                }
            }

            // Let's of not forget to flush CsvProvider
            try
            {
                // Runs even if both sender steps failed; without sorting it only resets the
                // counter.
                FlushSortingHandler();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"CdfCaptureService.EtwTraceEventhandler.Dispose - Error: {e}");
                }
                catch { }
            }
        }

        /// <summary>
        /// Flushes only Splunk; the Loki sender is flushed only in Dispose.
        /// </summary>
        public void FlushSplunk()
        {
            _splunkSender?.Flush();
        }

        /// <summary>
        /// With sorting, returns the handler's Flush result. Without sorting, it returns the next
        /// unused number and resets the counter to 1; after records 1 to 5 it returns 6.
        /// </summary>
        public long FlushSortingHandler()
        {
            if (_sortingHeapEnabled)
            {
                return ((CdfTraceRecordSortingHandler)_csvProvider).Flush(1);
            }
            long traceNumber = _traceNumber;
            _traceNumber = 1;
            return traceNumber;
        }

        #endregion
    }
}
