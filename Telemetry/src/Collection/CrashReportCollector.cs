/*
 * Copies crash dump files from the CDF folder under %ProgramData% into the package under
 * "crash_dumps\CDF", keeping the folder tree. Collect expands the folder path and passes it to
 * AddDirectory. AddDirectory writes each file through the package writer, then recurses into each
 * subfolder with the matching zip path. Any exception is written to the journal and ends
 * collection without being rethrown.
 */
using System.Web.Script.Serialization;
using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.IO;

namespace Telemetry.Collection
{
    /// <summary>
    /// Handles injecting zip entries into a zip file.
    /// </summary>
    [Export(typeof(ICollector))]
    public class CrashReportCollector : ICollector
    {
        #region P/Invoke
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();
        #endregion

        /// <summary>
        /// A missing directory writes nothing, so an absent CDF folder yields an empty collection
        /// rather than an error.
        /// </summary>
        private void AddDirectory(string directoryPath, string zipPath, IPackageWriter packageWriter, bool isParallel)
        {
            if (Directory.Exists(directoryPath))
            {
                // for each file under the directory, compress it to the zip file
                if (isParallel)
                {
                    // In parallel mode the files of one directory reach WritePackage from several
                    // threads at once, so the package writer must accept concurrent calls;
                    // subfolders are still walked one after another.
                    Parallel.ForEach(Directory.GetFiles(directoryPath), (filename) =>
                    {
                        using (FileStream originalFile = File.OpenRead(filename))
                        {
                            originalFile.Seek(0, SeekOrigin.Begin);

                            packageWriter.WritePackage(Path.Combine(zipPath, Path.GetFileName(filename)), originalFile);
                        }
                    }
                    );
                }
                else
                {
                    foreach (string filename in Directory.GetFiles(directoryPath))
                    {
                        using (FileStream originalFile = File.OpenRead(filename))
                        {
                            originalFile.Seek(0, SeekOrigin.Begin);

                            packageWriter.WritePackage(Path.Combine(zipPath, Path.GetFileName(filename)), originalFile);
                        }
                    }
                }


                // for each sub-directory, recursively call this function
                foreach (string subdirPath in Directory.GetDirectories(directoryPath))
                {
                    // Zip paths mirror the disk tree: a file at CDF\a\x.dmp lands at
                    // crash_dumps\CDF\a\x.dmp.
                    AddDirectory(subdirPath, Path.Combine(zipPath, Path.GetFileName(subdirPath)), packageWriter, isParallel);
                }
            }
        }

        #region ICollector Members
        public string CollectorID
        {
            get
            {
                return "crashreport";
            }
        }

        /// <summary>
        /// Path name in the zip file to where the content should be written.
        /// </summary>
        public string ZipEntryName
        {
            get
            {
                return "crash_dumps";
            }
        }

        /// <summary>
        /// Always reports data, so Collect runs even when the folder does not exist.
        /// </summary>
        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            context.Journal.AddMessage("Crash dumps", "Beginning crash dump collection.");
            // A failure on one file, or an AggregateException from the parallel loop, abandons the
            // remaining files but leaves the rest of the package intact.
            try
            {
                string exportFolder =
                    Environment.ExpandEnvironmentVariables(@"%ProgramData%\Obrotro\CDF");

                AddDirectory(exportFolder, this.ZipEntryName + @"\CDF", packageWriter, context.isParallel);
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("Crash dumps", "An exception occurred while collecting crash dumps: {0}", e.ToString());
            }
            // Logged even after an exception, so this message alone does not mean the dumps were
            // written.
            context.Journal.AddMessage("Crash dumps", "Crash dump collection completed.");
        }
        #endregion ICollector Members
    }
}
