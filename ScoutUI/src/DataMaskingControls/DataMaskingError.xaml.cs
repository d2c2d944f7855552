/*
 * Error panel shown after masking a Scout bundle fails. It logs the error text when it is
 * constructed. Its buttons replace everything in the parent Grid with either the home screen or
 * the collection-complete screen, and its link opens the Scout log file if that file exists.
 */
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using System.IO;
using System.IO.Compression;
using System.Management.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Common = ScoutUtil.Utils.Common;

namespace ScoutUI.DataMaskingControls
{
    /// <summary>
    /// Interaction logic for DataMaskingError.xaml
    /// </summary>
    public partial class DataMaskingError : UserControl
    {
        /// <summary>
        /// The page argument is not stored; errorString is used only for the log line.
        /// </summary>
        public DataMaskingError(UserControl page,string errorString)
        {
            InitializeComponent();
            Common.Logging.Error("Masking Scout bundle with errors: " + errorString);
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            setParent(new HomeUI());
        }

        private void setParent(UserControl control)
        {
            // Assumes the control sits directly inside a Grid; any other parent type makes this
            // cast throw.
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(control);

        }


        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            setParent(new CollectionComplete(this));
        }

        private void Hyperlink_BrowseResults(object sender, RequestNavigateEventArgs e) 
        {
            if (System.IO.File.Exists(Global.ScoutLogPath))
            {
                PSUtils.ExploreFile(Global.ScoutLogPath);
            }
        }
    }
}
