/*
 * Locates, checks, fetches and packages the CDC diagnostic tooling and its logs. The path
 * properties build every location from the temp folder, Constants.CdcInstallPath or
 * Constants.TelemetryDataPath. CheckTool sets a status on a RowToolData from a file check, a
 * registry lookup or a fixed answer. DownloadTools and GetCdcTool put tools or the CDC package on
 * disk, with GetCdcTool reading the package location from CdcZipFullPath.
 * ZipDirectoryToExistingFile picks the archive and its mode, ZipDirecotry opens it, and
 * ZipAllFilesAndSubDirectories walks the log folder recursively; download, extraction and
 * per-entry zip errors are logged rather than thrown.
 */
using ScoutUtil.Utils.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ScoutUtil.Models;
using ScoutUtil.Properties;
using System.Net;
using Microsoft.Win32;
using Telemetry;

namespace ScoutUtil.Utils
{
    public static class CdcUtil
    {
        /// <summary>
        /// The log folder, the start-script log inside it and the zip beside it all sit in the user
        /// temp folder, e.g. %TEMP%\Scout-CDC-Log.zip.
        /// </summary>
        public static string DefaultPath => Path.Combine(Path.GetTempPath(), "Scout-CDC-Log");
        public static string DefaultStartScriptLogPath => Path.Combine(Path.GetTempPath(), "Scout-CDC-Log", "StartScriptLog.txt");

        public static string DefaultZipPath => Path.Combine(Path.GetTempPath(), "Scout-CDC-Log.zip");

        /// <summary>
        /// Bundled tools live here; CheckTool joins each tool's own subfolder onto this path.
        /// </summary>
        public static string CdcToolsDirectory => Path.Combine(Constants.CdcInstallPath, "Lib\\Resources\\Tools");

        public static string DefaultCdcConfigFilePath => Path.Combine(Constants.TelemetryDataPath, "CDC.Config.json");

        public static string CdcScriptPath => Path.Combine(Constants.CdcInstallPath, "CDC.ps1");

        public static void CheckTool(RowToolData tool)
        {
            string status;
            // The name is lowercased, so "ProcMon" and "procmon" both check
            // ProcessMonitor\Procmon.exe under CdcToolsDirectory; eventviewer, perfmon, netsh and
            // psr are reported present without any check.
            switch (tool.Tool.ToLower())
            {
                case "debugview":
                    status = CheckToolviaPath(Path.Combine(CdcToolsDirectory, "DebugView\\Dbgview.exe"));
                    break;
                case "procmon":
                    status = CheckToolviaPath(Path.Combine(CdcToolsDirectory, "ProcessMonitor\\Procmon.exe"));
                    break;
                case "procdump":
                    status = CheckToolviaPath(Path.Combine(CdcToolsDirectory, "Procdump\\procdump.exe"));
                    break;
                case "wpr":
                    // WPR is looked for in System32 under the Windows directory rather than in the
                    // bundled tools folder.
                    status = CheckToolviaPath(Path.Combine(Environment.GetEnvironmentVariable("windir"), "System32\\wpr.exe"));
                    break;
                case "wireshark":
                    // Wireshark is judged by an uninstall registry entry and reported as installed
                    // or not installed instead of present or not present.
                    if (CheckInstalledviaRegistry("wireshark"))
                    {
                        status = Resources.CdcStatusInstalled;
                    }
                    else
                    {
                        status = Resources.CdcStatusNotInstalled;
                    }
                    break;
                case "eventviewer":
                    status = Resources.CdcStatusPresent;
                    break;
                case "perfmon":
                    status = Resources.CdcStatusPresent;
                    break;
                case "netsh":
                    status = Resources.CdcStatusPresent;
                    break;
                case "psr":
                    status = Resources.CdcStatusPresent;
                    break;
                // An unknown tool name gives not present rather than an error.
                default:
                    status = Resources.CdcStatusNotPresent;
                    break;
            }

            tool.Status = status;
        }

        public static string CheckToolviaPath(string path)
        {
            return File.Exists(path) ? Resources.CdcStatusPresent : Resources.CdcStatusNotPresent;
        }

