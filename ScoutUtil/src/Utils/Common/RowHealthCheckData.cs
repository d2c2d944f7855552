/*
 * Holds one machine row of the health-check list as a bindable object. Each setter stores its
 * field and then raises PropertyChanged with the property's own name, so any view bound to that
 * name re-reads it. Identity joins name and type into a key for matching rows. The public fields
 * and auto-properties carry per-machine data without raising change notifications.
 */
using ScoutUtil.Utils.Schedule;
using System.ComponentModel;
using System.Windows.Media;
using static ScoutUtil.Utils.Common.WindowTextColor;

namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// A row in ScoutUI's health-check machine list. Properties with a backing field raise
    /// PropertyChanged under their exact names, so WPF bindings refresh.
    /// </summary>
    public class RowHealthCheckData : INotifyPropertyChanged
    {
        /// <summary>
        /// Null until a binding or other listener subscribes, which is why OnPropertyChanged checks
        /// it before raising.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _select;
        /// <summary>
        /// Rows start enabled, while every other flag starts false.
        /// </summary>
        private bool _enabled = true;
        private string _fix;
        private string _statusText;
        private bool _isFail;
        private string _statusImageSource;
        private bool _isChecking;
        private string _type;
        /// <summary>
        /// Starts as DefaultTextColor from the statically imported WindowTextColor, so a new row
        /// shows the normal text color before any status is set.
        /// </summary>
        private Brush _foregroundColor = DefaultTextColor;
        private bool _allowedToRemove;

        /// <summary>
        /// Plain fields, unlike the properties below, raise no PropertyChanged when assigned.
        /// </summary>
        public bool isLocalMachine = false;
        public string localAppDataPath;
        public string telemetryInstallLocation;
        public UploadSchedule schedule;

        /// <summary>
        /// Raising with no subscribers does nothing. The name carried in e must match the property
        /// name exactly, or bound views will not refresh.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Auto-properties such as this one raise no notification, so a bound view does not refresh
        /// when they change.
        /// </summary>
        public string name { get; set; }

        public string ListOfDDCs { get; set; }

        public bool IsManuallyAdded { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// One machine can be listed once per type, so name and type together identify a row.
        /// </summary>
        public string Identity
        {
            get
            {
                // A null name or type concatenates as empty, and lowering makes the key ignore
                // case: name "WS01" with type "Abc" gives "ws01|abc", the same key as "ws01" with
                // "ABC".
                return (name + "|" + type).ToLower();
            }
        }

        public bool select
        {
            get { return _select; }
            // Setters raise PropertyChanged even when the new value equals the old one.
            set { _select = value; OnPropertyChanged(new PropertyChangedEventArgs("select")); }
        }

        public bool enabled
        {
            get { return _enabled; }
            set { _enabled = value; OnPropertyChanged(new PropertyChangedEventArgs("enabled")); }
        }

        public string type
        {
            get { return _type; }
            set { _type = value; OnPropertyChanged(new PropertyChangedEventArgs("type")); }
        }

        public string statusText
        {
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(new PropertyChangedEventArgs("statusText")); }
        }

        public bool isFail
        {
            get { return _isFail; }
            set { _isFail = value; OnPropertyChanged(new PropertyChangedEventArgs("isFail")); }
        }

        public string fix
        {
            get { return _fix; }
            set { _fix = value; OnPropertyChanged(new PropertyChangedEventArgs("fix")); }
        }

        public Brush ForegroundColor
        {
            get { return _foregroundColor; }
            set { _foregroundColor = value; OnPropertyChanged(new PropertyChangedEventArgs("ForegroundColor")); }
        }

        public string StatusImageSource
        {
            get { return _statusImageSource; }
            set { _statusImageSource = value; OnPropertyChanged(new PropertyChangedEventArgs("StatusImageSource")); }
        }

        public bool IsChecking
        {
            get { return _isChecking; }
            set { _isChecking = value; OnPropertyChanged(new PropertyChangedEventArgs("IsChecking")); }
        }

        public bool AllowedToRemove
        {
            get { return _allowedToRemove; }
            set { _allowedToRemove = value; OnPropertyChanged(new PropertyChangedEventArgs("AllowedToRemove")); }
        }
    }
}
