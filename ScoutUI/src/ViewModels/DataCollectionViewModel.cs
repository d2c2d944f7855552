/*
 * Runs data collection or schedule setup for every selected machine behind a Windows page, and
 * keeps each row's status and the page status up to date. Each row is first marked on the UI
 * scheduler and then posted to a dataflow block that runs up to five workers. A worker either
 * applies the chosen schedule through PowerShell cmdlets or collects a bundle by machine type
 * (Linux, Provisioning, or the telemetry cmdlet). It moves the files into the site folder under
 * the collection folder and adds role-specific traces to the row's zip. Results return to the UI
 * scheduler, where shared counters decide the page status and whether Continue is enabled;
 * Continue writes machines.json, while Back and Stop cancel running rows.
 */
namespace ScoutUI.ViewModels
{
    using ScoutUtil.Models;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Management.Automation;
    using System.Text;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Threading.Tasks.Dataflow;
    using System.Web.Script.Serialization;
    using System.Windows;
    using ScoutUtil.Utils;
    using ScoutUtil.Utils.Common;
    using ScoutUtil.Utils.Schedule;
    using ScoutUtil.Utils.TelemetryService;
    using ScoutUtil.Utils.UsageCollection;

    class DataCollectionViewModel : BaseViewModel, IProgress<int>
    {
        /// <summary>
        /// Name of the system info CSV collected next to the CDF trace. In the site folder it is
        /// saved with the row name in front, e.g. vm1SysInfo.csv, so that machines do not collide;
        /// inside the zip it keeps this bare name.
        /// </summary>
        private const string CDFSysInfoCSV = "SysInfo.csv";
        // The trace file that StartTrace.ps1 writes into the CDFTrace folder.
        private const string CDFControlTrace = "CDFControl.etl";
        /// <summary>
        /// One entry of machines.json. JavaScriptSerializer writes public fields, so these field
        /// names become the JSON keys; generateMachinesJson fills them with paths relative to the
        /// collection folder.
        /// </summary>
        public class OneMachine
        {
            public string fqdn;
            public string uploadHeader;
            public string header;
            public string bundle;

            public OneMachine()
            {

            }
        };

        /// <summary>
        /// One row per selected machine, built in the constructor and bound to the page; its Count
        /// is the total in the "done of total" progress text.
        /// </summary>
        public ObservableCollection<RowData> data { get; set; }

        /// <summary>
        /// Scheduler of the synchronization context the constructor runs on; every row and counter
        /// update that follows a collection is posted here.
        /// </summary>
        private readonly TaskScheduler uiTaskScheduler;
        /// <summary>
        /// Caps both the dataflow block's parallel workers and the Parallel.ForEach loops that run
        /// on Continue.
        /// </summary>
        private const int MAXCONCURRENTCOLLECTION = 5;
        /// <summary>
        /// Runs CollectOrSchedule for each posted row, at most MAXCONCURRENTCOLLECTION at once;
        /// further rows wait in the block's input buffer until a worker is free.
        /// </summary>
        private readonly ActionBlock<RowData> doCollectAction;
        /// <summary>
        /// Rows that finished successfully, keyed by row.name. GetOrAdd keeps the first RowData
        /// stored for a name, and no code here removes entries, so a row that succeeded once stays
        /// listed for Continue.
        /// </summary>
        private readonly ConcurrentDictionary<string, RowData> collectedMachines = new ConcurrentDictionary<string, RowData>();
        /// <summary>
        /// Rows whose worker has started. SetScheduleForMachine and CollectMachine add one under
        /// _lock. The UI continuation in CollectOrSchedule takes one back, and so does cancelRow
        /// for a row that has already left the queue. While it is above zero the page shows
        /// progress; at zero it shows the final status.
        /// </summary>
        private int processingCount;
        /// <summary>
        /// Rows marked in progress but not yet taken by a worker, guarded by _lock. Whichever of
        /// CollectOrSchedule and cancelRow removes a row first decides its fate: a worker that
        /// finds the row gone skips it, and cancelRow that finds it gone knows a worker already
        /// took it.
        /// </summary>
        private readonly HashSet<RowData> queuedRows = new HashSet<RowData>();
        /// <summary>
        /// Maps a Provisioning row's name to the SMB share created for its collection, so that
        /// cleanup removes exactly that share.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> pvsSharedNames = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Failed and cancelled rows; OnRowActionClick lowers it again before a retry, so each row
        /// counts at most once.
        /// </summary>
        private int failedCount;
        /// <summary>
        /// Successful rows; Continue is enabled only while this is above zero and processingCount
        /// is not.
        /// </summary>
        private int doneCount;
        /// <summary>
        /// Guards queuedRows and the counter changes made in the worker start-up, OnRowActionClick
        /// and cancelRow.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Serializes creating the Provisioning output folder and emptying the collection temp
        /// folder. Both act on the collection folder under localAppDataPath, so one row's recursive
        /// delete cannot run during another row's folder setup.
        /// </summary>
        private readonly object _folderlock = new object();

        /// <summary>
        /// Set by the first Controller row that reaches CollectMachineOfDifferentType, so group
        /// policy is collected once per page. It is never reset, so later Controller rows and
        /// retries skip policy.
        /// </summary>
        private bool _isPolicyCollectionStart = false;
        /// <summary>
        /// Same one-time rule for site data, which runs on that same first Controller and needs the
        /// Policy folder that row produced.
        /// </summary>
        private bool _isSiteInfoCollectionStart = false;
        /// <summary>
        /// Navigation callbacks supplied by the owner; OnContinue and OnBack invoke them last, so
        /// they must be set before either command runs.
        /// </summary>
        public Action DoContinue;
        public Action DoBack;
        /// <summary>
        /// Share name prefix; CreatePVSCommandString appends a number from 0 to 999.
        /// </summary>
        private const string PVS_SHARED_NAME_PREFIX = "PVS_SHARED_NAME";

        public string SearchText { get; set; }
        /// <summary>
        /// Status column header, set once in the constructor by flow; it raises no change
        /// notification.
        /// </summary>
        public string StatusHeaderText { get; set; }
        /// <summary>
        /// Builds the rows and starts work at once, so it must run on a thread with a
        /// synchronization context. TaskScheduler.FromCurrentSynchronizationContext throws
        /// otherwise, and every later row update is posted back to that context.
        /// </summary>
        public DataCollectionViewModel()
        {
            data = new ObservableCollection<RowData>();
            // Copies each selected machine into a new row whose display name starts as the machine
            // name.
            foreach (var machine in UploadContext.SelectedMachines)
            {
                var row = new RowData
                {
                    name = machine.name,
                    nameUI = machine.name,
                    type = machine.type,
                    isLocalMachine = machine.isLocalMachine,
                    telemetryInstallLocation = machine.telemetryInstallLocation,
                    localAppDataPath = machine.localAppDataPath,
                    schedule = machine.schedule,
                };
                // Only a local Provisioning machine carries its site name, server count and
                // separate display name over from the selection.
                if (machine.isLocalMachine && machine.type == "Provisioning")
                {
                    row.pvsSiteName = machine.pvsSiteName;
                    row.pvsSiteServerCount = machine.pvsSiteServerCount;
                    row.nameUI = machine.nameUI;
                }
                data.Add(row);
            }

            isContinueEnabled = false;
            _isPolicyCollectionStart = false;
            _isSiteInfoCollectionStart = false;

            // The scheduler and the block must exist before the loop below, because
            // CollectMachineAndHandleUI uses both.
            uiTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
            doCollectAction = new ActionBlock<RowData>(row => CollectOrSchedule(row), new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = DataCollectionViewModel.MAXCONCURRENTCOLLECTION
            });
            // Every row is started immediately; the block runs five and buffers the rest.
            foreach (var row in data)
            {
                CollectMachineAndHandleUI(row);
            }

