/*
 * Gathers *.UccApilog trace files and connector session logs from the profiles of selected users,
 * and writes each file into the package under a folder for that user. Collect runs three steps in
 * order. InitTargetUserProfiles works out which profile folders to read. InitLyncLogList and
 * InitRtopLogList then search those folders and record each file found, together with its archive
 * entry name, in _bundleEntries. WriteLogFile copies each file into the package under that name.
 * The lists and the map are instance state that is filled during a run and cleared at the end of
 * Collect.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Telemetry.Journal;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class LyncRtopLogCollector : ICollector
    {
        /// <summary>
        /// Maps each connector folder name to the subfolders under it that hold per-session log
        /// folders. For a root R, the first pair yields
        /// R\HDXRTConnectorLC13\MediaEngine\MediaEngineDebugLogs and
        /// R\HDXRTConnectorLC13\LyncMonitorDebugLogs. Only the paths that exist are kept.
        /// </summary>
        private readonly Dictionary<string, string[]> _rtopLogFolders = new Dictionary<string, string[]>
        {
            {
                Rtop18Lync13Connector,
                new[]
                {
                    Rtop18MediaEngine, Rtop18LyncMonitor
                }
            },
            {
                Rtop20Connector,
                new[]
                {
                    Rtop20LogFolder
                }
            }
        };

        /// <summary>
        /// Holds profile folders that belong to a requested user, exist and can be listed.
        /// InitTargetUserProfiles fills it, and both list builders read it.
        /// </summary>
        private readonly List<string> _targetUserProfiles = new List<string>();

        /// <summary>
        /// Holds the trace file paths at first. Once Collect appends the session logs, it holds
        /// every file to be written.
        /// </summary>
        private readonly List<string> _lyncLogList = new List<string>();
        private readonly List<string> _rtopLogList = new List<string>();

        /// <summary>
        /// Maps each source file's full path to its archive entry name, written with forward
        /// slashes. WriteLogFile looks each file up here, and adding the same path twice throws an
        /// ArgumentException.
        /// </summary>
        private readonly Dictionary<string, string> _bundleEntries = new Dictionary<string, string>();

        private const string Sfb2015LogFolder = @"Microsoft\Office\15.0\Lync\Tracing";
        private const string Sfb2016LogFolder = @"Microsoft\Office\16.0\Lync\Tracing";
        private const string LyncLogExtension = @"*.UccApilog";

        private static readonly string Rtop20LogFolder = string.Empty;

        /// <summary>
        /// Remote Desktop for Lync logs are stored in a per user temp folder in the User Profile
        /// </summary>
        private const string Temp = "Temp";

        private const string Rtop18Lync13Connector = "HDXRTConnectorLC13";
        private const string Rtop18MediaEngine = @"MediaEngine\MediaEngineDebugLogs";
        private const string Rtop18LyncMonitor = @"LyncMonitorDebugLogs";
        private const string Rtop20Connector = "HDXRTConnector";

        private const string LyncDirNameInBundle = "Lync";
        private const string RtopDirNameInBundle = "Rtop";

        public const string CollectorId = "sfb";

        /// <summary>
        /// Both tracing folders are tried under each profile's AppData\Local, and either, both or
        /// none may exist.
        /// </summary>
        private static readonly string[] LyncLogFolders = { Sfb2015LogFolder, Sfb2016LogFolder };

        /// <summary>
        /// Queries WMI for every user profile and turns each SID into an account name. A profile
        /// path is kept when that name matches one of the requested users, ignoring case. A SID
        /// that cannot be translated is written to the console and skipped. Each matching path is
        /// then kept only if it exists and a file listing succeeds; each rejected path is noted in
        /// the journal.
        /// </summary>
        private void InitTargetUserProfiles(PackageContext context)
        {
            var rtopLogTargetUsers = CollectorParameterParser.GetRtopLogTargetUsers(context);
            var profiles = new List<string>();
            var searchUserProfiles = new System.Management.ManagementObjectSearcher("Select sid, localpath From win32_userprofile");
            foreach (var userProfile in searchUserProfiles.Get())
            {
                var sid = userProfile["sid"].ToString();
                var localpath = userProfile["localpath"].ToString();

                var objsid = new SecurityIdentifier(sid);
                try
                {
                    var username = objsid.Translate(typeof(NTAccount)).Value;
                    // Translate returns a domain-qualified account name, so a requested name must
                    // match that whole name, apart from case.
                    if (rtopLogTargetUsers.Any(x => x.Equals(username, StringComparison.OrdinalIgnoreCase)))
                    {
                        profiles.Add(localpath);
                    }
                }
                catch (IdentityNotMappedException ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            foreach (var profile in profiles)
            {
                if (!Directory.Exists(profile))
                {
                    context.Journal.AddMessage(CollectorId, "Folder {0} does not exist!", profile);
                    continue;
                }

                try
                {
                    // The listing is only a probe and its result is discarded. An
                    // UnauthorizedAccessException drops the profile before it is added.
                    Directory.GetFiles(profile);
                }
                catch (UnauthorizedAccessException)
                {
                    context.Journal.AddMessage(CollectorId, "No permission to read folder {0}!", profile);
                    continue;
                }
                _targetUserProfiles.Add(profile);
            }
        }

        private void InitLyncLogList()
        {
            var lyncLogFolders = new List<string>();
            foreach (var profile in _targetUserProfiles)
            {
                lyncLogFolders.AddRange(LyncLogFolders.Select(folder => Path.Combine(profile, @"AppData\Local", folder)).Where(Directory.Exists));
            }

            foreach (var folder in lyncLogFolders)
            {
                var internalLogs = Directory.EnumerateFiles(folder, LyncLogExtension, SearchOption.TopDirectoryOnly);
                _lyncLogList.AddRange(internalLogs);
                foreach (var log in internalLogs)
                {
                    var user = log.Split('\\')[2];
                    //put it into dir named <user>\Lync\{date}_{time}_SfBSDK_xxxxx.UccApilog
                    var bundleEntry = Path.Combine(ZipEntryName, user, LyncDirNameInBundle, Path.GetFileName(log));
                    bundleEntry = bundleEntry.Replace("\\", "/");
                    _bundleEntries.Add(log, bundleEntry);
                }
            }
        }

        /// <summary>
        /// Builds the session log list in four passes. It finds log roots under each profile's Temp
        /// folder, expands them with the connector subfolders in _rtopLogFolders, and collects the
        /// files in each session folder one level down. It then registers each file under an entry
        /// name made from its path below Temp.
        /// </summary>
        private void InitRtopLogList()
        {
            var tempFolders = _targetUserProfiles.Select(profile => Path.Combine(profile, @"AppData\Local", Temp)).ToList();
            var connectorFolders = tempFolders.Select(f => Path.Combine(f, "Obrotro")).Where(Directory.Exists).ToList();

            var logRootFolders = new List<string>();
            // Loops over the existing temp folders only, so a profile with no such folder is
            // skipped and the run goes on.
            foreach (var tempFolder in tempFolders.Where(Directory.Exists))
            {
                // Keeps the subfolders of Temp whose last path part is made only of digits, so
                // Temp\2 is kept but Temp\2a is not. The last path part is the text after the last
                // backslash.
                var regex = new System.Text.RegularExpressions.Regex(@"^\d+$");
                var rdsshLogFolders = Directory.GetDirectories(tempFolder)
                    .Where(dir => regex.IsMatch(dir.Remove(0, dir.LastIndexOf('\\') + 1)));
                logRootFolders.AddRange(rdsshLogFolders);
            }

            // Inside each numbered folder, the logs sit under a further "Obrotro" folder. Those
            // are then joined with the unnumbered connector folders found directly under Temp.
            logRootFolders = logRootFolders.Select(folder => Path.Combine(folder, @"Obrotro")).ToList();
            logRootFolders.AddRange(connectorFolders);

            var rtopLogFolders = new List<string>();
            foreach (var folder in logRootFolders)
            {
                foreach (var pair in _rtopLogFolders)
                {
                    var connectorFolder = pair.Key;
                    var location = pair.Value;
                    foreach (var subFolder in location.Select(subFolder => Path.Combine(folder, connectorFolder, subFolder)).Where(Directory.Exists))
                    {
                        rtopLogFolders.Add(subFolder);
                    }
                }
            }

            foreach (var folder in rtopLogFolders)
            {
                // Only files directly inside each session folder are taken. Files lying in the
                // connector subfolder itself, or more than one level down, are not collected.
                foreach (var sessionFolder in Directory.GetDirectories(folder))
                {
                    foreach (var data in Directory.GetFiles(sessionFolder))
                    {
                        // GetDirectories and GetFiles return full paths here, and Path.Combine
                        // keeps only the last rooted argument. The stored value is therefore the
                        // file's full path.
                        _rtopLogList.Add(Path.Combine(folder, sessionFolder, data));
                    }
                }
            }

            foreach (var log in _rtopLogList)
            {
                var rtopLogFolder = log.Split(new[] { @"AppData\Local\Temp\" }, StringSplitOptions.None);
                var user = log.Split('\\')[2];
                var bundleEntry = Path.Combine(ZipEntryName, user, RtopDirNameInBundle, rtopLogFolder[1]);
                bundleEntry = bundleEntry.Replace("\\", "/");
                _bundleEntries.Add(log, bundleEntry);
            }
        }

        /// <summary>
        /// User profile, Lync log, RTOP log list
        /// </summary>
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            context.Journal.AddMessage(CollectorID, @"Beginning skype for business log collection.");

            // The three Init steps must run in this order, because the list builders read
            // _targetUserProfiles. Any exception escaping them or the writing loop ends the run
            // with one journal message, and files already written stay in the package.
            try
            {
                InitTargetUserProfiles(context);
                InitLyncLogList();
                InitRtopLogList();
                // Appends the session logs so that a single list drives the writing.
                _lyncLogList.AddRange(_rtopLogList);

                if (context.isParallel)
                {
                    // In parallel mode, files are written concurrently and _bundleEntries is only
                    // read. WritePackage is then called from several threads at once.
                    Parallel.ForEach(_lyncLogList, file =>
                    {
                        WriteLogFile(packageWriter, context, file);
                    });
                }
                else
                {
                    foreach (var file in _lyncLogList)
                    {
                        WriteLogFile(packageWriter, context, file);
                    }
                }

                context.Journal.AddMessage(CollectorID, @"Skype for business log collection completed.");
            }
            catch (Exception e)
            {
                context.Journal.AddMessage(CollectorID, @"An exception occurred while collecting skype for business logs: {0}", e.ToString());
            }

            // The clearing sits outside the try, so it runs after both success and failure, and a
            // later Collect on the same instance starts empty. Without it, registering a path
            // again in _bundleEntries would throw.
            _targetUserProfiles.Clear();
            _lyncLogList.Clear();
            _rtopLogList.Clear();
            _bundleEntries.Clear();
        }

        public string CollectorID
        {
            get { return CollectorId; }
        }

        public string ZipEntryName
        {
            get { return @"SfB"; }
        }
        /// <summary>
        /// Returns true without checking anything. Whether any file exists is found out only during
        /// Collect.
        /// </summary>
        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        /// <summary>
        /// Opens the file for reading while letting other processes keep it open for reading and
        /// writing, so logs still held by a running client can be copied. IO, security and access
        /// errors are journaled, that file is skipped, and the run continues.
        /// </summary>
        public void WriteLogFile(IPackageWriter packageWriter, PackageContext context, string file)
        {
            try
            {
                // Copy in share mode
                using (var ifstream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    ifstream.Seek(0, SeekOrigin.Begin);
                    // The entry name comes from _bundleEntries, so only paths registered by the
                    // Init methods can be written.
                    packageWriter.WritePackage(_bundleEntries[file], ifstream);
                    context.Journal.AddMessage(CollectorID, @"Added file " + _bundleEntries[file]);
                }
            }
            catch (IOException ex)
            {
                context.Journal.AddMessage(CollectorID, @"Exception Occurred: {0}", ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                context.Journal.AddMessage(CollectorID, @"Exception Occurred: {0}", ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                context.Journal.AddMessage(CollectorID, @"Exception Occurred: {0}", ex.Message);
            }
        }
    }
}
