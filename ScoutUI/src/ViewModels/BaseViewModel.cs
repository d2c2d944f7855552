using System.ComponentModel;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Raises PropertyChanged for the view models' bound properties.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
