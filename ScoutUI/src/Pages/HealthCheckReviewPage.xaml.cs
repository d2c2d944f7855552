/*
 * Summarises the machines chosen for a health check and starts or abandons the check. The
 * constructor snapshots the selected machines and fills the text and image fields that the XAML
 * binds to through DataContext = this; only then does it build the view. Continue records a UTC
 * start time and a telemetry count, then swaps the hosting Grid's content for the collection page;
 * cancel swaps back to the page it came from.
 */
using ScoutUtil.Models;
using ScoutUtil.Properties;
using ScoutUtil.Utils.HealthCheck;
using ScoutUtil.Utils.UsageCollection;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

namespace ScoutUI.Pages
{
    /// <summary>
    /// Interaction logic for HealthCheckReviewPage.xaml
    /// </summary>
    public partial class HealthCheckReviewPage : UserControl
    {
        private string _statusImageSrc;
        private string _warningImageSrc;
        private string _statusText;
        private string _warningText;
        private string _continueText;
        private string _titleText;
        private UserControl backPage;

        public ObservableCollection<RowHealthCheckReviewData> data { get; set; }

        public string StatusImageSrc 
        { 
            get
            {
                return _statusImageSrc;
            }
        }
        
        public String WarningImageSrc
        {
            get
            {
                return _warningImageSrc;
            }
        }

        public String StatusText 
        { 
            get
            {
                return _statusText;
            }
        }
        public String WarningText
        {
            get
            {
                return _warningText;
            }
        }
        public String continueText
        {
            get
            {
                return _continueText;
            }

        }

        public string TitleText 
        {
            get
            {
                return _titleText;
            }
        }
        public HealthCheckReviewPage(UserControl page)
        {
            // The properties below are get-only and raise no change notice, so every field is
            // filled before InitializeComponent and the bindings read final values.
            DataContext = this;

            // The collection copies the selection at this moment; later changes to
            // SelectedHealthCheckMachines do not reach data.
            data = new ObservableCollection<RowHealthCheckReviewData>(HealthCheckContext.SelectedHealthCheckMachines);

            _statusImageSrc = "../Images/Control/info.png";
            _warningImageSrc = "../Images/Control/warning-nano-icon.png";
            _warningText = ScoutUtil.Properties.Resources.CheckPerformanceWarning;
            _titleText = ScoutUtil.Properties.Resources.TitleReviewCheck;
            _continueText = ScoutUtil.Properties.Resources.ButtonReviewCheck;

            // Exactly one machine uses the singular message. Any other count, zero included, uses
            // the plural format; for example, 3 machines formats StatusMachineSelection with 3.
            if (data.Count==1)
            {
                _statusText =
               string.Format(ScoutUtil.Properties.Resources.StatusSingleSelection, data.Count);
            }
            else
            {
                _statusText =
               string.Format(ScoutUtil.Properties.Resources.StatusMachineSelection, data.Count);
            }
            
            InitializeComponent();
            this.backPage = page;
        }

        private void continue_button_Click(object sender, RoutedEventArgs e)
        {
            HealthCheckContext.HealthCheckStartTime = DateTime.UtcNow;
            // The count comes from the live selection, not from the data snapshot.
            TrackCheckMachinesStartData(HealthCheckContext.SelectedHealthCheckMachines.Count);
            setParent(new HealthCheckDataCollectionUI(this));
        }

        void TrackCheckMachinesStartData(int machineCount)
        {
            var item = EventMessage.CHECK_START_METRIC_EVENT;
            // The metric event is named check.machines.total and carries the machine count as its
            // value when TrackEvent sends it.
            item.PropertyName = "check.machines.total";
            item.PropertyValue = machineCount;
            AzureTelemetryClient.GetInstance().TrackEvent(item);
        }

        private void cancel_button_Click(object sender, RoutedEventArgs e)
        {
            setParent(backPage);
        }

        private void setParent(UserControl control)
        {
            // Requires the page to be a direct child of a Grid; clearing that Grid removes this
            // page from the tree.
            Grid parent = (Grid)this.Parent;
            parent.Children.Clear();
            parent.Children.Add(control);
        }
    }
}
