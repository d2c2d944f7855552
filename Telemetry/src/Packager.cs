using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Telemetry.Collection;
using Telemetry.ScoutCollector;

namespace Telemetry
{
    public class Packager
    {
        [ImportMany(typeof(ICollector))]
        ICollector[] _collectors;

        [Import]
        private HeaderGenerator _headerGenerator = new HeaderGenerator();

        private Stream _output;
        private readonly ICmdletCallback _callback;
        private int stride;
        private object lockUpdate;

        public Packager(ICmdletCallback callback = null)
        {
            _callback = callback;
        }

        /// <summary>
        /// Copy a generated XA Xen Desktop Supportability package from the internal stream to the given stream
        /// </summary>
        /// <param name="stream">Stream to copy generated stream to</param>
        /// <exception cref="System.InvalidOperationException">Thrown if this function is called without first
        /// initializing a stream to an XA Xen Desktop Supportability package via CollectData.</exception>
        public void Upload(Stream stream)
        {
            // _output is set only by CollectData or CollectDataByType; until one of them runs
            // there is nothing to copy.
            if (_output == null)
            {
                throw new InvalidOperationException("Must call CollectData before calling upload.");
            }
            // The stream is rewound because the zip writer leaves the position at the end; without
            // this, CopyTo would copy nothing.
            _output.Seek(0, SeekOrigin.Begin);
            _output.CopyTo(stream);
        }

        public void CollectHeader(PackageContext context)
        {
            context.Header = _headerGenerator.CreateHeader(context);
        }

        #region helper for checking if output paths conflict with zip entry name
        /// <summary>
        /// helper function to check if the output paths specify files match the file names
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileNames">zip entry names of the collector</param>
        private void HandleOutputPaths(PackageContext context, List<string> fileNames)
        {
            // Output paths are compared whole and lower-cased against entry names, with no
            // file-name extraction as the input paths get.
            foreach (var path in context.OutputPaths)
            {
                if (String.IsNullOrEmpty(path))
                {
                    throw new FileNotFoundException("Unable to access the file " + path);
                }
                if (fileNames.Contains(path.ToLower()))
                {
                    throw new InputPathConflictException(path + " conflicts with other zip entries!");
                }
            }
        }

        /// <summary>
        /// Check if the input files specified clash exisiting zip entry name in collector
        /// </summary>
        public void CheckFileConflict(PackageContext context)
        {
            var fileNames = new List<string>();
            foreach (var c in _collectors)
            {
                try
                {
                    // Entries are stored lower-cased so the later ToLower comparisons are
                    // case-insensitive.
                    fileNames.Add(c.ZipEntryName.ToLower()); // cover upper case cases
                }
                catch (NotSupportedException) // zip entry name not supported
                {
                }
            }
            // When output paths are given, input paths are never checked.
            if (context.OutputPaths != null)
            {
                HandleOutputPaths(context, fileNames);
            }
            else if (context.InputPaths != null)
                HandleInputPaths(context, fileNames);
        }


        /// <summary>
        /// helper function to check if the input paths specify files match the file names
        /// </summary>
        /// <param name="context"></param>
        /// <param name="fileNames">zip entry names of the collector</param>
        private void HandleInputPaths(PackageContext context, List<string> fileNames)
        {
            foreach (var path in context.InputPaths)
            {
                // For a .zip input the extension is stripped, so "logs.zip" is compared as "logs";
                // other files keep their extension. The comparison is case-sensitive, so ".ZIP"
                // keeps its extension.
                string validPath = (Path.GetExtension(path) != ".zip")
                    ? Path.GetFileName(path)
                    : Path.GetFileNameWithoutExtension(path);
                if (String.IsNullOrEmpty(validPath))
                {
                    throw new FileNotFoundException("Unable to access the file " + path);
                }
                if (fileNames.Contains(validPath.ToLower()))
                {
                    throw new InputPathConflictException(path + " conflicts with other zip entries!");
                }
            }
        }

        #endregion

