using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using ScoutUtil.Utils;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils.Common;

namespace ScoutUI.DialogControls
{
    /// <summary>
    /// Interaction logic for SendUsageSetting.xaml
    /// </summary>
    public partial class SendUsageSetting : UserControl
    {
        /// <summary>
        /// Both properties are bound OneWay to the radio buttons and set only in the constructor.
        /// The user's choice is tracked in IsChecked instead.
        /// </summary>
        public bool IsTelemetryOptIn { get; set; }
        public bool IsTelemetryOptOut { get; set; }

        public bool ContinueClicked = false;

        public SendUsageSetting()
        {
            // Defaults to opted in. The Checked handlers overwrite this whenever a radio button
            // becomes checked.
            IsChecked = true;
            InitializeComponent();

            // default the user consent for IOCE release based on existence of fullyGAToggleKey
            // && binds tighter than ||. Opt in if the toggle key is empty and the region is not
            // EU, or if the toggle reads true. For example, an unset key in the EU region opts
            // out.
            if (string.IsNullOrEmpty(AppConfig.getValue(AppConfig.fullyGAToggleKey)) && !UsageCollectionContext.IsEuRegion || AppConfig.getBoolValue(AppConfig.fullyGAToggleKey))
            {
                IsTelemetryOptIn = true;
                IsTelemetryOptOut = false;
            }
            else
            {
                IsTelemetryOptIn = false;
                IsTelemetryOptOut = true;
            }
            // Bound after the default is known (the properties raise no change), so the default
            // radio shows checked and its Checked handler sets IsChecked to match.
            this.DataContext = this;
            // Collects the radio buttons so the arrow keys can wrap between the first and the
            // last.
            CommonUtil.FindVisualChild<RadioButton>(RadioListContainer, ref lstRadioButton);

            if (lstRadioButton.Count > 0)
            {
                lstRadioButton[0].KeyDown += new KeyEventHandler(RadioBtnFirst_KeyDown);
                lstRadioButton[lstRadioButton.Count - 1].KeyDown += new KeyEventHandler(RadioBtnLast_KeyDown);
            }
        }

        private List<RadioButton> lstRadioButton = new List<RadioButton>();

        public bool IsChecked = false;

        /// <summary>
        /// Up on the first button jumps to the last one. Handled stops the default navigation.
        /// </summary>
        private void RadioBtnFirst_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                lstRadioButton[lstRadioButton.Count - 1].Focus();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Down on the last button wraps to the first one.
        /// </summary>
        private void RadioBtnLast_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                lstRadioButton[0].Focus();
                e.Handled = true;
            }

        }

        private void Disable_Telemetry_Radio_Checked(object sender, RoutedEventArgs e)
        {
            IsChecked = false;
        }

        private void Enable_Telemetry_Radio_Checked(object sender, RoutedEventArgs e)
        {
            IsChecked = true;
        }
        private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ContinueClicked = false;
            Window.GetWindow(this).Close();
        }

        private void OnContinue(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ContinueClicked = true;
            Window.GetWindow(this).Close();
        }

    }
}
