/*
 * Drives the upload step. It builds a zip of the collected bundle, runs data masking on it, and
 * then uploads the zip to CIS in segments while writing progress percentages into bound
 * properties. The page's name, case and description come from the shared UploadContext at
 * construction. The upload command starts this work unless masking is already in progress, and the
 * cancel command trips a single CancellationTokenSource given to the segmented upload. Outcomes
 * reach the view through callback actions: the mask callbacks fire before any upload callback, and
 * the success, failure, cancel and mask result callbacks are invoked without null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using ScoutUtil.Utils.ZipFile;
using Telemetry;
using Telemetry.Communication;
using Telemetry.HeaderGeneration;

namespace ScoutUI.ViewModels
{
    /// <summary>
    /// Implements IProgress&lt;int&gt; so the instance itself can be handed to
    /// DoUploadSegmentedAsync as the progress sink.
    /// </summary>
    internal class UploadProgressViewModel : BaseViewModel, IProgress<int>
    {
        private int _uploadProgressValue;
        private string _uploadProgressMessage;
        private bool isProxyEnabled;
        /// <summary>
        /// Created once per instance and shared by every upload this view model starts.
        /// </summary>
        private readonly CancellationTokenSource cts;

        public string UploadName { get; set; }
        public string CaseNumber { get; set; }
        public string Description { get; set; }
        public string MachineNames { get; set; }

        public Action<UploadBundleSuccessEventArgs> OnUploadBundleSuccess;
        public Action<UploadBundleFailureEventArgs> OnUploadBundleFailure;
        public Action<UploadBundleCancelledEventArgs> OnUploadBundleCancelled;
        public Action<MaskBundleFailureEventArgs> OnMaskBundleFailure;
        public Action OnMaskBundleProgress;
        public Action OnMaskBundleCompleted;

        public int UploadProgressValue
        {
            get { return _uploadProgressValue; }
            set
            {
                _uploadProgressValue = value;
                OnPropertyChanged("UploadProgressValue");
            }
        }
        public string UploadProgressMessage
        {
            get { return _uploadProgressMessage; }
            set
            {
                _uploadProgressMessage = value;
                OnPropertyChanged("UploadProgressMessage");
            }
        }
        public DelegateCommand UploadBundleCommand { get; private set; }
        public DelegateCommand CancelUploadCommand { get; private set; }

        public UploadProgressViewModel()
        {
            cts = new CancellationTokenSource();
            UploadBundleCommand = new DelegateCommand();
            UploadBundleCommand.ExecuteAction = SendBundle;

            CancelUploadCommand = new DelegateCommand();
            CancelUploadCommand.ExecuteAction = HandleCancelCommand;
            UploadProgressValue = 0;
            UploadProgressMessage = "0%";           
            // Clears the shared masking flag on construction so the first SendBundle call is not
            // blocked by a stale value.
            UploadContext.isMaskingInProgress = false;
            UploadName = UploadContext.userInput.uploadName;
            CaseNumber = UploadContext.userInput.serviceRequest;
            Description = UploadContext.userInput.description;

            // For example, collected machines A and B give "A,B".
            MachineNames = string.Join(",", UploadContext.CollectedMachines.ToList<string>());
        }

        /// <summary>
        /// Called by the segmented upload with a percentage: a value of 42 sets UploadProgressValue
        /// to 42 and the message to "42%".
        /// </summary>
        public void Report(int value)
        {
            // Masking progress comes through the callback handed to DoDataMasking; these are the
            // upload's own percentages.
            UploadProgressValue = value;
            UploadProgressMessage = string.Format("{0}%", value);
        }
        private void SendBundle(object commandParam)
        {
            //for data masking, it is not neccessory to start bundle uploading, 
            //if masking process is in progress
            if (UploadContext.isMaskingInProgress)
            {
                Logging.Info("Data masking is in progress");
                return;
            }
            // The returned task is not awaited; StartUploading handles errors in its own try block
            // and reports them through the callbacks.
            StartUploading();
        }   
        private async Task StartUploading()
        {
            Logging.Info("Begin to upload package to CIS.");
            // Declared outside the try so the catch blocks can log it; it is still empty if the
            // failure happens before the upload returns an id.
            string uploadId = string.Empty;
            try
            {
                CisClient cisClient;
                // Fills isProxyEnabled by reference before the client is built with it.
                ProxyUtil.LoadProxySetting(ref isProxyEnabled);
                cisClient = new CisClient(null, "<CIS_CLIENT_ID>", isProxyEnabled);
                // The zip is named after the collection id in the temp folder. A leftover file of
                // the same name is removed first, because CreateFromDirectory and File.Copy
                // without overwrite both throw when the target exists.
                string zipFilePath = Path.Combine(Path.GetTempPath(), UploadContext.collectionId + ".zip");
                if (File.Exists(zipFilePath))
                {
                    File.Delete(zipFilePath);
                }                                                     

                // With no existing bundle path, the zip is built from the collection folder;
                // otherwise the given bundle is copied as it is.
                if (string.IsNullOrEmpty(Global.ExistingScoutBundlePath))
                {                    
                    try
                    {                        
                        // Sysinfo results are merged into the journal by key, replacing entries
                        // with the same key. A failure is noted in the journal rather than
                        // stopping the upload.
                        var allResults = await UploadContext.sysinfoTask;
                        foreach (var result in allResults)
                        {
                            UploadContext.journal[result.Key] = result.Value;
                        }                      
                    }
                    catch (Exception uex)
                    {
                        UploadContext.journal.AddMessage(this.GetType().Name, "Exception while collecting sysinfo: {0}", uex.Message);
                    }

                    // Both the sysinfo task and the de-duplication task have completed before
                    // journal.json is written and the folder is archived.
                    await UploadContext.DeDuplicatePVSDatabaseTask;
                    using (var stream = new FileStream(Path.Combine(UploadContext.collectionFolder, "journal.json"), FileMode.Create))
                        UploadContext.journal.WriteToStream(stream);

                    // Passing false for includeBaseDirectory puts the folder's contents at the
                    // root of the archive.
                    System.IO.Compression.ZipFile.CreateFromDirectory(UploadContext.collectionFolder, zipFilePath, System.IO.Compression.CompressionLevel.Optimal, false);                                    
                }
                else
                {                    
                    File.Copy(Global.ExistingScoutBundlePath, zipFilePath);                        
                }

                string error = string.Empty;
                // Masking runs off the UI thread. An empty string means success; any other text is
                // the error, which shows on the masking panel and stops the upload.
                await Task.Run(() => error = UploadContext.DoDataMasking(zipFilePath, true, OnMaskBundleProgress));
                if (error == string.Empty)
                {
                    OnMaskBundleCompleted();
                }
                else
                {
                    OnMaskBundleFailure(new MaskBundleFailureEventArgs { ErrorString = error });
                    return;
                }
                // Get zip file length
                var fileLength = new FileInfo(zipFilePath).Length;

                //Upload Segment happens here
                var contextProperties = UploadHeader.GetUploadParams(fileLength, UploadContext.userInput.uploadName, UploadContext.userInput.serviceRequest, UploadContext.userInput.description);
                // Parameters built from the zip length and the user inputs seed the package
                // context; its collect type and header are then set here.
                var package_context = PackageContext.createContextFromSavedFile(contextProperties["params"]);
                package_context.CollectType = CollectTypeEnum.scout_bundle;
                package_context.Header = new Header();


                // Copies each entry of the upload header into the new Header by key.
                var uploadHeader = UploadHeader.GetUploadHeader();
                foreach (var i in uploadHeader)
                    package_context.Header[i.Key] = i.Value;

                // Passes this object as the progress sink along with the shared token;
                // cancellation is handled by the OperationCanceledException clause below.
                uploadId = await cisClient.DoUploadSegmentedAsync(zipFilePath, fileLength, UploadContext.uploadToken, package_context, cts.Token, this);

                // The collection folder is deleted only when it was built here, not when an
                // existing bundle was copied; the temp zip is deleted in both cases.
                if (string.IsNullOrEmpty(Global.ExistingScoutBundlePath))
                {
                    Directory.Delete(UploadContext.collectionFolder, true);
                }
                File.Delete(zipFilePath);

                /// Raise event PACKAGE_UPLOADED_TO_CIS to track number of sessions Scout package is uploaded to CIS.
                EventLogger.RaisePackageUploadedToCis(uploadId);

                OnUploadBundleSuccess(new UploadBundleSuccessEventArgs { UploadID = uploadId });
                Logging.Info($"Upload package to CIS with uploadId {uploadId} successfully.");
            }
            catch (OperationCanceledException)
            {
                // This clause comes before the general one so that a cancellation is reported as
                // cancelled, not as failed.
                Logging.Warning($"Operation for uploading package to CIS with uploadId {uploadId} was cancelled.");
                OnUploadBundleCancelled(new UploadBundleCancelledEventArgs());
            }
            catch (Exception ex)
            {
                Logging.Error(
                    $"Operation for uploading package to CIS with uploadId {uploadId} was failed with exception : {ex.Message} and trace: {ex.StackTrace}");
                // Any other error ends up here, including errors from zipping, copying or deleting
                // files as well as from the upload itself.
                OnUploadBundleFailure(new UploadBundleFailureEventArgs());
            }
            Logging.Info("End to upload package to CIS.");
        }

        private void HandleCancelCommand(object commandParam)
        {
            // Only the segmented upload receives cts.Token; zipping and masking are not given the
            // token.
            cts.Cancel();
        }
    }

    /// <summary>
    /// Carries the id returned by CIS to the success handler.
    /// </summary>
    public class UploadBundleSuccessEventArgs
    {
        public string UploadID;
    }

    public class UploadBundleFailureEventArgs
    {
    }

    public class UploadBundleCancelledEventArgs
    {
    }
}
