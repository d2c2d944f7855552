/*
 * Holds the state of one machine row in a trace-collection list, for a WPF view to bind to. Each
 * notifying property stores its value in a private field and then calls OnPropertyChanged with its
 * own name, so a bound control refreshes on every assignment, even when the value is unchanged.
 * Auto-properties and public fields raise nothing, so changes to them after binding don't reach
 * the view on their own.
 */
using ScoutUtil.Utils.Schedule;
using System.ComponentModel;
using System.Windows.Media;
using static ScoutUtil.Utils.Common.WindowTextColor;

namespace ScoutUtil.Models
{
    public class RowCDFData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public field rather than property, so a WPF binding can't observe it and setting it
        /// raises no notification.
        /// </summary>
        public bool telemetryVersionWarn = false;
        private bool _select;
        private string _fix;
        private string _statusText;
        private bool _isFail;
        private string _statusImageSource;
        private string _statusImageSettings;
        private bool _isChecking;
        private string _nameUI;
        private string _type;
        /// <summary>
        /// Starts as DefaultTextColor, so a row shows the standard text color until a caller
        /// assigns another brush.
        /// </summary>
        private Brush _foregroundColor = DefaultTextColor;
        private bool _allowedToRemove;

		//local machine check for scheduled upload
		public bool isLocalMachine = false;
        public string localAppDataPath;

        /// <summary>
        /// A plain field kept per row, like localAppDataPath; as a field it can't serve as a
        /// binding source and changing it notifies nothing.
        /// </summary>
        public string telemetryInstallLocation;

		/// <summary>
		/// Raises PropertyChanged with this row as sender; the null check lets a row that no view
		/// has subscribed to yet be updated without a NullReferenceException.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public bool select
        {
            get
            {
                return _select;
            }
            set
            {
                _select = value;
                // The string must match the property name exactly, because the view finds bindings
                // by it; a mismatch leaves the control stale without any error.
                OnPropertyChanged(new PropertyChangedEventArgs("select"));
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it raises no PropertyChanged, unlike nameUI below.
        /// </summary>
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

        public string type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
                OnPropertyChanged(new PropertyChangedEventArgs("type"));
            }
        }

        public bool isFail
        {
            get
            {
                return _isFail;
            }
            set
            {
                _isFail = value;
                OnPropertyChanged(new PropertyChangedEventArgs("isFail"));
            }
        }

        public string fix
        {
            get
            {
                return _fix;
            }
            set
            {
                _fix = value;
                OnPropertyChanged(new PropertyChangedEventArgs("fix"));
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

        public string StatusImageSettings
        {
            get
            {
                return _statusImageSettings;
            }

            set
            {
                _statusImageSettings = value;
                OnPropertyChanged(new PropertyChangedEventArgs("StatusImageSettings"));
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

        public bool IsChecking
        {
            get
            {
                return _isChecking;
            }

            set
            {
                _isChecking = value;
                OnPropertyChanged(new PropertyChangedEventArgs("IsChecking"));
            }
        }

        //Is this entry manually added, do not perform check unless user click checking
        public bool IsManuallyAdded { get; set; }

        /// <summary>
        /// Auto-property, so marking a row deleted doesn't notify the view by itself.
        /// </summary>
        public bool IsDeleted { get; set; }

        public bool AllowedToRemove
        {
            get
            {
                return _allowedToRemove;
            }

            set
            {
                _allowedToRemove = value;
                OnPropertyChanged(new PropertyChangedEventArgs("AllowedToRemove"));
            }
        }

		//property to give permission for scheduled upload trigger / schedule upload feature that ScoutUtility is running
		//in a LTSR environment or newer
		public UploadSchedule schedule;

	}



}
