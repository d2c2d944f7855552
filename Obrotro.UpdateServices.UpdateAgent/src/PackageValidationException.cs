using System;
using System.Linq;
using System.Text;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Custom exception for indicating package validation failures - hash validation and certificate signature validation.
    /// This exception is thrown when the downloaded package is not verified to be from Obrotro or is modified.
    /// </summary>
    public class PackageValidationException : Exception
    {
        /// <summary>
        /// Flag to indicate if hash validation failed.
        /// </summary>
        public bool HashValidationFailed { get; set; }
        
        /// <summary>
        /// The hash calculated on the downloaded package.
        /// </summary>
        public string CalculatedHash { get; set; }

        /// <summary>
        /// The hash expected by download manifest.
        /// </summary>
        public string ExpectedHash { get; set; }

        /// <summary>
        /// Flag to indicate if thumbprint validation failed.
        /// Thumbprint of the certificate used for signing the package is validated against a known thumbprint (used by Obrotro).
        /// </summary>
        public bool ThumbprintValidationFailed { get; set; }

        /// <summary>
        /// Flag to indicate if certificate validation failed.
        /// If package is signed by Obrotro, it will have a valid Obrotro signature.
        /// </summary>
        public bool CertificateValidationFailed { get; set; }

        /// <summary>
        /// Signed certificate validation methods (like checking if the certificate is chaining to a root CA, if is the certificate expired, etc.) used when validating certificate.
        /// E.g. X509ChainStatusFlags.PartialChain
        /// </summary>
        public CertificateValidationFailureType? CertificateValidationFailureType { get; set; }

        /// <summary>
        /// Built on every read from the current flags, so setting a flag after construction changes
        /// the message. Only the checks that failed appear, e.g. a hash mismatch alone gives
        /// "Package validation failed. Hash validation failed (package hash: X, expected: Y).".
        /// </summary>
        public override string Message
        {
            get
            {
                var messageBuilder = new StringBuilder("Package validation failed.");
                
                if (HashValidationFailed)
                {
                    messageBuilder.Append($" Hash validation failed (package hash: {CalculatedHash}, expected: {ExpectedHash}).");
                }

                if (ThumbprintValidationFailed)
                {
                    messageBuilder.Append($" Certificate thumbprint validation failed.");
                }

                if (CertificateValidationFailed)
                {
                    // A null failure type prints as empty in the parentheses.
                    messageBuilder.Append($" Certificate validation failed (failure type: {CertificateValidationFailureType?.ToString()}).");
                }

                return messageBuilder.ToString();
            }
        }
    }
}
