using ScoutUI.ViewModels;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Utils.TelemetryService;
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
    }
}
