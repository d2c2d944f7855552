/*
 * Describes one external tool row for a WPF list: Status and SelectForUI notify bound controls on
 * every assignment, while ToolPath, LogType, Tool, Developer and DownloadLink are auto-properties
 * that never raise PropertyChanged.
 */
using System.ComponentModel;

namespace ScoutUtil.Models
{
    public class RowToolData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private string _status;
        private bool _selectForUI;

        /// <summary>
        /// Skips raising when nothing has subscribed, which avoids a NullReferenceException.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        /// <summary>
        /// Convenience overload that wraps the name in PropertyChangedEventArgs; the name must
        /// match a property exactly for bindings to refresh.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public string Status
        {
            get
            {
                return this._status;
            }

            set
            {
                this._status = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("Status"));
            }
        }

        public bool SelectForUI
        {
            get
            {
                return this._selectForUI;
            }

            set
            {
                this._selectForUI = value;
                this.OnPropertyChanged(new PropertyChangedEventArgs("SelectForUI"));
            }
        }

        public string ToolPath { get; set; }
        public string LogType { get; set; }
        public string Tool { get; set; }
        public string Developer { get; set; }
        public string DownloadLink { get; set; }
    }
}
