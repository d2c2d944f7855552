/*
 * Dialog content for choosing a .ctl file path. On load it fills the text box from the stored
 * AppConfig value, and Browse replaces that text with a file picked in an open-file dialog. Cancel
 * or Continue set ContinueClicked and close the hosting window. The path stays in CtlFile_TextBox;
 * nothing here writes it back to AppConfig.
 */
using Microsoft.Win32;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Common = ScoutUtil.Utils.Common;

namespace ScoutUI.DialogControls
{
    /// <summary>
    /// Interaction logic for LoadCtlFile.xaml
    /// </summary>
    public partial class LoadCTLFile : UserControl
    {
        /// <summary>
        /// Read after the window closes; it stays false unless Continue was pressed, including when
        /// the window is closed another way.
        /// </summary>
        public bool ContinueClicked = false;

        public LoadCTLFile()
        {
            InitializeComponent();
            this.Loaded += LoadCTLFileLoaded;
        }

        private void LoadCTLFileLoaded(object sender, RoutedEventArgs e)
        {
            this.BrowseCtlFile_Button.Focus();

            var currentValue = AppConfig.getValue(AppConfig.ctlFilePathKey, AppConfig.defaultCtlFilePathValue);
            // If getValue yields null, the box keeps whatever text the XAML gave it.
            if (currentValue != null)
            {
                this.CtlFile_TextBox.Text = currentValue;
            }
        }

        private void BrowseCtlFileBtn_Click(object sender, RoutedEventArgs e)
        {
            // Saved so that any failure while browsing restores the text the box had before.
            var currentPath = CtlFile_TextBox.Text;
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "Trace Provider Guid List(*.ctl)|*.ctl";
                openFileDialog.DefaultExt = ".ctl";
                // ShowDialog returns a nullable bool; only true updates the box, so cancelling the
                // picker leaves the text unchanged.
                if (openFileDialog.ShowDialog() == true)
                {
                    var newPath = openFileDialog.FileName;
                    CtlFile_TextBox.Text = newPath;
                    Common.Logging.Info("Successful upload ctl file : " + newPath);
                }
            }
            catch (UnauthorizedAccessException accessException)
            {
                CtlFile_TextBox.Text = currentPath;
                Common.Logging.Error("Unauthorized access while uploading ctl file: " + accessException.Message);
            }
            catch (IOException ioException)
            {
                CtlFile_TextBox.Text = currentPath;
                Common.Logging.Error("File IO error while uploading ctl file: " + ioException.Message);
            }
            catch (Exception ex)
            {
                CtlFile_TextBox.Text = currentPath;
                Common.Logging.Error("Unexpected error while uploading ctl file: " + ex.Message);
            }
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
