/*
 * Checks, wakes and collects logs from a Linux VDA's telemetry service. A machine counts as up
 * when its HTTP endpoint answers a WSDL request with status 200. If it doesn't, the code makes a
 * TCP connect to the configured wake-up port and polls the service port until it answers or the
 * retry budget runs out. The row-based checks fill status and fix text from resources when they
 * fail. lvdaCollect calls the service over WCF to run the collect script on the VDA, fetches the
 * result bytes and writes them to a timestamped bundle in the temp folder.
 */
using ScoutUtil.lvdaService;
using ScoutUtil.Models;
using ScoutUtil.Properties;
using ScoutUtil.Utils.Common;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.ServiceModel;
using System.Threading;

namespace ScoutUtil.Utils
{
    public static class LinuxVdaUtil
    {
        /// <summary>
        /// Retry budget shared by both polling loops. lvdaCollect waits up to 15 times for 3
        /// seconds; VerifyStatus waits up to 16 times for 2 seconds.
        /// </summary>
        private static readonly int LVDA_TELEMETRY_DETECT_TIMEOUT = 15;

        /// <summary>
        /// Built fresh on every read from the prefix, the UTC time as yyyy-MM-dd-HHmmss and a
        /// .tar.bz2 extension, placed in the user's temp folder. A hyphen and the site name are
        /// added only when the site name isn't blank.
        /// </summary>
        public static string DefaultBundleName
        {
            get
            {
                string bundleNamePrefix = "Scout3-LVDA-";
                string currentTime = DateTime.UtcNow.ToString("yyyy-MM-dd-HHmmss");
                string siteName = TelemetryService.EnvironmentDetector.GetSiteName();
                string bundleName = string.Format("{0}{1}{2}.tar.bz2", bundleNamePrefix, currentTime, string.IsNullOrWhiteSpace(siteName) ? "" : "-" + siteName);
                return Path.Combine(Path.GetTempPath(), bundleName);
            }
        }

        #region " VDA telemetry service related methods"

        /// <summary>
        /// Requests the service's WSDL over plain HTTP, and only a 200 response counts as started.
        /// HttpWebRequest throws WebException for refused connections and error statuses. That case
        /// is logged at info level as the ordinary "not running" outcome, so every failure path
        /// returns false.
        /// </summary>
        public static bool isServiceStarted(string fqdn, int servicePort)
        {
            Logging.Info("isServiceStarted() - Start");
            try
            {
                var request = WebRequest.Create(string.Format("http://{0}:{1}/telemetryService?wsdl", fqdn, servicePort));
                using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if(response != null && response.StatusCode == HttpStatusCode.OK)
                    {
                        Logging.Info("isServiceStarted() - End[True]");
                        return true;
                    }
                }
            }
            catch (System.Net.WebException webEx)
            {
                Logging.Info("Getting linux vda telemetry service status: " + webEx.Message);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception caught in getting linux vda telemetry service status: " + ex.Message, ex);
            }
            Logging.Info("isServiceStarted() - End[False]");
            return false;
        }


        /// <summary>
        /// statusText and fix are written only when the check fails; on success the caller's values
        /// stay untouched. The fix text uses the wake-up port for both of its placeholders.
        /// </summary>
        public static bool IsSystemdPortListen(RowCDFData row, ref string statusText, ref String fix)
        {
            Logging.Info("IsSystemdPortListen() - Start");

            if(VerifyStatus(row))
            {
                Logging.Info("IsSystemdPortListen() - Systemd Port is listening.");
                return true;
            }


            statusText = Resources.RowStatusSystemdPort;
            fix = string.Format(Resources.RowFixSystemdPort, AppConfig.LinuxVDATelemetryWakeupPort, AppConfig.LinuxVDATelemetryWakeupPort);

            Logging.Info("IsSystemdPortListen() - End(false).");
            return false;
        }

