using Obrotro.SuppTools.Logger;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.DataMasking.Business;
using ScoutUtil.Utils.Schedule;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telemetry;
using Telemetry.Collection;
using Telemetry.HeaderGeneration;
using Telemetry.Journal;

namespace ScoutUtil.Utils.TelemetryService
{
    /// <summary>
    /// Data structure representing of context of an Upload operation. Such context includes a collection id, a directory
    /// to store the package collected from local machine, telemetry journal to store collection information, destination to which
    /// the package should be uploaded, and a user input containing user name, password, description and service request to
    /// associate with the upload operation.
    /// </summary>
    public static class UploadContext
    {
        /// <summary>
        /// All members are static, so only one collection can be prepared per process; a second
        /// wizard would overwrite the first one's state.
        /// </summary>
        public static CollectionJournal journal { get; set; }
        public static UserInput userInput { get; set; }
        public static String collectionId { get; set; }
        public static String collectionFolder { get; set; }

        public static String XenDesktopSite { get; set; }

        public static DateTime initialTime { get; set; }

        public static HashSet<string> CollectedMachines { get; set; }

        /// <summary>
        /// Used only for CDF trace now. Also, it is not the full list of machines, but the ones we want to trigger traces
        /// </summary>
        public static List<Models.RowCDFData> SelectedMachines { get; set; }

        public static UploadSchedule userSelectedSchedule { get; set; }

        /// <summary>
        /// Token to upload sysinfo collected.
        /// </summary>
        public static String uploadToken { get; set; }

        /// <summary>
        /// 1 - Upload sysinfo; 2 - Upload additional logs; 3 - Trace and Reproduce(AF Category) 4 - Trace and Reproduce (Generic Category)
        /// </summary>
        public static int uploadType { get; set; }

        /// <summary>
        /// if error happened uploading CDF results, we will upload them seperately later
        /// </summary>
        public static Common.CDFTraceType CdfResultType { get; set; }

        public static CredentialType credentialType { get; set; }

        /// <summary>
        /// collect sysinfo task would be async start when init the upload context
        /// </summary>
        public static Task<CollectionJournal> sysinfoTask { get; set; }

        public static Task DeDuplicatePVSDatabaseTask { get; set; }

        /// <summary>
        /// If one CDF failed in one module, the other CDF refer to same machine should exit
        /// </summary>
        public static ConcurrentSet<string> CDFFailedMachines { get; set; }

        /// <summary>
        /// Set only for the duration of DoDataMasking and always cleared in its finally block.
        /// </summary>
        public static bool isMaskingInProgress { get; set; } = false;

        /// <summary>
        /// Masking is on exactly when DataMaskingArguments is set; setting this to true does
        /// nothing, so arguments must be assigned to enable it.
        /// </summary>
        public static bool IsDataMaskingEnabled
        {
            get
            {
                return DataMaskingArguments != null;
            }
            set
            {
                if (!value)
                {
                    DataMaskingArguments = null;
                }
            }
        }

        public static ScoutBundle MaskedBundle { get; set; }

        public static Arguments DataMaskingArguments { get; set; }

        /// <summary>
        /// Returns an empty string on success or when masking is off, otherwise the error text;
        /// exceptions are caught and returned as messages rather than thrown.
        /// </summary>
        public static string DoDataMasking(string sourceZipPath, bool isUpload, Action progress)
        {
            try
            {
                if (DataMaskingArguments == null)
                {
                    return string.Empty;
                }
                Logging.Info("DataMasking is enabled.");
                Logging.Info("Start masking for " + sourceZipPath);
                isMaskingInProgress = true;
                // The shared arguments object is changed in place, so the source path from the
                // last call stays on it.
                DataMaskingArguments.ZipFilePath = sourceZipPath;
                var dataContext = new DataContext(DataMaskingArguments, progress);
                var errors = Worker.Mask(dataContext);
                // Any non-empty error text stops masking before the bundle is saved; for uploads
                // the unmasked source zip is deleted, so it cannot be sent by mistake.
                if (errors != string.Empty)
                {
                    Logging.Error("Error(s) occured when masking files.");
                    if (isUpload)
                    {
                        System.IO.File.Delete(sourceZipPath);
                    }
                    return errors;
                }
                MaskedBundle = dataContext.Bundle;
                if (!System.IO.File.Exists(MaskedBundle.TargetZipPath))
                {
                    errors = "Masked zip file is not generated";
                    Logging.Error(errors);
                    // For uploads the unmasked source zip is deleted when no masked output exists,
                    // so it cannot be sent by mistake.
                    if (isUpload)
                    {
                        System.IO.File.Delete(sourceZipPath);
                    }
                    return errors;
                }
                if (isUpload)
                {
                    errors = MaskedBundle.SaveUploadBundle(sourceZipPath);
                }
                else
                {
                    errors = MaskedBundle.SaveBundle(sourceZipPath);
                }
                return errors;

            }
            catch (Exception ex)
            {
                Logging.Error("Data masking fails with exception: " + ex.Message);
                return ex.Message;
            }
            finally
            {
                isMaskingInProgress = false;
            }
        }

