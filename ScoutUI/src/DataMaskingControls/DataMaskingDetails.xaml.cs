/*
 * Code-behind for a masking-details panel whose only behavior is a hyperlink handler that passes
 * the current masked bundle's saved mapping-table CSV path to PSUtils.ExploreFile.
 */
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace ScoutUI.DataMaskingControls
{
    /// <summary>
    /// Interaction logic for DataMaskingDetails.xaml
    /// </summary>
    public partial class DataMaskingDetails : UserControl
    {
        public DataMaskingDetails()
        {
            InitializeComponent();
        }

        void Hyperlink_BrowseResults(object sender, RequestNavigateEventArgs e)
        {
            // Both checks must pass: with no masked bundle, or no file at the saved path, the
            // click does nothing.
            if (UploadContext.MaskedBundle != null)
            {
                string mapingTablePath = UploadContext.MaskedBundle.SavedMappingTableCsvPath;
                if (System.IO.File.Exists(mapingTablePath))
                {
                    PSUtils.ExploreFile(mapingTablePath);
                }
            }
        }
    }
}
