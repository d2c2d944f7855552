/*
 * Runs one install of an update package as a small state machine whose state lives in the
 * registry, so that it survives a process exit or a reboot. Start loads the component's
 * IInstallConfig through the injected loader and chooses a step from the stored State and the
 * Reboot and Resume flags. The config handlers report their outcome by writing State, Error and
 * the flags back through IInstallManager. An Idle run downloads, validates and installs. A later
 * Start in InProgress finishes through OnReboot, OnResume or straight to Done. Reset returns the
 * stored values to Idle and empty so that a new run can begin.
 */
using System;
using System.Globalization;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Newtonsoft.Json;
using System.Net.Http;

namespace Obrotro.UpdateServices.UpdateAgent
{
    public class InstallManager : IDisposable, IInstallManager
    {
        #region Constants

        /// <summary>
        /// Value names under the single registry key that holds all persisted install state.
        /// </summary>
        private static class Constants
        {
            public const string RegKey = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent\InstallManager";
            public const string Reboot = "Reboot";
            public const string Resume = "Resume";
            public const string State = "State";
            public const string UpdateFile = "UpdateFile";
            public const string ScheduledUpdateId = "ScheduledUpdateId";
            public const string UpgradeInfo = "UpgradeInfo";
            public const string UpdateFamilyCvadVda = "C1FF9F3B-6CBA-4990-B029-108F463FB3BE";
            public const string UpdateFamilyVusAgent = "C1FF9F3B-6CBA-4990-B029-108F463FB3BB";
        }

        #endregion Constants

        #region IDispose
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly Func<ComponentType, IInstallConfig> _configLoader;
        /// <summary>
        /// Set only by Start, on every call, and cleared by Dispose.
        /// </summary>
        private IInstallConfig m_Config;
        // Track whether Dispose has been called.
        private bool disposed = false;

        public InstallManager(IHttpClientFactory httpClientFactory, Func<ComponentType, IInstallConfig> configLoader)
        {
            CustomLogger.TraceInfo("New Object Instantiation:" + nameof(InstallManager));
            _httpClientFactory = httpClientFactory;
            _configLoader = configLoader;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Later Dispose calls return here, so the disposal messages are logged only once.
            if (disposed)
                return;
            if (disposing && m_Config != null)
            {
                m_Config = null;
                CustomLogger.TraceInfo(string.Format("Object Disposed:{0}", m_Config == null));
            }
            CustomLogger.TraceInfo("Object Disposed:" + nameof(InstallManager));
            disposed = true;
        }
        #endregion

        public bool Reboot
        {
            get
            {
                bool reboot = false;
                // A missing value reads as "False". Text that bool.TryParse rejects, such as
                // "yes", also gives false, because TryParse fails.
                if (bool.TryParse(RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.Reboot, false.ToString(CultureInfo.InvariantCulture)), out reboot))
                {
                    return reboot;
                }
                else
                {
                    return false;
                }
            }
            set => RegistryConfiguration.SetSetting<string>(Constants.RegKey, Constants.Reboot, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool Resume
        {
            get
            {
                bool resume = false;
                if (bool.TryParse(RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.Resume, false.ToString(CultureInfo.InvariantCulture)), out resume))
                {
                    return resume;
                }
                else
                {
                    return false;
                }
            }
            set => RegistryConfiguration.SetSetting<string>(Constants.RegKey, Constants.Resume, value.ToString(CultureInfo.InvariantCulture));
        }

        public InstallManagerState State
        {
            get
            {
                InstallManagerState state;
                // Matching is case-sensitive, so a stored "idle" fails and falls back to Idle. A
                // numeric string such as "3" parses to Failure.
                if (Enum.TryParse(RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.State, InstallManagerState.Idle.ToString()), false, out state))
                {
                    return state;
                }
                else
                {
                    return InstallManagerState.Idle;
                }
            }
            set => RegistryConfiguration.SetSetting<string>(Constants.RegKey, Constants.State, value.ToString());
        }

