/*
 * Starts CDF tracing on every selected machine plus an optional local CDC capture, shows elapsed
 * time while they run, and stops both when the user continues. The constructor launches
 * StartCollectCDF on a background task. It starts CDF on all machines in parallel, then CDC, which
 * only acts on the local row. It records startTime only if at least one CDF start succeeded. The
 * Continue click runs StopCDFCollecting, which waits for that start task, stops CDF and then CDC,
 * and swaps the parent Grid to the completion page or home. CdcContext and UploadContext carry
 * shared state such as the tool count, session flag and failed-machine list between the start and
 * stop paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;
using ScoutUI.Pages;
using ScoutUtil.Utils;
using System.Windows.Controls;
using ScoutUI.ViewModels;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.Common;
using ScoutUtil.Models;
using ScoutUtil.Utils.TelemetryService;
using TelemetryService = ScoutUtil.Utils.TelemetryService;

namespace ScoutUI
{
    /// <summary>
    /// Interaction logic for CDFProgress.xaml
    /// </summary>
    public partial class CDFProgress : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Page handed on to CDFCompletePage when collection ends successfully.
        /// </summary>
        public UserControl backPage;

        /// <summary>
        /// Set once a stop begins; afterwards timer ticks stop updating the text and further stop
        /// calls return immediately.
        /// </summary>
        public bool Stopped;

        #region PropertyChanged
        /// <summary>
        /// Occurs when [property changed].
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Called when [property changed].
        /// </summary>
        /// <param name="e">The e.</param>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
        #endregion

        private string _TimerText;
        /// <summary>
        /// Raises PropertyChanged on every set so the bound progress text refreshes.
        /// </summary>
        public string TimerText
        {
            get => _TimerText;
            set
            {
                _TimerText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("TimerText"));
            }
        }

        /// <summary>
        /// Stays default(DateTime) until at least one CDF start succeeds; both the tick handler and
        /// StopCDFCollecting treat the default as "nothing was started".
        /// </summary>
        private DateTime startTime;

        /// <summary>
        /// Kept so StopCDFCollecting can wait until the whole start sequence, including CDC, has
        /// finished before stopping anything.
        /// </summary>
        private Task startTask;

        private DispatcherTimer dispatcherTimer;

        /// <summary>
        /// Taken from UploadContext once at construction; the start and stop passes index it in the
        /// same order, so their task arrays line up with its rows.
        /// </summary>
        private List<RowCDFData> SelectedMachines;

        public CDFProgress(UserControl page)
        {
            TimerText = string.Format(ScoutUtil.Properties.Resources.StatusCdfProgress, "00:00:00");
            SelectedMachines = TelemetryService.UploadContext.SelectedMachines;
            backPage = page;
            InitializeComponent();
            Loaded += CDFProgress_Loaded;
            GlobalContext.CurrentPage = ScoutPage.CDFCollecting;

            // Ticks every 200 ms on the dispatcher that created the control, so t_Tick can set the
            // bound TimerText directly.
            dispatcherTimer = new System.Windows.Threading.DispatcherTimer(new TimeSpan(0, 0, 0, 0, 200),System.Windows.Threading.DispatcherPriority.Normal,new EventHandler(t_Tick),System.Windows.Threading.Dispatcher.CurrentDispatcher);

            // Runs on a thread pool thread because the start sequence blocks on Task.WaitAll and
            // on task results, which would freeze the UI thread.
            startTask = Task.Run(() =>
            {
                StartCollectCDF();
            });


        }

        private void CDFProgress_Loaded(object sender, RoutedEventArgs e)
        {
            // Gives the Continue button keyboard focus so the keyboard can trigger the stop
            // without the mouse.
            Keyboard.Focus(continue_button);
        }

        private void StartCollectCDF()
        {
            // Resets the shared CDC state for this session; the collect methods raise
            // CollectToolsCount again, and StopCDCOnLocalMachine reads both values later.
            CdcContext.IsCollectSessionStarted = true;
            CdcContext.CollectToolsCount = 0;
            Task<bool>[] CDFCollectTasks = SelectedMachines.Select((RowCDFData row) =>
            {
               return Task.Run(() =>
               {
                    return CollectCDFOnOneMachine(row);   
               });
            }).ToArray<Task<bool>>();

            // All CDF starts must finish before CDC starts, so CDC only begins after every
            // machine's trace attempt has returned.
            Task.WaitAll(CDFCollectTasks);

            // These tasks are not awaited explicitly; reading .Result below blocks until each
            // finishes, so StartCollectCDF always returns after every CDC attempt is done.
            Task<bool>[] CDCCollectTasks = SelectedMachines.Select((RowCDFData row) =>
            {
                return Task.Run(() =>
                {
                    return CollectCDCOnLocalMachine(row);
                });
            }).ToArray<Task<bool>>();

            // One successful CDF machine counts as success. For example, with three machines where
            // two fail and one starts, the timer still starts.
            bool isSuccess = CDFCollectTasks.Any((Task<bool> task) =>
            {
                return task.Result == true;
            });

            if (!isSuccess)
            {
                // When every CDF start failed, any CDC capture that did start is stopped again
                // before the error dialog leaves the page. Non-local rows only return true from
                // their stop, so at most the local capture is actually stopped.
                for (int i = 0; i < SelectedMachines.Count; i++)
                {
                    if (CDCCollectTasks[i].Result)
                    {
                        StopCDCOnLocalMachine(SelectedMachines[i]);
                    }
                }
                popupErrorDialog();
            }
            else
            {
                // Setting startTime here is what lets the timer display and a later stop proceed;
                // on the failure path it stays default.
                startTime = DateTime.Now;
                dispatcherTimer.Start();
            }
            bool isCDCSuccess = CDCCollectTasks.Any((Task<bool> cdcTask) =>
            {
                return cdcTask.Result == true;
            });

            if (!isCDCSuccess)
            {
                // Clearing the flag makes StopCDCOnLocalMachine skip the CDC stop script when no
                // CDC capture ever began.
                CdcContext.IsCollectSessionStarted = false;
            }

        }

        private static string CdcScriptPath => Path.Combine(Constants.CdcInstallPath, "CDC.ps1");

        /// <summary>
        /// Builds the CDC start call with fixed switches plus one group of extra parameters for
        /// each recognised tool name in CdcContext.SelectedTools. Names are compared in lower case,
        /// and unrecognised names add nothing. For example, tools "Netsh" and "PSR" add
        /// CollectNetshTrace with NetshMode Circular and FileSize 1024, and CollectScreenshots.
        /// </summary>
        private PSCommand GenerateCdcCommand(String logPath)
        {
            PSCommand PsCommand = new PSCommand();
            PsCommand.AddCommand(CdcScriptPath)
            .AddParameter("SkipMsInfo")
            .AddParameter("SkipOSInfo")
            .AddParameter("LogsLocation", logPath)
            .AddParameter("start");

            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("netsh")))
            {
                PsCommand.AddParameter("CollectNetshTrace")
                .AddParameter("NetshMode","Circular")
                .AddParameter("FileSize","1024");
            }
            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("debugview")))
            {
                PsCommand.AddParameter("CollectStorefrontLogs");
            }
            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("perfmon")))
            {
                PsCommand.AddParameter("CollectPerfmon")
                .AddParameter("PerfmonMode", "Long");
            }
            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("procmon")))
            {
                PsCommand.AddParameter("CollectProcmon");
            }
            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("wireshark")))
            {
                PsCommand.AddParameter("CollectWireshark")
                .AddParameter("NumOfFiles", "2");
            }
            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("eventviewer")))
            {
                PsCommand.AddParameter("CollectKerberosLogging")
                .AddParameter("AdditionalEvents")
                .AddParameter("AddEventArgs", "'Security'");
            }

            if (CdcContext.SelectedTools.Any((RowToolData t) => t.Tool.ToLower().Equals("psr")))
            {
                PsCommand.AddParameter("CollectScreenshots");
            }
            return PsCommand;
        }

        /// <summary>
        /// Runs the script with only ConfigFilePath; the caller decides validity by searching its
        /// output for the expected status text.
        /// </summary>
        private PSCommand GenerateCdcValidateConfigFileCommand()
        {
            PSCommand PsCommand = new PSCommand();
            PsCommand.AddCommand(CdcScriptPath)
            .AddParameter("ConfigFilePath", CdcUtil.DefaultCdcConfigFilePath);

            return PsCommand;
        }

        /// <summary>
        /// Starts collection from the config file at Constants.tempCdcConfigFile, with the start
        /// switch added.
        /// </summary>
        private PSCommand GenerateCdcCollectCommandAsConfigFile()
        {
            PSCommand PsCommand = new PSCommand();
            PsCommand.AddCommand(CdcScriptPath)
            .AddParameter("ConfigFilePath", Constants.tempCdcConfigFile)
            .AddParameter("start");

            return PsCommand;
        }

        /// <summary>
        /// Config-file path for CDC. It clears the previous log folder, counts the enabled Collect*
        /// keys in the JSON and rejects a config with none. It also rejects a config that enables
        /// CDF or Receiver logs. It then rewrites LogsLocation into the file, validates the file
        /// and, only if validation passes, starts collection. Any exception, including a missing
        /// CollectCDF or CollectReceiverLogs key, ends in the catch and returns false.
        /// </summary>
        private bool CollectCDCByConfigFileOnLocalMachine(RowCDFData row)
        {
            Logging.Info("Ready to Start CDC trace based on the config setting file.");
            bool isSuccess = false;
            try
            {
                String LogPath = CdcUtil.DefaultPath;
                if (Directory.Exists(LogPath))
                {
                    Directory.Delete(LogPath, true);
                }

                if (!Directory.Exists(Path.GetDirectoryName(Constants.tempOutputFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Constants.tempOutputFile));
                }
                var cdcConfigJSON = JsonConvert.DeserializeObject<Dictionary<String, Object>>(File.ReadAllText(CdcUtil.DefaultCdcConfigFilePath));

                // A key counts when it starts with "Collect" and its value, as text in lower case,
                // is "true". JSON true and "True" both match. For example, {"CollectProcmon":
                // true, "CollectPerfmon": "false"} gives 1.
                CdcContext.CollectToolsCount = cdcConfigJSON.Count((KeyValuePair<String, Object> item) =>
                {
                    return item.Key.StartsWith("Collect") && item.Value.ToString().ToLower().Equals("true");
                });
                Logging.Info("The number of tools configed to collect is " + CdcContext.CollectToolsCount);
                if (CdcContext.CollectToolsCount == 0)
                {
                    Logging.Debug("No tool is configed to collect for CDC");
                    return false;
                }

                if (cdcConfigJSON["CollectCDF"].ToString().ToLower().Equals("true") || cdcConfigJSON["CollectReceiverLogs"].ToString().ToLower().Equals("true"))
                {
                    Logging.Error("We did not support to collect CDF or Receiver logs with CDC, please check and modify it firstly before retry.");
                    return false;
                }
               
                // Forces the output folder to CdcUtil.DefaultPath, the same folder deleted above,
                // whatever the file said.
                cdcConfigJSON["LogsLocation"] = LogPath;

                string json = JsonConvert.SerializeObject(cdcConfigJSON, Newtonsoft.Json.Formatting.Indented);
                
                File.WriteAllText(CdcUtil.DefaultCdcConfigFilePath, json);

                PSCommand ValidateConfigFileCommand = GenerateCdcValidateConfigFileCommand();

                Logging.Info("Ready to validate the CDC config setting file on local machine.");
                Logging.Info("Log path is: " + LogPath);
                if (PSUtils.ExecutePSCommand(ValidateConfigFileCommand, "Status of config file is set to Success"))
                {
                    // Success means the script output contained "start script ended";
                    // CheckStartComplete also looks for this text during stop.
                    isSuccess = PSUtils.ExecutePSCommand(GenerateCdcCollectCommandAsConfigFile(), "start script ended");

                    Logging.Info(string.Format(isSuccess ? "CDC collection finish success on machine {0}" : "CDC collection finish failed on machine {0}", row.name));
                }
                else
                {
                    Logging.Error("The CDC config setting file is invalid, please check and modify it firstly before retry.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.Error(String.Format("CDF collection start failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Tool-list path for CDC, used when no config file exists. It decides which tools to
        /// collect, clears the previous log folder and zip, makes sure the temp output file exists,
        /// and runs the generated start command.
        /// </summary>
        private bool CollectCDCByToolsPresentOnLocalMachine(RowCDFData row)
        {
            Logging.Info("Ready to Start CDC trace based on the cdc tools presented on local machine.");
            bool isSuccess = false;
            try
            {
                // Without UI tool selection, every tool whose status text equals the Present or
                // Installed resource string is collected; otherwise the selection already in
                // CdcContext.SelectedTools is used.
                if (!CdcContext.IsCdcCollectWithUISupported)
                {
                    CdcContext.SelectedTools = CdcToolManagementViewModel.Instance.toolList.Where((RowToolData item) =>
                    {
                        return item.Status.Equals(ScoutUtil.Properties.Resources.CdcStatusPresent) || item.Status.Equals(ScoutUtil.Properties.Resources.CdcStatusInstalled);
                    }).ToList();
                }
               
                // Stored in shared state because StopCDCOnLocalMachine skips stopping when this
                // count is zero.
                CdcContext.CollectToolsCount = CdcContext.SelectedTools.Count;
                if (CdcContext.CollectToolsCount == 0)
                {
                    Logging.Debug("Not tool is selected for CDC");
                    return false;
                }
                String LogPath = CdcUtil.DefaultPath;
                if (Directory.Exists(LogPath))
                {
                    Directory.Delete(LogPath, true);
                }

                if (File.Exists(CdcUtil.DefaultZipPath))
                {
                    File.Delete(CdcUtil.DefaultZipPath);
                }

                if (!Directory.Exists(Path.GetDirectoryName(Constants.tempOutputFile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Constants.tempOutputFile));
                }

                if (!File.Exists(Constants.tempOutputFile))
                {
                    // Close releases the handle File.Create returns, so the script can open and
                    // write the file afterwards.
                    File.Create(Constants.tempOutputFile).Close();
                }
                PSCommand CDCCommand = GenerateCdcCommand(LogPath);
                Logging.Info("Ready to Start CDC trace on local machine.");
                Logging.Info("Log path is: " + LogPath);
                isSuccess = PSUtils.ExecutePSScript(CDCCommand);
                Logging.Info(string.Format(isSuccess ? "CDC collection finish success on machine {0}" : "CDC collection finish failed on machine {0}", row.name));

            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.Error(String.Format("CDF collection start failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Entry point for one machine's CDC start. Non-local rows and a disabled CDC option return
        /// false without running anything, so in StartCollectCDF only the local row can report CDC
        /// success. The existence of the config file decides which of the two collect paths runs.
        /// </summary>
        private bool CollectCDCOnLocalMachine(RowCDFData row)
        {
            bool isSuccess = false;
            try
            {
                if (!row.isLocalMachine)
                {
                    return false;
                }
                if (!CdcContext.IsCdcEnabled)
                {
                    Logging.Debug("Cdc option is not enabled");
                    return false;
                }
                if (File.Exists(CdcUtil.DefaultCdcConfigFilePath))
                {
                    Logging.Info("config file found for CDC under path: " + CdcUtil.DefaultCdcConfigFilePath);
                    isSuccess = CollectCDCByConfigFileOnLocalMachine(row);
                }
                else
                {
                    Logging.Info("No config file found for CDC under path: " + CdcUtil.DefaultCdcConfigFilePath);
                    isSuccess =  CollectCDCByToolsPresentOnLocalMachine(row);
                }
               
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.Error(String.Format("CDC collection failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }
            return isSuccess;
        }

        /// <summary>
        /// Reads the start script's log with FileShare.ReadWrite so it can be read while the script
        /// may still be writing it. The start counts as done when the log, compared in lower case,
        /// contains either the transcript-end marker or "start script ended". A missing log makes
        /// File.Open throw, and the exception reaches the caller's catch.
        /// </summary>
        private bool CheckStartComplete()
        {
            string content;
            using (FileStream fs = File.Open(CdcUtil.DefaultStartScriptLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(fs))
            {
                 content = reader.ReadToEnd();
            }
            if (content.ToLower().Contains("windows powershell transcript end") || content.ToLower().Contains("start script ended"))
            {
                return true;
            }
            Logging.Debug("Start script not complete");
            return false;
        }

        /// <summary>
        /// Polls every 5 seconds until the start log shows completion, then returns either way.
        /// TimeWaited reaches 35 on the seventh sleep, the first value above 30, so the longest
        /// wait is about 35 seconds plus check time.
        /// </summary>
        private void WaitForStartComplete()
        {
            int TimeWaited = 0;
            int halfMinutesInSeconds = 30;
            while (!CheckStartComplete())
            {
                Logging.Debug("CheckStartStatus() - Sleep 5 seconds.");
                System.Threading.Thread.Sleep(5 * 1000);
                TimeWaited += 5;
                if (TimeWaited > halfMinutesInSeconds)
                {
                    Logging.Debug("CheckStartScriptStatus( - Check start script timed out after 1 minute.");
                    break;
                }
            }
        }
        /// <summary>
        /// Returns true without acting when there is nothing to stop: a non-local row, CDC
        /// disabled, no tools counted, or no session started. These depend on state left by
        /// StartCollectCDF and the collect methods. Otherwise it waits for the start script to
        /// finish before sending the stop switch, so stop does not run while start is still
        /// running.
        /// </summary>
        private bool StopCDCOnLocalMachine(RowCDFData row)
        {
            bool isSuccess = false;
            try
            {
                if (!row.isLocalMachine)
                {
                    return true;
                }

                if (!CdcContext.IsCdcEnabled)
                {
                    Logging.Debug("Cdc option is not enabled");
                    return true;
                }

                if (CdcContext.CollectToolsCount == 0)
                {
                    Logging.Debug("Not tool is selected for CDC");
                    return true;
                }

                if(!CdcContext.IsCollectSessionStarted)
                {
                    Logging.Debug("CDC failed to start, so skip the CDC stop");
                    return true;
                }

                PSCommand PsCommand = new PSCommand();
                PsCommand.AddCommand(CdcScriptPath)
                .AddParameter("stop");
                Logging.Info("Ready to Stop CDC trace on local machine.");
                WaitForStartComplete();
                isSuccess = PSUtils.ExecutePSCommand(PsCommand);
                Logging.Info(String.Format(isSuccess ? "CDC collection Stop success on machine {0}" : "CDC collection Stop failed on machine {0}", row.name));
            }
            catch (Exception ex)
            {
                isSuccess = false;
                Logging.Error(String.Format("CDC failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }

            return isSuccess;
        }

        /// <summary>
        /// Decodes an embedded trace script from UTF-8 and fills its three placeholders with
        /// AppConfig values and a PowerShell array of CTL file paths. The configured CTL path is
        /// added only for the local machine. Each path is single-quoted with embedded quotes
        /// doubled. For example, C:\a and C:\x'y become @('C:\a','C:\x''y'). An empty list gives
        /// @(), and a null entry becomes ''.
        /// </summary>
        private string GetReplacedScriptContent(byte[] StartOrStopTrace, bool isLocalMachine)
        {

            string traceText = Encoding.UTF8.GetString(StartOrStopTrace);
            int maxSize = AppConfig.getIntValue(AppConfig.traceMaxSize, AppConfig.defaultTraceSize);
            int maxDuration = AppConfig.getIntValue(AppConfig.traceMaxDuration, AppConfig.defaultTraceDuration);
            String ctlPath = AppConfig.getValue(AppConfig.ctlFilePathKey, AppConfig.defaultCtlFilePathValue);
            List<string> additionalCtlPathList = CommonUtil.GetAdditionalCtlFilePathList(CommonUtil.GetComponentsGuidsCtlFolderPath());
            if (isLocalMachine && !string.IsNullOrEmpty(ctlPath))
            {
                additionalCtlPathList.Add(ctlPath);
            }
            string additionalCtlPaths = "@(" + String.Join(",", additionalCtlPathList.Select(item => "'" + item?.Replace("'", "''") + "'")) + ")";
            Logging.Info("The parameter value for ctlLocations is " + additionalCtlPaths);
            // Placeholder strings must match the script text exactly, including the mixed-case
            // spelling of the duration placeholder, or that value is left unreplaced.
            return traceText.Replace("__MAXSIZE_PLACEHOLDER__", Convert.ToString(maxSize))
            .Replace("__MAXDURATION_PLaceHOLDER__", Convert.ToString(maxDuration))
            .Replace("__CTLLOCATIONS_PLACEHOLDER__", additionalCtlPaths);
        }

        private bool CollectCDFOnLocalMachine(RowCDFData row)
        {
            Logging.Info("Ready to Start CDF trace on local machine.");
            TelemetryService.UploadContext.journal.AddMessage(GetType().Name, "Ready to Start CDF trace on local machine.");
            // Runs the script in-process; success depends on its output containing the "Started
            // collection as trace item" marker.
            return PSUtils.ExecutePSScript(GetReplacedScriptContent(ScoutUtil.Properties.Resources.StartTrace, row.isLocalMachine), "Started collection as trace item");
        }

        private bool CollectCDFOnRemoteMachine(RowCDFData row)
        {
            Logging.Info(string.Format("Ready to Start CDF trace on machine: {0}", row.name));
            TelemetryService.UploadContext.journal.AddMessage(GetType().Name, "Ready to Start CDF trace on machine: {0}", row.name);
            PSCommand psCommand = new PSCommand();
            // The remote run passes the filled script as a ScriptBlock argument to Invoke-Command
            // against row.name. The same output marker as the local run decides success.
            ScriptBlock s = ScriptBlock.Create(GetReplacedScriptContent(ScoutUtil.Properties.Resources.StartTrace, row.isLocalMachine));
            psCommand.AddCommand("Invoke-Command")
                .AddParameter("ComputerName", row.name)
                .AddArgument(s);
            return PSUtils.ExecutePSCommand(psCommand, "Started collection as trace item");
        }

        /// <summary>
        /// Starts CDF on one row and catches every exception. Any failure adds the machine name to
        /// CDFFailedMachines, which StopCollectingCDFOnMachine later checks so it never tries to
        /// stop a trace that did not start.
        /// </summary>
        private bool CollectCDFOnOneMachine(RowCDFData row)
        {
            bool isSuccess = false;
            try
            {
                if (row.isLocalMachine)
                {
                    isSuccess = CollectCDFOnLocalMachine(row);
                }
                else
                {
                    isSuccess = CollectCDFOnRemoteMachine(row);
                }
                TelemetryService.UploadContext.journal.AddMessage(this.GetType().Name, isSuccess ? "CDF collection start success on machine {0}" : "CDF collection start failed on machine {0}", row.name);
                Logging.Info(String.Format(isSuccess ? "CDF collection start success on machine {0}" : "CDF collection start failed on machine {0}", row.name));

            }
            catch (Exception ex)
            {
                isSuccess = false;
                TelemetryService.UploadContext.journal.AddMessage(this.GetType().Name, "CDF collection start failed on machine: {0}", row.name);
                Logging.Error(String.Format("CDF collection start failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }
            if (!isSuccess)
            {
                TelemetryService.UploadContext.CDFFailedMachines.Add(row.name);
            }
            return isSuccess;
        }

        /// <summary>
        /// Runs on a background thread from the Continue click. It first waits for the start task
        /// so start and stop never overlap. It returns early if no CDF start succeeded, because the
        /// start path already showed the error dialog, or if a stop already ran. CDF stops run in
        /// parallel and all finish before the CDC stops begin.
        /// </summary>
        private void StopCDFCollecting()
        {
            startTask?.Wait();
            if (startTime == null || startTime == default(DateTime)) return;
            if (Stopped) return;
            Stopped = true;

            Task<bool>[] cdfStopTasks = SelectedMachines.Select((RowCDFData row) =>
            {
                return Task.Run(() =>
                {
                    return StopCollectingCDFOnMachine(row);
                });
            }).ToArray<Task<bool>>();

            Task.WaitAll(cdfStopTasks);

            Task<bool>[] cdcStopTasks = SelectedMachines.Select((RowCDFData row) =>
            {
                return Task.Run(() =>
                {
                    return StopCDCOnLocalMachine(row);
                });
            }).ToArray<Task<bool>>();

            Task.WaitAll(cdcStopTasks);

            // As with starting, one successful CDF stop is enough to move on to the completion
            // page.
            bool isSuccess = cdfStopTasks.Any((Task<bool> task) =>
            {
                return task.Result == true;
            });

            if (!isSuccess)
            {
                popupErrorDialog();
                return;
            }

            continueSuccessfully();
        }

        private bool StopCollectingCDFOnLocalMachine(RowCDFData row)
        {
            Logging.Info("Ready to Stop CDF trace on local machine.");
            TelemetryService.UploadContext.journal.AddMessage(GetType().Name, "Ready to Stop CDF trace on local machine.");
            // Success depends on the stop script printing the "logman delete autosession result
            // is" marker.
            return PSUtils.ExecutePSScript(GetReplacedScriptContent(ScoutUtil.Properties.Resources.StopTrace, row.isLocalMachine), "logman delete autosession result is");
        }

        private bool StopCollectingCDFOnRemoteMachine(RowCDFData row)
        {
            Logging.Info(string.Format("Ready to stop CDF trace on machine: {0}", row.name));
            PSCommand psCommand = new PSCommand();
            ScriptBlock s = ScriptBlock.Create(GetReplacedScriptContent(ScoutUtil.Properties.Resources.StopTrace, row.isLocalMachine));
            psCommand.AddCommand("Invoke-Command")
                .AddParameter("ComputerName", row.name)
                .AddArgument(s);
            return PSUtils.ExecutePSCommand(psCommand, "logman delete autosession result is");
        }

        /// <summary>
        /// Machines already in CDFFailedMachines return false at once. A failed stop also adds the
        /// name, so a machine can reach the list from either its start or its stop.
        /// </summary>
        private bool StopCollectingCDFOnMachine(RowCDFData row)
        {
            bool isSuccess = false;
            try
            {
                if (TelemetryService.UploadContext.CDFFailedMachines.Contains(row.name))
                {
                    return false;
                }
                if (row.isLocalMachine)
                {
                    isSuccess = StopCollectingCDFOnLocalMachine(row);
                }
                else
                {
                    isSuccess = StopCollectingCDFOnRemoteMachine(row);
                }
                Logging.Info(String.Format(isSuccess ? "CDF collection stop success on machine {0}" : "CDF collection stop failed on machine {0}", row.name));
                TelemetryService.UploadContext.journal.AddMessage(this.GetType().Name, isSuccess ? "CDF collection stop success on machine {0}" : "CDF collection stop failed on machine {0}", row.name);

            }
            catch (Exception ex)
            {
                isSuccess = false;
                TelemetryService.UploadContext.journal.AddMessage(this.GetType().Name, "CDF collection stop failed on machine: {0}", row.name);
                Logging.Error(String.Format("CDF collection stop failed on machine: {0} with exception: {1}", row.name, ex.Message), ex);
            }
            if (!isSuccess)
            {
                TelemetryService.UploadContext.CDFFailedMachines.Add(row.name);
            }
            return isSuccess;
        }

        private void popupErrorDialog()
        {
            // Called from background tasks, so the dialog and the page swap are marshalled to the
            // UI thread. The cast requires this control's parent to be a Grid.
            this.Dispatcher.Invoke(() =>
            {
                MessageBoxResult dlgReturn = MessageBox.Show("CDF trace collection error!", ScoutUtil.Properties.Resources.CaptionError, MessageBoxButton.OK, MessageBoxImage.Error);
                // Confirming the dialog replaces everything in the parent Grid with a new HomeUI,
                // which removes this control from view.
                if (dlgReturn == MessageBoxResult.OK)
                {
                    var grid = (Grid)this.Parent;
                    grid.Children.Clear();
                    grid.Children.Add(new HomeUI());                 
                }
            });
            
        }

        private void continueSuccessfully()
        {
            // Replaces the parent Grid's content with the completion page and passes the original
            // back page along.
            this.Dispatcher.Invoke(() =>
            {
                var grid = (Grid)this.Parent;
                grid.Children.Clear();
                grid.Children.Add(new CDFCompletePage(backPage));
            });          
        }
        #region Timer control

        /// <summary>
        /// Does nothing until startTime is set and after a stop begins, so the text keeps its
        /// initial "00:00:00" value until collection really starts.
        /// </summary>
        private void t_Tick(object sender, EventArgs e)
        {
            if (startTime == null || startTime == default(DateTime)) return;
            if (Stopped) return;

            TimeSpan ts = DateTime.Now - startTime;

            // Rebuilding from whole units drops the fractional seconds. The "c" format then prints
            // [d.]hh:mm:ss, so 1 h 2 min 3.7 s shows "01:02:03", and 1 day plus that time shows
            // "1.01:02:03".
            TimeSpan newTs = new TimeSpan(ts.Days, ts.Hours, ts.Minutes, ts.Seconds);

            TimerText = string.Format(ScoutUtil.Properties.Resources.StatusCdfProgress, newTs.ToString("c"));
        }

        #endregion

        #region ColtrolClikEvents

        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            GlobalContext.CurrentPage = ScoutPage.None;
            // The stop waits on tasks and PowerShell runs, so it goes to the thread pool to keep
            // the UI responsive.
            Task.Run(() =>
            {
                StopCDFCollecting();
            });
            // Disabling the button blocks repeat clicks; the Stopped flag also makes a second stop
            // return early.
            continue_button.IsEnabled = false;
        }

        #endregion


    }
}
