/*
 * Wires UploadProgressViewModel's callbacks to page updates and starts the upload on the first
 * load. Each callback goes through Dispatcher.Invoke, so it can update controls whichever thread
 * calls it. Masking shows a progress element, and a masking failure swaps the page for
 * DataMaskingError. Success, failure and cancel all end in Finish, each with its own result text.
 */
using System.Windows;
using System.Windows.Controls;
using ScoutUI.DataMaskingControls;
using ScoutUI.ViewModels;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// Uploads the collected bundle through UploadProgressViewModel as soon as it is shown,
    /// showing the masking progress first when data masking is on, and the result at the end.
    /// A masking failure replaces the page with DataMaskingError.
    /// </summary>
    public partial class UploadProgress : UserControl
    {
        private readonly UserControl backPage;
        private readonly UploadProgressViewModel viewModel;

        public UploadProgress(UserControl page)
        {
            backPage = page;
            viewModel = new UploadProgressViewModel();
            viewModel.OnMaskBundleProgress = () => Dispatcher.Invoke(() => maskingProgress.Visibility = Visibility.Visible);
            viewModel.OnMaskBundleCompleted = () => Dispatcher.Invoke(() =>
            {
                maskingProgress.Visibility = Visibility.Collapsed;
                // Masking details appear only when UploadContext.IsDataMaskingEnabled is true at
                // the moment masking completes.
                maskingDetails.Visibility = UploadContext.IsDataMaskingEnabled ? Visibility.Visible : Visibility.Collapsed;
            });
            // DataMaskingError receives this page as its back page along with the error text, and
            // this page is removed from the Grid.
            viewModel.OnMaskBundleFailure = args => Dispatcher.Invoke(() => SetParent(new DataMaskingError(this, args.ErrorString)));
            viewModel.OnUploadBundleSuccess = args => Dispatcher.Invoke(() => Finish("Upload complete. Upload ID: " + args.UploadID));
            viewModel.OnUploadBundleFailure = args => Dispatcher.Invoke(() => Finish(ScoutUtil.Properties.Resources.OperationFailed));
            viewModel.OnUploadBundleCancelled = args => Dispatcher.Invoke(() => Finish(ScoutUtil.Properties.Resources.RowStatusUser));
            DataContext = viewModel;
            InitializeComponent();
            // Starting in Loaded rather than in the constructor means the page already has a
            // Parent, which SetParent needs, before any callback can run.
            Loaded += StartUpload;
        }

        private void StartUpload(object sender, RoutedEventArgs e)
        {
            // Only the first showing starts the upload.
            Loaded -= StartUpload;
            viewModel.UploadBundleCommand.Execute(null);
        }

        private void Finish(string text)
        {
            resultText.Text = text;
            // Every outcome disables cancel and enables home, so Finish is the page's single end
            // state.
            cancelButton.IsEnabled = false;
            homeButton.IsEnabled = true;
        }

        private void OnHome(object sender, RoutedEventArgs e)
        {
            SetParent(new HomeUI());
        }

        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }
    }
}
