/*
 * Drives UploadProgressViewModel through its progress report and its private StartUploading, with
 * UploadContext and Global static state set so that masking runs on a bundle that is not a zip.
 * Because that state is static, the finally resets it and deletes the temp zips, so later tests
 * start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using ScoutUI.ViewModels;
using ScoutUtil.Utils;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.TelemetryService;
using Xunit;

namespace ScoutUI.Tests
{
    public class UploadProgressTests
    {
        // With masking on, the bar shows the upload's own percentages; a masking error (here the
        // bundle is no zip) reaches the masking panel, removes the unmasked zip and stops the upload.
        [Fact]
        public async Task MaskedUploadShowsProgressAndStopsOnAMaskingError()
        {
            string folder = Path.Combine(Path.GetTempPath(), "i17-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            // UploadContext's fields are static, so each is set here and the run does not depend
            // on what other tests left; the collection id also names the upload zip in the temp
            // folder.
            UploadContext.userInput = new UserInput();
            UploadContext.CollectedMachines = new HashSet<string>();
            UploadContext.collectionId = Guid.NewGuid().ToString();
            string zip = Path.Combine(Path.GetTempPath(), UploadContext.collectionId + ".zip");
            Global.ExistingScoutBundlePath = Path.Combine(folder, "bundle.zip");
            File.WriteAllText(Global.ExistingScoutBundlePath, "not a zip");
            // A non-null DataMaskingArguments is what turns masking on for this upload.
            UploadContext.DataMaskingArguments = new Arguments();
            try
            {
                var vm = new UploadProgressViewModel();
                var outcome = new List<string>();
                vm.OnMaskBundleProgress = () => { };
                vm.OnMaskBundleCompleted = () => outcome.Add("masked");
                vm.OnMaskBundleFailure = e => outcome.Add("masking failed");
                vm.OnUploadBundleSuccess = e => outcome.Add("uploaded");
                vm.OnUploadBundleFailure = e => outcome.Add("upload failed");
                vm.OnUploadBundleCancelled = e => outcome.Add("cancelled");

                // Report puts the percentage straight into the bar value and into an N% message.
                vm.Report(42);
                Assert.Equal(42, vm.UploadProgressValue);
                Assert.Equal("42%", vm.UploadProgressMessage);

                // StartUploading is not public, so it is found by reflection and the Task it
                // returns is awaited.
                await (Task)typeof(UploadProgressViewModel).GetMethod("StartUploading", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vm, null);
                // Only the masking failure callback fires; neither the completed callback nor any
                // upload callback runs after the error.
                Assert.Equal(new[] { "masking failed" }, outcome);
                Assert.False(File.Exists(zip));
            }
            finally
            {
                UploadContext.DataMaskingArguments = null;
                Global.ExistingScoutBundlePath = null;
                File.Delete(zip);
                // Also removes any sibling of the zip named with .masked.zip in place of .zip.
                File.Delete(Path.ChangeExtension(zip, ".masked.zip"));
                Directory.Delete(folder, true);
            }
        }
    }
}
