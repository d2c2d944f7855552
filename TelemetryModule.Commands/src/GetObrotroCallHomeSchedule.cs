/*
 * A PowerShell cmdlet that reads the call-home schedule from registry values and writes one
 * CallHomeSchedule object. Values that are absent fall back to defaults.
 */
using System;
using System.Globalization;
using System.Management.Automation;
using Telemetry;

namespace TelemetryModule.Commands
{
    /// <summary>
    ///  Get the schedule for calling home, as Set-ObrotroCallHomeSchedule stored it
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "ObrotroCallHomeSchedule")]
    public class GetObrotroCallHomeSchedule : PSCmdlet
    {
        private const string TimeOfDayValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeTimeOfDay]";
        private const string DayOfWeekValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeDayOfWeek]";
        private const string UploadFrequencyValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeUploadFrequency]";
        private const string NextUploadValue = @"HKLM:Software\Obrotro\Telemetry\Schedule[NextUpload]";

        protected override void ProcessRecord()
        {
            // The same defaults as Set-ObrotroCallHomeSchedule: Sunday, 180 minutes (03:00), weekly.
            string nextUpload = RegistryHelpers.GetString(NextUploadValue);
            DateTime next;
            WriteObject(new CallHomeSchedule
            {
                UploadFrequency = RegistryHelpers.Get(UploadFrequencyValue, TelemetryModule.Commands.UploadFrequency.Weekly),
                DayOfWeek = RegistryHelpers.Get(DayOfWeekValue, System.DayOfWeek.Sunday),
                StartTime = TimeSpan.FromMinutes(RegistryHelpers.Get(TimeOfDayValue, (int)TimeSpan.FromHours(3).TotalMinutes)),
                NextUpload = DateTime.TryParseExact(nextUpload, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out next) ? next : (DateTime?)null
            });
            base.ProcessRecord();
        }
    }

    public class CallHomeSchedule
    {
        public UploadFrequency UploadFrequency { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public TimeSpan StartTime { get; set; }
        public DateTime? NextUpload { get; set; }
    }
}