        /// <summary>
        /// Searches the native and the Wow6432Node uninstall keys under HKLM for any entry whose
        /// lowercased DisplayName contains c_name; c_name is not lowercased, so it must be passed
        /// in lower case, as CheckTool does with "wireshark".
        /// </summary>
        public static bool CheckInstalledviaRegistry(string c_name)
        {
            string displayName;
            var key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            var uninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            if (uninstallKey != null)
            {
                foreach (RegistryKey k in uninstallKey.GetSubKeyNames().Select(keyName => uninstallKey.OpenSubKey(keyName)))
                {
                    // Entries with no string DisplayName give null here and are skipped.
                    displayName = k.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.ToLower().Contains(c_name))
                    {
                        return true;
                    }
                }

                uninstallKey.Close();
            }

            // The Wow6432Node view holds entries of 32-bit programs on 64-bit Windows.
            key = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            var wow6432UninstallKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(key);
            if (wow6432UninstallKey != null)
            {
                foreach (RegistryKey k in wow6432UninstallKey.GetSubKeyNames().Select(keyName => wow6432UninstallKey.OpenSubKey(keyName)))
                {
                    displayName = k.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.ToLower().Contains(c_name))
                    {
                        return true;
                    }
                }

                wow6432UninstallKey.Close();
            }

