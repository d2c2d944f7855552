using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ScoutUI.Views
{
    /// <summary>
    /// A modal question with an icon, a title and a message. ShowDialog gives true for OK.
    /// </summary>
    public partial class MessageBoxWindow : Window
    {
        public MessageBoxWindow()
        {
            InitializeComponent();
        }

        public string ImagePath
        {
            // The path names an image resource of this assembly, e.g. "/Images/Alert_32x32.png".
            set { messageImage.Source = new BitmapImage(new Uri("pack://application:,,,/ScoutUI;component/" + value.TrimStart('/'))); }
        }

        public string MessageTitle
        {
            get { return messageTitle.Text; }
            set { messageTitle.Text = value; Title = value; }
        }

        public string MessageContent
        {
            get { return messageContent.Text; }
            set { messageContent.Text = value; }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
