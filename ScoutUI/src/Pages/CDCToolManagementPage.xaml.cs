using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ScoutUI.ViewModels;
using ScoutUtil.Utils;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Lets the user pick the CDC tools to run with the trace; OK makes them the tools collected.
    /// A picked tool that is not on this machine gets the download message, whose OK closes this
    /// window too.
    /// </summary>
    public partial class CDCToolManagementPage : Window
    {
        public CDCToolManagementPage()
        {
            DataContext = CdcToolManagementViewModel.Instance;
            InitializeComponent();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            CdcContext.SelectedTools = CdcToolManagementViewModel.Instance.toolList.Where(tool => tool.SelectForUI).ToList();
            List<string> missing = CdcContext.SelectedTools.Where(tool => tool.Status == ScoutUtil.Properties.Resources.CdcStatusNotPresent
                || tool.Status == ScoutUtil.Properties.Resources.CdcStatusNotInstalled).Select(tool => tool.Tool).ToList();
            if (missing.Count > 0)
            {
                new CDCToolDownloadMessageDialog("Not on this machine: " + string.Join(", ", missing) + ". Download and install them before the trace starts.") { Owner = this }.ShowDialog();
                return;
            }
            DialogResult = true;
        }
    }
}
