/*
 * Holds every status and value that LicenseServerCheck records during one run, and is handed over
 * as the check's data. Status properties start at INTERRUPTED, the enum default, so checks that
 * never ran keep that value. Numeric properties start at 0 and string properties at null until a
 * check sets them.
 */
namespace Obrotro.SmartChecks.LicenseServerCheck
{
    public class PayloadData
    {
        public LSCheckStatus GetSiteInfoStatus { get; set; }
        public LSCheckStatus CheckFireWallStatus { get; set; }
        public LSCheckStatus CheckServiceStatus { get; set; }
        public LSCheckStatus CheckVendorDaemonStatus { get; set; }
        public LSCheckStatus CheckTimeDiffStatus { get; set; }
        public LSCheckStatus PingLSStatus { get; set; }
        public LSCheckStatus WSLPortStatus { get; set; }
        /// <summary>
        /// Port of LicenseServerUri, filled by GetConfigSiteInfo and probed by CheckTcpPortOpened.
        /// </summary>
        public int WSLSPort { get; set; }
        public LSCheckStatus LSPortStatus { get; set; }
        public int LSPort { get; set; }
        public LSCheckStatus CheckGracePeriodStatus { get; set; }
        public LSCheckStatus CheckServiceRunAsLocalServiceStatus { get; set; }
        public LSCheckStatus CheckOptFileStatus { get; set; }
        public LSCheckStatus CheckCertInstalledStatus { get; set; }
        public LSCheckStatus CheckSADateExpiredStatus { get; set; }
        public LSCheckStatus CheckLSVersionStatus { get; set; }
        public int GraceHoursLeft { get; set; }
        public int TimeDelta { get; set; }
        public string LSName { get; set; }
        public string ServiceName { get; set; }
        public string StartName { get; set; }
        /// <summary>
        /// These two lists are taken as text straight from the firewall script and the
        /// service-status script, and are set only when that script reports Error.
        /// </summary>
        public string AbnormalPortListInFireWall { get; set; }
        public string AbnormalServicePortList { get; set; }
        public string ExpiredLicenseInfo { get; set; }
        public string LatestLSVersion { get; set; }
        public string InstalledVersion { get; set; }
    }
}
