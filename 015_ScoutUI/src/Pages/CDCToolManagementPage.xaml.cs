using System.Linq;
using System.Windows;
using ScoutUI.ViewModels;
using ScoutUtil.Utils;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Lets the user pick the CDC tools to run with the trace; OK makes them the tools collected.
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
            CdcContext.IsCdcCollectWithUISupported = true;
            DialogResult = true;
        }
    }
}
