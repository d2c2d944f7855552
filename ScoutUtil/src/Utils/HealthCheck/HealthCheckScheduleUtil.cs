/*
 * Runs scheduled health checks and keeps the JSON files behind them: schedule settings, the
 * selected machine list, the last run status and the per-run reports. A scheduled run enters
 * through ExecuteScheduledCheckOnMachines, which loads settings and machines from disk and runs
 * the PowerShell bootstrap script for up to five machines at a time through
 * CommandLineHealthCheck. It collects one report per machine into a summary and hands that to
 * ExecutePostActions, which records the status, writes the event log, runs the user trigger script
 * and prunes old reports. On the UI side, the code saves settings and machines, and registers,
 * tests or removes the task scheduler entry through SaveScheduleTaskUI and TrySaveScheduleTaskUI.
 * The static _lock is shared by the parallel workers and the progress handler.
 */
using HealthCheck.Utils.Schedule;
using Newtonsoft.Json;
using ScoutUtil.Utils.Common;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils.Thirdparty.Util;

namespace ScoutUtil.Utils.HealthCheck
{
    /// <summary>
    /// Persisted as JSON by SaveSettings and read back by GetSettingsFromFile. In
    /// SaveScheduleTaskUI, FrequencyIndex 0 means daily, 1 means a schedule type derived from
    /// DayIndex, and any other value means once; HourIndex becomes the task's hour.
    /// </summary>
    public class HealthCheckScheduleSettings
    {
        public int FrequencyIndex { get; set; }
        public int DayIndex { get; set; }
        public int HourIndex { get; set; }
        /// <summary>
        /// These defaults apply when a property is absent from the JSON: event log output is on,
        /// and RemoveOldScheduleReport keeps 500 reports.
        /// </summary>
        public bool IsOutputEventLogChecked { get; set; } = true;
        public bool RepeatAfterChecked { get; set; }
        /// <summary>
        /// Used only when RepeatAfterChecked is true; otherwise SaveScheduleTaskUI passes 0, which
        /// leaves repetition disabled.
        /// </summary>
        public int RepeatAfter { get; set; }
        public int ReservedReportCount { get; set; } = 500;
        public bool IsTriggerEnabled { get; set; }
    }

