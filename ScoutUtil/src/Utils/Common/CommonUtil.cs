/*
 * Stateless static helpers for the local host and remote machines. They build and compare the
 * local fully qualified name, read a service start mode, the OS caption and WMI properties, and
 * check names and paths. They also grant folder access, hash strings, walk the WPF visual tree,
 * locate install-relative trace and CTL folders from the registry, zip a folder tree and map a
 * drive path to an administrative share path. The methods do not depend on each other's state.
 * Several catch failures, log them through Logging and return an empty or default value, others
 * let exceptions through, and GetRemotePath logs and rethrows.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace ScoutUtil.Utils.Common
{
    public static class CommonUtil
    {

        /// <summary>
        /// Appends the machine's DNS domain to the host name unless the host name already ends with
        /// it, ignoring case. Host web01 with domain corp.local gives web01.corp.local, and host
        /// web01.corp.local stays as is. With no domain, the bare host name is returned.
        /// </summary>
        public static string getLocalMachineFQDN()
        {

            string computerDomainName = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            string result = System.Net.Dns.GetHostName();

            if (!String.IsNullOrEmpty(computerDomainName))
            {
                computerDomainName = '.' + computerDomainName;

                if (!result.ToLower().EndsWith(computerDomainName.ToLower()))
                {
                    result = result + computerDomainName;
                }
            }

            return result;

        }

        public static string GetOSFriendlyName()
        {
            string result = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem");
                // Takes the Caption of the first Win32_OperatingSystem instance. If the query
                // yields none, indexing the null result throws and the catch leaves the empty
                // string.
                result = searcher.Get().OfType<ManagementObject>().FirstOrDefault()["Caption"].ToString();
            }
            catch (Exception ex)
            {
                Logging.Error("Failed to get OS version: " + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Compares with getLocalMachineFQDN ignoring case, so a bare host name matches only when
        /// the machine has no DNS domain.
        /// </summary>
        public static bool isLocalMachine(String originalFQDN)
        {
            if (originalFQDN == null)
            {
                return false;
            }

            return originalFQDN.ToLower().Equals(getLocalMachineFQDN().ToLower());

        }

        public static bool isSameDiomainAsLocal(String originalFQDN)
        {

            if (originalFQDN == null)
            {
                return false;
            }

            // Drops everything up to and including the first dot and compares the rest with the
            // local DNS domain, ignoring case, so web01.corp.local gives corp.local. A name with
            // no dot is compared whole, because IndexOf returns -1 and the substring then starts
            // at 0.
            return (originalFQDN.Substring(originalFQDN.IndexOf('.') + 1).ToLower()).Equals(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName.ToLower());

        }

        /// <summary>
        /// Starts the service only when its registry start mode is Automatic and it is not already
        /// running. It does not wait for the Running state, and any error, including a missing
        /// service, is logged at debug level only.
        /// </summary>
        public static void TryStartServiceLocal(String serviceName)
        {
            System.ServiceProcess.ServiceController svc = null;
            try
            {
                svc = new System.ServiceProcess.ServiceController(serviceName);
                if (IsServiceStartTypeAutoLocal(serviceName))
                {
                    if (!svc.Status.Equals(System.ServiceProcess.ServiceControllerStatus.Running))
                    {
                        Logging.Debug("try to start service [" + serviceName + "] current status:[" + svc.Status + "]");
                        svc.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // skip if the service is not installed
                Logging.Debug("try to start service [" + serviceName + "] failed:" + ex.Message);
            }
        }

        public static bool IsServiceStartTypeAutoLocal(String serviceName)
        {
            try
            {
                // Reads the Start value under the service's registry key, using Disabled when the
                // value is absent. When the key itself is missing, GetValue returns null, the cast
                // to the enum throws and the catch returns false.
                return ((System.ServiceProcess.ServiceStartMode)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\" + serviceName, "Start", System.ServiceProcess.ServiceStartMode.Disabled) == System.ServiceProcess.ServiceStartMode.Automatic);
            }
            catch
            {
                return false;
            }
        }

        public static bool ValidateUploadName(string name)
        {
            // Accepts any non-empty name free of characters invalid in a file name. Both slash
            // kinds count as invalid, so only a bare name passes.
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public static bool ValidateCaseNumber(string caseNumber)
        {
            var checkResult = false;
            try
            {
                // Null, empty or any text up to 16 characters passes, so 16 characters gives true
                // and 17 gives false. No format is checked.
                if (string.IsNullOrEmpty(caseNumber) || caseNumber.Length <= 16)
                    checkResult = true;
            }
            catch (Exception)
            {
            }
            return checkResult;
        }

        /// <summary>
        /// Returns path components from the last one back toward the root, leaving the root out.
        /// C:\logs\app.txt gives app.txt then logs, because for C:\ GetFileName is empty and
        /// GetDirectoryName is null, which ends the loop.
        /// </summary>
        public static string[] SplitPath(string path)
        {
            var dirs = new List<string>();

            do
            {
                var file = Path.GetFileName(path);
                var dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(file))
                    dirs.Add(file);
                path = dir;
            } while (!string.IsNullOrEmpty(path));

            return dirs.ToArray();
        }

        public static void AddFullControlForCurrentUser(string folderPath)
        {
            try
            {
                // get current user
                WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
                string userName = windowsIdentity.Name;

                // check and add full control ACL for current user for auto login mode
                DirectorySecurity directoryAccess = Directory.GetAccessControl(folderPath);
                // Reads only explicit rules, not inherited ones. Any rule whose identity equals
                // the current user name, ignoring case, and that carries the FullControl flag
                // counts as already granted.
                foreach (FileSystemAccessRule rule in directoryAccess.GetAccessRules(true, false, typeof(NTAccount)))
                {
                    if (string.Compare(rule.IdentityReference.Value, userName, true) == 0 && rule.FileSystemRights.HasFlag(FileSystemRights.FullControl))
                    {
                        Logging.Debug("Current user has full control access to folder " + folderPath);
                        return;
                    }
                }
                // The new rule is inherited by files and subfolders. SetAccessControl is what
                // applies it, since AddAccessRule only changes the in-memory security object.
                directoryAccess.AddAccessRule(new FileSystemAccessRule(userName, FileSystemRights.FullControl, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(folderPath, directoryAccess);
                Logging.Debug("Add full access to [" + folderPath + "] for current user.");
            }
            catch (Exception ex)
            {
                // Log error but don't throw exception as this is not critical
                // The operation can still proceed even if ACL cannot be modified
                Logging.Debug("Try to add full access to [" + folderPath + "] for current user failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the first UUID that Win32_ComputerSystemProduct reports on localhost, or the
        /// preset fallback string when the WMI helper returns null.
        /// </summary>
        public static string GetMachineUUID()
        {
            var uuid = "00000000-0000-0000-0000-000000000000";
            var hardwareInfos = GetWmiObjectProperties<string>("localhost", "uuid", "SELECT UUID FROM Win32_ComputerSystemProduct");

            if (hardwareInfos != null && hardwareInfos.Length > 0)
            {
                uuid = hardwareInfos[0];
            }
            return uuid;
        }

        /// <summary>
        /// Connects to root\CIMV2 on the given host, runs the query and casts the named property of
        /// every result to T. Errors are logged, and values gathered before a failure are kept. An
        /// empty result, whether from no rows or an early failure, comes back as null rather than
        /// an empty array.
        /// </summary>
        public static T[] GetWmiObjectProperties<T>(string host, string name, string query)
        {
            List<T> values = new List<T>();

            try
            {
                ManagementScope managementScope = new ManagementScope(String.Format("\\\\{0}\\root\\CIMV2", host), null);
                managementScope.Connect();

                ObjectQuery objectQuery = new ObjectQuery(query);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(managementScope, objectQuery);
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    values.Add((T)managementObject[name]);
                }
            }
            catch (Exception ex)
            {
                Logging.Error("GetWmiObjectProperties failed: " + ex.Message);
            }

            if (!values.Any())
            {
                return null;
            }
            return values.ToArray();

        }

        /// <summary>
        /// Joins pairs in enumeration order as key=value&amp; with a trailing ampersand and no URL
        /// encoding, so {a:1, b:2} gives a=1&amp;b=2&amp;. Null gives an empty string.
        /// </summary>
        public static string DebugGAEvent(IDictionary<string, string> dic)
        {

            StringBuilder parameterString = new StringBuilder();

            if (dic == null)
            {
                return "";
            }
            else
            {
                foreach (var item in dic)
                {
                    parameterString.AppendFormat("{0}={1}&", item.Key, item.Value);
                }
            }

            return parameterString.ToString();
        }

        /// <summary>
        /// Adds the lengths of files at every depth by recursing into each subdirectory. Nothing is
        /// caught, so an access error anywhere aborts the whole call.
        /// </summary>
        public static ulong CalculateDirSize(System.IO.DirectoryInfo d)
        {
            ulong size = 0;
            // Add file sizes.
            System.IO.FileInfo[] fis = d.GetFiles();
            foreach (System.IO.FileInfo fi in fis)
            {
                size += (ulong)fi.Length;
            }
            // Add subdirectory sizes.
            System.IO.DirectoryInfo[] dis = d.GetDirectories();
            foreach (System.IO.DirectoryInfo di in dis)
            {
                size += CalculateDirSize(di);
            }
            return (size);
        }

        public static bool CheckPathLimitation(string filePath)
        {
            // check '\\' or '//' inside path is enough
            return (filePath.Contains(@"//") || filePath.Contains(@"\")) && (filePath.Length <= 260);
        }

        /// <summary>
        /// Computes the SHA256 hash of a given string.
        /// </summary>
        /// <param name="clearText">The input string.</param>
        /// <returns>The SHA256 hash of the input string.</returns>
        public static string Sha256Hash(string clearText)
        {
            var hashAlgo = new System.Security.Cryptography.SHA256CryptoServiceProvider();
            var hashHex = string.Empty;
            var hash = hashAlgo.ComputeHash(Encoding.UTF8.GetBytes(clearText));
            var sb = new StringBuilder();

            // Writes each hash byte as two lowercase hex digits, giving a 64-character string
            // computed over the UTF-8 bytes of the input.
            for (var i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            hashHex = sb.ToString();
            Logging.Debug($"Get local file sha256: {hashHex}");
            return hashHex;
        }

        /// <summary>
        /// Depth-first search that appends every descendant of type T to lstT, each one before its
        /// own children, without adding parent itself. An exception is logged and leaves whatever
        /// was collected so far in the list.
        /// </summary>
        public static void FindVisualChild<T>(DependencyObject parent, ref List<T> lstT) where T : DependencyObject
        {
            try
            {
                if (parent != null)
                {
                    // get control in visual tree
                    T child = default(T);
                    int numVisuals = VisualTreeHelper.GetChildrenCount(parent);
                    for (int i = 0; i < numVisuals; i++)
                    {
                        Visual v = (Visual)VisualTreeHelper.GetChild(parent, i);
                        child = v as T;
                        if (child != null)
                        {
                            lstT.Add(child);
                        }
                        FindVisualChild(v, ref lstT);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Error("FindVisualChild failed: " + ex.Message);
            }
        }
        public static string GetStoreFrontTracesFolderPath()
        {
            // The registry location is passed to Telemetry.RegistryHelpers.Get as path[value
            // name]. The trace folder is returned only when it exists, otherwise the result is an
            // empty string.
            string registryKeyPath = @"HKLM:Software\Obrotro\DeliveryServices";
            string keyName = "InstallDir";
            string installDir = Telemetry.RegistryHelpers.Get<string>($"{registryKeyPath}[{keyName}]");
            if (installDir != null)
            {
                string tracesDirPath = System.IO.Path.Combine(installDir, @"Admin\trace");
                if (System.IO.Directory.Exists(tracesDirPath))
                {
                    return tracesDirPath;
                }
            }
            return string.Empty;
        }

        public static string GetComponentsGuidsCtlFolderPath()
        {
            string registryKeyPath = @"HKLM:Software\Obrotro\Install\TelemetryService";
            string keyName = "InstallLocation";
            string installDir = Telemetry.RegistryHelpers.Get<string>($"{registryKeyPath}[{keyName}]");
            if (installDir != null)
            {
                // The returned folder keeps its trailing backslash. An empty result means either
                // the registry value is absent or the folder does not exist.
                string tracesDirPath = Path.Combine(installDir, @"Telemetry Service\TelemetryModule\ComponentsCtlConfiguration\");
                if (Directory.Exists(tracesDirPath))
                {
                    return tracesDirPath;
                }
            }
            return string.Empty;
        }

        public static List<string> GetAdditionalCtlFilePathList(string componentsGuidsCtlFolderPath)
        {
            List<string> filePathList = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(componentsGuidsCtlFolderPath))
                {
                    // Searches only the top level of the folder and also echoes each match to the
                    // console. A null or empty folder gives an empty list, and an enumeration
                    // error keeps only the paths found before it.
                    foreach (var item in Directory.EnumerateFiles(componentsGuidsCtlFolderPath, "*.ctl"))
                    {
                        Console.WriteLine(item);
                        filePathList.Add(item);
                    }

                    Logging.Debug($"The Additional CTL file path list is {string.Join(",", filePathList)}");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("GetAdditionalCtlFilePathList failed: " + ex.Message);
            }
            return filePathList;
        }

        /// <summary>
        /// Adds each file as an entry named entryBasePath plus the file name, then recurses with
        /// the subfolder name appended, so the folder tree is mirrored inside the archive. Empty
        /// folders get no entry.
        /// </summary>
        public static void ZipAllFilesAndSubDirectories(string sourceDirectory, ZipArchive archive, string entryBasePath)
        {
            try
            {
                // Add file to zip
                foreach (var file in Directory.GetFiles(sourceDirectory))
                {
                    if (File.Exists(file))
                    {
                        Logging.Debug("Copying file: " + file);

                        // Create a relative path for the entry
                        string entryFileStr = Path.Combine(entryBasePath, Path.GetFileName(file));
                        Logging.Debug("Entry file: " + entryFileStr);
                        // A file that cannot be added is logged and skipped, so the rest of the
                        // folder still goes in.
                        try
                        {
                            archive.CreateEntryFromFile(file, entryFileStr);
                        }
                        catch (Exception)
                        {
                            Logging.Error("Create entry from file failed.");
                        }
                    }
                }

                // Recursively add subdirectories
                foreach (var subdirectory in Directory.GetDirectories(sourceDirectory))
                {
                    string subdirectoryName = Path.GetFileName(subdirectory);
                    string subEntryBasePath = Path.Combine(entryBasePath, subdirectoryName);
                    ZipAllFilesAndSubDirectories(subdirectory, archive, subEntryBasePath);
                }
            }
            catch (Exception e)
            {
                // A failure to list a folder ends work on that folder and its subfolders only, and
                // the caller's loop carries on.
                Logging.Error("Zip AllFilesAndSubDirectories from " + sourceDirectory + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Turns a drive-letter path into an administrative share path, so C:\Logs\ becomes C$\Logs
        /// with the trailing backslash removed. Null, empty or non drive-letter input raises
        /// ArgumentException, which is logged and rethrown.
        /// </summary>
        public static string GetRemotePath(string localPath)
        {
            try
            {
                if (string.IsNullOrEmpty(localPath))
                {
                    throw new ArgumentException("Local path cannot be null or empty.");
                }

                Regex pathRegexCheck = new Regex(@"^[a-z]:\\", RegexOptions.IgnoreCase);

                if (pathRegexCheck.IsMatch(localPath))
                {
                    string remotePath = localPath.Replace(":", "$");
                    if (remotePath.EndsWith(@"\"))
                    {
                        remotePath = remotePath.TrimEnd('\\');
                    }
                    return remotePath;
                }
                else
                {
                    throw new ArgumentException("Invalid local path format.");
                }
            }
            catch (Exception ex)
            {
                Logging.Error("GetRemotePath failed: " + ex.Message);
                throw;
            }
        }
    }
}
