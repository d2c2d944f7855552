using System.Windows;
using ScoutUtil.Utils.Common;

namespace ScoutUI.Views
{
    /// <summary>
    /// The host of HealthCheckScheduleSetting's three steps (schedule, machines, credentials):
    /// Back and Next move between them and Save saves the schedule on the last step, or on the
    /// first step when Off is chosen. The control's status and save result show at the bottom.
    /// </summary>
    public partial class HealthCheckScheduleWindow : Window
    {
        private bool repeatAfterValid = true;
        private bool credentialsReady;

        public HealthCheckScheduleWindow()
        {
            InitializeComponent();
            Title = ScoutUtil.Properties.Resources.ObrotroScout;
            scheduleSetting.UpdateStatusAction = ShowStatus;
            scheduleSetting.RepeatAfterChangedAction = valid => { repeatAfterValid = valid; UpdateButtons(); };
            scheduleSetting.CredentialsStatusChangedAction = ready => { credentialsReady = ready; UpdateButtons(); };
            scheduleSetting.OffSelectionChangedAction = UpdateButtons;
            scheduleSetting.RepeatEveryCheckBox.Click += (sender, e) => UpdateButtons();
            scheduleSetting.UpdateStatus();
            UpdateButtons();
        }

        private void ShowStatus(string message, bool isError)
        {
            statusText.Text = message;
            statusText.Foreground = isError ? WindowTextColor.redFailure : WindowTextColor.DefaultTextColor;
        }

        private void UpdateButtons()
        {
            int step = scheduleSetting.CurrentStepIndex;
            bool saveHere = step == 2 || scheduleSetting.IsOffSelected;
            backButton.IsEnabled = step > 0;
            nextButton.Visibility = saveHere ? Visibility.Collapsed : Visibility.Visible;
            // A checked repeat needs a valid interval (1 to 24 hours) before the next step.
            nextButton.IsEnabled = step != 0 || scheduleSetting.RepeatEveryCheckBox.IsChecked != true || repeatAfterValid;
            saveButton.Visibility = saveHere ? Visibility.Visible : Visibility.Collapsed;
            saveButton.IsEnabled = step != 2 || credentialsReady;
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            scheduleSetting.CurrentStepIndex--;
            UpdateButtons();
        }

        private void OnNext(object sender, RoutedEventArgs e)
        {
            scheduleSetting.CurrentStepIndex++;
            UpdateButtons();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            scheduleSetting.SaveSchedule();
            ShowStatus(scheduleSetting.SaveMessage, !scheduleSetting.IsSaveSuccess);
            if (scheduleSetting.IsSaveSuccess)
            {
                MessageBox.Show(this, scheduleSetting.SaveMessage, Title);
                Close();
            }
        }
    }
}
