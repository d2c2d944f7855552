/*
 * Backs the schedule settings page. The constructor copies each saved value from
 * HealthCheckScheduleUtil.GetSettingsFromFile into a field once. Each property setter stores the
 * new value and raises PropertyChanged with its own name so that bindings refresh. Nothing is
 * written back to the file from this class.
 */
using ScoutUtil.Utils.HealthCheck;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// The health check schedule page's choices, loaded from the saved settings file (or its
    /// defaults). HealthCheckScheduleSetting.SaveSchedule copies them back into the settings.
    /// </summary>
    internal class HealthCheckScheduleSettingViewModel : BaseViewModel
    {
        private int _selectedTabIndex;
        private int _selectedDayIndex;
        private int _selectedHourIndex;
        private int _repeatAfter;
        private bool _isRepeatAfterChecked;
        private bool _isOutputEventLogChecked;
        private bool _isTriggerEnabled;
        private string _userName;

        public HealthCheckScheduleSettingViewModel()
        {
            // The settings are read once, at construction; later changes to the file are not seen
            // by an existing instance.
            HealthCheckScheduleSettings settings = HealthCheckScheduleUtil.GetSettingsFromFile();
            // The saved FrequencyIndex is used as the tab index unchanged, so the tab order and
            // the saved frequency values are the same numbers.
            _selectedTabIndex = settings.FrequencyIndex;
            _selectedDayIndex = settings.DayIndex;
            _selectedHourIndex = settings.HourIndex;
            _isRepeatAfterChecked = settings.RepeatAfterChecked;
            // RepeatAfter is loaded even when IsRepeatAfterChecked is false; the two values are
            // independent.
            _repeatAfter = settings.RepeatAfter;
            _isOutputEventLogChecked = settings.IsOutputEventLogChecked;
            _isTriggerEnabled = settings.IsTriggerEnabled;
            // The account name is not taken from the settings; it always starts as the current
            // domain name, a backslash, then the current user name.
            _userName = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
        }

        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            // The name strings passed to OnPropertyChanged must match the property names exactly,
            // or bound controls do not refresh.
            set { _selectedTabIndex = value; OnPropertyChanged("SelectedTabIndex"); }
        }

        public int SelectedDayIndex
        {
            get { return _selectedDayIndex; }
            set { _selectedDayIndex = value; OnPropertyChanged("SelectedDayIndex"); }
        }

        public int SelectedHourIndex
        {
            get { return _selectedHourIndex; }
            set { _selectedHourIndex = value; OnPropertyChanged("SelectedHourIndex"); }
        }

        public int RepeatAfter
        {
            get { return _repeatAfter; }
            set { _repeatAfter = value; OnPropertyChanged("RepeatAfter"); }
        }

        public bool IsRepeatAfterChecked
        {
            get { return _isRepeatAfterChecked; }
            set { _isRepeatAfterChecked = value; OnPropertyChanged("IsRepeatAfterChecked"); }
        }

        public bool IsOutputEventLogChecked
        {
            get { return _isOutputEventLogChecked; }
            set { _isOutputEventLogChecked = value; OnPropertyChanged("IsOutputEventLogChecked"); }
        }

        public bool IsTriggerEnabled
        {
            get { return _isTriggerEnabled; }
            set { _isTriggerEnabled = value; OnPropertyChanged("IsTriggerEnabled"); }
        }

        public string UserName
        {
            get { return _userName; }
            set { _userName = value; OnPropertyChanged("UserName"); }
        }
    }
}
