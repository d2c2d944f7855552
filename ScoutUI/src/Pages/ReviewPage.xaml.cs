/*
 * Summarises the machines in UploadContext.SelectedMachines before the chosen flow starts, with
 * title, button, status and warning text picked by GlobalContext.SelectedFlowType. Continue sends
 * Reproduce to CDF tracing, after an optional check for a running trace session. It sends Collect
 * to data collection and Schedule to schedule settings, while Cancel restores the page passed to
 * the constructor. Each page switch replaces the content of the parent Grid, and the new page is
 * given this page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Management.Automation;
using ScoutUtil.Properties;
using System.Windows.Input;
using ScoutUtil.Utils;
using ScoutUtil.Models;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.UsageCollection;
using System.Linq;
using ScoutUI.DialogControls;
using ScoutUtil.Utils.Common;

namespace ScoutUI.Pages
{
    /// <summary>Interaction logic for ReviewPage.xaml</summary>
    public partial class ReviewPage : UserControl
    {
        private string _statusImageSrc, _warningImageSrc, _statusText, _warningText, _continueText, _titleText;

        /// <summary>
        /// Copy of the selected machines taken when the page is built; later changes to
        /// UploadContext.SelectedMachines do not appear here.
        /// </summary>
        public ObservableCollection<RowCDFData> data { get; set; }

        private UserControl backPage;

        /// <summary>
        /// These getters raise no change notification, so the backing fields are filled in the
        /// constructor before InitializeComponent.
        /// </summary>
        public string StatusImageSrc { get { return _statusImageSrc; } }
        public string WarningImageSrc { get { return _warningImageSrc; } }
        public string StatusText { get { return _statusText; } }
        public string WarningText { get { return _warningText; } }
        public string continueText { get { return _continueText; } }
        public string TitleText { get { return _titleText; } }

        /// <summary>Initializes a new instance of the <see cref="ReviewPage" /> class.</summary>
        /// <param name="page">The original UserControl</param>
        public ReviewPage(UserControl page)
        {
            this.DataContext = this;
            data = new ObservableCollection<RowCDFData>(UploadContext.SelectedMachines);

            _statusImageSrc = "../Images/Control/info.png";

            // Flow types other than these three leave every text field null; Schedule leaves the
            // warning image and text null.
            switch (GlobalContext.SelectedFlowType)
            {
                case FlowType.Reproduce:
                    _warningImageSrc = "../Images/Control/warning-nano-icon.png";
                    _warningText = ScoutUtil.Properties.Resources.PerformanceWarning;
                    _titleText = ScoutUtil.Properties.Resources.TitleReviewTrace;
                    _continueText = ScoutUtil.Properties.Resources.ButtonReviewTrace;
                    // More than 10 machines uses StatusReviewDisk, one machine the
                    // single-selection text, and any other count, including 0, the multi-machine
                    // text. For example, 11 machines gives StatusReviewDisk formatted with 11.
                    if (data.Count > 10)
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusReviewDisk, data.Count);
                    }
                    else if (data.Count == 1)
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusSingleSelection, data.Count);
                    }
                    else
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusMachineSelection, data.Count);
                    }

                    break;
                case FlowType.Collect:
                    _warningImageSrc = "../Images/Control/warning-nano-icon.png";
                    _warningText = ScoutUtil.Properties.Resources.PerformanceWarning;
                    _titleText = ScoutUtil.Properties.Resources.TitleReviewCollect;
                    _continueText = ScoutUtil.Properties.Resources.ButtonReviewCollect;
                    if (data.Count > 10)
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusReviewDisk, data.Count);
                    }
                    else if (data.Count == 1)
                    {
                        if (GlobalContext.IsPVSSiteCollection)
                        {
                            // A single PVS site row reports that site's server count instead of
                            // the machine count.
                            _statusText = string.Format(ScoutUtil.Properties.Resources.StatusPVSSiteSelection, data[0].pvsSiteServerCount);
                        }
                        else
                        {
                            _statusText = string.Format(ScoutUtil.Properties.Resources.StatusSingleSelection, data.Count);
                        }
                    }
                    else
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusMachineSelection, data.Count);
                    }

                    break;
                case FlowType.Schedule:
                    _titleText = ScoutUtil.Properties.Resources.TitleReviewSchedule;
                    _continueText = ScoutUtil.Properties.Resources.ButtonReviewSchedule;
                    // Schedule has no more-than-10 case, so any count above one uses the
                    // multi-machine text.
                    if (data.Count == 1)
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusSingleSelection, data.Count);
                    }
                    else
                    {
                        _statusText = string.Format(ScoutUtil.Properties.Resources.StatusMachineSelection, data.Count);
                    }

                    break;
            }

            InitializeComponent();
            this.backPage = page;
            this.Loaded += ReviewPage_Loaded;
        }

        /// <summary>
        /// Focus is set on Loaded rather than in the constructor, once the button is part of the
        /// displayed page.
        /// </summary>
        private void ReviewPage_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus(this.continue_button);
        }

        /// <summary>
        /// Runs logman -ets through PowerShell and keeps the lines containing
        /// CDFCONTROL_TRACE_SESSION, so any non-empty output means a session is running. Local
        /// machines run the script directly and others run it through Invoke-Command -ComputerName.
        /// Returns true at the first machine with a match, and false when none match or no machine
        /// is selected.
        /// </summary>
        private bool checkIfCDFControlRunning()
        {
            string cmd = "logman -ets | Where-Object { $_.IndexOf(\"CDFCONTROL_TRACE_SESSION\") -ge 0 }";

            // return true if any machine is running CdfControl trace session
            foreach (RowCDFData machine in UploadContext.SelectedMachines)
            {
                if (machine.isLocalMachine)
                {
                    string result = PSUtils.GetPSScriptOutput(cmd);
                    if (!string.IsNullOrEmpty(result))
                    {
                        return true;
                    }
                }
                else
                {
                    PSCommand psCommand = new PSCommand();
                    ScriptBlock scirptBlock = ScriptBlock.Create(cmd);
                    psCommand.AddCommand("Invoke-Command").AddParameter("ComputerName", machine.name).AddArgument(scirptBlock);
                    if (!string.IsNullOrEmpty(ScoutUtil.Utils.PSUtils.GetPSCommandOutput(psCommand)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private bool PromptContinueTraceDialog()
        {
            return PopupDialogWindow.ShowContinueTracingWarning(Window.GetWindow(this));
        }

        private void HandleReproduceFlow()
        {
            UsageCollectionContext.OnTraceReproduce(true);

            // All returns true for an empty selection, so no machines also takes this path. When
            // every machine is StoreFront, each is recorded in CDFFailedMachines and tracing is
            // skipped in favour of data collection.
            if (UploadContext.SelectedMachines.All(m => m.type.Equals("StoreFront")))
            {
                foreach (RowCDFData machine in UploadContext.SelectedMachines)
                {
                    UploadContext.CDFFailedMachines.Add(machine.name);
                }
                setParent(new DataCollectionUI(this));
                return;
            }

            HandleCDFControlCompatible();
        }


        private void HandleCDFControlCompatible()
        {
            // The && short-circuits, so the dialog appears only when a session is running;
            // declining it keeps this page open.
            if (checkIfCDFControlRunning() && PromptContinueTraceDialog() == false)
            {
                return;
            }

            setParent(new CDFProgress(this));
        }

        /// <summary>
        /// Flow types other than the three handled here make Continue do nothing.
        /// </summary>
        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            if (GlobalContext.SelectedFlowType == FlowType.Reproduce)
            {
                HandleReproduceFlow();
            }
            else if (GlobalContext.SelectedFlowType == FlowType.Collect)
            {
                setParent(new DataCollectionUI(this));
            }
            else if (GlobalContext.SelectedFlowType == FlowType.Schedule)
            {
                setParent(new ScheduleSetting(this));
            }
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            setParent(backPage);
        }

        /// <summary>
        /// Assumes this page is a direct child of a Grid; clearing the Grid removes this page
        /// before the next one is added.
        /// </summary>
        private void setParent(UserControl control)
        {
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(control);
        }
    }
}
