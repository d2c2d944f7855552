/*
 * Asks which credential type to upload with and opens the credentials page for it. The view model
 * calls continue_button_Click through DoContinue with the chosen type. That method records a usage
 * click named after the type, then replaces the hosting Grid's children with a
 * CloudCredentialsPage for it. Up on the first radio button and Down on the last wrap focus around
 * the list.
 */
using ScoutUI.ViewModels;
using ScoutUtil.Properties;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils.TelemetryService;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for UploadSelectionPage.xaml
    /// </summary>
    public partial class UploadSelectionPage : UserControl
    {
        private UserControl backPage;

        public UploadSelectionPage(UserControl page)
        {
            lstRadioButton = new List<RadioButton>();
            UploadSelectionViewModel viewModel = new UploadSelectionViewModel();
            this.DataContext = viewModel;
            viewModel.DoContinue = continue_button_Click;

            backPage = page;
            InitializeComponent();
            this.Loaded += UploadSelectionPage_Loaded;
            // Runs after InitializeComponent so RadioListContainer exists; the indexing below
            // needs at least one radio button.
            CommonUtil.FindVisualChild<RadioButton>(RadioListContainer, ref lstRadioButton);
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
        private void UploadSelectionPage_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(continue_button);
        }

        private void setParent(UserControl control)
        {
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(control);
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            setParent(backPage);
        }

        private void continue_button_Click(CredentialType currentType)
        {
            // Cloud records UploadWithObrotroCloudCredential and every other type records
            // UploadWithObrotroCredential, yet both open the same page class with the type passed
            // on.
            if (currentType == CredentialType.Cloud)
            {
                UsageCollectionContext.OnElementClick("UploadWithObrotroCloudCredential");
            }
            else
            {
                UsageCollectionContext.OnElementClick("UploadWithObrotroCredential");
            }

            setParent(new CloudCredentialsPage(this, currentType));
        }
    }
}
