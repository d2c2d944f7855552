using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Management.Automation;
using System.Threading.Tasks;
using Telemetry;
using Telemetry.Resource;
using Telemetry.ScoutCollector;
using Telemetry.TokenStorage;

namespace TelemetryModule.Commands
{
    /// <summary>
    /// Collect a diagnostic package from this machine and write it to OutputPath, or upload it
    /// when no OutputPath is given. Any failure ends the command with a terminating error.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Start, "ObrotroCallHomeUpload", SupportsShouldProcess = true)]
    public class StartObrotroCallHomeUpload : CmdletBase
    {
        private const string ParallelCollectionValue = @"HKLM:Software\Obrotro\Telemetry[EnableParallelCollection]";

        /// <summary>
        /// The zip to write; without it the package is uploaded.
        /// </summary>
        [Parameter]
        public string OutputPath { get; set; }

        /// <summary>
        /// The collector settings as JSON, e.g. {"wmi":{"enabled":false},"trace":{"enabled":true,"durationSeconds":60}}.
        /// </summary>
        [Parameter]
        public string Collect { get; set; }

        /// <summary>
        /// A folder whose *.etl files are added to the package.
        /// </summary>
        [Parameter]
        public string CDFControlTraces { get; set; }

        /// <summary>
        /// Collect only this collector ("SiteDataCollector").
        /// </summary>
        [Parameter]
        public string CollectorType { get; set; }

        [Parameter]
        public SwitchParameter SupportJSON { get; set; }

        protected override void ProcessRecord()
        {
            if (!ShouldProcess(Strings.TelemetryUploadPurposeAndConfirm, Strings.ManualUploadCaption))
            {
                return;
            }
            EventLogger.RaisePackageRequestedMessage();

            try
            {
                if (!string.IsNullOrEmpty(CollectorType) && CollectorType != nameof(SiteDataCollector))
                {
                    throw new ArgumentException("CollectorType must be " + nameof(SiteDataCollector) + ".");
                }

                var context = CreateContext();
                var progress = new ProgressUpdater(new ProgressRecord(0, Strings.ManualUploadCaption, "0% Finished"), this);
                var packager = new Packager(progress);
                using (var container = new CompositionContainer(new AssemblyCatalog(typeof(Packager).Assembly)))
                {
                    container.ComposeParts(packager);

                    // The work runs on a task while this thread shows its progress, since only
                    // the pipeline thread may write progress.
                    var work = Task.Run(() => CollectAndDeliver(packager, context, progress));
                    work.ContinueWith(t => progress.NotifyWorkDone());
                    progress.ShowProgress();
                    work.GetAwaiter().GetResult();
                }

                if (!string.IsNullOrEmpty(OutputPath))
                {
                    WriteObject(context["TargetFile"]);
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(new ErrorRecord(e, "StartObrotroCallHomeUploadFailed", ErrorCategory.NotSpecified, OutputPath));
            }
        }

        private PackageContext CreateContext()
        {
            var context = new PackageContext
            {
                CollectType = CollectTypeEnum.Diagnostic,
                isParallel = RegistryHelpers.Get(ParallelCollectionValue, 0) == 1
            };
            // The site and scout collectors read the reason, so it must always be set.
            context["Reason"] = UploadReasonEnum.Manual.ToString();
            if (!string.IsNullOrEmpty(Collect))
            {
                context["Collect"] = Collect;
            }
            if (!string.IsNullOrEmpty(OutputPath))
            {
                // Packager names <name>.json and <name>.upload.json after it, and the trace
                // collector writes AOTListener.json beside it.
                context["TargetFile"] = Path.GetFullPath(OutputPath);
            }
            if (!string.IsNullOrEmpty(CDFControlTraces))
            {
                context.InputPaths = Directory.GetFiles(CDFControlTraces, "*.etl");
            }
            return context;
        }

        private void CollectAndDeliver(Packager packager, PackageContext context, ProgressUpdater progress)
        {
            string uploadToken = null;
            if (string.IsNullOrEmpty(OutputPath))
            {
                uploadToken = TokenStore.GetUploadTokenPromoteIfNecessaryAsync().GetAwaiter().GetResult();
                progress.UpdateProgress((int)ActionEffort.GetUploadToken);
            }

            packager.CollectHeader(context);
            if (context.InputPaths != null)
            {
                packager.CheckFileConflict(context);
            }
            if (!string.IsNullOrEmpty(CollectorType))
            {
                packager.CollectDataByType(context, null, CollectorType, SupportJSON);
            }
            else
            {
                packager.CollectData(context);
            }

            var manager = new PackageManager(packager, context, progress);
            if (string.IsNullOrEmpty(OutputPath))
            {
                manager.DoUpload(uploadToken, null).GetAwaiter().GetResult();
            }
            else
            {
                manager.WriteToFile(context["TargetFile"]);
            }
        }
    }
}
