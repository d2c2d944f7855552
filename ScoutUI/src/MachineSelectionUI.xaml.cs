/*
 * Shows the machines found by a background discovery pass, checks each one the user ticks, and
 * hands the verified machines to the review page. The discovery callbacks and each machine check
 * run off the UI thread and post their row changes back through the dispatcher or a UI task
 * scheduler. The shared counters doneCount and failedCount are changed under _lock. UpdateStatus
 * turns those counters into the status line, and Continue is enabled only while doneCount is above
 * zero. Each check is tagged with a token in checkTokens, so a result from an older, superseded
 * check of the same row is thrown away. Machines added by hand are persisted through AppConfig and
 * placed ahead of the discovered ones.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ScoutUI.Pages;
using ScoutUtil.Models;
using ScoutUtil.Properties;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.TelemetryService;
using Telemetry;
using System.Windows.Data;
using System.ComponentModel;
using System.Diagnostics;
using ScoutUtil.Utils.Schedule;
using System.Windows.Documents;
using ScoutUI.DialogControls;
using TelemetryService = ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// Interaction logic for MachineSelectionUI.xaml
    /// </summary>
    public partial class MachineSelectionUI : UserControl
    {
        #region Binding properties

        /// <summary>
        /// The rows shown in the grid through cvsMachineList. AddCachedMachineList replaces this
        /// collection with a new one and points the view source at it, so any reference taken
        /// before that call still points to the old collection.
        /// </summary>
        public ObservableCollection<RowCDFData> data { get; set; }

        /// <summary>
        /// Read by filterMachineList each time the view refreshes. Setting it triggers no refresh:
        /// the key-up handler and the search button refresh the view.
        /// </summary>
        public string SearchText { get; set; }

        // A flag to indicate whether to enable the switch to control the CDC collection during Reproduce UI.
        public bool EnableCdcCollection { get; set; }

        /// <summary>
        /// Registered without metadata, so its default value is false.
        /// </summary>
        public static readonly DependencyProperty ShowPVSMachineNameProperty = DependencyProperty.Register(
            nameof(ShowPVSMachineName),
            typeof(bool),
            typeof(MachineSelectionUI)
            );

        public bool ShowPVSMachineName
        {
            get => (bool)GetValue(ShowPVSMachineNameProperty);
            set => SetValue(ShowPVSMachineNameProperty, value);
        }

        public static readonly DependencyProperty ShowPVSSiteNameProperty = DependencyProperty.Register(
            nameof(ShowPVSSiteName),
            typeof(bool),
            typeof(MachineSelectionUI)
            );

        /// <summary>
        /// Code that assigns this wrapper also moves data[0]'s display name between the site name
        /// and the machine name. A WPF binding writes through SetValue and skips this extra logic.
        /// When no rows exist yet, only the global site-collection flag is recorded.
        /// </summary>
        public bool ShowPVSSiteName
        {
            get => (bool)GetValue(ShowPVSSiteNameProperty);
            set
            {
                SetValue(ShowPVSSiteNameProperty, value);
                if (data.Count == 0)
                {
                    GlobalContext.IsPVSSiteCollection = value;
                }
                else if (value)
                {
                    // Site mode assumes data[0] is the PVS row with pvsSiteName set.
                    data[0].nameUI = data[0].pvsSiteName;
                    GlobalContext.IsPVSSiteCollection = true;
                }
                else
                {
                    data[0].nameUI = data[0].name;
                    GlobalContext.IsPVSSiteCollection = false;
                }
                // Refreshes the view so the changed nameUI shows. UpdateStatus follows because
                // IsPVSSiteCollection selects which status message it uses.
                cvsMachineList.View.Refresh();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Registered under the name StatusImageSrc, which is the name the CLR wrapper below uses.
        /// </summary>
        public static readonly DependencyProperty StatusImageProperty = DependencyProperty.Register(
            nameof(StatusImageSrc),
            typeof(string),
            typeof(MachineSelectionUI)
            );

        public string StatusImageSrc
        {
            get => (string)GetValue(StatusImageProperty);
            set => SetValue(StatusImageProperty, value);
        }

        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(MachineSelectionUI)
            );

        public string StatusText
        {
            get => (string)GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        public static readonly DependencyProperty TitleTextProperty = DependencyProperty.Register(
            nameof(TitleText),
            typeof(string),
            typeof(MachineSelectionUI)
            );

        public string TitleText
        {
            get => (string)GetValue(TitleTextProperty);
            set => SetValue(TitleTextProperty, value);
        }

        #endregion
        #region Tooltips

        /// <summary>
        /// Runs machine discovery. It also keeps KnownMachines, which is passed to the add dialog
        /// and updated on add and remove, and LvdaMachineCount, which UpdateStatus uses.
        /// </summary>
        private MachineUtil machineUtil = new MachineUtil();

        /// <summary>
        /// One shared tooltip instance for every handler, so HideTooltips and the Escape key close
        /// whichever tooltip is open.
        /// </summary>
        private ToolTip tooltip = new ToolTip();

        private void ShowControlTooltips(object sender, RoutedEventArgs e)
        {
            var util = new ToolTipsUtil(tooltip);
            util.ShowTooltips(sender as FrameworkElement, string.Empty);
        }

        /// <summary>
        /// Shows the row's fix text as the tooltip. If the TextBlock's DataContext is not a
        /// RowHealthCheckData, nothing is shown.
        /// </summary>
        private void ShowStatusTooltips(object sender, RoutedEventArgs e)
        {
            var util = new ToolTipsUtil(tooltip);
            var rowHealthCheckData = (sender as TextBlock).DataContext as RowHealthCheckData;
            if (rowHealthCheckData!=null)
            {
                util.ShowTooltips(sender as FrameworkElement, rowHealthCheckData.fix);
            }
           
        }

        private void HideTooltips(object sender, RoutedEventArgs e)
        {
            if (this.tooltip != null)
            {
                this.tooltip.IsOpen = false;
            }
        }

        /// <summary>
        /// Escape reuses HideTooltips; it passes null arguments because HideTooltips reads neither
        /// of them.
        /// </summary>
        private void Tooltip_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.HideTooltips(null, null);
            }
        }
        #endregion

        #region Initialization

        /// <summary>
        /// Captured in the constructor on the UI thread. CheckMachine continuations therefore run
        /// on the UI thread, and the row updates and checkTokens lookups they make happen there.
        /// </summary>
        private TaskScheduler uiTaskScheduler;

        /// <summary>
        /// The page that Cancel puts back into the parent grid.
        /// </summary>
        private UserControl backPage;

        /// <summary>
        /// The number of rows whose latest check failed. A row counts once while its isFail flag is
        /// set.
        /// </summary>
        private int failedCount;

        /// <summary>
        /// The number of rows that passed verification and are still selected. Continue is enabled
        /// only while this is above zero.
        /// </summary>
        private int doneCount;

        private object _lock = new object();

        /// <summary>
        /// Maps each row to the token of its most recent check. Starting a new check overwrites the
        /// entry, so the earlier check's continuation no longer finds its own token.
        /// </summary>
        private Dictionary<RowCDFData, object> checkTokens = new Dictionary<RowCDFData, object>();

        /// <summary>
        /// A plain property with no change notification. updateAddMachineVisibility pushes its
        /// value onto AddMachineVisEle directly.
        /// </summary>
        public Visibility AddMachineVis { get; set; }

        /// <summary>
        /// Computes AddMachineVis before InitializeComponent, then starts discovery in the
        /// background. The named elements (continue_button, dataGrid) can be used only after
        /// InitializeComponent has run.
        /// </summary>
        public MachineSelectionUI(UserControl page = null)
        {
            data = new ObservableCollection<RowCDFData>();
            uiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            backPage = page;

            // Init the visibility for 'Add Machine'.
            // In InstallationType 'Scout Package Installation', display the 'Add Machine' button.
            if (((App)Application.Current).installationType == InstallationType.PackageInstallation)
            {
                AddMachineVis = Visibility.Visible;
            }
            else if (GlobalContext.IsOnStoreFront && GlobalContext.SelectedFlowType == TelemetryService.FlowType.Collect)
            {
                AddMachineVis = Visibility.Visible;
            }
            else
            {
                AddMachineVis = Visibility.Hidden;
            }
            InitializeComponent();

            // Start the machine detection
            this.machineUtil.LocalMachineName = ((App)Application.Current).localMachineFQDN;
            this.machineUtil.InstallationType = ((App)Application.Current).installationType;
            this.machineUtil.AddMachineCallback = this.AddMachineInDataList;
            this.machineUtil.AddCachedMachineCallback = this.AddCachedMachineList;
            // RetrieveMachineList blocks this pool thread and calls the add callbacks as it finds
            // machines. Once it returns, UpdateStatus runs on the UI thread so the "found" count
            // reflects the final list.
            Task.Run(() =>
            {
                this.machineUtil.RetrieveMachineList();

                Application.Current.Dispatcher.Invoke(() =>
                {
                    this.UpdateStatus();
                });
            });

            // Stays disabled until at least one machine verifies and CheckContinueButton sees
            // doneCount above zero.
            continue_button.IsEnabled = false;

            UploadContext.journal.AddMessage(this.GetType().Name, "Enter machine selection UI.");

            // Picks the title for the current flow. The Reproduce flow also seeds
            // EnableCdcCollection from the global CDC setting.
            switch (GlobalContext.SelectedFlowType)
            {
                case TelemetryService.FlowType.Collect:
                    this.TitleText = ScoutUtil.Properties.Resources.SelectToCollect;
                    break;
                case TelemetryService.FlowType.Reproduce:
                    this.TitleText = ScoutUtil.Properties.Resources.SelectToTrace;
                    this.EnableCdcCollection = CdcContext.IsCdcEnabled;
                    break;
                case TelemetryService.FlowType.Schedule:
                    this.TitleText = ScoutUtil.Properties.Resources.SelectToSchedule;
                    break;
                default:
                    break;
            }

            // Set the UI bindings after EnableCdcCollection, which its OneTime binding reads once.
            DataContext = this;

            // Replaces the grid's built-in sorting with DataGridSortingHandle.
            dataGrid.Sorting += this.DataGridSortingHandle;

            // Loaded is raised each time the control enters the visual tree, so focus, visibility
            // and height are set again whenever the control is shown.
            Loaded += MachineSelectionUI_Loaded;
        }

        /// <summary>
        /// Called by machineUtil from the discovery thread. Dispatcher.Invoke blocks that thread
        /// until the row has been added on the UI thread. The local machine gets a settings icon,
        /// and a row can be removed only if it was added by hand.
        /// </summary>
        private void AddMachineInDataList(string name, string type, bool isLocalMachine, bool isManuallyAdded)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                string settingsImage = string.Empty;
                if (isLocalMachine)
                {
                    settingsImage = "../Images/Control/settings-icon.png";
                }

                RowCDFData row = new RowCDFData
                {
                    name = name,
                    nameUI = name,
                    type = type,
                    isLocalMachine = isLocalMachine,
                    IsManuallyAdded = isManuallyAdded,
                    AllowedToRemove = isManuallyAdded,
                    StatusImageSettings = settingsImage
                };

                // For the local Provisioning machine, the PVS site name and site server count are
                // read synchronously inside the dispatcher call. The server count later fills the
                // PVS site status message.
                if (isLocalMachine && type == "Provisioning")
                {
                    string consoleDir = PSUtils.GetPVSConsoleTargetDir(null, CancellationToken.None);
                    row.pvsSiteName = PSUtils.GetPVSSiteNameByFQDN(consoleDir, name);
                    row.pvsSiteServerCount = PSUtils.GetPVSSiteInfo(null, consoleDir, row.pvsSiteName).Count;
                }

                this.data.Add(row);
            });
        }

        /// <summary>
        /// Builds a new collection from the current rows followed by the cached ones, then rebinds
        /// the view source. For example, 3 discovered rows plus 2 cached rows gives 5 rows in that
        /// order.
        /// </summary>
        private void AddCachedMachineList(List<RowCDFData> cachedMachineList)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var machines = new ObservableCollection<RowCDFData>(this.data);
                foreach (var machine in cachedMachineList)
                {
                    machines.Add(machine);
                }

                this.data = machines;
                this.cvsMachineList.Source = this.data;
            });
        }

        /// <summary>
        /// Focuses the search box, then sets up visibility and grid height for the current flow.
        /// </summary>
        private void MachineSelectionUI_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this.searchBox);
            this.updateTraceAndReproduceElementsVisibility();
            this.updateCollectPVSSiteVisibility();
            this.updateDataGridHeight();
            this.updateAddMachineVisibility();
        }
        /// <summary>
        /// Update visibility of Add Machine button 
        /// </summary>
        private void updateAddMachineVisibility()
        {
            if (((App)Application.Current).installationType == InstallationType.PackageInstallation)
            {
                this.AddMachineVis = Visibility.Visible;
            }
            else if (GlobalContext.IsOnStoreFront && GlobalContext.SelectedFlowType == TelemetryService.FlowType.Collect)
            {
                this.AddMachineVis = Visibility.Visible;

            }
            else
            {
                this.AddMachineVis = Visibility.Hidden;
            }

            this.AddMachineVisEle.Visibility = this.AddMachineVis;
        }

        /// <summary>
        /// Sets the grid height per flow: Schedule and Collect off PVS get 370, Reproduce gets 300,
        /// and anything else, such as Collect on PVS, gets 320.
        /// </summary>
        private void updateDataGridHeight()
        {
            if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Schedule)
            {
                dataGrid.Height = 370;
            }
            else if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Collect && !GlobalContext.IsOnPVS)
            {
                dataGrid.Height = 370;
            }
            else if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Reproduce)
            {
                dataGrid.Height = 300;
            }
            else
            {
                dataGrid.Height = 320;
            }
        }

        /// <summary>
        /// The CDC tool settings button needs all three conditions true, so with CDC enabled but no
        /// UI collection support it stays collapsed.
        /// </summary>
        private void updateTraceAndReproduceElementsVisibility()
        {
            // For CDC provider installed + Trace flow + CDC enabled + CDC supports Scout UI collection, display CDC column in datagrid.
            if (CdcContext.IsCdcEnabled
                && GlobalContext.SelectedFlowType == TelemetryService.FlowType.Reproduce
                && CdcContext.IsCdcCollectWithUISupported)
            {
                ToolSettings.Visibility = Visibility.Visible;
            }
            else
            {
                ToolSettings.Visibility = Visibility.Collapsed;
            }

            // Only the Reproduce flow shows the trace row. Otherwise the row height is set to 0
            // and the content hidden, so it takes no space.
            if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Reproduce)
            {
                this.TelemetrySetting_TraceAndReproduce.Visibility = Visibility.Visible;
                this.TraceAndReproduceRow.Height = GridLength.Auto;

                // An empty stored CTL path shows the Upload control; a stored path shows the
                // Change control with the path filled in.
                string loadedCtlFile = AppConfig.getValue(AppConfig.ctlFilePathKey, AppConfig.defaultCtlFilePathValue);
                if (string.IsNullOrEmpty(loadedCtlFile))
                {
                    this.UploadCTLFileEel.Visibility = Visibility.Visible;
                    this.ChangeCTLFileEel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.UploadCTLFileEel.Visibility = Visibility.Collapsed;
                    this.ChangeCTLFileEel.Visibility = Visibility.Visible;
                    this.CTLFileTextBox.Text = loadedCtlFile;
                }

            }
            else
            {
                this.TraceAndReproduceRow.Height = new GridLength(0);
                this.TelemetrySetting_TraceAndReproduce.Visibility = Visibility.Hidden;
            }
            
        }

        /// <summary>
        /// In the Collect flow on PVS, shows the site option and starts in machine-name mode.
        /// Assigning ShowPVSSiteName false puts data[0]'s machine name back.
        /// </summary>
        private void updateCollectPVSSiteVisibility()
        {
            if (GlobalContext.IsOnPVS && GlobalContext.SelectedFlowType == TelemetryService.FlowType.Collect)
            {
                this.CollectPVSSiteRow.Height = GridLength.Auto;
                this.CollectPVSSiteEle.Visibility = Visibility.Visible;
                this.ShowPVSMachineName = true;
                this.ShowPVSSiteName = false;
            }
            else
            {
                this.CollectPVSSiteRow.Height = new GridLength(0);
                this.CollectPVSSiteEle.Visibility = Visibility.Hidden;
            }
        }

        #endregion

        #region Machine Selection

        /// <summary>
        /// Registered without metadata, so its default value is false. clearSelection sets it back
        /// to false.
        /// </summary>
        public static readonly DependencyProperty IsCollectPVSSiteCheckedProperty = DependencyProperty.Register(
            nameof(IsCollectPVSSiteChecked),
            typeof(bool),
            typeof(MachineSelectionUI)
        );

        /// <summary>
        /// Same swap as the ShowPVSSiteName setter, but with no empty-list branch.
        /// </summary>
        public bool IsCollectPVSSiteChecked
        {
            get => (bool)GetValue(IsCollectPVSSiteCheckedProperty);
            set { 
                SetValue(IsCollectPVSSiteCheckedProperty, value);
                if (value)
                {
                    data[0].nameUI = data[0].pvsSiteName;
                    GlobalContext.IsPVSSiteCollection = true;
                }
                else
                {
                    data[0].nameUI = data[0].name;
                    GlobalContext.IsPVSSiteCollection = false;
                }
                cvsMachineList.View.Refresh();
                UpdateStatus();
            }
        }

        /// <summary>
        /// Runs on click after the bound value has changed, so the same swap happens even when a
        /// binding bypassed the wrapper's setter.
        /// </summary>
        private void OnCollectPVSSiteCkbClick(object sender, RoutedEventArgs e)
        {
            if (IsCollectPVSSiteChecked)
            {
                data[0].nameUI = data[0].pvsSiteName;
                GlobalContext.IsPVSSiteCollection = true;
            }
            else
            {
                data[0].nameUI = data[0].name;
                GlobalContext.IsPVSSiteCollection = false;
            }
            cvsMachineList.View.Refresh();
            UpdateStatus();
        }

        /// <summary>
        /// A selected row being clicked means the user is unticking it. A failed row already has
        /// select false, so clicking it starts a fresh check.
        /// </summary>
        private void OnMachineSelClick(object sender, RoutedEventArgs e)
        {
            var row = (sender as CheckBox).DataContext as RowCDFData;

            if (row.select)
            {
                // User un-checks the checkbox
                row.select = false;
                row.statusText = string.Empty; // Reset status text to empty so that when this machine is selected next time, error message from last detection would not show up.

                // A row that is selected and not checking can only have passed verification,
                // because a failure clears select. Its count in doneCount is removed here. A row
                // unticked mid-check was never counted.
                lock (this._lock)
                {
                    if (!row.IsChecking)
                    {
                        this.doneCount--;
                        row.ForegroundColor = WindowTextColor.DefaultTextColor;
                        row.StatusImageSource = string.Empty;
                    }
                }

                // Clearing IsChecking here, together with select being false, makes the pending
                // check's result a no-op in UpdateUIForCheckMachine.
                row.IsChecking = false;

                // When the last verified row is unticked, Continue is turned off.
                if (this.doneCount == 0)
                {
                    continue_button.IsEnabled = false;
                }
                this.UpdateStatus();
                return;
            }

            this.StartVerifyingMachine(row);
        }

        /// <summary>
        /// Sets select and IsChecking before launching the check. UpdateUIForCheckMachine applies a
        /// result only while select is still true.
        /// </summary>
        private void StartVerifyingMachine(RowCDFData row)
        {
            row.select = true;
            row.ForegroundColor = WindowTextColor.DefaultTextColor;
            row.StatusImageSource = string.Empty;
            row.statusText = ScoutUtil.Properties.Resources.RowStatusVerifying;
            row.IsChecking = true;

            CheckMachine(row);
        }

        /// <summary>
        /// Continue is enabled while at least one verified row remains.
        /// </summary>
        private void CheckContinueButton()
        {
            continue_button.IsEnabled = (doneCount > 0);
        }

        /// <summary>
        /// Records a passed check. In the Schedule flow the status shows the machine's current
        /// schedule, and a schedule that is Off keeps the default colour instead of green.
        /// </summary>
        private void UpdateSuccessUIForCheckMachine(RowCDFData row)
        {
            UploadContext.journal.AddMessage(this.GetType().Name, "Machine {0} can be reached.", row.name);
            row.select = true;

            row.fix = string.Empty;

            row.ForegroundColor = WindowTextColor.greenSuccess;

            if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Schedule)
            {
                row.statusText = ScheduleUtil.ScheduleMessageCurrentlyIs(row.schedule.frequency, row.schedule.day, row.schedule.hour, row.schedule.minute);
                if (row.schedule.frequency == ScheduleFrequency.Off)
                {
                    row.ForegroundColor = WindowTextColor.DefaultTextColor;
                }
            }
            else
            {
                // Update row text and image
                row.statusText = ScoutUtil.Properties.Resources.RowStatusVerified;
                row.StatusImageSource = "../Images/ico-success-16.png";
            }

            // A row that failed before and now passes moves from failedCount to doneCount, so each
            // row is counted in at most one of the two.
            lock (_lock)
            {
                if (row.isFail)
                {
                    row.isFail = false;
                    this.failedCount--;
                }

                this.doneCount++;
            }
        }

        /// <summary>
        /// The failing check step has already written statusText and fix. This method only picks
        /// the journal message, colours the row and updates the counters.
        /// </summary>
        private void UpdateFailureUIForCheckMachine(RowCDFData row)
        {
            if (row.telemetryVersionWarn)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Machine {0}: remote telemetry version is lower than local version.", row.name);
            }
            else
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Machine {0} can not be reached.", row.name);
            }

            // Clearing select drops the row from Continue and makes the next click a re-check.
            row.select = false;
            row.ForegroundColor = WindowTextColor.redFailure;
            row.StatusImageSource = "../Images/ico-error-16.png";

            // failedCount goes up only on the first failure, so repeated failures of one row count
            // once.
            if (!row.isFail)
            {
                row.isFail = true;
                lock (_lock)
                {
                    this.failedCount++;
                }
            }
        }

        /// <summary>
        /// Ignores the result if the row was removed or unticked during the check, but always
        /// clears IsChecking and refreshes the button and status.
        /// </summary>
        private void UpdateUIForCheckMachine(RowCDFData row, bool success)
        {
            if (!row.IsDeleted && row.select)
            {
                if (success)
                {
                    UpdateSuccessUIForCheckMachine(row);
                }
                else
                {
                    UpdateFailureUIForCheckMachine(row);
                }
            }

            row.IsChecking = false;

            CheckContinueButton();
            this.UpdateStatus();
        }

        /// <summary>
        /// Each step writes statusText and fix when it fails, and the &amp;&amp; chain stops at the
        /// first failure. The Schedule flow checks ping, PowerShell, WMI, install folder and
        /// schedule. Linux VDA checks ping, systemd port and telemetry service. Other machines
        /// check ping, PowerShell, WMI, install folder, local app data folder and telemetry
        /// version.
        /// </summary>
        private void CheckMachine(RowCDFData row)
        {
            object checkToken = new object();
            this.checkTokens[row] = checkToken;
            Task.Run(() =>
            {
                if (GlobalContext.SelectedFlowType == TelemetryService.FlowType.Schedule)
                {
                    return this.CheckMachinePing(row)
                        && this.CheckMachinePowershell(row)
                        && this.CheckWMI(row)
                        && this.CheckMachineByGetTelemetryInstallDir(row)
                        && this.CheckMachineByGetSchedule(row);
                }
                else
                {
                    if (row.type == "Linux VDA")
                    {
                        return this.CheckMachinePing(row) 
                            && this.CheckLinuxMachineSystemdPort(row) 
                            && this.CheckLinuxTelemetryService(row);
                    }
                    else
                    {
                        return this.CheckMachinePing(row)
                        && this.CheckMachinePowershell(row)
                        && this.CheckWMI(row)
                        && this.CheckMachineByGetTelemetryInstallDir(row)
                        && this.CheckMachineByGetLocalAppDataDir(row)
                        && this.CheckTelemetryVersion(row);
                    }
                }
            }
            ).ContinueWith(previousTask =>
            {
                object latestToken;
                // Example: a row is unticked and ticked again while its first check is running.
                // The second CheckMachine stores a new token, so the first continuation finds a
                // different token and returns without changing the row.
                if (!this.checkTokens.TryGetValue(row, out latestToken) || latestToken != checkToken)
                {
                    return;
                }
                this.checkTokens.Remove(row);

                // IsFaulted is tested first because reading Result on a faulted task throws. A
                // step that throws counts as a failure.
                bool success = !previousTask.IsFaulted && previousTask.Result;

                this.UpdateUIForCheckMachine(row, success);
            }, this.uiTaskScheduler);
        }

        /// <summary>
        /// Asks LinuxVdaUtil whether the machine's systemd port is listening. On failure its status
        /// and fix messages are copied onto the row.
        /// </summary>
        private bool CheckLinuxMachineSystemdPort(RowCDFData row)
        {
            string statusMessage = string.Empty;
            string fixMessage = string.Empty;
            bool success = LinuxVdaUtil.IsSystemdPortListen(row, ref statusMessage, ref fixMessage);
            if (!success)
            {
                row.statusText = statusMessage;
                row.fix = fixMessage;
            }
            return success;
        }

        /// <summary>
        /// Asks LinuxVdaUtil whether the telemetry service is started. On failure its status and
        /// fix messages are copied onto the row.
        /// </summary>
        private bool CheckLinuxTelemetryService(RowCDFData row)
        {
            string statusMessage = string.Empty;
            string fixMessage = string.Empty;
            bool success = LinuxVdaUtil.IsTelemetryServiceStart(row, ref statusMessage, ref fixMessage);
            if (!success)
            {
                row.statusText = statusMessage;
                row.fix = fixMessage;
            }
            return success;
        }

        /// <summary>
        /// Local machines are queried with a null name. The failure texts are written whatever the
        /// outcome; on success UpdateSuccessUIForCheckMachine replaces the status with the schedule
        /// message and clears the fix.
        /// </summary>
        private bool CheckMachineByGetSchedule(RowCDFData row)
        {
            UploadSchedule result = row.isLocalMachine ? PSUtils.GetScheduleStatus(null) : PSUtils.GetScheduleStatus(row.name);
            row.schedule = result;
            row.statusText = ScoutUtil.Properties.Resources.CannotGetSchedule;
            row.fix = ScoutUtil.Properties.Resources.RowFixGetSchedule;
            return result != null;
        }

        /// <summary>
        /// On success stores the machine's local app data path on the row; on failure copies status
        /// and fix.
        /// </summary>
        private bool CheckMachineByGetLocalAppDataDir(RowCDFData row)
        {
            string statusText = string.Empty;
            string fix = string.Empty; ;
            string remoteLocalAppDataPath = string.Empty;
            bool success = MachineChecker.CheckLocalAppDataDir(row.isLocalMachine, row.name, ref remoteLocalAppDataPath, ref statusText, ref fix);
            if (success)
            {
                row.localAppDataPath = remoteLocalAppDataPath;
            }
            else
            {
                row.statusText = statusText;
                row.fix = fix;
            }
            return success;
        }

        /// <summary>
        /// On success stores the telemetry install location on the row; on failure copies status
        /// and fix.
        /// </summary>
        private bool CheckMachineByGetTelemetryInstallDir(RowCDFData row)
        {
            string statusText = string.Empty;
            string fix = string.Empty;
            string teleInstallLocation = string.Empty;
            bool success = MachineChecker.CheckTelemetryInstallDir(row.isLocalMachine, row.name, ref teleInstallLocation, ref statusText, ref fix);
            if (success)
            {
                row.telemetryInstallLocation = teleInstallLocation;
            }
            else
            {
                row.statusText = statusText;
                row.fix = fix;
            }
            return success;
        }

        /// <summary>
        /// Local machines use the overload without a machine name.
        /// </summary>
        private bool CheckWMI(RowCDFData row)
        {
            string status = string.Empty;
            string fix = string.Empty;
            bool success = row.isLocalMachine ? PSUtils.IsWMIReachable(ref status, ref fix) : PSUtils.IsWMIReachable(ref status, ref fix, row.name);
            if (!success)
            {
                row.statusText = status;
                row.fix = fix;
            }
            return success;
        }

        /// <summary>
        /// A false result sets telemetryVersionWarn, which UpdateFailureUIForCheckMachine uses to
        /// log a version message instead of an unreachable one.
        /// </summary>
        private bool CheckTelemetryVersion(RowCDFData row)
        {
            string status = string.Empty;
            string fix = string.Empty;
            bool isVersionHigher = MachineChecker.CheckTelemetryVersion(row.isLocalMachine, row.name, ref status, ref fix);
            if (!isVersionHigher)
            {
                row.telemetryVersionWarn = true;
                row.statusText = status;
                row.fix = fix;
            }
            else
            {
                row.telemetryVersionWarn = false;
            }
            return isVersionHigher;
        }

        /// <summary>
        /// Always the first step, so an unreachable machine skips every other check.
        /// </summary>
        private bool CheckMachinePing(RowCDFData row)
        {
            string status = string.Empty;
            string fix = string.Empty;
            bool pingSuccess = MachineChecker.Ping(row.isLocalMachine, row.name, ref status, ref fix);
            if (!pingSuccess)
            {
                row.statusText = status;
                row.fix = fix;
            }

            return pingSuccess;
        }

        /// <summary>
        /// Checks the PowerShell version through MachineChecker and copies status and fix to the
        /// row on failure.
        /// </summary>
        private bool CheckMachinePowershell(RowCDFData row)
        {
            string status = string.Empty;
            string fix = string.Empty;
            bool psSuccess = MachineChecker.CheckPowershellVersion(row.isLocalMachine, row.name, ref status, ref fix);

            if (!psSuccess)
            {
                row.statusText = status;
                row.fix = fix;
            }

            return psSuccess;
        }

        /// <summary>
        /// Re-runs filterMachineList on every key release in the search box.
        /// </summary>
        private void searchBox_PreviewKeyUp(object sender, RoutedEventArgs e)
        {
            this.cvsMachineList.View.Refresh();
        }

        //IsLinuxVdaMachineEnabled is true or false
        private bool isLvdaMachineEnabled = false;
        /// <summary>
        /// Updates the status count before refreshing the filter. UpdateStatus uses this flag to
        /// decide whether Linux VDA rows are counted.
        /// </summary>
        public bool IsLinuxVdaMachineEnabled
        {
            get
            {
                return isLvdaMachineEnabled;
            }
            set
            {
                isLvdaMachineEnabled = value;
                UpdateStatus();
                this.cvsMachineList.View.Refresh();
            }
        }

        /// <summary>
        /// Linux VDA rows are hidden while that option is off, whatever the search text is.
        /// Otherwise a row is shown when its name contains the search text, ignoring case. For
        /// example, "vda" matches "VDA01" but not "SRV02".
        /// </summary>
        private void filterMachineList(object sender, FilterEventArgs e)
        {
            var obj = e.Item as RowCDFData;

            if (!isLvdaMachineEnabled && obj.type.ToUpper().Contains("Linux VDA".ToUpper()))
            {
                Logging.Debug("MachineSelectionUI.filterMachineList: the machine " + obj.name + "should be hide");
                e.Accepted = false;
                return;
            }

            if (string.IsNullOrEmpty(SearchText))
            {
                Logging.Debug("MachineSelectionUI.filterMachineList: display all machines");
                e.Accepted = true;
                return;
            }

            // If match not found, don't show this item
            if (obj.name.ToUpper().Contains(this.SearchText.ToUpper()))
            {
                Logging.Debug("MachineSelectionUI.filterMachineList: display filtered machines");
                e.Accepted = true;
                return;
            }

            Logging.Debug("MachineSelectionUI.filterMachineList: not display filtered machines");
            e.Accepted = false;
        }


        /// <summary>
        /// https://docs.microsoft.com/en-us/dotnet/desktop-wpf/advanced/walkthrough-making-a-datagrid-with-custom-sorting
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGridSortingHandle(object sender, DataGridSortingEventArgs e)
        {
            DataGridColumn column = e.Column;
            e.Handled = true;

            ListSortDirection direction = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
            column.SortDirection = direction;

            ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);
            lcv.CustomSort = new SortWithManualFirst(direction, column);
        }
        #endregion

        /// <summary>
        /// An empty result means the dialog was cancelled. Exceptions from any step, including the
        /// awaited type detection, are caught and logged, because an async void method has no
        /// caller to receive them.
        /// </summary>
        private async void OnAddMachine(object sender, RoutedEventArgs args)
        {
            try
            {
                Window win = Window.GetWindow(this);
                string machineFQDN = PopupDialogWindow.ShowAddMachine(win, this.machineUtil.KnownMachines.ToList());

                if (string.IsNullOrEmpty(machineFQDN))
                {
                    return;
                }

                string localMachine = ((App)Application.Current).localMachineFQDN;
                // The typed name counts as the local machine if it matches the local FQDN,
                // ignoring case.
                bool isLocalMachine = machineFQDN.Equals(localMachine, StringComparison.OrdinalIgnoreCase);

                // The row starts with an unknown type and cannot be removed, so it cannot be
                // deleted while its type is being detected.
                RowCDFData row = new RowCDFData
                {
                    name = machineFQDN,
                    nameUI = machineFQDN,
                    type = MachineType.MACHINE_TYPE_UNKNOWN,
                    isLocalMachine = isLocalMachine,
                    IsManuallyAdded = true,
                    AllowedToRemove = false
                };

                this.AddManualMachineInDataList(row);

                // After detection the type is stored on the row and in the saved list of manually
                // added machines. Only then is the row removable and its verification started.
                string machineType = await DetectMachineType(row);
                row.type = machineType;
                AppConfig.AddOneMachine(machineFQDN, machineType, "manuallyAddedMachines");
                row.AllowedToRemove = true;

                this.StartVerifyingMachine(row);
            }
            catch (Exception ex)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Error while manually adding a machine: " + ex.Message);
                Logging.Error("OnAddMachine Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Inserts at the first row not added by hand, so manual rows stay at the top in the order
        /// they were added. For example, with [M1, M2, D1] the new row goes to index 2.
        /// </summary>
        private void AddManualMachineInDataList(RowCDFData row)
        {
            int addingIndex = 0;
            while (addingIndex < this.data.Count)
            {
                if (!this.data[addingIndex].IsManuallyAdded)
                {
                    break;
                }
                ++addingIndex;
            }

            this.data.Insert(addingIndex, row);

            // KnownMachines is the list handed to the add dialog the next time it opens.
            this.machineUtil.KnownMachines.Add(row.name);
        }

        /// <summary>
        /// The warning dialog is shown before anything is removed, and declining leaves the row
        /// untouched. IsDeleted makes any check still running for this row ignore its result.
        /// </summary>
        private void OnRemoveManualMachine(object sender, RoutedEventArgs args)
        {
            bool userCommit = PopupDialogWindow.ShowRemoveMachineWarning(Window.GetWindow(this));

            RowCDFData removingMachine = ((FrameworkElement)sender).DataContext as RowCDFData;
            if (userCommit)
            {
                this.data.Remove(removingMachine);
                removingMachine.IsDeleted = true;

                AppConfig.RemoveOneMachine(removingMachine.name, removingMachine.type, "manuallyAddedMachines");

                this.machineUtil.KnownMachines.TryRemove(removingMachine.name);

                // Undoes whatever this row counted for. A row still checking was not counted, a
                // verified row counted in doneCount, and a failed row counted in failedCount.
                lock (this._lock)
                {
                    if (removingMachine.IsChecking)
                    {
                        //do nothing
                    }
                    else if (removingMachine.select)
                    {
                        this.doneCount--;
                    }
                    else if (removingMachine.isFail)
                    {
                        this.failedCount--;
                    }
                }

                UpdateStatus();
            }
        }

        /// <summary>
        /// The remote role query runs on the thread pool so the UI stays responsive. Its result is
        /// then mapped to a machine type string.
        /// </summary>
        private async Task<string> DetectMachineType(RowCDFData row)
        {
            var type = await Task.Run(() => PSUtils.GetRemoteMachineRole(row.name));
            return EnvironmentDetector.GetMachineTypeInstallationType(type);
        }

        private void searchButton_Click(object sender, RoutedEventArgs e)
        {
            this.cvsMachineList.View.Refresh();
        }

        // Click the Help button to open the support article.
        private void help_button_Click(object sender, RoutedEventArgs e)
        {
            PSUtils.LaunchUrl("https://support.example/article/scout-help");
        }

        #region UI Events

        /// <summary>
        /// Clears selections and counters before putting the back page into the parent grid. The
        /// banner reset is wrapped in a try because finding the window can fail.
        /// </summary>
        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            this.clearSelection();
            this.setParent(backPage);
            try
            {
                ((MainWindow)Window.GetWindow(this.backPage)).mainBannerTitle.Text = ScoutUtil.Properties.Resources.ObrotroScout;
            }
            catch (Exception ex)
            {
                Logging.Error("Fail to get window with Exception: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Assumes this control sits in a Grid and replaces all of that grid's children with the
        /// given control.
        /// </summary>
        private void setParent(UserControl control)
        {
            Grid parentGrid = (Grid)this.Parent;
            parentGrid.Children.Clear();
            parentGrid.Children.Add(control);
        }

        /// <summary>
        /// Uses statusText1 when the two values are equal, otherwise statusText2. With dynamic, two
        /// ints or two enum values are compared by value.
        /// </summary>
        private void setStatusText(dynamic data1, dynamic data2, String statusText1, String statusText2)
        {

            if (data1 == data2)
            {
                StatusText = statusText1;
            }
            else
            {
                StatusText = statusText2;
            }
        }
        /// <summary>
        /// Opens the CDC tool settings as a modal dialog owned by the main window.
        /// </summary>
        private void LaunchToolSettingsWindow(object sender, System.Windows.RoutedEventArgs e)
        {
            var toolSettingsWindow = new ScoutUI.Pages.CDCToolManagementPage();
            toolSettingsWindow.Owner = Application.Current.MainWindow;
            toolSettingsWindow.ShowDialog();
        }

        /// <summary>
        /// Failures take priority over verified rows, and verified rows over the plain "found"
        /// message. Example: 5 rows, 2 of them Linux VDA, Linux VDA hidden and nothing selected.
        /// data.Count is 5, not 1, so the plural text is used with 5 - 2 = 3.
        /// </summary>
        public void UpdateStatus()
        {
            if (this.failedCount > 0)
            {
                // The Schedule flow gets the failed-verification message; the other flows get the
                // generic verification-failure text.
                setStatusText(GlobalContext.SelectedFlowType, TelemetryService.FlowType.Schedule, ScoutUtil.Properties.Resources.StatusMachineFailedVerification, ScoutUtil.Properties.Resources.StatusVerificationFail);
                this.StatusImageSrc = "/Images/Icon/Warning.png";
            }
            else if (this.doneCount > 0)
            {
                if (GlobalContext.IsPVSSiteCollection)
                {
                    // In site mode both texts are the same site message, filled with the server
                    // count from data[0].
                    setStatusText(this.doneCount, 1, string.Format(ScoutUtil.Properties.Resources.StatusPVSSiteSelection, data[0].pvsSiteServerCount), string.Format(ScoutUtil.Properties.Resources.StatusPVSSiteSelection, data[0].pvsSiteServerCount));
                }
                else
                {
                    setStatusText(this.doneCount, 1, ScoutUtil.Properties.Resources.StatusSingleSelection, string.Format(ScoutUtil.Properties.Resources.StatusMachineSelection, this.doneCount));
                }
                this.StatusImageSrc = "Images/Icon/Success.png";
            }
            else
            {
                int numOfMachines;
                if (isLvdaMachineEnabled)
                {
                    numOfMachines = data.Count;
                }
                else
                {
                    numOfMachines = data.Count - machineUtil.LvdaMachineCount;
                }
                setStatusText(data.Count, 1, ScoutUtil.Properties.Resources.StatusSingleFound, string.Format(ScoutUtil.Properties.Resources.StatusMachineFound, numOfMachines));
                this.StatusImageSrc = "Images/Control/info.png";
            }
        }

        /// <summary>
        /// Selected rows that are not still checking are exactly the verified ones. This control is
        /// passed to ReviewPage so that page can refer back to it.
        /// </summary>
        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            UploadContext.SelectedMachines = this.data.Where(m => m.select && !m.IsChecking).ToList();
            this.setParent(new ReviewPage(this));
        }

        #endregion

        #region Clean states

        // clean UI state when back from review page
        private void clearSelection()
        {
            foreach (var row in this.data)
            {
                if (row.select || row.isFail)
                {
                    row.select = false;
                    row.ForegroundColor = WindowTextColor.DefaultTextColor;
                    row.StatusImageSource = string.Empty;
                    row.statusText = string.Empty;
                    row.isFail = false;
                    row.fix = string.Empty;
                }
            }

            // Returns the PVS Collect options to machine-name mode and resets data[0]'s display
            // name.
            if (GlobalContext.IsOnPVS && GlobalContext.SelectedFlowType == TelemetryService.FlowType.Collect)
            {
                this.IsCollectPVSSiteChecked = false;
                this.ShowPVSMachineName = true;
                this.ShowPVSSiteName = false;
            }

            // Both counters are reset together because every row's select and isFail flags have
            // just been cleared.
            lock (_lock)
            {
                this.failedCount = this.doneCount = 0;
            }

            this.UpdateStatus();

            continue_button.IsEnabled = false;

        }
        #endregion

        /// <summary>
        /// Sets the global CDC flag that the Reproduce flow reads.
        /// </summary>
        private void TelemetrySetting_EnableCDCCollect_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            Logging.Debug("Enable CDC collect for Trace and Reproduce");
            CdcContext.IsCdcEnabled = true;
        }

        /// <summary>
        /// Switching the radio to machine names puts data[0]'s machine name back through the
        /// ShowPVSSiteName setter.
        /// </summary>
        private void show_pvsmachine_checked(object sender, System.Windows.RoutedEventArgs e)
        {
            Console.WriteLine("------Show PVS machine name");
            this.ShowPVSMachineName = true;
            this.ShowPVSSiteName = false;
        }

        /// <summary>
        /// Switching the radio to site names shows data[0]'s PVS site name through the
        /// ShowPVSSiteName setter.
        /// </summary>
        private void show_pvssite_checked(object sender, System.Windows.RoutedEventArgs e)
        {
            Console.WriteLine("------Show PVS site name");
            this.ShowPVSMachineName = false;
            this.ShowPVSSiteName = true;
        }

        /// <summary>
        /// Changes apply only if the dialog was confirmed. The trimmed text is saved to config, and
        /// whether the text is empty decides between the Upload and Change controls.
        /// </summary>
        private void OnLoadCTLFile(object sender, System.Windows.RoutedEventArgs e)
        {
            LoadCTLFile ctlFileDialog = PopupDialogWindow.ShowLoadCTLFilePage(Window.GetWindow(this));
            if (ctlFileDialog.ContinueClicked)
            {
                string path = ctlFileDialog.CtlFile_TextBox.Text;
                AppConfig.setValue(AppConfig.ctlFilePathKey, ctlFileDialog.CtlFile_TextBox.Text.Trim());

                if (string.IsNullOrEmpty(path))
                {
                    this.UploadCTLFileEel.Visibility = Visibility.Visible;
                    this.ChangeCTLFileEel.Visibility = Visibility.Collapsed;
                }
                else
                {
                    this.UploadCTLFileEel.Visibility = Visibility.Collapsed;
                    this.ChangeCTLFileEel.Visibility = Visibility.Visible;
                    this.CTLFileTextBox.Text = path;
                }
            }
        }

        /// <summary>
        /// Saves an empty CTL path and switches back to the Upload control, matching how an empty
        /// stored path is shown on load.
        /// </summary>
        private void OnClearText(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.CTLFileTextBox.Text = string.Empty;
            AppConfig.setValue(AppConfig.ctlFilePathKey, this.CTLFileTextBox.Text.Trim());
            this.UploadCTLFileEel.Visibility = Visibility.Visible;
            this.ChangeCTLFileEel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clears the global CDC flag that the Reproduce flow reads.
        /// </summary>
        private void TelemetrySetting_EnableCDCCollect_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            Logging.Debug("Disable CDC collect for Trace and Reproduce");

            CdcContext.IsCdcEnabled = false;
        }
    }
}
