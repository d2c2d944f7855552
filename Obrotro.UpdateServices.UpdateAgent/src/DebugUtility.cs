/*
 * Lets debug builds fail on purpose at named points. TriggerFailure reads a DWORD named after a
 * failure point under the ForcedFailure key and throws when it is 1. ForcedFailure holds that key
 * path and the value names callers pass in.
 */
using System;
using System.Diagnostics;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Helper methods for debugging purposes.
    /// </summary>
    static class DebugUtility
    {
        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method are left out unless DEBUG is
        /// defined, so release builds never read the key.
        /// </summary>
        [Conditional("DEBUG")]
        public static void TriggerFailure(string FailureName)
        {
            // A missing value or key yields 0, and a value of another type fails the cast and also
            // yields 0, so only an integer 1 throws.
            int rs =  VersionHelper.GetRegistryKeyValue(ForcedFailure.UpdateAgentForcedFailureRoot, FailureName, 0);
            if(rs == 1)
            {
                throw new InvalidOperationException(FailureName);
            }
        }

        internal static class ForcedFailure
        {
            public const string UpdateAgentForcedFailureRoot = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Obrotro\\UpdateServices\\UpdateAgent\\ForcedFailure";
            public const string ServiceStartFailure = "ServiceStartFailure";
            public const string ServiceStopFailure = "ServiceStopFailure";
            public const string UpdateAgentInstallationFailure = "UpdateAgentInstallationFailure";
            public const string VdaPackageValidationFailure = "VdaPackageValidationFailure";
            public const string VdaPackageDownloadFailure = "VdaPackageDownloadFailure";
            public const string VusPackageValidationFailure = "VusPackageValidationFailure";
            public const string VusPackageDownloadFailure = "VusPackageDownloadFailure";
        }
    }
}
