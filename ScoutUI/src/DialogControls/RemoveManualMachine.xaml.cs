/*
 * Confirmation dialog content whose Cancel and Continue buttons record the choice in
 * ContinueClicked and then close the hosting window.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ScoutUI.DialogControls
{
    /// <summary>
    /// Interaction logic for RemoveManualMachine.xaml
    /// </summary>
    public partial class RemoveManualMachine : UserControl
    {
        /// <summary>
        /// Stays false unless Continue was pressed, so closing the window any other way counts the
        /// same as Cancel.
        /// </summary>
        public bool ContinueClicked = false;

        public RemoveManualMachine()
        {
            InitializeComponent();
        }

        private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ContinueClicked = false;
            Window.GetWindow(this).Close();
        }

        private void OnContinue(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ContinueClicked = true;
            Window.GetWindow(this).Close();
        }
    }
}