            OnStopButtonClick = new DelegateCommand
            {
                ExecuteAction = OnStop
            };
            OnBackButtonClick = new DelegateCommand
            {
                ExecuteAction = OnBack
            };
            OnContinueButtonClick = new DelegateCommand
            {
                ExecuteAction = OnContinue
            };
            // Page title, status and column header depend on the flow chosen earlier: scheduling
            // or collecting.
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                CurrentStatus = ActionPageStatus.Scheduling;
                _pageTitleText = ScoutUtil.Properties.Resources.ApplyingSchedule;
                _pageTitleColor = "Black";
                StatusHeaderText = ScoutUtil.Properties.Resources.ScheduleTileTitle;
            }
            else
            {
                CurrentStatus = ActionPageStatus.TelemetryCollecting;
                _pageTitleText = ScoutUtil.Properties.Resources.TitleCollectPage;
                _pageTitleColor = "Black";
                StatusHeaderText = ScoutUtil.Properties.Resources.ColumnStatus;
            }
            // Runs before any worker has necessarily counted itself, so the status chosen here
            // depends on processingCount at this moment; Continue stays disabled because doneCount
            // is still zero.
            CheckContinueButton();
        }

        /// <summary>
        /// IProgress&lt;int&gt; member; reported values are accepted and ignored.
        /// </summary>
        public void Report(int value)
        {
        }


        /// <summary>
        /// Writes machines.json in the collection folder, listing each successful machine with
        /// paths under the site folder. For site SiteA and machine vm1 the entry has fqdn vm1,
        /// bundle SiteA/vm1.zip, header SiteA/vm1.zip/vm1.json and uploadHeader
        /// SiteA/vm1.zip/vm1.upload.json. The list is wrapped as {"machines":[...]}. Any failure is
        /// only logged, so Continue goes on without the file.
        /// </summary>
        private void generateMachinesJson()
        {
            try
            {
                List<OneMachine> machinesList = new List<OneMachine>();
                foreach (string key in collectedMachines.Keys)
                {
                    string zipPkgName = key + ".zip";
                    machinesList.Add(new OneMachine { fqdn = key, uploadHeader = this.XenDesktopSiteName + "/" + zipPkgName + "/" + key + ".upload.json", header = this.XenDesktopSiteName + "/" + zipPkgName + "/" + key + ".json", bundle = this.XenDesktopSiteName + "/" + zipPkgName });
                }

                string json = new JavaScriptSerializer().Serialize(new Dictionary<string, List<OneMachine>> { { "machines", machinesList } });
                File.WriteAllText(Path.Combine(UploadContext.collectionFolder, "machines.json"), json);
                UploadContext.journal.AddMessage(this.GetType().Name, "machines.json generated.");
            }
            catch (Exception e)
            {
                Logging.Error("Generate machine json failed with exception: " + e.Message);
            }
        }

        /// <summary>
        /// Handles the row button, whose caption is Cancel while a row runs and Retry or Again
        /// afterwards. For Retry or Again the row's earlier result is first removed from the
        /// counts: a done row with doneCount 3 brings it to 2, so re-running never counts the
        /// machine twice. A cancelled row takes the failed branch because cancelRow counted it as
        /// failed.
        /// </summary>
        public void OnRowActionClick(RowData row)
        {
            if (row.action == ScoutUtil.Properties.Resources.RowActionCancel)
            {
                cancelRow(row);
            }
            else
            {
                lock (_lock)
                {
                    if (row.status == CollectionStatus.done)
                    { doneCount--;}
                    else
                    { failedCount--;}
                }

                // Puts the page back into its running state before the row is requeued.
                if (GlobalContext.SelectedFlowType == FlowType.Schedule)
                {
                    CurrentStatus = ActionPageStatus.Scheduling;
                }
                else
                {
                    CurrentStatus = ActionPageStatus.TelemetryCollecting;
                }
                
                CollectMachineAndHandleUI(row);
            }
        }

        /// <summary>
        /// Sets the final page status once nothing is processing. A failure outranks success, so
        /// one failed row beside four done rows still shows the warning. In the collect flows, when
        /// no row has either result, the page returns to the collecting state with a "0 of N" text.
        /// In the schedule flow that case sets ScheduleDone and leaves the text unchanged.
        /// </summary>
        private void setCompleteStatus()
        {
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                CurrentStatus = ActionPageStatus.ScheduleDone;
                if (this.failedCount > 0)
                {
                    StatusText = ScoutUtil.Properties.Resources.ScheduleFailed;
                    PageTitleText = ScoutUtil.Properties.Resources.ScheduleDoneWithExceptions;
                    PageTitleColor = "Red";
                    StatusImageSrc = "../Images/Icon/Warning.png";
                }
                else if (doneCount > 0)
                {
                    StatusText = ScoutUtil.Properties.Resources.StatusScheduleDone;
                    StatusImageSrc = "../Images/Icon/Success.png";
                }
            }
            else
            {
                CurrentStatus = ActionPageStatus.TelemetryCollectDone;
                if (this.failedCount > 0)
                {
                    StatusText = ScoutUtil.Properties.Resources.StatusCollectionFail;
                    StatusImageSrc = "../Images/Icon/Warning.png";
                }
                else if (doneCount > 0)
                {
                    StatusText = ScoutUtil.Properties.Resources.StatusCollectionComplete;
                    StatusImageSrc = "../Images/Icon/Success.png";
                }

                else
                {
                    CurrentStatus = ActionPageStatus.TelemetryCollecting;
                    StatusText = string.Format(ScoutUtil.Properties.Resources.StatusCollectionProgress, doneCount, data.Count);
                    StatusErrorText = string.Empty;
                    StatusText += ScoutUtil.Properties.Resources.StatusCollectionProgress2;
                    StatusImageSrc = @"Images/Control/info.png";
                }
            }
        }
        /// <summary>
        /// Recomputes the page status and the Continue button from the counters. While work runs it
        /// shows progress such as 2 of 5 done, replacing the trailing hint with error text when
        /// failedCount is above zero; at zero processing it defers to setCompleteStatus. Continue
        /// needs at least one success and no work running, so 3 done with 1 still running keeps it
        /// disabled.
        /// </summary>
        private void CheckContinueButton()
        {
            if (processingCount > 0)
            {
                if (GlobalContext.SelectedFlowType == FlowType.Schedule)
                {
                    CurrentStatus = ActionPageStatus.Scheduling;
                    StatusText = ScoutUtil.Properties.Resources.StatusScheduleProgress;
                }
                else
                {
                    CurrentStatus = ActionPageStatus.TelemetryCollecting;
                    StatusText = string.Format(ScoutUtil.Properties.Resources.StatusCollectionProgress, doneCount, data.Count);
                    if (failedCount > 0)
                    {
                        StatusErrorText = string.Format(ScoutUtil.Properties.Resources.StatusCollectionProgressError, failedCount);
                    }
                    else
                    {
                        StatusErrorText = string.Empty;
                        StatusText += ScoutUtil.Properties.Resources.StatusCollectionProgress2;
                    }
                }
                StatusImageSrc = @"Images/Control/info.png";
            }
            else
            {
                setCompleteStatus();
            }

            this.isContinueEnabled = (doneCount > 0) && !(processingCount > 0);
        }


        /// <summary>
        /// Starts one row in two steps. The first task runs on the UI scheduler: it gives the row a
        /// fresh token, marks it in progress with the action caption for the flow and adds it to
        /// queuedRows. The continuation runs on the thread pool and posts the row to the block,
        /// which later calls CollectOrSchedule. Adding to queuedRows before posting lets the worker
        /// recognise a row cancelled while waiting.
        /// </summary>
        private void CollectMachineAndHandleUI(RowData row)
        {
            // Usage metric: one collection request for this machine type.
            UsageCollectionContext.OnCollectLog(row.type, 1);
            Task.Factory.StartNew(() =>
            {
                if (GlobalContext.SelectedFlowType == FlowType.Schedule)
                {
                    // In the schedule flow the action caption is empty, so the row button offers
                    // no Cancel and cancelRow leaves such rows alone.
                    row.cancelToken = new CancellationTokenSource();
                    row.action = string.Empty;
                    row.status = CollectionStatus.inProgress;
                    row.statusText =  ScoutUtil.Properties.Resources.Applying;
                }
                else
                {
                    row.cancelToken = new CancellationTokenSource();
                    row.status = CollectionStatus.inProgress;
                    row.action = ScoutUtil.Properties.Resources.RowActionCancel;
                    row.statusText = ScoutUtil.Properties.Resources.RowStatusCollecting;
                }
                row.IsCollecting = true;
                row.ForegroundColor = WindowTextColor.grayText;
                row.StatusImageSource = "";
                lock (_lock)
                {
                    queuedRows.Add(row);
                }
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, uiTaskScheduler)
            .ContinueWith((previousTask) =>
            {
                // SendAsync is not awaited; the block has the default unbounded capacity, so the
                // row is buffered until a worker takes it.
                doCollectAction.SendAsync(row);
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection or schedule queued.", row.name);
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Worker body run by the dataflow block. It first takes the row out of queuedRows; if
        /// cancelRow removed it already, or its token has fired, the row is dropped without a
        /// result. Otherwise it schedules or collects, turning any exception except cancellation
        /// into a failure, and posts the outcome to the UI scheduler. A cancellation returns
        /// without any UI update because cancelRow has already shown and counted the row.
        /// </summary>
        private void CollectOrSchedule(RowData row)
        {
            UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection or schedule request get.", row.name);
            lock (_lock)
            {
                if (!queuedRows.Remove(row))
                {
                    return;
                }
            }
            if (row.cancelToken.IsCancellationRequested)
            {
                return;
            }

            bool success = false;
            try
            {
                if (GlobalContext.SelectedFlowType == FlowType.Schedule)
                {
                    success = SetScheduleForMachine(row);
                }
                else
                {
                    success = CollectMachine(row);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception e)
            {
                success = false;
                Logging.Error("Collect failed due to error " + e.Message);
            }

            // Runs on the UI scheduler so that row properties and counters change on that thread
            // only.
            Task.Factory.StartNew(() =>
            {
                if (success)
                {
                    SetSuccessRowStatus(row);
                }
                else
                {
                    SetFailedRowStatus(row);
                }
                // Gives back the count raised by SetScheduleForMachine or CollectMachine; after
                // the last row this lets CheckContinueButton show the final status. Clearing
                // cancelToken marks the row as finished.
                --processingCount;
                row.cancelToken = null;
                CheckContinueButton();
            }, CancellationToken.None, TaskCreationOptions.DenyChildAttach, uiTaskScheduler);
        }

        /// <summary>
        /// Counts the success and records the machine for Continue. In the schedule flow the text
        /// describes the applied schedule, and a schedule set to Off is shown in the normal text
        /// colour instead of green; the collect flows offer Again.
        /// </summary>
        private void SetSuccessRowStatus(RowData row)
        {
            ++doneCount;

            // row.name is the key that machines.json and UploadContext.CollectedMachines are built
            // from.
            collectedMachines.GetOrAdd(row.name, row);
            row.IsCollecting = false;
            row.ForegroundColor = WindowTextColor.greenSuccess;
            row.status = CollectionStatus.done;
            if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                row.statusText = ScheduleUtil.ScheduleMessageAppliedIs(
                    UploadContext.userSelectedSchedule.frequency, 
                    UploadContext.userSelectedSchedule.day, 
                    UploadContext.userSelectedSchedule.hour, 
                    UploadContext.userSelectedSchedule.minute);
                if(UploadContext.userSelectedSchedule.frequency == ScheduleFrequency.Off)
                { 
                    row.ForegroundColor = WindowTextColor.DefaultTextColor;
                }
            }
            else
            {
                row.action = ScoutUtil.Properties.Resources.RowActionAgain;
                row.statusText = ScoutUtil.Properties.Resources.RowStatusSuccess;
                row.StatusImageSource = "../Images/ico-success-16.png";
            }


        }

        /// <summary>
        /// Must run on the UI scheduler. Schedule and collection flows share the same ping message
        /// for remote machines. Only the Collect and Reproduce flows report a failure
        /// metric.
        /// </summary>
        private void SetFailedRowStatus(RowData row)
        {
            ++failedCount;
            row.action = ScoutUtil.Properties.Resources.RowActionRetry;
            row.IsCollecting = false;
            if (row.isLocalMachine)
            {
                row.statusText = ScoutUtil.Properties.Resources.OperationFailed;
            }
            else if(GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                row.statusText = ScoutUtil.Properties.Resources.RowStatusPing;
            }
            else
            {
                row.statusText = ScoutUtil.Properties.Resources.RowStatusPing;
            }
            row.ForegroundColor = WindowTextColor.redFailure;
            row.StatusImageSource = "../Images/ico-error-16.png";
            if(GlobalContext.SelectedFlowType == FlowType.Collect)
            {
                UsageCollectionContext.OnCollectLogFailure();
            }
            else if(GlobalContext.SelectedFlowType == FlowType.Reproduce)
            {
                UsageCollectionContext.OnTraceReproduceFailure();
            }
        }
        #region CollectionOperation

        #region Schedule operation
        /// <summary>
        /// Use powershell to set schedule for current machine. 
        /// When the selected frequency is disabled, enabling is skipped.
        /// </summary>
        private bool SetScheduleForMachine(RowData row)
        {
            // Counted as processing only once a worker starts, so a row still waiting in the block
            // does not keep the page in its running state.
            lock (_lock)
            {
                ++processingCount;
            }
            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} set scheduling starts.", row.name);
                // With frequency Off the enable step is skipped and CallSchedulingCmdlet alone
                // decides what to run. Any other frequency must enable first, and a failed enable
                // returns false before the schedule is set.
                if (UploadContext.userSelectedSchedule.frequency != ScheduleFrequency.Off
                    && !CallEnableSchedulingCmdlet(row))
                {
                    return false;
                }
                return CallSchedulingCmdlet(row);
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while setting schedule: {0}", e.Message);
                // Rethrown so that CollectOrSchedule records the row as failed.
                throw;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted PowerShell string by prefixing the
        /// backtick escape character. Backticks are doubled first, so the escapes added afterwards
        /// are not doubled again; then $ is escaped to stop variable expansion, then straight and
        /// typographic double quotes, which PowerShell also treats as string delimiters. For a$b"c
        /// the result is a`$b`"c. Null and empty values pass through unchanged.
        /// </summary>
        private static string EscapeForPSString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"")
                .Replace("\u201C", "`\u201C").Replace("\u201D", "`\u201D").Replace("\u201E", "`\u201E");
        }

        /// <summary>
        /// Enables uploads with the user's upload token. Locally the command runs as a script; for
        /// a remote row it is wrapped in a script block and passed to Invoke-Command -ComputerName,
        /// so the cmdlet runs on that machine. The other cmdlet calls below follow the same local
        /// and remote pattern.
        /// </summary>
        private bool CallEnableSchedulingCmdlet(RowData row)
        {
            Logging.Info("Enable Callhome for machine: " + row.name);
            // urlencoding can only be done when writing to cfg
            string enableCmd = string.Format("Enable-ObrotroCallHome -UploadToken \"{0}\" -Confirm:$false", EscapeForPSString(UploadContext.uploadToken));
          
            if (row.isLocalMachine)
            {
                return PSUtils.ExecutePSScript(enableCmd);
            }

            var runCmd = new PSCommand();
            ScriptBlock sb = ScriptBlock.Create(enableCmd);
            runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
            return PSUtils.ExecutePSCommand(runCmd);
        }
        /// <summary>
        /// Builds the schedule command from the user's choice. Daily passes a time of day built
        /// from hour and minute, and Weekly adds an English day name. For Off, a machine whose
        /// current schedule is not Off gets the disable cmdlet, and a machine already Off leaves
        /// the command empty.
        /// </summary>
        private bool CallSchedulingCmdlet(RowData row)
        {
            // disabled will call single cmdlet function
            string psCmdForDefinedSchedules = string.Empty;
            if (UploadContext.userSelectedSchedule.frequency == ScheduleFrequency.Daily)
            {
                psCmdForDefinedSchedules = string.Format("Set-ObrotroCallHomeSchedule -UploadFrequency Daily -TimeOfDay {0}",
                    ScheduleUtil.GetTimeOfDay(UploadContext.userSelectedSchedule.hour, UploadContext.userSelectedSchedule.minute));
            }
            else if (UploadContext.userSelectedSchedule.frequency == ScheduleFrequency.Weekly)
            {
                psCmdForDefinedSchedules = string.Format("Set-ObrotroCallHomeSchedule -UploadFrequency Weekly -DayOfWeek {0}  -TimeOfDay {1}",
                    ScheduleUtil.GetDayOfWeekEng(UploadContext.userSelectedSchedule.day),
                    ScheduleUtil.GetTimeOfDay(UploadContext.userSelectedSchedule.hour, UploadContext.userSelectedSchedule.minute));
            }
            else if (row.schedule.frequency != ScheduleFrequency.Off)
            {
                psCmdForDefinedSchedules = string.Format("Disable-ObrotroCallHome");
            }

            Logging.Info("Run command on " + row.name + ": " + psCmdForDefinedSchedules);

            if (row.isLocalMachine)
            {
                return PSUtils.ExecutePSScript(psCmdForDefinedSchedules);
            }

            var runCmd = new PSCommand();
            ScriptBlock sb = ScriptBlock.Create(psCmdForDefinedSchedules);
            runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
            return PSUtils.ExecutePSCommand(runCmd);
        }
        #endregion Schedule operation

        #region collection operation
        /// <summary>
        /// Collection path for one row. It counts the row as processing, refreshes the page, then
        /// runs the type-specific collection. Extras are added only after success: machines with
        /// the SF role get trace and configuration folders, the SPA role gets its trace folder, and
        /// in the Reproduce flow a machine listed in CDFFailedMachines gets a placeholder CDF
        /// entry. Local CDC logs are appended last.
        /// </summary>
        private bool CollectMachine(RowData row)
        {
            lock (_lock)
            {
                ++processingCount;
            }
            this.CheckContinueButton();

            bool success = true;
            success = this.CollectSystemInfoAndEventlog(row);
            success = this.CollectMachineOfDifferentType(row);

            // Each role is queried separately, so one machine can receive both sets of extras.
            if (success && PSUtils.IsMachineRoleExist(row.name, "SF"))
            {
                AddStoreFrontTraceFolder(row);
                AddStoreFrontConfigurationsFolder(row);
            }
            if (success && PSUtils.IsMachineRoleExist(row.name, "SPA"))
            {
                AddSpaTraceFolder(row);
            }

            if(success && GlobalContext.SelectedFlowType == FlowType.Reproduce && UploadContext.CDFFailedMachines.Contains(row.name))
            {
                ManuallyAddCDFErrorFile(row);
            }
            this.MoveCDCBundles(success, row);
            return success;
        }
        /// <summary>
        /// Runs Get-CDCSystemInfo into CdcUtil.DefaultPath only for the local machine in the
        /// Reproduce flow, with CDC enabled, a nonzero tool count and a started session. Every
        /// other case returns true without doing anything; MoveCDCBundles later zips that folder
        /// into the row's bundle.
        /// </summary>
        private bool CollectSystemInfoAndEventlog(RowData row)
        {
            bool success = true;
            if (GlobalContext.SelectedFlowType == FlowType.Reproduce && 
                row.isLocalMachine && 
                CdcContext.IsCdcEnabled && 
                CdcContext.CollectToolsCount != 0 &&
                CdcContext.IsCollectSessionStarted)
            {
                string runCommand = string.Format("Get-CDCSystemInfo -outputPath {0}", CdcUtil.DefaultPath);

                if (row.isLocalMachine)
                {
                    success = PSUtils.ExecutePSScript(runCommand);
                }
            }
            return success;
        }
        /// <summary>
        /// Chooses the collection method by row.type. The first Controller also collects policy,
        /// then its machine data, then site data; because these steps are joined with &amp;&amp;, a
        /// failed policy skips both and a failed machine collection skips site data. Linux VDA rows
        /// use the Linux path, Provisioning rows the Provisioning cmdlet, and every other type the
        /// telemetry cmdlet alone.
        /// </summary>
        private bool CollectMachineOfDifferentType(RowData row)
        {
            bool success = true;
            if (row.type == "Controller" && !_isPolicyCollectionStart)
            {
                // collect Policy first
                this._isPolicyCollectionStart = true;
                success = this.CollectPolicy(row);

            }
            if (row.type == "Linux VDA")
            {
                success = this.CollectMachineByLinuxTelemetry(row);
            }
            else if (row.type != "Provisioning")
            {   // default non-pvs machines
                if (!_isSiteInfoCollectionStart && row.type.Equals("Controller"))
                {
                    // collect machine file by Telemetry and Site info by site cmdlet
                    this._isSiteInfoCollectionStart = true;
                    success = success && this.CollectMachineByTelemetry(row) && this.CollectSiteData(row);
                }
                else
                {
                    // collect machine file by Telemetry
                    success = success && this.CollectMachineByTelemetry(row);
                }
            }
            else //row.type == "Provisioning"
            {

                    // collect machine file by pvs console cmdlet
                    success = CollectMachineByPVSCmdlet(row);
            }
            return success;
        }
        #region non-pvs collection


        /// <summary>
        /// Collect data from Linux VDAs and move the bundle to the collection folder.
        /// </summary>

        private bool CollectMachineByLinuxTelemetry(RowData row)
        {
            // Collects the Linux bundle and moves it into the site folder.
            bool success = false;

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection starts.", row.name);
                Logging.Info("Start collection for Machine " + row.name);
                // Exceptions from this step are logged and not rethrown, so the move below still
                // runs and its result becomes the row's result.
                success = LinuxVdaUtil.callLvdaTelemetry(row, row.cancelToken.Token);

                UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection result: {1}", row.name, success);
                if (!success)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.Error("Exception while calling Telemetry cmdlet to collect Call home bundle: {0}" + e.Message);
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while calling Telemetry cmdlet to collect Call home bundle: {0}", e.Message);
            }

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} collection bundle .", row.name);
                // Unlike collection errors, a move error deletes the row's files from the site
                // folder and is rethrown.
                success = MoveLvdaBundles(row, row.cancelToken.Token);
            }
            catch (Exception e)
            {
                CleanUpMoveBundles(row);
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while moving Call home bundle to collection folder: {0}", e.Message);
                throw;
            }

            UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} collection bundle result: {1}", row.name, success);

            return success;

        }

        /// <summary>
        /// Collect data from non-pvs machines, three steps:
        /// 1. Generate callhome data by Telemetry Module
        /// 2. Copy data back to the web server.
        /// 3. Delete local data.
        /// </summary>
        private bool CollectMachineByTelemetry(RowData row)
        {
            bool success = false;

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection starts.", row.name);
                success = CallTelemetryCmdlet(row, row.cancelToken.Token);
            }
            catch (Exception e)
            {
                // Temp files are cleared before rethrowing, so a failed cmdlet leaves nothing in
                // the machine's collection folder.
                CleanUpTelemetryCmdlet(row);
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while calling Telemetry cmdlet to collect Call home bundle: {0}", e.Message);
                throw;
            }

            UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection result: {1}", row.name, success);
            if (!success)
            {
                CleanUpTelemetryCmdlet(row);
                return false;
            }

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} collection bundle back.", row.name);
                // Trace files are added to the machine's zip while it still sits in the remote
                // collection folder, so this must come before MoveBundles takes the zip away.
                RetreiveAotLogs(row);
                success = MoveBundles(row, row.cancelToken.Token);
            }
            catch (Exception e)
            {
                CleanUpMoveBundles(row);
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while moving Call home bundle to collection folder: {0}", e.Message);
                throw;
            }

            UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} collection bundle result: {1}", row.name, success);
            if (!success)
            {
                CleanUpMoveBundles(row);
            }

            // The machine's temp folder is cleared on every non-throwing path once the bundle is
            // moved or abandoned.
            CleanUpTelemetryCmdlet(row);
            return success;
        }

        /// <summary>
        /// Collects site data on the first Controller after its machine bundle. On success the
        /// SiteInfo bundle is moved into the site folder under the base name SiteInfo, and the
        /// policy JSON moved earlier by CollectPolicy is added to SiteInfo.zip. That zip is then
        /// unpacked into the site folder and deleted. The finally block clears the temp folder
        /// whatever happens, and any exception marks failure and is rethrown.
        /// </summary>
        private bool CollectSiteData(RowData row)
        {
            bool success = false;

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} site info collection starts.", row.name);
                success = CallSiteDataCmdlet(row, row.cancelToken.Token);
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} site info collection result: {1}", row.name, success);

                if (success)
                {
                    try
                    {
                        UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} site info collection bundle back.", row.name);
                        success = MoveBundles(row, row.cancelToken.Token, "SiteInfo");
                        MovePolicyToZip(row);
                        ExtractAndDeleteSiteInfoZip();
                    }
                    catch (Exception e)
                    {
                        success = false;
                        CleanUpMoveBundles(row);
                        UploadContext.journal.AddMessage(this.GetType().Name, "Exception while moving site info bundle to collection folder: {0}", e.Message);
                        throw;
                    }

                    UploadContext.journal.AddMessage(this.GetType().Name, "copy {0} site info collection bundle result: {1}", row.name, success);
                }
            }
            catch (Exception e)
            {
                success = false;
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while calling Site Data cmdlet to collect Site Information for DDC={0} : {1}", row.name, e.Message);
                throw;
            }
            finally
            {
                CleanUpTelemetryCmdlet(row);
            }

            return success;
        }
        /// <summary>
        /// Runs the telemetry upload cmdlet to write &lt;name&gt;.zip into the collection folder
        /// under row.localAppDataPath. For a remote row that path belongs to the remote machine,
        /// since the command runs there.
        /// </summary>
        private bool CallTelemetryCmdlet(RowData row, CancellationToken token)
        {
            Logging.Info("Start collection for machine: " + row.name);

            bool success = true;
            string runCommand = "";
            // For vm1 the cmdlet writes ...\collection\vm1.zip, the same name
            // MoveCollectionBundles later looks for.
            string outputPath = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection", row.name);
            if (GlobalContext.SelectedFlowType == FlowType.Reproduce)
            {
                string cdfTraceFolder = Path.Combine(row.localAppDataPath, @"Obrotro\Scout\CDFTrace");
                // In the Reproduce flow the script checks for .etl files in the CDFTrace folder
                // and passes that folder only if any exist. The doubled braces are string.Format
                // escapes that produce PowerShell's literal { }.
                runCommand = string.Format("if ( Test-Path \"{1}\\*.etl\" ) {{ Start-ObrotroCallHomeUpload -OutputPath  \"{0}.zip\" -CDFControlTraces \"{1}\" }} else {{  Start-ObrotroCallHomeUpload -OutputPath  \"{0}.zip\"  }}", outputPath, cdfTraceFolder);
            }
            else
            {
                runCommand = string.Format("Start-ObrotroCallHomeUpload -OutputPath \"{0}.zip\"", outputPath);
            }
            if (row.isLocalMachine)
            {
                success = PSUtils.ExecutePSScript(runCommand, token);
            }
            else
            {
                var runCmd = new PSCommand();
                ScriptBlock sb = ScriptBlock.Create(runCommand);
                runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
                success = PSUtils.ExecutePSCommand(runCmd, token);
            }

            return success;
        }

        /// <summary>
        /// Writes SiteInfo.zip using the site data collector. The supportJSONExport app setting,
        /// false when absent, adds -SupportJSON.
        /// </summary>
        private bool CallSiteDataCmdlet(RowData row, CancellationToken token)
        {
            Logging.Info("Start collecting site info");
            bool success = true;

            bool supportJSON = AppConfig.getBoolValue("supportJSONExport", false);
            string runCommand = "";
            string outputPath = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection", "SiteInfo");

            runCommand = string.Format("Start-ObrotroCallHomeUpload -OutputPath \"{0}.zip\" -CollectorType SiteDataCollector ", outputPath);
            if (supportJSON)
            {
                runCommand += " -SupportJSON ";
            }

            if (row.isLocalMachine)
            {
                success = PSUtils.ExecutePSScript(runCommand, token);
            }
            else
            {
                var runCmd = new PSCommand();
                ScriptBlock sb = ScriptBlock.Create(runCommand);
                runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
                success = PSUtils.ExecutePSCommand(runCmd, token);
            }

            return success;
        }
        #endregion non-pvs collection
        #region Policy collection

        /// <summary>
        /// Exports group policy and moves the JSON files into the collection folder's Policy
        /// folder. Unlike the telemetry steps, exceptions here are journaled and turned into false
        /// rather than rethrown, and temp policy files are cleared on every path.
        /// </summary>
        private bool CollectPolicy(RowData row)
        {
            bool success = false;

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Policy collection starts.");
                success = CollectPolicyByCmdlet(row.cancelToken.Token);
            }
            catch (Exception e)
            {
                CleanUpPolicyCmdlet();
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while calling Obrotro Group Policy cmdlet to collect policy: {0}", e.Message);
                success = false;
            }

            UploadContext.journal.AddMessage(this.GetType().Name, "Policy collection result: {0}", success);
            if (!success)
            {
                CleanUpPolicyCmdlet();
                return false;
            }

            try
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "copy policy files back.");
                success = MovePolicyFiles(row.cancelToken.Token);
            }
            catch (Exception e)
            {
                CleanUpMovePolicyFiles();
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while moving policy files to collection folder: {0}", e.Message);
                success = false;
            }

            UploadContext.journal.AddMessage(this.GetType().Name, "copy policy files result: {0}", success);
            if (!success)
            {
                CleanUpMovePolicyFiles();
            }

            CleanUpPolicyCmdlet();
            return success;
        }

        /// <summary>
        /// Always runs locally, whichever row triggered it. It sets the process execution policy,
        /// imports the policy module by a path relative to the session's current location, maps a
        /// drive for this computer via $env:computername, and exports policy as JSON into the
        /// running user's LocalAppData.
        /// </summary>
        private bool CollectPolicyByCmdlet(CancellationToken token)
        {
            Logging.Info("Start collecting policy files.");

            string localPath = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), @"Obrotro\Scout\Policy");
            string runCommand = string.Format("Set-ExecutionPolicy -Scope Process RemoteSigned -Force;Import-Module \".\\TelemetryModule\\Obrotro.GroupPolicy.Commands.psm1\"; New-PSDrive -name LocalFarmGpo -PSProvider citrixgrouppolicy -controller $env:computername -root . -Scope Global; Export-CtxGroupPolicy -DriveName LocalFarmGpo -FolderPath \"{0}\" -Format Json", localPath);
            return PSUtils.ExecutePSScript(runCommand, token);
        }
        #endregion Policy collection
        #region pvs collection
        /// <summary>
        /// Starts the report task on a Provisioning server and polls it. remotePvsName is null for
        /// the local machine, so the PSUtils helpers act locally. If task creation returns
        /// int.MinValue, ExecuteWithCleanUp throws. Otherwise the loop waits three seconds per
        /// round until the state leaves Started. Cancelled throws OperationCanceledException, which
        /// CollectOrSchedule treats as already handled; Completed moves the bundle and returns
        /// true; any other state returns false.
        /// </summary>
        private bool CollectMachineByPVSCmdlet(RowData row)
        {
            string remotePvsName = (row.isLocalMachine)?null:row.name;
            //get ConsoleTargetDir value
            string snapInLocation = PSUtils.GetPVSConsoleTargetDir(remotePvsName, CancellationToken.None);

            if (string.IsNullOrEmpty(snapInLocation))
            {
                Logging.Error("Cannot get ConsoleTargetDir for machine " + row.name);
                UploadContext.journal.AddMessage(this.GetType().Name, "Cannot get ConsoleTargetDir for machine {0}", row.name);
                return false;
            }
            else
            {
                Logging.Debug(row.name + " ConsoleTargetDir is " + snapInLocation);
                UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection starts.", row.name);
                int taskId = ExecuteWithCleanUp(() => CallPVSReportBugCmdlet(row, snapInLocation, CancellationToken.None), () => { CleanUpTelemetryCmdlet(row); }, "Start-PVSReportBug error.");
                Logging.Debug(row.name + " PVS task id is " + taskId + " is created.");
                // in the pvs task running state, wait 3 seconds once
                PVSCollectionState state;
                int percentComplete = 0;
                do
                {
                    Task.Delay(3000).Wait();
                    // check whether user cancels this process
                    if (row.cancelToken != null && row.cancelToken.Token.IsCancellationRequested)
                    {
                        CleanUpTelemetryCmdlet(row);
                        PSUtils.StopPvsTask(snapInLocation, taskId, remotePvsName);
                        Logging.Debug(row.name + " PVS task " + taskId + " is stoped.");
                        state = PVSCollectionState.Cancelled;
                        percentComplete = 0;
                    }
                    else
                    {
                        state = PSUtils.GetPVSTaskState(snapInLocation, taskId, remotePvsName, CancellationToken.None);
                        percentComplete = PSUtils.GetPVSTaskPercentComplete(snapInLocation, taskId, remotePvsName, CancellationToken.None);

                        // The page-wide status shows this row's percentage; with several servers
                        // running, the latest poll overwrites the text.
                        this.StatusImageSrc = @"Images/Control/info.png";
                        this.StatusText = string.Format(ScoutUtil.Properties.Resources.StatusPVSCollectionProgress, percentComplete);
                    }

                    Logging.Debug(row.name + " PVS task state is " + state.ToString() + ", percent complete is " + percentComplete + "%");

                } while (state == PVSCollectionState.Started);

                if (state == PVSCollectionState.Cancelled)
                {
                    UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection cancelled by user.", row.name);
                    throw new OperationCanceledException();
                }
                else if (state == PVSCollectionState.Completed)
                {
                    UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection success.", row.name);
                    UploadContext.journal.AddMessage(this.GetType().Name, "move {0} PVS collection bundle back.", row.name);
                    // A false move result makes ExecuteWithCleanUp clean up and throw, so reaching
                    // the next line means the move succeeded.
                    ExecuteWithCleanUp(() => MoveBundles(row, CancellationToken.None), () => { CleanUpMoveBundles(row); CleanUpTelemetryCmdlet(row); }, "Move PVS bundles back error.");
                    UploadContext.journal.AddMessage(this.GetType().Name, "move {0} PVS bundle success.", row.name);
                    CleanUpTelemetryCmdlet(row);

                    // Folds the CDF files that MovePVSBundles placed beside the bundle into the
                    // zip.
                    if (GlobalContext.SelectedFlowType == FlowType.Reproduce)
                    {
                        ManuallyAddCDFFiles(row);
                    }

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Turns failure values into exceptions. An exception from action runs cleanUp, is
        /// journaled with message and rethrown. A result of int.MinValue for int, or false for
        /// bool, also runs cleanUp and throws InvalidOperationException with message. Results of
        /// other types are returned as they are; the casts go through object because a generic
        /// TReturn cannot be cast to int or bool directly.
        /// </summary>
        private TReturn ExecuteWithCleanUp<TReturn>(Func<TReturn> action, Action cleanUp, string message)
        {
            TReturn ret;
            try
            {
                ret = action();
            }
            catch (Exception e)
            {
                cleanUp();
                UploadContext.journal.AddMessage(this.GetType().Name, message + " Exception: {0}", e.Message);
                Logging.Error(message + " Exception: " + e.StackTrace);
                throw;
            }

            if (typeof(TReturn) == typeof(int))
            {
                if ((int)(object)ret == int.MinValue)
                {
                    cleanUp();
                    UploadContext.journal.AddMessage(this.GetType().Name, message);
                    Logging.Error(message);
                    throw new InvalidOperationException(message);
                }
            }
            else if (typeof(TReturn) == typeof(bool))
            {
                if (!(bool)(object)ret)
                {
                    cleanUp();
                    UploadContext.journal.AddMessage(this.GetType().Name, message);
                    Logging.Error(message);
                    throw new InvalidOperationException(message);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds a script that creates an SMB share over the local collection folder and points
        /// Start-PvsReportBug at its UNC path. For the row "pvs1.dom" with suffix 42, the path is
        /// \\pvs1\PVS_SHARED_NAME42. The share name is recorded for each row, so
        /// CleanUpPVSSmbShare removes the share created for that row.
        /// </summary>
        public string CreatePVSCommandString(RowData row, string snapInLocation)
        {
            string outputPath = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection");
            // extract pvs short name so that two machines with same short name but different domain name will work correctly.
            string pvsServerShortName = row.name.Split('.')[0];
            Random rd = new Random();
            // Next(1000) yields 0 to 999. The name is stored before the command runs, so
            // CleanUpPVSSmbShare still finds it if the share creation fails.
            string sharedName = PVS_SHARED_NAME_PREFIX + rd.Next(1000);
            pvsSharedNames[row.name] = sharedName;
            var uncOutputPath = string.Format(@"\\{0}\{1}", pvsServerShortName, sharedName);

            // -ErrorAction Stop ends the script when New-SmbShare fails, so the report never
            // starts without its share. {3} is the local folder that is shared and {4} the UNC
            // path handed to the cmdlet.
            var command = string.Format("Import-Module \"{0}\\Obrotro.PVS.SnapIn.dll\"; New-SmbShare -Name \"{5}\" -Path \"{3}\" -FullAccess \"Authenticated Users\",\"NETWORK SERVICE\" -ErrorAction Stop | Out-Null; Start-PvsReportBug -ServerName {1} -Summary {2} -Path \"{4}\"", snapInLocation, pvsServerShortName, "Scout-PVS-Collection", outputPath, uncOutputPath, sharedName);
            // Site collection reports on the whole site named by GetPVSSiteName instead of this
            // one server.
            if (GlobalContext.IsPVSSiteCollection)
            {
                // get pvs site name here.
                string pvsSiteName = PSUtils.GetPVSSiteName(null, snapInLocation, pvsServerShortName);
                command = string.Format("Import-Module \"{0}\\Obrotro.PVS.SnapIn.dll\"; New-SmbShare -Name \"{5}\" -Path \"{3}\" -FullAccess \"Authenticated Users\",\"NETWORK SERVICE\" -ErrorAction Stop | Out-Null; Start-PvsReportBug -SiteName {1} -Summary {2} -Path \"{4}\"", snapInLocation, pvsSiteName, "Scout-PVS-Collection", outputPath, uncOutputPath, sharedName);
            }

            return command;
        }

        /// <summary>
        /// Prepares the output folder, runs the command from CreatePVSCommandString and returns the
        /// TaskId of the first result. It returns int.MinValue when folder setup fails, when
        /// nothing comes back, or when the call throws; the caller's ExecuteWithCleanUp turns that
        /// value into an exception.
        /// </summary>
        private int CallPVSReportBugCmdlet(RowData row, string snapInLocation, CancellationToken token)
        {

            string outputPath = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection");
            string remotePvsName = (row.isLocalMachine) ? null : row.name;

            // Holds _folderlock so that this setup cannot overlap CleanUpTelemetryCmdlet emptying
            // the same folder.
            lock (_folderlock)
            {
                if (!PSUtils.CreatePVSOutputPath(outputPath, remotePvsName))
                {
                    Logging.Error("Fail to create and give access permission for the output folder " + outputPath + " for PVS collection");
                    return int.MinValue;
                }
            }
            var command = CreatePVSCommandString(row, snapInLocation);
            Logging.Info("Do PVS collection via: " + command);
            var runCmd = new PSCommand();

            if (row.isLocalMachine)
            {
                runCmd.AddScript(command);
            }
            else
            {
                ScriptBlock sb = ScriptBlock.Create(command);
                runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
            }

            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    ps.Commands = runCmd;
                    var results = PSUtils.InvokePS(ps, token);
                    if (results.Count > 0 && results[0] != null)
                    {
                        // The first output object comes from Start-PvsReportBug because the share
                        // creation's output is piped to Out-Null.
                        int taskId = (int.Parse(results[0].Properties["TaskId"].Value.ToString()));
                        Logging.Info("PVS taskId: " + taskId);
                        return taskId;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.Error("Exception caught : " + e.Message + " with  trace: " + e.StackTrace);
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while do data collection on PVS Server machine: {0}", e.Message);
            }
            return int.MinValue;
        }
        #endregion

        #region BundleDeal
        /// <summary>
        /// After a successful local Reproduce collection with CDC enabled and a nonzero tool count,
        /// zips CdcUtil.DefaultPath into the row's bundle in the site folder and then deletes that
        /// folder. A missing bundle only logs a warning. An exception deletes the row's files from
        /// the site folder and is logged without being rethrown.
        /// </summary>
        private void MoveCDCBundles(bool success, RowData row)
        {
            // move CDC logs to collection folder only after CDF is success
            if (success && 
                GlobalContext.SelectedFlowType == FlowType.Reproduce && 
                row.isLocalMachine && 
                CdcContext.IsCdcEnabled && 
                CdcContext.CollectToolsCount != 0
                )
            {
                try
                {
                    string destFile = Path.Combine(UploadContext.collectionFolder, XenDesktopSiteName, row.name + ".zip");
                    if(!File.Exists(destFile))
                    {
                        string message = string.Format("ManuallyAddCDFFiles failed: CDFTraces not found since {0} does not exist.", destFile);
                        UploadContext.journal.AddMessage(this.GetType().Name, message);
                        Logging.Warning(message);
                        return;
                    }
                    string sourceCDCPath = string.Format(@"{0}\", CdcUtil.DefaultPath);
                    if (Directory.Exists(sourceCDCPath))
                    {
                        CdcUtil.ZipDirectoryToExistingFile(destFile, sourceCDCPath);
                        Directory.Delete(CdcUtil.DefaultPath, true);
                    }
                }
                catch (Exception e)
                {
                    this.CleanUpMoveBundles(row);
                    UploadContext.journal.AddMessage(this.GetType().Name, "Move CDC logs failed: {0}", e.Message);
                    Logging.Error("Move CDC logs failed: " + e.Message);
                }
            }
        }

        //moves bundles from Temp folder to collection folder for Linux VDA
        private bool MoveLvdaBundles(RowData row, CancellationToken token, string bundleBaseName = "")
        {
            // Moves the Linux bundle from the fixed path LinuxVdaUtil.DefaultBundleName to
            // <base>.tar.bz2 in the site folder, where base defaults to the row name. -force is
            // added only when the target exists. A missing source or any exception leaves success
            // false.
            bool success = false;

            try
            {
                if (string.IsNullOrEmpty(bundleBaseName))
                {
                    bundleBaseName = row.name;
                }

                string sourceFile = LinuxVdaUtil.DefaultBundleName;
                string ext = ".tar.bz2";

                if (File.Exists(sourceFile))
                {
                    string destPath = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, bundleBaseName + ext);
                    Logging.Debug("Move LinuxVDA bundles from " + sourceFile + " to " + destPath);
                    string runCommand = string.Format("Move-Item \"{0}\" \"{1}\"", sourceFile, destPath);
                    if (File.Exists(destPath))
                    {
                        runCommand += " -force";
                    }
                    success = PSUtils.ExecutePSScript(runCommand, token);
                }
            }
            catch (Exception e)
            {
                Logging.Error("Exception caught : " + e.Message + " with  trace: " + e.StackTrace);
            }
            return success;
        }
        /// <summary>
        /// Moves the CDF trace file and SysInfo.csv into the site folder. The trace is saved under
        /// the row name and the chosen tag, the CSV is prefixed with the row name so that machines
        /// do not collide, and Test-Path makes a missing file a no-op. The first failed move sets
        /// success to false and stops.
        /// </summary>
        private void MovePVSBundles(RowData row, string remoteLocalAppDataPath, CancellationToken token, ref bool success)
        {
            var CDFFileName = UploadContext.CDFFileNameWithTag(row.name, UploadContext.CdfResultType);
            foreach (string fileName in new string[] { CDFControlTrace, CDFSysInfoCSV })
            {
                string sourcePath = "";
                if (row.isLocalMachine)
                {
                    sourcePath = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "CDFTrace", fileName);
                }
                else
                {
                    sourcePath = string.Format(@"\\{0}\{1}\Obrotro\Scout\CDFTrace\{2}", row.name, remoteLocalAppDataPath, fileName);
                }

                string destPath = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, (fileName.Equals(CDFSysInfoCSV))? (row.name + fileName) : CDFFileName);
                string runCommand = string.Format("if ( Test-Path \"{0}\" ) {{ Move-Item \"{0}\" \"{1}\" }}", sourcePath, destPath);
                if (File.Exists(destPath))
                {
                    // runCommand ends with " }", so inserting at Length - 1 places the flag before
                    // the closing brace: ... Move-Item "src" "dst" -force }.
                    runCommand = runCommand.Insert(runCommand.Length - 1, "-force ");
                }
                if (!PSUtils.ExecutePSScript(runCommand, token))
                {
                    success = false;
                    break;
                }
            }
        }

        private void MovePVSSiteBundles(RowData row, string remoteLocalAppDataPath, CancellationToken token, ref bool success)
        {
            // For site collection on the local server, every zip in the collection folder is
            // copied, not moved, into the site folder, which is created if needed; the originals
            // are left for CleanUpTelemetryCmdlet. Copy errors are silenced, so success turns
            // false only when the script run itself reports failure.
            string destDir = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName);
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            Logging.Debug("PVS Site Collection Dest folder: " + destDir);

            string sourceDir = "";
            if (row.isLocalMachine)
            {
                //local
                sourceDir = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection");
            }
            else
            {
                //remote
                sourceDir = string.Format(@"\\{0}\{1}\Obrotro\Scout\collection", row.name, remoteLocalAppDataPath);
            }

            string runCommand = string.Format(
                " Copy-Item -ErrorAction SilentlyContinue -Path \"{0}\\*.zip\" -Destination \"{1}\" ", 
                sourceDir, 
                destDir);

            if (!PSUtils.ExecutePSScript(runCommand))
            {
                success = false;
            }
        }

        //moves bundles from Temp folder to collection folder for Non-PVS and PVS
        private void MoveCollectionBundles(RowData row, string remoteLocalAppDataPath, string bundleBaseName, CancellationToken token, ref bool success)
        {

            // Moves up to three files per bundle: <base>.zip, <base>.json and <base>.upload.json.
            // A missing source is skipped without affecting success, and the first failed move
            // sets success to false and stops. For Provisioning row pvs1.dom, pvs1.zip becomes
            // pvs1.dom.zip in the site folder.
            List<string> extensions = new List<string>();
            extensions.Add(".zip");
            extensions.Add(".json");
            extensions.Add(".upload.json");

            foreach (var ext in extensions)
            {
                string sourceFile = "";
                if (row.isLocalMachine)
                {
                    sourceFile = Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection", bundleBaseName + ext);
                }
                else
                {
                    sourceFile = string.Format(@"\\{0}\{1}\Obrotro\Scout\collection\{2}{3}", row.name, remoteLocalAppDataPath, bundleBaseName, ext);
                }

                if (File.Exists(sourceFile))
                {
                    Logging.Info("Source file:" + sourceFile);
                    string destFolder = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName);
                    // A PVS server's bundle is read under its short name and saved under the row's name.
                    string destPath = Path.Combine(destFolder, (row.type == "Provisioning" ? row.name : bundleBaseName) + ext);
                    if (!Directory.Exists(destFolder))
                    {
                        Directory.CreateDirectory(destFolder);
                    }

                    Logging.Info("Des file:" + destPath);
                    string runCommand = string.Format("Move-Item \"{0}\" \"{1}\"", sourceFile, destPath);
                    if (File.Exists(destPath))
                    {
                        runCommand += " -force";
                    }
                    if (!PSUtils.ExecutePSScript(runCommand, token))
                    {
                        success = false;
                        break;
                    }
                }
            }
        }

        private bool MoveBundles(RowData row, CancellationToken token, string bundleBaseName = "")
        {
            bool success = true;

            string remoteLocalAppDataPath = "";
            if (!row.isLocalMachine)
            {
                Regex regex = new Regex(@"^[a-z]:\\", RegexOptions.IgnoreCase);
                if (regex.IsMatch(row.localAppDataPath))
                {
                    remoteLocalAppDataPath = row.localAppDataPath.Replace(":", "$");
                    if (remoteLocalAppDataPath.EndsWith(@"\"))
                    {
                        remoteLocalAppDataPath = remoteLocalAppDataPath.TrimEnd(new char[] { '\\' });
                    }
                }
            }

            // An explicit base name such as SiteInfo overrides the row-based default.
            if (String.IsNullOrEmpty(bundleBaseName))
            {
                if (row.type == "Provisioning")
                {
                    /* the PVS bundle is read under the short name (no '.dom') */
                    bundleBaseName = row.name.Split('.')[0];
                }
                else
                { 
                    bundleBaseName = row.name;
                }

            }
            // Site collection on the local server copies every bundle; otherwise only this row's
            // files are moved. Provisioning rows in the Reproduce flow also move their CDF files,
            // and success is the combined result of all steps.
            if(row.isLocalMachine && row.type == "Provisioning" && GlobalContext.IsPVSSiteCollection)
            {
                MovePVSSiteBundles(row, remoteLocalAppDataPath, token, ref success);
                Logging.Debug("Move PVS site collection successfully");
            }
            else
            {
                MoveCollectionBundles(row, remoteLocalAppDataPath, bundleBaseName, token, ref success);
            }
            if (row.type == "Provisioning" && GlobalContext.SelectedFlowType == FlowType.Reproduce)
            {
                MovePVSBundles(row, remoteLocalAppDataPath, token, ref success);
            }

            return success;
        }
        #endregion

        /// <summary>
        /// Moves GroupPolicy, GroupPolicyConfiguration and GroupPolicyFilter .json from the user's
        /// LocalAppData policy folder into the Policy folder under the collection folder, creating
        /// that folder first. It stops at the first failed move.
        /// </summary>
        private bool MovePolicyFiles(CancellationToken token)
        {
            Logging.Info("Move policy files.");

            bool success = true;
            var fileNames = new List<string>();
            fileNames.Add("GroupPolicy");
            fileNames.Add("GroupPolicyConfiguration");
            fileNames.Add("GroupPolicyFilter");

            if (!Directory.Exists(Path.Combine(UploadContext.collectionFolder, "Policy")))
            {
                Directory.CreateDirectory(Path.Combine(UploadContext.collectionFolder, "Policy"));
            }
            foreach (var fileName in fileNames)
            {
                string sourcePath = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), "Obrotro", "Scout", "Policy", fileName + ".json");
                string destPath = Path.Combine(UploadContext.collectionFolder, "Policy", fileName + ".json");
                string runCommand = string.Format("Move-Item \"{0}\" \"{1}\"", sourcePath, destPath);
                if (File.Exists(destPath))
                {
                    runCommand += " -force";
                }
                if (!PSUtils.ExecutePSScript(runCommand, token))
                {
                    success = false;
                    break;
                }
            }

            return success;
        }

        /// <summary>
        /// Adds each file of the collection folder's Policy folder to SiteInfo.zip in the site
        /// folder under Site Info/Policy/, then deletes the Policy folder. The zip is opened with
        /// FileMode.Open, so a missing zip throws. Every exception is journaled and swallowed, and
        /// in that case the Policy folder stays.
        /// </summary>
        private void MovePolicyToZip(RowData row)
        {
            UploadContext.journal.AddMessage(this.GetType().Name, "Moving Policy Files to Site Info Zip for {0}", row.name);
            try
            {
            using (FileStream zipToOpen = new FileStream(Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, "SiteInfo.zip"), FileMode.Open))
            {
                using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                        DirectoryInfo d = new DirectoryInfo(Path.Combine(UploadContext.collectionFolder, "Policy"));
                        FileInfo[] Files = d.GetFiles("*");
                        foreach (FileInfo file in Files)
                        {
                            zipArchive.CreateEntryFromFile(file.FullName, ("Site Info/Policy/" + file.Name));
                        }
                    }
                }
                DirectoryInfo directory = new DirectoryInfo(@Path.Combine(UploadContext.collectionFolder, "Policy"));
                directory.Delete(true);
            }
            catch(Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Unable to move Policy Files to Site Info Zip for {0} because {1}", row.name, e);
            }

        }

        /// <summary>
        /// Unpacks SiteInfo.zip into the site folder and deletes it, and does nothing when the zip
        /// is absent. ExtractToDirectory throws if a file it would write already exists, which
        /// CollectSiteData treats as a failure.
        /// </summary>
        private void ExtractAndDeleteSiteInfoZip()
        {
            string zipPath = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, "SiteInfo.zip");

            if (File.Exists(zipPath))
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName));
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// For remote rows only: reads AOTListener.json from the machine's collection folder over
        /// the admin share. When that file names a non-blank persist directory flagged as a network
        /// share, recent trace files are added to the machine's zip. A read or parse failure is
        /// journaled and the step is skipped; a missing key throws to the caller.
        /// </summary>
        private void RetreiveAotLogs(RowData row)
        {
            //Check if remote machine
            if (!row.isLocalMachine)
            {
                //Modify local app data path to remote format
                string remoteLocalAppDataPath = "";
                Regex regex = new Regex(@"^[a-z]:\\", RegexOptions.IgnoreCase);
                if (regex.IsMatch(row.localAppDataPath))
                {
                    remoteLocalAppDataPath = row.localAppDataPath.Replace(":", "$");
                    if (remoteLocalAppDataPath.EndsWith(@"\"))
                    {
                        remoteLocalAppDataPath = remoteLocalAppDataPath.TrimEnd(new char[] { '\\' });
                    }
                }

                string aotMetadata = string.Format(@"\\{0}\{1}\Obrotro\Scout\collection\{2}", row.name, remoteLocalAppDataPath, "AOTListener.json");
                if (File.Exists(aotMetadata))
                {
                    Dictionary<string, object> aotSettings = null;
                    try
                    {
                        var serializer = new JavaScriptSerializer();
                        aotSettings = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(aotMetadata));
                    }
                    catch(Exception e)
                    {
                        UploadContext.journal.AddMessage(this.GetType().Name, "Exception while reading data from AOTListener.json for machine {0} : {1}", row.name, e);
                        return;
                    }

                    var persistDirectory = aotSettings["PersistDirectory"].ToString();
                    // JavaScriptSerializer yields int for whole JSON numbers and bool for
                    // true/false, which these direct casts depend on.
                    var interval = (int)aotSettings["TraceInterval"];
                    var isNetworkShareDirectory = (bool)aotSettings["IsNetworkShareDirectory"];
                    var machineName = aotSettings["MachineName"].ToString();

                    if (!string.IsNullOrWhiteSpace(persistDirectory) & isNetworkShareDirectory)
                    {
                        CreateAotTraceFilesInZip(row, remoteLocalAppDataPath, persistDirectory, interval, machineName);
                    }
                }
            }
        }

        private void CreateAotTraceFilesInZip(RowData row, string remoteLocalAppDataPath, string persistDirectory, int interval, string machineName)
        {
            UploadContext.journal.AddMessage(this.GetType().Name, "Retrieving Logs saved in a network share for remote machine: {0}", row.name);
            var aotTraceFiles = PopulateValidFiles(persistDirectory, interval, machineName);

            try
            {
                string collFolder = string.Format(@"\\{0}\{1}\Obrotro\Scout\collection\", row.name, remoteLocalAppDataPath);

                using (FileStream zipToOpen = new FileStream(string.Format(@"{0}{1}", collFolder, row.name + ".zip"), FileMode.Open))
                {
                    using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        foreach (var trace in aotTraceFiles)
                        {
                            try
                            {
                                string zipEntryName = Path.Combine(@"AOTTraces", trace.Name);
                                zipArchive.CreateEntryFromFile(trace.FullName, zipEntryName);
                                UploadContext.journal.AddMessage(this.GetType().Name, "Get AOT trace file: {0}", trace.Name);
                            }
                            catch (Exception e)
                            {
                                UploadContext.journal.AddMessage(this.GetType().Name, "Get AOT trace file for {0} failed: {1}", trace.Name, e.Message);
                                Logging.Error(string.Format("Get AOT trace file for {0} failed: {1}", trace.Name, e.Message));
                                CopyInUseTraceFile(zipArchive, Path.Combine(collFolder, "AotTemp"), trace.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "{0}: Error while creating AOT Trace files in zip package, Error: {1}", row.name, e.Message);
            }
        }

        /// <summary>
        /// Copies the trace into the temp folder, adds the copy under the same entry name and
        /// deletes it. File.Copy without overwrite throws if a copy with that name is still
        /// present; every error is journaled.
        /// </summary>
        private void CopyInUseTraceFile(ZipArchive zipArchive, string tempAotFolder, string traceFile)
        {
            try
            {
                if (!Directory.Exists(tempAotFolder))
                {
                    Directory.CreateDirectory(tempAotFolder);
                }

                string path = Path.Combine(tempAotFolder, Path.GetFileName(traceFile));
                File.Copy(traceFile, path);

                Logging.Info(string.Format("File {0} copied to {1}", traceFile, tempAotFolder));

                string zipEntryName = Path.Combine(@"AOTTraces", Path.GetFileName(traceFile));
                zipArchive.CreateEntryFromFile(path, zipEntryName);
                UploadContext.journal.AddMessage(this.GetType().Name, "Get AOT trace file retry: {0}", traceFile);

                //Clean the copied file
                File.Delete(path);
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Error while AOT trace file copy retry: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Lists non-empty AOTTrace-&lt;machineName&gt;*.etl files in the persist directory, sorted
        /// by full name descending. It keeps those last written within interval seconds of now in
        /// UTC: with interval 3600, a file written 30 minutes ago is kept and one written two hours
        /// ago is dropped. A zero or negative interval uses maxInterval instead. Errors are
        /// journaled and the files gathered so far are returned.
        /// </summary>
        private List<FileInfo> PopulateValidFiles(string persistDirectory, int interval, string machineName)
        {
            List<FileInfo> validFiles = new List<FileInfo>();

            try
            {
                var maxInterval = TimeSpan.FromSeconds(700000);
                var files = new DirectoryInfo(persistDirectory).GetFiles("AOTTrace-" + machineName + "*.etl").OrderByDescending(f => f.FullName).Where(f => f.Length > 0).ToArray();
                TimeSpan intervalSpan = interval > 0 ? TimeSpan.FromSeconds(interval) : maxInterval;

                foreach (var file in files)
                {
                    try
                    {
                        var lastModifiedTime = file.LastWriteTimeUtc;
                        if ((DateTime.UtcNow - lastModifiedTime) < intervalSpan)
                        {
                            validFiles.Add(file);
                        }
                    }
                    catch (Exception e)
                    {
                        UploadContext.journal.AddMessage(this.GetType().Name, "Failed to process trace file {0} : {1}", file.FullName, e);
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception while retrieving trace etl files for machine {0} because {1}", machineName, e);
            }

            return validFiles;
        }

        /// <summary>
        /// Deletes files in the site folder whose names start with the row name, such as
        /// &lt;name&gt;.zip, &lt;name&gt;.json, &lt;name&gt;.upload.json and
        /// &lt;name&gt;SysInfo.csv; subfolders are untouched. EnumerateFiles throws if the site
        /// folder does not exist.
        /// </summary>
        private void CleanUpMoveBundles(RowData row)
        {
            DirectoryInfo directory = new DirectoryInfo(Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName));
            foreach (FileInfo file in directory.EnumerateFiles(row.name + "*"))
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Empties the collection folder's Policy folder but keeps the folder; EnumerateFiles
        /// throws if it does not exist.
        /// </summary>
        private void CleanUpMovePolicyFiles()
        {
            DirectoryInfo directory = new DirectoryInfo(@Path.Combine(UploadContext.collectionFolder, "Policy"));
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                file.Delete();
            }
        }
        private void CleanUpPVSSmbShare(RowData row)
        {
            // Only the share created for this row is removed; a row that created none has none.
            string sharedName;
            if (!pvsSharedNames.TryRemove(row.name, out sharedName))
            {
                return;
            }
            Logging.Info("Clean up PVS SMB Share " + sharedName + " started.");

            // Errors are silenced and the result ignored, so a share that is already gone does not
            // fail cleanup; its name has already left pvsSharedNames.
            string runCommand = string.Format("Remove-SmbShare -Name \"{0}\" -Force -ErrorAction SilentlyContinue", sharedName);
            if (row.isLocalMachine)
            {
                PSUtils.ExecutePSScript(runCommand);
            }
            else
            {
                var runCmd = new PSCommand();
                ScriptBlock sb = ScriptBlock.Create(runCommand);
                runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
                PSUtils.ExecutePSCommand(runCmd);
            }


            Logging.Info("Clean up PVS SMB Share " + sharedName + " end.");
        }

        // Clean up temp folders in telemetry module.
        private void CleanUpTelemetryCmdlet(RowData row)
        {
            // Empties the collection folder under row.localAppDataPath, on the remote machine for
            // a remote row, while holding _folderlock. Several paths call this more than once per
            // row; for Provisioning rows the share is removed only on the first call, because that
            // call takes the name out of pvsSharedNames.
            Logging.Info("Clean up temp collection.");

            lock (_folderlock)
            {
                string runCommand = string.Format("Remove-Item -Force -Recurse \"{0}\\*\"", Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "collection"));
                if (row.isLocalMachine)
                {
                    PSUtils.ExecutePSScript(runCommand);
                }
                else
                {
                    var runCmd = new PSCommand();
                    ScriptBlock sb = ScriptBlock.Create(runCommand);
                    runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
                    PSUtils.ExecutePSCommand(runCmd);
                }
            }
            if (row.type == "Provisioning")
            {
                this.CleanUpPVSSmbShare(row);
            }

        }

        private void CleanUpPolicyCmdlet()
        {
            // Empties the policy temp folder in the running user's LocalAppData; like the export,
            // it runs locally only.
            Logging.Info("Clean up temp policy files.");

            // Clean up temp policy folder.
            string runCommand = string.Format("Remove-Item -Force -Recurse \"{0}\\*\"", Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), "Obrotro", "Scout", "policy"));
            PSUtils.ExecutePSScript(runCommand);
        }
        private void CleanUpCDFCmdlet(RowData row)
        {
            // Acts only in the Reproduce flow: empties the CDFTrace folder under
            // row.localAppDataPath, remotely for remote rows. Failures are logged and do not stop
            // the parallel loop in CleanupCDFFolders.
            try
            {
                if (GlobalContext.SelectedFlowType != FlowType.Reproduce)
                {
                    return;
                }

                Logging.Info("Clean up temp CDF Trace.");

                // Clean up temp CDF trace folder.
                string runCommand = string.Format("Remove-Item -Force -Recurse \"{0}\\*\"", Path.Combine(row.localAppDataPath, "Obrotro", "Scout", "CDFTrace"));
                if (row.isLocalMachine)
                {
                    PSUtils.ExecutePSScript(runCommand);
                }
                else
                {
                    var runCmd = new PSCommand();
                    ScriptBlock sb = ScriptBlock.Create(runCommand);
                    runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
                    PSUtils.ExecutePSCommand(runCmd);
                }
            }
            catch (Exception e)
            {
                Logging.Error(row.name + " CleanUpCDFCmdlet failed: " + e.Message);
            }
        }
        private void AddGenericTraceFolder(RowData row, string sourceFolderPath, string entryDestFolder, string intermediateDestFolder)
        {
            // Copies files matching sourceFolderPath into a staging folder <name>.trace in the
            // site folder, then adds them to <name>.zip, created if missing, under
            // entryDestFolder\intermediateDestFolder, e.g. SPA\spa-admin. The staging folder is
            // recreated empty first and deleted at the end even after a failure. Copy errors are
            // silenced, so a missing source adds no entries.
            Logging.Info(string.Format("Start collecting {0} {1}.", entryDestFolder, intermediateDestFolder));
            string toCopyDestFolderPath = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, row.name + ".trace");
            try
            {
                if (Directory.Exists(toCopyDestFolderPath))
                {
                    Directory.Delete(toCopyDestFolderPath, true);
                }

                Directory.CreateDirectory(toCopyDestFolderPath);

                PSUtils.ExecutePSScript(string.Format(" Copy-Item -ErrorAction SilentlyContinue \"{0}\" -Destination \"{1}\" -Recurse", sourceFolderPath, toCopyDestFolderPath));

                using (FileStream zipToOpen = new FileStream(Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, row.name + ".zip"), FileMode.OpenOrCreate))
                using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    CommonUtil.ZipAllFilesAndSubDirectories(toCopyDestFolderPath, zipArchive, Path.Combine(entryDestFolder, intermediateDestFolder));
                }
            }
            catch (Exception e)
            {
                Logging.Error(row.name + " AddGenericTraceFolder failed: " + e.Message);
            }

            if (Directory.Exists(toCopyDestFolderPath))
            {
                Directory.Delete(toCopyDestFolderPath, true);
            }
        }

        private void AddSpaTraceFolder(RowData row)
        {
            // Adds the CSV logs of the admin and runtime services. For admin, the local pattern
            // ends in admin\adminService\logs\spa-admin\*.csv; remote rows reach the same path
            // through \\host\C$.
            string[] spaServiceTypes = new[] { "admin", "runtime" };

            foreach (var spaServiceType in spaServiceTypes)
            {
                string folderName = $"spa-{spaServiceType}";
                var folderPath = row.isLocalMachine ?
                    string.Format(@"C:\Program Files\Obrotro\Obrotro Access Security\{0}\{0}Service\logs\{1}\*.csv", spaServiceType, folderName) :
                    string.Format(@"\\{0}\C$\Program Files\Obrotro\Obrotro Access Security\{1}\{1}Service\logs\{2}\*.csv", row.name, spaServiceType, folderName);

                AddGenericTraceFolder(row, folderPath, "SPA", folderName);
            }
        }

        private void AddStoreFrontTraceFolder(RowData row)
        {
            // For remote rows the trace folder path from CommonUtil is converted with
            // GetRemotePath and prefixed with \\host. The .svclog files go under the trace
            // subfolder of the entry; when no path is found nothing is added and an error is
            // logged.
            string toCopySourceFolderPath = string.Empty;
            string storeFrontTracesDefaultPath = CommonUtil.GetStoreFrontTracesFolderPath();
            if (!string.IsNullOrEmpty(storeFrontTracesDefaultPath)) // Trace folder path found
            {
                if (row.isLocalMachine)
                {
                    toCopySourceFolderPath = string.Format(@"{0}\*.svclog", storeFrontTracesDefaultPath);
                }
                else
                {
                    var remotePath = CommonUtil.GetRemotePath(storeFrontTracesDefaultPath);
                    toCopySourceFolderPath = string.Format(@"\\{0}\{1}\*.svclog", row.name, remotePath);
                }

                AddGenericTraceFolder(row, toCopySourceFolderPath, "StoreFront", @"trace");
            }
            else
            {
                Logging.Error("StoreFront Traces folder path can't be found.");
            }
        }

        private bool CollectSFConfigFilesOnLocalMachine(RowData row)
        {
            // Decodes the embedded script resource as UTF-8 and runs it locally with OutputFolder
            // set to the configured default output path.
            Logging.Info("Ready to Start StoreFront Configuration files collection on local machine.");
            UploadContext.journal.AddMessage(this.GetType().Name, "Ready to StartStoreFront Configuration files collection on local machine.");
            string scriptString = Encoding.UTF8.GetString(ScoutUtil.Properties.Resources.CollectSFConfigFiles);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("OutputFolder", Constants.StoreFrontConfigFilesDefaultOutputPath);
            return PSUtils.ExecutePSScript(scriptString, parameters);
        }

        private bool CollectSFConfigFilesOnRemoteMachine(RowData row)
        {
            // A script block sent through Invoke-Command gets no named parameters here, so the
            // script text itself is edited: [String]$OutputFolder becomes [String]$OutputFolder =
            // '<path>', giving the parameter a default value. The declaration must appear in
            // exactly that form for the replacement to apply.
            Logging.Info(string.Format("Ready to Start StoreFront Configuration files collection on machine: {0}", row.name));
            UploadContext.journal.AddMessage(this.GetType().Name, "Ready to Start StoreFront Configuration files collection on machine: {0}", row.name);

            var runCmd = new PSCommand();
            ScriptBlock sb = ScriptBlock.Create(Encoding.UTF8
                .GetString(ScoutUtil.Properties.Resources.CollectSFConfigFiles)
                .Replace("[String]$OutputFolder", "[String]$OutputFolder = '" + Constants.StoreFrontConfigFilesDefaultOutputPath + "'"));

            runCmd.AddCommand("Invoke-Command").AddParameter("ComputerName", row.name).AddArgument(sb);
            return PSUtils.ExecutePSCommand(runCmd);
        }

        private void AddStoreFrontConfigOutputFolderToZipPackage(RowData row)
        {
            // Adds everything in the configuration output folder, read locally or through the
            // remote path, to the row's zip under the SFConfig subfolder.
            string toCopySourceFolderPath = string.Empty;
            if (row.isLocalMachine)
            {
                toCopySourceFolderPath = string.Format(@"{0}\*", Constants.StoreFrontConfigFilesDefaultOutputPath);
            }
            else
            {
                var remotePath = CommonUtil.GetRemotePath(Constants.StoreFrontConfigFilesDefaultOutputPath);
                toCopySourceFolderPath = string.Format(@"\\{0}\{1}\*", row.name, remotePath);
            }

            AddGenericTraceFolder(row, toCopySourceFolderPath, "StoreFront", @"SFConfig");
            Logging.Info(string.Format("Add StoreFront Config output folder {0} to zip package success on machine {1}", toCopySourceFolderPath, row.name));
        }

        private void AddStoreFrontConfigurationsFolder(RowData row)
        {
            // Runs the configuration script and, when it reports success, adds its output to the
            // row's zip. Any failure is only logged, so this step never changes the row's
            // collection result.
            bool success = false;
            try
            {
                if (row.isLocalMachine)
                {
                    success = CollectSFConfigFilesOnLocalMachine(row);
                }
                else
                {
                    success = CollectSFConfigFilesOnRemoteMachine(row);
                }

                UploadContext.journal.AddMessage(this.GetType().Name, success ? "StoreFront Configuration files collection start success on machine {0}" : "StoreFront Configuration files collection start failed on machine {0}", row.name);
                Logging.Info(string.Format(success ? "StoreFront Configuration files collection start success on machine {0}" : "StoreFront Configuration files collection start failed on machine {0}", row.name));

                if (success)
                {
                    AddStoreFrontConfigOutputFolderToZipPackage(row);
                }
            }
            catch (Exception e)
            {
                success = false;
                UploadContext.journal.AddMessage(this.GetType().Name, "StoreFront Configuration files collection start failed on machine: {0}", row.name);
                Logging.Error(string.Format("StoreFront Configuration files collection start failed on machine: {0} with exception: {1}", row.name, e.Message), e);
            }
        }

        private void ManuallyAddCDFErrorFile(RowData row)
        {
            // Adds CDFTraces\CDFTraces\CDF.txt to the row's zip in the site folder. Rows whose
            // type equals the checked literal get a resource error text, and other types get an
            // empty file. The zip is opened with FileMode.Open, so a missing bundle throws and is
            // journaled.
            try
            {
                string destFile = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, row.name + ".zip");
                using (FileStream zipToOpen = new FileStream(destFile, FileMode.Open))
                using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    string cdfErrorText = string.Empty;
                    if (row.type.Equals("StoreFront"))
                    {
                        cdfErrorText = ScoutUtil.Properties.Resources.StoreFrontCDFError;
                    }
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(cdfErrorText)))
                    {
                        string entryName = Path.Combine("CDFTraces", "CDFTraces", "CDF.txt");
                        using (var entryStream = zipArchive.CreateEntry(entryName).Open()) { stream.CopyTo(entryStream); }
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "ManuallyAddCDFErrorFile failed for machine {0} : {1}", row.name, e.Message);
                Logging.Error(string.Format("ManuallyAddCDFErrorFile failed on machine {0}: {1}", row.name, e.Message));
            }
        }
        private void ManuallyAddCDFFiles(RowData row)
        {
            // Folds the CDF trace and SysInfo CSV that MovePVSBundles placed beside the bundle
            // into the row's zip under CDFTraces\CDFTraces, then deletes the loose files. The
            // trace keeps its tagged name; the CSV is read as <name>SysInfo.csv but stored as
            // SysInfo.csv. Files that are absent are skipped, and a missing zip only logs a
            // warning.
            try
            {
                //append required cdf files to Machines zip file
                string destFile = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, row.name + ".zip");
                if (!File.Exists(destFile))
                {
                    string message = string.Format("ManuallyAddCDFFiles failed: CDFTraces not found since {0} does not exist.", destFile);
                    UploadContext.journal.AddMessage(this.GetType().Name, message);
                    Logging.Warning(message);
                    return;
                }
                using (FileStream zipToOpen = new FileStream(destFile, FileMode.Open))
                using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    foreach (var fileName in new string[] { UploadContext.CDFFileNameWithTag(row.name, UploadContext.CdfResultType), CDFSysInfoCSV })
                    {
                        string destPath = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, (fileName.Equals(CDFSysInfoCSV)) ? (row.name + fileName) : fileName);
                        if (File.Exists(destPath))
                        {
                            string zipEntryName = Path.Combine("CDFTraces", "CDFTraces", fileName);
                            zipArchive.CreateEntryFromFile(destPath, zipEntryName);
                            File.Delete(destPath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "ManuallyAddCDFFiles failed: {0}", e.Message);
                Logging.Error("ManuallyAddCDFFiles failed: " + e.Message);
            }
        }
        private void DeDuplicateDBFiles(string machineName)
        {
            // Strips database files from one Provisioning bundle. The inner pvs.zip is extracted
            // beside the bundle as <bundle>.pvs.zip, and every entry whose SplitPath token at
            // index 1 is the checked folder name, ignoring case, is deleted. The edited file then
            // replaces the old entry and the extracted copy is removed. Any failure, including a
            // bundle without pvs.zip, is journaled and logged.
            try
            {
                string destFile = Path.Combine(UploadContext.collectionFolder, this.XenDesktopSiteName, machineName + ".zip");
                using (FileStream zipToOpen = new FileStream(destFile, FileMode.Open))
                using (ZipArchive zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                {
                    ZipArchiveEntry entry = zipArchive.GetEntry("pvs.zip");
                    string pvsZipDestPath = destFile + ".pvs.zip";
                    entry.ExtractToFile(pvsZipDestPath);
                    using (FileStream zipToOpen2 = new FileStream(pvsZipDestPath, FileMode.Open))
                    using (ZipArchive zipArchive2 = new ZipArchive(zipToOpen2, ZipArchiveMode.Update))
                    {
                        // ToList takes a snapshot because entries are deleted during the loop.
                        foreach (var file in zipArchive2.Entries.ToList())
                        {
                            string[] tokens = CommonUtil.SplitPath(file.FullName);
                            if (tokens.Length >= 2 && tokens[1].Equals("PVSDatabase", StringComparison.OrdinalIgnoreCase))
                            {
                                file.Delete();
                            }
                        }
                    }
                    entry.Delete();
                    zipArchive.CreateEntryFromFile(pvsZipDestPath, "pvs.zip");
                    File.Delete(pvsZipDestPath);
                }
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "DeDuplicateDBFiles failed: {0}", e.Message);
                Logging.Error("DeDuplicateDBFiles failed: " + e.Message);
            }
        }
        #endregion collection operation
        #endregion  CollectionOperation

        #region collectionEndProcess
        /// <summary>
        /// Cancels each row in turn; rows still showing Cancel afterwards get the user-stopped
        /// status text.
        /// </summary>
        private void cancelCollections()
        {
            foreach (RowData row in data)
            {
                cancelRow(row);
                if (row.action == ScoutUtil.Properties.Resources.RowActionCancel)
                {
                    row.statusText = ScoutUtil.Properties.Resources.RowStatusUser;
                }
            }
        }
        /// <summary>
        /// Only a row whose action is Cancel and whose token has not fired is affected.
        /// processingCount is reduced here for a row that has left the queue, so the page can finish
        /// even though the worker may still be running.
        /// </summary>
        private void cancelRow(RowData row)
        {
            try
            {
                // Schedule-flow rows never show Cancel, so they are not affected here.
                if (row.action == ScoutUtil.Properties.Resources.RowActionCancel && !row.cancelToken.IsCancellationRequested)
                {
                    lock (_lock)
                    {
                        // A row still queued is removed here so its worker skips it, and
                        // processingCount was never raised for it; otherwise a worker already took
                        // it, so the count is lowered on its behalf.
                        if (!queuedRows.Remove(row))
                        {
                            --processingCount;
                        }
                        // Counted as failed, which a later Retry subtracts again in
                        // OnRowActionClick.
                        ++failedCount;
                    }
                    row.IsCollecting = false;
                    row.status = CollectionStatus.cancelled;
                    row.cancelToken.Cancel();
                    row.statusText = ScoutUtil.Properties.Resources.CollectionStopped;
                    row.ForegroundColor = WindowTextColor.redFailure;
                    row.StatusImageSource = "../Images/ico-error-16.png";
                    row.action = "";
                    // The action stays blank for two seconds before Retry appears.
                    Task.Delay(2000).Wait();
                    row.action = ScoutUtil.Properties.Resources.RowActionRetry;
                    UploadContext.journal.AddMessage(this.GetType().Name, "{0} collection cancelled.", row.name);
                }
                Logging.Info("Cancel collecting for [" + row.name + "], working count=" + processingCount);

                this.CheckContinueButton();
            }
            catch (Exception e)
            {
                UploadContext.journal.AddMessage(this.GetType().Name, "Exception {0} raised while cancelling colletion for {1}", e.Message, row.name);
            }
        }

        /// <summary>
        /// Completes the page. CDF temp folders are cleared first and waited for. Database
        /// stripping then runs in the background for every collected Provisioning machine except
        /// the first one enumerated, which keeps its database files; the task is stored in
        /// UploadContext.DeDuplicatePVSDatabaseTask so other code can wait on it. machines.json and
        /// the collected names are written before DoContinue.
        /// </summary>
        private void OnContinue(object sender)
        {
            this.CleanupCDFFolders(collectedMachines.Values.ToList());

            UploadContext.DeDuplicatePVSDatabaseTask = Task.Run(() =>
            {
                Parallel.ForEach(
                collectedMachines.Values.AsEnumerable().Where(item => item.type == "Provisioning").Skip(1),
                new ParallelOptions { MaxDegreeOfParallelism = DataCollectionViewModel.MAXCONCURRENTCOLLECTION },
                row =>
                {
                    DeDuplicateDBFiles(row.name);
                });
            });

            generateMachinesJson();
            foreach (var key in collectedMachines.Keys)
            {
                UploadContext.CollectedMachines.Add(key);
            }
            DoContinue();
        }

        /// <summary>
        /// Runs CleanUpCDFCmdlet for each machine, at most five at a time, and returns only when
        /// all have finished.
        /// </summary>
        private void CleanupCDFFolders(List<RowData> machines)
        {
            Parallel.ForEach(
                machines,
                new ParallelOptions { MaxDegreeOfParallelism = DataCollectionViewModel.MAXCONCURRENTCOLLECTION },
                row =>
                {
                    CleanUpCDFCmdlet(row);
                });
        }

        private void OnBack(object sender)
        {
            // Confirmation is asked only when some row succeeded; the dialog defaults to No, and
            // No leaves the page unchanged.
            if (doneCount > 0)
            {
                var result = System.Windows.MessageBox.Show(ScoutUtil.Properties.Resources.WarningCollectionBack,
                    ScoutUtil.Properties.Resources.CaptionWarning, MessageBoxButton.YesNo,
                    MessageBoxImage.Warning, MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    return;
                }
                if (GlobalContext.SelectedFlowType == FlowType.Collect || GlobalContext.SelectedFlowType == FlowType.Reproduce)
                {
                //If there are collection successfully, we need to remove all collected files which are already moved to temp site folder
                this.CleanTempSiteFolder();
                }
            }
            // Running rows are cancelled before navigating back.
            this.cancelCollections();
            DoBack();
        }
        private void CleanTempSiteFolder()
        {
            try
            {
                // Deletes and recreates the site folder named by UploadContext.XenDesktopSite
                // under the collection folder; failures are only logged.
                string siteFolder = Path.Combine(UploadContext.collectionFolder, UploadContext.XenDesktopSite);
                if (Directory.Exists(siteFolder))
                {
                    Directory.Delete(siteFolder, true);
                    Directory.CreateDirectory(siteFolder);
                }
            }
            catch (Exception e)
            {
                Logging.Error("CleanTempSiteFolder failed: " + e.Message);
            }
        }

        private void OnStop(object sender)
        { 
            // Logs a usage event for the collect or reproduce flow, then cancels every cancellable
            // row; navigation is left to the user.
            if (GlobalContext.SelectedFlowType == FlowType.Collect) { UsageCollectionContext.OnElementClick("StopCollect");  }
            if (GlobalContext.SelectedFlowType == FlowType.Reproduce) { UsageCollectionContext.OnElementClick("StopTraceReproduce"); }
            cancelCollections();
        }

        public DelegateCommand OnStopButtonClick
        {
            get; private set;
        }
        
        public DelegateCommand OnBackButtonClick
        {
            get; private set;
        }
        public DelegateCommand OnContinueButtonClick
        {
            get; private set;
        }

        /// <summary>
        /// Bound page state; each setter raises PropertyChanged with the property's name so the
        /// view refreshes.
        /// </summary>
        private bool _isContinueEnabled;
        public bool isContinueEnabled
        {
            get
            {
                return _isContinueEnabled;
            }
            set
            {
                _isContinueEnabled = value;
                this.OnPropertyChanged("isContinueEnabled");
            }

        }
        private ActionPageStatus _currentStatus;
        public ActionPageStatus CurrentStatus
        {
            get
            {
                return _currentStatus;
            }
            set
            {
                _currentStatus = value;
                this.OnPropertyChanged("CurrentStatus");
            }

        }
        private string _statusText;
        public string StatusText
        {
            get
            {
                return _statusText;
            }
            set
            {
                _statusText = value;
                this.OnPropertyChanged("StatusText");
            }

        }
        private string _statusImageSrc;
        public string StatusImageSrc
        {
            get
            {
                return _statusImageSrc;
            }
            set
            {
                _statusImageSrc = value;
                this.OnPropertyChanged("StatusImageSrc");
            }

        }

        private string _pageTitleText;
        public string PageTitleText
        {
            get
            {
                return _pageTitleText;
            }
            set
            {
                _pageTitleText = value;
                this.OnPropertyChanged("PageTitleText");
            }
        }
        private string _pageTitleColor;
        public string PageTitleColor
        {
            get
            {
                return _pageTitleColor;
            }
            set
            {
                _pageTitleColor = value;
                this.OnPropertyChanged("PageTitleColor");
            }
        }

        private string _statusErrorText;
        public string StatusErrorText
        {
            get
            {
                return _statusErrorText;
            }
            set
            {
                _statusErrorText = value;
                this.OnPropertyChanged("StatusErrorText");
            }

        }

        /// <summary>
        /// Site folder name under the collection folder, read from EnvironmentDetector on every
        /// access, with a fixed default when that returns blank; the moves and cleanups of the site
        /// folder use it.
        /// </summary>
        public string XenDesktopSiteName
        {
            get
            {
                string siteName = EnvironmentDetector.GetSiteName();
                return (!string.IsNullOrWhiteSpace(siteName)) ? siteName : "XenDesktopSite";
            }
        }
        #endregion collection End Process


    }
}
