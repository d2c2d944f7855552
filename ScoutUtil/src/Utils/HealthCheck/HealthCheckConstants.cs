/*
 * Defines where the health check keeps its files and how its scheduled task is named. Per-user
 * data, logs and the discovered-machine list go under the local application data folder. The
 * scripts and the schedule's machine list, settings, status, trigger script and reports go under
 * the machine-wide application data folder, which every account on the machine shares.
 */
using System;
using System.IO;

namespace ScoutUtil.Utils.HealthCheck
{
    /// <summary>
    /// Folders, files and task names of the health check and its schedule.
    /// </summary>
    public static class HealthCheckConstants
    {
        /// <summary>
        /// Static initializers run in declaration order, so these two must stay above every path
        /// combined from them; otherwise Path.Combine would be given null and type initialization
        /// would fail.
        /// </summary>
        private static readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        private static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static readonly string HealthCheckScriptPath = Path.Combine(ProgramData, @"Obrotro\TelemetryService\HealthCheck\Scripts");
        public static readonly string HealthCheckDataPath = Path.Combine(LocalAppData, @"Obrotro\HealthCheck\Data");
        public static readonly string HealthCheckLogPath = Path.Combine(LocalAppData, @"Obrotro\HealthCheck\Logs");
        public static readonly string DiscoveredMachineFileDirPath = Path.Combine(LocalAppData, @"Obrotro\HealthCheck");
        public const string DiscoveredMachineListFileName = "DiscoveredMachines.json";

        public static readonly string ScheduleChcPath = Path.Combine(ProgramData, @"Obrotro\HealthCheck\Schedule");
        public static readonly string ScheduleChcReportPath = Path.Combine(ScheduleChcPath, "Reports");
        public static readonly string ScheduledChcMachinePath = Path.Combine(ScheduleChcPath, "ScheduledMachines.json");
        public static readonly string ScheduledChcSettingPath = Path.Combine(ScheduleChcPath, "ScheduleSettings.json");
        public static readonly string ScheduledChcStatusPath = Path.Combine(ScheduleChcPath, "ScheduleStatus.json");
        public static readonly string ScheduledChcTriggerPath = Path.Combine(ScheduleChcPath, "ScheduleTrigger.ps1");

        /// <summary>
        /// Resolved against the running application's base directory rather than the working
        /// directory, so the executable is expected to sit beside the application.
        /// </summary>
        public static readonly string ChcCliExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HealthCheckCLI.exe");
        public const string ChcScheduleCommandName = "schedule";
        public const string ChcScheduleTaskName = "Obrotro Health Check Schedule";
        /// <summary>
        /// Distinct from the real task name, so registering a task under it never replaces the real
        /// schedule.
        /// </summary>
        public const string ChcScheduleTempTaskName = "Obrotro Health Check Schedule Test";
        public const string ChcScheduleTaskDescription = "Runs the Obrotro health check on the scheduled machines.";
        public const string ChcScheduleCredentialsErrorName = "ChcScheduleCredentialsError";
    }
}
