/*
 * Works out which WebProxy, if any, the agent should use to reach a URL, and returns null to mean
 * no proxy. ReadCDNProxyInformation takes the download link from the JSON UpgradeInfo registry
 * value and passes it to ReadProxyInformation. ReadProxyInformation asks ReadProxyConfig for the
 * policy setting first and the registry setting second. A setting ending in .pac is evaluated
 * through WinHTTP for the destination URL, and any other setting is parsed as host:port. Each
 * helper catches its own exceptions, logs them to the trace and the event log, and returns null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.Accessors;
using VdaUpdateServiceTraceModule = Obrotro.Diagnostics.Tracing.TraceModule<Obrotro.UpdateServices.UpdateAgent.VdaUpdateServiceTraceModuleInstaller>;

namespace Obrotro.UpdateServices.UpdateAgent
{
    public static class Proxy
    {
        /// <summary>
        /// Tells ReadProxyConfig where to read the raw proxy string from.
        /// </summary>
        public enum ProxyConfigurationSource
        {
            [EnumMember]
            Policy,
            [EnumMember]
            Registry,
            
        }
        /// <summary>
        /// Reads the Agent Proxy Information for the Destination Url CDN Endpoint taken from registry/policy . Returns null if information is not available
        /// </summary>
        /// <returns></returns>
        public static WebProxy ReadCDNProxyInformation()
        {
            // Get the Proxy
            CustomLogger.TraceInfo("ReadCDNProxyInformation: Entry");

            // GetCDNEndpoint returns null both when the registry value is empty and when reading
            // or parsing it throws, so every failure ends in the null check below.
            string cdnEndpoint = GetCDNEndpoint();

            // If the destination Url is null or empty return null
            if (string.IsNullOrEmpty(cdnEndpoint))
            {
                // ErrorCDNEndpointEmpty is recorded in addition to any error GetCDNEndpoint has
                // already logged.
                CustomLogger.TraceInfo("ReadCDNProxyInformation: CDNEndpoint is null/Empty. Returning null i.e empty webproxy");
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorCDNEndpointEmpty);
                return null;
            }
            return ReadProxyInformation(cdnEndpoint);
        }

        private static string GetCDNEndpoint()
        {
            string cdnEndpoint = null;
            CustomLogger.TraceInfo("GetCDNEndpoint:Entry");
            try
            {
                // UpgradeInfo is stored as a JSON string. The string.Empty default sends a missing
                // value to the else branch instead of the deserializer.
                string upgradeInfoString = VersionHelper.GetRegistryKeyValue<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\UpdateServices\\UpdateAgent\\InstallManager", "UpgradeInfo", string.Empty);
                if (!string.IsNullOrEmpty(upgradeInfoString))
                {
                    // JSON text of null deserializes to a null object, so reading DownloadLink
                    // throws and the catch leaves cdnEndpoint null.
                    var upgradeInfo =  Newtonsoft.Json.JsonConvert.DeserializeObject<Model.UpgradeInfo>(upgradeInfoString);
                    cdnEndpoint = upgradeInfo.DownloadLink;
                    CustomLogger.TraceInfo("GetCDNEndpoint: CDN Endpoint from registry " + cdnEndpoint);

                }
                else
                {
                    CustomLogger.TraceError("GetCDNEndpoint: Attempt to read InstallManager.UpgradeInfo from registry returned null.");
                }
            }
            catch (Exception ex)
            {
                var error = "GetCDNEndpoint: Exception Occured in getting CDN Endpoint from Registry - Message" + ex.Message +
                            " Stack Trace " + ex.StackTrace;
                CustomLogger.TraceError(error);
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorCDNEndpointRegistry, error);
            }
            return cdnEndpoint;
        }


        /// <summary>
        /// Reads the Agent Proxy Information for the Destination Url taken from registry/policy . Returns null if information is not available
        /// </summary>
        /// <returns></returns>
        public static WebProxy ReadProxyInformation(string destionationUrl)
        {
            // Get the Proxy
            CustomLogger.TraceInfo("ReadProxyInformation: Entry");
            string error = null;
            // If the destination Url is null or empty return null
            if (string.IsNullOrEmpty(destionationUrl))
            {
                CustomLogger.TraceInfo("ReadProxyInformation: destinationUrl is null/Empty. Returning null i.e empty webproxy");
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorDestinationUrlEmpty);
                return null;
            }

            // Destination Url is not null. Proceed to Read Proxy Config
            CustomLogger.TraceInfo("ReadProxyInformation: Destionation URL is " + destionationUrl);
            WebProxy proxy = null;

            try
            {
                // Read from Policy First
                proxy = ReadProxyConfig(ProxyConfigurationSource.Policy, destionationUrl);
                // If proxy is null read it from registry
                if (proxy == null)
                {
                    proxy = ReadProxyConfig(ProxyConfigurationSource.Registry, destionationUrl);
                }
            }
            catch (Exception ex)
            {
                error = "ReadProxyInformation: Exception occurred while trying to read proxy Info - Message:" + ex.Message +
                        " Stack Trace:" + ex.StackTrace;
                CustomLogger.TraceError(error);
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorReadingProxyInformation, error);
            }

            return proxy;
        }

        /// <summary>
        /// Fetches the raw setting from the chosen source and logs it as an informational event. It
        /// then trims the setting and picks the PAC or host:port parser by its suffix.
        /// </summary>
        private static WebProxy ReadProxyConfig(Proxy.ProxyConfigurationSource location, string destionationUrl)
        {
            // Read Proxy from Policy Settings
            CustomLogger.TraceInfo("ReadProxyConfig:Entry. Proxy Configuration Source is "+location.ToString()+" Destination Url is "+ destionationUrl);
            string proxySetting = null;
            string msg = null;
            // Read from the Policy Source
            try
            {
                if (location == Proxy.ProxyConfigurationSource.Policy)
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Attempting to Read Policy from Proxy Confirguration Source: Policy");
                    // Reads the VdaUpgradeProxy setting through the group policy accessors, with
                    // the FromCMV lock setting and the ServerOnly cache setting.
                    proxySetting = new Ica.AgentParametersAccessors(LockSetting.FromCMV, CacheSetting.ServerOnly).VdaUpgradeProxy;
                    msg = "ReadProxyConfig: Source of Proxy: Policy. ProxySettings Obtained: " + proxySetting;
                }
                // If the Policy could not be read from Policy , Read from Registry
                else if (location == Proxy.ProxyConfigurationSource.Registry)
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Attempting to Read Policy from Proxy Confirguration Source: Registry");
                    // A missing value yields string.Empty, which the IsNullOrEmpty check below
                    // treats as no proxy.
                    proxySetting = VersionHelper.GetRegistryKeyValue<string>("HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\VirtualDesktopAgent", "ProxySettings", string.Empty);
                    msg = "ReadProxyConfig: Source of Proxy: Registry. ProxySettings Obtained: " + proxySetting;
                }

                // The raw setting is logged before it is checked, so an empty value still produces
                // this event.
                CustomLogger.EventLogManager.DetectedInfo(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ProxyInformation, msg);
                // If the proxy setting is not null
                if (!string.IsNullOrEmpty(proxySetting))
                {
                    // Call the function which will trim and create webproxy
                    proxySetting = proxySetting.Trim();
                    CustomLogger.TraceInfo("ReadProxyConfig:Proxy Settings returned from Registry " + proxySetting);

                    if (proxySetting.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ReadProxyConfigViaPac(proxySetting, destionationUrl);
                    }
                    else
                    {
                        return ReadProxyConfigAsHostPort(proxySetting);
                    }
                }
                else
                {
                    CustomLogger.TraceInfo("ReadProxyConfig: Proxy is not set returning null");
                }
            }
            catch (Exception ex)
            {
                var error = "ReadProxyConfig:Exception occurred while trying to read proxy setting from registry - Message:" + ex.Message +
                            " Stack Trace:" + ex.StackTrace;
                CustomLogger.TraceError(error);
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorReadingProxySettings, error);
            }
            return null;
        }

        /// <summary>
        /// Parses a plain host:port string. Null and PAC paths are rejected at once, because
        /// ReadProxyConfigViaPac handles PAC paths.
        /// </summary>
        private static WebProxy ReadProxyConfigAsHostPort(string proxySettings)
        {
            string error = null;
            CustomLogger.TraceInfo("ReadProxyConfigAsHostPort:Entry");
            // If null return null
            if(proxySettings == null || proxySettings.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            try
            {
                // If contains http:// or https://, remove it before parsing
                if (proxySettings.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) || proxySettings.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
                {
                    proxySettings = proxySettings.Substring(proxySettings.IndexOf("://",StringComparison.InvariantCultureIgnoreCase) + 3);
                    CustomLogger.TraceInfo("ReadProxyConfigAsHostPort: Detected http/https protocol prefix in proxy settings, truncated to " + proxySettings);
                }
                else if (proxySettings.StartsWith("socks5://", StringComparison.InvariantCultureIgnoreCase))
	            {
                    CustomLogger.TraceWarn("ReadProxyConfigAsHostPort: Detected unsupported socks5 protocol prefix in proxy settings, ignoring. Returning null/Empty proxy");
                    CustomLogger.EventLogManager.DetectedWarning(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.WarningSocks5ProtocolPrefix);
                    return null;
	            }

                // Split the proxySettings using the delimeter ":"
                string[] proxyTokens = proxySettings.Split(new char[] { ':' });

                // If we do not have exactly 2 tokens , we cannot parse the proxy info
                if (proxyTokens.Length != 2)
                {
                    // Any colon count other than one lands here. proxy alone gives one token, and
                    // an IPv6 address or user:pass@host:port gives three or more.
                    CustomLogger.TraceWarn("ReadProxyConfigAsHostPort: Registry key not in host:port format, ignoring. Returning null/Empty proxy");
                    CustomLogger.EventLogManager.DetectedWarning(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.WarningInvalidProxyAddressFormat);
                    return null;
                }

                // Read the Host and Port
                string host = proxyTokens[0];
                string port = proxyTokens[1];
                error = "ReadProxyConfigAsHostPort. Host:" + host + " Port:" + port;
                CustomLogger.TraceInfo(error);
                CustomLogger.EventLogManager.DetectedInfo(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.InformationHostPortNumberInformation, error);
                // A port that is not an invariant-culture integer, such as 8080/ or one too large
                // for an int, throws here. The catch reports that as a parsing error and the
                // method returns null.
                return new WebProxy(host, int.Parse(port,CultureInfo.InvariantCulture));

            }
            catch (Exception ex)
            {
               error = "ReadProxyConfigAsHostPort: Exception occurred while trying to parse proxy config as Host:Port - Message " + ex.Message +
                            " Stack Trace " + ex.StackTrace;
                CustomLogger.TraceError(error);
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorHostPortParsing, error);
            }
            return null;
        }

        /// <summary>
        /// Evaluates the PAC file for destinationUrl through WinHTTP, turns the first proxy it
        /// names into a WebProxy and copies the bypass list. The three IntPtr locals start at
        /// IntPtr.Zero so the finally block can tell what was obtained.
        /// </summary>
        private static WebProxy ReadProxyConfigViaPac(string proxySettings, string destinationUrl)
        {
            string error = null;
            CustomLogger.TraceInfo("ReadProxyConfigViaPac:Entry. Destination URL is " + destinationUrl);
            // If null return null
            if (proxySettings == null || !proxySettings.EndsWith(".pac", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            IntPtr proxySession = IntPtr.Zero;
            IntPtr proxyPtr = IntPtr.Zero;
            IntPtr proxyBypassPtr = IntPtr.Zero;

            try
            {
                // The session uses the NoProxy access type and the agent string VUA, and here it
                // serves only the PAC query below.
                proxySession = WinHttp.WinHttpOpen("VUA", WinHttp.AccessType.NoProxy, null, null, 0);
                if (proxySession == IntPtr.Zero)
                {
                    // The last Win32 error is cast to WinHttp.ErrorCodes, so the log shows the
                    // enum name where one matches and the number otherwise.
                    error = string.Format("ReadProxyConfigViaPac: WinHttpOpen failed with error {0}. Returning null/Empty Proxy.",
                                            (WinHttp.ErrorCodes)Marshal.GetLastWin32Error());
                    VdaUpdateServiceTraceModule.TraceError(error);
                    CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorWinHttpOpenFailed, error);
                    return null;
                }

                WinHttp.WINHTTP_AUTOPROXY_OPTIONS opts = new WinHttp.WINHTTP_AUTOPROXY_OPTIONS();
                // AutoProxyConfigUrl tells WinHTTP to fetch the PAC script from AutoConfigUrl
                // rather than discover one.
                opts.Flags = WinHttp.AutoProxyFlags.AutoProxyConfigUrl;
                opts.AutoConfigUrl = proxySettings;

                CustomLogger.TraceInfo("ReadProxyConfigViaPac: Calling WinHttpGetProxyForUrl for URL " + destinationUrl);
                WinHttp.WINHTTP_PROXY_INFO info;
                if (!WinHttp.WinHttpGetProxyForUrl(proxySession, destinationUrl, ref opts, out info))
                {
                    error = string.Format("ReadProxyConfigViaPac: WinHttpGetProxyForUrl failed with error {0}.  Returning null/Empty Proxy.",
                                          (WinHttp.ErrorCodes)Marshal.GetLastWin32Error());
                    VdaUpdateServiceTraceModule.TraceError(error);
                    CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorWinHttpGetProxyForUrlFailed, error);
                    return null;
                }

                // The strings in info are copied to these locals, so the finally block frees them
                // on every later path, including returns and exceptions.
                proxyPtr = info.Proxy;
                proxyBypassPtr = info.ProxyBypass;

                // proxyStr should be in format "host:port", e.g. "testproxy1:8080"
                string proxyStr = Marshal.PtrToStringUni(info.Proxy);
                // A null Proxy string means the script answered DIRECT, so the agent connects
                // without a proxy.
                if (proxyStr == null)
                {
                    CustomLogger.TraceInfo("ReadProxyConfigViaPac: PAC file query returned \"DIRECT\", indicating no proxy to be used");
                    CustomLogger.EventLogManager.DetectedInfo(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.InformationPacQueryReturnedDirectNoProxy);
                    return null;
                }
                // The result may list several proxies, and only the first is used. For example,
                // p1:8080;p2:3128 gives p1:8080, then the tokens p1 and 8080. A result without a
                // port leaves one token, so proxyTokens[1] throws and the catch returns null.
                string[] proxyTokens = Regex.Split(proxyStr, @";|\s")[0].Split(new char[] { ':' });
                WebProxy webProxy = new WebProxy(proxyTokens[0], int.Parse(proxyTokens[1],CultureInfo.InvariantCulture));

                string proxyBypassStr = Marshal.PtrToStringUni(info.ProxyBypass);
                // Only the exact string <local> sets BypassProxyOnLocal. Anything else non-empty
                // is split on semicolons and whitespace into BypassList entries, which WebProxy
                // treats as regular expressions.
                if (proxyBypassStr == "<local>")
                {
                    webProxy.BypassProxyOnLocal = true;
                }
                else if (!string.IsNullOrEmpty(proxyBypassStr))
                {
                    webProxy.BypassList = Regex.Split(proxyBypassStr, @";|\s");
                }

                // error carries the success message here, because the variable is reused for
                // whichever message this method logs.
                error = string.Format("ReadProxyConfigViaPac: Proxy Server is {0}", webProxy.Address);
                VdaUpdateServiceTraceModule.TraceInformation(error);
                CustomLogger.EventLogManager.DetectedInfo(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.PacQueryReturnedProxyServerInformation, error);
                return webProxy;

            }
            catch (Exception ex)
            {
                error = "ReadProxyConfigViaPac: Exception occurred while trying to read proxy setting via PAC - Message:" + ex.Message +
                    " Stack Trace:" + ex.StackTrace;
                CustomLogger.TraceError(error);
                CustomLogger.EventLogManager.DetectedError(UpdateAgentConstants.UpdateAgentServiceAppID, EventIds.ErrorReadingProxySettingsViaPac, error);
            }
            finally
            {
                // Runs after every return above. FreeHGlobal does nothing for IntPtr.Zero, so the
                // frees need no check when info was never filled.
                if (proxySession != IntPtr.Zero)
                {
                    WinHttp.WinHttpCloseHandle(proxySession);
                }
                Marshal.FreeHGlobal(proxyPtr);
                Marshal.FreeHGlobal(proxyBypassPtr);
            }
            // Reached only after an exception, since every path through the try returns.
            return null;
        }
    }
}
