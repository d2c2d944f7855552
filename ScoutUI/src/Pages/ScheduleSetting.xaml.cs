/*
 * Lets the user set a schedule and branches on it when the view model reports continue.
 * ContinueHandler sends a schedule that is turned off straight to data collection and any other
 * choice to upload selection, each with this page as its back page. Back returns to the page given
 * to the constructor.
 */
using ScoutUI.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for ScheduleSetting.xaml
    /// </summary>
    public partial class ScheduleSetting : UserControl
    {
        UserControl backPage;

        public ScheduleSetting(UserControl backPage)
        {
            this.backPage = backPage;
            ScheduleSettingViewModel viewModel = new ScheduleSettingViewModel();
            // The view model reports the user's choice through this delegate with a
            // ScheduleContinueArgs.
            viewModel.OnContinue = ContinueHandler;
            this.DataContext = viewModel;
            InitializeComponent();

            this.Loaded += ScheduleSetting_Loaded;
        }

        private void ScheduleSetting_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this.continue_button);
        }


        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }

        private void BackClicked(object sender, RoutedEventArgs e)
        {
            SetParent(backPage);
        }

        private void ContinueHandler(ScheduleContinueArgs arg)
        {
            // An off schedule skips the upload selection and credential pages entirely.
            if (arg.IsOFF)
            {
                SetParent(new DataCollectionUI(this));
            }
            else
            {
                SetParent(new UploadSelectionPage(this));
            }
        }
    }
}
