/*
 * Holds the state of one machine row during data collection, for a WPF view to bind to, together
 * with what a run needs to track that machine. The notifying properties store their value and then
 * raise PropertyChanged under their own name. name, pvsSiteName, pvsSiteServerCount and type are
 * auto-properties and raise nothing. cancelToken and status are plain fields, so the view isn't
 * told when they change.
 */
using ScoutUtil.Utils.Schedule;
using System.ComponentModel;
using System.Threading;
using System.Windows.Media;

namespace ScoutUtil.Models
{
    /// <summary>
    /// inProgress is pinned to 0 and the rest follow as 1, 2 and 3; since 0 is the enum default, a
    /// new RowData's status field reads inProgress before anything assigns it.
    /// </summary>
    public enum CollectionStatus
    {
        inProgress = 0,
        done,
        cancelled,
        failed
    }

    public class RowData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _statusText;
        private string _action;
        /// <summary>
        /// Qualified in full here rather than imported statically; starts the row in the default
        /// text color.
        /// </summary>
        private Brush _foregroundColor = Utils.Common.WindowTextColor.DefaultTextColor;
        private string _statusImageSource;
        private bool _isCollecting;
        private string _nameUI;

        //local machine check for scheduled upload
        public bool isLocalMachine = false;

        //keep per server telemetry installation location
        public string telemetryInstallLocation;

        public string localAppDataPath;

        //store the detailed checks 
        public string selectedChecks;

        public string startRunningTime;

        /// <summary>
        /// Null until assigned, so calling Cancel on it before then throws a
        /// NullReferenceException.
        /// </summary>
        public CancellationTokenSource cancelToken;
        public CollectionStatus status;

        /// <summary>
        /// The null check lets a row that no view has subscribed to be updated without a
        /// NullReferenceException.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public string action
        {
            get
            {
                return _action;
            }

            set
            {
                _action = value;
                OnPropertyChanged(new PropertyChangedEventArgs("action"));
            }
        }

        public string statusText
        {
            get
            {
                return _statusText;
            }

            set
            {
                _statusText = value;
                OnPropertyChanged(new PropertyChangedEventArgs("statusText"));
            }
        }

        public Brush ForegroundColor
        {
            get
            {
                return _foregroundColor;
            }

            set
            {
                _foregroundColor = value;
                OnPropertyChanged(new PropertyChangedEventArgs("ForegroundColor"));
            }
        }

        public string StatusImageSource
        {
            get
            {
                return _statusImageSource;
            }

            set
            {
                _statusImageSource = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StatusImageSource"));
            }
        }

        public bool IsCollecting
        {
            get
            {
                return _isCollecting;
            }

            set
            {
                _isCollecting = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsCollecting"));
            }
        }

        public string name { get; set; }

        public string pvsSiteName { get; set; }

        public int pvsSiteServerCount { get; set; }

        public string nameUI
        {
            get
            {
                return _nameUI;
            }
            set
            {
                _nameUI = value;
                OnPropertyChanged(new PropertyChangedEventArgs("nameUI"));
            }
        }

        /// <summary>
        /// Unlike type in RowCDFData, this one raises no notification, so a change after binding
        /// isn't shown.
        /// </summary>
        public string type { get; set; }

        //property to give permission for scheduled upload trigger / schedule upload feature that ScoutUtility is running
        //in a LTSR environment or newer
        public UploadSchedule schedule;

    }
}
