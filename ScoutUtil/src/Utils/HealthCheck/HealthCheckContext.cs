/*
 * Keeps the health check's schedule settings, enabled options, selected machines and start time in
 * static properties that the whole process shares. Reset returns them to their defaults.
 */
using System;
using System.Collections.Generic;
using ScoutUtil.Models;

namespace ScoutUtil.Utils.HealthCheck
{
    /// <summary>
    /// Process-wide state of the health check flow.
    /// </summary>
    public static class HealthCheckContext
    {
        public static HealthCheckScheduleSettings ChcScheduleSettings { get; set; } = new HealthCheckScheduleSettings();
        public static bool HealthCheckLicenseServerEnabled { get; set; }
        public static bool HealthCheckStoreFrontEnabled { get; set; }
        public static DateTime HealthCheckStartTime { get; set; }
        public static List<RowHealthCheckReviewData> SelectedHealthCheckMachines { get; set; } = new List<RowHealthCheckReviewData>();

        public static void Reset()
        {
            // Reset assigns fresh objects instead of clearing the old ones, so references taken
            // earlier keep their contents. HealthCheckStartTime is left as it was.
            ChcScheduleSettings = new HealthCheckScheduleSettings();
            HealthCheckLicenseServerEnabled = false;
            HealthCheckStoreFrontEnabled = false;
            SelectedHealthCheckMachines = new List<RowHealthCheckReviewData>();
        }
    }
}
