/*
 * Builds and manages the list of machines for a health check: rows come from saved entries, the
 * locally installed product and discovery. The user selects rows, each selected machine is
 * verified in the background, and the verified selection goes to the review page. Rows are
 * deduplicated through a case-insensitive set of "name|type" keys, and row changes made by
 * background work are sent back to the UI thread through the dispatcher or the task scheduler
 * captured in the constructor. Selection, verification results and removal adjust shared counters
 * that decide both whether Continue is enabled and the status line built by UpdateStatus.
 * Discovery lists broker controllers, the license server and broker machines through PowerShell
 * snap-ins, or, in the cloud flow, a VDA list fetched after a login dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ScoutUI.DialogControls;
using ScoutUI.Pages;
using ScoutUtil.Models;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;
using System.Collections.Concurrent;
using ScoutUtil.Utils.CloudService;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;
using ScoutUtil.Properties;

namespace ScoutUI
{
    /// <summary>
    /// Interaction logic for HealthCheckMachineSelectionUI.xaml
    /// </summary>
    public partial class HealthCheckMachineSelectionUI : UserControl
    {
        /// <summary>
        /// Registered as dependency properties so bindings to the status icon and text update
        /// whenever UpdateStatus or setImportStatus assigns them, with no separate change
        /// notification needed.
        /// </summary>
        public static readonly DependencyProperty StatusImageProperty = DependencyProperty.Register("StatusImageSrc", typeof(string), typeof(HealthCheckMachineSelectionUI));
        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register("StatusText", typeof(string), typeof(HealthCheckMachineSelectionUI));

        /// <summary>
        /// The back (cancel) button is shown only when ShowHealthCheckOnly is off.
        /// </summary>
        public bool IsBackButtonVisible
        {
            get
            {
                return !GlobalContext.ShowHealthCheckOnly;
            }
        }

        /// <summary>
        /// Discovery is offered only when IsOnDDC or IsCloudHealthCheck is set, matching the two
        /// branches retrieveMachineList takes when asked to discover.
        /// </summary>
        public bool IsDiscoverMachineButtonVisible
        {
            get
            {
                return GlobalContext.IsOnDDC || GlobalContext.IsCloudHealthCheck;
            }
        }

        /// <summary>
        /// Rows shown by the grid through cvsMachineList. retrieveMachineListForDDC replaces this
        /// instance with a copy that holds the new rows and repoints cvsMachineList.Source to it,
        /// so the grid follows the replacement.
        /// </summary>
        public ObservableCollection<RowHealthCheckData> data
        {
            get;
            set;
        }

        /// <summary>
        /// Filter text read by filterMachineList; the grid view is refreshed on key release in the
        /// search box or on the search button, not on each assignment.
        /// </summary>
        public String SearchText { get; set; }

        public string StatusImageSrc
        {
            get { return (string)GetValue(StatusImageProperty); }
            set { SetValue(StatusImageProperty, value); }
        }

        public string StatusText
        {
            get { return (string)GetValue(StatusTextProperty); }
            set { SetValue(StatusTextProperty, value); }
        }

        /// <summary>
        /// Bound state of the auto-fix checkbox; its Checked and Unchecked handlers write the
        /// choice back to the config key read in the constructor.
        /// </summary>
        public bool EnableAutoFix { get; set; }

        /// <summary>
        /// Copied from HealthCheckStoreFrontEnabled once at construction; later changes to that
        /// toggle are not picked up by an existing page.
        /// </summary>
        public bool AllowedAddMachine { get; set; }

        // prevent duplication
        ConcurrentSet<string> KnownMachines = new ConcurrentSet<string>(StringComparer.OrdinalIgnoreCase);
 
        /// <summary>
        /// Rows whose verification succeeded and that are still selected; GetStatusText counts
        /// their distinct host names for the status line. Changed under _lock together with
        /// failedCount and doneCount.
        /// </summary>
        private List<RowHealthCheckData> SelectedMachines = new List<RowHealthCheckData>();
        private object _lock = new object();
        /// <summary>
        /// One tooltip shared by every hover handler, so HideTooltips can close whichever tip is
        /// open.
        /// </summary>
        ToolTip tooltip = new ToolTip();

        /// <summary>
        /// Captured from the UI synchronization context; CheckMachine runs its continuation on it
        /// so row state, counters and buttons are updated on the UI thread.
        /// </summary>
        private TaskScheduler uiTaskScheduler;

        //To pass current UI to back button on "HealthCheckReview"
        private UserControl backPage;

        /// <summary>
        /// Set by OnAddMachine when the add dialog imported from a file; the next UpdateStatus
        /// shows the import summary once and then clears the flag.
        /// </summary>
        private bool isImportedFromFile;
        /// <summary>
        /// Counts from the most recent add dialog, read only by setImportStatus.
        /// </summary>
        private int failedImportCount;
        private int successImportCount;

        /// <summary>
        /// Verification counters: failedCount is the number of rows marked failed, doneCount the
        /// verified rows still selected, and totalSuccessCount the selected rows that have not
        /// failed. Continue is enabled only while the last two are equal and nonzero.
        /// </summary>
        int failedCount = 0;
        int doneCount = 0;
        int totalSuccessCount = 0;
        /// <summary>
        /// Error text from the cloud VDA lookup; discoverMachineList shows an error dialog when it
        /// is set and then empties it.
        /// </summary>
        private string getVdaErrorMessage;
        /// <summary>
        /// Overlay over the main window during cloud discovery; it stays null until the first cloud
        /// discovery, so closeMaskLayer tests it before closing.
        /// </summary>
        private DialogControls.MaskWindow maskLayer;
        /// <summary>
        /// The page passed in becomes the target of the cancel (back) action. The control must be
        /// constructed on the UI thread, because the task scheduler captured here later runs the
        /// verification continuations.
        /// </summary>
        public HealthCheckMachineSelectionUI(UserControl page = null)
        {
            data = new ObservableCollection<RowHealthCheckData>();
            this.uiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            backPage = page;

            AllowedAddMachine = HealthCheckContext.HealthCheckStoreFrontEnabled;

            // The auto-fix setting is read once here; after that only the checkbox handlers change
            // the stored value.
            if (AppConfig.getBoolValue(AppConfig.enableAutoFixKey, AppConfig.defaultEanbleAutoFix))
            {
                this.EnableAutoFix = true;
            }
            else
            {
                this.EnableAutoFix = false;
            }

            InitializeComponent();

            // Bindings resolve against this control's own properties, such as data, StatusText and
            // the visibility flags.
            DataContext = this;
            // Initial population runs off the UI thread. AddMachineInDataList sends each row to
            // the UI thread, so the grid fills after the constructor has returned.
            Task.Run(
                () =>
                {
                    retrieveMachineList();
                }
           );
            // Continue stays disabled until at least one selected machine has been verified.
            continue_button.IsEnabled = false;

            Logging.Info("Enter health check machine selection UI.");

            // Sorting is intercepted so that DataGridSortingHandle installs its own comparer in
            // place of the grid's default column sort.
            dataGrid.Sorting += DataGridSortingHandle;
            Loaded += HealthCheckMachineSelectionUI_Loaded;
        }
        

        private void ShowControlTooltips(object sender, RoutedEventArgs e)
        {
            ToolTipsUtil tip = new ToolTipsUtil(tooltip);
            tip.ShowTooltips(sender as FrameworkElement, "");
        }

        private void ShowStatusTooltips(object sender, RoutedEventArgs e)
        {
            ToolTipsUtil tip = new ToolTipsUtil(tooltip);
            // The row's fix text, set by the verification step that failed, becomes the tooltip
            // content; a TextBlock whose data context is not a row shows nothing.
            var machine = (sender as TextBlock).DataContext as RowHealthCheckData;
            if (machine != null)
            {
                tip.ShowTooltips(sender as TextBlock, machine.fix);
            }
        }

        private void HideTooltips(object sender, RoutedEventArgs e)
        {
            if (tooltip != null)
            {
                tooltip.IsOpen = false;
            }
        }

        private void Tooltip_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape closes the shared tooltip by passing null sender and args, which
                // HideTooltips does not read.
                HideTooltips(null, null);
            }
        }

        private void HealthCheckMachineSelectionUI_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(searchBox);
        }
        private void retrieveMachineList()
        {
            // The default load restores saved, manually added machines without discovery;
            // OnDiscoverMachine later runs the same routine with the flags reversed.
            this.retrieveMachineList(true /*load manually added machine*/, false /*discovery*/);
        }

        private void retrieveVDAListForCloudSite()
        {
            // Without a bearer token from the cloud login nothing is fetched, and the mask layer
            // is closed here.
            if (!String.IsNullOrEmpty(GlobalContext.BearerToken))
            {
                DateTime start = DateTime.Now;

                List<string> machineNames = new List<string>();
                CloudServiceUtils utils = new CloudServiceUtils();
                // The utility fills machineNames in place and returns an error message, empty on
                // success; names found before an error are still saved and added below.
                getVdaErrorMessage = utils.FillVdaListFromLocalDomainForest(machineNames);
                if (!string.IsNullOrEmpty(getVdaErrorMessage))
                {
                    Logging.Error(string.Format("Get VDA failed, reason: {0}", getVdaErrorMessage));
                }
                // Saving the list to the local file lets LoadLocalSavedMachines restore these VDAs
                // the next time this page loads in the cloud flow.
                RetrieveMachineListUtils.SaveMachineListToLocal(machineNames, "Windows VDA", null);
                // The rows are added as manually added, so they can be removed and, during
                // verification, must also pass the type check.
                AddVdaListInDataList(machineNames);

                TimeSpan t = DateTime.Now - start;
                UsageCollectionContext.OnHealthCheckExecutionTime("RetrieveCloudVdaList", t.TotalSeconds);
            }
            else
            {
                Logging.Error(string.Format("Retrieve VDA List failed, reason: BearerToken is null"));
                closeMaskLayer();
            }
        }

        /// <summary>
        /// May run on a worker thread: row additions and the final status update go through the
        /// dispatcher. Entries repeated across sources are dropped by the key check in
        /// AddMachineInDataList.
        /// </summary>
        private void retrieveMachineList(bool loadManual, bool discover)
        {
            var local_machine_name = ((App)System.Windows.Application.Current).localMachineFQDN;
            InstallationType type = ((App)System.Windows.Application.Current).installationType;

            // Only StoreFront and Windows VDA records are restored, and other saved types are
            // ignored. A record counts as local only when its name equals the local FQDN exactly,
            // case included.
            if (loadManual)
            {
                foreach (SavedMachine record in AppConfig.GetSavedMachines("manuallyAddedHealthCheckMachines"))
                {
                    if (record.MachineType == "StoreFront" || record.MachineType == "Windows VDA")
                    {
                        var isLocalMachine = record.MachineName == local_machine_name;
                        AddMachineInDataList(record.MachineName, record.MachineType, isLocalMachine, true);
                    }
                }

                LoadLocalSavedMachines();
            }


            // In the cloud flow discovery yields VDAs only. Otherwise the local machine is added
            // as a controller first, so IterateMachines finds it already known when the broker
            // reports the same DNS name.
            if (discover)
            {
                if (GlobalContext.IsCloudHealthCheck)
                {
                    retrieveVDAListForCloudSite();
                }
                else
                {
                    string machineType = "Controller";
                    AddMachineInDataList(local_machine_name, machineType, true /*is local machine*/, false /*manually added*/);
                    retrieveMachineListForDDC();
                }
            }

            // A StoreFront or CVAD install also lists the local machine under the type mapped from
            // its installation; KnownMachines drops it if that key already exists, as on a second
            // discovery.
            if (type == InstallationType.StoreFront || type == InstallationType.CVAD)
            {
                AddMachineInDataList(local_machine_name, EnvironmentDetector.GetMachineTypeInstallationType(type), true /*is local machine*/, false /*manually added*/);
            }

            //Populate the title of data grid
            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    // UpdateStatus writes dependency properties and reads the bound collection, so
                    // it has to run on the UI thread.
                    UpdateStatus();
                }
            );
        }

        private void LoadLocalSavedMachines()
        {
            // Only the cloud flow keeps a local file of discovered machines; its entries are
            // restored as removable rows that are never marked local.
            if (GlobalContext.IsCloudHealthCheck)
            {
                Logging.Debug("Loading local saved discovered machines.");
                List<MachineInfo> machineList = RetrieveMachineListUtils.LoadMachineListFromLocalFile(null);
                foreach (MachineInfo machine in machineList)
                {
                    AddMachineInDataList(machine.MachineName, machine.MachineType, false /*is local machine*/, true /* to allow remove machine from local*/);
                }
            }
        }

        private void AddVdaListInDataList(List<string> vdaList)
        {
            foreach (string machineName in vdaList)
            {                
                AddMachineInDataList(machineName, "Windows VDA", false, true /*manually added*/);
            }
        }

        private void AddMachineInDataList(string name, string type, bool isLocalMachine, bool isManuallyAdded)
        {
            // Rows are keyed by name and type, so one host can appear once per role; for example
            // "vda01|Windows VDA" and "vda01|License Server" are different keys. The set compares
            // ordinally and ignores case, so "VDA01|Windows VDA" matches the first.
            string machine = name + '|' + type;

            if (KnownMachines.Contains(machine.ToLower()))
            {
                Logging.Info(machine + " already known, skip it.");
                return;
            }

            // Invoke blocks the calling worker until the row is in the collection, because the
            // bound ObservableCollection has to be changed on the UI thread.
            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    RowHealthCheckData rowHealthCheckData = new RowHealthCheckData
                    {
                        name = name,
                        type = type,
                        isLocalMachine = isLocalMachine,
                        IsManuallyAdded = isManuallyAdded,
                        AllowedToRemove = isManuallyAdded
                    };
                    rowHealthCheckData.enabled = true;
                    data.Add(rowHealthCheckData);
                }
            );

            KnownMachines.Add(machine);
        }

        /// <summary>
        /// Lists controllers, the license server (behind a feature toggle) and up to maxVDA broker
        /// machines through the Obrotro PowerShell snap-ins. Any exception is logged, and the
        /// machines found before it are kept.
        /// </summary>
        private void retrieveMachineListForDDC()
        {
            //We will do several things here.
            //1. list the current ddc into the list. Check if it already in the list.
            //2. Check if this ddc is a license service.

            Logging.Info("Start to enumerate machine list for DDC.");

            DateTime start = DateTime.Now;
            using (Runspace rs = RunspaceFactory.CreateRunspace())
            {
                rs.Open();

                // Add Obrotro.Broker.Admin.V2 snapin in current runspace
                PSSnapInException snapInException = null;

                // An exception anywhere below is logged and ends the enumeration. Controller rows
                // already sent to the grid by IterateMachines stay, while the cached license
                // server and VDA rows, not yet merged, are lost.
                try
                {
                    rs.RunspaceConfiguration.AddPSSnapIn("Obrotro.Broker.Admin.V2", out snapInException);
                    Logging.Info("Obrotro.Broker.Admin.V2 imported, start to enumerate machines.");

                    if (snapInException == null)
                    {
                        string local_machine_name = ((App)System.Windows.Application.Current).localMachineFQDN;
                        Pipeline pipe1 = rs.CreatePipeline();

                        // Create a PowerShell command for getting BrokerController information.
                        Command enumCurrentController = new Command("Get-BrokerController");
                        // IterateMachines reads only DNSName from each controller object, so only
                        // that property is requested.
                        enumCurrentController.Parameters.Add(new CommandParameter("Property", new string[] { "DNSName" }));
                        pipe1.Commands.Add(enumCurrentController);

                        // Run enumCurrentController and add the results to the list
                        IterateMachines(local_machine_name, pipe1);

                        // Add the cachedMachineList
                        List<RowHealthCheckData> cachedMachineList = new List<RowHealthCheckData>();
                        // License server rows go into the same cache as the broker machines, so
                        // AddToList can merge a host that has both roles into one row with a
                        // combined type.
                        FindLicenseServer(rs, cachedMachineList);



                        //3. List other machine in this DDC.
                        Pipeline pipe2 = rs.CreatePipeline();

                        // Create a PowerShell command
                        Command enum_machines = new Command("Get-BrokerMachine");
                        // MaxRecordCount caps the broker machine query at the configured count, so
                        // no more than that many VDAs are listed per discovery.
                        int maxVDA = AppConfig.getIntValue(AppConfig.maxVDAKey, AppConfig.defaultMaxVDA);
                        enum_machines.Parameters.Add(new CommandParameter("MaxRecordCount", maxVDA));
                        enum_machines.Parameters.Add(new CommandParameter("Property", new string[] { "DNSName", "SessionSupport", "OSType" }));//SessionSupport is to check single session or multi-session
                        pipe2.Commands.Add(enum_machines);
                        Collection<PSObject> cmd_result2 = pipe2.Invoke();
                        IterateCachedMachieList(cachedMachineList, cmd_result2);

                        // The cached rows are appended in a single UI-thread step: a new
                        // collection copies the existing rows, receives the cache, replaces data,
                        // and becomes the view source.
                        Application.Current.Dispatcher.Invoke(
                            () =>
                            {
                                ObservableCollection<RowHealthCheckData> newList = new ObservableCollection<RowHealthCheckData>(data);
                                foreach (RowHealthCheckData cachedRow in cachedMachineList)
                                {
                                    newList.Add(cachedRow);
                                }

                                data = newList;
                                cvsMachineList.Source = data;
                            }
                        );
                    }
                    else
                    {
                        Logging.Error(string.Format("Error while enumerating machine list: {0}", snapInException.Message), snapInException);
                    }
                }
                catch (Exception e)
                {
                    Logging.Error(string.Format("Add PSSnapIn failed, reason: {0}", e.Message));
                }
                // Timing is reported whether the enumeration succeeded or failed.
                TimeSpan t = DateTime.Now - start;
                UsageCollectionContext.OnHealthCheckExecutionTime("DetectMachineList", t.TotalSeconds);

                rs.Close();
            }
            Logging.Info("End of enumerate machine list for DDC.");

        }

        /// <summary>
        /// Turns broker machine results into cached rows. The OS type is lower-cased before
        /// classification so the "windows" test in getMachineType ignores case. Rows without a DNS
        /// name, or whose key is already known, are skipped.
        /// </summary>
        private void IterateCachedMachieList(List<RowHealthCheckData> cachedMachineList, Collection<PSObject> cmdResult)
        {
            foreach (PSObject obj in cmdResult)
            {
                string type = getMachineType(obj.Properties["OSType"].Value == null ? null : (obj.Properties["OSType"].Value as string).ToLower());// multi-session OS or single-session
                string machineName = (obj.Properties["DNSName"].Value as string ?? string.Empty).ToLower();
                string machine = machineName + '|' + type;
                if (string.IsNullOrWhiteSpace(machineName) || KnownMachines.Contains(machine))
                {
                    Logging.Debug(System.String.Format(String.IsNullOrEmpty(machineName) ? "Skip machine because no DNSName provided" : "Skip machine {0} because it is already in the list", machineName));
                    continue;
                }

                // Linux VDAs are classified but never listed or recorded in KnownMachines, so a
                // later discovery evaluates them again.
                if (!"Linux VDA".Equals(type) /*Skip Linux VDA from WSC*/)
                {
                    AddToList(cachedMachineList, machineName, type, false /*is local machine*/, false /*manually added*/, false /*Disable Remove*/);
                    KnownMachines.Add(machine);
                }
            }
        }

        /// <summary>
        /// A null or empty OS type counts as Windows, any text containing "windows" is Windows, and
        /// anything else is Linux. The caller passes lowercase text: for example "client windows
        /// nt" gives "Windows VDA" and "linux" gives "Linux VDA".
        /// </summary>
        private static string getMachineType(string os_type)
        {
            string machine_type = string.Empty;
            // multi-session os "win32nt", single-session "client windows nt"
            if (string.IsNullOrEmpty(os_type) || os_type.Contains("windows"))
            {
                machine_type = "Windows VDA";
            }
            else
            {
                machine_type = "Linux VDA";
            }
            return machine_type;
        }

        /// <summary>
        /// Runs the controller pipeline and adds each new controller straight to the grid. A
        /// controller is marked local when its lower-cased DNS name equals the local FQDN, ignoring
        /// case, and blank names are skipped.
        /// </summary>
        private void IterateMachines(string local_machine_name, Pipeline pipe1)
        {
            foreach (PSObject outputItem in pipe1.Invoke())
            {
                var machineName = (outputItem.Properties["DNSName"].Value as string ?? string.Empty).ToLower();
                //The string null or empty or white space
                if (!string.IsNullOrWhiteSpace(machineName))
                {
                    string machine = machineName + "|Controller";
                    if (KnownMachines.Contains(machine))
                    {
                        Logging.Debug(System.String.Format("Skip machine {0} because it is already in the list", machineName));
                        continue;
                    }
                    bool isLocalMachine = (machineName.Equals(local_machine_name, StringComparison.OrdinalIgnoreCase) == true);
                    AddMachineInDataList(machineName, "Controller", isLocalMachine, false /*manually added*/);
                }
            }
        }

        /// <summary>
        /// Merges by host. A cached row with the same name, ignoring case, whose type text does not
        /// yet contain machine_type gets ", " and the new type appended; for example "License
        /// Server" becomes "License Server, Windows VDA". Otherwise a new row is added with the
        /// given flags, and a merged row keeps the flags of its first entry.
        /// </summary>
        public static void AddToList(List<RowHealthCheckData> cachedMachineList, string machine_name, string machine_type, bool isLocalMachine, bool IsManuallyAdded, bool AllowedToRemove)
        {
            //Check if alread in the list
            RowHealthCheckData findRow = null;
            if ((findRow = cachedMachineList.Find(item => item.name.ToLower() == machine_name.ToLower() // same machine
                                                          && !item.type.Contains(machine_type)         // not in the cached list
                                                  )) != null)
            {
                findRow.type += ", " + machine_type; // concatenate the type to the recorded machine
                return;
            }

            cachedMachineList.Add(new RowHealthCheckData
            {
                name = machine_name,
                type = machine_type,
                isLocalMachine = isLocalMachine,
                IsManuallyAdded = IsManuallyAdded,
                AllowedToRemove = AllowedToRemove,
            });
        }

        /// <summary>
        /// Reads the site's license server through the configuration snap-in and caches it. Nothing
        /// is cached when the feature toggle is off, the name is empty, the name is an IPv4
        /// address, the host is outside the local domain, or its key is already known.
        /// </summary>
        private void FindLicenseServer(Runspace rs, List<RowHealthCheckData> cachedMachineList)
        {
            if (!HealthCheckContext.HealthCheckLicenseServerEnabled)
            {
                //Feature toggle is set to false in config file, the License Server will not be checked.
                Logging.Info("Feature toggle for License Server Check is false in config file.");
                return;
            }

            PSSnapInException snapInException = null;
            // The snap-in is loaded into the same runspace as the broker snap-in; a load error
            // ends only this lookup, and controllers already listed are kept.
            rs.RunspaceConfiguration.AddPSSnapIn("Obrotro.Configuration.Admin.V2", out snapInException);

            if (snapInException != null)
            {
                Logging.Error("Failed to execute asnp Obrotro.Broker.Admin.V2.");
                return;
            }
            Pipeline pipe1 = rs.CreatePipeline();

            // Create a PowerShell command
            Command enum_site_license_ip = new Command("Get-ConfigSite");
            pipe1.Commands.Add(enum_site_license_ip);

            foreach (PSObject outobj in pipe1.Invoke())
            {
                string license_machine_name = (outobj.Properties["LicenseServerName"].Value as string).ToLower();
                // A license server given as an IPv4 address is skipped.
                Regex validateIPRegex = new Regex("^(([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])\\.){3}([0-9]|[1-9][0-9]|1[0-9]{2}|2[0-4][0-9]|25[0-5])$");
                string machine = license_machine_name + "|License Server";
                if (license_machine_name != "" && !validateIPRegex.IsMatch(license_machine_name.Trim()))
                {
                    if (CommonUtil.isSameDiomainAsLocal(license_machine_name))
                    {
                        if (!KnownMachines.Contains(machine))
                        {
                            AddToList(cachedMachineList, license_machine_name, "License Server", false /*is local machine*/, false /*manually added*/, false /*Disable Remove*/);
                            KnownMachines.Add(machine);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Back clears every selection and the shared selection list before returning to the
        /// previous page.
        /// </summary>
        /// <summary>
        /// Opens the health check schedule (its own machine list, schedule and credentials).
        /// </summary>
        private void schedule_button_Click(object sender, RoutedEventArgs e)
        {
            UsageCollectionContext.OnElementClick("ScheduleButton");
            // ShowDialog blocks this page until the schedule window closes; Owner ties that window
            // to the one hosting this page.
            new Views.HealthCheckScheduleWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            // Selection state and the shared selected-machine list are reset before leaving, so
            // coming back later starts with nothing selected.
            clearSelection();
            HealthCheckContext.SelectedHealthCheckMachines.Clear();

            // setParent replaces the content of the parent Grid with the previous page. The banner
            // title is then reset, and a failure to find the window is only logged.
            setParent(backPage);
            try
            {
                ((MainWindow)Window.GetWindow(backPage)).mainBannerTitle.Text = HealthCheckBrandingUtil.MainBannerTitle;
            }
            catch (Exception ex)
            {
                Logging.Error("Fail to get window with Exception: " + ex.Message);
            }
        }

        // clear all selections, and reset related fields
        private void clearSelection()
        {
            // Only rows that are selected or failed are reset, and their status text, icon, fix
            // and in-progress flag are cleared. A row still verifying gets select false here, so
            // its pending continuation leaves it unmarked.
            foreach (var machineRow in data)
            {
                if (machineRow.select || machineRow.isFail)
                {
                    machineRow.select = false;
                    machineRow.ForegroundColor = WindowTextColor.DefaultTextColor;
                    machineRow.StatusImageSource = String.Empty;
                    machineRow.statusText = String.Empty;
                    machineRow.IsChecking = false;
                    machineRow.isFail = false;
                    machineRow.fix = string.Empty;
                }
            }
            lock (_lock)
            {
                failedCount = doneCount = 0;
                totalSuccessCount = 0;
                SelectedMachines.Clear();
            }

            UpdateStatus();
            SelectAllCheckBox.IsChecked = false;
            continue_button.IsEnabled = false;
        }

        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            // The shared selection is rebuilt from scratch on every Continue, so earlier visits
            // leave nothing behind.
            HealthCheckContext.SelectedHealthCheckMachines.Clear();
            try
            {
                Dictionary<string, RowHealthCheckReviewData> reviewRowsByName = new Dictionary<string, RowHealthCheckReviewData>();
                // Rows still verifying are left out even when selected. Rows with the same host
                // name, ignoring case, become one review row that lists each role; for example
                // "Host1" as Controller and "host1" as License Server give "Controller, License
                // Server", and the first row's flags are kept.
                foreach (var row in data)
                {
                    if (row.select
                        && !row.IsChecking)
                    {
                        RowHealthCheckReviewData reviewRow;

                        string machineNameLower = row.name.ToLower();
                        if (reviewRowsByName.ContainsKey(machineNameLower))
                        {
                            reviewRow = reviewRowsByName[machineNameLower];
                            reviewRow.type = string.Format("{0}, {1}", reviewRow.type, row.type);
                        }
                        else
                        {
                            reviewRow = new RowHealthCheckReviewData
                            {
                                name = row.name,
                                type = row.type,
                                isLocalMachine = row.isLocalMachine,
                                IsManuallyAdded = row.IsManuallyAdded,
                                AllowedToRemove = row.AllowedToRemove
                            };
                            reviewRowsByName.Add(machineNameLower, reviewRow);
                            HealthCheckContext.SelectedHealthCheckMachines.Add(reviewRow);
                        }

                        // A later row of the same host with a non-empty DDC list overwrites the
                        // list taken from an earlier row.
                        if (!string.IsNullOrEmpty(row.ListOfDDCs))
                        {
                            reviewRow.ListOfDDCs = row.ListOfDDCs;
                        }

                        Logging.Info(reviewRow.type);
                        HealthCheckData healthCheckData = null;                        
                        // Applicable checks are looked up from the combined type and rebuilt after
                        // each merge, so a merged row's SelectedChecks covers every role recorded
                        // for that host.
                        MachineType.GetApplicableChecks(reviewRow.type, out healthCheckData);
                        reviewRow.SelectedChecks = String.Join(" , ", healthCheckData.BindChecks);
                    }
                }

                //Goto next page
                setParent(new HealthCheckReviewPage(this));

            }
            catch (Exception ex)
            {
                Logging.Error("Continue Error: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Pages are swapped by replacing every child of the parent Grid, so this control must sit
        /// directly inside a Grid, or the cast throws.
        /// </summary>
        private void setParent(UserControl control)
        {
            //Get the altimate parent of this control
            Grid grid = (Grid)this.Parent;
            grid.Children.Clear();
            grid.Children.Add(control);
        }

        /// <summary>
        /// Toggles a row. A selected row is deselected and, unless its check is still running,
        /// leaves SelectedMachines and doneCount. An unselected row is counted in totalSuccessCount
        /// and its verification starts.
        /// </summary>
        private void OnMachineSelClick(object sender, RoutedEventArgs e)
        {
            var checkbox = sender as CheckBox;
            var row = checkbox.DataContext as RowHealthCheckData;

            if (row.select)
            {
                totalSuccessCount -= 1;

                row.select = false;
                row.statusText = "";

                lock (_lock)
                {
                    // A row still verifying was never counted in doneCount, so only a finished row
                    // is removed; the running check then sees select false and does not mark it.
                    if (row.IsChecking == false)
                    {
                        SelectedMachines.Remove(row);
                        doneCount -= 1;
                        row.ForegroundColor = WindowTextColor.DefaultTextColor;
                        row.StatusImageSource = "";
                    }
                }

                CheckContinueButton();
                row.IsChecking = false;

                if (doneCount == 0)
                {
                    continue_button.IsEnabled = false;
                }

                UpdateStatus();
            }
            else
            {
                // The row is counted before verification starts, so Continue is disabled until it
                // succeeds or fails. For example, two verified rows give 2 and 2; selecting a
                // third gives 3 against 2.
                totalSuccessCount += 1;
                CheckContinueButton();
                StartVerifyingMachine(row);
            }
        }

        private void StartVerifyingMachine(RowHealthCheckData row)
        {
            row.select = true;
            row.ForegroundColor = WindowTextColor.DefaultTextColor;
            row.statusText = ScoutUtil.Properties.Resources.RowStatusVerifying;
            row.IsChecking = true;
            CheckMachine(row);
        }

        private void CheckContinueButton()
        {
            // For example, with 3 rows selected and 2 verified Continue stays disabled; if the
            // third fails, totalSuccessCount drops to 2 and Continue is enabled.
            continue_button.IsEnabled = (totalSuccessCount == doneCount) && (doneCount > 0);
        }

        private bool VerifyingMachineStatus(RowHealthCheckData row)
        {
            // Checks run in order and stop at the first failure because && short-circuits, so the
            // failing check's message and fix are the ones left on the row. The type check, and
            // outside the cloud flow the telemetry install check, run only for manually added
            // rows, because && binds tighter than ||.
            if (GlobalContext.IsCloudHealthCheck)
            {
                // Machine name might be incorrect. 
                return CheckMachinePing(row) && CheckMachinePowershell(row) && CheckWMI(row) && CheckMachineByGetLocalAppDataDir(row) && (!row.IsManuallyAdded || CheckMachineTypeMatched(row));
            }
            else
            {
                return CheckMachinePing(row) && CheckMachinePowershell(row) && CheckWMI(row) && CheckMachineByGetLocalAppDataDir(row) && (!row.IsManuallyAdded || CheckMachineByGetTelemetryInstallDir(row) && CheckMachineTypeMatched(row)); //Machine name might be incorrect.
            }
        }

        private void CheckMachine(RowHealthCheckData row)
        {
            // Removal is blocked while the background check uses the row and allowed again in the
            // continuation.
            if (row.IsManuallyAdded)
            {
                row.AllowedToRemove = false;
            }

            // The checks run on a pool thread; the continuation is scheduled on uiTaskScheduler,
            // so the row, counter and button updates inside it happen on the UI thread.
            Task.Run(() => VerifyingMachineStatus(row)).ContinueWith(
                    (previousTask) =>
                    {
                        var result = previousTask.Result;
                        if (previousTask.IsFaulted)
                            result = false;

                        // Don't mark as failed if user choose to remove it
                        if (!row.IsDeleted && row.select)
                        {
                            if (result)
                                onResultSuccess(row);
                            else
                                onResultFailure(row);
                        }
                        // The in-progress flag is cleared for each finished check, even when the
                        // row was deselected or removed in the meantime.
                        row.IsChecking = false;
                        CheckContinueButton();
                        UpdateStatus();

                        if (row.IsManuallyAdded)
                        {
                            row.AllowedToRemove = true;
                        }

                    }, uiTaskScheduler);
        }

        private void onResultFailure(RowHealthCheckData row)
        {
            Logging.Error(string.Format("Machine {0} failed verification.", row.name));
            // A failed row is unselected and shown in red. isFail makes failedCount count each row
            // once across repeated failures, and the totalSuccessCount decrement undoes the
            // increment made at selection.
            row.select = false;
            row.ForegroundColor = WindowTextColor.redFailure;
            row.StatusImageSource = "../Images/ico-error-16.png";
            if (!row.isFail)
            {
                row.isFail = true;

                lock (_lock)
                {
                    failedCount += 1;
                }
            }
            totalSuccessCount -= 1;
        }

        private void onResultSuccess(RowHealthCheckData row)
        {
            Logging.Info(string.Format("Machine {0} can be reached.", row.name));
            row.select = true;
            row.fix = "";
            row.ForegroundColor = WindowTextColor.greenSuccess;

            //If it is refresh schedule, the Success is not needed          
            if (GlobalContext.SelectedFlowType == FlowType.RefreshSchedule)
            {
                // In the schedule refresh flow the status shows the row's current schedule, so
                // row.schedule has to be set in that flow; weekly schedules switch back to the
                // default colour instead of green.
                row.statusText = ScoutUtil.Utils.Schedule.ScheduleUtil.ScheduleMessageCurrentlyIs(row.schedule.frequency,
                                                                                                  row.schedule.day,
                                                                                                  row.schedule.hour,
                                                                                                  row.schedule.minute);
                if (row.schedule.frequency == ScoutUtil.Utils.Schedule.ScheduleFrequency.Weekly)
                {
                    row.ForegroundColor = WindowTextColor.DefaultTextColor;
                }
            }
            else
            {
                row.statusText = ScoutUtil.Properties.Resources.RowStatusVerified;
                row.StatusImageSource = "../Images/ico-success-16.png";
            }

            // A row that failed earlier and now passes is taken out of failedCount; every success
            // adds the row to SelectedMachines and increases doneCount.
            lock (_lock)
            {
                if (row.isFail)
                {
                    row.isFail = false;
                    failedCount -= 1;
                }

                SelectedMachines.Add(row);
                doneCount += 1;
            }

        }

        /// <summary>
        /// Outside the cloud flow, manually added rows need this check to pass. The found install
        /// path is kept on the row; on failure the checker's message and fix become the row's
        /// status and tooltip.
        /// </summary>
        private bool CheckMachineByGetTelemetryInstallDir(RowHealthCheckData row)
        {
            string failMsg = string.Empty;
            string fix = string.Empty;
            string fetchedPath = string.Empty;
            bool ret = MachineChecker.CheckTelemetryInstallDir(row.isLocalMachine, row.name, ref fetchedPath, ref failMsg, ref fix);
            if (ret)
            {
                row.telemetryInstallLocation = fetchedPath;
                return ret;
            }

            Logging.Error(string.Format("Cannot locate Northwind Telemetry Service on Machine {0}.", row.name));
            row.statusText = failMsg;
            row.fix = fix;
            return ret;
        }

        /// <summary>
        /// Works like the telemetry check, storing the fetched path in localAppDataPath or, on
        /// failure, the checker's message and fix.
        /// </summary>
        private bool CheckMachineByGetLocalAppDataDir(RowHealthCheckData row)
        {
            string failMsg = string.Empty;
            string fix = string.Empty;
            string fetchedPath = string.Empty;
            bool ret = MachineChecker.CheckLocalAppDataDir(row.isLocalMachine, row.name, ref fetchedPath, ref failMsg, ref fix);
            if (ret)
            {
                row.localAppDataPath = fetchedPath;
                return ret;
            }

            Logging.Error(string.Format("Unable to access LocalAppData directory on Machine {0}.", row.name));
            row.statusText = failMsg;
            row.fix = fix;
            return ret;
        }

        /// <summary>
        /// The local machine only needs WMI to be reachable; a remote machine must also pass the
        /// firewall check, which runs only after the reachability test succeeds.
        /// </summary>
        private bool CheckWMI(RowHealthCheckData row)
        {
            string testResult = string.Empty;
            string fix = string.Empty;
            bool isVerified = row.isLocalMachine ? PSUtils.IsWMIReachable(ref testResult, ref fix, null) :
                                  PSUtils.IsWMIReachable(ref testResult, ref fix, row.name)
                                      && PSUtils.IsWMINoFirewall(ref testResult, ref fix, row.name);

            if (!isVerified)
            {
                Logging.Error(string.Format("Machine {0} failed WMI verification.", row.name));
                row.statusText = testResult;
                row.fix = fix; 
            }

            return isVerified;
        }

        /// <summary>
        /// On success the machine's OS and hardware description are gathered and reported with its
        /// type, so each successful ping adds to the usage machine count.
        /// </summary>
        private bool CheckMachinePing(RowHealthCheckData row)
        {
            string failMsg = string.Empty;
            string fix = string.Empty;
            var ret = MachineChecker.Ping(row.isLocalMachine, row.name, ref failMsg, ref fix);
            if (ret == true)
            {
                //update machine count

                string osInfo = string.Empty;
                string hardwareSpec = string.Empty;
                PSUtils.GetMachineInfo(ref osInfo, ref hardwareSpec, row.name);
                UsageCollectionContext.OnMachineCount(row.type, osInfo, hardwareSpec);
            }
            else
            {
                row.statusText = failMsg;
                row.fix = fix;
            }

            return ret;
        }

        /// <summary>
        /// Discovered rows pass at once; only manually added rows are checked against the roles
        /// found on the machine.
        /// </summary>
        private bool CheckMachineTypeMatched(RowHealthCheckData row)
        {
            if (row.IsManuallyAdded == false)
            {
                return true;
            }

            // The string is passed by ref and compared after the call. If it still holds this
            // value the row's DDC list is set empty; otherwise it is set to what GetMachineRoles
            // wrote.
            string listOfDDCs = "GetListOfDDCs";
            var roles = PSUtils.GetMachineRoles(row.name, row.isLocalMachine, ref listOfDDCs);
            row.ListOfDDCs = (listOfDDCs == "GetListOfDDCs") ? "" : listOfDDCs;

            // Passes as soon as one detected role maps to the row's type string. If none matches,
            // the row shows MachineWithoutTypeInstalled with an empty fix.
            foreach (InstallationType role in roles)
            {
                Logging.Debug(string.Format("Machine type identified with [{0}]", role));
                if (row.type == EnvironmentDetector.GetMachineTypeInstallationType(role))
                {
                    return true;
                }
            }

            Logging.Error(string.Format("Machine {0} failed machine type verification.", row.name));
            row.statusText = string.Format(ScoutUtil.Properties.Resources.MachineWithoutTypeInstalled, row.type);
            row.fix = "";
            return false;

        }

        private bool CheckMachinePowershell(RowHealthCheckData row)
        {
            string failMsg = string.Empty;
            string fix = string.Empty;
            bool ret = MachineChecker.CheckPowershellVersion(row.isLocalMachine, row.name, ref failMsg, ref fix);
            if (!ret)
            {
                Logging.Error(string.Format("Machine {0} failed PowerShell version verification.", row.name));
                row.statusText = failMsg;
                row.fix = fix;
            }
            return ret;
        }

        /// <summary>
        /// Each key release runs filterMachineList again over the whole view and records a filter
        /// usage event.
        /// </summary>
        private void searchBox_PreviewKeyUp(object sender, RoutedEventArgs e)
        {
            cvsMachineList.View.Refresh();
            UsageCollectionContext.OnElementClick("FilterMachine");
        }

        /// <summary>
        /// Case-insensitive substring match on the machine name, and an empty search text accepts
        /// every row; for example "DB" matches "srv-db01".
        /// </summary>
        private void filterMachineList(object sender, FilterEventArgs e)
        {
            RowHealthCheckData dr = e.Item as RowHealthCheckData;

            if (String.IsNullOrEmpty(SearchText))
            {
                e.Accepted = true;
            }
            else if (dr.name.ToUpper().Contains(SearchText.ToUpper()))
            {
                e.Accepted = true;
            }
            else
            {
                e.Accepted = false;
            }
        }

        private void DataGridSortingHandle(object sender, DataGridSortingEventArgs e)
        {
            try
            {
                DataGridColumn column = e.Column;

                // Prevent the built-in sort from sorting
                e.Handled = true;

                //Toggle clicked column's sort order
                ListSortDirection direction = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
                // The new direction is stored on the column, so the next click reads it: unsorted
                // or descending becomes ascending, and ascending becomes descending.
                column.SortDirection = direction;

                // Use a ListCollectionView to do the sort.
                ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(dataGrid.ItemsSource);

                // Apply the sorting to Machine name
                lcv.CustomSort = new HealthCheckSortWithManualFirst(direction, column);
            }
            catch (Exception ex)
            {
                Logging.Error("Error happened during sorting: " + ex.Message);
            }
            
        }

        /// <summary>
        /// Adds the dialog's machines as manually added rows ahead of discovered rows and saves
        /// each one in config; removal is allowed only after the row has been saved.
        /// </summary>
        private void OnAddMachine(object sender, RoutedEventArgs args)
        {
            try
            {
                var dialog = PopupDialogWindow.ShowAddHealthCheckMachine(Window.GetWindow(this), KnownMachines.ToList());
                List<string> newMachinesList = dialog.MachineFQDNList;
                // A null list means the dialog closed without adding anything, so nothing changes.
                if (newMachinesList == null)
                {
                    return;
                }

                string type = dialog.MachineType;
                this.isImportedFromFile = dialog.IsImportedFromFile; // prepare for the success && failure notification
                this.failedImportCount = dialog.FailedImportedCount;
                // The success count is the number of names returned and the failure count comes
                // from the dialog; setImportStatus reads both.
                this.successImportCount = newMachinesList.Count;

                foreach (string machineName in newMachinesList)
                {
                    var local_machine_name = ((App)System.Windows.Application.Current).localMachineFQDN;
                    var isLocalMachine = machineName.Equals(local_machine_name, StringComparison.OrdinalIgnoreCase);

                    RowHealthCheckData rowHealthCheckData = new RowHealthCheckData()
                    {
                        name = machineName,
                        type = type,
                        isLocalMachine = isLocalMachine,
                        IsManuallyAdded = true,
                        AllowedToRemove = false,
                    };
                    AddManualMachineInDataList(rowHealthCheckData);
                    AppConfig.AddOneMachine(machineName, type, "manuallyAddedHealthCheckMachines");

                    rowHealthCheckData.AllowedToRemove = true;
                    rowHealthCheckData.enabled = true;

                }

                // clearSelection ends with UpdateStatus, which sees isImportedFromFile and shows
                // the import summary; an add by hand only refreshes the status.
                if (isImportedFromFile)
                {
                    clearSelection();
                }
                else
                {
                    UpdateStatus();
                }
            }
            catch (Exception e)
            {
                Logging.Error("OnAddMachine Error: " + e.Message);
            }
        }

        // insert before non-manual machine
        private void AddManualMachineInDataList(RowHealthCheckData row)
        {
            // Finds the first discovered row; for example [manual, manual, controller] gives index
            // 2. New manual rows go after the existing manual ones and before all discovered ones,
            // and an all-manual list appends.
            int insertPoint = 0;
            for (; insertPoint < data.Count; insertPoint++)
            {
                if (data[insertPoint].IsManuallyAdded == false)
                {
                    break;
                }
            }

            data.Insert(insertPoint, row);
            KnownMachines.Add(row.Identity);
        }

        /// <summary>
        /// Removal takes effect only after the warning dialog is confirmed; the row then leaves the
        /// grid, the saved config, KnownMachines and, in the cloud flow, the local discovery file.
        /// </summary>
        private void OnRemoveManualMachine(object sender, RoutedEventArgs args)
        {
            bool remove = PopupDialogWindow.ShowRemoveMachineWarning(Window.GetWindow(this));
            var machineRow = ((FrameworkElement)sender).DataContext as RowHealthCheckData;
            if (remove)
            {
                // IsDeleted is set so that a verification still running for this row skips marking
                // it.
                data.Remove(machineRow);
                machineRow.IsDeleted = true;
                AppConfig.RemoveOneMachine(machineRow.name, machineRow.type, "manuallyAddedHealthCheckMachines");
                KnownMachines.TryRemove(machineRow.Identity);

                if (GlobalContext.IsCloudHealthCheck)
                {
                    RetrieveMachineListUtils.RemoveMachineFromLocalFile(machineRow.name, machineRow.type, null);
                }

                // Counters follow the row's state. A running check is left to its continuation, a
                // verified selection leaves the selected list and both success counters, and a
                // failed row leaves failedCount.
                lock (_lock)
                {
                    // remove state in cvs
                    if (machineRow.IsChecking == true)
                    {
                        // async will list properly
                    }
                    else if (machineRow.select == true)
                    {
                        SelectedMachines.Remove(machineRow);
                        totalSuccessCount -= 1;
                        doneCount -= 1;
                    }
                    else if (machineRow.isFail == true)
                    {
                        failedCount -= 1;
                    }
                }
                UpdateStatus();
            }
        }

        private void OnDiscoverMachine(object sender, RoutedEventArgs args)
        {

            UsageCollectionContext.OnElementClick("FindMachine");

            // Add stays disabled until closeMaskLayer runs after discovery, in both flows.
            AddMachineButton.IsEnabled = false;
            // The cloud flow needs a login first: a mask over the main window blocks it, the
            // spinner appears only after login, and closing the login with Ignore ends discovery.
            if (GlobalContext.IsCloudHealthCheck)
            {
                DiscoverMachineButton.IsEnabled = false;
                maskLayer = new DialogControls.MaskWindow();
                maskLayer.Owner = Application.Current.MainWindow; //use main window as owner so that help window will show on top of this
                maskLayer.Width = Application.Current.MainWindow.Width;
                maskLayer.Height = Application.Current.MainWindow.Height;
                maskLayer.loadingSpinner.Visibility = Visibility.Hidden;
                maskLayer.Left = Application.Current.MainWindow.Left;
                maskLayer.Top = Application.Current.MainWindow.Top;
                maskLayer.Show();

                CCLoginPage login = new CCLoginPage();
                login.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;

                if (login.ShowDialog() == System.Windows.Forms.DialogResult.Ignore)
                {
                    Logging.Debug("Login page closed by customer");
                    closeMaskLayer();
                    return;
                }

                maskLayer.loadingSpinner.Visibility = Visibility.Visible;
            }

            // Discovery runs on a pool thread and closes the mask on the UI thread when it
            // finishes.
            Task.Run(() => discoverMachineList());
        }

        private void closeMaskLayer()
        {
            // maskLayer is null if no cloud discovery has run yet, and then only the buttons are
            // enabled again.
            if (maskLayer != null)
            {
                maskLayer.Close();
            }
            Application.Current.MainWindow.Activate();
            AddMachineButton.IsEnabled = true;
            DiscoverMachineButton.IsEnabled = true;
        }

        /// <summary>
        /// Runs on a pool thread; it finishes the discovery started by OnDiscoverMachine and then
        /// returns to the UI thread for the mask and the error dialog.
        /// </summary>
        private void discoverMachineList()
        {
            retrieveMachineList(false /*not load manually added machine*/, true/*need discovery*/);

            Application.Current.Dispatcher.Invoke(
                () =>
                {
                    closeMaskLayer();

                    // The error dialog appears once per failed cloud lookup, and the message is
                    // then emptied so the next discovery does not show it again.
                    if (!String.IsNullOrEmpty(getVdaErrorMessage))
                    {
                        HealthCheckShowErrorDialog dialog = new HealthCheckShowErrorDialog();
                        dialog.MessageContent = ScoutUtil.Properties.Resources.CHC_DiscoveryErrorMessage;
                        dialog.Owner = Application.Current.MainWindow;
                        dialog.ShowDialog();
                        getVdaErrorMessage = string.Empty;
                        UsageCollectionContext.OnElementClick("RetrieveVdaListFailed");
                    }
                }
            );
        }

        private void searchButton_Click(object sender, RoutedEventArgs e)
        {
            cvsMachineList.View.Refresh();
        }

        private void help_button_Click(object sender, RoutedEventArgs e)
        {
            PSUtils.LaunchUrl("https://support.vendor.example/article/health-check");
        }

        /// <summary>
        /// Returns singleText for one distinct host, ignoring case. Otherwise it fills pluralFormat with
        /// the count, e.g. rows "A", "a", "B" give 2. An empty list gives 0 and uses pluralFormat.
        /// </summary>
        private string GetStatusText(string singleText, string pluralFormat, List<RowHealthCheckData> rowList)
        {
            //Error is not on single machine, check for hostname

            List<String> machineList = new List<String>();
            foreach (var row in rowList)
            {
                machineList.Add(row.name.ToLower());
            }

            int hostsCount = machineList.Distinct().Count();
            if (hostsCount == 1)
            {
                return singleText;
            }
            else
            {
                return string.Format(pluralFormat, hostsCount);
            }
        }

        /// <summary>
        /// Checking the box marks each row in data as selected, counts it in totalSuccessCount and
        /// starts its verification. Unchecking clears the selection and counters.
        /// </summary>
        private void OnMachineSelectAllClick(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb.IsChecked==true)
            {
                foreach (var row in data)
                {
                    row.select = true;
                    totalSuccessCount += 1;
                    CheckContinueButton();
                    StartVerifyingMachine(row);
                }
            }
            else
            {
                clearSelection();
            }
        }
        /// <summary>
        /// Picks the warning text from the counts; for example 3 imported and 1 failed gives
        /// StatusMachineImportSnF1Warn, and 1 and 2 gives StatusMachineImportS1FnWarn. The format
        /// receives the success count and then the failure count, and with no failures an info
        /// message shows the success count.
        /// </summary>
        private void setImportStatus()
        {
            if (this.failedImportCount > 0)
            {
                //  i) when 0 < success and 0 < failure, show warning = success + failure
                string text = "";
                if (successImportCount > 1 && failedImportCount > 1)
                    text = ScoutUtil.Properties.Resources.StatusMachineImportWarn;
                else if (successImportCount > 1 && failedImportCount == 1)
                    text = ScoutUtil.Properties.Resources.StatusMachineImportSnF1Warn;
                else if (successImportCount <= 1 && failedImportCount == 1)
                    text = ScoutUtil.Properties.Resources.StatusMachineImportS1F1Warn;
                else if (successImportCount <= 1 && failedImportCount > 1)
                    text = ScoutUtil.Properties.Resources.StatusMachineImportS1FnWarn;

                StatusText = string.Format(text, successImportCount, this.failedImportCount);
                StatusImageSrc = "/Images/Icon/Warning.png";
            }
            else
            {
                //  ii) when 0 < success and 0 = failure, show info
                StatusText = String.Format(ScoutUtil.Properties.Resources.StatusMachineImportInfo, this.successImportCount);
                StatusImageSrc = "Images/Control/info.png";
            }

            return;
        }

        /// <summary>
        /// Stores "true" under the key the constructor reads, so the choice applies the next time
        /// this page is built; a write failure is only logged.
        /// </summary>
        private void TelemetrySetting_EnableAutoFix_Checked(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Enable auto fix for health check");
            try
            {
                AppConfig.setValue(AppConfig.enableAutoFixKey, "true");
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to enable auto fix", ex);
            }
        }

        private void TelemetrySetting_EnableAutoFix_Unchecked(object sender, RoutedEventArgs e)
        {
            Logging.Debug("Disable auto fix for health check");
            try
            {
                AppConfig.setValue(AppConfig.enableAutoFixKey, "false");
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to disable auto fix", ex);
            }
        }

        /// <summary>
        /// Status priority: a pending import summary is shown once, then any failure, then verified
        /// selections counted by distinct host, then the listed rows. For example, 3 listed rows
        /// for 2 hosts fill StatusMachineFound with 2.
        /// </summary>
        public void UpdateStatus()
        {
            if (this.isImportedFromFile)
            {
                setImportStatus();
                this.isImportedFromFile = false;
            }
            else
            {
                if (failedCount > 0)
                {
                    StatusText = ScoutUtil.Properties.Resources.StatusVerificationFail;
                    StatusImageSrc = "/Images/Icon/Warning.png";
                }
                else if (doneCount > 0)
                {
                    // A single verified row skips the host count; with more rows GetStatusText can
                    // still return the single text when all of them share one host.
                    if (doneCount == 1)
                    {
                        StatusText = ScoutUtil.Properties.Resources.StatusSingleSelection;
                    }
                    else
                    {
                        StatusText = GetStatusText(ScoutUtil.Properties.Resources.StatusSingleSelection, ScoutUtil.Properties.Resources.StatusMachineSelection, SelectedMachines);
                    }
                    StatusImageSrc = "Images/Icon/Success.png";
                }
                else if (data.Count == 1)
                {
                    StatusText = ScoutUtil.Properties.Resources.StatusSingleFound;
                    StatusImageSrc = "Images/Control/info.png";
                }
                else
                {
                    var dataList = data.ToList();
                    StatusText = GetStatusText(ScoutUtil.Properties.Resources.StatusSingleFound, ScoutUtil.Properties.Resources.StatusMachineFound, dataList);
                    StatusImageSrc = "Images/Control/info.png";
                }
            }
        }
        
    }
}