        #region get enabled collectors
        /// <summary>
        /// Get Enabled Collectors that have data available
        /// </summary>
        /// <param name="context">PackageContext object</param>
        /// <returns>List of Collectors</returns>
        private List<ICollector> GetEnabledCollectors(PackageContext context)
        {
            List<ICollector> enabledCollectors = new List<ICollector>();

            foreach (var collector in _collectors)
            {
                // Disabled collectors are skipped before HaveDataAvailable, so their checks never
                // run.
                if (!CollectorParameterParser.IsCollectorEnabled(collector.CollectorID, context))
                {
                    continue;
                }

                try
                {
                    if (collector.HaveDataAvailable(context))
                    {
                        enabledCollectors.Add(collector);
                    }
                }
                catch (DllNotFoundException e)
                {
                    // A check that needs a library this platform lacks (msi.dll) skips only this
                    // collector, and the journal says why.
                    context.Journal.AddMessage("Packager", "Collector {0} skipped, its data check failed: {1}",
                        collector.CollectorID, e.Message);
                }
                catch (Exception e)
                {
                    Configuration.Current.DebugWriteError("Exception in Collector " + collector.CollectorID +
                                                          " while checking for data. Error: " + e.Message);
                    Trace.TraceError("Exception in Collector {0} while checking for data. Error: {1}", collector.CollectorID,
                        e.Message);
                    // Unlike collection errors, a failure here is rethrown and stops the whole
                    // collection.
                    throw;
                }
            }

            return enabledCollectors;
        }
        #endregion

