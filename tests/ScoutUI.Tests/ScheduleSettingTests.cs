using System.Collections.Generic;
using ScoutUI.ViewModels;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;
using Xunit;

namespace ScoutUI.Tests
{
    public class ScheduleSettingTests
    {
        // The schedule page's tab index is the frequency: the third tab turns scheduled uploads
        // off, which the page uses to skip the upload credentials.
        [Fact]
        public void ContinueOnTheOffTabSavesTheScheduleAsOff()
        {
            UploadContext.userSelectedSchedule = new UploadSchedule();
            var vm = new ScheduleSettingViewModel();
            ScheduleContinueArgs args = null;
            vm.OnContinue = a => args = a;

            vm.SelectedTabIndex = 2;
            vm.OnContinueCommand.Execute(null);

            Assert.True(args.IsOFF);
            Assert.Equal(ScheduleFrequency.Off, UploadContext.userSelectedSchedule.frequency);
            Assert.Equal(3, UploadContext.userSelectedSchedule.hour);
            Assert.Equal("Uploads will be off.", vm.ScheduleInfoMessage);
        }

        // The health-check schedule page's tabs are Daily (0), Weekly (1) and Off (2). The kind of
        // task registered is recorded as the schedule option before the Task Scheduler is asked
        // (which is missing here); Off removes the task and registers none.
        [Theory]
        [InlineData(0, "Daily")]
        [InlineData(1, "Wednesday")]
        [InlineData(2, null)]
        public void HealthCheckScheduleRegistersTheChosenKind(int tab, string registered)
        {
            var usage = new ScheduleOptions();
            UsageCollectionContext.CeipCollector = usage;
            var settings = new HealthCheckScheduleSettings { FrequencyIndex = tab, DayIndex = 3, HourIndex = 4 };

            HealthCheckScheduleUtil.SaveScheduleTaskUI(settings, "user", "password", tab == 2);

            Assert.Equal(registered == null ? new string[0] : new[] { registered }, usage.Options);
        }

        private class ScheduleOptions : ICeipCollector
        {
            public List<string> Options = new List<string>();

            public bool TrackCeipEvent(string eventCategory, string eventAction, string eventLabel = null, string eventValue = null, string customKeyValPairSepByAmp = null)
            {
                if (eventCategory == "Schedule" && eventAction == "Option") Options.Add(eventLabel);
                return true;
            }

            public bool Close() { return true; }
        }
    }
}
