/*
 * Adds to the package, under "VdaCEIP/", the VDA CEIP files whose last write time falls within a
 * time range taken from the context. HaveDataAvailable fills in unset range bounds in the context
 * and checks that at least one file matches. Collect then uses those same bounds, so it should run
 * after HaveDataAvailable. The folder comes from a registry value with a default under
 * %programdata%, and only its top-level files are considered. Each file is written with one retry
 * on I/O errors, and write failures never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;

namespace Telemetry.Collection
{
    /// <summary>
    /// Handles injection of ceip output into zip package being assembled by TelemetryLaunch.exe
    /// </summary>
    [Export(typeof(ICollector))]
    public class VdaCeipCollector : ICollector
    {
        #region private member variables

        private const string VDACEIPDefaultOutputPath = @"%programdata%\Obrotro\VdaCEIP\";
        private const string VDACEIPOutputPathKey = "HKLM:Software\\Obrotro\\VdaCeip[OutputFolder]";

        /// <summary>
        /// Uses a forward slash as separator, unlike the backslashes the other collectors use.
        /// </summary>
        private const string VDACEIPFolderName = @"VdaCEIP/";

        private const string CollectorId = "VdaCEIP";
        #endregion

        #region ICollector Members

        /// <summary>
        /// Path name in the zip file to where the content should be written.
        /// </summary>
        public string ZipEntryName
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public CompressionAction CompressionAction
        {
            get
            {
                return CompressionAction.CreateSubpath;
            }
        }

        public bool HaveDataAvailable(PackageContext context)
        {
            try
            {
                // default(DateTime) equals DateTime.MinValue, so in practice only the upper bound
                // changes: an unset upto becomes DateTime.MaxValue, meaning no upper limit. These
                // writes persist in the context, and Collect depends on them.
                if (context.VdaCeipFrom == default(DateTime))
                {
                    context.VdaCeipFrom = DateTime.MinValue;
                }

                if (context.VdaCeipUpto == default(DateTime))
                {
                    context.VdaCeipUpto = DateTime.MaxValue;
                }

                // An empty or reversed range, for example from and upto at the same instant,
                // reports no data without touching the disk.
                if (context.VdaCeipUpto.CompareTo(context.VdaCeipFrom) <= 0)
                {
                    return false;
                }

                return GetFilesToUpload(context.VdaCeipFrom, context.VdaCeipUpto).Count > 0;
            }
            catch (Exception e)
            {
                // Errors such as a missing folder are logged and treated as no data.
                context.Journal.AddMessage(CollectorId,
                    $"Error accessing VDA CEIP files, skip VDA CEIP collecting: {e.Message}");
                return false;
            }
        }

        // Given a time range, find the VDA CEIP files last written in this range.
        private List<string> GetFilesToUpload(DateTime from, DateTime upto)
        {
            var filesToUpload = new List<string>();

            var folderPath = GetVDACEIPCollectionPath();
            var collection = Directory.GetFiles(folderPath, "*", SearchOption.TopDirectoryOnly);
            foreach (var filePath in collection)
            {
                var lastWriteTime = (new FileInfo(filePath)).LastWriteTimeUtc;
                // The range is half-open, with from inclusive and upto exclusive. The comparison
                // uses ticks and ignores DateTimeKind, so the bounds are read as UTC to match
                // LastWriteTimeUtc.
                if (lastWriteTime >= from && lastWriteTime < upto)
                {
                    filesToUpload.Add(filePath);
                }
            }

            return filesToUpload;
        }

        private string GetVDACEIPCollectionPath()
        {
            var path = RegistryHelpers.GetString(VDACEIPOutputPathKey, VDACEIPDefaultOutputPath);

            // An empty registry value falls back to the default folder; either path has its
            // environment variables expanded.
            return string.IsNullOrEmpty(path) ? Environment.ExpandEnvironmentVariables(VDACEIPDefaultOutputPath) : Environment.ExpandEnvironmentVariables(path);
        }

        public string CollectorID { get { return CollectorId; } }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            try
            {
                var filesToUpload = GetFilesToUpload(context.VdaCeipFrom, context.VdaCeipUpto);

                context.Journal.AddMessage(CollectorId, "Collecting the following files: " + string.Join(", ", filesToUpload));

                // Files are written one at a time; ProcessOneFile swallows its own errors, so one
                // bad file does not stop the loop.
                foreach (string path in filesToUpload)
                {
                    ProcessOneFile(packageWriter, context, path);
                }
                context.Journal.AddMessage(CollectorId, "Collecting completed.");
            }

            catch (Exception e)
            {
                context.Journal.AddMessage(CollectorId, $"An exception occured while collecting: {e}");
            }
        }

        // Adds one file to the package, retrying once on I/O errors
        public void ProcessOneFile(IPackageWriter packageWriter, PackageContext context, string ceipFile)
        {
            // Two attempts in total: an IOException on the first attempt waits one second and
            // tries again, and a second IOException ends the loop.
            int retryCount = 2;
            while (retryCount > 0)
            {
                try
                {
                    // File, directory and path-length exceptions derive from IOException and are
                    // caught before it, so they end the loop without a retry; any other exception
                    // also ends it, and none of them are logged.
                    AddOneFile(packageWriter, ceipFile);
                }
                catch (FileNotFoundException) { break; }
                catch (DirectoryNotFoundException) { break; }
                catch (PathTooLongException) { break; }
                catch (IOException){
                    retryCount--;
                    Thread.Sleep(1000);
                    continue;
                }
                catch (Exception) { break; }

                // Reached only after a successful write.
                break;
            }
        }

        private void AddOneFile(IPackageWriter packageWriter, string ceipFile)
        {
            using (FileStream originalFile = File.OpenRead(ceipFile))
            {
                originalFile.Seek(0, SeekOrigin.Begin);
                // The zip path is flat: a file data1.bin anywhere in the CEIP folder becomes the
                // entry "VdaCEIP/data1.bin".
                packageWriter.WritePackage(VDACEIPFolderName + Path.GetFileName(ceipFile), originalFile);
            }
        }

        #endregion
    }
}
