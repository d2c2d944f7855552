using System;
using System.Linq;
using Newtonsoft.Json;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.Common;

namespace ScoutUtil.Utils.UsageCollection
{
    /// <summary>
    /// The UsageCollectionContext class is used to store the available usage collection context.
    /// </summary>
    public static class UsageCollectionContext
    {
        /// <summary>
        /// The custom dimension for installation type.
        /// </summary>
        const string CD1_InstallationType = "cd1";

        /// <summary>
        /// The custom dimension for Operating System and version.
        /// </summary>
        const string CD2_OS = "cd2";

        /// <summary>
        /// The custom dimension for hardware specifications.
        /// </summary>
        const string CD3_HardwareSpec = "cd3";

        /// <summary>
        /// The custom dimension for health check result.
        /// </summary>
        const string CD9_CheckResult = "cd9";

        /// <summary>
        /// Event category for HeartBeat which is a minimum event for uptime indexing.
        /// </summary>
        const string EC_HEART_BEAT = "HeartBeat";

        /// <summary>
        /// Event category for elements on graphic user interface.
        /// </summary>
        const string EC_SYSTEM = "System";

        /// <summary>
        /// Event category for Health Check.
        /// </summary>
        const string EC_HEALTH_CHECK = "HealthCheck";

        /// <summary>
        /// Event Category for the check alerts
        /// </summary>
        const string EC_CHECK_ALERTS = "CheckAlerts";

        /// <summary>
        /// Event category used in Collect Log.
        /// </summary>
        const string EC_COLLECT_LOG = "CollectLog";

        /// <summary>
        /// Event category used in Schedule.
        /// </summary>
        const string EC_SCHEDULE = "Schedule";

        /// <summary>
        /// Event category used in Trace Reproduce.
        /// </summary>
        const string EC_TRACE_REPRODUCE = "TraceReproduce";

        /// <summary>
        /// Event action for application launch.
        /// </summary>
        const string EA_APP_LAUNCH = "AppLaunch";

        /// <summary>
        /// Event action for element click.
        /// </summary>
        const string EA_ELEMENT_CLICK = "ElementClick";

        /// <summary>
        /// Event action for machine count of VDA, DDC, StoreFront and others.
        /// </summary>
        const string EA_MACHINE_COUNT = "MachineCount";

        /// <summary>
        /// Event action for check status.
        /// </summary>
        const string EA_CHECK_STATUS = "CheckStatus";

        /// <summary>
        /// Event action for machine type.
        /// </summary>
        const string EA_MACHINE_TYPE = "MachineType";

        /// <summary>
        /// Event action for schedule options.
        /// </summary>
        const string EA_OPTION = "Option";

        /// <summary>
        /// Event action for trigger time.
        /// </summary>
        const string EA_TRIGGER_TIME = "TriggerTime";

        /// <summary>
        /// Event action for failure case.
        /// </summary>
        const string EA_FAILURE = "Failure";

        /// <summary>
        /// Event action for execution time in time seconds.
        /// </summary>
        const string EA_EXECUTIONTIME = "ExecutionTime";

        /// <summary>
        /// Event action for schedule machine ratio.
        /// </summary>
        const string EA_SCHEDULE_RATIO = "ScheduleRatio";

        /// <summary>
        /// Event label for CheckExecution.
        /// </summary>
        public const string EL_CHECKEXECUTION = "CheckExecution";

        /// <summary>
        /// Event label for DetectMachineList.
        /// </summary>
        public const string EL_DETECTMACHINELIST = "DetectMachineList";

        /// <summary>
        /// Event label for RetrieveCloudVdaList.
        /// </summary>
        public const string EL_RETRIEVECLOUDVDALIST = "RetrieveCloudVdaList";

        /// <summary>
        /// Event action for schedule, trigger every X hour.
        /// </summary>
        const string EA_TRIGGER_REPEAT_AFTER = "RepeatAfter";

        /// <summary>
        /// Health check status: failure.
        /// </summary>
        public const int CHECK_STATUS_FAILURE = 0;

        /// <summary>
        /// Health check status: success.
        /// </summary>
        public const int CHECK_STATUS_SUCCESS = 1;