        /// <summary>
        /// Calling this method when wizard is running. Multiple wizard running should be blocked.
        /// </summary>
        public static void Reset()
        {
            // initialTime feeds DefaultBundleName, so it must be set before any upload parameters
            // are built.
            initialTime = DateTime.UtcNow;
            journal = new CollectionJournal();
            userInput = new UserInput();
            userSelectedSchedule = new UploadSchedule();

            // Each reset starts a new collection id and a new random folder under the temp path,
            // so earlier collection files are never reused.
            collectionId = Guid.NewGuid().ToString();
            CollectedMachines = new HashSet<string>();

            // GetTempPath() will always end with a '\'.
            collectionFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName());

            SelectedMachines = null;
            CDFFailedMachines = new ConcurrentSet<string>();
            // The folder must exist before the background sysinfo task starts, because its writer
            // writes into collectionFolder without creating it.
            CreateTemporaryDirectory();
            // Runs in the background; callers await sysinfoTask to get the journal, which is empty
            // when collection failed.
            sysinfoTask = Task.Run(() => { return CollectSysInfo(); });
        }

        /// <summary>
        /// Create a temporary directory to store files to upload. 
        /// </summary>
        private static void CreateTemporaryDirectory()
        {
            var siteName = EnvironmentDetector.GetSiteName();
            // A blank site name falls back to "XenDesktopSite", so the subfolder name is never
            // empty.
            XenDesktopSite = String.IsNullOrWhiteSpace(siteName) ? @"XenDesktopSite" : siteName;
            System.IO.Directory.CreateDirectory(collectionFolder);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(collectionFolder, XenDesktopSite));
        }

        /// <summary>
        /// Collect local machines' Windows information.
        /// </summary>
        private static CollectionJournal CollectSysInfo()
        {
            try
            {
                // The package context is seeded from the current upload params, so the default
                // bundle name and reason come with it.
                PackageContext context = PackageContext.createContextFromSavedFile(UploadHeader.GetUploadParams()["params"]);
                context.Journal = new CollectionJournal();
                context.CollectType = CollectTypeEnum.sysinfo;
                context.Header = new Header();
                foreach (var item in UploadHeader.GetUploadHeader())
                {
                    context.Header[item.Key] = item.Value;
                }
                new SysinfoCollector().Collect(SysinfoCollectorAdaptor.FileSystemPackageWriter.Instance, context);

                return context.Journal;
            }
            catch (Exception ex)
            {
                // Failures are logged and replaced with an empty journal so the task never faults.
                Logging.Error("CollectSysInfo exception: " + ex.StackTrace, ex);
            }
            return new CollectionJournal();
        }

        public static string CDFFileNameWithTag(string machineName, Common.CDFTraceType CdfResultType)
        {
            string suffix;
            switch (CdfResultType)
            {
                case Common.CDFTraceType.IssueDetected:
                    suffix = "yes";
                    break;

                case Common.CDFTraceType.NoIssueDetected:
                    suffix = "no";
                    break;

                case Common.CDFTraceType.NotSure:
                    suffix = "working";
                    break;

                default:
                    suffix = "";
                    break;
            }
            // For example machine "VDA01" with IssueDetected gives "VDA01_cdf_yes.etl"; an
            // unlisted type gives "VDA01_cdf_.etl".
            return machineName + "_cdf_" + suffix + ".etl";
        }
    }

    /// <summary>
    /// Data structure representing the information used to create bug report and database work item for upload.
    /// </summary>
    public class UserInput
    {
        /// <summary>
        /// Plain public fields; Reset replaces the whole object, so any values entered earlier are
        /// dropped.
        /// </summary>
        public String userName;
        public String passWord;
        public String description;
        public String serviceRequest;
        public String uploadName;

    }
}
