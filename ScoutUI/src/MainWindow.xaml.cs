using System.Windows;
using ScoutUtil.Utils.HealthCheck;

namespace ScoutUI
{
    /// <summary>
    /// The banner and the content grid. Every page replaces itself inside contentGrid
    /// ((Grid)Parent).Children.Clear/Add), starting from the home page.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = HealthCheckBrandingUtil.WindowsTitle;
            mainBannerTitle.Text = HealthCheckBrandingUtil.MainBannerTitle;
            contentGrid.Children.Add(new HomeUI());
        }
    }
}
