/*
 * Checks the health of a license server, working from site settings that a PowerShell script
 * returns. LicenseServerCheck.DoProcess runs a fixed series of checks. Each check records an
 * LSCheckStatus and values in one shared PayloadData, and adds text to one shared error list. A
 * check returns false when it could not reach a verdict, and true when it recorded PASSED or
 * FAILED. GetConfigSiteInfo must run first, because it fills mSiteInfo, which every later check
 * reads. Most checks run a .ps1 script through runPS, which loads the script from beside this
 * assembly, and then read the first object the script returns as a dictionary.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using Obrotro.SmartChecks.Core;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Obrotro.SmartChecks.LicenseServerCheck
{
    /// <summary>
    /// Outcome of one check. INTERRUPTED is the first member, so it is also the default value; a
    /// status field keeps it when its check never ran or stopped before reaching a verdict.
    /// </summary>
    public enum LSCheckStatus
    {
        INTERRUPTED,
        PASSED,
        FAILED
    }

    public class LicenseServerCheck : CheckBase
    {
        /// <summary>
        /// Collects error text for the whole run. runPS adds to this field directly, and DoProcess
        /// passes the same field by ref to every check, so all messages end up in one list.
        /// </summary>
        private List<string> mErrors;
        private PayloadData mData;
        /// <summary>
        /// Directory of the executing assembly, with a trailing separator. runPS adds the script
        /// file name straight onto it, so the separator must stay.
        /// </summary>
        internal string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Path.DirectorySeparatorChar;
        /// <summary>
        /// Stays null until GetConfigSiteInfo succeeds. After that it holds the config-site
        /// dictionary, read by keys such as LicenseServerName, LicenseServerPort, LicenseServerUri
        /// and ProductCode.
        /// </summary>
        internal Dictionary<string, string> mSiteInfo;
        /// <summary>
        /// Timeout passed to Ping.Send, in milliseconds.
        /// </summary>
        private const int ICMP_ECHO_TIMEOUT = 3000;
        /// <summary>
        /// Inclusive bound for the time delta that CheckTimeDifference reads: a delta of 300 or
        /// -300 passes, and 301 fails.
        /// </summary>
        private const int MAX_TIME_DIFFERENCE = 300;
        internal const string LS_VERSION_RSS_INFO = "https://downloads.vendor.example/en_us/downloads/licensing.rss";
        protected override Guid CheckId
        {
            get;
        }

        protected override string CheckName
        {
            get;
        }

        protected override Version CheckVersion
        {
            get;
        }

        public LicenseServerCheck() :base()
        {
            CheckId = new Guid("95265818-5be6-433f-8c17-ef315a11f276");
            CheckVersion = new Version(0, 2, 0, 0);
            CheckName = "License Server Check";
            mSiteInfo = null;
            mData = new PayloadData();
            mErrors = new List<string>();
        }

        /// <summary>
        /// Copies the collected payload and errors into the base Data and Errors properties after
        /// DoProcess returns. An early stop in DoProcess therefore still hands over the statuses
        /// reached so far. The bool result converts to a non-null bool?.
        /// </summary>
        protected override bool? DoWork()
        {
            Logger.TraceInformation("Performing License Server Check Begin");
            bool success = DoProcess();
            Data = mData;
            Errors = mErrors;
            Logger.TraceInformation("Performing License Server Check End");
            Logger.Close();
            return success;
        }

        /// <summary>
        /// Runs the checks in this order. Config-site lookup, vendor-daemon, service-status and
        /// other script failures (false) stop the run early. The last five checks are each called
        /// before "&amp;&amp; success", so every one still runs after an earlier one fails, and any
        /// false makes the overall result false.
        /// </summary>
        internal bool DoProcess()
        {
            //checkGetSiteInfo
            if (!GetConfigSiteInfo(ref mData, ref mErrors))
            {
                return false;
            }

            // Holds the grace-period result. It is carried through to the end, so a grace-period
            // script failure makes the final result false without stopping the run.
            bool success = true;

            //check grace period status
            success = CheckGracePeriodStatus(ref mData, ref mErrors);

            //checkTCPPortOpened
            if (!CheckTcpPortOpened(ref mData, ref mErrors))
            {
                // can't connection license and web service port,try to check the network connection.
                PingLicenseServer(ref mData, ref mErrors);
                // This branch is taken when either TCP port could not be reached. The ping result
                // only lands in the payload and never affects the return value. The service-status
                // result decides whether the firewall check runs at all.
                if (!CheckServiceStatusWithPort(ref mData, ref mErrors))
                {
                    return false;
                }
                // In the unreachable-port branch, the daemon, time, account, opt-file, version and
                // SA-date checks are all skipped, so their statuses stay at the enum default.
                return CheckFireWall(ref mData, ref mErrors) && success;
            }

            // A false here means the daemon script failed or gave an unexpected Result, and this
            // ends the run. A daemon that is simply not running returns true, and the remaining
            // checks still go ahead.
            if (!CheckVendorDaemonStatus(ref mData, ref mErrors))
            {
                return false;
            }

            success = CheckTimeDifference(ref mData, ref mErrors) && success;

            success = CheckServiceRunAsLocalService(ref mData, ref mErrors) && success;

            success = CheckOptFile(ref mData, ref mErrors) && success;

            success = CheckLSVersion(ref mData, ref mErrors) && success;

            success = CheckSADate(ref mData, ref mErrors) && success;
            return success;
        }

        /// <summary>
        /// Downloads a URL with HttpWebRequest and reads the body in 1024-byte chunks. Each chunk
        /// is decoded as ASCII, so any byte above 127 comes out as '?'. It never returns null: on
        /// any exception it returns text that starts with the ACCESS_URL_FAILED marker, which
        /// CheckLSVersion looks for.
        /// </summary>
        internal static string GetRemoteFile(string fileUrl)
        {
            try
            {
                var webRequest = (HttpWebRequest)WebRequest.Create(fileUrl);
                Stream resStream = ((HttpWebResponse)webRequest.GetResponse()).GetResponseStream();
                int count = 0;
                StringBuilder content = new StringBuilder();
                Byte[] buf = new byte[1024];
                do
                {
                    // fill the buffer with data
                    count = resStream.Read(buf, 0, buf.Length);

                    // make sure we read some data
                    if (count != 0)
                    {
                        content.Append(Encoding.ASCII.GetString(buf, 0, count));
                    }
                }
                // keep reading until we run out of data
                while (count > 0);
                return content.ToString();
            }
            catch (Exception e)
            {
                return "ACCESS_URL_FAILED " + e.Message + ": " + fileUrl;
            }
        }

        /// <summary>
        /// Compares the installed license server version, reported by a script, with the latest
        /// version found in the RSS feed. A newer release is recorded as FAILED but still returns
        /// true. The method returns false only when the script fails or neither version string can
        /// be parsed.
        /// </summary>
        internal bool CheckLSVersion(ref PayloadData data, ref List<string> errors)
        {
            data.CheckLSVersionStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            Collection<PSObject> results = runPS("GetInstalledLSVersion.ps1", parameter);
            if (results == null)
            {
                errors.Add("Get Installed License Server version failed");
                return false;
            }
            else
            {
                // Callers read results[0], so the script must return at least one object, and its
                // BaseObject must be a Dictionary<string, string>.
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] != "Success")
                {
                    errors.Add("Failed while execute GetInstalledLSVersion:" + returnResult["Message"]);
                    return false;
                }
                else
                {
                    string installedVersionInfo = returnResult["VersionInfo"];
                    string latestVersionPattern = GetRemoteFile(LS_VERSION_RSS_INFO);

                    // Group 1 captures the whole dotted version, and groups 2 to 5 capture its
                    // four numeric parts. The loop below compares those four parts one by one.
                    Regex latestVersionRegex = new Regex("License Server for Windows - Version ((\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)) Build");
                    Regex installedVersionRegex = new Regex("Version: ((\\d+)\\.(\\d+)\\.(\\d+)\\.(\\d+)) build");
                    Match lastVersionMatch = latestVersionRegex.Match(latestVersionPattern);
                    Match installedVersionMatch = installedVersionRegex.Match(installedVersionInfo);
                    // GetRemoteFile returns an empty string only when the download succeeds with
                    // an empty body. That case counts as PASSED, with a warning in the log.
                    if (string.IsNullOrEmpty(latestVersionPattern))
                    {
                        data.CheckLSVersionStatus = LSCheckStatus.PASSED;
                        Logger.TraceWarning("Failed to get the latest license server version from the remote server.");
                        return true;
                    }
                    else if (lastVersionMatch.Success && installedVersionMatch.Success)
                    {
                        data.LatestLSVersion = lastVersionMatch.Groups[1].Value;
                        data.InstalledVersion = installedVersionMatch.Groups[1].Value;
                        for (int i = 2; i < lastVersionMatch.Groups.Count; i++)
                        {
                            int latest = 0;
                            int installed = 0;
                            bool parseResult = int.TryParse(lastVersionMatch.Groups[i].Value, out latest);
                            parseResult = parseResult && int.TryParse(installedVersionMatch.Groups[i].Value, out installed);
                            bool? success = checkVersion(ref data, ref errors, parseResult, latest, installed);
                            if (success != null) return success.Value;
                        }
                        data.CheckLSVersionStatus = LSCheckStatus.PASSED;
                        Logger.TraceInformation("You have installed latest license server.");
                        return true;
                    }
                    else if (latestVersionPattern.Contains("ACCESS_URL_FAILED"))
                    {
                        data.CheckLSVersionStatus = LSCheckStatus.PASSED;
                        Logger.TraceWarning(latestVersionPattern);
                        return true;
                    }
                    else
                    {
                        errors.Add("Failed while parsing license server version info");
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Decides a single version part. It returns false when parsing failed, and true after
        /// recording FAILED (newer release available) or PASSED (installed version is ahead). It
        /// returns null when the two parts are equal, which tells the caller to compare the next
        /// part. On null, the status is left unchanged.
        /// </summary>
        private bool? checkVersion(ref PayloadData data, ref List<string> errors, bool parseResult, int latest, int installed)
        {
            bool? success = null;
            if (!parseResult)
            {
                errors.Add("Parse License Server version failed!");
                success = false;
                return success;
            }
            if (latest > installed)
            {
                data.CheckLSVersionStatus = LSCheckStatus.FAILED;
                Logger.TraceInformation("New License Server available");
                success = true;
                return success;
            }
            else
            {
                if (latest < installed)
                {
                    data.CheckLSVersionStatus = LSCheckStatus.PASSED;
                    Logger.TraceInformation("Installed version is greater than latest version");
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Runs the license inventory script. It sets two statuses: whether the server certificate
        /// is installed, and whether any license's SA date has expired. Both start as INTERRUPTED,
        /// so an early return leaves whichever one was not decided at that value.
        /// </summary>
        internal bool CheckSADate(ref PayloadData data, ref List<string> errors)
        {

            data.CheckCertInstalledStatus = LSCheckStatus.INTERRUPTED;
            data.CheckSADateExpiredStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("adminAddress", mSiteInfo["LicenseServerUri"]);
            parameter.Add("productCode", mSiteInfo["ProductCode"]);
            parameter.Add("productEdition", mSiteInfo["ProductEdition"]);
            parameter.Add("licenseMode", mSiteInfo["LicensingModel"]);
            Collection <PSObject> results = runPS("CheckLicInventory.ps1", parameter);
            if (results == null)
            {
                errors.Add("CheckLicInventory Failed: failure while executing Invoke function");
                return false;
            }
            else
            {
                // Unlike the other scripts, this one returns a Dictionary<string, object>. Its
                // ExpiredLicense entry must be a List<Dictionary<string, string>>, and each entry
                // must have all six keys read below, or the lookup throws.
                Dictionary<string, object> returnResult = (Dictionary<string, object>)results[0].BaseObject;
                if (returnResult["Result"].ToString() == "Success")
                {
                    data.CheckCertInstalledStatus = LSCheckStatus.PASSED;
                    Logger.TraceInformation("Licenser server Cert installed");
                    List<Dictionary<string, string>> expriedLicense = (List<Dictionary<string, string>>)returnResult["ExpiredLicense"];
                    // Any entry in the expired list marks the SA date as FAILED. Each entry is
                    // written as six "name: value" lines, followed by a blank line.
                    if (expriedLicense.Count > 0)
                    {
                        data.CheckSADateExpiredStatus = LSCheckStatus.FAILED;
                        Logger.TraceInformation("Licenser SADate expired!");
                        StringBuilder builder = new StringBuilder();
                        foreach (Dictionary<string, string> expriedInfo in expriedLicense)
                        {
                            builder.Append("LicenseProductName: " + expriedInfo["LicenseProductName"] + "\n");
                            builder.Append("LicenseEdition: " + expriedInfo["LicenseEdition"] + "\n");
                            builder.Append("LicensesInUse: " + expriedInfo["LicensesInUse"] + "\n");
                            builder.Append("LicensesAvailable: " + expriedInfo["LicensesAvailable"] + "\n");
                            builder.Append("LicenseSubscriptionAdvantageDate: " + expriedInfo["LicenseSubscriptionAdvantageDate"] + "\n");
                            builder.Append("LocalizedLicenseModel: " + expriedInfo["LocalizedLicenseModel"] + "\n\n");
                        }
                        data.ExpiredLicenseInfo = builder.ToString();
                    }
                    else
                    {
                        Logger.TraceInformation("Licenser SADate isn't expired.");
                        data.CheckSADateExpiredStatus = LSCheckStatus.PASSED;
                    }
                    return true;
                }
                else
                {
                    // A certificate verification failure still counts as a verdict: it records the
                    // certificate as FAILED and returns true, and the SA-date status stays
                    // INTERRUPTED. Any other failure message is treated as a script error.
                    if (returnResult["Message"].ToString().Contains("CertificateVerificationFailed"))
                    {
                        Logger.TraceInformation("License server Cert doesn't installed");
                        data.CheckCertInstalledStatus = LSCheckStatus.FAILED;
                        return true;
                    }
                    errors.Add("Failed while execute CheckCertInstalled:" + returnResult["Message"]);
                    return false;
                }
            }
        }

        /// <summary>
        /// Asks a script whether the opt file is present on the license server. Present gives
        /// PASSED, absent gives FAILED. Boolean.Parse throws if OptFilePresent is not "True" or
        /// "False", ignoring case.
        /// </summary>
        internal bool CheckOptFile(ref PayloadData data, ref List<string> errors)
        {
            data.CheckOptFileStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            Collection<PSObject> results = runPS("CheckOptFile.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check Opt file Failed: failure while executing Invoke function");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    if (Boolean.Parse(returnResult["OptFilePresent"]))
                    {
                        Logger.TraceInformation("OBROTRO.opt file exists");
                        data.CheckOptFileStatus = LSCheckStatus.PASSED;
                    }
                    else
                    {
                        Logger.TraceInformation("OBROTRO.opt file doesn't exist");
                        data.CheckOptFileStatus = LSCheckStatus.FAILED;
                    }
                    return true;
                }
                else
                {
                    errors.Add("Failed while execute CheckOptFile:" + returnResult["Message"]);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the start account of the service named in data.ServiceName and records whether it
        /// is the local service account. It depends on GetConfigSiteInfo having set ServiceName
        /// beforehand.
        /// </summary>
        internal bool CheckServiceRunAsLocalService(ref PayloadData data, ref List<string> errors)
        {
            data.CheckServiceRunAsLocalServiceStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            parameter.Add("serviceName", data.ServiceName);
            Collection<PSObject> results = runPS("CheckServiceRunAsLocalService.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check Service run as local service Failed: failure while executing Invoke function");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    data.StartName = returnResult["StartName"];
                    // Only the suffix is compared, ignoring case, so any account name ending in
                    // LOCALSERVICE passes, whatever domain prefix it has.
                    if (data.StartName.EndsWith("LOCALSERVICE", StringComparison.OrdinalIgnoreCase))
                    {
                        data.CheckServiceRunAsLocalServiceStatus = LSCheckStatus.PASSED;
                        Logger.TraceInformation("Service run as local service");
                    }
                    else
                    {
                        data.CheckServiceRunAsLocalServiceStatus = LSCheckStatus.FAILED;
                        Logger.TraceInformation("Service isn't run as local service");
                    }
                    return true;
                }
                else
                {
                    errors.Add("Failed while execute CheckServiceRunAsLocalService:" + returnResult["Message"]);
                    return false;
                }
            }
        }


        /// <summary>
        /// Gets the clock difference between this machine and the license server from a script,
        /// then records whether it is within MAX_TIME_DIFFERENCE.
        /// </summary>
        internal bool CheckTimeDifference(ref PayloadData data, ref List<string> errors)
        {
            data.CheckTimeDiffStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            Collection<PSObject> results = runPS("CheckTimeDiff.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check Time Diff Failed: failure while executing Invoke function");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    // Int32.Parse throws on empty or non-numeric text. The size of the delta is
                    // compared, so a server behind fails like one ahead.
                    data.TimeDelta = Int32.Parse(returnResult["TimeDelta"]);
                    if (-MAX_TIME_DIFFERENCE <= data.TimeDelta && data.TimeDelta <= MAX_TIME_DIFFERENCE)
                    {
                        data.CheckTimeDiffStatus = LSCheckStatus.PASSED;
                        Logger.TraceInformation("Time diff is acceptable");
                    }
                    else
                    {
                        data.CheckTimeDiffStatus = LSCheckStatus.FAILED;
                        Logger.TraceInformation("Time diff isn't acceptable");
                    }
                    return true;
                }
                else
                {
                    errors.Add("Failed while execute CheckTimeDiff:" + returnResult["Message"]);
                    return false;
                }
            }
        }

        /// <summary>
        /// Maps the script's Result value in three ways. "Success" gives PASSED, "Error" gives
        /// FAILED (and still returns true), and any other value counts as a script failure that
        /// returns false.
        /// </summary>
        internal bool CheckVendorDaemonStatus(ref PayloadData data, ref List<string> errors)
        {
            data.CheckVendorDaemonStatus = LSCheckStatus.INTERRUPTED;
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            parameter.Add("licenseServerPort", mSiteInfo["LicenseServerPort"]);

            Collection<PSObject> results = runPS("CheckVendorDaemonStatus.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check Vendor Daemon Status Failed: Failed while execute script");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    Logger.TraceInformation("Vendor Daemon is live");
                    data.CheckVendorDaemonStatus = LSCheckStatus.PASSED;
                }
                else
                {
                    if (returnResult["Result"] == "Error")
                    {
                        Logger.TraceInformation("Vendor Daemon isn't live");
                        data.CheckVendorDaemonStatus = LSCheckStatus.FAILED;
                    }
                    else
                    {
                        errors.Add("Failed to execute command, exception message:" + returnResult["Message"]);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Checks the firewall rules for the web service port and the license server port. The web
        /// service port is the port of LicenseServerUri; when the URI gives no explicit port,
        /// System.Uri uses the default port for its scheme. The "Error" result stores the list of
        /// blocked ports and records FAILED.
        /// </summary>
        internal bool CheckFireWall(ref PayloadData data, ref List<string> errors)
        {
            data.CheckFireWallStatus = LSCheckStatus.INTERRUPTED;
            Uri licenseServerInstance = new Uri(mSiteInfo["LicenseServerUri"]);
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            parameter.Add("webServicePort", licenseServerInstance.Port.ToString());
            parameter.Add("licenseServerPort", mSiteInfo["LicenseServerPort"]);
            Collection<PSObject> results = runPS("CheckFireWall.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check FireWall Failed: failure while executing Invoke function");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    Logger.TraceInformation("License FireWall rule for port[" + licenseServerInstance.Port.ToString() + "] and [" + mSiteInfo["LicenseServerPort"] + "] is normal");
                    data.CheckFireWallStatus = LSCheckStatus.PASSED;
                }
                else
                {
                    if (returnResult["Result"] == "Error")
                    {
                        data.AbnormalPortListInFireWall = returnResult["AbnormalPortListInFireWall"];
                        Logger.TraceInformation("Check FireWall Failed: " + returnResult["Message"]);
                        data.CheckFireWallStatus = LSCheckStatus.FAILED;
                    }
                    else
                    {
                        errors.Add("Failed to execute command, exception message:" + returnResult["Message"]);
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Sends one ICMP echo to the license server name. The status is set to FAILED first and
        /// changes to PASSED only on a successful reply. The method reports nothing back to its
        /// caller, and only PingException is caught.
        /// </summary>
        internal void PingLicenseServer(ref PayloadData data, ref List<string> errors)
        {
            data.PingLSStatus = LSCheckStatus.FAILED;
            using (Ping ping = new Ping())
            {
                PingReply reply = null;
                try
                {
                    reply = ping.Send(mSiteInfo["LicenseServerName"], ICMP_ECHO_TIMEOUT);
                    if (reply.Status == IPStatus.Success)
                    {
                        data.PingLSStatus = LSCheckStatus.PASSED;
                        Logger.TraceInformation("Ping License Server Success.");
                    }
                    else
                    {
                        Logger.TraceInformation("Ping License Server Failed:" + reply.Status.ToString());
                    }
                    return;
                }
                catch (PingException e)
                {
                    Logger.TraceInformation("Ping License Server Failed, Exception" + e.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Makes a blocking TCP connect to host:port. It returns PASSED if the connect succeeds and
        /// FAILED on SocketException, and it always closes the client. Other exceptions, such as
        /// ArgumentOutOfRangeException for a bad port, are not caught here.
        /// </summary>
        private LSCheckStatus ConnectTcpPort(string host, int port, ref List<string> errors)
        {
            LSCheckStatus result = LSCheckStatus.FAILED;
            TcpClient tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(host, port);
                result = LSCheckStatus.PASSED;
            }
            catch (SocketException e)
            {

                Logger.TraceInformation("Connect " + host + ":" + port + " failed:" + e.Message);
            }
            finally
            {
                tcpClient.Close();
            }
            Logger.TraceInformation("Check connection to " + host + ":" + port + (result == LSCheckStatus.PASSED ? " success" : " failed"));
            return result;
        }

        /// <summary>
        /// Runs the config-site script and stores its dictionary in mSiteInfo for every later
        /// check. A script failure records INTERRUPTED. A result that is not Success, or an empty
        /// server name or port, records FAILED. In both cases LSName is cleared and the method
        /// returns false, which ends DoProcess.
        /// </summary>
        internal bool GetConfigSiteInfo(ref PayloadData data, ref List<string> errors)
        {
            // ServiceName is set before the script runs, so it is available to
            // CheckServiceRunAsLocalService whatever the site lookup returns.
            data.ServiceName = "Obrotro Licensing";
            Collection<PSObject> results = runPS("GetConfigSite.ps1");
            if (results == null)
            {
                errors.Add("Get Config Site Failed: failure while executing Invoke function.");
                data.GetSiteInfoStatus = LSCheckStatus.INTERRUPTED;
                data.LSName = string.Empty;
                return false;
            }
            else
            {
                mSiteInfo = (Dictionary<string, string>)results[0].BaseObject;
                if (mSiteInfo == null || mSiteInfo["Result"] != "Success" || mSiteInfo["LicenseServerName"].Length <= 0
                    || mSiteInfo["LicenseServerPort"].Length <= 0)
                {
                    string info = "Get Config Site Failed:";
                    if (mSiteInfo != null)
                        info += mSiteInfo["Message"];
                    errors.Add(info);
                    data.GetSiteInfoStatus = LSCheckStatus.FAILED;
                    data.LSName = string.Empty;
                    return false;
                }
                else
                {
                    data.LSName = mSiteInfo["LicenseServerName"];
                    // int.Parse throws on a port that is not numeric, and the Uri constructor
                    // throws on a malformed LicenseServerUri. Neither exception is caught inside
                    // DoProcess.
                    data.LSPort = int.Parse(mSiteInfo["LicenseServerPort"]);
                    data.WSLSPort = new Uri(mSiteInfo["LicenseServerUri"]).Port;
                    data.GetSiteInfoStatus = LSCheckStatus.PASSED;
                    Logger.TraceInformation("Get Config Site Success.");
                    return true;
                }
            }
        }

        /// <summary>
        /// Tries both ports, even after the first one fails, so that both statuses are recorded. It
        /// returns true only if both connects passed; for example, an open license port with a
        /// closed web service port gives false.
        /// </summary>
        internal bool CheckTcpPortOpened(ref PayloadData data, ref List<string> errors)
        {
            data.LSPortStatus = ConnectTcpPort(mSiteInfo["LicenseServerName"], data.LSPort, ref errors);
            data.WSLPortStatus = ConnectTcpPort(mSiteInfo["LicenseServerName"], data.WSLSPort, ref errors);
            return data.LSPortStatus == LSCheckStatus.PASSED && data.WSLPortStatus == LSCheckStatus.PASSED;
        }

        /// <summary>
        /// Reads the licensing grace-period state. An active grace period is recorded as FAILED,
        /// and an inactive one as PASSED. An empty LicensingGraceHoursLeft is stored as 0 hours.
        /// Any other text that is not numeric makes Int32.Parse throw.
        /// </summary>
        internal bool CheckGracePeriodStatus(ref PayloadData data, ref List<string> errors)
        {
            data.CheckGracePeriodStatus = LSCheckStatus.INTERRUPTED;
            Collection<PSObject> results = runPS("GetGracePeriod.ps1");
            if (results == null)
            {
                errors.Add("Check Grace Period Failed while execute script.");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    Logger.TraceInformation("LicensingGracePeriodActive:" + returnResult["LicensingGracePeriodActive"] + " LicensingGraceHoursLeft:" + returnResult["LicensingGraceHoursLeft"]);
                    if (bool.Parse(returnResult["LicensingGracePeriodActive"]))
                    {
                        data.CheckGracePeriodStatus = LSCheckStatus.FAILED;
                    }
                    else
                    {
                        data.CheckGracePeriodStatus = LSCheckStatus.PASSED;
                    }

                    string graceHoursLeft = returnResult["LicensingGraceHoursLeft"];
                    data.GraceHoursLeft = Int32.Parse(graceHoursLeft.Length > 0 ? graceHoursLeft : "0");
                    return true;
                }
                else
                {
                    errors.Add("Check Grace Period Failed: " + returnResult["Message"]);
                    return false;
                }
            }
        }

        /// <summary>
        /// Used only after a TCP connect has failed. It asks a script which of the two service
        /// ports look abnormal. The "Error" result stores that list, records FAILED and returns
        /// true, and DoProcess then goes on to the firewall check.
        /// </summary>
        internal bool CheckServiceStatusWithPort(ref PayloadData data, ref List<string> errors)
        {
            data.CheckServiceStatus = LSCheckStatus.INTERRUPTED;
            Uri licenseServerInstance = new Uri(mSiteInfo["LicenseServerUri"]);
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            parameter.Add("licenseServerFQDN", mSiteInfo["LicenseServerName"]);
            parameter.Add("webServicePort", licenseServerInstance.Port.ToString());
            parameter.Add("licenseServerPort", mSiteInfo["LicenseServerPort"]);
            Collection<PSObject> results = runPS("CheckServiceStatusWithPort.ps1", parameter);
            if (results == null)
            {
                errors.Add("Check Service Status Failed: Failed while execute script");
                return false;
            }
            else
            {
                Dictionary<string, string> returnResult = (Dictionary<string, string>)results[0].BaseObject;
                if (returnResult["Result"] == "Success")
                {
                    Logger.TraceInformation("Service Status for port[{0}, {1}] is normal", licenseServerInstance.Port.ToString(), mSiteInfo["LicenseServerPort"]);
                    data.CheckServiceStatus = LSCheckStatus.PASSED;
                }
                else
                {
                    if (returnResult["Result"] == "Error")
                    {
                        data.AbnormalServicePortList = returnResult["AbnormalServicePortList"];
                        Logger.TraceInformation("Check Service Status Failed: " + returnResult["Message"]);
                        data.CheckServiceStatus = LSCheckStatus.FAILED;
                        return true;
                    }
                    errors.Add("Failed to execute command, exception message:" + returnResult["Message"]);
                    return false;

                }
            }
            return true;
        }

        /// <summary>
        /// Runs one script from dllPath in a new runspace, which is closed and disposed after every
        /// call. Each dictionary entry is added as a named parameter. When the pipeline throws, the
        /// message goes into mErrors and the method returns null; every caller treats null as a
        /// script failure. The method is virtual, so a subclass can replace how scripts are run.
        /// </summary>
        public virtual Collection<PSObject> runPS(String psscript, Dictionary<String, String> dictParams = null)
        {
            Collection<PSObject> results;

            Logger.TraceInformation("Run PS:" + dllPath + psscript);
            Runspace runspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());

            runspace.Open();

            Pipeline pipeline = runspace.CreatePipeline();

            Command script = new Command(dllPath + psscript);

            if (dictParams != null)
            {
                foreach (KeyValuePair<string, string> entry in dictParams)
                {
                    script.Parameters.Add(entry.Key, entry.Value);
                }
            }

            pipeline.Commands.Add(script);
            results = null;
            try
            {
                results = pipeline.Invoke();
            }
            catch (Exception ex)
            {
                Logger.TraceInformation("Exception found: " + ex.ToString());
                mErrors.Add(ex.Message);
            }
            finally
            {
                runspace.Close();
                runspace.Dispose();
            }
            return results;
        }
    }
}
