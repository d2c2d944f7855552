/*
 * Holds one row of a health-check review list, for a WPF view to bind to, and gathers broker hosts
 * for that row. Notifying properties keep their value in a private field and raise PropertyChanged
 * under their own name on each assignment. DetectDeploymentType reads ListOfDDCs, asks GetBroker
 * for each host name in it and appends every non-null result to brokerList, so ListOfDDCs has to
 * be set before it is called.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using static ScoutUtil.Utils.Common.Resource;
using static ScoutUtil.Utils.Common.WindowTextColor;
using static ScoutUtil.Utils.HealthCheck.HealthCheckContext;
using System;
using System.Security.Principal;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.Schedule;

namespace ScoutUtil.Models
{
    public class RowHealthCheckReviewData:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _select;
        private string _fix;
        private string _statusText;
        private string _selectedChecks;
        private bool _isFail;
        private Brush _foregroundColor = DefaultTextColor;
        private bool _isChecking;
        private string _type;
        private bool _allowedToRemove;

        /// <summary>
        /// readonly fixes only the reference: the list starts empty and DetectDeploymentType adds
        /// to it in place.
        /// </summary>
        internal readonly List<BrokerServiceHost> brokerList = [];
		//local machine check for scheduled upload
		public bool isLocalMachine = false;
		public string localAppDataPath;
		public string telemetryInstallLocation;


		/// <summary>
		/// The null check lets a row be updated before any view subscribes, without a
		/// NullReferenceException.
		/// </summary>
		public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        public string SelectedChecks
        {
            get
            {
                return _selectedChecks;
            }
            set
            {
                _selectedChecks = value;
                // Each name string must equal its property name exactly, or bound controls stop
                // refreshing without any error.
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedChecks"));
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
                OnPropertyChanged(new PropertyChangedEventArgs("select"));
            }
        }

        public string name { get; set; }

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
        /// Auto-property, so setting it doesn't notify the view.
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

        /// <summary>
        /// Auto-property with no notification; DetectDeploymentType reads it as host names
        /// separated by semicolons or spaces.
        /// </summary>
        public string ListOfDDCs { get; set; }

        /// <summary>
        /// A null or empty ListOfDDCs leaves brokerList untouched. The method doesn't clear
        /// brokerList first, so a second call appends a second set of results after the first.
        /// </summary>
        public void DetectDeploymentType()
        {
            if (!string.IsNullOrEmpty(ListOfDDCs))
            {
                // Split treats each of ';' and ' ' as a separator, so "ddc1; ddc2" gives "ddc1",
                // "" and "ddc2": the empty entry between the two separators is passed to GetBroker
                // too.
                string[] ddcHostnamesArray = ListOfDDCs.Split("; ".ToCharArray());

                foreach (string ddcHostname in ddcHostnamesArray)
                {
                    var tmpDdc = GetBroker(ddcHostname);
                    // Names for which GetBroker returns null are skipped, so brokerList can end up
                    // shorter than the name list, or empty.
                    if (tmpDdc != null) { brokerList.Add(tmpDdc); }
                }
            }
        }

		//property to give permission for scheduled upload trigger / schedule upload feature that ScoutUtility is running
		//in a LTSR environment or newer
		public UploadSchedule schedule;

	}
}
