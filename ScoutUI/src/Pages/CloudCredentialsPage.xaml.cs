/*
 * Collects a token for the chosen credential type and routes to the next page of the flow. The
 * view model calls SubmitHandler on submit. An invalid token shows an error and keeps this page;
 * otherwise the page is swapped for data collection or upload details, with this page as their
 * back page. Every navigation goes through SetParent, which needs this page to sit directly in a
 * Grid and replaces all of that Grid's children.
 */
using ScoutUI.ViewModels;
using ScoutUtil.Properties;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for CloudCredentialsPage.xaml
    /// </summary>
    public partial class CloudCredentialsPage : UserControl
    {
        private UserControl backPage;
        private bool isFromProxyPage;

        public CloudCredentialsPage(UserControl page, CredentialType credentialsType)
        {
            CloudCredentialsViewModel viewModel = new CloudCredentialsViewModel(credentialsType);
            viewModel.OnSubmit = SubmitHandler;
            this.DataContext = viewModel;

            this.backPage = page;
            isFromProxyPage = false;
            InitializeComponent();
            this.Loaded += CloudCredentialsPage_Loaded;
        }

        private void CloudCredentialsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // WPF raises Loaded each time this instance is put back in the tree, so returning from
            // the proxy page lands focus on its button; the flag is never cleared, so later loads
            // also focus it.
            if (isFromProxyPage)
            {
                Keyboard.Focus(ConfigProxyBtn);
            }
            else
            {
                Keyboard.Focus(Token_Box);
            }
        }

        private void SubmitHandler()
        {
            if (!((CloudCredentialsViewModel)this.DataContext).IsTokenValid)
            {
                MessageBox.Show(ScoutUtil.Properties.Resources.StatusUploadError, ScoutUtil.Properties.Resources.CaptionError);
                return;
            }

            UserControl page;
            // The schedule flow continues to data collection, which applies the schedule with this
            // token; every other flow continues to upload details.
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                page = new DataCollectionUI(this);
            }
            else
            {
                page = new UploadDetails(this, false);
            }
            SetParent(page);
        }

        #region UI events
        //Cancel button clicked.
        private void BackClicked(object sender, RoutedEventArgs e)
        {
            // A missing back page is replaced once with a new CollectionComplete and kept, so
            // repeated back clicks reuse that instance.
            if (backPage == null)
                backPage = new CollectionComplete(null);

            SetParent(backPage);
        }

        private void LaunchProxySettings(object sender, RoutedEventArgs e)
        {
            SetParent(new ProxyPage(this));
            // Set after the swap, because it only matters when the proxy page later returns to
            // this same instance.
            this.isFromProxyPage = true;
        }

        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }

        void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(((Hyperlink)sender).NavigateUri.ToString());
            e.Handled = true;
        }
        #endregion

    }
}
