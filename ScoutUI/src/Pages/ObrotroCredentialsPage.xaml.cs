/*
 * Gathers user credentials for upload and moves on once the view model accepts them. The view
 * model drives the page through three delegates: GetPassword copies the PasswordBox text into
 * UploadContext, ClearPassword empties the box, and NextPage picks data collection for the
 * schedule flow or upload details otherwise. Back, proxy and next navigation all replace the
 * hosting Grid's children through SetParent, passing this page as the back page.
 */
using ScoutUI.ViewModels;
using ScoutUtil.Properties;
using ScoutUtil.Utils;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;


namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for ObrotroCredentialsPage.xaml
    /// </summary>
    public partial class ObrotroCredentialsPage : UserControl
    {
        private UserControl backPage;
        private bool isFromProxyPage;

        public ObrotroCredentialsPage(UserControl page)
        {
            var viewModel = new ObrotroCredentialsViewModel();
            // PasswordBox.Password is not a dependency property, so the view model obtains the
            // password through this delegate, which writes it into UploadContext.
            viewModel.GetPassword = SubmitCredentials;
            viewModel.ClearPassword = ClearPassword;
            viewModel.NextPage = LoadNextPage;
            DataContext = viewModel;

            backPage = page;
            isFromProxyPage = false;
            InitializeComponent();
            this.Loaded += ObrotroCredentialsPage_Loaded;
        }


        /// <summary>on button clcick of Submit </summary>
        private void SubmitCredentials()
        {
            UploadContext.userInput.passWord = PasswordBox.Password;
        }

        /// <summary>cancel button click</summary>
        private void BackClicked(object sender, RoutedEventArgs e)
        {
            // A null back page becomes one new CollectionComplete, stored so that later back
            // clicks reuse it.
            if (backPage == null)
                backPage = new CollectionComplete(null);
            SetParent(backPage);
        }

        private void LaunchProxySettings(object sender, RoutedEventArgs e)
        {
            SetParent(new ProxyPage(this));
            // Marks the return trip so the next Loaded focuses the proxy button; the flag stays
            // set for every later load as well.
            this.isFromProxyPage = true;
        }

        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            PSUtils.LaunchUrl(((Hyperlink)sender).NavigateUri.ToString());
        }


        private void LoadNextPage()
        {
            UserControl nextPage;
            // The schedule flow goes to data collection, which applies the schedule; every other
            // flow goes to the upload details page.
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                nextPage = new DataCollectionUI(this);
                SetParent(nextPage);
            }
            else
            {
                nextPage = new UploadDetails(this, false);
                SetParent(nextPage);
            }
        }

        /// <summary>
        /// Method used to clear the password control
        /// </summary>
        private void ClearPassword()
        {
            PasswordBox.Password = string.Empty;
        }

        private void ObrotroCredentialsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded fires on each reinsertion into the tree, and that is when this flag is
            // checked.
            if (isFromProxyPage)
            {
                ConfigProxyBtn.Focus();
            }
            else
            {
                UserNameBox.Focus();
            }
        }
    }
}