        /// <summary>
        /// Returns true at once if the service already answers. Otherwise it resolves the host name
        /// and tries a TCP connect to the wake-up port on each address in turn. The first connect
        /// that succeeds is enough: true is returned even if the polling that follows times out. A
        /// DNS failure, or no address accepting the connect, gives false.
        /// </summary>
        public static bool VerifyStatus(RowCDFData row)
        {
            Logging.Info("VerifyStatus() - Start");
            
            if(isServiceStarted(row.name, AppConfig.LinuxVDATelemetryServicePort))
            {
                Logging.Info("VerifyStatus() - Telemetry Service already started, no need to check Systemd port.");
                return true;
            }
            

            IPAddress[] addresses = null;
            try
            {
                addresses = Dns.GetHostAddresses(row.name);
            }
            catch (Exception ex)
            {
                Logging.Error("VerifyStatus() - Exception caught in getting machine ip address: " + ex.Message);
                return false;
            }

            // The socket is IPv4 only. Connecting to an IPv6 address throws, and the catch then
            // moves on to the remaining addresses.
            foreach (IPAddress ip in addresses)
            {
                try
                {
                    System.Net.Sockets.Socket soc = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    soc.Connect(ip, AppConfig.LinuxVDATelemetryWakeupPort);
                    if (soc.Connected)
                    {
                        soc.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        soc.Close();
                        Logging.Info("VerifyStatus() - The Linux VDA telemetry socket is accessible");

                        // wait for service to start (or not), if the socket is successfully connected
                        var retry = 0;
                        while (!LinuxVdaUtil.isServiceStarted(row.name, AppConfig.LinuxVDATelemetryServicePort))
                        {
                            Logging.Info("VerifyStatus() - Sleep 2 seconds.");
                            Thread.Sleep(2000);
                            retry++;
                            if (retry > LVDA_TELEMETRY_DETECT_TIMEOUT)
                            {
                                Logging.Info("VerifyStatus() - start service timed out.");
                                break;
                            }
                        }

                        Logging.Info("VerifyStatus() - End(true).");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Error("VerifyStatus() - Exception caught in starting linux vda telemetry service: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Needs both VerifyStatus and a fresh WSDL check, because VerifyStatus also succeeds when
        /// only the wake-up port accepted. The second check is the one that catches a service that
        /// never came up.
        /// </summary>
        public static bool IsTelemetryServiceStart(RowCDFData row, ref string statusText, ref String fix)
        {
            Logging.Info("IsTelemetryServiceStart() - Begin to check IsTelemetryServiceStart");

            if (VerifyStatus(row) && LinuxVdaUtil.isServiceStarted(row.name, AppConfig.LinuxVDATelemetryServicePort))
            {
                Logging.Info("IsTelemetryServiceStart() - End(true)");
                return true;
            }

            Logging.Info("IsTelemetryServiceStart() - Linux VDA telemetry service has failed to start.");
            statusText = Resources.RowStatusLinuxTelemetryService;
            fix = string.Format(Resources.RowFixLinuxTelemetryService, AppConfig.LinuxVDATelemetryServicePort);
            Logging.Info("IsTelemetryServiceStart() - End(false)");

            return false;
        }
        #endregion


        /// <summary>
        /// Same connect loop as VerifyStatus, but with no polling. It stops at the first address
        /// that accepts and logs per-address failures only at debug level, so callers must poll the
        /// service port themselves afterwards.
        /// </summary>
        private static void activateService(string fqdn, int systemdPort)
        {
            Logging.Info("activateService() - Start");
            IPAddress[] addresses = null;
            try
            {
                addresses = Dns.GetHostAddresses(fqdn);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception caught in getting machine ip address: " + ex.Message);
                return;
            }

            foreach (IPAddress ip in addresses)
            {
                try
                {
                    System.Net.Sockets.Socket soc = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                    Logging.Debug("Starting telemetry service on " + ip + ":" + systemdPort);
                    soc.Connect(ip, systemdPort);
                    if (soc.Connected)
                    {
                        soc.Shutdown(System.Net.Sockets.SocketShutdown.Both);
                        soc.Close();
                        Logging.Info("Started Linux VDA telemetry service");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logging.Debug("Exception caught in starting linux vda telemetry service: " + ex.Message);
                }
            }
            Logging.Info("activateService() - End");
        }


        /// <summary>
        /// Returns true only if four steps all succeed: the service is reachable (waking it if
        /// needed), the collect script call returns non-null, a non-null payload comes back, and
        /// the file write completes. Any exception gives false.
        /// </summary>
        public static bool lvdaCollect(string fqdn, int systemdPort, int servicePort)
        {
            Logging.Info("lvdaCollect() - Start");

            try
            {
                bool isServiceStart = LinuxVdaUtil.isServiceStarted(fqdn, servicePort);
                if (!isServiceStart)
                {
                    Logging.Info("Service needs to be started.");

                    LinuxVdaUtil.activateService(fqdn, systemdPort);
                    // timeout is tested before it is decremented, so there are at most 15 checks
                    // after 3-second sleeps, about 45 seconds in total.
                    int timeout = LVDA_TELEMETRY_DETECT_TIMEOUT;
                    while (!isServiceStart && timeout-- > 0)
                    {
                        Logging.Info("Waiting for 3 seconds.");
                        Thread.Sleep(3000);
                        isServiceStart = LinuxVdaUtil.isServiceStarted(fqdn, servicePort);
                    }
                }
                if (!isServiceStart)
                {
                    Logging.Info("Failed to start service.");
                    return false;
                }

                // The SOAP endpoint uses the same host and port as the WSDL probe, without the
                // ?wsdl query. The named endpoint configuration comes from the application's WCF
                // client configuration.
                string serviceUri = string.Format("http://{0}:{1}/telemetryService", fqdn, servicePort);
                string serviceSocket = string.Format("{0}:{1}", fqdn, servicePort);
                var address = new EndpointAddress(new Uri(serviceUri));
                Logging.Info("Start Linux VDA log collection from " + serviceSocket);
                var client = new TelemetryServiceClient("TelemetryServiceImplPort", address);

                Logging.Info("Run Linux VDA log collection...");
                // The local machine's FQDN is passed as the argument to the remote collect script.
                string destMachine = CommonUtil.getLocalMachineFQDN();
                string collectResult = client.invokeXDCollectScript(destMachine);
                if (collectResult == null)
                {
                    Logging.Error("Failed to invoke xdcollect script for " + serviceSocket);
                    return false;
                }
                Logging.Info("Collect " + serviceSocket + " result: " + collectResult);

                // The payload is fetched in a second call after the script result has arrived, and
                // a null payload counts as failure.
                byte[] uploadLog = client.getXDCollectResult();
                if (uploadLog == null)
                {
                    Logging.Info("Received no collection logs from Linux VDA  " + fqdn);
                    return false;
                }
                Logging.Info("Received collection logs from Linux VDA " + fqdn + " with bytes: " + uploadLog.Length);


                //Log size isn't that large, so we can copy stream directly 
                using (var to = new MemoryStream())
                {
                    using (var gZipStream = new GZipStream(to, CompressionMode.Compress, true))
                    {
                        gZipStream.Write(uploadLog, 0, uploadLog.Length);
                    }
                }

                // FileMode.Create overwrites any existing file at the bundle path.
                using (FileStream fs = new FileStream(LinuxVdaUtil.DefaultBundleName, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(uploadLog, 0, uploadLog.Length);
                }
                Logging.Info("Log has been stored under " + LinuxVdaUtil.DefaultBundleName);
            }
            catch (Exception ex)
            {
                // Two known WCF message substrings, for message-size quota and reply timeout, lead
                // to advice to take the log from the VDA by hand. Any other exception is logged
                // with its stack trace and with any inner exception.
                if (ex.Message.Contains("The maximum message size quota for incoming messages"))
                {
                    Logging.Error("The log is too big to upload, manual uploading is recommended, the log is saved under /tmp/xdlcollect/ in Linux VDA machine.");
                    return false;
                }
                else if (ex.Message.Contains("The request channel timed out while waiting for a reply"))
                {
                    Logging.Error("The log transfer timed out, please try again or manual upload the log under /tmp/xdlcollect/ in Linux VDA machine.");
                    return false;
                }
                Logging.Error("Exception caught: " + ex.Message + " with trace: " + ex.StackTrace);
                if (ex.InnerException != null )
                {
                    Logging.Error("Exception caught: " + ex.InnerException.Message + " with trace:" + ex.InnerException.StackTrace);

                }
                return false;
            }
            Logging.Info("lvdaCollect() - End");
            return true;
        }

       
        /// <summary>
        /// Entry point for a row: uses the row name as the host with the configured wake-up and
        /// service ports, and turns any exception into false.
        /// </summary>
        public static bool callLvdaTelemetry(RowData row, CancellationToken token)
        {
            bool result = false;
            try
            {
                Logging.Info("Start lvda collection" + row.name);
                result = lvdaCollect(row.name, AppConfig.LinuxVDATelemetryWakeupPort, AppConfig.LinuxVDATelemetryServicePort);
            }
            catch (Exception ex)
            {
                Logging.Error("Exception caught with exception : " + ex.Message + " and trace: " + ex.StackTrace);
            }

            return result;
        }
    }
}
