using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Newtonsoft.Json;

namespace Obrotro.UpdateServices.UpdateAgent.Utils
{
    /// <summary>
    /// Checks the certificate a schedule comes with and the signature of its package metadata.
    /// </summary>
    internal static class MetadataValidation
    {
        /// <summary>
        /// The certificate must be issued to the metadata signer and chain to a trusted root
        /// (revocation checked online).
        /// </summary>
        public static (bool, CertificateValidationFailureType?) VerifyCertificate(X509Certificate2 certificate)
        {
            if (!string.Equals(certificate.GetNameInfo(X509NameType.SimpleName, false), UpdateAgentConstants.MetadataSigningCertificateName, StringComparison.Ordinal))
            {
                CustomLogger.TraceError("VerifyCertificate: unexpected subject " + certificate.Subject);
                return (false, CertificateValidationFailureType.Subject);
            }

            using (var chain = new X509Chain())
            {
                if (!chain.Build(certificate))
                {
                    foreach (var status in chain.ChainStatus)
                    {
                        CustomLogger.TraceError($"VerifyCertificate: {status.Status} {status.StatusInformation}");
                    }
                    return (false, CertificateValidationFailureType.Chain);
                }
            }
            return (true, null);
        }

        /// <summary>
        /// True when VDAPackageInfo.Signature is the certificate key's RSA-SHA256 signature of the
        /// JSON of the installers.
        /// </summary>
        public static bool ValidateResponse(VDAPackageInfo packageInfo, X509Certificate2 certificate)
        {
            try
            {
                var signed = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packageInfo.Installers));
                using (var rsa = certificate.GetRSAPublicKey())
                {
                    return rsa != null && !string.IsNullOrEmpty(packageInfo.Signature) &&
                        rsa.VerifyData(signed, Convert.FromBase64String(packageInfo.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                CustomLogger.TraceError("ValidateResponse: " + ex.Message);
                return false;
            }
        }
    }
}