        /// <summary>
        /// Health check status: not applicable.
        /// </summary>
        public const int CHECK_STATUS_NA = 2;

        /// <summary>
        /// UI Element for the SaveLocally undocked.
        /// </summary>
        public const string UI_SAVE_LOCALLY = "SaveLocally";

        /// <summary>
        /// UI Element for the enableDataMasking undocked.
        /// </summary>
        public const string UI_DATA_MASKED = "DataMaskingEnabled";

        /// <summary>
        /// UI Element for the AddMachine undocked.
        /// </summary>
        public const string UI_ADD_MACHINE = "AddMachine";

        /// <summary>
        /// UI Element for the FindMachine undocked.
        /// </summary>
        public const string UI_FIND_MACHINE = "FindMachine";

        /// <summary>
        /// UI Element for the ImportMachine undocked.
        /// </summary>
        public const string UI_IMPORT_MACHINE = "ImportMachine";

        /// <summary>
        /// UI Element for the FilterMachine undocked.
        /// </summary>
        public const string UI_FILTER_MACHINE = "FilterMachine";

        /// <summary>
        /// UI Element for the Collect tab.
        /// </summary>
        public const string UI_COLLECT_TAB = "CollectTab";

        /// <summary>
        /// UI Element for the AutoFix undocked.
        /// </summary>
        public const string UI_DISABLE_AUTO_FIX = "AutoFixDisabled";

        /// <summary>
        /// UI Element for the ReproduceTab undocked.
        /// </summary>
        public const string UI_TRACE_REPRODUCE_TAB = "TraceReproduceTab";

        /// <summary>
        /// UI Element for the Schedule tab.
        /// </summary>
        public const string UI_SCHEDULE_TAB = "ScheduleTab";

        /// <summary>
        /// UI Element for the HealthCheck tab.
        /// </summary>
        public const string UI_HEALTH_CHECK_TAB = "HealthCheckTab";

        /// <summary>
        /// UI Element for the WithProxyServer undocked.
        /// </summary>
        public const string UI_WITH_PROXY = "WithProxy";

        /// <summary>
        /// UI Element for the Settings undocked.
        /// </summary>
        public const string UI_SETTINGS = "Settings";

        /// <summary>
        /// UI Element for the Help undocked.
        /// </summary>
        public const string UI_HELP = "Help";

        /// <summary>
        /// UI Element for the Update button undocked.
        /// </summary>
        public const string UI_UPDATE = "ChcUpdate";

        /// <summary>
        /// UI Element for the first time attaching case number.
        /// </summary>
        public const string UI_ATTACH_CASE = "AttachCase";

        /// <summary>
        /// UI Element for the feedback.
        /// </summary>
        public const string UI_FEEDBACK = "Feedback";

        /// <summary>
        /// UI Element for the schedule report in CHC.
        /// </summary>
        public const string UI_CHC_SCHEDULE_REPORT = "ScheduleReport";

        /// <summary>
        /// UI Element for the schedule shortcut button in CHC
        /// </summary>
        public const string UI_CHC_SCHEDULE_BUTTON = "ScheduleButton";

        /// <summary>
        /// UI Element for the schedule settings in CHC
        /// </summary>
        public const string UI_CHC_SCHEDULE_SETTINGS = "ScheduleSetting";

        /// <summary>
        /// Recorded through OnElementClick under the System category like the other UI_ element
        /// names; the string value is what appears as the event label.
        /// </summary>
        public const string UI_DATAMASKING_REVIEW_PREVIOUS_RESULT = "DataMaskingReviewPreviousResult";

        public const string UI_DATAMASKING_MASK_EVENT_LOG = "DataMaskingMaskEventLog";

        public const string UI_DATAMASKING_CREATE_MERGED_FILE = "DataMaskingCreateMergedFile";

        public const string UI_DATAMASKING_CUSTOMIZE_RULE = "DataMaskingCustomizeRule";

        /// <summary>
        /// The two upload credential names differ only by the word Cloud, so a click handler must
        /// pick the one matching the credential actually used.
        /// </summary>
        public const string UI_UPLOAD_OBROTRO_CREDENTIAL = "UploadWithObrotroCredential";
        public const string UI_UPLOAD_OBROTRO_CLOUD_CREDENTIAL = "UploadWithObrotroCloudCredential";

