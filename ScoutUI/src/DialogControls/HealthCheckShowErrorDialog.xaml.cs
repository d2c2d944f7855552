using System.Windows;

namespace ScoutUI.DialogControls
{
    /// <summary>
    /// Shows a health check error message with an OK button.
    /// </summary>
    public partial class HealthCheckShowErrorDialog : Window
    {
        public HealthCheckShowErrorDialog()
        {
            InitializeComponent();
        }

        public string MessageContent
        {
            get { return messageContent.Text; }
            set { messageContent.Text = value; }
        }
    }
}
