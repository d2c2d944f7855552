/*
 * Holds fixed English strings as static expression-bodied properties, so every read returns the
 * same literal. It also exposes embedded PowerShell scripts as byte arrays, read from the
 * assembly's manifest resources on every access. Format strings carry numbered placeholders for
 * string.Format. Status texts usually pair with a fix text for the same problem.
 */
using System.IO;

namespace ScoutUtil.Properties
{
    /// <summary>
    /// The library's user-visible strings and its embedded PowerShell scripts (Properties/*.ps1).
    /// Public, because ScoutUI reads it from its XAML and code.
    /// </summary>
    public class Resources
    {
        /// <summary>
        /// The status labels come in opposite pairs: Installed and Not installed, Present and Not
        /// present.
        /// </summary>
        public static string CdcStatusInstalled => "Installed";
        public static string CdcStatusNotInstalled => "Not installed";
        public static string CdcStatusPresent => "Present";
        public static string CdcStatusNotPresent => "Not present";
        /// <summary>
        /// Takes five arguments in order: total, succeeded, with issues, errors and the report
        /// location; fewer arguments make string.Format throw FormatException.
        /// </summary>
        public static string CHC_ScheduleEventLogCompleteWithIssue => "Scheduled health check completed. Total: {0}, succeeded: {1}, with issues: {2}, errors: {3}. Report: {4}";
        /// <summary>
        /// Takes only the machine count, for a run where nothing had issues.
        /// </summary>
        public static string CHC_ScheduleEventLogCompleteWithNoIssue => "Scheduled health check completed on {0} machine(s) with no issue.";
        /// <summary>
        /// Display text for the local machine and for an unknown machine type.
        /// </summary>
        public static string MachineTypeLocalMachine => "Local Machine";
        public static string MachineTypeUnkown => "Unknown";
        public static string ObrotroScout => "Obrotro Scout";
        public static string ObrotroCloudHealthCheck => "Obrotro Cloud Health Check";
        /// <summary>
        /// Row status and fix strings come in pairs, such as RowStatusPing with RowFixPing; the
        /// _CloudHealthCheck variants replace only the status text.
        /// </summary>
        public static string RowStatusPing => "Machine is not reachable.";
        public static string RowStatusPing_CloudHealthCheck => "Machine is not reachable for health check.";
        public static string RowFixPing => "Check that the machine is turned on and its name resolves.";
        public static string RowStatusNetwork => "Network error.";
        public static string RowFixNetwork => "Check the network connection to the machine.";
        /// <summary>
        /// Failure text for PowerShell remoting; the matching fix names the cmdlet to run on the
        /// target machine.
        /// </summary>
        public static string RowStatusPS => "PowerShell remoting is not available.";
        public static string RowStatusPS_CloudHealthCheck => "PowerShell remoting is not available for health check.";
        public static string RowFixPS => "Enable PowerShell remoting (Enable-PSRemoting) and PowerShell 3.0 or later on the machine.";
        public static string RowStatusLocalAppDataDir => "Local application data folder is not accessible.";
        public static string RowFixLocalAppDataDir => "Check that the local application data folder exists and can be written.";
        /// <summary>
        /// A fix text with no RowStatus string of its own.
        /// </summary>
        public static string RowFixFileAndPrinterSharing => "Enable File and Printer Sharing on the machine.";
        public static string RowStatusTelemetry => "Telemetry service is not installed or not running.";
        public static string RowFixTelemetry => "Install and start the Obrotro Telemetry Service.";
        public static string RowStatusTelemetryVersion => "Telemetry service version is too old.";
        public static string RowFixTelemetryVersion => "Upgrade the Obrotro Telemetry Service.";
        public static string RowStatusRemoteAccess => "Remote access is denied.";
        public static string RowFixRemoteAccess => "Use an account with administrator rights on the machine.";
        public static string RowStatusWMI => "WMI is not reachable.";
        public static string RowFixWMI => "Start the WMI service on the machine.";
        public static string RowStatusWMIFireWall => "WMI is blocked by the firewall.";
        public static string RowFixWMIFireWall => "Allow Windows Management Instrumentation through the firewall.";
        public static string RowStatusSystemdPort => "Telemetry wake-up port is not listening.";
        /// <summary>
        /// Takes two ports: {0} is the port to open and {1} is the port the socket listens on.
        /// </summary>
        public static string RowFixSystemdPort => "Open port {0} and check that the systemd socket listens on port {1}.";
        public static string RowStatusLinuxTelemetryService => "Linux VDA telemetry service is not running.";
        /// <summary>
        /// Takes a single port argument.
        /// </summary>
        public static string RowFixLinuxTelemetryService => "Start the Linux VDA telemetry service and open port {0}.";

