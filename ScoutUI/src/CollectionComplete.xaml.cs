/*
 * Offers the three next steps after a collection: it shows UploadContext.collectionFolder, passes
 * that folder to PSUtils.ExploreFile, or replaces itself in the parent Grid with the upload
 * selection page or the home page.
 */
using System.Windows;
using System.Windows.Controls;
using ScoutUI.Pages;
using ScoutUtil.Utils;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// After collection: upload the collected data, open its folder, or go home.
    /// </summary>
    public partial class CollectionComplete : UserControl
    {
        private readonly UserControl backPage;

        public CollectionComplete(UserControl page)
        {
            backPage = page;
            InitializeComponent();
            folderText.Text = UploadContext.collectionFolder;
        }

        private void OnUpload(object sender, RoutedEventArgs e)
        {
            SetParent(new UploadSelectionPage(this));
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            PSUtils.ExploreFile(UploadContext.collectionFolder);
        }

        private void OnHome(object sender, RoutedEventArgs e)
        {
            SetParent(new HomeUI());
        }

        private void SetParent(UserControl page)
        {
            // Assumes the page sits directly in a Grid; clearing that Grid's children removes this
            // page before the next one is added.
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }
    }
}
