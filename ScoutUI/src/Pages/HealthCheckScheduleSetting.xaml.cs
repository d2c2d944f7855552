/*
 * Backs a WPF page for scheduling health checks. It builds a deduplicated list of machines from
 * the discovery cache, the manually added list and the local machine, and marks the ones named in
 * the saved schedule machine file. The user then picks machines, frequency, repeat interval and
 * credentials. A single view model holds the schedule choices, while the code-behind owns the
 * machine rows, the selection list and the known-identity set, which every add and select path
 * keeps in step. SaveSchedule copies the view model into the shared HealthCheckContext settings,
 * writes the machine list, settings and scheduled task in that order, and turns the joined error
 * text into SaveMessage and IsSaveSuccess.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ScoutUtil.Utils.Common;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using ScoutUtil.Utils.CloudService;
using ScoutUI.Views;
using ScoutUtil.Utils.HealthCheck;
using System.Collections;
using ScoutUI.ViewModels;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Utils.TelemetryService;
using System.Security;
using System.Diagnostics;
using ScoutUtil.Utils;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for HealthCheckScheduleSetting.xaml
    /// </summary>
    public partial class HealthCheckScheduleSetting : UserControl
    {
        /// <summary>
        /// Holds the schedule choices bound in the XAML; SaveSchedule reads frequency, day, hour,
        /// repeat and output options back from it.
        /// </summary>
        private HealthCheckScheduleSettingViewModel vm;

        /// <summary>
        /// Every machine row added so far, in insertion order, except that rows added through
        /// AddManualMachineInDataList are inserted after the leading block of manually added rows.
        /// </summary>
        public ObservableCollection<RowHealthCheckData> data { get; set; } = new ObservableCollection<RowHealthCheckData>();
        /// <summary>
        /// Identities in name|type form of every row added; it is built with an ordinal
        /// case-insensitive comparer, so host1|StoreFront and HOST1|storefront count as one machine
        /// and the second add is skipped.
        /// </summary>
        private ConcurrentSet<string> KnownMachines = new ConcurrentSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rows whose select flag is true; each selection path changes the flag and this list
        /// together, and its count drives the status text and the usage ratio recorded on save.
        /// </summary>
        private List<RowHealthCheckData> SelectedMachines = new List<RowHealthCheckData>();

        public HealthCheckScheduleSetting()
        {
            vm = new HealthCheckScheduleSettingViewModel();
            // Assigned before InitializeComponent so bindings created while the XAML loads already
            // find the view model.
            this.DataContext = vm;

            InitializeComponent();

            // subscribe events
            this.dataGrid.Sorting += new DataGridSortingEventHandler(DataGridSortingHandle);
            this.Loaded += HealthCheckScheduleMachineSelection_Loaded;

            Logging.Info("Enter health check schedule settings UI.");

            // init page control status
            RepeatEveryCheckBox_CheckedChanged(null, null);
            // Together with the checkbox call above, this sets the repeat box's enabled state and
            // its hour label from the loaded control values; both handlers ignore their arguments,
            // so null is passed.
            RepeatEveryTextBox_TextChanged(null, null);

            // init machine list dataGird
            retrieveMachineList();
            // Must follow retrieveMachineList, because it only marks rows that already exist in
            // data.
            loadSelectedMahines();
            UpdateStatus(null);
        }

        public string SearchText { get; set; }

        public Action<string, bool> UpdateStatusAction { get; set; }
        public Action<bool> CredentialsStatusChangedAction { get; set; }
        public Action<bool> RepeatAfterChangedAction { get; set; }
        public Action OffSelectionChangedAction { get; set; }

        public int CurrentStepIndex
        {
            get
            {
                // Index of the selected step tab; setting it switches the visible step.
                return StepsTabControl.SelectedIndex;
            }
            set
            {
                StepsTabControl.SelectedIndex = value;
            }
        }
        public string SaveMessage { get; private set; }
        public bool IsSaveSuccess { get; private set; }

        public bool IsOffSelected
        {
            get
            {
                // True while the OffSchedule element is selected; it is passed to the task save
                // and picks the off message in fillSaveResult.
                return this.OffSchedule.IsSelected;
            }
        }

        private void HealthCheckScheduleMachineSelection_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Keyboard.Focus(this.searchBox);
        }

        /// <summary>
        /// Returns the joined error text from the three save steps, empty when all succeeded, and
        /// leaves the outcome in SaveMessage and IsSaveSuccess for the caller to show.
        /// </summary>
        public string SaveSchedule()
        {
            // The view model values go into the shared settings object first, because SaveSettings
            // and SaveScheduleTaskUI below both take that object.
            HealthCheckContext.ChcScheduleSettings.FrequencyIndex = vm.SelectedTabIndex;
            HealthCheckContext.ChcScheduleSettings.DayIndex = vm.SelectedDayIndex;
            HealthCheckContext.ChcScheduleSettings.HourIndex = vm.SelectedHourIndex;
            HealthCheckContext.ChcScheduleSettings.RepeatAfterChecked = vm.IsRepeatAfterChecked;
            HealthCheckContext.ChcScheduleSettings.RepeatAfter = vm.RepeatAfter;
            HealthCheckContext.ChcScheduleSettings.IsOutputEventLogChecked = vm.IsOutputEventLogChecked;
            HealthCheckContext.ChcScheduleSettings.IsTriggerEnabled = vm.IsTriggerEnabled;

            Logging.Info($"User selected: Frequency: { HealthCheckContext.ChcScheduleSettings.FrequencyIndex }, Day: { HealthCheckContext.ChcScheduleSettings.DayIndex }, Hour: { HealthCheckContext.ChcScheduleSettings.HourIndex }");

            if (vm.IsOutputEventLogChecked)
            {
                UsageCollectionContext.OnElementClick("ScheduleOutToEventLog");
            }
            if (vm.IsTriggerEnabled)
            {
                UsageCollectionContext.OnElementClick("ScheduleCustomTrigger");
            }
            // Guards the ratio against division by zero; the 1.0 factor makes the division
            // floating point, so 3 selected of 12 known gives 0.25 rather than 0.
            if (KnownMachines.ToList().Count > 0)
            {
                UsageCollectionContext.OnScheduleMachineRatio(SelectedMachines.Count*1.0/ KnownMachines.ToList().Count);
            }

            // Only selected rows are written, each reduced to its name and type.
            List<HealthCheckMachine> machines = new List<HealthCheckMachine>();
            foreach (var item in SelectedMachines)
            {
                machines.Add(new HealthCheckMachine() { MachineFqdn = item.name, MachineType = item.type });
            }

            // All three steps run even when an earlier one returns error text, and their texts are
            // concatenated, so the save counts as successful only when every step returns nothing.
            string error = HealthCheckScheduleUtil.SaveMachineList(machines);
            error += HealthCheckScheduleUtil.SaveSettings(HealthCheckContext.ChcScheduleSettings, null);
            error += HealthCheckScheduleUtil.SaveScheduleTaskUI(HealthCheckContext.ChcScheduleSettings, vm.UserName, this.PasswordBox.Password, IsOffSelected);
            fillSaveResult(error);

            return error;
        }

        private void fillSaveResult(string error)
        {
            // Cleared first so text from an earlier save never carries over.
            SaveMessage = "";
            if (string.IsNullOrEmpty(error))
            {
                IsSaveSuccess = true;

                // With the off option selected, the schedule description is skipped entirely.
                if (IsOffSelected)
                {
                    SaveMessage = ScoutUtil.Properties.Resources.CHC_ScheduleSettingSelectedScheduleOff;
                    return;
                }

                // The weekly tab is worded with its day and its own hour box, the daily tab with the daily hour box.
                bool weekly = vm.SelectedTabIndex == 1;
                string frequency = weekly ? "Weekly on " + Day_Setting.Text : ScoutUtil.Properties.Resources.Daily;
                string hour = weekly ? Hour_Setting.Text : Daily_Hour_Setting.Text;
                // A RepeatAfter of 1 takes the singular Hour word and any other value takes Hours;
                // the format receives frequency, interval, unit and start hour in that order.
                if (vm.IsRepeatAfterChecked)
                {
                    SaveMessage = string.Format(ScoutUtil.Properties.Resources.CHC_ScheduleSettingSelectedScheduleRepeat, frequency, vm.RepeatAfter, vm.RepeatAfter == 1 ? ScoutUtil.Properties.Resources.Hour : ScoutUtil.Properties.Resources.Hours, hour);
                }
                else
                {
                    SaveMessage = string.Format(ScoutUtil.Properties.Resources.CHC_ScheduleSettingSelectedSchedule, frequency, hour);
                }
            }
            else
            {
                IsSaveSuccess = false;

                // Compared against the whole concatenated text, so the credentials message appears
                // only when that constant is the sole error returned; any other combination gives
                // the generic error.
                if (error == HealthCheckConstants.ChcScheduleCredentialsErrorName)
                {
                    SaveMessage = ScoutUtil.Properties.Resources.CHC_ScheduleCredentialsError;
                }
                else
                {
                    SaveMessage = ScoutUtil.Properties.Resources.ScheduleSettingError;
                }
            }
        }

        #region Init default data

        /// <summary>
        /// Order matters because AddMachineInDataList keeps the first row for each identity:
        /// discovery cache machines go in first, then the manual list, then the local machine. If
        /// the local machine was already added under the same type, that earlier row and its flags
        /// are kept.
        /// </summary>
        private void retrieveMachineList()
        {
            // add current machine in data
            string localMachine = ((App)Application.Current).localMachineFQDN;
            InstallationType installationType = ((App)Application.Current).installationType;

            // Read before the discovery cache is loaded but added after it.
            List<SavedMachine> cachedMachines = AppConfig.GetSavedMachines("manuallyAddedHealthCheckMachines");

            //load from local cache
            LoadChcLocalCachedMachines();

            foreach (SavedMachine item in cachedMachines)
            {
                // Only StoreFront and Windows VDA entries from the manual list are added; any
                // other type is skipped.
                if (item.MachineType != "StoreFront" && item.MachineType != "Windows VDA")
                {
                    continue;
                }
                bool IsLocalMachine = item.MachineName == localMachine;
                AddMachineInDataList(item.MachineName, item.MachineType, IsLocalMachine, true);
            }

            // The local machine is added only for these two installation types, with its type
            // derived from the installation type.
            if (installationType == InstallationType.XDDDC || installationType == InstallationType.StoreFront) 
            {
                AddMachineInDataList(localMachine, EnvironmentDetector.GetMachineTypeInstallationType(installationType), true, false);
            }
            
            // Dispatcher.Invoke runs the status refresh on the UI thread, synchronously if already
            // there.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateStatus();
            });
        }

        private void LoadChcLocalCachedMachines()
        {
            Logging.Debug("Loading local cache machines from discovery.");
            // Discovery cache rows are added as manually added, which also makes them removable.
            List<MachineInfo> localCachedMachines = RetrieveMachineListUtils.LoadMachineListFromLocalFile(null);
            foreach (MachineInfo machine in localCachedMachines)
            {
                AddMachineInDataList(machine.MachineName, machine.MachineType, false, true);
            }
        }

        private void loadSelectedMahines()
        {
            // Identities are built as lowercase name|type strings; List.Contains compares exactly,
            // so a row is selected only when its Identity equals that lowercase form.
            List<HealthCheckMachine> savedMachines = HealthCheckScheduleUtil.GetMachineListFromFile(null);
            List<string> identityList = new List<string>();
            foreach (var machine in savedMachines)
            {
                string identity = machine.MachineFqdn + "|" + machine.MachineType;
                identityList.Add(identity.ToLower());
            }

            foreach (RowHealthCheckData item in data)
            {
                if (identityList.Contains(item.Identity))
                {
                    // The flag and the list change together, as in every selection path.
                    item.select = true;
                    SelectedMachines.Add(item);
                }
            }
        }

        /// <summary>
        /// Returns early for an identity already in KnownMachines; otherwise it creates the row on
        /// the UI thread and then records the identity. A row may be removed only when it was added
        /// as manual.
        /// </summary>
        private void AddMachineInDataList(string name, string type, bool isLocalMachine, bool isManuallyAdded)
        {
            string identity = name + "|" + type;
            if (KnownMachines.Contains(identity.ToLower()))
            {
                Logging.Info(identity + " already known, skip it.");
                return;
            }
            // Invoke blocks until the row is in data, so the identity is recorded only after the
            // row exists.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                RowHealthCheckData row = new RowHealthCheckData()
                {
                    name = name,
                    type = type,
                    isLocalMachine = isLocalMachine,
                    IsManuallyAdded = isManuallyAdded,
                    AllowedToRemove = isManuallyAdded
                };
                row.enabled = true;
                data.Add(row);
            });
            KnownMachines.Add(identity);
        }
        #endregion


        /// <summary>
        /// Null or empty counts as Windows; the match is case-sensitive, so only a lowercase
        /// windows substring gives Windows VDA and everything else gives Linux VDA.
        /// </summary>
        private static string getMachineType(string os_type)
        {
            string type = string.Empty;
            if (string.IsNullOrEmpty(os_type) || os_type.Contains("windows"))
            {
                type = "Windows VDA";
            }
            else
            {
                type = "Linux VDA";
            }
            return type;
        }

        /// <summary>
        /// Matches by name ignoring case: when a row with that name lacks the type, the type is
        /// appended, so host1 as Windows VDA then StoreFront becomes one row typed Windows VDA,
        /// StoreFront; otherwise a new row with the given flags is added.
        /// </summary>
        public static void AddToList(List<RowHealthCheckData> cachedMachineList,string machine_name, string machine_type, bool isLocalMachine, bool IsManuallyAdded, bool AllowedToRemove)
        {
            // if name exists but type is different -> append type to existing name
            RowHealthCheckData RowHealthCheckDataResult;
            if ((RowHealthCheckDataResult = cachedMachineList.Find
                    (
                        delegate (RowHealthCheckData item) 
                        { 
                            return item.name.ToLower() == machine_name.ToLower() && !item.type.Contains(machine_type); 
                        }
                    )
                ) != null
            )
            {
                RowHealthCheckDataResult.type += ", " + machine_type;
            }
            else
            {
                RowHealthCheckData NewRowHealthCheckData = new RowHealthCheckData
                {
                    name = machine_name,
                    type = machine_type,
                    isLocalMachine = isLocalMachine,
                    IsManuallyAdded = IsManuallyAdded,
                    AllowedToRemove = AllowedToRemove
                };
                cachedMachineList.Add(NewRowHealthCheckData);
            }
        }
        
        /// <summary>
        /// single machine selection
        /// </summary>
        private void OnMachineSelClick(object sender, RoutedEventArgs e)
        {
            // The clicked checkbox's DataContext is its row; the row's current select value
            // decides whether this click adds it to SelectedMachines or removes it.
            RowHealthCheckData rowdata = ((System.Windows.Controls.CheckBox)sender).DataContext as RowHealthCheckData;

            if (rowdata.select)
            {
                rowdata.select = false;
                SelectedMachines.Remove(rowdata);
            }
            else
            {
                rowdata.select = true;
                SelectedMachines.Add(rowdata);
            }
            UpdateStatus();
        }

        private void searchBox_PreviewKeyUp(object sender, RoutedEventArgs e)
        {
            // Refreshing the view re-runs filterMachineList on every row with the current
            // SearchText.
            cvsMachineList.View.Refresh();
        }


        /// <summary>
        /// Keeps rows whose name contains SearchText after upper-casing both, so web matches WEB01;
        /// a null or empty SearchText keeps every row.
        /// </summary>
        private void filterMachineList(object sender, FilterEventArgs e)
        {
            RowHealthCheckData r = e.Item as RowHealthCheckData;
            //if no machine name entered, display all available machines in the list
            if (string.IsNullOrEmpty(SearchText))
            {
                e.Accepted = true;
            }
            else
            {
                if (r.name.ToUpper().Contains(SearchText.ToUpper()))
                {
                    e.Accepted = true;
                }
                else
                {
                    e.Accepted = false;
                }
            }
        }

        private void DataGridSortingHandle(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                //data sort
                System.Windows.Controls.DataGridColumn column = e.Column;
                // Marking the event handled stops the grid's built-in sort, so only the custom
                // comparer below orders the rows.
                e.Handled = true;
                // Any state other than Ascending, including no sort yet, becomes Ascending, so the
                // first click sorts ascending and later clicks alternate.
                ListSortDirection nextSortingDirection = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                column.SortDirection = nextSortingDirection;
                // The cast throws if the default view is not a ListCollectionView; that exception,
                // like any other here, is logged and the custom sort is not set.
                ListCollectionView lcv = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
                lcv.CustomSort = new HealthCheckSortWithManualFirst(nextSortingDirection, column);
            }
            catch (Exception ex)
            {
                Logging.Error("Error happened during sorting: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Manual add in the top section
        /// </summary>
        private void AddManualMachineInDataList(RowHealthCheckData row)
        {
            // Finds the first row not added manually; with two manual rows followed by discovered
            // ones, manualEnd is 2 and the new row lands after the existing manual rows, keeping
            // the manual block at the top in the order added.
            int manualEnd = 0;
            for (; manualEnd < data.Count; ++manualEnd)
            {
                if (!data[manualEnd].IsManuallyAdded) break;
            }
            data.Insert(manualEnd, row);
            // Records the row's identity so later adds of the same machine through
            // AddMachineInDataList are skipped.
            KnownMachines.Add(row.Identity);
        }

        private void searchButton_Click(object sender, RoutedEventArgs e)
        {
            cvsMachineList.View.Refresh();
        }

        
        /// <summary>
        /// all machine selection
        /// </summary>
        private void OnMachineSelectAllClick(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so only true selects all; false or null clears the
            // selection.
            if (this.SelectAllCheckBox.IsChecked == true)
            {
                foreach (RowHealthCheckData rowdata in data)
                {
                    // Already selected rows are skipped so none enters SelectedMachines twice.
                    if (rowdata.select)
                    {
                        continue;
                    }
                    rowdata.select = true;
                    SelectedMachines.Add(rowdata);
                }
            }
            else
            {
                clearSelection();
            }

            UpdateStatus();
        }

        private void clearSelection()
        {
            foreach (RowHealthCheckData rowdata in data)
            {
                // Rows that are neither selected nor failed have nothing to reset; the others lose
                // their selection, check status and fix text.
                if (!rowdata.select && !rowdata.isFail)
                {
                    continue;
                }
                rowdata.select = false;
                rowdata.ForegroundColor = WindowTextColor.DefaultTextColor;
                rowdata.StatusImageSource = string.Empty;
                rowdata.statusText = string.Empty;
                rowdata.IsChecking = false;
                rowdata.isFail = false;
                rowdata.fix = string.Empty;
            }
            SelectedMachines.Clear();
            UpdateStatus();
            SelectAllCheckBox.IsChecked = false;
        }

        /// <summary>
        /// used to update status bar when after selection, first get the overall status, then rearrange each machine status
        /// </summary>
        private string GetStatusText(string singleText, string pluralFormat, List<RowHealthCheckData> rowList)
        {
            // Names are lowercased and made distinct because one machine may have a row per type;
            // host1 as StoreFront, HOST1 as Windows VDA and host2 count as 2 and fill pluralFormat
            // with 2. One distinct name returns singleText, and an empty list formats 0.
            List<string> machineNameList = new List<string>();
            foreach (RowHealthCheckData row in rowList)
            {
                machineNameList.Add(row.name.ToLower());
            }
            int distinctNameCount = machineNameList.Distinct().Count();
            if (distinctNameCount == 1)
            {
                return singleText;
            }
            else
            {
                return string.Format(pluralFormat, distinctNameCount);
            }
        }

        public void UpdateStatus(string message = null)
        {
            // A null or empty message is replaced by text describing the current selection or the
            // machines found.
            if (string.IsNullOrEmpty(message))
            {
                message = getMachineStatusText();
            }
            updateStatus(message);
        }

        private void updateStatus(string message, bool isError = false)
        {
            // Nothing is shown until UpdateStatusAction is assigned; calls from this class always
            // pass isError as false.
            if (UpdateStatusAction != null)
            {
                UpdateStatusAction(message, isError);
            }
        }

        private string getMachineStatusText()
        {
            // A selection takes priority over the found count. Exactly one selected row returns
            // the single text directly; more go through GetStatusText, so two selected rows of the
            // same name still read as one machine.
            int selectedCount = SelectedMachines.Count;
            if (selectedCount > 0)
            {
                if (selectedCount == 1)
                {
                    return ScoutUtil.Properties.Resources.StatusSingleSelection;
                }
                return GetStatusText(ScoutUtil.Properties.Resources.StatusSingleSelection, ScoutUtil.Properties.Resources.StatusMachineSelection, this.SelectedMachines);
            }

            // With nothing selected, one row gives the single found text; an empty list reaches
            // GetStatusText and formats a count of 0.
            if (data.Count == 1)
            {
                return ScoutUtil.Properties.Resources.StatusSingleFound;
            }
            List<RowHealthCheckData> machineList = data.ToList();
            return GetStatusText(ScoutUtil.Properties.Resources.StatusSingleFound, ScoutUtil.Properties.Resources.StatusMachineFound, machineList);
        }

        private void RepeatEveryCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (RepeatEveryTextBox != null)
            {
                // True enables the box, while false or an indeterminate null disables it; each
                // control is checked for null before use.
                RepeatEveryTextBox.IsEnabled = RepeatEveryCheckBox.IsChecked.HasValue && (bool)RepeatEveryCheckBox.IsChecked;
            }

            if (RepeatEveryTextBoxBolder!=null)
            {
                RepeatEveryTextBoxBolder.IsEnabled = RepeatEveryCheckBox.IsChecked.HasValue && (bool)RepeatEveryCheckBox.IsChecked;
            }
        }

        private void RepeatEveryTextBox_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Predicts the text after this keystroke: appended when nothing is selected, otherwise
            // with the selection replaced by the typed text. With 2 in the box, typing 4 gives 24
            // and is allowed, while typing 5 gives 25 and is blocked.
            string text = RepeatEveryTextBox.Text;
            if (string.IsNullOrEmpty(RepeatEveryTextBox.SelectedText))
            {
                text += e.Text;
            }
            else
            {
                text = text.Replace(RepeatEveryTextBox.SelectedText, e.Text);
            }

            // Setting Handled drops the keystroke when the predicted text is not an hour from 1 to
            // 24.
            e.Handled = !isValid(text);
        }

        private void RepeatEveryTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if(RepeatAfterChangedAction != null)
            {
                // Tells the host whether the current text is a valid interval.
                RepeatAfterChangedAction(isValid(RepeatEveryTextBox.Text));
            }

            if(HoursTextBlock!=null)
            {
                // Only the exact text 1 takes the singular label; 01 or an empty box shows Hours.
                if (RepeatEveryTextBox.Text == "1")
                {
                    HoursTextBlock.Text = ScoutUtil.Properties.Resources.Hour;
                }
                else
                {
                    HoursTextBlock.Text = ScoutUtil.Properties.Resources.Hours;
                }
            }
            
        }

        /// <summary>
        /// Hour in [1-24]
        /// </summary>
        private bool isValid(string text)
        {
            int hour = 0;
            // A failed parse leaves hour at 0, so empty, non-numeric or overflowing text is
            // invalid, as are 0 and 25.
            int.TryParse(text, out hour);
            return hour >= 1 && hour <= 24;
        }

        private void RepeatEveryTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is always refused. Text is checked on its own, not joined with what
            // the box already holds, so pasting 12 is allowed and pasting 30 is cancelled.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string text = ((string)e.DataObject.GetData(typeof(string)));
                if (!isValid(text))
                {
                    e.CancelCommand();
                }
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void CredentialsIndicator_StatusChanged(object sender, RoutedEventArgs e)
        {
            if(CredentialsStatusChangedAction!=null)
            {
                // True only when both the user name and the password are non-empty.
                var canExecute = !(string.IsNullOrEmpty(UserNameBox.Text) || string.IsNullOrEmpty(PasswordBox.Password));
                CredentialsStatusChangedAction(canExecute);
            }
            
        }

        private void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (OffSelectionChangedAction != null)
            {
                OffSelectionChangedAction();
            }
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Access to the schedule path is granted first, then the default trigger script is
            // written, then that script is opened in PowerShell ISE.
            CommonUtil.AddFullControlForCurrentUser(HealthCheckConstants.ScheduleChcPath);
            HealthCheckScheduleUtil.SaveDefaultTriggerFile(null);
            Process.Start("powershell_ise.exe", HealthCheckConstants.ScheduledChcTriggerPath);
        }

        private void LocateButton_Click(object sender, RoutedEventArgs e)
        {
            CommonUtil.AddFullControlForCurrentUser(HealthCheckConstants.ScheduleChcPath);
            HealthCheckScheduleUtil.SaveDefaultTriggerFile(null);
            // Explorer's /select switch opens the containing folder with the trigger script
            // highlighted; the quotes keep a path with spaces intact.
            Process.Start("explorer.exe", string.Format("/select,\"{0}\"", HealthCheckConstants.ScheduledChcTriggerPath));
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxWindow resetConfirmDialog = new MessageBoxWindow()
            {
                ImagePath = "/Images/Alert_32x32.png",
                MessageTitle = ScoutUtil.Properties.Resources.CHC_TriggerScriptResetTitle,
                MessageContent = ScoutUtil.Properties.Resources.CHC_TriggerScriptResetMessage,
                Owner = System.Windows.Application.Current.MainWindow
            };

            bool? res = resetConfirmDialog.ShowDialog();
            // ShowDialog returns a nullable bool; null or false returns here, and only true goes
            // on to grant access and reset the trigger script.
            if (!res.HasValue || !(bool)res)
            {
                return;
            }
            CommonUtil.AddFullControlForCurrentUser(HealthCheckConstants.ScheduleChcPath);
            HealthCheckScheduleUtil.ResetDefaultTriggerFile(null);
        }
    }
}
