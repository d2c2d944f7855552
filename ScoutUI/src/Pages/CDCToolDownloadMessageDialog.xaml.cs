/*
 * Shows a message in its own window; pressing OK closes this window and then the window that owns
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for CDCToolDownloadMessageDialog.xaml
    /// </summary>
    public partial class CDCToolDownloadMessageDialog : Window
    {
        public CDCToolDownloadMessageDialog()
        {
            InitializeComponent();
        }

        public CDCToolDownloadMessageDialog(string message)
            : this()
        {
            download_message.Text = message;
            InitializeComponent();
        }
        
        private void MessageOkButton_Click(object sender, RoutedEventArgs e)
        {
                        
            this.Close();
            // Owner must be set before the dialog is shown, because the window that opened it is
            // closed here too.
            this.Owner.Close();
        }
    }
}
