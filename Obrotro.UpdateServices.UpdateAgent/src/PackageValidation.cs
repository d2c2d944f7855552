/*
 * Checks a downloaded installer file in two ways. PackageHashValidation compares its SHA256 with
 * an expected hex string, and PackageSignatureValidation examines its Authenticode signature.
 * VerifyThumbprint only reads the signer certificate and compares its thumbprint, so on its own it
 * does not show that the signature is valid. CheckIfCertificateIsValid has WinVerifyTrust verify
 * the signature and the whole chain, revocation included. Most failures are logged and returned as
 * false rather than thrown.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class PackageHashValidation
    {
        /// <summary>
        /// SHA256 of the file, upper-case hex.
        /// </summary>
        public static string CalculateSHA256Hash(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha256 = SHA256.Create())
            {
                // BitConverter gives "AB-CD-..."; dropping the dashes leaves 64 upper-case hex
                // characters.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Equal hex hashes, ignoring case; an empty hash never matches.
        /// </summary>
        public static bool CompareHash(string calculatedHash, string expectedHash)
        {
            // A null expectedHash never matches a non-empty calculated hash, because string.Equals
            // is then false.
            return !string.IsNullOrEmpty(calculatedHash) && string.Equals(calculatedHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal static class PackageSignatureValidation
    {
        /// <summary>
        /// True when the file carries an Authenticode signature whose signer certificate has the
        /// thumbprint the (signed) package metadata names.
        /// </summary>
        public static bool VerifyThumbprint(string filePath, Installer installer)
        {
            try
            {
                // CreateFromSignedFile reads the signer certificate out of the embedded signature
                // without validating it, and throws CryptographicException for an unsigned file.
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                {
                    // Spaces are stripped so a thumbprint written as "AB CD ..." still matches; a
                    // null installer or an empty thumbprint gives false.
                    return !string.IsNullOrEmpty(installer?.Thumbprint) &&
                        string.Equals(signer.Thumbprint, installer.Thumbprint.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (CryptographicException ex)
            {
                // Only CryptographicException is caught here; other exceptions reach the caller.
                CustomLogger.TraceError($"VerifyThumbprint: no signer certificate in {filePath}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Verifies the file's Authenticode signature and its chain with WinVerifyTrust. Where
        /// wintrust.dll is missing (not Windows) the signature cannot be verified and the file is
        /// rejected.
        /// </summary>
        public static (bool, CertificateValidationFailureType?) CheckIfCertificateIsValid(string filePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)), pcwszFilePath = filePath };
            // WINTRUST_DATA holds only a pointer to the file info, so the struct is copied into
            // unmanaged memory, which the finally block frees on every path.
            var fileInfoPtr = Marshal.AllocHGlobal(fileInfo.cbStruct);
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                // No UI, revocation checked for the whole chain, and WTD_STATEACTION_IGNORE so no
                // state handle is left to close afterwards.
                var data = new WINTRUST_DATA
                {
                    cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_IGNORE
                };
                // A zero window handle goes with the no-UI choice.
                int result = WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data);
                // Zero means both the signature and the chain were verified.
                if (result == 0)
                {
                    return (true, null);
                }
                CustomLogger.TraceError($"CheckIfCertificateIsValid: WinVerifyTrust returned 0x{result:X8} for {filePath}");
                // TRUST_E_NOSIGNATURE and TRUST_E_BAD_DIGEST concern the signature; the rest the chain.
                return (false, result == unchecked((int)0x800B0100) || result == unchecked((int)0x80096010)
                    ? CertificateValidationFailureType.Signature : CertificateValidationFailureType.Chain);
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"CheckIfCertificateIsValid: the signature of {filePath} could not be verified: {ex.Message}");
                // Any exception, including a missing wintrust.dll, is reported as a Signature
                // failure rather than a Chain failure.
                return (false, CertificateValidationFailureType.Signature);
            }
            finally
            {
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }

        private const int WTD_UI_NONE = 2;
        private const int WTD_REVOKE_WHOLECHAIN = 1;
        private const int WTD_CHOICE_FILE = 1;
        private const int WTD_STATEACTION_IGNORE = 0;
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Field order and types must match the native structure, because Sequential layout
        /// marshals them as declared; unused fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the Guid by pointer, as the native function expects.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, ref WINTRUST_DATA data);
    }
}
