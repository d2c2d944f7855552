using System.Windows;
using System.Windows.Controls;
using ScoutUtil.Utils;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// The home page: one tile per flow. A tile starts its flow afresh (GlobalContext.Reset) and
    /// opens the flow's machine selection page, which comes back here on Back.
    /// </summary>
    public partial class HomeUI : UserControl
    {
        public HomeUI()
        {
            InitializeComponent();
            GlobalContext.HomePage = this;
            // The health-check-only edition offers only the health check.
            if (GlobalContext.ShowHealthCheckOnly)
            {
                collectTile.Visibility = Visibility.Collapsed;
                traceTile.Visibility = Visibility.Collapsed;
                scheduleTile.Visibility = Visibility.Collapsed;
            }
        }

        private void OnCollect(object sender, RoutedEventArgs e)
        {
            StartFlow(FlowType.Collect, "Collect diagnostic data");
        }

        private void OnTrace(object sender, RoutedEventArgs e)
        {
            StartFlow(FlowType.Reproduce, "Trace and reproduce");
        }

        private void OnSchedule(object sender, RoutedEventArgs e)
        {
            StartFlow(FlowType.Schedule, "Manage upload schedule");
        }

        private void OnHealthCheck(object sender, RoutedEventArgs e)
        {
            StartFlow(FlowType.HealthCheck, HealthCheckBrandingUtil.MainBannerTitle);
        }

        private void StartFlow(FlowType flow, string title)
        {
            GlobalContext.Reset();
            GlobalContext.SelectedFlowType = flow;
            ((MainWindow)Window.GetWindow(this)).mainBannerTitle.Text = title;
            UserControl page = flow == FlowType.HealthCheck ? (UserControl)new HealthCheckMachineSelectionUI(this) : new MachineSelectionUI(this);
            Grid parent = (Grid)Parent;
            parent.Children.Clear();
            parent.Children.Add(page);
        }
    }
}
