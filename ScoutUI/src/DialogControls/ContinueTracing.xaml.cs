/*
 * Asks whether to continue tracing; either button closes the hosting window, and ContinueClicked,
 * false unless Continue was pressed, records the choice.
 */
using System.Windows;
using System.Windows.Controls;

namespace ScoutUI.DialogControls
{
    public partial class ContinueTracing : UserControl
    {

        public bool ContinueClicked = false;

        public ContinueTracing()
        {
            this.InitializeComponent();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            ContinueClicked = false;
            Window.GetWindow(this).Close();
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            ContinueClicked = true;
            Window.GetWindow(this).Close();
        }

    }
}
