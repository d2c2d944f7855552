/*
 * Holds the schedule choices bound to the settings view (frequency tab, day, hour and minute
 * index) and rebuilds a preview message whenever any of them changes. On continue, the indices are
 * copied into the shared UploadContext schedule, the chosen frequency is reported to usage
 * collection and logged, and the OnContinue callback learns whether the schedule is off. The tab
 * index is cast directly to ScheduleFrequency, so the tab order must match the enum order.
 */
using System;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.Schedule;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;

namespace ScoutUI.ViewModels
{
    internal class ScheduleSettingViewModel : BaseViewModel
    {
        private int _selectedTabIndex;
        private int _selectedDayIndex;
        /// <summary>
        /// The hour index starts at 3 rather than 0, and the constructor's first preview message
        /// reflects this default.
        /// </summary>
        private int _selectedHourIndex = 3;
        private int _selectedMinuteIndex;
        private string _secheduleInfoMessage = string.Empty;
        /// <summary>
        /// Continue invokes this without a null check, so the view must assign it before the
        /// command can run.
        /// </summary>
        public Action<ScheduleContinueArgs> OnContinue;


        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set
            {
                _selectedTabIndex = value;
                OnPropertyChanged("SelectedTabIndex");
                // Each of the four setters raises its own change and then refreshes
                // ScheduleInfoMessage, so the preview follows the latest selection.
                UpdateScheduleMessage();
            }
        }
        public int SelectedDayIndex
        {
            get { return _selectedDayIndex; }
            set
            {
                _selectedDayIndex = value;
                OnPropertyChanged("SelectedDayIndex");
                UpdateScheduleMessage();
            }
        }

        public int SelectedHourIndex
        {
            get { return _selectedHourIndex; }
            set { _selectedHourIndex = value; OnPropertyChanged("SelectedHourIndex"); UpdateScheduleMessage(); }
        }
        public int SelectedMinuteIndex
        {
            get { return _selectedMinuteIndex; }
            set { _selectedMinuteIndex = value; OnPropertyChanged("SelectedMinuteIndex"); UpdateScheduleMessage(); }
        }
        public string ScheduleInfoMessage
        {
            get { return _secheduleInfoMessage; }
            set { _secheduleInfoMessage = value; OnPropertyChanged("ScheduleInfoMessage"); }
        }



        public DelegateCommand OnContinueCommand { get; private set; }

        public ScheduleSettingViewModel()
        {
            // Builds the first message from the field defaults (tab 0, day 0, hour 3, minute 0)
            // before any binding sets a value.
            UpdateScheduleMessage();
            OnContinueCommand = new DelegateCommand();
            OnContinueCommand.ExecuteAction = Continue;
        }

        private void Continue(object commandParam)
        {

            // The chosen schedule is stored in the shared UploadContext, not kept in this view
            // model.
            UploadContext.userSelectedSchedule.frequency = (ScheduleFrequency)this.SelectedTabIndex;
            UploadContext.userSelectedSchedule.day = this.SelectedDayIndex;
            UploadContext.userSelectedSchedule.hour = this.SelectedHourIndex;
            UploadContext.userSelectedSchedule.minute = this.SelectedMinuteIndex;
            UsageCollectionContext.OnScheduleOption(UploadContext.userSelectedSchedule.frequency.ToString());
            Logging.Info(string.Format("User selected: Frequency: {0}, Day: {1}, Hour: {2}, Minute: {3}",
                UploadContext.userSelectedSchedule.frequency, UploadContext.userSelectedSchedule.day, UploadContext.userSelectedSchedule.hour, UploadContext.userSelectedSchedule.minute));

            // IsOFF is true only when the cast tab index equals ScheduleFrequency.Off.
            OnContinue(new ScheduleContinueArgs { IsOFF = UploadContext.userSelectedSchedule.frequency == ScheduleFrequency.Off });
        }
        private void UpdateScheduleMessage()
        {
            // Reads the backing fields, which the calling setter has already updated, so the
            // message uses the new value.
            ScheduleInfoMessage = ScheduleUtil.ScheduleMessageWillBe((ScheduleFrequency)_selectedTabIndex, _selectedDayIndex, _selectedHourIndex, _selectedMinuteIndex);
        }
    }

    /// <summary>
    /// Payload passed to OnContinue; IsOFF is its only data.
    /// </summary>
    internal class ScheduleContinueArgs
    {
        public bool IsOFF;
    }

}
