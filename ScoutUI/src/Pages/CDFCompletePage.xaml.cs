/*
 * Shows the completion step of a collection setup and hands off to data collection when the view
 * model calls back. The constructor wires the view model's StartCollecting delegate to OnContinue,
 * builds the XAML, then gathers the radio buttons so that Up on the first and Down on the last
 * wrap focus around the list. OnContinue replaces every child of the hosting Grid with a new
 * DataCollectionUI and passes on the original back page.
 */
using ScoutUI.ViewModels;
using ScoutUtil.Properties;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;


namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for CDFCompletePage.xaml
    /// </summary>
    public partial class CDFCompletePage : UserControl
    {
        private UserControl backPage;

        public CDFCompletePage(UserControl page)
        {
            lstRadioButton = new List<RadioButton>();
            var viewModel = new CDFCompleteViewModel();
            viewModel.StartCollecting = OnContinue;
            DataContext = viewModel;
            InitializeComponent();
            backPage = page;
            GlobalContext.CurrentPage = ScoutPage.CDFChooseTag;
            this.Loaded += CDFCompletePage_Loaded;
            // Runs after InitializeComponent so RadioListContainer exists; the indexing below
            // needs at least one radio button in the list.
            CommonUtil.FindVisualChild<RadioButton>(RadioListContainer, ref lstRadioButton);
            // With a single button both handlers attach to it, so Up and Down both keep focus on
            // that button.
            lstRadioButton[0].KeyDown += RadioBtnFirst_KeyDown;
            lstRadioButton[lstRadioButton.Count - 1].KeyDown += RadioBtnLast_KeyDown;
        }

        private List<RadioButton> lstRadioButton;

        private void RadioBtnFirst_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                lstRadioButton[lstRadioButton.Count - 1].Focus();
                // Marking the key handled stops WPF's own arrow navigation from moving focus
                // again.
                e.Handled = true;
            }
        }
        private void RadioBtnLast_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Down)
            {
                lstRadioButton[0].Focus();
                e.Handled = true;
            }
        }
        private void CDFCompletePage_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(continue_button);
        }

        public void OnContinue()
        {
            // CurrentPage is reset to None, not to a collection page, before the page switch.
            GlobalContext.CurrentPage = ScoutPage.None;
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(new DataCollectionUI(backPage));
        }
    }
}
