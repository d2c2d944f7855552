/*
 * Collects machines for a Health Check list, either one name typed into a text box or many read
 * from a text file, and returns them through public properties once the hosting window closes. The
 * control is its own DataContext, so the XAML bindings follow IsContinueEnabled and WarningText,
 * which the name and type handlers toggle. Continue checks the single name and either shows a
 * warning and stays open or closes with that name in MachineFQDNList. Import checks each line
 * against an FQDN pattern and closes with the accepted names and a failure count. Both paths
 * reject machines whose "name|type" key is already in the set given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils.HealthCheck;

namespace ScoutUI.DialogControls
{
    public partial class AddHealthCheckMachine : UserControl, INotifyPropertyChanged
    {
        public string MachineType { get; private set; }
        /// <summary>
        /// Result list read after the window closes: one entry after Continue, zero or more after
        /// an import, and null after Cancel.
        /// </summary>
        public List<string> MachineFQDNList { get; private set; }
        /// <summary>
        /// Number of non-empty lines rejected by the last import; whitespace-only lines count here
        /// because they trim to an empty string that fails the pattern.
        /// </summary>
        public int FailedImportedCount { get; private set; } = 0;

        /// <summary> Set to TRUE if the new machine loaded from import </summary>
        public bool IsImportedFromFile { get; private set; } = false;
        private string bulkImportHelpURL;

        /// <summary>
        /// Builds a new two-entry list on every read, pairing a short key with display text.
        /// </summary>
        public List<KeyValuePair<string, string>> MachineTypes
        {

            get
            {
                return new List<KeyValuePair<string, string>>()
                {
                    new KeyValuePair<string, string>("TypeSF", "StoreFront"),
                    new KeyValuePair<string, string>("TypeVDA", "Windows VDA")
                };
            }
        }

        private bool _isContinueEnabled;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged so bindings on this control refresh; nothing happens when no
        /// handler is attached.
        /// </summary>
        public void OnPropertyChanged( PropertyChangedEventArgs e )
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public bool IsContinueEnabled
        {
            get { return _isContinueEnabled; }
            set
            {
                _isContinueEnabled = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsContinueEnabled"));
            }
        }

        /// <summary>
        /// Existing entries as machine name and type joined by '|', e.g. "vda01.corp.local|Windows
        /// VDA", used to reject a machine already listed with the same type.
        /// </summary>
        private HashSet<string> KnownMachineIdentityList;
        private string _warningText;
        public string WarningText
        {
            get { return _warningText; }
            set
            {
                _warningText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("WarningText"));
            }
        }

        public AddHealthCheckMachine(HashSet<string> KnownMachineIdentityList)
        {
            // Continue starts disabled and stays so until a name is typed.
            this.InitializeComponent();

            this.KnownMachineIdentityList = KnownMachineIdentityList;
            this.MachineFQDNList = new List<string>();
            this.Loaded += AddMachineLoaded;
            this.DataContext = this;
            this.IsContinueEnabled = false;
            this.IsImportedFromFile = false;
            this.FailedImportedCount = 0;
            this.WarningText = string.Empty;
            this.bulkImportHelpURL = HealthCheckBrandingUtil.GetBulkImportHelpURL();
        }

        /// <summary>
        /// Preselects StoreFront when IsOnDDC is set and Windows VDA otherwise, then focuses the
        /// name box.
        /// </summary>
        private void AddMachineLoaded(object sender, RoutedEventArgs e)
        {
            if (GlobalContext.IsOnDDC)
            {
                comboMachineType.SelectedValue = "StoreFront";
            }
            else
            {
                comboMachineType.SelectedValue = "Windows VDA";
            }

            this.machineNameBox.Focus();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Logging.Info("Cancelled adding Health Check machine!");
            // Null rather than empty marks the dialog as cancelled, distinct from a rejected name,
            // which leaves an empty list.
            this.MachineFQDNList = null;
            Window.GetWindow(this).Close();
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            string machineName = this.machineNameBox.Text;
            this.MachineType = comboMachineType.SelectedValue.ToString();
            // The name is added before it is checked; each failing branch below clears the list
            // again, so a rejected name never stays in it.
            this.MachineFQDNList.Add(machineName);
            this.IsImportedFromFile = false;

            // Only requires at least one dot: "vda01" splits into one part and is rejected, while
            // "vda01.corp" passes. The stricter pattern applies only to imports, and the name is
            // neither trimmed nor lowercased here.
            if (machineName.Split('.').Length == 1)
            {
                Logging.Info("Machine Name is not FQDN: " + machineName);
                this.MachineFQDNList.Clear();
                this.IsContinueEnabled = false;
                this.WarningText = string.Format(ScoutUtil.Properties.Resources.MachineNameNotFQDN, machineName);
                this.FocusWarningText();
                return;
            }

            // The key must match the KnownMachineIdentityList format: the name, then '|', then the
            // selected type string.
            if (this.KnownMachineIdentityList.Contains(machineName + '|' + this.MachineType))
            {
                Logging.Info((("Machine Name with Type Already Added: " + machineName) + ", ") + this.MachineType);
                this.MachineFQDNList.Clear();
                this.IsContinueEnabled = false;
                this.WarningText = string.Format(ScoutUtil.Properties.Resources.MachineWithTypeAlreadyListed, machineName, this.MachineType);
                this.FocusWarningText();
                return;
            }
            else
            {
                UsageCollectionContext.OnElementClick("AddMachine");
                Window.GetWindow(this).Close();
            }
        }

        /// <summary>
        /// Focus fails on an element that is not focusable, so the warning element is made
        /// focusable first.
        /// </summary>
        private void FocusWarningText()
        {
            this.warning_text.Focusable = true;
            this.warning_text.Focus();
        }


        /// <summary>
        /// Also called with null event args by OnMachineTypeSelectionChanged, so it must not read
        /// e. A non-empty name with no selected type leaves IsContinueEnabled unchanged.
        /// </summary>
        private void OnMachineNameBoxTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(this.machineNameBox.Text))
            {
                Logging.Info("Machine Name Empty.");
                this.IsContinueEnabled = false;
                this.WarningText = string.Empty;
            }
            else
            {
                if (comboMachineType.SelectedValue != null)
                {
                    this.IsContinueEnabled = true;
                    this.WarningText = string.Empty;
                }
            }
        }

        private void OnMachineTypeSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // show import from file button for windows VDA
            if (comboMachineType.SelectedItem != null && comboMachineType.SelectedValue.ToString() == "Windows VDA")
            {
                ImportButton.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the button's layout space, so the dialog does not shift when the
                // type changes.
                ImportButton.Visibility = Visibility.Hidden;
            }
            // Re-runs the name check so Continue reflects the new type selection.
            OnMachineNameBoxTextChanged(sender, null);
        }

        private void OnClearText(object sender, MouseButtonEventArgs e)
        {
            Logging.Info("OnClearText.");
            this.machineNameBox.Text = string.Empty;
        }


        /// <summary>
        /// Any exception from the picker or the file read is logged and this dialog stays open.
        /// </summary>
        private void OnImportMachine(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog fileDialog = new OpenFileDialog();
                fileDialog.Filter = "Text documents (.txt)|*.txt";
                fileDialog.DefaultExt = ".txt";
                // Only a confirmed selection (true) proceeds; cancelling the picker leaves this
                // dialog open.
                Nullable<bool> isFileSelected = fileDialog.ShowDialog();
                List<string> FailedMachineList = new List<string>();

                // The lookahead limits the whole name to 4–253 characters. After it come one or
                // more labels, each of 1–63 letters, digits or hyphens that neither starts nor
                // ends with a hyphen and is followed by a dot, then a final label of 2–63 letters.
                // "host.corp.com" matches; "host", "-host.com" and "host.c0m" do not.
                string fqdnPattern = "(?=^.{4,253}$)(^((?!-)[a-zA-Z0-9-]{0,62}[a-zA-Z0-9]\\.)+[a-zA-Z]{2,63}$)";

                if (isFileSelected == true)
                {
                    string[] machineList = File.ReadAllLines(fileDialog.FileName);
                    this.MachineType = comboMachineType.SelectedValue.ToString();
                    foreach (string machine in machineList)
                    {
                        if (!string.IsNullOrEmpty(machine))
                        {
                            // Names are trimmed and lowercased before matching, so "Host.Corp.com
                            // " and "host.corp.com" count as the same machine.
                            string machineName = machine.Trim().ToLower();
                            // A line fails if it does not match, repeats a name already accepted
                            // from this file, or is already known with the selected type.
                            if (Regex.IsMatch(machineName, fqdnPattern)
                                && !this.MachineFQDNList.Contains(machineName)
                                && !this.KnownMachineIdentityList.Contains(machineName + '|' + this.MachineType))
                            {
                                this.MachineFQDNList.Add(machineName);
                            }
                            else
                            {
                                FailedMachineList.Add(machineName);
                            }
                        }
                    }

                    this.FailedImportedCount = FailedMachineList.Count;
                    // Set even when no line was accepted, so an import that accepted nothing still
                    // reads as an import rather than a typed entry.
                    this.IsImportedFromFile = true;
                    Logging.Info("Successful imported machine count: " + this.MachineFQDNList.Count + ", "
                    + "Failed imported machine count:" + FailedMachineList.Count);
                    Logging.Info("Machines failed to imported: " + string.Join(", ", FailedMachineList));
                    UsageCollectionContext.OnElementClick("ImportMachine");
                    Window.GetWindow(this).Close();
                }
            }
            catch (Exception err)
            {
                Logging.Error("Fail to import machine list with exception: " + err.Message);
            }
        }

        /// <summary>
        /// Records the click and opens the URL that the branding utility supplied in the
        /// constructor.
        /// </summary>
        private void LaunchImportHelp(object sender, RoutedEventArgs e)
        {
            UsageCollectionContext.OnElementClick("Help");
            PSUtils.LaunchUrl(this.bulkImportHelpURL);
        }

        private void ImportButtonMouseEnter(object sender, MouseEventArgs e)
        {
            ImportButton.ShowToolTip();
        }
    }
}