        public const string UI_STOP_COLLECT = "StopCollect";
        public const string UI_STOP_TRACE_REPRODUCE = "StopTraceReproduce";
        public const string UI_STOP_HEALTH_CHECK = "StopHealthCheck";

        public const string UI_RETRIEVE_MACHINE_FAILED = "RetrieveVdaListFailed";

        public const string UI_SCHEDULE_OUT_TO_EVENT_LOG = "ScheduleOutToEventLog";
        public const string UI_SCHEDULE_CUSTOM_TRIGGER = "ScheduleCustomTrigger";

        /// <summary>
        /// Application names rather than UI elements; they are never sent by any method in this
        /// class, so callers pass them as labels themselves.
        /// </summary>
        public const string SCOUT_APPLICATION = "Scout";
        public const string CHC_APPLICATION = "CHC";

        /// <summary>
        /// Public because it also serves as the event category of every CLI event below, while the
        /// action names stay private.
        /// </summary>
        public const string HEALTH_CHECK_CLI = "HealthCheckCLI";
        const string HEALTH_CHECK_CLI_SOURCE_NAME = "SourceName";
        const string HEALTH_CHECK_CLI_TIMING = "Timing";

        /// <summary>
        /// Set by InitCeipCollector; TrackCeipEvent replaces a null value with a NullCeipProvider,
        /// but OnClose reads it directly and throws if no event was tracked and init never ran.
        /// </summary>
        public static ICeipCollector CeipCollector { get; set; }

        /// <summary>
        /// Read from configuration in InitCeipCollector; only true allows real tracking.
        /// </summary>
        public static bool FullyGAEnabled { get; set; }

        /// <summary>
        /// True only when the configured track id equals the production id, so any override of the
        /// id disables real tracking.
        /// </summary>
        public static bool IsGAProd { get; set; }

        /// <summary>
        /// Evaluated once when the class is first touched; the setter lets callers override the
        /// detected region afterwards.
        /// </summary>
        public static bool IsEuRegion { get;set; } = Obrotro.SuppTools.Utility.RegionUtility.IsEuRegion();

        /// <summary>
        /// Must run before any event is tracked, otherwise events fall back to a DEBUG
        /// NullCeipProvider that keeps no app name or version.
        /// </summary>
        public static void InitCeipCollector(string appName, string appVersion)
        {
            FullyGAEnabled = AppConfig.getBoolValue(AppConfig.fullyGAToggleKey, AppConfig.defaultfullyGAToggleValue);

            // The production id doubles as the default, so a missing key still counts as
            // production.
            var trackid = AppConfig.getValue(AppConfig.gaTrackIdKey, AppConfig.prodGATrackID);
            if (trackid != AppConfig.prodGATrackID)
            {
                IsGAProd = false;
            }
            else
            {
                IsGAProd = true;
            }

            // use ceipCollector for FullyGA
            if (FullyGAEnabled
                && (!string.IsNullOrEmpty(AppConfig.getValue(AppConfig.fullyGAToggleKey, null)) || !IsEuRegion)
                && IsGAProd)
            {
                CeipCollector = new CeipGAProvider(trackid, appName, appVersion, CommonUtil.GetMachineUUID());
            }
            else
            {
                // The debug line is written only for the toggle case; EU or non-production
                // fallbacks log nothing here.
                if (!FullyGAEnabled)
                {
                    Logging.Debug("No GA upload");
                }

                CeipCollector = new NullCeipProvider(trackid, appName, appVersion, CommonUtil.GetMachineUUID());
            }

            Logging.Debug(string.Format("Init CEIP collector with ProdEnv={0} ", IsGAProd));
        }

        /// <summary>
        /// CEIP collector in internal publish version
        /// </summary>
        /// <param name="eventCategory"></param>
        /// <param name="eventAction"></param>
        /// <param name="eventLabel"></param>
        /// <param name="eventValue"></param>
        /// <param name="customKeyValPairSepByAmp"></param>
        private static void TrackCeipEvent(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null, string customKeyValPairSepByAmp = null)
        {
            // Lazy fallback keeps tracking calls from throwing when InitCeipCollector was skipped.
            if (CeipCollector == null)
            {
                CeipCollector = new NullCeipProvider("DEBUG", "DEBUG", "0.0.0.0", CommonUtil.GetMachineUUID());
            }

            CeipCollector.TrackCeipEvent(eventCategory, eventAction, eventLabel, eventValue, customKeyValPairSepByAmp);
        }