        #region collect data
        /// <summary>
        /// Collect the data in parallel
        /// </summary>
        /// <param name="enabledCollectors">List of enabled collector</param>
        /// <param name="context">Package Context</param>
        /// <param name="bundleZip">bundle archive</param>
        private void CollectInParallel(List<ICollector> enabledCollectors, PackageContext context,
            ZipArchive bundleZip)
        {
            // The identity and token are captured on the calling thread. Pool threads that run
            // under another identity impersonate it, so every collector runs as the caller.
            var baseUser = WindowsIdentity.GetCurrent().Name;
            var baseUserToken = WindowsIdentity.GetCurrent().Token;
            Parallel.ForEach(enabledCollectors, c =>
            {
                try
                {
                    if (baseUser.Equals(WindowsIdentity.GetCurrent().Name))
                    {
                        // Each collector gets its own PackageArchiveWriter, but all of them share
                        // one ZipArchive from several threads.
                        c.Collect(new PackageArchiveWriter(bundleZip), context);
                    }
                    else
                    {
                        using (WindowsIdentity.Impersonate(baseUserToken))
                        {
                            c.Collect(new PackageArchiveWriter(bundleZip), context);
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failing collector is recorded in the journal and does not stop the others.
                    Configuration.Current.DebugWriteError("Error occurred while parallely collecting " +
                                                          c.CollectorID + ". " + e);
                    context.Journal.AddMessage("Packager",
                        "Error occurred while parallely collecting " + c.CollectorID + ". " + e);
                }

                // Progress still advances for a failed collector, so the total reaches the same
                // value either way.
                updateProgress();
            });
        }


        /// <summary>
        /// Collect Data for XA XD Supportability package
        /// </summary>
        /// <param name="context">Package Context object</param>
        /// <param name="stream">Stream</param>
        public void CollectData(PackageContext context, Stream stream = null)
        {
            _output = stream ?? new MemoryStream();

            var enabledCollectors = GetEnabledCollectors(context);
            //calculate the stride
            if (enabledCollectors.Any())
            {
                // Collection gets 60 percent of the bar in integer steps, e.g. 7 collectors give a
                // stride of 8, for 56 in total. With more than 60 collectors the stride is 0 and
                // the bar does not move.
                stride = (int)ActionEffort.Collection / enabledCollectors.Count;
                // Boxing the stride gives a fresh object that updateProgress can lock on.
                lockUpdate = stride;
            }


            // leaveOpen is true so _output stays usable for Upload after the archive is disposed;
            // the dispose at the end of this block writes the central directory.
            using (var bundleZip = new ZipArchive(_output, ZipArchiveMode.Create, true))
            {
                if (context.isParallel)
                {
                    CollectInParallel(enabledCollectors, context, bundleZip);
                }
                else
                {
                    foreach (ICollector collector in enabledCollectors)
                    {
                        try
                        {
                            collector.Collect(new PackageArchiveWriter(bundleZip), context);
                        }
                        catch (Exception e)
                        {
                            Configuration.Current.DebugWriteError("Error occurred while collecting data for " +
                                                                  collector.CollectorID + ". " + e);
                            context.Journal.AddMessage("Packager",
                                "Error occurred while collecting data for " + collector.CollectorID + ". " + e);
                        }

                        updateProgress();
                    }
                }

                // The journal is written after all collectors finish, so it holds their error
                // messages.
                using (var journalStream = bundleZip.CreateEntry("journal.json").Open())
                {
                    context.Journal.WriteToStream(journalStream);
                }

                if (context.ContainsKey("TargetFile"))
                {
                    //Write Json File in the PackageContext
                    string machineJsonFileName =
                        Path.GetFileNameWithoutExtension(context["TargetFile"]) + ".json";
                    string uploadJsonFileName =
                        Path.GetFileNameWithoutExtension(context["TargetFile"]) + ".upload.json";
                    // Both entries sit at the archive root.
                    WriteMachineJson(context, new PackageArchiveWriter(bundleZip), machineJsonFileName);
                    WriteMachineUploadJson(context, new PackageArchiveWriter(bundleZip), uploadJsonFileName);
                }
            }
        }

        public void CollectDataByType(PackageContext context, Stream stream = null, string collectorType = "",
            bool supportJson = false)
        {
            _output = stream ?? new MemoryStream();
            if (!string.IsNullOrWhiteSpace(collectorType))
            {
                // Only SiteDataCollector is handled; any other type leaves _output empty but set,
                // so Upload copies zero bytes.
                if (collectorType.Equals(nameof(SiteDataCollector)))
                {
                    using (var bundleZip = new ZipArchive(_output, ZipArchiveMode.Create, true))
                    {
                        SiteDataCollector collector = new SiteDataCollector()
                        { SupportJSOnExport = supportJson };
                        collector.Collect(new PackageArchiveWriter(bundleZip), context);
                    }
                }
            }
        }

        /// <summary>
        /// Update the progress in Cmdlet
        /// </summary>
        private void updateProgress()
        {
            // The lock serializes callbacks from the parallel collectors.
            lock (lockUpdate)
            {
                if (_callback != null)
                {
                    _callback.UpdateProgress(stride);
                }
            }
        }
        #endregion
        /// <summary>
        /// Write Json with a fixed format containing info on the Context into a File 
        /// ,which will be uploaded to the customer site along with the Package
        /// </summary>
        /// <param name="context">PackageContext</param>
        /// <param name="packageArchiveWriter"></param>
        /// <param name="fileName"></param>
        private void WriteMachineJson(PackageContext context, PackageArchiveWriter packageArchiveWriter, string fileName)
        {
            using (var memStream = new MemoryStream()) //Temporary stream to hold text until its serialized to a File
            {
                using (var streamWriter = new StreamWriter(memStream, new UTF8Encoding(), 1024, true)) //UTF-8 required
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer(); //For serializing
                    string serializedJson = serializer.Serialize(context.Header); //Acquire the JSon in the form of string
                    streamWriter.Write(serializedJson); //Write everything in the stream
                }

                memStream.Seek(0, SeekOrigin.Begin);
                packageArchiveWriter.WritePackage(fileName, memStream); //Write the content from memStream to the fileName
            }
        }

        private void WriteMachineUploadJson(PackageContext context, PackageArchiveWriter packageArchiveWriter, string fileName)
        {
            using (var memStream = new MemoryStream()) //Temporary stream to hold text until its serialized to a File
            {
                using (var streamWriter = new StreamWriter(memStream, new UTF8Encoding(), 1024, true)) //UTF-8 required
                {
                    JavaScriptSerializer serializer = new JavaScriptSerializer(); //For serializing
                    // _output.Length is read while the archive is still open, so it does not
                    // include the central directory or entries written after this point.
                    var paramDict = context.GetParamDictFromContext(_output.Length);

                    // the request body for CIS is "headers" and "params".
                    var productKey = (context.CollectType == CollectTypeEnum.Ceip)
                        ? Configuration.Current.CEIPProductKey
                        : Configuration.Current.CisProductKey;
                    var headerDict = new Dictionary<string, string>() { { "pk", productKey } };

                    var finalDict = new Dictionary<string, Dictionary<string, string>>()
                        {{"headers", headerDict}, {"params", paramDict}};
                    string serializedJson = serializer.Serialize(finalDict);
                    streamWriter.Write(serializedJson);
                }

                memStream.Seek(0, SeekOrigin.Begin);
                packageArchiveWriter.WritePackage(fileName, memStream);
            }
        }
    }
}
