using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ScoutUtil.Utils.HealthCheck
{
    /// <summary>
    /// Overall result of a run: Success when no machine has issues, HasIssue when a check found one,
    /// Error when a machine could not be checked.
    /// </summary>
    public enum ExecutionStatusCode
    {
        Success = 0,
        HasIssue = 1,
        Error = 2,
    }

    /// <summary>
    /// Status of one machine's checks, as the check script reports it.
    /// </summary>
    public enum CheckStatus
    {
        Success = 0,
        HasIssue = 1,
        Failed = 2,
        NotExecuted = 3,
    }

    public class HealthCheckMachine
    {
        public string MachineFqdn { get; set; }
        public string MachineType { get; set; }
        public string ScriptVersion { get; set; }
    }

    public class HealthCheckMachineReport
    {
        public string HtmlReportPath { get; set; }
        public string JsonReportPath { get; set; }
        public string LogPath { get; set; }
        public HealthCheckMachine Machine { get; set; }
        public int Status { get; set; }

        [JsonIgnore] public bool IsSuccess => Status == (int)CheckStatus.Success;
        [JsonIgnore] public bool IsFailure => Status == (int)CheckStatus.HasIssue;
        [JsonIgnore] public bool IsError => Status == (int)CheckStatus.Failed || Status == (int)CheckStatus.NotExecuted;
    }

    public class HealthCheckReport
    {
        public List<HealthCheckMachineReport> MachineReports { get; set; } = new List<HealthCheckMachineReport>();
        public string ReportName { get; set; } = "ScheduleReport-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        public int StatusCode { get; set; }

        /// <summary>
        /// Reports (status NotExecuted) for the listed machines that have no report yet.
        /// </summary>
        public List<HealthCheckMachineReport> GetUnexcutedCheckMachine(List<HealthCheckMachine> machines)
        {
            return machines.Where(m => !MachineReports.Any(r => r.Machine != null && string.Equals(r.Machine.MachineFqdn, m.MachineFqdn, StringComparison.OrdinalIgnoreCase)))
                .Select(m => new HealthCheckMachineReport { Machine = m, Status = (int)CheckStatus.NotExecuted })
                .ToList();
        }

        /// <summary>
        /// Error if any machine errored, else HasIssue if any had issues, else Success.
        /// </summary>
        public void CorrectStatusCode()
        {
            if (MachineReports.Any(r => r.IsError)) StatusCode = (int)ExecutionStatusCode.Error;
            else if (MachineReports.Any(r => r.IsFailure)) StatusCode = (int)ExecutionStatusCode.HasIssue;
            else StatusCode = (int)ExecutionStatusCode.Success;
        }

        /// <summary>
        /// Writes the report as &lt;ReportName&gt;.json into the given folder (the schedule report folder when null).
        /// </summary>
        public void SaveCheckReportResult(string folder)
        {
            folder = folder ?? HealthCheckConstants.ScheduleChcReportPath;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, ReportName + ".json"), JsonConvert.SerializeObject(this));
        }
    }

    public static class HealthCheckUtil
    {
        /// <summary>
        /// The highest version folder name under the health check script folder, or "" when none.
        /// </summary>
        public static string GetNewestHealthCheckVersion()
        {
            if (!Directory.Exists(HealthCheckConstants.HealthCheckScriptPath)) return "";
            return Directory.GetDirectories(HealthCheckConstants.HealthCheckScriptPath)
                .Select(Path.GetFileName)
                .Where(n => Version.TryParse(n, out _))
                .OrderByDescending(n => Version.Parse(n))
                .FirstOrDefault() ?? "";
        }
    }
}