        /// <summary>
        /// Method is invoked when the tool is closing.
        /// </summary>
        public static void OnClose()
        {
            CeipCollector.Close(); 
        }

        /// <summary>
        /// Method is invoked when the tool is starting.
        /// </summary>
        /// <param name="installationType">the installation type of the current machine combines the ServerOS and the role installed.</param>
        public static void OnHeartBeat(string installationType, string osInfo="", string hardwareSpec="")
        {            
            // Custom dimensions travel as one key=value string joined with '&', for example
            // "cd1=Controller&cd2=&cd3=" when OS and hardware are left empty; values are not
            // escaped, so an '&' or '=' inside them splits the pair.
            TrackCeipEvent(EC_HEART_BEAT, EA_APP_LAUNCH, null, null, $"{CD1_InstallationType}={installationType}&{CD2_OS}={osInfo}&{CD3_HardwareSpec}={hardwareSpec}");
        }

        /// <summary>
        /// Method is invoked to track the source name of the health check CLI.
        /// </summary>
        /// <param name="sourceName"></param>
        public static void OnSourceName(string sourceName)
        {
            // The source name travels as the label.
            TrackCeipEvent(HEALTH_CHECK_CLI, HEALTH_CHECK_CLI_SOURCE_NAME, sourceName, null, null);
        }

        public static void OnParameterUsed(string parameterName, string parameterValue)
        {
            // The parameter name is used as the action itself, so each distinct parameter becomes
            // its own action under the CLI category.
            TrackCeipEvent(HEALTH_CHECK_CLI, parameterName, parameterValue, null, null);
        }

        public static void OnHealthCheckCliExecutionTime(string statusCode, double totalSeconds)
        {
            // Seconds are rounded to a whole number before sending, so 2.5 becomes "2" under .NET
            // banker's rounding and 3.5 becomes "4".
            TrackCeipEvent(HEALTH_CHECK_CLI, HEALTH_CHECK_CLI_TIMING, statusCode, Math.Round(totalSeconds).ToString(), null);
        }

        /// <summary>
        /// Method is invoked when the element is clicked.
        /// </summary>
        /// <param name="uiElementName"></param>
        public static void OnElementClick(string uiElementName)
        {
            TrackCeipEvent(EC_SYSTEM, EA_ELEMENT_CLICK, uiElementName);
        }

        /// <summary>
        /// Method is invoked when the machine count is collected.
        /// </summary>
        /// <param name="machineType"></param>
        /// <param name="os"></param>
        /// <param name="hardwareSpec"></param>
        public static void OnMachineCount(string machineType, string os=null, string hardwareSpec=null)
        {
            var customDimension = $"{CD2_OS}={os}&{CD3_HardwareSpec}={hardwareSpec}";
            // Value "1" lets each call count as one machine; a null os or hardwareSpec leaves an
            // empty value after its '='.
            TrackCeipEvent(EC_SYSTEM, EA_MACHINE_COUNT, machineType, "1", customDimension);
        }

        /// <summary>
        /// Method is invoked when the Health Check is finished.
        /// </summary>
        /// <param name="checkName"></param>
        /// <param name="checkStatus"></param>
        public static void OnHealthCheckStatus(string checkName, int checkStatus)
        {
            // checkStatus is expected to be one of the CHECK_STATUS_ constants, 0, 1 or 2, and is
            // sent as cd9.
            string customDimension = $"{CD9_CheckResult}={checkStatus}";
            TrackCeipEvent(EC_HEALTH_CHECK, EA_CHECK_STATUS, checkName, null, customDimension);
        }

        /// <summary>
        /// Method is invoked when alert returned from Cloud Service when HealthCheck is finished.
        /// </summary>
        /// <param name="checkName"></param>
        /// <param name="alertName"></param>
        public static void OnHealthCheckAlerts(string checkName, string alertName)
        {
            // The check name becomes the action and the alert name the label, unlike the other
            // events whose action is a fixed constant.
            TrackCeipEvent(EC_CHECK_ALERTS, checkName, alertName);
        }