            return false;
        }

        /// <summary>
        /// Downloads a zipped tool and unpacks it beside the archive; e.g. url ".../Procmon.zip"
        /// with location "C:\T" saves C:\T\Procmon.zip, extracts to C:\T\Procmon, then deletes the
        /// zip.
        /// </summary>
        public static bool DownloadTools(string url, string location)
        {
            try
            {
                // Wireshark URLs are only passed to PSUtils.LaunchUrl and reported as success,
                // with no download or extraction.
                if (url.ToLower().Contains("wireshark"))
                {
                    PSUtils.LaunchUrl(url);
                    return true;
                }

                var fileName = Path.GetFileName(url);
                var filePath = Path.Combine(location, fileName);
                var folderPath = Path.Combine(location, Path.GetFileNameWithoutExtension(url));
                using (WebClient webCli = new WebClient())
                {
                    webCli.DownloadFile(url, filePath);
                }

                // If the target folder already holds a file of the same name, extraction throws,
                // the archive stays, and the method returns false.
                if (File.Exists(filePath))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(filePath, folderPath);
                    File.Delete(filePath);
                }

                Logging.Info("Tool is downloaded:" + url);
                return true;
            }
            catch (Exception e)
            {
                Logging.Error("Download tools failed: " + e.Message);
            }

            return false;
        }

        /// <summary>
        /// Over 2 GB of files, a fresh CDCLogs.zip is written next to existingZipFile
        /// instead of updating that archive.
        /// </summary>
        public static void ZipDirectoryToExistingFile(string existingZipFile, string directoryName)
        {
            // zip to a new file for file size exceeded 2G scenario
            if (IsLargerThanMaxValue(directoryName))
            {
                // DirectoryInfo is used only to reach the zip's parent folder; e.g.
                // C:\Out\Scout.zip gives C:\Out\CDCLogs.zip.
                var existingZipFileInfo = new DirectoryInfo(existingZipFile);
                string zipFileName = Path.Combine(existingZipFileInfo.Parent.FullName, "CDCLogs.zip");
                Logging.Debug(
                    $"Cdc zip file name: {zipFileName}.");
                if (File.Exists(zipFileName))
                {
                    File.Delete(zipFileName);
                }

                ZipDirecotry(zipFileName, FileMode.Create, ZipArchiveMode.Create, directoryName);
            }
            else
            {
                // Under the size limit, entries are added to the given archive in Update mode,
                // creating the file if it does not exist.
                ZipDirecotry(existingZipFile, FileMode.OpenOrCreate, ZipArchiveMode.Update, directoryName);
            }
        }

        /// <summary>
        /// Disposing the archive when the using block ends writes it to the stream before the
        /// stream closes; errors while adding entries are logged and the partly filled archive is
        /// still written, while a failure of File.Open itself reaches the caller.
        /// </summary>
        private static void ZipDirecotry(string zipFilePath, FileMode mode, ZipArchiveMode zipArchiveMode, string directoryName)
        {
            using (FileStream stream = File.Open(zipFilePath, mode))
            {
                using (ZipArchive archive = new ZipArchive(stream, zipArchiveMode))
                {
                    try
                    {
                        Logging.Debug($"Zipping folder {directoryName} to {stream}: ");
                        ZipAllFilesAndSubDirectories(directoryName, archive, "CDCLogs");
                    }
                    catch (Exception e)
                    {
                        Logging.Error("Zip folder failed: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Counts the files in the folder and its subfolders; a missing folder counts as not larger.
        /// </summary>
        private static bool IsLargerThanMaxValue(string directoryName)
        {
            if (Directory.Exists(directoryName))
            {
                var logsPath = new DirectoryInfo(directoryName);
                // Sizes are summed as long, so large totals do not overflow; the limit is
                // Int32.MaxValue, 2,147,483,647 bytes, so a 3 GB folder returns true.
                var size = logsPath.EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
                Logging.Debug($"Directory {directoryName} size is: {size.ToString()}");
                if (size > Int32.MaxValue)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every entry goes under a "CDCLogs" root, keeping its path relative to the CDC folder.
        /// </summary>
        private static void ZipAllFilesAndSubDirectories(string sourceDirectory, ZipArchive archive, string entryBasePath)
        {
            try
            {
                var fileLists = Directory.GetFiles(sourceDirectory);
                foreach (string eachFile in fileLists)
                {
                    if (File.Exists(eachFile))
                    {
                        Logging.Debug("Coying file: " + eachFile);
                        // E.g. "a.txt" gives CDCLogs\a.txt; "x\y\b.txt" gives CDCLogs\x\y\b.txt.
                        var entryName = Path.Combine(entryBasePath, Path.GetFileName(eachFile));

                        Logging.Debug("Entry file: " + entryName);
                        try
                        {
                            // A file that cannot be added, such as a locked one, is logged and
                            // skipped while the rest continue.
                            archive.CreateEntryFromFile(eachFile, entryName);
                        }
                        catch (Exception e)
                        {
                            Logging.Error(" create entry from file failed.");
                        }
                    }
                }

                var directoryLists = Directory.GetDirectories(sourceDirectory);
                foreach (var eachDirectory in directoryLists)
                {
                    // Recursion extends the entry root by each folder name, e.g. folder x under
                    // the root gives entries under CDCLogs\x.
                    ZipAllFilesAndSubDirectories(eachDirectory, archive, Path.Combine(entryBasePath, Path.GetFileName(eachDirectory)));
                }
            }
            catch (OutOfMemoryException e)
            {
                Logging.Error("Zip CDC logs failed: " + e.Message);
            }
            catch (Exception e)
            {
                Logging.Error("Zip CDC logs failed: " + e.Message);
            }
        }

        /// <summary>
        /// Replaces the CDC install folder with a fresh one, then extracts the CDC package.
        /// </summary>
        public static void GetCdcTool()
        {
            try
            {
                // Removing the old folder first avoids leftover files, since ExtractToDirectory
                // throws when a target file already exists.
                if (Directory.Exists(Constants.CdcInstallPath))
                {
                    Directory.Delete(Constants.CdcInstallPath, true);
                }

                Logging.Debug("Create new folder:" + Constants.CdcInstallPath);
                Directory.CreateDirectory(Constants.CdcInstallPath);

                Logging.Debug("Extract CDC package.");

                // The package is extracted into TelemetryDataPath, not the install folder, so the
                // archive's own folder layout decides where its files land.
                System.IO.Compression.ZipFile.ExtractToDirectory(CdcZipFullPath, Constants.TelemetryDataPath);
                var folderName = new DirectoryInfo(CdcZipFullPath).Parent.Name;
                Logging.Debug($"Removing CDC folder: {folderName}");
                Directory.Delete(folderName, true);
            }
            catch (Exception e)
            {
                // Failures, including a null package path, are only logged as a warning; callers
                // are not told.
                Logging.Warning("Get CDC tool Failed: " + e.Message);
            }
        }

        public static string CdcZipFullPath
        {
            get
            {
                try
                {
                    // With InstallLocation "C:\P", the package path is C:\P\Telemetry Service\CDC
                    // followed by Constants.CdcZipName.
                    var installLocation = RegistryHelpers.Get<string>("HKLM:Software\\Obrotro\\Install\\TelemetryService[InstallLocation]");
                    if (installLocation != null)
                    {
                        return Path.Combine(installLocation, "Telemetry Service\\CDC", Constants.CdcZipName);
                    }
                }
                catch
                {
                    // Any exception while reading the registry gives null, the same as a missing
                    // value.
                    return null;
                }

                return null;
            }
        }
    }
}
