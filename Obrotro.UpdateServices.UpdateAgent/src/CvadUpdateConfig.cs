/*
 * Decides whether this machine needs a newer agent release and then downloads, checks and runs its
 * installer, reporting every outcome through the manager passed in. OnDownloadAndValidate compares
 * the installed and release versions. It picks the server or workstation installer from the
 * registry product type, fetches it over HTTPS or from a UNC path, and checks its SHA-256 hash,
 * signing thumbprint and certificate, deleting the file if any check fails. OnInstall runs the
 * file stored in manager.UpdateFile, so the download step must run first. After an install,
 * SetManagerState turns the installer's exit code into the manager's Reboot, Resume or State
 * values, which OnReboot and OnResume later act on.
 */
using Obrotro.Logging;
using Obrotro.UpdateServices.UpdateAgent.Model;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal class CvadUpdateConfig : IInstallConfig
    {
        /// <summary>
        /// Used only for HTTPS downloads; UNC downloads go through DownloadManager without it.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        public CvadUpdateConfig(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo("New Object Instantiation:CvadUpdateConfig");
            _httpClientFactory = httpClientFactory;
        }
        public void OnInstall(IInstallManager manager)
        {
            // The leading and trailing spaces keep appended flags separated, because later parts
            // are concatenated with no separator of their own.
            string vdaInstallCommand = " /noreboot /noresume /quiet /no_mediafoundation_ack ";

            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            // A missing value reads as 0, and only exactly 1 adds the flag, so for example
            // ServerVDI=1 yields " /noreboot /noresume /quiet /no_mediafoundation_ack /servervdi
            // ".
            var servervdiFlag = VersionHelper.GetRegistryKeyValue<int>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent", "ServerVDI", 0);

            if (servervdiFlag == 1)
            {
                vdaInstallCommand += "/servervdi ";
            }

            // Appended verbatim right after the trailing space of the default flags; a null or
            // empty command leaves the default line unchanged.
            string additionalComponentsCommand = manager.UpgradeInfo.Command;

            CustomLogger.TraceInfo("default command is " + vdaInstallCommand);
            CustomLogger.TraceInfo("Additional Components Installation command is " + additionalComponentsCommand);

            if (!string.IsNullOrEmpty(additionalComponentsCommand))
            {
                vdaInstallCommand += additionalComponentsCommand;
            }
            CustomLogger.TraceInfo("Concatenated command is " + vdaInstallCommand);

            // The process exit code is cast straight to InstallerResult, so a code with no
            // matching member, such as 42, falls into the default branch of SetManagerState and
            // becomes Failure.
            var result = (InstallerResult)Utility.RunProcessSync(manager.UpdateFile, vdaInstallCommand, true) ;
            SetManagerState(manager, result);
        }

        /// <summary>
        /// Any state other than the three failure states, including one still in progress, is
        /// promoted to Done here.
        /// </summary>
        public void OnReboot(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            if (manager.State != InstallManager.InstallManagerState.Failure && manager.State != InstallManager.InstallManagerState.DownloadFailure && manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        public void OnResume(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            // The setup executable is taken from a fixed folder under CommonApplicationData, not
            // from manager.UpdateFile.
            string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Obrotro\XenDesktopSetup", "XenDesktopVDASetup.exe");
            // An absent executable is treated as a finished installation whose temporary files
            // have already been removed.
            if (!System.IO.File.Exists(filePath))
            {
                CustomLogger.TraceError("Temporary files are cleared after successful installation.");
                // State can be incorrectly set to success during the reboot
                // Do NOT set state to Failure
                manager.State = InstallManager.InstallManagerState.Done;
                return;
            }

            // The resumed run passes fewer flags than OnInstall: it has no media-foundation
            // acknowledgement, no /servervdi and no additional components command.
            var result = (InstallerResult)Utility.RunProcessSync(filePath, " /noreboot /noresume /quiet ", true);
            SetManagerState(manager, result);
        }

        public void OnDownloadAndValidate(IInstallManager manager)
        {
            // These locals are declared outside both try blocks so that the catch handlers and the
            // validation step can still read what the download step chose.
            string failureMessage;
            Installer selectedInstaller = null;
            string downloadUri = null;
            string downloadInfo = null;
            bool wasCustomDownloadLocationUsed = false;
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            // Any exception in this block ends in DownloadFailure. That includes a null result
            // from Find, an unparsable version string, a malformed URI or a failed download.
            try
            {
                var config = ComponentConfiguration.GetAll().Find(component => component.ComponentType == ComponentType.VDA);
                CustomLogger.TraceInfo("Installed Version on VDA using VersionHelper " + VersionHelper.GetStringRegistryKeyValue(config.RegKey, config.ValueName));
                // System.Version compares component by component. For example, installed 7.15.1000
                // against release 7.15.2000 gives CompareTo > 0 and continues; an equal or lower
                // release stops with Done.
                var installedVersion = new Version(VersionHelper.GetStringRegistryKeyValue(config.RegKey, config.ValueName));
                var releaseVersion = new Version(manager.UpgradeInfo.ReleaseVersion);
                CustomLogger.TraceInfo("Installed Version on VDA " + installedVersion.ToString() + " Released Version " + releaseVersion.ToString());
                if (releaseVersion.CompareTo(installedVersion) <= 0)
                {
                    CustomLogger.TraceError($"Already at the most recent version.");
                    manager.State = InstallManager.InstallManagerState.Done;
                    return;
                }

                CustomLogger.TraceInfo("Download the Installers for version " + releaseVersion.ToString());
                VDAPackageInfo vdapackageInfo = manager.UpgradeInfo.VDAPackageInfo;
                // The installer match is a case-sensitive prefix test on PackageName, and
                // FirstOrDefault yields null when no installer matches.
                Installer vdaWorkstationInstaller = vdapackageInfo.Installers.FirstOrDefault(i => i.PackageName.StartsWith("VDAWorkstationSetup", StringComparison.InvariantCulture));
                Installer vdaServerInstaller = vdapackageInfo.Installers.FirstOrDefault(i => i.PackageName.StartsWith("VDAServerSetup", StringComparison.InvariantCulture));
                // Only "TS" (server) and "WS" (workstation) select an installer; an empty, missing
                // or other value leaves selectedInstaller null and ends in Failure below.
                string productType = VersionHelper.GetRegistryKeyValue<string>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\HDX", "ProductType", string.Empty);

                if (!string.IsNullOrEmpty(productType))
                {
                    if (productType.Equals("TS", StringComparison.InvariantCulture))
                    {
                        selectedInstaller = vdaServerInstaller;
                    }
                    else if (productType.Equals("WS", StringComparison.InvariantCulture))
                    {
                        selectedInstaller = vdaWorkstationInstaller;
                    }
                }

                if (selectedInstaller == null)
                {
                    failureMessage = "No update package found matching this machine type.";
                    CustomLogger.TraceError(failureMessage);
                    manager.Error = failureMessage;
                    manager.State = InstallManager.InstallManagerState.Failure;
                    return;
                }

                string downloadFileName;
                (downloadUri, downloadInfo, downloadFileName, wasCustomDownloadLocationUsed) = GetDownloadInfo(manager.UpgradeInfo, selectedInstaller, productType);

                // downloadInfo is logged rather than downloadUri; for the default path it lacks
                // the query-string token.
                CustomLogger.TraceInfo($"Downloading file: {downloadInfo}, file: {downloadFileName}");
                var downloadStartTime = DateTime.UtcNow;
                // The Uri constructor throws on a relative or malformed string, which the catch
                // below records as DownloadFailure.
                var uri = new Uri(downloadUri);
                
                // Only https and UNC sources are accepted. http or a local drive path such as file
                // scheme reaches the ArgumentException.
                if (uri.Scheme == Uri.UriSchemeHttps)
                {
                    // GetAwaiter().GetResult() blocks this thread until the download finishes and
                    // rethrows the task's own exception rather than an AggregateException.
                    manager.UpdateFile = DownloadManager.DownloadFileAsync(_httpClientFactory, downloadUri, manager.UpgradeInfo.ComponentType.ToString(), downloadFileName).GetAwaiter().GetResult();
                }
                else if (uri.IsUnc)
                {
                    manager.UpdateFile = DownloadManager.DownloadFileFromUncPathAsync(downloadUri, manager.UpgradeInfo.ComponentType.ToString(), downloadFileName).GetAwaiter().GetResult();
                }
                else
                {
                    throw new ArgumentException($"Invalid or unsupported download URI scheme. URI: {uri}");
                }


                // Convert.ToInt32 rounds half to even, so 1.5 minutes logs as 2 and 2.5 minutes
                // also logs as 2.
                var downloadTimeInMinutes = Convert.ToInt32(DateTime.UtcNow.Subtract(downloadStartTime).TotalMinutes);
                CustomLogger.TraceInfo($"Download completed in {downloadTimeInMinutes} minutes: {manager.UpdateFile}");

                if (wasCustomDownloadLocationUsed)
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadCustomLocation, downloadUri);
                }
                else
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadStart);
                }

                // The returned path is rechecked on disk because a download that returns without
                // throwing may still leave no usable file.
                if (string.IsNullOrEmpty(manager.UpdateFile) || !System.IO.File.Exists(manager.UpdateFile))
                {
                    failureMessage = "Update file not found or not accessible, file: " + manager.UpdateFile;
                    CustomLogger.TraceError(failureMessage);
                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.DownloadFileNotFound, Utility.GetMemberName(this, "OnDownloadAndValidate"), failureMessage);
                    manager.Error = failureMessage;
                    manager.State = InstallManager.InstallManagerState.DownloadFailure;
                    return;
                }
            }
            catch (Exception ex)
            {
                // The stack trace is included so the event log entry carries the failure location.
                failureMessage = "Download Failed: " + ex.Message + " " + ex.StackTrace;
                CustomLogger.TraceError(failureMessage);
                if (wasCustomDownloadLocationUsed)
                {
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.DownloadCustomLocationFailed, downloadUri, Utility.GetMemberName(this, "OnDownloadAndValidate"), failureMessage);
                }
                else
                {
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.DownloadFailed, Utility.GetMemberName(this, "OnDownloadAndValidate"), failureMessage);
                }

                manager.Error = failureMessage;
                manager.State = InstallManager.InstallManagerState.DownloadFailure;
                return;
            }

            // This block is reached only after a successful download, so selectedInstaller and
            // manager.UpdateFile are both set here.
            try
            {
                // All three checks run before any decision so the exception can report each failed
                // check, not just the first.
                var packageHash = PackageHashValidation.CalculateSHA256Hash(manager.UpdateFile);
                var isHashMatch = PackageHashValidation.CompareHash(packageHash, selectedInstaller.PackageHash);
                var isThumbprintMatch = PackageSignatureValidation.VerifyThumbprint(manager.UpdateFile, selectedInstaller);
                (bool isCertificateValid, CertificateValidationFailureType? certificateValidationFailureType) = PackageSignatureValidation.CheckIfCertificateIsValid(manager.UpdateFile);
                
                CustomLogger.TraceInfo($"Package Hash Validation: {isHashMatch}");
                CustomLogger.TraceInfo($"Package Certificate Thumbprint Validation: {isThumbprintMatch}");
                CustomLogger.TraceInfo($"Package Certificate Validation: {isCertificateValid}");

                // A single failed check is enough to throw; the catch below handles this exception
                // and unexpected errors in the same way.
                if (!isHashMatch || !isThumbprintMatch || !isCertificateValid)
                {
                    throw new PackageValidationException
                    {
                        HashValidationFailed = !isHashMatch,
                        CalculatedHash = packageHash.ToUpper(),
                        ExpectedHash = selectedInstaller.PackageHash.ToUpper(),
                        ThumbprintValidationFailed = !isThumbprintMatch,
                        CertificateValidationFailed = !isCertificateValid,
                        CertificateValidationFailureType = certificateValidationFailureType
                    };
                }
            }
            catch (Exception ex)
            {
                // Delete the downloaded file in case of package validation failure, in-order to enforce a fresh download in the next attempt.
                PackageValidationFailureHandler.DeleteDownloadedFile(manager.UpdateFile);

                // With a custom location the reported name is the location itself, because the
                // manifest package name may not match that file.
                var fileNameDownloaded = wasCustomDownloadLocationUsed ? downloadInfo : selectedInstaller.PackageName;
                // For a PackageValidationException, Message is assembled from its failure flags,
                // for example a hash mismatch listing both upper-cased hashes.
                failureMessage = ex is PackageValidationException packageValidationException ? packageValidationException.Message : $"Package validation unexpected error: {ex}";
                failureMessage = "Error : " + failureMessage + " , ReleaseName: " + manager.UpgradeInfo.ReleaseVersion + " File: " + fileNameDownloaded;
                
                CustomLogger.TraceError(failureMessage);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.DownloadValidationFailed, Utility.GetMemberName(this, "OnDownloadAndValidate"), failureMessage);
                manager.Error = failureMessage;
                manager.State = InstallManager.InstallManagerState.ValidationFailure;
            }
        }

        /// <summary>
        /// Success and SuccessRebootNeeded both request a reboot, and PartialSuccessAndRebootNeeded
        /// requests a resume, without changing State. NewerVersionFound counts as Done, and every
        /// other code becomes Failure. The return value is true for each case that is not a
        /// failure.
        /// </summary>
        private bool SetManagerState(IInstallManager manager, InstallerResult result)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            switch (result)
            {
                case InstallerResult.PartialSuccessAndRebootNeeded:
                    manager.Resume = true;
                    return true;

                case InstallerResult.SuccessRebootNeeded:
                    manager.Reboot = true;
                    return true;

                case InstallerResult.Success:
                    manager.Reboot = true;
                    return true;

                case InstallerResult.NewerVersionFound:
                    manager.State = InstallManager.InstallManagerState.Done;
                    return true;

                default:
                    manager.State = InstallManager.InstallManagerState.Failure;
                    return false;
            }
        }

        /// <summary>
        /// Members match the installer's numeric exit codes, because callers cast the process
        /// result directly to this type.
        /// </summary>
        private enum InstallerResult
        {
            Success = 0,
            Failed = 1,
            PartialSuccess = 2,
            PartialSuccessAndRebootNeeded = 3,
            FailureAndRebootNeeded = 4,
            UserCanceled = 5,
            MissingCommandLineArgument = 6,
            NewerVersionFound = 7,
            SuccessRebootNeeded = 8,
            FileLockReboot = 9,
            Aborted = 10,
            FailedMedia = 11,
            FailedLicense = 12,
            FailedPrecheck = 13,
            Exit = -1
        }

        private static (string downloadUri, string downloadInfo, string downloadFileName, bool wasCustomDownloadLocationUsed) GetDownloadInfo(UpgradeInfo upgradeInfo,
            Installer installer, string productType)
        {
            // Stays null unless the product type has a non-empty custom location; that null
            // decides both the path choice and the returned flag.
            string customDownloadLocation = null;

            // A "TS" machine takes the server location and a "WS" machine the workstation location;
            // without its own location a machine uses the default path.
            if (productType.Equals("TS", StringComparison.InvariantCulture) &&
                !string.IsNullOrEmpty(upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaServerUri))
            {
                customDownloadLocation = upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaServerUri;
            }
            else if (productType.Equals("WS", StringComparison.InvariantCulture) &&
                !string.IsNullOrEmpty(upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaWorkstationUri))
            {
                customDownloadLocation = upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaWorkstationUri;
            }

            string downloadUri;
            string downloadInfo;
            string downloadFileName;

            if (customDownloadLocation == null)
            {
                // The default URI is formed as link + "/" + path + "?" + token, so link L, path P
                // and token T give "L/P?T". downloadInfo keeps only "L/P".
                downloadUri = upgradeInfo.DownloadLink + "/" + installer.DownloadPath + "?" + upgradeInfo.SASToken;
                downloadInfo = upgradeInfo.DownloadLink + "/" + installer.DownloadPath;
                downloadFileName = installer.PackageName;
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadUsingDefaultPath);
            }
            else
            {
                downloadUri = customDownloadLocation;
                downloadInfo = customDownloadLocation;
                // The local file name is the last path segment of the custom location, for example
                // x.exe from a share path ending in \x.exe.
                downloadFileName = System.IO.Path.GetFileName(customDownloadLocation);
                CustomLogger.TraceInfo($"Customer specified download location will be used. Download URI: {customDownloadLocation}");
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.UsingCustomDownloadLocation, customDownloadLocation);
            }

            // The flag is derived solely from whether a custom location was chosen above.
            return (downloadUri, downloadInfo, downloadFileName, wasCustomDownloadLocationUsed: customDownloadLocation != null);
        }
    }
}
