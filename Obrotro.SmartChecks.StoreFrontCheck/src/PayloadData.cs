/*
 * Holds the StoreFront check results that StoreFrontCheckOP reads from CheckStatus.Data and turns
 * into alerts. Most flags read true when a check passed, while the certificate flags read true
 * when a problem was found; the strings, lists and ports are detail values passed into the alert
 * parameters.
 */
using System.Collections.Generic;

namespace Obrotro.SmartChecks.StoreFrontCheck
{
    public class PayloadData
    {
        /// <summary>
        /// The Is flags that StoreFrontCheckOP reads are negated there, so false raises the
        /// matching alert.
        /// </summary>
        public bool IsDefaultDomainServiceRunning { get; set; }
        public bool IsCredentialWalletServiceRunning { get; set; }
        public bool IsObrotroConfigurationReplicationServiceRunning { get; set; }
        public bool IsObrotroConfigurationReplicationInLocalAdminGroup { get; set; }
        public bool IsKerberosPortOpened { get; set; }
        public bool IsLDAPPortOpened { get; set; }
        public bool IsChangeExpiredPasswordPortOpened { get; set; }
        public bool IsBaseUrlFqdnInUse { get; set; }
        public bool IsBaseUrlResolvedToLocalIp { get; set; }
        /// <summary>
        /// When false, StoreFrontCheckOP raises only the not-installed alert and skips every other
        /// flag.
        /// </summary>
        public bool IsSFInstalled { get; set; }
        public System.Version SFVersion { get; set; }
        public string ConfigPathList { get; set; }
        public bool IsOnUsingHttpBeUsedForHttps { get; set; }
        public bool IsXMLPortMatch { get; set; }
        public bool IsAppPoolObrotroDeliveryServicesAuthenticationClrVersionCorrect { get; set; }
        /// <summary>
        /// These four raise their alert when true, with no negation.
        /// </summary>
        public bool CertificateNotBound { get; set; }
        public bool SubjectExpiredInChain { get; set; }
        public bool SubjectExpiringInChain { get; set; }
        public bool MissingSubjectInChain { get; set; }
        /// <summary>
        /// Each subject is wrapped in brackets and comma-joined into the alert text, but only when
        /// the matching chain flag is true.
        /// </summary>
        public IEnumerable<string> ExpiredSubjects { get; set; }
        public IEnumerable<string> ExpiringSubjects { get; set; }
        public string MissingSubject { get; set; }
        public string LeafSubject { get; set; }
        /// <summary>
        /// Reported with the Kerberos, LDAP and change-expired-password port alerts.
        /// </summary>
        public string DCName { get; set; }
        public string BaseUrl { get; set; }
        public int SSLPort { get; set; }
        public int PortInFile { get; set; }
        public int XMLPort { get; set; }
    }
}
