using System.Collections.Generic;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// A schedule returned by the controller for this machine.
    /// </summary>
    public class UpgradeInfo
    {
        public string UpgradeId { get; set; }
        public string ReleaseVersion { get; set; }
        /// <summary>
        /// Base64 DER of the certificate whose key signed VDAPackageInfo.
        /// </summary>
        public string PublicKeyCert { get; set; }
        public VDAPackageInfo VDAPackageInfo { get; set; }
        public ComponentType ComponentType { get; set; }
        public string Command { get; set; }
        public string DownloadLink { get; set; }
        public string SASToken { get; set; }
    }

    public class VDAPackageInfo
    {
        public List<Installer> Installers { get; set; }
        public InstallerCustomerLocations InstallerCustomerLocations { get; set; }
        /// <summary>
        /// Base64 RSA-SHA256 (PKCS#1) signature over the JSON of Installers, made with the key of
        /// UpgradeInfo.PublicKeyCert.
        /// </summary>
        public string Signature { get; set; }
    }

    public class Installer
    {
        public string PackageName { get; set; }
        public string DownloadPath { get; set; }
        /// <summary>
        /// SHA256 of the package, hex.
        /// </summary>
        public string PackageHash { get; set; }
        public string PackageVersion { get; set; }
        /// <summary>
        /// Thumbprint of the certificate that Authenticode-signed the package.
        /// </summary>
        public string Thumbprint { get; set; }
    }

    public class InstallerCustomerLocations
    {
        public string VdaServerUri { get; set; }
        public string VdaWorkstationUri { get; set; }
    }
}
