using System;
using System.Net;

namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// The upload proxy the user chose in ScoutUI's proxy page, kept in AppConfig: off, the
    /// system's default proxy, or a custom address and port.
    /// </summary>
    public static class ProxyUtil
    {
        public const string proxyTypeKey = "proxyType";
        public const string proxyAddressKey = "proxyAddress";
        public const string proxyPortKey = "proxyPort";

        public static ProxyType GetProxyType()
        {
            ProxyType type;
            return Enum.TryParse(AppConfig.getValue(proxyTypeKey), out type) ? type : ProxyType.off;
        }

        /// <summary>
        /// Sets enabled to whether uploads go through a proxy. A custom proxy becomes the process's
        /// default web proxy, which HttpClient uses when its handler has UseProxy set.
        /// </summary>
        public static void LoadProxySetting(ref bool enabled)
        {
            ProxyType type = GetProxyType();
            enabled = type != ProxyType.off;
            if (type == ProxyType.customProxy)
            {
                string address = AppConfig.getValue(proxyAddressKey);
                int port = AppConfig.getIntValue(proxyPortKey, 80);
                if (string.IsNullOrEmpty(address))
                {
                    Logging.Error("Custom proxy is selected but no proxy address is saved; the default proxy is used.");
                    return;
                }
                WebRequest.DefaultWebProxy = new WebProxy(address, port);
            }
            Logging.Info("Proxy setting: " + type);
        }
    }
}