    public static class HealthCheckScheduleUtil
    {
        /// <summary>
        /// Caps how many machines Parallel.ForEach checks at once in
        /// ExecuteScheduledCheckOnMachines.
        /// </summary>
        private const int MAX_CONCURRENT_COLLECTION = 5;
        /// <summary>
        /// Returns the first entry of the JSON array, matching the single-element array that
        /// SaveScheduleResultInfo writes. Returns null when the file is missing, holds an empty or
        /// null array, or cannot be read or parsed; the error is only logged.
        /// </summary>
        public static ScheduleResultInfo GetScheduleResultInfoFromFile(string jsonPath = null)
        {
            Logging.Debug("Enter in GetScheduleResultInfoFromFile.");
            jsonPath = jsonPath ?? HealthCheckConstants.ScheduledChcStatusPath;
            try
            {
                if (File.Exists(jsonPath))
                {
                    var text = File.ReadAllText(jsonPath);
                    Logging.Debug("json file is: " + text);
                    var resultInfos = JsonConvert.DeserializeObject<ScheduleResultInfo[]>(text);
                    if (resultInfos != null && resultInfos.Length > 0)
                    {
                        return resultInfos[0];
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Get schedule result information from file failed with: " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Creates the default schedule folder even when a custom jsonPath is given, then
        /// overwrites the file. Returns an empty string on success and the exception message on
        /// failure, so callers test for empty instead of catching.
        /// </summary>
        public static string SaveScheduleResultInfo(ScheduleResultInfo resultInfo, string jsonPath = null)
        {
            try
            {
                jsonPath = jsonPath ?? HealthCheckConstants.ScheduledChcStatusPath;
                if (!Directory.Exists(HealthCheckConstants.ScheduleChcPath))
                {
                    Directory.CreateDirectory(HealthCheckConstants.ScheduleChcPath);
                }

                var json = JsonConvert.SerializeObject(new ScheduleResultInfo[] { resultInfo });
                File.WriteAllText(jsonPath, json);
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to save schedule settings with exception: " + ex.Message);
                return ex.Message;
            }

            return string.Empty;
        }
        /// <summary>
        /// Normal and Error are the values written by ExecutePostActions and by the failure path of
        /// ExecuteScheduledCheckOnMachines.
        /// </summary>
        public enum ScheduleStatus
        {
            None = 0,
            Off = 1,
            Normal = 2,
            Error = 3
        }

        public class ScheduleResultInfo
        {
            public ScheduleStatus ScheduleStatus { get; set; }
            public string ScheduleResultPath { get; set; }
        }

        /// <summary>
        /// Loads every report JSON in the schedule report folder, newest creation time first. The
        /// folder is created when absent, so a first call returns an empty list. A file that fails
        /// to parse is logged and skipped; a failure to list the folder sets errorMsg and returns
        /// whatever was collected, which may be empty.
        /// </summary>
        public static List<HealthCheckReport> GetScheduleHealthCheckReports(ref string errorMsg)
        {
            Logging.Debug("Enter in GetScheduleHealthCheckReports.");
            var reports = new List<HealthCheckReport>();
            try
            {
                if (!Directory.Exists(HealthCheckConstants.ScheduleChcReportPath))
                {
                    Directory.CreateDirectory(HealthCheckConstants.ScheduleChcReportPath);
                }

                var reportInfos = new DirectoryInfo(HealthCheckConstants.ScheduleChcReportPath).GetFiles("*.json")
                    .OrderByDescending(f => f.CreationTime).ToList();
                Logging.Debug("The number of schedule json reports generated is: " + reportInfos.Count);
                foreach (var reportInfo in reportInfos)
                {
                    try
                    {
                        var report = JsonConvert.DeserializeObject<HealthCheckReport>(File.ReadAllText(reportInfo.FullName));
                        // ReportName becomes the full path with .json removed; for example,
                        // folder\r1.json gives folder\r1.
                        report.ReportName = reportInfo.FullName.Replace(".json", "");
                        reports.Add(report);
                    }
                    catch (Exception ex)
                    {
                        Logging.Error("Failed to get schedule health check report from file " + reportInfo.FullName + " with exception: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to get schedule health check reports with exception: " + ex.Message);
                errorMsg = ex.Message;
            }
            return reports;
        }

        /// <summary>
        /// Only checks that the settings file exists; it does not consult the task scheduler.
        /// </summary>
        public static bool IsScheduleSet()
        {
            return File.Exists(HealthCheckConstants.ScheduledChcSettingPath);
        }

        /// <summary>
        /// Overwrites the machine list that GetMachineListFromFile reads later. Returns an empty
        /// string on success or the exception message.
        /// </summary>
        public static string SaveMachineList(List<HealthCheckMachine> machineList)
        {
            try
            {
                if (!Directory.Exists(HealthCheckConstants.ScheduleChcPath))
                {
                    Directory.CreateDirectory(HealthCheckConstants.ScheduleChcPath);
                }

                var json = JsonConvert.SerializeObject(machineList);
                File.WriteAllText(HealthCheckConstants.ScheduledChcMachinePath, json);
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to save selected machine list with exception: " + ex.Message);
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// The folder is created only for the default path. A caller-supplied jsonPath must point
        /// into an existing directory; otherwise the write fails and its message is returned.
        /// </summary>
        public static string SaveSettings(HealthCheckScheduleSettings settings, string jsonPath = null)
        {
            try
            {
                if (jsonPath == null)
                {
                    if (!Directory.Exists(HealthCheckConstants.ScheduleChcPath))
                    {
                        Directory.CreateDirectory(HealthCheckConstants.ScheduleChcPath);
                    }
                    jsonPath = HealthCheckConstants.ScheduledChcSettingPath;
                }

                var json = JsonConvert.SerializeObject(settings);
                File.WriteAllText(jsonPath, json);
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to save schedule settings with exception: " + ex.Message);
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Entry point of a scheduled run. Settings are loaded before the try block so that the
        /// catch can read IsOutputEventLogChecked. When the machine list is empty or missing,
        /// nothing runs and no status is saved.
        /// </summary>
        public static void ExecuteScheduledCheckOnMachines(string machinelistPath = null)
        {
            Logging.Debug("Coming into execute scheduled check on machines.");
            HealthCheckReport summaryReport = new HealthCheckReport();
            HealthCheckScheduleSettings settings = GetSettingsFromFile();
            try
            {
                List<HealthCheckMachine> machines = GetMachineListFromFile(machinelistPath);
                if (machines != null && machines.Count > 0)
                {
                    Logging.Debug("Begin to run checks on scheduled machines.");
                    // Looked up once, so every worker gives the same version to machines that have
                    // none stored.
                    string scriptVersion = HealthCheckUtil.GetNewestHealthCheckVersion();

                    // Each worker runs one machine's script synchronously. MachineReports is a
                    // plain list, so the adds are serialized with _lock.
                    Parallel.ForEach(machines, new ParallelOptions() { MaxDegreeOfParallelism = MAX_CONCURRENT_COLLECTION }, machine =>
                    {
                        if (string.IsNullOrEmpty(machine.ScriptVersion))
                        {
                            machine.ScriptVersion = scriptVersion;
                        }
                        HealthCheckMachineReport machineReport = CommandLineHealthCheck(machine);
                        lock (_lock)
                        {
                            summaryReport.MachineReports.Add(machineReport);
                        }
                    });

                    // Reports for the machines returned by GetUnexcutedCheckMachine are appended,
                    // so the summary is complete before its status is recomputed.
                    List<HealthCheckMachineReport> unexcutedMachine = summaryReport.GetUnexcutedCheckMachine(machines);
                    if (unexcutedMachine != null && unexcutedMachine.Count > 0)
                    {
                        summaryReport.MachineReports.AddRange(unexcutedMachine);
                    }

                    // Order matters: the status is corrected first, then the report is saved, then
                    // ExecutePostActions reads StatusCode and ReportName from it.
                    summaryReport.CorrectStatusCode();
                    summaryReport.SaveCheckReportResult(null);
                    ExecutePostActions(summaryReport, settings);

                    Logging.Debug("End to execute checks on scheduled machines.");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Execute checks failed with error message: " + ex.Message);
                if (settings.IsOutputEventLogChecked)
                {
                    ServiceTracing.WriteEventLog(ex.Message, EventLogEntryType.Error, ServiceTracing.MessageIds.Exception);
                }
                SaveScheduleResultInfo(new ScheduleResultInfo { ScheduleStatus = ScheduleStatus.Error, ScheduleResultPath = summaryReport.ReportName });
                // The process ends here with exit code 2, after an Error status has been saved;
                // nothing after this call runs.
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Runs in a fixed order: save the last-run status, write the event log if enabled, run the
        /// trigger script if enabled, then prune old reports. The saved status is Normal only when
        /// StatusCode equals Success; any other code gives Error.
        /// </summary>
        public static void ExecutePostActions(HealthCheckReport summaryReport, HealthCheckScheduleSettings settings)
        {
            ScheduleStatus scheduleStatus = summaryReport.StatusCode == (int)ExecutionStatusCode.Success ? ScheduleStatus.Normal : ScheduleStatus.Error;
            SaveScheduleResultInfo(new ScheduleResultInfo { ScheduleStatus = scheduleStatus, ScheduleResultPath = summaryReport.ReportName});
            if (settings.IsOutputEventLogChecked)
            {
                WriteCheckResultToEventLog(summaryReport);
            }

            if (settings.IsTriggerEnabled)
            {
                ExecuteTriggerScript(summaryReport.ReportName);
            }

            RemoveOldScheduleReport(settings.ReservedReportCount);
        }

        /// <summary>
        /// Keeps the newest reserverdCount JSON reports by creation time and deletes each older one
        /// together with its .log and .html siblings. Example: with 500 kept and 503 present, the 3
        /// oldest sets are removed; with 0 kept, all are removed. FileInfo.Delete does nothing for
        /// a missing sibling, but any other exception stops the loop and is only logged.
        /// </summary>
        public static void RemoveOldScheduleReport(int reserverdCount)
        {
            try
            {
                var jsonReports = new DirectoryInfo(HealthCheckConstants.ScheduleChcReportPath).GetFiles("*.json")
                    .OrderByDescending(f => f.CreationTime).Skip(reserverdCount).ToList();

                foreach (var jsonReport in jsonReports)
                {
                    var logReport = new FileInfo(jsonReport.FullName.Replace(".json", ".log"));
                    var htmlReport = new FileInfo(jsonReport.FullName.Replace(".json", ".html"));
                    jsonReport.Delete();
                    logReport.Delete();
                    htmlReport.Delete();
                }
                Logging.Info("Remove outdated schedule reports under " + HealthCheckConstants.ScheduleChcReportPath);
            }
            catch (Exception ex)
            {
                Logging.Error("Remove outdated schedule report failed with error message: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts per-machine outcomes, then picks the event entry from the summary status. Error
        /// gives an error entry and HasIssue gives a warning, both with the full count message and
        /// the log path.
        /// </summary>
        public static void WriteCheckResultToEventLog(HealthCheckReport summaryReport)
        {
            int total = summaryReport.MachineReports.Count;
            int success = summaryReport.MachineReports.FindAll(r => r.IsSuccess).Count;
            int failure = summaryReport.MachineReports.FindAll(r => r.IsFailure).Count;
            int error = summaryReport.MachineReports.FindAll(r => r.IsError).Count;
            string reportPath = System.IO.Path.Combine(HealthCheckConstants.ScheduleChcReportPath, summaryReport.ReportName + ".log");
            string eventMsgComplete = string.Format(Properties.Resources.CHC_ScheduleEventLogCompleteWithIssue, total, success, failure, error, reportPath);

            string msg;
            EventLogEntryType type;
            ServiceTracing.MessageIds id;

            switch (summaryReport.StatusCode)
            {
                case (int)ExecutionStatusCode.Error:
                    msg = eventMsgComplete;
                    type = EventLogEntryType.Error;
                    id = ServiceTracing.MessageIds.CheckFailed;
                    break;
                case (int)ExecutionStatusCode.HasIssue:
                    msg = eventMsgComplete;
                    type = EventLogEntryType.Warning;
                    id = ServiceTracing.MessageIds.CheckPassWithIssue;
                    break;
                // Every other status, Success included, gives an information entry whose message
                // uses only the total count.
                default:
                    msg = string.Format(Properties.Resources.CHC_ScheduleEventLogCompleteWithNoIssue, total);
                    type = EventLogEntryType.Information;
                    id = ServiceTracing.MessageIds.CheckPassWithNoIssue;
                    break;
            }
            ServiceTracing.WriteEventLog(msg, type, id);
        }

        /// <summary>
        /// Returns an empty list when the file is missing or unreadable. It returns null when the
        /// file content deserializes to null, which is why the caller checks for both.
        /// </summary>
        public static List<HealthCheckMachine> GetMachineListFromFile(string filePath = null)
        {
            Logging.Debug("Enter in GetMachineListFromFile.");
            List<HealthCheckMachine> machines = new List<HealthCheckMachine>();
            filePath = filePath ?? HealthCheckConstants.ScheduledChcMachinePath;
            try
            {
                if (File.Exists(filePath))
                {
                    var machinelistJson = File.ReadAllText(filePath);
                    Logging.Debug("json file is: " + machinelistJson);
                    machines = JsonConvert.DeserializeObject<List<HealthCheckMachine>>(machinelistJson);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("Get Machine List from file failed with: " + ex.Message);
            }

            return machines;
        }

        /// <summary>
        /// Starts from HealthCheckContext.ChcScheduleSettings and replaces it only when the file
        /// exists and parses; on a read or parse error the context value is returned. Properties
        /// missing from the JSON take the class defaults.
        /// </summary>
        public static HealthCheckScheduleSettings GetSettingsFromFile(string filePath = null)
        {
            Logging.Debug("Enter in GetSettingsFromFile.");
            HealthCheckScheduleSettings settings = HealthCheckContext.ChcScheduleSettings;
            filePath = filePath ?? HealthCheckConstants.ScheduledChcSettingPath;

            try
            {
                if (File.Exists(filePath))
                {
                    var settingsJson = File.ReadAllText(filePath);
                    Logging.Debug("json file is: " + settingsJson);
                    settings = JsonConvert.DeserializeObject<HealthCheckScheduleSettings>(settingsJson);
                }

            }
            catch (Exception ex)
            {
                Logging.Error("Get schedule settings from file failed with: " + ex.Message);
            }

            return settings;
        }

        /// <summary>
        /// Holds the final status from the most recent 100 percent progress record seen by
        /// healthCheckProcessHandler across all runs. With parallel runs, later records overwrite
        /// earlier ones, so the per-machine status comes from CommandLineHealthCheck's local value
        /// instead.
        /// </summary>
        public static int CheckStatusCode { get; set; }
        /// <summary>
        /// Guards the adds to the summary list, the CheckStatusCode updates and the per-machine
        /// status assignment.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Runs the versioned bootstrap script for one machine and returns a report whose paths sit
        /// in a folder named after the machine FQDN. With a timestamp T, the files are
        /// T-issues.html and T-issues.json, while the log is always log.txt. inTimeStamp replaces
        /// the generated yyyyMMddHHmmss value. Any exception, including a missing script file,
        /// gives status Failed instead of propagating.
        /// </summary>
        public static HealthCheckMachineReport CommandLineHealthCheck(HealthCheckMachine healthCheckMachine, string inTimeStamp = null)
        {
            Logging.Debug("Enter in commandlinehealthcheck");

            var scriptfile = System.IO.Path.Combine(HealthCheckConstants.HealthCheckScriptPath, healthCheckMachine.ScriptVersion + "\\Obrotro.Diagnose.BlueprintBootstrap.ps1");
            var timestamp = inTimeStamp == null ? DateTime.Now.ToString("yyyyMMddHHmmss") : inTimeStamp;

            HealthCheckMachineReport machineReport = new HealthCheckMachineReport();

            var result_path = System.IO.Path.Combine(HealthCheckConstants.HealthCheckDataPath, healthCheckMachine.MachineFqdn);
            machineReport.HtmlReportPath = System.IO.Path.Combine(result_path, timestamp + "-issues.html");
            machineReport.JsonReportPath = System.IO.Path.Combine(result_path, timestamp + "-issues.json");
            machineReport.LogPath = System.IO.Path.Combine(result_path, "log.txt");
            machineReport.Machine = healthCheckMachine;

            try
            {
                using (PowerShell PowerShellInstance = PowerShell.Create())
                {
                    // There are two progress handlers. The shared one logs every record and
                    // updates CheckStatusCode, while the lambda below captures the final code for
                    // this invocation only, so parallel runs keep their results apart.
                    PowerShellInstance.Streams.Progress.DataAdded += healthCheckProcessHandler;
                    int? runStatusCode = null;
                    PowerShellInstance.Streams.Progress.DataAdded += (s, e) =>
                    {
                        if (TryGetFinalStatus(((PSDataCollection<ProgressRecord>)s)[e.Index], out int code))
                        {
                            runStatusCode = code;
                        }
                    };
                    PSCommand cmd = new PSCommand();

                    cmd.AddCommand(scriptfile)
                     .AddParameter("fqdn", healthCheckMachine.MachineFqdn)
                     .AddParameter("machineType", healthCheckMachine.MachineType)
                     .AddParameter("timestamp", timestamp)
                     .AddParameter("version", healthCheckMachine.ScriptVersion);

                    // The script text is searched for each switch name. A switch is passed only
                    // when config enables it and the text contains that name, so a script lacking
                    // the name is not given the parameter. The test is a plain substring match, so
                    // any mention of the name counts.
                    var scriptContent = System.IO.File.ReadAllText(scriptfile);

                    bool enableAutoFix = AppConfig.getBoolValue(AppConfig.enableAutoFixKey, AppConfig.defaultEanbleAutoFix);
                    
                    if (enableAutoFix && scriptContent.IndexOf("enableAutoFix") >= 0)
                    {
                        cmd.AddParameter("enableAutoFix");
                    }

                    bool isCloudHealthCheck = AppConfig.getBoolValue(AppConfig.showHealthCheckOnlyToggleKey, AppConfig.defaultShowHealthCheckOnlyToggleValue);
                    
                    if(isCloudHealthCheck && scriptContent.IndexOf("isCloudHealthCheck") >= 0) { 
                        cmd.AddParameter("isCloudHealthCheck");
                    }


                    PowerShellInstance.Commands = cmd;

                    Logging.Debug("Begin to execute Command line : " + scriptfile + " -fqdn " + healthCheckMachine.MachineFqdn + " -machineType " + healthCheckMachine.MachineType + " -timestamp " + timestamp + " -version " + healthCheckMachine.ScriptVersion);
                    // Invoke runs synchronously, and the status below is read only after it
                    // returns.
                    PowerShellInstance.Invoke();

                    // Status is taken from this run's own progress record at 100 percent. If no
                    // such record arrived, the machine is marked Failed.
                    lock (_lock)
                    {
                        machineReport.Status = runStatusCode ?? (int)CheckStatus.Failed;
                        Logging.Info("End to execute Command line, please find report here : " + machineReport.HtmlReportPath + ", statuscode: " + machineReport.Status);
                    }
                }
            }
            catch (Exception ex)
            {
                machineReport.Status = (int)CheckStatus.Failed;
                Logging.Error("Command execute failed due to " + ex.Message);
            }

            return machineReport;
        }

        /// <summary>
        /// Logs every progress record. A record at 100 percent whose status text is an integer also
        /// sets CheckStatusCode under _lock.
        /// </summary>
        private static void healthCheckProcessHandler(object sender, DataAddedEventArgs e)
        {
            ProgressRecord newRecord = ((PSDataCollection<ProgressRecord>)sender)[e.Index];
            Logging.Debug("Activity: " + newRecord.Activity + " , CurrentOperation: " + newRecord.CurrentOperation + " , Status: " + newRecord.StatusDescription + " , PercentComplete: " + newRecord.PercentComplete + "%.");
            if (TryGetFinalStatus(newRecord, out int statuscode))
            {
                lock (_lock)
                {
                    CheckStatusCode = statuscode;
                }
                Logging.Info("CheckStatusCode is: " + CheckStatusCode);
            }
        }

        /// <summary>
        /// Example: PercentComplete 100 with StatusDescription "2" returns true and code 2; 100
        /// with non-numeric text, or any other percentage, returns false. When the percentage is
        /// not 100, TryParse is skipped and statusCode stays 0.
        /// </summary>
        private static bool TryGetFinalStatus(ProgressRecord record, out int statusCode)
        {
            statusCode = 0;
            return record.PercentComplete == 100 && int.TryParse(record.StatusDescription, out statusCode);
        }

        /// <summary>
        /// Builds the task definition, reports the chosen options to usage collection and registers
        /// the task under the given credentials. Repetition is enabled only when repeatAfter is
        /// above 0. Failure is not thrown: the returned task carries ErrorMessage, which is logged
        /// here and turned into a UI message by getMessage.
        /// </summary>
        public static HealthCheckScheduleTask SaveScheduleTask(string taskName, string userName, string password, HealthCheckSchedueType scheduleType, int hour = 0, int repeatAfter = 0, Action saveSchedule = null)
        {
            HealthCheckScheduleTask healthCheckScheduleTask = new HealthCheckScheduleTask();

            healthCheckScheduleTask.SchedueType = scheduleType;
            healthCheckScheduleTask.Hour = hour;
            healthCheckScheduleTask.IsRepeatAfterEnabled = repeatAfter > 0;
            healthCheckScheduleTask.RepeatAfter = repeatAfter;

            healthCheckScheduleTask.ExePath = HealthCheckConstants.ChcCliExePath;
            healthCheckScheduleTask.CommandName = HealthCheckConstants.ChcScheduleCommandName;
            healthCheckScheduleTask.TaskName = taskName;
            healthCheckScheduleTask.Description = HealthCheckConstants.ChcScheduleTaskDescription;
            Logging.Debug(string.Format("SchedueType: {0}, Hour:{1}", healthCheckScheduleTask.SchedueType.ToString(), healthCheckScheduleTask.Hour));

            // collect usage logging
            UsageCollectionContext.OnScheduleOption(healthCheckScheduleTask.SchedueType.ToString());
            UsageCollectionContext.OnScheduleTriggerTime(healthCheckScheduleTask.Hour.ToString());
            if (repeatAfter > 0)
            {
                UsageCollectionContext.OnScheduleRepeatAfter(repeatAfter.ToString());
            }

            // saveSchedule is handed to CreateInTaskScheduler; SaveScheduleTaskUI passes none.
            healthCheckScheduleTask.CreateInTaskScheduler(userName, password, saveSchedule);
            if (!string.IsNullOrEmpty(healthCheckScheduleTask.ErrorMessage))
            {
                Logging.Error("Failed to save schedule task with error: " + healthCheckScheduleTask.ErrorMessage);
            }
            else
            {
                Logging.Info("Saved schedule task successfully.");
            }
            return healthCheckScheduleTask;
        }

        /// <summary>
        /// Returns the text for the UI to show, empty or null when the task was saved or removed.
        /// With disableTask the settings are ignored and the named task is deleted.
        /// </summary>
        public static string SaveScheduleTaskUI(HealthCheckScheduleSettings settings, string userName, string password, bool disableTask = false)
        {
            // Off removes the scheduled task instead of registering one.
            if (disableTask)
            {
                var offTask = new HealthCheckScheduleTask { TaskName = HealthCheckConstants.ChcScheduleTaskName };
                offTask.DeleteInTaskScheduler();
                return getMessage(offTask);
            }
            HealthCheckSchedueType scheduleType;
            // FrequencyIndex 1 turns DayIndex into a single flag value of 2 to the power DayIndex:
            // DayIndex 0 gives 1 and DayIndex 3 gives 8, cast to the enum member with that value.
            // Negative indexes and those above 1 fall through to Once.
            switch (settings.FrequencyIndex)
            {
                case 0:
                    scheduleType = HealthCheckSchedueType.Daily;
                    break;
                case 1:
                    scheduleType = (HealthCheckSchedueType)Math.Pow(2, settings.DayIndex);
                    break;
                default:
                    scheduleType = HealthCheckSchedueType.Once;
                    break;
            }
            return getMessage(SaveScheduleTask(HealthCheckConstants.ChcScheduleTaskName,
                                                userName, password,
                                                scheduleType, settings.HourIndex,
                                                settings.RepeatAfterChecked ? settings.RepeatAfter : 0
            ));
        }

        /// <summary>
        /// For that one code it returns the credentials error name in place of the scheduler's
        /// text; for every other code it passes ErrorMessage through unchanged.
        /// </summary>
        private static string getMessage(HealthCheckScheduleTask task)
        {
            // special handling on the ErrorCode -2147023570
            if (task.ErrorCode == -2147023570)
            {
                return HealthCheckConstants.ChcScheduleCredentialsErrorName;
            }
            return task.ErrorMessage;
        }

        /// <summary>
        /// Tests the credentials by registering a temporary task with schedule type 0, then deletes
        /// it only when registration succeeded. Returns the message getMessage gives for the
        /// attempt, which is empty on success.
        /// </summary>
        public static string TrySaveScheduleTaskUI(string userName, string password)
        {
            var healthCheckScheduleTask = SaveScheduleTask(
                 HealthCheckConstants.ChcScheduleTempTaskName,
                 userName, password, 0);
            string errMessage = getMessage(healthCheckScheduleTask);
            if (string.IsNullOrEmpty(errMessage))
            {
                healthCheckScheduleTask.DeleteInTaskScheduler();
            }
            return errMessage;
        }

        /// <summary>
        /// Writes the embedded trigger script, decoded as UTF-8, only when no file exists at the
        /// path, so an existing trigger is never overwritten here. Errors are logged, and the
        /// return value is empty either way.
        /// </summary>
        public static string SaveDefaultTriggerFile(string scriptFilePath = null)
        {
            scriptFilePath = scriptFilePath ?? HealthCheckConstants.ScheduledChcTriggerPath;
            if (!File.Exists(scriptFilePath))
            {
                try
                {
                    if (!Directory.Exists(HealthCheckConstants.ScheduleChcPath))
                    {
                        Directory.CreateDirectory(HealthCheckConstants.ScheduleChcPath);
                    }
                    var content = System.Text.Encoding.UTF8.GetString(Properties.Resources.ChcScheduledTrigger);
                    File.WriteAllText(scriptFilePath, content, System.Text.Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    Logging.Error("SaveDefaultTriggerFile failed with exception: " + ex.Message);
                }
            }
            Logging.Debug("SaveDefaultTriggerFile completed sucessfully.");
            return "";
        }
        /// <summary>
        /// Renames an existing trigger to a backup with an _yyyyMMddHHmmss suffix, then writes a
        /// fresh default. If the rename fails, the old file stays, and SaveDefaultTriggerFile,
        /// finding it present, leaves it unchanged.
        /// </summary>
        public static string ResetDefaultTriggerFile(string scriptFilePath = null)
        {
            scriptFilePath = scriptFilePath ?? HealthCheckConstants.ScheduledChcTriggerPath;
            if (File.Exists(scriptFilePath))
            {
                try
                {
                    var bakPath = scriptFilePath + DateTime.Now.ToString("_yyyyMMddHHmmss");
                    File.Move(scriptFilePath, bakPath);
                    Logging.Info("Backup health check schedule trigger script to " + bakPath);
                }
                catch (Exception ex)
                {
                    Logging.Error("ResetDefaultTriggerFile failed with exception: " + ex.Message);
                }
            }
            SaveDefaultTriggerFile(scriptFilePath);

            Logging.Debug("ResetDefaultTriggerFile completed sucessfully.");
            return "";
        }
        /// <summary>
        /// Recreates the default trigger when it is absent, then runs its text through
        /// PSUtils.ExecutePSScript with one parameter, JsonReportPath, the report's JSON path in
        /// the schedule report folder. A false result is only logged and still returns an empty
        /// string; only an exception returns its message.
        /// </summary>
        public static string ExecuteTriggerScript(string reportName, string scriptFilePath = null)
        {
            scriptFilePath = scriptFilePath ?? HealthCheckConstants.ScheduledChcTriggerPath;
            if (!File.Exists(scriptFilePath))
            {
                SaveDefaultTriggerFile(scriptFilePath);
            }
            try
            {
                var scriptContent = File.ReadAllText(scriptFilePath, System.Text.Encoding.UTF8);
                var reportPath = Path.Combine(HealthCheckConstants.ScheduleChcReportPath, reportName + ".json");
                Dictionary<String, String> parameters = new Dictionary<String, String>();
                parameters.Add("JsonReportPath", reportPath);
                if (PSUtils.ExecutePSScript(scriptContent, parameters))
                {
                    Logging.Info("Executed health check schedule trigger script successfully.");
                }
                else
                {
                    Logging.Error("Executed health check schedule trigger script failure.");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("ExecuteTriggerScript failed with exception: " + ex.Message);
                return ex.Message;
            }

            return "";
        }
    }
}
