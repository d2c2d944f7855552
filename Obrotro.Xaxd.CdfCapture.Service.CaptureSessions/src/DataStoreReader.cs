/*
 * Polls a cloud configuration store once during construction and then every 60 seconds, and turns
 * new revisions of capture configuration into local state. Provider settings go to a JSON file
 * beside the executable and the capture session is told to apply them, while the other settings
 * are encrypted with DPAPI and written as binary registry values with their revision numbers. Each
 * poll gets the store client lazily and stops early when reading is switched off in app settings
 * or when a running XaXdCloudProxy process does the polling. Stored revision counters keep
 * unchanged nodes from being rewritten, and a failed poll drops the client so the next tick builds
 * a fresh one.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Obrotro.XenDesktop.Cloud.DataStore.Client;
using System.Diagnostics;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Created only through Start, whose constructor runs the first poll before returning.
    /// </summary>
    sealed class DataStoreReader : IDisposable
    {
        /// <summary>
        /// The returned reader has already polled once and started its timer, so a
        /// GrafanaLokiForwardingChanged handler set by the caller cannot see that first poll.
        /// </summary>
        public static DataStoreReader Start(ICaptureSession captureSession, TraceModule traceModule)
        {
            return new DataStoreReader(captureSession, traceModule);
        }

        /// <summary>
        /// Guards creation of the client in GetDataStoreClient.
        /// </summary>
        readonly object _dataStoreClientLock = new object();

        readonly ICaptureSession _captureSession;
        Timer _dataStoreTimer;
        DataStoreClient _dataStoreClient;   // Initially null, created when requested
        /// <summary>
        /// Refreshed each time a new client is built, then passed as customerId into the
        /// per-customer key paths.
        /// </summary>
        string _customerName;   // Initially null, read when data store client created
        string _controlPlaneId;    // Initially null, read from HKLM\Software\Obrotro\Config\ControlPlaneId
        string _tenantId;          // Initially null, read from HKLM\Software\Obrotro\Config\TenantId
        // Keep track of the revision numbers so we can check are we updating with the latest or not
        long _splunkConfigRevision;// Initially 0,
        /// <summary>
        /// Each counter holds the last revision written successfully. A node is rewritten only when
        /// the store reports a higher revision, so setting a counter back to 0 forces the next
        /// check of that node to rewrite it.
        /// </summary>
        long _ddcCdfConfigRevision;// Initially 0,
        long _azureConfigRevision; // Initially 0,
        long _actConfigRevision;   // Initially 0,
        readonly TraceModule _traceModule;
        bool _grafanaLokiForwarding;

        public bool GrafanaLokiForwarding { get { return _grafanaLokiForwarding; } }
        /// <summary>
        /// Invoked on the polling thread: the constructor's thread for the first poll and a timer
        /// thread afterwards. It fires only when the forwarding value differs from the stored one.
        /// </summary>
        public Action<bool> GrafanaLokiForwardingChanged { get; set; }

        DataStoreReader(ICaptureSession captureSession, TraceModule traceModule)
        {
            _captureSession = captureSession ?? throw new ArgumentNullException("captureSession");
            _traceModule = traceModule ?? throw new ArgumentNullException("traceModule");

            // A missing or unparsable setting leaves reading off. The poll still builds the client
            // and updates the forwarding flag before it checks this value.
            if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.ReadDataStore"], out _readDataStore))
            {
                _readDataStore = false;
            }

            _traceModule.TraceInformation("DataStoreReader.Ctor - ReadDataStore = {0}", _readDataStore);

            // The first poll runs here, before the timer exists.
            PollDataStore(null);

            // Both the first delay and the period are 60 seconds, so the second poll comes a
            // minute after the one run above.
            _dataStoreTimer = new Timer(PollDataStore, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }

        public void Dispose()
        {
            // Exchanging in null makes a second Dispose a no-op.
            Interlocked.Exchange(ref _dataStoreTimer, null)?.Dispose();
        }

        /// <summary>
        /// Static, so this re-entry count is shared by every reader in the process, not kept per
        /// instance. Example: a tick that arrives while a poll is running raises the count from 1
        /// to 2 and returns, and its finally brings the count back to 1.
        /// </summary>
        static long _pollDataStoreSentinel;
        readonly bool _readDataStore;

        void PollDataStore(object state)
        {
            try
            {
                // The finally below decrements even on this early return, which keeps the count
                // balanced.
                if (Interlocked.Increment(ref _pollDataStoreSentinel) > 1L)
                {
                    // already running
                    return;
                }

                // The client is obtained before the read-data-store check. Creating it or fetching
                // the customer id can therefore fail, and reset the client, even when reading is
                // off.
                DataStoreClient dataStoreClient = GetDataStoreClient();
                bool loki = false;
                if (loki != _grafanaLokiForwarding)
                {
                    _grafanaLokiForwarding = loki;
                    GrafanaLokiForwardingChanged?.Invoke(loki);
                }

                if (!_readDataStore)
                {
                    return;
                }

                // When the proxy runs and polling is enabled for it, the proxy reads the store and
                // this poll ends.
                if (IsXaXdProxyRunning())
                {
                    return;
                }

                ReadCdfConfigFromDataStore(dataStoreClient, _customerName);
            }
            catch (Exception e)
            {
                // Only the client is dropped. Revision counters and cached ids survive, so the
                // next poll gets a new client and customer id but rewrites only nodes whose
                // revision rose.
                _traceModule.TraceWarning("DataStoreReader.PollDataStore - Error: {0}", e);
                // Reset on exception so it might be recreated (or not) on next attempt
                Interlocked.Exchange(ref _dataStoreClient, null);
            }
            finally
            {
                Interlocked.Decrement(ref _pollDataStoreSentinel);
            }
        }

        /// <summary>
        /// Each of the three parts keeps its own revision and catches its own errors, so one
        /// failing node doesn't stop the rest. The outer catch covers failures reading the top node
        /// or the feature flag, and it logs only the innermost exception's message.
        /// </summary>
        private void ReadCdfConfigFromDataStore(DataStoreClient dataStoreClient, string customerId)
        {

            try
            {
                var cdfCapturePrefix = "services/xdcdfcaptureservice";
                var cdfCaptureNode = dataStoreClient.GetKeyValue(cdfCapturePrefix, 1, 100);

                if (cdfCaptureNode != null && cdfCaptureNode.Children.Count > 0)
                {
                    string splunkConfig = null;

                    // Children are matched by their Self name, ignoring case, and only the first
                    // match is used.
                    var splunk = cdfCaptureNode.Children.FirstOrDefault(item => item.Self.Equals("splunk", StringComparison.OrdinalIgnoreCase));
                    if (splunk != null)
                    {
                        // The splunk text is captured whenever the node exists, but it is written
                        // to the registry only inside the DDC step below.
                        splunkConfig = splunk.Values.ToString();
                        // A newer splunk revision resets the other three counters to 0, so every
                        // later step in this same pass treats its node as new and rewrites it.
                        if (_splunkConfigRevision < splunk.Revision)
                        {
                            // force ddc config to be reapplied
                            _ddcCdfConfigRevision = 0;
                            _azureConfigRevision = 0;
                            _actConfigRevision = 0;

                            _splunkConfigRevision = splunk.Revision;
                        }
                    }

                    var ddcCdfConfig = cdfCaptureNode.Children.FirstOrDefault(item => item.Self.Equals("ddc", StringComparison.OrdinalIgnoreCase));


                    // Example: with the stored counter at 0 and the node at revision 5, the config
                    // is written. The next poll that still sees revision 5 skips it.
                    if (ddcCdfConfig != null && _ddcCdfConfigRevision < ddcCdfConfig.Revision)
                    {
                        _traceModule.TraceInformation("DataStoreReader.ReadCdfConfigFromDataStore - Set new CDF config for DDC");
                        try
                        {
                            var ddcCdfConfigStr = ddcCdfConfig.Values.ToString();

                            // The two ids are the DPAPI purposes below, so they must be loaded
                            // first.
                            CacheControlPlaneIdAndTenantId();

                            if (splunkConfig != null) // if null then already applied
                            {
                                // Unprotecting this data needs the same application name, control
                                // plane id and tenant id.
                                DpapiDataProtector splunkDataProtector = new DpapiDataProtector("CdfCaptureService", _controlPlaneId, _tenantId);
                                byte[] encryptedData = splunkDataProtector.Protect(Encoding.UTF8.GetBytes(splunkConfig));
                                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfig", encryptedData, RegistryValueKind.Binary);
                                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfigRevision", ddcCdfConfig.Revision, RegistryValueKind.QWord);
                            }

                            // save NEW provider info to file
                            File.WriteAllText(TraceProvidersNewJsonFileName, ddcCdfConfigStr);

                            // tell provider manager new configs are ready; before OnStart has built
                            // the capture (the first poll), that build reads them
                            if (_captureSession.CanApplyConfig)
                                _captureSession.ApplyConfig(true);

                            // Recorded only after the registry, file and apply steps succeed. If
                            // any of them throws, the counter stays put and the next poll retries
                            // the whole DDC step.
                            _ddcCdfConfigRevision = ddcCdfConfig.Revision;
                        }
                        catch (Exception e)
                        {
                            _traceModule.TraceError("DataStoreReader.ReadCdfConfigFromDataStore - Error: {0}", e);
                        }
                    }

                    
                    bool cdfLogUploadEnabled = false;
                    // A missing Enabled value, or one that doesn't parse as a boolean, leaves
                    // upload off, which blocks the act config step below.
                    if (dataStoreClient.GetFeature("actlogupload").TryGetValue("Enabled", out string cdfLogUploadEnabledstr) == true)
                    {
                        if (bool.TryParse(cdfLogUploadEnabledstr, out bool enabled) == true)
                        {
                            cdfLogUploadEnabled = enabled;
                        }
                    }

                    // The per-customer path uses the customer id cached when the current client
                    // was created.
                    var azureCdfConfig = dataStoreClient.GetKeyValue(String.Format("customers/{0}/services/cdfcapture/azureconfig", customerId), 1, 100);

                    if (azureCdfConfig != null && _azureConfigRevision < azureCdfConfig.Revision)
                    {
                        _traceModule.TraceInformation("DataStoreReader.ReadCdfConfigFromDataStore - Set new Azure config for DDC");
                        try
                        {
                            var util = azureCdfConfig.Values.ToString();

                            CacheControlPlaneIdAndTenantId();

                            DpapiDataProtector azureConfigDataProtector = new DpapiDataProtector("CdfCaptureService", _controlPlaneId, _tenantId);
                            byte[] encryptedData = azureConfigDataProtector.Protect(Encoding.UTF8.GetBytes(azureCdfConfig.Values.ToString()));

                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "AzureConfig", encryptedData, RegistryValueKind.Binary);
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "AzureConfigRevision", azureCdfConfig.Revision, RegistryValueKind.QWord);
                            // Advanced only after both registry writes succeed, so a failed write
                            // is retried on the next poll.
                            _azureConfigRevision = azureCdfConfig.Revision;

                        }
                        catch (Exception e)
                        {
                            _traceModule.TraceError("DataStoreReader.ReadCdfConfigFromDataStore - Error: {0}", e);
                        }
                    }

                    //-------------------------------------------------------------------
                    // Get the actconfig.
                    //-------------------------------------------------------------------
                    var azureActConfig = dataStoreClient.GetKeyValue(String.Format("customers/{0}/services/autoconfigtool/azureconfig", customerId), 1, 100);

                    // All three conditions must hold. A newer revision seen while upload is off is
                    // not recorded, so it is applied on a later poll once upload is enabled.
                    if (azureActConfig != null && (_actConfigRevision< azureActConfig.Revision) && cdfLogUploadEnabled)
                    {
                        _traceModule.TraceInformation("DataStoreReader.ReadAutoConfigFromDataStore - Set new Azure config for DDC");
                        try
                        {
                            var config = azureActConfig.Values.ToString();

                            CacheControlPlaneIdAndTenantId();
                            // Uses AutoBackupRestore as the application name, unlike the other two
                            // protectors, so it must be unprotected under that name.
                            DpapiDataProtector azureConfigDataProtector = new DpapiDataProtector("AutoBackupRestore", _controlPlaneId, _tenantId);
                            byte[] encryptedData = azureConfigDataProtector.Protect(Encoding.UTF8.GetBytes(config));

                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ActConfig", encryptedData, RegistryValueKind.Binary);
                            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "ActConfigRevision", azureActConfig.Revision, RegistryValueKind.QWord);
                            _actConfigRevision = azureActConfig.Revision;

                        }
                        catch(Exception e)
                        {
                            _traceModule.TraceError("DataStoreReader.ReadAutoConfigFromDataStore - Error: {0}", e);
                        }
                    }


                }
            }
            catch (Exception exception)
            {
                _traceModule.TraceWarning("DataStoreReader.ReadCdfConfigFromDataStore - Error getting XdCdfCaptureService config from DataStore: {0}", exception.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Reads each id only while it is still null. A missing or non-string value stays null and
        /// is read again on the next call.
        /// </summary>
        private void CacheControlPlaneIdAndTenantId()
        {
            if (_controlPlaneId == null)
            {
                _controlPlaneId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
            }
            if (_tenantId == null)
            {
                _tenantId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;
            }
        }

        /// <summary>
        /// The field is read once into a local. When that is null, a client is created under the
        /// lock, published with Interlocked.Exchange, and its customer id is fetched. The id stays
        /// cached until an exception in PollDataStore clears the client.
        /// </summary>
        private DataStoreClient GetDataStoreClient()
        {
            var localRef = _dataStoreClient;
            if (localRef == null) // lazy and volatile just like lazy
            {
                lock (_dataStoreClientLock)
                {
                    if (localRef == null)
                    {
                        localRef = new DataStoreClient();
                        Interlocked.Exchange(ref _dataStoreClient, localRef);
                    }

                    _customerName = localRef.GetCustomerId();
                }
            }

            return localRef;
        }

        private bool IsXaXdProxyRunning()
        {
            var processes = Process.GetProcessesByName("XaXdCloudProxy");
            // A missing value, or any value other than False in any case, leaves the proxy in
            // charge.
            var doWeReadDataStore = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "PollDataStoreEnabled", null) as string;
            // Example: with the proxy running and PollDataStoreEnabled set to false, this returns
            // false and the service reads the store itself. With no proxy process at all, it also
            // returns false.
            if (processes.Length > 0 && !String.Equals(doWeReadDataStore, bool.FalseString, StringComparison.OrdinalIgnoreCase))
            {
                _traceModule.TraceVerbose("DataStoreReader.IsXaXdProxyRunning - XaXdProxy is running on this machine.");
                return true;
            }
            else
            {
                _traceModule.TraceVerbose("DataStoreReader.IsXaXdProxyRunning - CdfCaptureService reading from DataStore.");
                return false;
            }
        }

        /// <summary>
        /// Static, so the path is fixed from the entry assembly's location when the class is first
        /// used.
        /// </summary>
        public static readonly string TraceProvidersNewJsonFileName = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "TraceProviders.new.json");   // Provider's new configurations file, beside the exe where TraceProvidersInfo reads it
    }
}