        public string UpdateFile
        {
            // Empty when nothing was stored. Reset writes "" as well, so both cases look the same
            // to callers.
            get => RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.UpdateFile, string.Empty);
            set => RegistryConfiguration.SetSetting<string>(Constants.RegKey, Constants.UpdateFile, value);
        }

        public UpgradeInfo UpgradeInfo
        {
            get
            {
                // A missing value returns null. Reset stores null as the JSON text "null", which
                // is not a null string, and deserializing it also returns null.
                string packageInfoValue = RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.UpgradeInfo, null);
                if (packageInfoValue != null)
                {
                    return JsonConvert.DeserializeObject<UpgradeInfo>(packageInfoValue);
                }
                else
                {
                    return null;
                }
            }
            set => RegistryConfiguration.SetSetting<string>(Constants.RegKey, Constants.UpgradeInfo, JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Unlike the other properties, Error is not written to the registry, so it only lasts as
        /// long as this instance.
        /// </summary>
        public string Error { get; set; }

        public void Start()
        {
            // Start never moves the state out of CriticalError. Reset, which writes Idle, does.
            if (State == InstallManagerState.CriticalError)
            {
                CustomLogger.TraceWarn(string.Format("Cannot start the InstallationManager, state = {0}", State));
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStartError,
                    Utility.GetMemberName(this), string.Format("Cannot start the InstallationManager, state = {0}", State));
                return;
            }

            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("LoadConfiguration :  state =  {0}", State));
            // UpgradeInfo must already be stored, because its ComponentType is read here. The
            // config is loaded again on every Start since it is held only in memory and the
            // process may have been restarted.
            m_Config = LoadConfiguration(UpgradeInfo.ComponentType);
            CustomLogger.TraceInfo(string.Format("Config Loaded : {0} Component Type = {1} State = {2}", m_Config != null, UpgradeInfo.ComponentType, State));
            if (State == InstallManagerState.Idle)
            {
                // InProgress is written to the registry before the handlers run. If the process
                // ends during them, a later Start takes the InProgress branch, and without a
                // Reboot or Resume flag that branch marks the run Done.
                State = InstallManagerState.InProgress;

                CustomLogger.TraceInfo(string.Format("Starting the InstallationManager, state = {0}", State));
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("OnDownloadAndValidate :  state =  {0}", State));              
                m_Config.OnDownloadAndValidate(this);
                // Any of these four states ends the run after download and validation. OnInstall
                // runs for every other state the handler left.
                if (State != InstallManagerState.Failure && State != InstallManagerState.Done &&
                    State != InstallManagerState.DownloadFailure && State != InstallManagerState.ValidationFailure)
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("OnInstall :  state =  {0}", State));
                    m_Config.OnInstall(this); // will fail if file does not exist
                }
            }
            else if (State == InstallManagerState.InProgress)
            {
                // Each flag is cleared before its handler runs. The reboot check at the end then
                // fires only if the handler sets a flag again.
                if (Reboot)
                {
                    Reboot = false;
                    CustomLogger.TraceInfo(string.Format("Rebooted the InstallationManager, state = {0}", State));
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("Rebooted the InstallationManager, state = {0}", State));
                    m_Config.OnReboot(this);
                }
                else if (Resume)
                {
                    Resume = false;
                    CustomLogger.TraceInfo(string.Format("Resuming the InstallationManager, state = {0}", State));
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("Resuming the InstallationManager, state = {0}", State));
                    m_Config.OnResume(this);
                }
                else
                {
                    // InProgress with neither flag set has nothing left to resume, so the run is
                    // recorded as complete.
                    State = InstallManagerState.Done;
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("InstallationManager completed, state = {0}", State));
                }
            }

            // The check runs after every branch, including the Idle path after OnInstall. The
            // persisted flag then sends the next Start into the InProgress branch.
            if (Reboot || Resume)
            {
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), "About to Reboot");
                Utility.Reboot();
            }
        }

        public void Reset()
        {
            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.InstallationManagerStart, Utility.GetMemberName(this), string.Format("Resetting the state"));
            Reboot = false;
            Resume = false;
            // These are the same defaults the getters fall back to. State is then set to Idle so
            // the next Start begins a fresh run.
            UpdateFile = "";
            UpgradeInfo = null;
            State = InstallManagerState.Idle;
        }

        public IInstallConfig LoadConfiguration(ComponentType componentType)
        {
            // The loader may return null. The result is only logged here, and Start uses whatever
            // it gets.
            IInstallConfig loadedConfig = this._configLoader.Invoke(componentType);
            CustomLogger.TraceInfo(string.Format("LoadConfiguration Complete : {0} Component Type = {1}", loadedConfig != null, componentType));
            return loadedConfig;
        }

        /// <summary>
        /// Stored by name through ToString, so renaming a member makes earlier stored values
        /// unparseable, and they then read as Idle.
        /// </summary>
        public enum InstallManagerState
        {
            Idle = 0,
            InProgress = 1,
            Rollback = 2,
            Failure = 3,
            Done = 4,
            CriticalError = 5,
            ValidationFailure = 6,
            DownloadFailure = 7
        }
    }
}
