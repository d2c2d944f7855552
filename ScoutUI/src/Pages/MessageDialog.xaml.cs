using ScoutUtil.Utils;
using ScoutUtil.Utils.HealthCheck;
using System;
using System.Windows;
using System.Windows.Navigation;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for MessageDialog.xaml
    /// </summary>
    public partial class MessageDialog
    {
        public MessageDialog()
        {
            InitializeComponent();
        }

        // Close the entire ScoutUI when the EXIT button is clicked.
        private void Exit_button_Click(object sender, RoutedEventArgs e)
        {
            // Environment.Exit ends the process immediately with exit code 0, without going
            // through a normal WPF shutdown.
            Environment.Exit(0);
        }

        private void Hyperlink_eDoc(object sender, RequestNavigateEventArgs e)
        {
            // The hyperlink's own NavigateUri is not used; the help address comes from the
            // branding util instead.
            PSUtils.LaunchUrl(HealthCheckBrandingUtil.GetHelpURL());
        }
    }
}
