/*
 * Checks and stores a set of optional call-home settings in the registry, then recomputes and
 * stores the next upload time. Each parameter that was supplied is written, and each omitted one
 * leaves its stored value as it was. AppendHeaders is stored only when it parses as a JSON object.
 * The schedule values are written before the next upload time is computed, so that computation
 * reads the new values merged with any older ones. The collection flags are written last and have
 * no effect on the schedule.
 */
using System;
using System.Globalization;
using System.Management.Automation;
using System.Web.Script.Serialization;
using Telemetry;

namespace TelemetryModule.Commands
{
    /// <summary>
    ///  Set the schedule for calling home
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "ObrotroCallHomeSchedule")]
    public class SetObrotroCallHomeSchedule : PSCmdlet
    {
        private const string TimeOfDayValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeTimeOfDay]";
        private const string DayOfWeekValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeDayOfWeek]";
        private const string UploadFrequencyValue = @"HKLM:Software\Obrotro\Telemetry[CallHomeUploadFrequency]";
        private const string NextUploadValue = @"HKLM:Software\Obrotro\Telemetry\Schedule[NextUpload]";
        private const string AppendHeadersValue = @"HKLM:Software\Obrotro\Telemetry[AppendHeaders]";
        private const string StreamingValue = @"HKLM:Software\Obrotro\Telemetry[EnableStreaming]";
        private const string SiteAggregationValue = @"HKLM:Software\Obrotro\Telemetry[EnableSiteAggregation]";
        private const string ParallelCollectionValue = @"HKLM:Software\Obrotro\Telemetry[EnableParallelCollection]";

        [Parameter]
        public TimeSpan? TimeOfDay
        {
            get;
            set;
        }

        [Parameter]
        public DayOfWeek? DayOfWeek
        {
            get;
            set;
        }

        [Parameter]
        public UploadFrequency? UploadFrequency
        {
            get;
            set;
        }

        [Parameter(ValueFromPipelineByPropertyName = true)]
        public string AppendHeaders { get; set; }

        [Parameter]
        public bool? Streaming
        {
            get;
            set;
        }

        [Parameter]
        public bool? ParallelCollection
        {
            get;
            set;
        }

        [Parameter]
        public bool? SiteAggregation
        {
            get;
            set;
        }

        /// <summary>
        /// Writes only the schedule parameters that were supplied; TimeOfDay is stored as whole
        /// minutes past midnight, truncated, so 02:30:45 becomes 150.
        /// </summary>
        private void storeScheduleValues()
        {
            if (TimeOfDay.HasValue)
            {
                RegistryHelpers.Set(TimeOfDayValue, (int)TimeOfDay.Value.TotalMinutes);
            }

            if (DayOfWeek.HasValue)
            {
                RegistryHelpers.Set(DayOfWeekValue, (int)DayOfWeek.Value);
            }

            if (UploadFrequency.HasValue)
            {
                RegistryHelpers.Set(UploadFrequencyValue, (int)UploadFrequency.Value);
            }
        }

        protected override void ProcessRecord()
        {
            // RegistryHelpers.Set writes only into keys that exist; on a fresh machine both are created here.
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\Telemetry\Schedule").Dispose();
            // Null or empty AppendHeaders leaves the stored headers untouched.
            if (!string.IsNullOrEmpty(AppendHeaders))
            {
                bool parsed = false;
                try
                {
                    // The only check is that the text deserializes into a string-keyed dictionary,
                    // so a JSON object passes while an array such as [1] or plain text fails.
                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(AppendHeaders);
                    parsed = true;
                }
                catch (Exception)
                {
                    // A value that fails to parse is not written; this reports the problem as a
                    // non-terminating error.
                    WriteError(new ErrorRecord(new ArgumentException("The AppendHeaders is not in a valid format"), "BadAppendHeaders", ErrorCategory.InvalidArgument, AppendHeaders));
                }
                if (parsed)
                    RegistryHelpers.Set(AppendHeadersValue, AppendHeaders);
            }
            // Runs even when AppendHeaders was rejected, so a bad header value still lets the
            // schedule change go through.
            storeScheduleValues();

            // Reads back the merged stored values, falling back to Sunday, 03:00 (180 minutes) and
            // Weekly for any that were never set.
            DayOfWeek day = RegistryHelpers.Get(DayOfWeekValue, System.DayOfWeek.Sunday);
            int timeOfDayMinutes = RegistryHelpers.Get(TimeOfDayValue, (int)TimeSpan.FromHours(3).TotalMinutes);
            UploadFrequency frequency = RegistryHelpers.Get(UploadFrequencyValue, TelemetryModule.Commands.UploadFrequency.Weekly);

            DateTime nextDate = DateTime.Today + TimeSpan.FromMinutes(timeOfDayMinutes);

            // For a weekly schedule, moves forward to the stored weekday; from a Wednesday with
            // Sunday stored and 180 minutes, this gives the coming Sunday at 03:00, or today if
            // today matches.
            if (frequency == TelemetryModule.Commands.UploadFrequency.Weekly)
            {
                while (nextDate.DayOfWeek != day)
                    nextDate = nextDate.AddDays(1);
            }

            // Runs once only: if the chosen time has already passed, adds the frequency's numeric
            // value in days. For Weekly on a Sunday at 10:00, Sunday 03:00 is pushed forward by
            // that many days; any frequency other than Weekly ignores the weekday.
            if (nextDate < DateTime.Now)
            {
                nextDate = nextDate.AddDays((int)frequency);
            }

            RegistryHelpers.SetString(NextUploadValue, nextDate.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));

            storeCollectionFlags();

            base.ProcessRecord();
        }

        /// <summary>
        /// Stores each supplied switch as 1 for true or 0 for false; null parameters leave their
        /// registry values unchanged.
        /// </summary>
        private void storeCollectionFlags()
        {
            if (Streaming.HasValue)
            {
                RegistryHelpers.Set(StreamingValue, Streaming.Value ? 1 : 0);
            }
            if (ParallelCollection.HasValue)
            {
                RegistryHelpers.Set(ParallelCollectionValue, ParallelCollection.Value ? 1 : 0);
            }
            if (SiteAggregation.HasValue)
            {
                RegistryHelpers.Set(SiteAggregationValue, SiteAggregation.Value ? 1 : 0);
            }
        }

    }
}
