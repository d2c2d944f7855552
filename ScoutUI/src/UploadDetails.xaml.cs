/*
 * Lets the user enter the upload details through UploadDetailsViewModel; Back returns to the page
 * that opened this one, and the view model's submit callback swaps this page for UploadProgress in
 * the parent Grid.
 */
using System.Windows;
using System.Windows.Controls;
using ScoutUI.ViewModels;

namespace ScoutUI
{
    /// <summary>
    /// Upload name, case number and description; a valid submit starts the upload.
    /// </summary>
    public partial class UploadDetails : UserControl
    {
        private readonly UserControl backPage;

        public UploadDetails(UserControl page, bool isTokenStored)
        {
            backPage = page;
            UploadDetailsViewModel viewModel = new UploadDetailsViewModel(isTokenStored);
            // The view model invokes OnSubmit to leave the page, and UploadProgress receives this
            // page as its back page.
            viewModel.OnSubmit = OnSubmit;
            DataContext = viewModel;
            InitializeComponent();
        }

        private void OnSubmit()
        {
            SetParent(new UploadProgress(this));
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            SetParent(backPage);
        }

        private void SetParent(UserControl page)
        {
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }
    }
}
