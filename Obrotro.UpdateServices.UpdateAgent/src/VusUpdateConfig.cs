/*
 * Carries out the install steps for the update agent's own package, driven by
 * InstallManager.Start. OnDownloadAndValidate accepts only two package names, downloads each
 * installer into a folder named by component type and release version, and checks hash, signing
 * thumbprint and certificate. It then records the self-update executable's path in UpdateFile.
 * OnInstall starts that executable, persists Resume and ends the current process. On the next
 * Start, OnResume compares the installed product version with each msi installer's PackageVersion
 * and sets Done or Failure. Every step reports its result only through the manager's State and
 * Error.
 */
using Obrotro.Install;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal class VusUpdateConfig : IInstallConfig
    {
        /// <summary>
        /// The only package names OnDownloadAndValidate accepts. The self-update executable's path
        /// becomes UpdateFile.
        /// </summary>
        private static class Constants
        {
            public const string SelfUpdateFileName = "Obrotro.UpdateServices.SelfUpdate.exe";
            public const string UpgradeAgentMsiName = "ObrotroUpgradeAgent_x64.msi";
        }

        private readonly IHttpClientFactory _httpClientFactory;

        public VusUpdateConfig(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo("New Object Instantiation:" + nameof(VusUpdateConfig));
            this._httpClientFactory = httpClientFactory;
        }

        public void OnInstall(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException("manager");
            }

            // run a new process for the update service package
            Utility.RunProcessAsync(manager.UpdateFile, string.Empty);
            // Resume is persisted before the process exits. The next Start then finds InProgress
            // with Resume set and calls OnResume instead of downloading again.
            manager.Resume = true;

            // Exit ends the process with code 0, so control does not return to Start and its
            // reboot check does not run on this path.
            Environment.Exit(0);
        }

        public void OnReboot(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException("manager");
            }

            // A failure state already set by an earlier step is kept. Any other state becomes
            // Done.
            if (manager.State != InstallManager.InstallManagerState.Failure &&
                manager.State != InstallManager.InstallManagerState.DownloadFailure &&
                manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        public void OnResume(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException("manager");
            }

            // Only installers whose names contain ".msi" are checked, for example
            // ObrotroUpgradeAgent_x64.msi. The match is case-sensitive, and the self-update
            // executable is skipped.
            foreach (Installer installer in manager.UpgradeInfo.VDAPackageInfo.Installers)
            {
                if (installer.PackageName.Contains(".msi"))
                {
                    // Single throws unless exactly one VUS component entry exists, and First
                    // throws if no related product is found. The versions must match as text
                    // ignoring case, so "7.1.0" against "7.1" counts as a mismatch and sets
                    // Failure. The lookup repeats for each msi installer.
                    if (string.Compare(
                            (from s in ComponentConfiguration.GetAll()
                             where s.ComponentType == ComponentType.VUS
                             select s).Single().UpgradeCode.EnumRelatedProducts().First().ProductVersion,
                            installer.PackageVersion, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        manager.State = InstallManager.InstallManagerState.Failure;
                        break;
                    }
                }
            }

            // An exception from the version lookup leaves State unchanged and propagates.
            // Otherwise a Failure from the loop or an earlier failure state is kept, and every
            // other state becomes Done.
            if (manager.State != InstallManager.InstallManagerState.Failure &&
                manager.State != InstallManager.InstallManagerState.DownloadFailure &&
                manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        public void OnDownloadAndValidate(IInstallManager manager)
        {
            VDAPackageInfo packageInfo = null;

            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException("manager");
            }

            // Every package name is checked before anything is downloaded, so one unexpected name
            // ends the step with nothing fetched. A null UpgradeInfo, VDAPackageInfo or installer
            // list throws here and is caught as ValidationFailure.
            try
            {
                packageInfo = manager.UpgradeInfo.VDAPackageInfo;

                foreach (Installer installer in packageInfo.Installers)
                {
                    if (!string.Equals(installer.PackageName, Constants.SelfUpdateFileName, StringComparison.InvariantCultureIgnoreCase) &&
                        !string.Equals(installer.PackageName, Constants.UpgradeAgentMsiName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        string s_errorMessage = $"VusUpdateConfig.OnDownloadAndValidate: PackageName: {installer.PackageName} is Invalid. Setting the InstallManagerState to Validation Failure ";
                        CustomLogger.TraceError(s_errorMessage);
                        CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PackageValidationFailed,
                            Utility.GetMemberName(this), s_errorMessage);
                        manager.Error =$"{s_errorMessage}";                       
                        manager.State = InstallManager.InstallManagerState.ValidationFailure;
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PackageValidationError, Utility.GetMemberName(this), $"Error : {e}");
                manager.Error = $"Error in Validating Package Info for VUA Upgrade. {e.Message} {e.StackTrace}";
                manager.State = InstallManager.InstallManagerState.ValidationFailure;
                return;
            }
            
            int totalDownloadTimeInMinutes = 0;
            foreach (Installer installer in packageInfo.Installers)
            {
                string downloadedFilePath = string.Empty;
                try
                {
                    // With DownloadLink "L", DownloadPath "P" and SASToken "T", the address
                    // becomes "L/P?T". The trace below logs only "L/P", without the token.
                    string downloadURL = manager.UpgradeInfo.DownloadLink + "/" + installer.DownloadPath + "?" + manager.UpgradeInfo.SASToken;
                    CustomLogger.TraceInfo("Downloading file: " + manager.UpgradeInfo.DownloadLink + "/" + installer.DownloadPath + ", file: " + installer.PackageName);

                    DateTime downloadStartTime = DateTime.UtcNow;
                    // Blocks on the asynchronous download. It passes the relative folder
                    // ComponentType\ReleaseVersion and the package name, and gets back the path of
                    // the saved file.
                    downloadedFilePath = DownloadManager.DownloadFileAsync(_httpClientFactory, downloadURL, Path.Combine(manager.UpgradeInfo.ComponentType.ToString(), manager.UpgradeInfo.ReleaseVersion), installer.PackageName).GetAwaiter().GetResult();
                    // Convert.ToInt32 rounds each duration to the nearest whole minute, with
                    // halves going to even. A 29-second download adds 0, and a 90-second one (1.5)
                    // adds 2.
                    totalDownloadTimeInMinutes += Convert.ToInt32(DateTime.UtcNow.Subtract(downloadStartTime).TotalMinutes);

                    CustomLogger.TraceInfo("Download completed: " + downloadedFilePath);
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.Info);

                    // An empty path or a missing file ends the step as DownloadFailure, and the
                    // remaining installers are not downloaded.
                    if (downloadedFilePath == string.Empty || !File.Exists(downloadedFilePath))
                    {
                        string s_errorMessage = "Update file not found or not accessible, file: " + downloadedFilePath;
                        CustomLogger.TraceError(s_errorMessage);
                        CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.DownloadError,
                            Utility.GetMemberName(this), s_errorMessage);
                        manager.Error = s_errorMessage;
                        manager.State = InstallManager.InstallManagerState.DownloadFailure;
                        return;
                    }
                }
                catch (Exception e)
                {
                    string s_errorMessage = "Failed to Download file " + installer.PackageName + " Message: " + e.Message + " " + e.StackTrace;
                    CustomLogger.TraceError(s_errorMessage);
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PackageValidationFailed,
                        Utility.GetMemberName(this), s_errorMessage);
                    manager.Error = s_errorMessage;
                    manager.State = InstallManager.InstallManagerState.DownloadFailure;
                    return;
                }

                try
                {
                    // All three checks run before any result is examined, so the trace records
                    // each outcome even when an earlier one failed.
                    string calculatedHash = PackageHashValidation.CalculateSHA256Hash(downloadedFilePath);
                    bool hashValidation = PackageHashValidation.CompareHash(calculatedHash, installer.PackageHash);
                    bool thumbPrintValidation = PackageSignatureValidation.VerifyThumbprint(downloadedFilePath, installer);
                    var (certificateValidation, certificateFailureType) = PackageSignatureValidation.CheckIfCertificateIsValid(downloadedFilePath);

                    CustomLogger.TraceInfo($"Package Hash Validation: {hashValidation}");
                    CustomLogger.TraceInfo($"Package Certificate Thumbprint Validation: {thumbPrintValidation}");
                    CustomLogger.TraceInfo($"Package Certificate Validation: {certificateValidation}");

                    if (!hashValidation || !thumbPrintValidation || !certificateValidation)
                    {
                        // Thrown inside the same try, so one catch handles both failed checks and
                        // unexpected errors. A null PackageHash, for example, fails in ToUpper and
                        // is reported as an unexpected error.
                        throw new PackageValidationException
                        {
                            HashValidationFailed = !hashValidation,
                            CalculatedHash = calculatedHash.ToUpper(),
                            ExpectedHash = installer.PackageHash.ToUpper(),
                            ThumbprintValidationFailed = !thumbPrintValidation,
                            CertificateValidationFailed = !certificateValidation,
                            CertificateValidationFailureType = certificateFailureType
                        };
                    }
                }
                catch (Exception ex)
                {
                    // Only the file that failed is deleted. Files validated for earlier installers
                    // remain.
                    PackageValidationFailureHandler.DeleteDownloadedFile(downloadedFilePath);

                    // A validation failure uses the exception's own message. Any other error logs
                    // the whole exception text.
                    string errorMessage = (ex is PackageValidationException) ? ex.Message : $"Package validation unexpected error: {ex}";
                    string s_errorMessage = "Error : " + errorMessage + " , ReleaseName: " + manager.UpgradeInfo.ReleaseVersion + " File: " + installer.PackageName;
                    CustomLogger.TraceError(s_errorMessage);
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PackageValidationError,
                        Utility.GetMemberName(this), s_errorMessage);                    
                    manager.Error = s_errorMessage;
                    manager.State = InstallManager.InstallManagerState.ValidationFailure;
                    return;
                }
            }

            // Reached only after every installer downloaded and validated. State stays as Start
            // left it, InProgress, so Start goes on to OnInstall, which runs this path. With an
            // empty installer list both loops do nothing and the path is still set.
            manager.UpdateFile = Path.Combine(DownloadManager.BaseDownloadPath,
                manager.UpgradeInfo.ComponentType.ToString(),
                manager.UpgradeInfo.ReleaseVersion,
                Constants.SelfUpdateFileName);
        }
    }
}
