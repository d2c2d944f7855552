/*
 * Dialog content that asks for one machine name and accepts it only if it contains a dot and is
 * not already in the caller's set of known names. Typing toggles the Continue button and clears
 * any warning through bound properties. Continue either shows a warning and keeps the dialog open,
 * or stores the name in MachineFQDN and closes the hosting window.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Properties;
using Common = ScoutUtil.Utils.Common;

namespace ScoutUI.DialogControls
{
    public partial class AddMachine : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Read by the caller after close. It is set only when Continue accepts the typed name, so
        /// it stays null after Cancel, a rejected name or closing the window.
        /// </summary>
        public string MachineFQDN;
        /// <summary>
        /// Names already listed, kept by reference and compared with whatever comparer the caller
        /// built the set with.
        /// </summary>
        private HashSet<string> KnownMachineNames;
        private bool _isContinueEnabled;
        private string _warningText;

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, e);
        }

        public bool IsContinueEnabled
        {
            get
            {
                return _isContinueEnabled;
            }
            set
            {
                _isContinueEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsContinueEnabled"));
            }
        }

        public string WarningText
        {
            get
            {
                return _warningText;
            }
            set
            {
                _warningText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WarningText"));
            }
        }

        public AddMachine(HashSet<string> KnownMachineNames)
        {
            InitializeComponent();
            this.KnownMachineNames = KnownMachineNames;
            this.Loaded += AddMachineLoaded;
            this.DataContext = this;
            this.IsContinueEnabled = false;
            this.WarningText = string.Empty;
        }

        private void AddMachineLoaded(object sender, RoutedEventArgs e)
        {
            machineNameBox.Focus();
        }

        private void OnCancel(object sender, System.Windows.RoutedEventArgs e)
        {
            MachineFQDN = null;
            Window.GetWindow(this).Close();
        }

        private void OnContinue(object sender, System.Windows.RoutedEventArgs e)
        {
            string machineName = machineNameBox.Text;

            // Only the presence of a dot is checked: "host" is rejected, but "host.", ".x" and
            // "a..b" all split into two or more parts and pass.
            var machineFQDNParts = machineName.Split('.');
            if (machineFQDNParts.Length == 1)
            {
                Common.Logging.Info("Machine Name is not FQDN: " + machineName);
                // Continue stays disabled until the text changes again, because only the
                // TextChanged handler re-enables it.
                IsContinueEnabled = false;
                WarningText = string.Format(ScoutUtil.Properties.Resources.MachineNameNotFQDN, machineName);
                FocusWarningText();
                return;
            }

            // The exact typed text is compared, with no trimming, so a leading or trailing space
            // makes a listed name look new.
            if (this.KnownMachineNames.Contains(machineName))
            {
                Common.Logging.Info("Machine Name Already Added: " + machineName);
                IsContinueEnabled = false;
                WarningText = string.Format(ScoutUtil.Properties.Resources.MachineAlreadyListed, machineName);
                FocusWarningText();
                return;
            }

            MachineFQDN = machineName;
            // Usage is recorded only for an accepted name, just before the window closes.
            UsageCollectionContext.OnElementClick("AddMachine");

            Window.GetWindow(this).Close();
        }

        private void FocusWarningText()
        {
            // Focus does nothing on an element that is not focusable, so Focusable is set first to
            // move keyboard focus onto the warning.
            this.warning_text.Focusable = true;
            this.warning_text.Focus();
        }

        private void OnMachineNameBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            // An empty box disables Continue, and any non-empty text, even spaces, enables it.
            // Either way the warning clears, so editing after a rejection re-enables the button.
            if (string.IsNullOrEmpty(machineNameBox.Text))
            {
                Common.Logging.Info("Machine Name Empty.");
                IsContinueEnabled = false;
                WarningText = string.Empty;
            } else
            {
                IsContinueEnabled = true;
                WarningText = string.Empty;
            }
        }

        private void OnClearText(object sender, MouseButtonEventArgs e)
        {
            Common.Logging.Debug("OnClearText.");
            // Setting Text raises TextChanged, which then disables Continue and clears the
            // warning.
            machineNameBox.Text = string.Empty;
        }
    }
}