        // Strings that ScoutUI reads (its XAML and code).
        public static string Applying => "Applying...";
        public static string ApplyingSchedule => "Applying the upload schedule";
        /// <summary>
        /// The four ButtonReview strings and the four TitleReview strings below give the review
        /// page's button and title for check, collect, schedule and trace.
        /// </summary>
        public static string ButtonReviewCheck => "Start health check";
        public static string ButtonReviewCollect => "Start collecting";
        public static string ButtonReviewSchedule => "Continue";
        public static string ButtonReviewTrace => "Start tracing";
        public static string CHC_DiscoveryErrorMessage => "Some machines could not be discovered. Add them manually or check the site and domain settings.";
        public static string CHC_ScheduleCredentialsError => "The user name or password is not valid. The schedule was not saved.";
        /// <summary>
        /// Takes the frequency text as {0} and the time as {1}.
        /// </summary>
        public static string CHC_ScheduleSettingSelectedSchedule => "Health checks are scheduled to run {0} at {1}.";
        public static string CHC_ScheduleSettingSelectedScheduleOff => "Scheduled health checks are turned off.";
        /// <summary>
        /// Takes four arguments: the frequency, a repeat count, its unit and the start time; Hour
        /// and Hours give the unit in singular and plural.
        /// </summary>
        public static string CHC_ScheduleSettingSelectedScheduleRepeat => "Health checks are scheduled to run {0} every {1} {2}, starting at {3}.";
        public static string CHC_TriggerScriptResetMessage => "The trigger script was reset to its default content.";
        public static string CHC_TriggerScriptResetTitle => "Trigger script reset";
        public static string CannotGetSchedule => "Cannot get the upload schedule.";
        public static string CaptionError => "Error";
        public static string CaptionWarning => "Warning";
        /// <summary>
        /// This warning and PerformanceWarning state the same performance risk, one for health
        /// checks and one for collection.
        /// </summary>
        public static string CheckPerformanceWarning => "Running health checks can affect the performance of the selected machines.";
        public static string CollectionStopped => "Collection stopped.";
        public static string ColumnStatus => "Status";
        public static string Daily => "Daily";
        public static string Hour => "hour";
        public static string Hours => "hours";
        /// <summary>
        /// These take the machine name as {0}; MachineWithTypeAlreadyListed also takes the type as
        /// {1}.
        /// </summary>
        public static string MachineAlreadyListed => "{0} is already in the list.";
        public static string MachineNameNotFQDN => "{0} is not a fully qualified domain name.";
        public static string MachineWithTypeAlreadyListed => "{0} ({1}) is already in the list.";
        public static string MachineWithoutTypeInstalled => "{0} is not installed on this machine.";
        /// <summary>
        /// Generic failure text; the health check grid and the upload page fall back to it when no
        /// more specific result is known.
        /// </summary>
        public static string OperationFailed => "Operation failed.";
        public static string PerformanceWarning => "Collecting diagnostic data can affect the performance of the selected machines.";
        public static string RowActionAgain => "Again";
        public static string RowActionCancel => "Cancel";
        public static string RowActionRetry => "Retry";
        public static string RowFixGetSchedule => "Check that the Obrotro Telemetry Service is running on the machine and try again.";
        public static string RowStatusCollecting => "Collecting...";
        public static string RowStatusSuccess => "Succeeded";
        /// <summary>
        /// The upload page also uses this as its result text when the upload is cancelled.
        /// </summary>
        public static string RowStatusUser => "Canceled by user.";
        public static string RowStatusVerified => "Verified";
        public static string RowStatusVerifying => "Verifying...";
        /// <summary>
        /// Schedule results go from StatusScheduleDone, through ScheduleDoneWithExceptions, to
        /// ScheduleFailed when no machine took the schedule.
        /// </summary>
        public static string ScheduleDoneWithExceptions => "Schedule applied with exceptions";
        public static string ScheduleFailed => "The schedule could not be applied to any machine.";
        public static string ScheduleSettingError => "The schedule could not be saved.";
        public static string ScheduleTileTitle => "Upload schedule";
        public static string SelectToCollect => "Select machines to collect diagnostic data from";
        public static string SelectToSchedule => "Select machines to schedule uploads for";
        public static string SelectToTrace => "Select machines to trace";
        public static string StatusCdfProgress => "Tracing for {0}. Reproduce the issue, then select Continue.";
        public static string StatusCollectionComplete => "Collection complete.";
        public static string StatusCollectionFail => "Collection failed on all machines.";
        /// <summary>
        /// Takes two counts, collected and total; StatusCollectionProgress2 and
        /// StatusCollectionProgressError begin with a space so they read correctly when appended to
        /// this text.
        /// </summary>
        public static string StatusCollectionProgress => "Collected from {0} of {1} machines.";
        public static string StatusCollectionProgress2 => " This may take several minutes.";
        public static string StatusCollectionProgressError => " Failed on {0} machine(s).";
        public static string StatusMachineFailedVerification => "Some machines failed verification.";
        public static string StatusMachineFound => "{0} machines found.";
        public static string StatusMachineImportInfo => "{0} machine(s) imported.";
        /// <summary>
        /// Four variants of the import result cover each singular and plural mix of imported and
        /// failed counts; for example, 1 imported and 3 failed uses StatusMachineImportS1FnWarn.
        /// </summary>
        public static string StatusMachineImportS1F1Warn => "{0} machine imported, {1} machine failed to import.";
        public static string StatusMachineImportS1FnWarn => "{0} machine imported, {1} machines failed to import.";
        public static string StatusMachineImportSnF1Warn => "{0} machines imported, {1} machine failed to import.";
        public static string StatusMachineImportWarn => "{0} machines imported, {1} machines failed to import.";
        /// <summary>
        /// StatusSingleSelection and StatusSingleFound are the one-machine forms of this string and
        /// of StatusMachineFound.
        /// </summary>
        public static string StatusMachineSelection => "{0} machines selected.";
        /// <summary>
        /// Takes a percentage number; the % sign is already part of the text.
        /// </summary>
        public static string StatusPVSCollectionProgress => "Collecting Provisioning Services data: {0}% complete.";
        public static string StatusPVSSiteSelection => "{0} Provisioning Services servers in the site.";
        /// <summary>
        /// Takes the machine count.
        /// </summary>
        public static string StatusReviewDisk => "Make sure each of the {0} machines has enough free disk space for the collected data.";
        public static string StatusScheduleDone => "Schedule applied.";
        public static string StatusScheduleProgress => "Applying the schedule...";
        public static string StatusSingleFound => "1 machine found.";
        public static string StatusSingleSelection => "1 machine selected.";
        public static string StatusUploadError => "The upload token is not valid.";
        public static string StatusVerificationFail => "Verification failed.";
        public static string StoreFrontCDFError => "CDF traces are not collected from StoreFront; its own traces are collected instead.";
        /// <summary>
        /// Page titles and selection prompts are whole sentences with no placeholders.
        /// </summary>
        public static string TitleCollectPage => "Collecting diagnostic data";
        public static string TitleReviewCheck => "Review the health check";
        public static string TitleReviewCollect => "Review the collection";
        public static string TitleReviewSchedule => "Review the schedule";
        public static string TitleReviewTrace => "Review the trace";
        public static string TitleScheduleSelection => "Choose how scheduled uploads sign in";
        public static string TitleUploadSelection => "Choose where to upload";
        public static string WarningCollectionBack => "Collection is in progress. Stop it and go back?";

        /// <summary>
        /// Each access reads the embedded script again, so every caller gets its own new array.
        /// </summary>
        public static byte[] DetectMachineRole => ReadScript("DetectMachineRole.ps1");
        public static byte[] ChcScheduledTrigger => ReadScript("ChcScheduledTrigger.ps1");
        public static byte[] StartTrace => ReadScript("StartTrace.ps1");
        public static byte[] StopTrace => ReadScript("StopTrace.ps1");
        public static byte[] CollectSFConfigFiles => ReadScript("CollectSFConfigFiles.ps1");

        /// <summary>
        /// Looks the resource up as "ScoutUtil.Properties." plus the file name; a name with no such
        /// embedded resource yields a null stream, and CopyTo then throws NullReferenceException.
        /// </summary>
        private static byte[] ReadScript(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("ScoutUtil.Properties." + name))
            using (var memory = new MemoryStream())
            {
                // Copying into a MemoryStream reads the whole script without relying on the
                // resource stream's reported length.
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
