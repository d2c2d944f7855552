using Obrotro.Logging;
using System;
using System.IO;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Handles post package validation failure actions, like deleting the download file, backing up logs etc.
    /// </summary>
    internal static class PackageValidationFailureHandler
    {
        /// <summary>
        /// Delete the downloaded package file, if exists. This is to enable VDAUpgrade to re-download the package in case of failures.
        /// Any failures in deletion will not impact the VDAUpgrade package validation step.
        /// </summary>
        /// <param name="downloadedFilePath">Download file, including absolute path, to delete.</param>
        public static void DeleteDownloadedFile(string downloadedFilePath)
        {
            // Every failure is logged and swallowed, so cleanup can never replace the validation
            // error that the caller is reporting.
            try
            {
                // A null or empty path makes File.Exists return false, so such input is logged as
                // missing and nothing is deleted.
                if (!File.Exists(downloadedFilePath))
                {
                    CustomLogger.TraceError("Downloaded file does not exist. Path: " + downloadedFilePath);
                    return;
                }

                File.Delete(downloadedFilePath);
                CustomLogger.TraceInfo("Successfully deleted downloaded file. Path: " + downloadedFilePath);
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"Failed to delete downloaded file. Path: {downloadedFilePath}. Exception: {ex}");
            }
        }
    }
}
