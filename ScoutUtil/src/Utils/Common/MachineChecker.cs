/*
 * Runs the pre-checks that decide whether a machine can be used: reachability, PowerShell version,
 * local app data folder, telemetry install folder and telemetry version. Each check returns true
 * on success and then leaves the caller's statusText and fix references as they were. On failure
 * it fills those references with resource strings for display and returns false. The local-machine
 * flag skips the ping and version checks and makes the PSUtils calls receive null instead of the
 * machine name.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using ScoutUtil.Utils.HealthCheck;
using System.Reflection;
using System.Diagnostics;

namespace ScoutUtil.Utils.Common
{
    public static class MachineChecker
    {
        public static bool Ping(bool isLocalMachine, string machineName, ref string statusText, ref string fix)
        {
            if (isLocalMachine)
            {
                return true;
            }

            Ping myPing = new Ping();
            try
            {
                // Sends one ping with the default timeout. Any status other than Success, or an
                // exception such as an unresolvable name, falls through to the failure result.
                if (myPing.Send(machineName).Status == IPStatus.Success)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Error($"Ping failed for machine {machineName}", ex);
            }

            statusText = HealthCheckBrandingUtil.StatusPing;
            fix = Properties.Resources.RowFixPing;
            Logging.Warning($"Scout cannot reach the machine: {machineName}, make sure the machine is powered on.");
            return false;
        }

        public static bool CheckPowershellVersion(bool isLocalMachine, string machineName, ref string statusText, ref string fix)
        {
            int psVersion = PSUtils.CheckPSVersion(isLocalMachine ? null : machineName);

            // A version above 2 passes. -1 is reported as a network problem, and any other value,
            // such as 2, as an outdated PowerShell.
            if (psVersion > 2)
            {
                return true;
            }

            if (psVersion == -1)
            {
                statusText = Properties.Resources.RowStatusNetwork;
                fix = Properties.Resources.RowFixNetwork;
            }
            else
            {
                statusText = HealthCheckBrandingUtil.StatusPS;
                fix = Properties.Resources.RowFixPS;
            }

            return false;
        }

        public static bool CheckLocalAppDataDir(bool isLocalMachine, string machineName, ref string localAppDataPath, ref string statusText, ref string fix)
        {
            // On success the found path is copied into localAppDataPath, and on failure only fix
            // varies. A remote path that was found but is not reachable as a folder points to file
            // and printer sharing. A missing path, or a missing local folder, points to the app
            // data fix.
            string localAppDataDir = isLocalMachine ? PSUtils.GetLocalAppDataDir(null) : PSUtils.GetLocalAppDataDir(machineName);

            if (!string.IsNullOrEmpty(localAppDataDir))
            {
                if (CheckLocalAppDataDirExists(isLocalMachine, machineName, localAppDataDir))
                {
                    localAppDataPath = localAppDataDir;
                    return true;
                }
                else
                {
                    fix = isLocalMachine ? Properties.Resources.RowFixLocalAppDataDir : Properties.Resources.RowFixFileAndPrinterSharing;
                }
            }
            else
            {
                fix = Properties.Resources.RowFixLocalAppDataDir;
            }

            statusText = Properties.Resources.RowStatusLocalAppDataDir;
            return false;
        }

        public static bool CheckLocalAppDataDirExists(bool isLocalMachine, string machineName, string localAppDataPath)
        {
            if (isLocalMachine)
            {
                return Directory.Exists(localAppDataPath);
            }
            else
            {
                string remoteLocalAppDataDir = "";
                Regex pathRegexCheck = new Regex(@"^[a-z]:\\", RegexOptions.IgnoreCase);

                if (pathRegexCheck.IsMatch(localAppDataPath))
                {
                    remoteLocalAppDataDir = localAppDataPath.Replace(":", "$");
                    if (remoteLocalAppDataDir.EndsWith(@"\"))
                    {
                        remoteLocalAppDataDir = remoteLocalAppDataDir.TrimEnd('\\');
                    }
                }
                return Directory.Exists(String.Format("\\\\{0}\\{1}", machineName, remoteLocalAppDataDir));
            }
        }

        public static bool CheckTelemetryInstallDir(bool isLocalMachine, string machineName, ref string telemetryInstallLocation, ref string statusText, ref string fix)
        {
            // Any non-empty install folder passes and is copied into telemetryInstallLocation,
            // without checking that it exists.
            string installDir = isLocalMachine ? PSUtils.GetTelemetryInstallDir(null) : PSUtils.GetTelemetryInstallDir(machineName);

            if (!string.IsNullOrEmpty(installDir))
            {
                telemetryInstallLocation = installDir;
                return true;
            }

            statusText = Properties.Resources.RowStatusTelemetry;
            fix = Properties.Resources.RowFixTelemetry;
            return false;
        }

        /// <summary>
        /// Reads the ProductVersion of TelemetryModule\Telemetry.dll under the given folder,
        /// defaulting to the folder of the running assembly. A missing file or other error is
        /// logged and gives an empty string.
        /// </summary>
        public static string GetTelemetryVersionInScoutFolder(string scoutPath = null)
        {
            string version = string.Empty;
            try
            {
                if (scoutPath == null)
                {
                    scoutPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }
                return FileVersionInfo.GetVersionInfo(scoutPath + "\\TelemetryModule\\Telemetry.dll").ProductVersion;
            }
            catch (Exception ex)
            {
                Logging.Error($"Check Telemetry Version in local Scout folder failed: {ex.Message}");
            }
            return version;
        }

        /// <summary>
        /// Passes unless the remote version is below both Constants.MINIMUM_REMOTE_VERSION and the
        /// local version. Remote 1.5 against local 1.8, with 1.5 under the minimum, fails, while
        /// remote 1.8 against local 1.8 passes. If either string is empty, the check passes and the
        /// gap is logged as an error.
        /// </summary>
        public static bool CompareTelemetryVersion(string localVersionInScoutFodler, string version)
        {
            if (version == string.Empty || localVersionInScoutFodler == string.Empty)
            {
                Logging.Error("Cannot get remote or local telemetry version");
                return true;
            }
            // Only empty strings take the early return, so a null or unparsable version string
            // makes the Version constructor throw out of this method.
            Version remoteVersion = new Version(version);
            Version minimumRemoteVersion = new Version(Constants.MINIMUM_REMOTE_VERSION);
            if (remoteVersion.CompareTo(minimumRemoteVersion) >= 0)
            {
                Logging.Debug($"Remote telemetry version {remoteVersion} is newer than or equal to {Constants.MINIMUM_REMOTE_VERSION}");
                return true;
            }
            Version localVersion = new Version(localVersionInScoutFodler);
            int flag = remoteVersion.CompareTo(localVersion);
            if (flag > 0)
            {
                Logging.Debug("Remote telemetry version is newer than local telemetry version");
                return true;
            }
            else if (flag < 0)
            {
                Logging.Debug("Remote telemetry version is older than local telemetry version");
                return false;
            }
            Logging.Debug("Remote telemetry version is equal to local telemetry version");
            return true;
        }

        public static bool CheckTelemetryVersion(bool isLocalMachine, string machineName, ref string statusText, ref string fix)
        {
            // The local machine always passes without comparing versions. For a remote one, only a
            // failed comparison sets the status and fix texts.
            if (isLocalMachine)
            {
                return true;
            }

            // get the remote telemetry version
            string remotetelemetryVersion = PSUtils.GetTelemetryVersion(machineName);
            Logging.Debug($"Remote telemetry version: {remotetelemetryVersion}");
            // get the local telemetry version in scout folder
            string localTelemetryVersionInScoutFolder = GetTelemetryVersionInScoutFolder();
            Logging.Debug($"Local telemetry version under Scout folder: {localTelemetryVersionInScoutFolder}");
            // comppare the remote telemetry version to the local one
            bool comparisonResult = CompareTelemetryVersion(localTelemetryVersionInScoutFolder, remotetelemetryVersion);
            if (!comparisonResult)
            {
                statusText = Properties.Resources.RowStatusTelemetryVersion;
                fix = string.Format(Properties.Resources.RowFixTelemetryVersion);
            }
            return comparisonResult;
        }
    }
}
