/*
 * Runs a background agent that reports installed component versions to a controller service, polls
 * it for a scheduled upgrade, checks the upgrade's certificate and metadata, drives an install
 * manager, and refreshes keys. The constructor starts three timers: the updater runs at once and
 * then every 15 minutes, and the reporter and key refresher each first fire at a random minute
 * within a day and then daily. Upgrade progress is kept as a state string read and written through
 * RegistryConfiguration. Any status the controller does not accept is held in an in-memory cache
 * and retried on later updater ticks. Work that needs both locks takes the updater lock before the
 * reporter lock, and FetchAndSetMachineId runs before any call that passes MachineId.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Install;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Obrotro.UpdateServices.UpdateAgent.Utils;
using Obrotro.Xaxd.Utils.Hash;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Main service class for UpdateAgent
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class UpdateAgent : IDisposable
    {
        /// <summary>
        /// Names of the values stored under the agent's configuration key, plus the retry limit
        /// used by PublishCachedStatus.
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// Registry subkey under which State, NetworkSharePath and MachineId are read and
            /// written by the static properties below.
            /// </summary>
            public const string ConfigRegistry = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent";
            public const string State = "State";
            public const string NetworkSharePath = "NetworkSharePath";
            public const string MachineId = "MachineId";

            //Number of retries for status updates
            public const int MaxStatusCacheRetries = 8;
        }

        /// <summary>
        /// Source name passed to every event log entry this class writes.
        /// </summary>
        private const string EventSourceName = "Obrotro VDA Upgrade Agent Service";

        /// <summary>
        /// Stored as the enum member's name. It defaults to "Idle" when no value is set. Each get
        /// reads the setting again, so every State comparison in RunUpdater sees the latest stored
        /// value.
        /// </summary>
        public static string State
        {
            get => RegistryConfiguration.GetSetting<string>(Constants.ConfigRegistry, Constants.State, UpdateAgentState.Idle.ToString());
            set => RegistryConfiguration.SetSetting(Constants.ConfigRegistry, Constants.State, value);
        }

        /// <summary>
        /// Empty until FetchAndSetMachineId stores the id returned by the controller. Every
        /// controller call in this class passes this value.
        /// </summary>
        public static string MachineId
        {
            get => RegistryConfiguration.GetSetting<string>(Constants.ConfigRegistry, Constants.MachineId, string.Empty);
            set => RegistryConfiguration.SetSetting(Constants.ConfigRegistry, Constants.MachineId, value);
        }

        /// <summary>
        /// The literal is only the fallback returned when no value is stored under the key.
        /// </summary>
        public static string NetworkSharePath
        {
            get => RegistryConfiguration.GetSetting(
            Constants.ConfigRegistry,
            Constants.NetworkSharePath,
            "\\\\fileserver.example\\Users\\someuser\\Desktop\\Packages\\C1FF9F3B-6CBA-4990-B029-108F463FB3BD");
            set => RegistryConfiguration.SetSetting(Constants.ConfigRegistry, Constants.NetworkSharePath, value);
        }

        /// <summary>
        /// Lifecycle of an upgrade. Idle moves to UpdateAvailable once certificate and metadata
        /// checks pass, and UpdateAvailable moves to UpdateInProgress when the install manager is
        /// invoked. ResetAgentConfigs or a failed check returns the state to Idle.
        /// </summary>
        public enum UpdateAgentState
        {
            Idle = 0,
            UpdateAvailable = 1,
            UpdateInProgress = 2
        }

        /// <summary>
        /// Resolved lazily from the service provider by RunUpdater, RefreshKeys or ReportVersions.
        /// ReportVersions re-resolves it on every call and replaces this field.
        /// </summary>
        private IUpdateControllerClient m_UpdateController;
        private readonly IServiceProvider m_serviceProvider;
        /// <summary>
        /// Kept as fields so Dispose can stop them and so they stay referenced while the agent
        /// lives.
        /// </summary>
        private Timer m_timerReporter, m_timerUpdater, m_timerKeyDataRefresher;
        private string m_MachineSid = string.Empty;
        /// <summary>
        /// The reporter lock serializes version reporting. The updater lock serializes update
        /// checks and key refreshes and is what WaitForRunningTick probes.
        /// </summary>
        private readonly object m_timerLockReporter = new object(), m_timerLockUpdater = new object();
        private bool disposed = false;
        /// <summary>
        /// Last upgrade fetched from the controller, held in memory only. When it is null while an
        /// install is in progress, RunUpdater takes it from the install manager instead.
        /// </summary>
        private UpgradeInfo upgradeInfo;
        //Cache to hold pending status
        private List<StatusCacheModel> unreportedStatusCache = new List<StatusCacheModel>();

        /// <summary>
        /// Constructor
        /// </summary>
        public UpdateAgent(IServiceProvider serviceProvider)
        {
            CustomLogger.TraceVerb("Entry");

            CustomLogger.TraceInfo("New Object Instantiation:UpdateAgent");
            // The provider must be set before Start, because the updater timer's first tick uses
            // it.
            m_serviceProvider = serviceProvider;

            // The updater timer has a zero due time, so its first tick can begin on a thread-pool
            // thread before this constructor returns.
            Start(); // Add all timers
            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Starts the Update Agent
        /// </summary>
        private void Start()
        {
            CustomLogger.TraceVerb("Entry");

            try
            {
                // Each timer is created only when its field is null, so a timer that already
                // exists is never replaced.
                if (m_timerReporter == null)
                {
                    CustomLogger.TraceInfo("Initializing timer: Reporter");
                    var random = new Random();
                    // random.Next(0, 1439) returns 0 to 1438 minutes. For example, a draw of 600
                    // makes the first report 10 hours after start, then every 24 hours.
                    m_timerReporter = new Timer(OnTimerTickReporter, null, TimeSpan.FromMinutes(random.Next(0, 1439)), TimeSpan.FromDays(1));
                }

                if (m_timerUpdater == null)
                {
                    CustomLogger.TraceInfo("Initializing timer: Updater");
                    // First check runs immediately and then every 15 minutes. A tick that fires
                    // while the previous one still holds the updater lock waits for it, on its own
                    // thread.
                    m_timerUpdater = new Timer(OnTimerTickUpdater, null, TimeSpan.Zero, TimeSpan.FromMinutes(15));
                }

                if (m_timerKeyDataRefresher == null)
                {
                    CustomLogger.TraceInfo("Initializing timer: Keydata Refresher");
                    // Same scheme as the reporter timer, with its own random first delay in the 0
                    // to 1438 minute range.
                    var random = new Random();
                    m_timerKeyDataRefresher = new Timer(OnTimerTickKeydataRefresher, null, TimeSpan.FromMinutes(random.Next(0, 1439)), TimeSpan.FromDays(1));
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so any timers created before the failure
                // keep running.
                CustomLogger.TraceError($"{ex}");
            }

            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            CustomLogger.TraceVerb("Entry: Update Agent Dispose");
            // Timers are stopped and released on the managed path only; this class has no
            // finalizer work of its own.
            Dispose(true);
            // Prevents the finalizer from running for an already disposed object.
            GC.SuppressFinalize(this);
            CustomLogger.TraceVerb("Exit: Update Agent Dispose");
        }

        /// <summary>
        /// Dispose
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            CustomLogger.TraceVerb("Entry");

            //return if already disposed
            if (disposed)
            {
                // A second Dispose call returns here without touching the timers.
                return;
            }

            //if disposing is true, dispose all managed and unmanaged resources
            if (disposing)
            {
                // Cleanup
                if (m_timerReporter != null)
                {
                    // Change(Timeout.Infinite, 0) stops further callbacks before Dispose. A
                    // callback already running is not waited for; WaitForRunningTick can be used
                    // to wait for an updater or key-refresh tick.
                    m_timerReporter.Change(Timeout.Infinite, 0);
                    m_timerReporter.Dispose();
                    // Nulling the field means later code sees the timer as gone.
                    m_timerReporter = null;
                }
                if (m_timerUpdater != null)
                {
                    // Same stop-then-dispose order as the reporter timer.
                    m_timerUpdater.Change(Timeout.Infinite, 0);
                    m_timerUpdater.Dispose();
                    m_timerUpdater = null;
                }
                if (m_timerKeyDataRefresher != null)
                {
                    // Same stop-then-dispose order as the other timers.
                    m_timerKeyDataRefresher.Change(Timeout.Infinite, 0);
                    m_timerKeyDataRefresher.Dispose();
                    m_timerKeyDataRefresher = null;
                }
            }
            //disposing has been done
            disposed = true;
            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Waits up to the given time for a running updater (or keydata) tick to end; true when none runs.
        /// </summary>
        public bool WaitForRunningTick(TimeSpan timeout)
        {
            // Succeeds only when no updater or key-refresh tick holds the lock within the timeout.
            // Monitor is reentrant, so a thread already holding the lock also gets true.
            if (!Monitor.TryEnter(m_timerLockUpdater, timeout))
            {
                return false;
            }
            // The lock is released at once, so this only reports whether a tick was running. A new
            // tick may start right after true is returned.
            Monitor.Exit(m_timerLockUpdater);
            return true;
        }

        /// <summary>
        /// Gets called when Reporter timer ticks
        /// </summary>
        ///<remarks>
        ///Reports versions on every timertick
        /// </remarks>
        private void OnTimerTickReporter(object state)
        {
            CustomLogger.TraceVerb("OnTimerTickReporter Entry");

            // Keeps this daily report from overlapping the one-off ReportVersions calls made from
            // RunUpdater and RefreshKeys.
            lock (m_timerLockReporter)
            {
                CustomLogger.TraceVerb("OnTimerTickReporter Reporting Version");
                ReportVersions();
            }
        }

        /// <summary>
        /// Gets called when Updater timer ticks
        /// </summary>
        private void OnTimerTickUpdater(object state)
        {
            CustomLogger.TraceVerb("OnTimerTickUpdater Entry");

            // Update checks never overlap each other or a key refresh, because both use this lock.
            lock (m_timerLockUpdater)
            {
                CustomLogger.TraceVerb("OnTimerTickUpdater Checking for Updates");
                RunUpdater();
            }
        }

        /// <summary>
        /// Gets called when Keydata Refresher timer ticks
        /// </summary>
        private void OnTimerTickKeydataRefresher(object state)
        {
            CustomLogger.TraceVerb("OnTimerTickKeydataRefresher Entry");

            // Takes the updater lock and then the reporter lock, the same order as RunUpdater,
            // which takes the reporter lock while it already holds the updater lock.
            lock (m_timerLockUpdater)
            {
                lock (m_timerLockReporter)
                {
                    CustomLogger.TraceVerb("OnTimerTickKeydataRefresher reporter and updater lock acquired. Refreshing Keydata.json");
                    // Runs with both locks held, so no update check or version report can run
                    // during the refresh.
                    RefreshKeys();
                }
            }
            CustomLogger.TraceVerb("Reporter and updater lock released from keydata refresher");
        }

        private void RefreshKeys()
        {
            CustomLogger.TraceVerb("RefreshKeys Entry");
            try
            {
                // On first use the client is resolved and versions are reported once before the
                // refresh. That report runs under the reporter lock the caller already holds.
                if (m_UpdateController == null)
                {
                    m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();
                    //report versions once from refreshkeys if m_UpdateController is null
                    CustomLogger.TraceInfo("Reporting Versions once from RefreshKeys");
                    ReportVersions();
                }
                // Called on every refresh tick. Any exception here or in the setup above is logged
                // and swallowed, and the next daily tick tries again.
                m_UpdateController.Refresh();
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"{ex}");
            }
            CustomLogger.TraceVerb("RefreshKeys Exit");
        }

        /// <summary>
        /// Reports versions for different components to Core
        /// </summary>
        /// <remarks>
        /// Versions are read from installed MSI products or the registry and posted to Core
        /// If the combined Post call is unsuccesful, each version is posted with the previous API
        /// </remarks>
        private void ReportVersions()
        {
            CustomLogger.TraceVerb("Entry");

            // A failure anywhere, including in FetchAndSetMachineId, skips every remaining post
            // and is logged to both trace and event log.
            try
            {
                // Create UpdateController instance
                m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();

                // Get machine's unique ID and set in all subsequent Core API calls
                FetchAndSetMachineId();

                // Report version numbers reported by additional components
                List<ComponentConfiguration> configs = ComponentConfiguration.GetAll();
                // Collects one entry per component whose version could be read. Components with an
                // unknown check type or an empty version are left out.
                List<CompVersion> postBodyComponentsVersion = new List<CompVersion>();
                foreach (var config in configs)
                {
                    string version = string.Empty;

                    // Msi components are looked up by upgrade code through GetVersion. Registry
                    // components read a named value under a key.
                    switch (config.CheckType)
                    {
                        case CheckType.Msi:
                            if (GetVersion(config, out var compVersion))
                            {
                                version = compVersion;
                            }
                            break;

                        case CheckType.Registry:
                            version = VersionHelper.GetStringRegistryKeyValue(config.RegKey, config.ValueName);
                            break;

                        default:
                            CustomLogger.TraceError("Unrecognized CheckType in ComponentConfiguration, config: " + JsonConvert.SerializeObject(config));
                            // continue skips both the empty-version check and the Add for this
                            // config.
                            continue;
                    }

                    // Null is also caught here, for example when GetVersion found no matching
                    // product.
                    if (string.IsNullOrEmpty(version))
                    {
                        CustomLogger.TraceWarn("Version number is null or empty, config: " + JsonConvert.SerializeObject(config));
                        continue;
                    }
                    CustomLogger.TraceInfo($"\t* VersionType: {config.VersionType}, ComponentId: {config.ComponentType}, Name: {config.Name}, Version: {version}");
                    postBodyComponentsVersion.Add(new CompVersion(config.ComponentType, version));
                }
                // Sent even when the list is empty. GetAwaiter().GetResult() blocks the tick
                // thread and rethrows the task's own exception into the catch below.
                var (_, postStatus) = m_UpdateController.PostAdditionalComponentVersionsAsync(MachineId, postBodyComponentsVersion).GetAwaiter().GetResult();
                CustomLogger.TraceInfo($"PostAdditionalComponents API returned {postStatus} ");
                //controller is not yet updated. Use the existing API
                if (postStatus != HttpStatusCode.OK)
                {
                    // Any status other than OK, including NoContent, switches to one call per
                    // component. For example, three collected versions lead to three
                    // PostComponentVersionsAsync calls, whose results are only logged and not
                    // retried.
                    CustomLogger.TraceInfo($"PostAdditionalComponents API returned {postStatus} Try Previous API");
                    CustomLogger.EventLogManager.DetectedWarning(EventSourceName, EventIds.ReportVersion_ApiCall_Wrn,
                        Utility.GetMemberName(this),
                        $"PostAdditionalComponents API returned {postStatus} Try Previous API");
                    foreach (CompVersion postBodyComponentVersion in postBodyComponentsVersion)
                    {
                        var result = m_UpdateController.PostComponentVersionsAsync(MachineId, postBodyComponentVersion.ComponentType, postBodyComponentVersion.Version).GetAwaiter().GetResult();
                        CustomLogger.TraceInfo($"PostComponentVersions Api returned {result.Item2}");
                        CustomLogger.EventLogManager.DetectedInfo(EventSourceName, EventIds.ReportVersion_ApiCall_Info,
                                $"PostComponentVersions Api returned {result.Item2}");
                    }
                }
                // The collected list is written to the event log on both the combined and the
                // per-component path.
                CustomLogger.EventLogManager.DetectedInfo(EventSourceName, EventIds.ReportVersion_ApiCall_Info,
                        $"{JsonConvert.SerializeObject(postBodyComponentsVersion)}");
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"{ex}");
                CustomLogger.EventLogManager.DetectedError(EventSourceName, EventIds.ReportVersion_ApiCall_Err,
                        Utility.GetMemberName(this),
                        $"{ex}");
            }
            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Gets the version for a given config
        /// </summary>
        /// <returns>True if a matching product version is found, else false</returns>
        public bool GetVersion(ComponentConfiguration config, out string version)
        {
            // Null is the value left on every path that returns false.
            version = null;

            try
            { 
                List<Product> products = MsiSupport.EnumRelatedProducts(config.UpgradeCode);
                // With several related products, the first whose ProductName contains config.Name
                // wins. For example, a name of "Agent" matches "X Agent" before "X Tools". If none
                // match, the method falls through to false.
                if (products.Count > 1)
                {
                    CustomLogger.TraceWarn("EnumRelatedProducts did not return exactly one product, UpgradeCode: "+ config.UpgradeCode);

                    foreach (var product in products)
                    {
                        // Contains is ordinal and case-sensitive. A null product name or config
                        // name throws here, which the catch turns into false.
                        if (product.ProductName.Contains(config.Name))
                        {
                            version = product.ProductVersion;
                            return true;
                        }
                    }
                }
                else if (products.Count == 1)
                {
                    // With exactly one related product, its version is used without checking the
                    // name.
                    version = products.First().ProductVersion;
                    return true;
                }

                // Reached when there are no related products or none of several matched the name.
                return false;
            }
            catch (Exception ex)
            {
                // Errors from the MSI lookup are logged and treated as "no version", so
                // ReportVersions skips the component.
                CustomLogger.TraceError($"Version not found for Component: {config.Name} Because {ex}");
                return false;
            }
        }

        #region Updater

        /// <summary>
        /// Run the updater
        /// </summary>
        ///<remarks>
        ///Check for scheduled updates from core
        ///Verify the certificate and package metadata
        ///Take installation steps on receiving the response
        /// </remarks>
        private void RunUpdater()
        {
            // One pass does the following in order. It ensures a client exists and gets the
            // machine id, then retries cached statuses. In Idle it polls for and validates a
            // scheduled upgrade. Finally, in UpdateAvailable or UpdateInProgress it runs the
            // install manager and reports the outcome.
            CustomLogger.TraceVerb("Entry");

            try
            {
                // Create UpdateController instance
                if (m_UpdateController == null)
                {
                    // The first pass with no client reports versions once. It takes the reporter
                    // lock second, after the updater lock held by the caller, matching the key
                    // refresher's order.
                    m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();
                    //report versions once if m_UpdateController is null
                    CustomLogger.TraceInfo("Reporting Versions once from RunUpdater");
                    // This runs under m_timerLockUpdater, so the reporter lock is taken second
                    // here, as in the keydata refresher. ReportVersions must not run at the same
                    // moment as a reporter tick.
                    lock (m_timerLockReporter)
                    {
                        // Reached once the reporter lock is held, so a reporter tick cannot run
                        // ReportVersions at the same time.
                        CustomLogger.TraceInfo("Acquired lock: Invoking ReportVersions");
                        ReportVersions();
                    }
                }

                // Get machine ID and set it (covers very first machine registration case)
                FetchAndSetMachineId();

                // Publish cached machine status
                PublishCachedStatus();

                // Fetch updates (External Call to CORE)
                if (State == UpdateAgentState.Idle.ToString())
                {
                    // Polling happens only in Idle, so an upgrade already accepted or in progress
                    // is not fetched again. A null Item1 means nothing is scheduled, and the field
                    // is overwritten on each poll.
                    upgradeInfo = m_UpdateController.GetScheduledUpdatesByMachineIdAsync(MachineId).GetAwaiter().GetResult().Item1;
                    if (upgradeInfo != null)
                    {
                        CustomLogger.TraceInfo("Machine is scheduled for update:\n\t" + upgradeInfo.ReleaseVersion);
                        //Verify signature using X509 certificate
                        var certificate = new X509Certificate2(Convert.FromBase64String(upgradeInfo.PublicKeyCert));
                        // Returns whether the certificate passed, plus a nullable failure type
                        // used below to build the message sent to the controller.
                        var (x509ValidationResponse, failureType) = MetadataValidation.VerifyCertificate(certificate);
                        CustomLogger.TraceInfo($"Public Key Certificate Validation Response: {x509ValidationResponse}");
                        // If the certificate passes but VDAPackageInfo is null, State stays Idle.
                        // The install block below is then skipped and the next tick polls again.
                        if(x509ValidationResponse == true)
                        {
                            var vdaPackageInfo = upgradeInfo.VDAPackageInfo;
                            if (vdaPackageInfo != null)
                            {
                                // Package metadata is checked against the same certificate that
                                // was just validated.
                                var metadataResponseValidated = MetadataValidation.ValidateResponse(vdaPackageInfo, certificate);
                                CustomLogger.TraceInfo($"Package metadata valid: {metadataResponseValidated}");
                                if (metadataResponseValidated)
                                {
                                    // State now matches the install block below, so installation
                                    // starts in this same tick.
                                    State = UpdateAgentState.UpdateAvailable.ToString();
                                    CustomLogger.EventLogManager.DetectedInfo(EventSourceName,
                                        EventIds.RunUpdater_UpdateScheduled_Info,
                                        upgradeInfo.ReleaseVersion);
                                }
                                else
                                {
                                    CustomLogger.TraceError($"Metadata validation failed, packageReleaseName: " + upgradeInfo.ReleaseVersion);
                                    CustomLogger.EventLogManager.DetectedWarning(EventSourceName,
                                        EventIds.RunUpdater_MetadataValidation_Wrn,
                                        Utility.GetMemberName(this), $"Metadata validation failed, packageReleaseName: " + upgradeInfo.ReleaseVersion);
                                    // Returns to Idle and reports Error, so the next tick polls
                                    // the controller afresh. The return skips the install block.
                                    State = UpdateAgentState.Idle.ToString();
                                    ReportStatus(upgradeInfo.UpgradeId, MachineScheduleState.Error, "Metadata validation failed");
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // failureType may be null; the null-conditional leaves the message
                            // with no type text in that case.
                            string message = "Public Key Certificate Validation has failed. Failure type: " + failureType?.ToString();
                            CustomLogger.TraceError(message);
                            State = UpdateAgentState.Idle.ToString();
                            CustomLogger.EventLogManager.DetectedWarning(EventSourceName,
                                        EventIds.RunUpdater_CertificateValidationFailure_Wrn,
                                        Utility.GetMemberName(this), message);

                            // Used for a null or unrecognized failure type. Only Subject and Chain
                            // get specific messages.
                            var failureMessage = "Public key certificate validation failed (unknown failure)";
                            if(failureType != null)
                            {
                                switch (failureType)
                                {
                                    case CertificateValidationFailureType.Subject:
                                        failureMessage = "Public key certificate validation failed (subject validation)";
                                        break;
                                    case CertificateValidationFailureType.Chain:
                                        failureMessage = "Unable to perform upgrade validation checks. " +
                                        "See https://docs.example/en-us/daas/s-0040.html. " +
                                        "If the issue persists after you add the required URLs, contact Obrotro Technical Support.";
                                        break;
                                    default:
                                        break;
                                }
                            }
                            // The return keeps the install block from running. Since State is
                            // Idle, the next tick polls again.
                            ReportStatus(upgradeInfo.UpgradeId, MachineScheduleState.Error, failureMessage);
                            return;
                        }
                    }
                }

                // Invoke install manager (if all's well)
                if (State == UpdateAgentState.UpdateAvailable.ToString() || State == UpdateAgentState.UpdateInProgress.ToString())
                {
                    // UpdateInProgress is included so an install left unfinished by an earlier
                    // tick, or an earlier run of the process, is resumed. State is set before
                    // Start, so an interruption is seen as in progress next time.
                    var install_manager = m_serviceProvider.GetService<IInstallManager>();
                    State = UpdateAgentState.UpdateInProgress.ToString();

                    // The install manager receives the agent's upgrade info if it has none.
                    // Otherwise the agent takes the manager's info when its own field is null, for
                    // example when a new instance resumes an install.
                    if (install_manager.UpgradeInfo == null) install_manager.UpgradeInfo = upgradeInfo;
                    else if (upgradeInfo == null) upgradeInfo = install_manager.UpgradeInfo;

                    // After Start returns, the manager's State picks one of the outcome blocks
                    // below. A state matching none of them leaves the agent in UpdateInProgress,
                    // so the next tick calls Start again.
                    install_manager.Start();

                    // Report back Done state to core (if success)
                    if (install_manager.State == InstallManager.InstallManagerState.Done)
                    {
                        // Success is reported before Reset, so UpgradeId and the manager's
                        // UpgradeInfo are still set. If the controller does not accept the report,
                        // ReportStatus caches it.
                        ReportStatus(upgradeInfo.UpgradeId, MachineScheduleState.UpgradeSuccess, "Upgrade completed successfully or is already up to date");

                        if (install_manager.UpgradeInfo.ComponentType == ComponentType.VDA)
                        {
                            CustomLogger.EventLogManager.DetectedInfo(EventSourceName, EventIds.RunUpdater_VdaInstallationSuccess_Info,
                                install_manager.UpgradeInfo.ReleaseVersion);
                        }
                        else if (install_manager.UpgradeInfo.ComponentType == ComponentType.Plugins)
                        {
                            CustomLogger.EventLogManager.DetectedInfo(EventSourceName, EventIds.RunUpdater_PluginUpdateSuccess_Info,
                                install_manager.UpgradeInfo.ReleaseVersion);
                        }

                        // The manager is reset and the agent returns to Idle with no upgrade info,
                        // so the next tick polls for new work.
                        install_manager.Reset();
                        ResetAgentConfigs();
                    }

                    // Report error observed (if any)
                    if (install_manager.State == InstallManager.InstallManagerState.CriticalError ||
                        install_manager.State == InstallManager.InstallManagerState.Failure)
                    {
                        // The error text comes from the installation log for VDA and from the
                        // manager's Error for plugins. Any other component type leaves it null,
                        // which becomes "No error details".
                        string installation_errors = null;
                        if (install_manager.UpgradeInfo.ComponentType == ComponentType.VDA)
                        {
                            installation_errors = LogParser.GetInstallationErrorLogs();
                            CustomLogger.EventLogManager.DetectedError(EventSourceName, EventIds.RunUpdater_VdaInstallationFailure_Err,
                                Utility.GetMemberName(this),
                              "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);
                        }
                        else if (install_manager.UpgradeInfo.ComponentType == ComponentType.Plugins)
                        {
                            installation_errors = install_manager.Error;
                            CustomLogger.EventLogManager.DetectedError(EventSourceName, EventIds.RunUpdater_PluginUpdateError_Err,
                                Utility.GetMemberName(this),
                                "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);
                        }

                        if (string.IsNullOrEmpty(installation_errors))
                        {
                            installation_errors = "No error details";
                        }
                        CustomLogger.TraceInfo("Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);
                        // Reported as UpgradeFailure with the collected text appended, then both
                        // manager and agent are reset to Idle.
                        ReportStatus(upgradeInfo.UpgradeId, MachineScheduleState.UpgradeFailure, "Upgrade failed: " + installation_errors);
                        install_manager.Reset();
                        ResetAgentConfigs();
                    }

                    // Report error observed (if any) for downloads/metadata verification
                    if (install_manager.State == InstallManager.InstallManagerState.DownloadFailure ||
                        install_manager.State == InstallManager.InstallManagerState.ValidationFailure)
                    {
                        // For download and metadata validation failures, the manager's Error is
                        // used for every component type.
                        string installation_errors = install_manager.Error;
                        CustomLogger.TraceInfo("Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);

                        if (install_manager.UpgradeInfo.ComponentType == ComponentType.VDA)
                        {
                            CustomLogger.EventLogManager.DetectedWarning(EventSourceName, EventIds.RunUpdater_VdaInstallationMetadataDownloadFailure_Wrn,
                                Utility.GetMemberName(this),
                                "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);
                        }
                        else if (install_manager.UpgradeInfo.ComponentType == ComponentType.Plugins)
                        {
                            CustomLogger.EventLogManager.DetectedWarning(EventSourceName, EventIds.RunUpdater_PluginUpdateMetadataDownloadFailure_Wrn,
                                Utility.GetMemberName(this),
                                "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + installation_errors);
                        }

                        if (string.IsNullOrEmpty(installation_errors))
                        {
                            installation_errors = "No error details";
                        }
                        // Reported as UpgradeFailure like an install failure. The reset below
                        // returns the agent to Idle so the next tick polls again.
                        ReportStatus(upgradeInfo.UpgradeId, MachineScheduleState.UpgradeFailure, "Upgrade failed: " + installation_errors);
                        install_manager.Reset();
                        ResetAgentConfigs();
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"{ex}");
            }

            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Reset agent configs once an update attempt has finished
        /// </summary>
        private void ResetAgentConfigs()
        {
            // Clears the in-memory upgrade and returns the stored state to Idle. Both must be
            // reset, or the next tick would skip polling or reuse stale info.
            upgradeInfo = null;
            State = UpdateAgentState.Idle.ToString();
        }

        #endregion

        #region Common

        /// <summary>
        /// Gets and sets Machine Id
        /// </summary>
        public void FetchAndSetMachineId()
        {
            // Calculate my machine SID
            m_MachineSid = Utility.GetMachineSid();
            // The SID is recomputed on every call and used as the lookup key for the controller's
            // machine id.
            CustomLogger.TraceInfo($"Machine SID: {m_MachineSid}");

            // Get machine uid
            var result = m_UpdateController.GetMachineIdAsync(m_MachineSid).GetAwaiter().GetResult();

            // Set machine Id
            if (result.Item2 == HttpStatusCode.OK || result.Item2 == HttpStatusCode.NoContent)
            {
                // Only OK or NoContent store the returned id, both in the setting and on the
                // client. Any other status keeps the previous MachineId.
                MachineId = result.Item1.ToString();
                m_UpdateController.MachineId = MachineId;
                CustomLogger.TraceInfo($"Machine ID: {MachineId}");
            }
        }

        /// <summary>
        /// Reports the status to core
        /// </summary>
        public void ReportStatus(string upgradeId, MachineScheduleState machineScheduleState, string statusMessage)
        {
            //Post status to core with the given status code.
            HttpStatusCode? status = null;
            // A thrown call is logged and leaves status null, which the check below treats like a
            // rejected call, so the status is cached.
            try
            {
                status = m_UpdateController.PutScheduledUpdatesStateAsync(MachineId, upgradeId, machineScheduleState, statusMessage).GetAwaiter().GetResult().Item2;
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"{ex}");
            }
            //Check if core reported back successfully
            // Prefer to cache state in agent if core is unavailable or unable to correlate upgrade Id
            if (status != HttpStatusCode.OK && status != HttpStatusCode.NoContent)
            {
                // A status that could not be sent or got neither OK nor NoContent is cached, so it
                // is retried on later updater ticks instead of being lost; the cache lives in
                // memory only and starts empty with each new instance.
                unreportedStatusCache.Add(
                    new StatusCacheModel()
                    {
                        UpgradeId = upgradeId,
                        MachineScheduleState = machineScheduleState,
                        StatusMessage = statusMessage,
                        RetryCount = 0
                    });
            }
        }

        /// <summary>
        /// Publish pending updates reported to core
        /// </summary>
        public void PublishCachedStatus()
        {
            // Each pass adds 1 to an entry's RetryCount before resending it. An entry is dropped
            // when accepted or when the count exceeds 8. For example, with nine straight failures
            // it is dropped on the ninth pass, about two hours later on 15-minute ticks.
            List<StatusCacheModel> resolvedStatus = new List<StatusCacheModel>();
            //Iterate over all statuses not yet reported to core
            foreach (var status in unreportedStatusCache)
            {
                // increment retry count once
                status.RetryCount++;

                //Try reporting status to core again
                var response = m_UpdateController.PutScheduledUpdatesStateAsync(MachineId, status.UpgradeId, status.MachineScheduleState, status.StatusMessage).GetAwaiter().GetResult();
                //Check if core reported back successfully or if retry count has exceeded
                if (response.Item2 == HttpStatusCode.OK || response.Item2 == HttpStatusCode.NoContent || status.RetryCount > Constants.MaxStatusCacheRetries)
                {
                    // Resolved entries are collected and removed after the loop, because removing
                    // from the list while enumerating it throws InvalidOperationException. An
                    // exception from the PUT leaves this method, and the cache keeps every entry.
                    resolvedStatus.Add(status);
                }
            }

            //Remove all the successfully reported status
            foreach (var resolved in resolvedStatus)
            {
                // Entries that are neither accepted nor past the limit stay in the cache for the
                // next updater tick.
                unreportedStatusCache.Remove(resolved);
            }
        }
        #endregion
    }
}
