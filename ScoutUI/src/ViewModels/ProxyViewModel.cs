/*
 * Edits the upload proxy choice. The constructor reads the type, address and port from AppConfig,
 * and DoneCommand writes them back before calling OnDone.
 */
using System;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// The upload proxy choice: off, the default proxy, or a custom address and port. Done saves
    /// it in AppConfig, where ProxyUtil.LoadProxySetting reads it for the upload.
    /// </summary>
    internal class ProxyViewModel : BaseViewModel
    {
        private ProxyType _proxyType;
        private string _address;
        private string _port;

        /// <summary>
        /// Must be set before DoneCommand executes, because Done invokes it directly.
        /// </summary>
        public Action OnDone;

        public ProxyType ProxyType
        {
            get { return _proxyType; }
            set { _proxyType = value; OnPropertyChanged("ProxyType"); }
        }

        public string Address
        {
            get { return _address; }
            set { _address = value; OnPropertyChanged("Address"); }
        }

        public string Port
        {
            get { return _port; }
            set { _port = value; OnPropertyChanged("Port"); }
        }

        public DelegateCommand DoneCommand { get; private set; }

        public ProxyViewModel()
        {
            _proxyType = ProxyUtil.GetProxyType();
            // A missing key shows as an empty box.
            _address = AppConfig.getValue(ProxyUtil.proxyAddressKey, string.Empty);
            _port = AppConfig.getValue(ProxyUtil.proxyPortKey, string.Empty);
            DoneCommand = new DelegateCommand();
            DoneCommand.ExecuteAction = Done;
        }

        private void Done(object sender)
        {
            AppConfig.setValue(ProxyUtil.proxyTypeKey, ProxyType.ToString());
            // Address and port are saved only for customProxy; any other type leaves the stored
            // address and port as they were.
            if (ProxyType == ProxyType.customProxy)
            {
                // Values are trimmed, and a null becomes an empty string, so a cleared box stores
                // "".
                AppConfig.setValue(ProxyUtil.proxyAddressKey, Address?.Trim() ?? string.Empty);
                AppConfig.setValue(ProxyUtil.proxyPortKey, Port?.Trim() ?? string.Empty);
            }
            OnDone();
        }
    }
}
