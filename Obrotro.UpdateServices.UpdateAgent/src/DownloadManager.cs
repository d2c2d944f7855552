/*
 * Downloads an update package either over HTTP through a named client or by copying from a
 * network-share path, and returns the local file path. Both paths retry failures with the same
 * exponential backoff. Before any bytes are written, PrepareDestinationFile creates the target
 * folder under a machine-wide base path, restricts its ACL and deletes any earlier file of the
 * same name. Restricting the ACL requires a canonical DACL, so CanonicalizeDacl reorders the
 * entries first when needed. Every failure is logged and then rethrown to the caller.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.UpdateServices.Common;
using Polly;
using Polly.Extensions.Http;
using Polly.Retry;
using System;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class DownloadManager
    {
        /// <summary>
        /// Retries come after the first try, so a download makes at most five attempts in all.
        /// </summary>
        private const int DownloadRetryCount = 4;
        /// <summary>
        /// The delay before retry n is 5^n / 5 seconds, so retries 1 to 4 wait 1, 5, 25 and 125
        /// seconds, about 2.5 minutes in total.
        /// </summary>
        private static TimeSpan DownloadRetryDelay(int retryAttempt)
        {
           return TimeSpan.FromSeconds(Math.Pow(5, retryAttempt)/5); // Exponential backoff of pow (5, retryAttempt) / 5 seconds
        }

        /// <summary>
        /// Recomputed on each read; all download folders are placed beneath this machine-wide
        /// common application data folder.
        /// </summary>
        public static string BaseDownloadPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                  "Obrotro", "UpgradeServices", "Downloads");
            }
        }

        /// <summary>
        /// Returns the full path of the written file, or throws once retries are exhausted or a
        /// non-transient error status comes back.
        /// </summary>
        public static async Task<string> DownloadFileAsync(IHttpClientFactory httpClientFactory, string source, string destFolder, string fileName) 
        {
            string destinationFile = string.Empty;
            // Thrown exceptions and transient HTTP results (5xx or 408) are retried; any other
            // failing status, such as 404, is returned at once and handled by the status check
            // after the policy.
            AsyncRetryPolicy<HttpResponseMessage> retryPolicy = Policy.Handle<Exception>()
                .OrTransientHttpError()
                .WaitAndRetryAsync(DownloadRetryCount, DownloadRetryDelay, (response, delay, retryCount, context) =>
                {
                    // Result is null when the attempt threw, so the log shows the exception
                    // message in place of a status code.
                    TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(
                    "Making request to CDN to download package, Retry Attempt {0} , Response Code:{1} , WaitTime : {2}", retryCount, response.Result!=null ? (object)response.Result.StatusCode: response.Exception.Message, delay.ToString());
                });

            try
            {
                using (var httpClient = httpClientFactory.CreateClient("ProxyForCDN"))
                {
                    // The folder and ACL are set up and any old file is deleted once, before the
                    // first request, not on each retry.
                    destinationFile = PrepareDestinationFile(destFolder, fileName);
                    using (var response = await retryPolicy.ExecuteAsync(async () =>
                    {
                       
                        CustomLogger.TraceInfo($"DownloadFileAsync: Calling GetAsync with HttpCompletionOption.ResponseHeadersRead");
                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // is streamed to disk instead of being buffered in memory.
                        var response = await httpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);

                        if (!response.IsSuccessStatusCode)
                        {
                            CustomLogger.TraceError($"DownloadFileAsync: GetAsync failed. Status Code: {response.StatusCode}");
                            // A failed response is handed back unread so that the retry policy can
                            // decide whether its status is transient.
                            return response;
                        }

                        CustomLogger.TraceInfo($"DownloadFileAsync: GetAsync returned {response.StatusCode}");
                        using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // FileMode.Create truncates the file, so an attempt that follows a
                            // partly written one starts from an empty file.
                            using (Stream streamToWriteTo = File.Open(destinationFile, FileMode.Create))
                            {
                                CustomLogger.TraceInfo($"DownloadFileAsync: Begin Copy to File Stream");
                                await streamToReadFrom.CopyToAsync(streamToWriteTo).ConfigureAwait(false);
                                CustomLogger.TraceInfo($"DownloadFileAsync: Copy to File stream Completed");
                            }
                        }
                        return response;
                    }).ConfigureAwait(false))
                    {
                            // Reached with a failing status only when it was not transient or the
                            // retries ran out; the exception is logged and rethrown below.
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new Exception($"Download Failed with Status: {response.StatusCode} , Status Code : {Convert.ToInt32(response.StatusCode)}");
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"Failed to download file, source: {source}, destination: {destFolder}, file: {fileName}, exception: {ex}");
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            return destinationFile;
        }

        /// <summary>
        /// Copies a file from a network path into the same destination layout as the HTTP download
        /// and returns the local path.
        /// </summary>
        public static async Task<string> DownloadFileFromUncPathAsync(string sourceUncPath, string destFolder, string fileName) 
        {
            // Every exception is retried here, for example a transient IO error while reading the
            // share.
            AsyncRetryPolicy retryPolicy = Policy.Handle<Exception>()
                .WaitAndRetryAsync(DownloadRetryCount, DownloadRetryDelay, (exception, delay, retryCount, context) =>
                {
                    TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(
                    "Making request to network share to download package, Retry Attempt {0}, Exception Message:{1} , WaitTime : {2}", retryCount, exception.Message, delay.ToString());
                });

            try
            {
                // Checked outside the retry policy, so a missing source fails at once with no
                // backoff waits.
                if (!File.Exists(sourceUncPath))
                {
                    throw new Exception("Network share does not exist. Path: " + sourceUncPath);
                }

                var destinationFile = PrepareDestinationFile(destFolder, fileName);

                CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Downloading from a network share. source: " + sourceUncPath);
                await retryPolicy.ExecuteAsync(async () =>
                {
                    // FileShare.ReadWrite lets the copy proceed while another process still has
                    // the source open for writing.
                    using (Stream inStream = File.Open(sourceUncPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                       // Create truncates, so each retry rewrites the whole file rather than
                       // appending to it.
                       using (Stream streamToWriteTo = File.Open(destinationFile, FileMode.Create))
                        {
                            CustomLogger.TraceInfo($"DownloadFileFromUncPathAsync: Begin Copy to File Stream");
                            await inStream.CopyToAsync(streamToWriteTo);
                            CustomLogger.TraceInfo($"DownloadFileFromUncPathAsync: Copy to File stream Completed");
                        }
                    }
                }).ConfigureAwait(false);
                CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Download from a network share completed");
                return destinationFile;
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"Failed to download file, source: {sourceUncPath}, destination: {destFolder}, file: {fileName}, exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Returns the target path once its folder exists and is restricted; an existing file with
        /// that name is deleted first, so no stale content can survive.
        /// </summary>
        private static string PrepareDestinationFile(string destFolder, string fileName)
        {
            var destinationFolder = CreateDestinationFolder(destFolder);
            var destinationFile = Path.Combine(destinationFolder, fileName);
            if (File.Exists(destinationFile))
                File.Delete(destinationFile);
            return destinationFile;
        }

        private static string CreateDestinationFolder(string folder)
        {
            // If folder is a rooted path, Path.Combine returns it unchanged and the base path is
            // not used.
            string downloadDestination = Path.Combine(BaseDownloadPath, folder);
            var downloadDestinationDir = Directory.CreateDirectory(downloadDestination);
            if (downloadDestinationDir != null)
            {
                // Runs on each call, so an existing folder gets its ACL reapplied as well.
                RestrictAccess(downloadDestinationDir);
            }

            return downloadDestination;
        }


        private static void RestrictAccess(DirectoryInfo directoryInfo)
        {
            CustomLogger.TraceInfo($"RestrictAccess: Entry");
            // NTFS ACLs exist only on Windows (elsewhere GetAccessControl throws
            // PlatformNotSupportedException); there the folder keeps its file-system permissions.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                CustomLogger.TraceInfo($"RestrictAccess: no ACLs on this platform, folder permissions left as they are");
                return;
            }
            // Throws if the folder cannot be read or its ACL cannot be read.
            DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
            bool isCanonicalDacl = false;
            if (directorySecurity != null)
            {
                // Short-circuits: CanonicalizeDacl runs only when the rules are out of order, and
                // its false result leads to the exception below.
                isCanonicalDacl = directorySecurity.AreAccessRulesCanonical || CanonicalizeDacl(directorySecurity);
            }
            else
            {
                throw new ArgumentNullException("Directory Security is Null. Error in RestrictAccess");
            }

            if (isCanonicalDacl)
            {
                CustomLogger.TraceInfo($"DACL are in Canonical Order. Granting Permissions to LocalSystem/NT Authroity System and Administrator");
                // Rules are added only after the DACL is canonical, because AddAccessRule needs a
                // canonical list to work with.
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                // The rules apply to this folder and, by inheritance, to its subfolders and files.
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    system,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                directorySecurity.AddAccessRule(new FileSystemAccessRule(
                    admins,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));

                // Blocks inheritance from the parent and drops the inherited rules, so only
                // explicit entries remain, including these two.
                directorySecurity.SetAccessRuleProtection(true, false);

                // Nothing on disk changes until this call; the earlier steps only edit the
                // in-memory descriptor.
                directoryInfo.SetAccessControl(directorySecurity);
            }
            else
            {
                // Callers see this as a failed download, because the download methods log it and
                // rethrow it.
                throw new Exception("ACLs on Download Folder could not be Canonicalized. Unable to Restrict Access on Download Folder.");
            }

            CustomLogger.TraceInfo($"Exit: RestrictAccess");
        }

        /// <summary>
        /// Returns true when the rules were already canonical or were reordered successfully; any
        /// exception is logged and turned into false.
        /// </summary>
        private static Boolean CanonicalizeDacl(DirectorySecurity directorySecurity)
        {
            CustomLogger.TraceInfo($"CanonicalizeDacl: Entry");

            try
            {
                // 1. Make sure it's not already in canonical order
                if (directorySecurity.AreAccessRulesCanonical)
                {
                    CustomLogger.TraceInfo($"Access rules are Canonical " + directorySecurity.AreAccessRulesCanonical.ToString());
                    return true;
                }

                CustomLogger.TraceInfo($"Access rules are not Canonical " + directorySecurity.AreAccessRulesCanonical.ToString());
                // 2. Get the set of Access Control Entries (ACE's) which make up the Discretionary Access Control List (DACL)
                var sddlRawForm = directorySecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access);
                // Only the access section is parsed, so owner, group and audit data are not
                // carried through.
                var dacl = new RawSecurityDescriptor(sddlRawForm);

                // 3. Separate the ACE's into 5 categories (denied, denied object, non-inherited allow, allowed object, inherited)
                var newDeniedEntries = new List<CommonAce>();
                var newNoninheritedAllowEntries = new List<CommonAce>();
                var newDeniedObjectEntries = new List<CommonAce>();
                var newInheritedEntries = new List<CommonAce>();
                var newAllowedObjectEntries = new List<CommonAce>();

                // 4. Sort the ACE's into these categories
                foreach (CommonAce ace in dacl.DiscretionaryAcl)
                {
                    // Inherited entries of any type go into the final group and keep their
                    // original relative order.
                    if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                    {
                        newInheritedEntries.Add(ace);
                        CustomLogger.TraceInfo($"CanonicalizeDacl: Inherited Add");
                    }
                    else
                    {
                        switch (ace.AceType)
                        {
                            case AceType.AccessAllowed:
                                {
                                    newNoninheritedAllowEntries.Add(ace);
                                    CustomLogger.TraceInfo($"CanonicalizeDacl: Allow add");
                                    break;
                                }

                            case AceType.AccessDenied:
                                {
                                    newDeniedEntries.Add(ace);
                                    CustomLogger.TraceInfo($"CanonicalizeDacl: Deny Add");
                                    break;
                                }

                            case AceType.AccessAllowedObject:
                                {
                                    newAllowedObjectEntries.Add(ace);
                                    CustomLogger.TraceInfo($"CanonicalizeDacl: AllowedObject Add");
                                    break;
                                }

                            case AceType.AccessDeniedObject:
                                {
                                    newDeniedObjectEntries.Add(ace);
                                    CustomLogger.TraceInfo($"CanonicalizeDacl: DeniedObject Add");
                                    break;
                                }

                            default:
                                {
                                    // Other ACE types are not placed in any group; the count check
                                    // below then turns this case into a failure.
                                    continue;
                                }
                        }
                    }
                }

                // 5. Wipe out the original ACE's and rewrite each category back to the DACL
                int aceIndex = 0;
                // Given the original count as capacity, the list is filled by the inserts that
                // follow.
                var newDacl = new RawAcl(dacl.DiscretionaryAcl.Revision, dacl.DiscretionaryAcl.Count);

                // Entries are rebuilt as denies, object denies, allows, object allows and then
                // inherited entries; for example [inherited allow A, allow B, deny C] becomes
                // [deny C, allow B, inherited allow A].
                newDeniedEntries.ForEach(x => newDacl.InsertAce(aceIndex++, x));
                newDeniedObjectEntries.ForEach(x => newDacl.InsertAce(aceIndex++, x));
                newNoninheritedAllowEntries.ForEach(x => newDacl.InsertAce(aceIndex++, x));
                newAllowedObjectEntries.ForEach(x => newDacl.InsertAce(aceIndex++, x));
                newInheritedEntries.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                // A count mismatch means some entry was skipped, so the descriptor is left as it
                // was instead of being written with fewer entries.
                if (aceIndex != dacl.DiscretionaryAcl.Count)
                {
                    throw new Exception("The DACL cannot be canonicalized since it would potentially result in loss of DACL information");
                }

                dacl.DiscretionaryAcl = newDacl;
                // Writes the reordered DACL back through SDDL, which changes only the in-memory
                // directorySecurity until RestrictAccess saves it.
                directorySecurity.SetSecurityDescriptorSddlForm(dacl.GetSddlForm(AccessControlSections.Access));

                CustomLogger.TraceInfo($"CanonicalizeDacl: ACLs are Canonicalized");
                return true;
            }
            catch(Exception ex)
            {
                CustomLogger.TraceError("Error in CanonicalizeDacl: " + ex.Message + " " + ex.StackTrace);
                CustomLogger.TraceError("CanonicalizeDacl returning False");
                return false;
            }
        }
    }
}