        /// <summary>
        /// Method is invoked when Health Check is finished.
        /// </summary>
        /// <param name="elName"></param>
        /// <param name="totalSeconds"></param>
        public static void OnHealthCheckExecutionTime(string elName, double totalSeconds)
        {
            // Seconds are rounded the same way as the CLI timing, so sub-second runs report "0" or
            // "1".
            TrackCeipEvent(EC_HEALTH_CHECK, EA_EXECUTIONTIME, elName, Math.Round(totalSeconds).ToString(), null);
        }

        /// <summary>
        /// Method is invoked when Collect Log is done.
        /// </summary>
        /// <param name="targetMachineType"></param>
        /// <param name="machineCount"></param>
        public static void OnCollectLog(string targetMachineType, int machineCount = 0)
        {
            // The count defaults to 0 and is sent as the event value.
            TrackCeipEvent(EC_COLLECT_LOG, EA_MACHINE_TYPE, targetMachineType, machineCount.ToString());
        }

        /// <summary>
        /// Method is invoked when CollectLogs failed.
        /// </summary>
        public static void OnCollectLogFailure()
        {
            TrackCeipEvent(EC_COLLECT_LOG, EA_FAILURE);
        }

        /// <summary>
        /// Method is invoked when schedule frequency option is updated.
        /// </summary>
        /// <param name="frequency"></param>
        public static void OnScheduleOption(string frequency)
        {
            TrackCeipEvent(EC_SCHEDULE, EA_OPTION, frequency);
        }

        /// <summary>
        /// Method is invoked when schedule time option is updated.
        /// </summary>
        /// <param name="triggerTime"></param>
        public static void OnScheduleTriggerTime(string triggerTime)
        {
            TrackCeipEvent(EC_SCHEDULE, EA_TRIGGER_TIME, triggerTime);
        }

        /// <summary>
        /// Method is invoked when the schedule machine ratio is tracked.
        /// </summary>
        /// <param name="ratio"></param>
        public static void OnScheduleMachineRatio(double ratio )
        {
            // ratio.ToString() follows the current culture, so 0.5 may be sent as "0,5" on some
            // locales.
            TrackCeipEvent(EC_SCHEDULE, EA_SCHEDULE_RATIO, ratio.ToString());
        }

        /// <summary>
        /// Method is invoked when schedule hour option is updated.
        /// </summary>
        /// <param name="hour"></param>
        public static void OnScheduleRepeatAfter(string hour)
        {
            TrackCeipEvent(EC_SCHEDULE, EA_TRIGGER_REPEAT_AFTER, hour);
        }

        /// <summary>
        /// Method is invoked when Trace and Reproduce from user.
        /// </summary>
        /// <param name="isTrace"></param>
        public static void OnTraceReproduce(bool isTrace = true)
        {
            // Only two fixed labels are possible: "trace" when isTrace is true, otherwise
            // "reproduce".
            if (isTrace)
            {
                TrackCeipEvent(EC_TRACE_REPRODUCE, EA_OPTION, "trace");
            }
            else
            {
                TrackCeipEvent(EC_TRACE_REPRODUCE, EA_OPTION, "reproduce");
            }
        }

        /// <summary>
        /// Method is invoked when Trace and Reproduce failed.
        /// </summary>
        public static void OnTraceReproduceFailure()
        {
            TrackCeipEvent(EC_TRACE_REPRODUCE, EA_FAILURE);
        }

        public static void parseJsonAlerts(string json)
        {
            
            // Throws on malformed JSON, and a null result or null MachineReports or Alerts list
            // throws NullReferenceException; nothing here catches either.
            TerminalResult terminalResult = JsonConvert.DeserializeObject<TerminalResult>(json);
            foreach (var machineReport in terminalResult.MachineReports)
            {
                foreach (var alert in machineReport.Alerts)
                {
                    Logging.Debug("Find alert in result: " + alert.IssueKey);
                    // Only the first check name of each alert is reported, and an empty CheckNames
                    // list throws.
                    OnHealthCheckAlerts(alert.CheckNames[0], alert.IssueKey);
                }
            }
        }        
    }
}
