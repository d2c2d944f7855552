/*
 * Packages the output of the VDA Cleanup Utility, from its folder under %programdata%, into the
 * "VDACleanupUtility" entry tree. HaveDataAvailable allows collection only on a machine with the
 * VDA role and only when the folder holds at least one top-level file. Collect passes the folder
 * to AddDirectory, which walks it recursively and hands each file to AddOneFile. AddOneFile writes
 * the file unchanged and, for UninstallLog.xml, also writes a JSON conversion beside it. Errors on
 * single files are logged and skipped, so one unreadable file does not stop the rest.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Telemetry;
using Telemetry.HeaderGeneration;

namespace Telemetry.Collection
{
    /// <summary>
    /// Handles injection VCU output into zip package being assembled by TelemetryLaunch.exe
    /// </summary>
    [Export(typeof(ICollector))]
    class VcuCollector : ICollector
    {
        #region private member variables

        /// <summary>
        /// Expanded with ExpandEnvironmentVariables before each use.
        /// </summary>
        private const string vcuDefaultOutputPath = @"%programdata%\Obrotro\VdaCleanup\";
        private const string xmlFileToConvert = "UninstallLog.xml";
        #endregion

        private void AddOneFile(IPackageWriter packageWriter, string zipPath, string filename)
        {
            string sourceName = Path.GetFileName(filename);

            // for UninstallLog.xml, convert to json so that TDM can parse it.
            if (sourceName.Equals(xmlFileToConvert)) 
            {
                string jsonContent = Utils.ConvertXmlToJson(filename);
                // A null or empty conversion result writes no JSON entry; the XML file itself is
                // still written below.
                if (!(string.IsNullOrEmpty(jsonContent)))
                {
                    // Gives "UninstallLog.json", stored in the same zip folder as the XML.
                    string jsonName = sourceName.Replace(".xml", ".json");
                    using (MemoryStream jsonContentStream = new MemoryStream())
                    {
                        // leaveOpen keeps the memory stream open after the writer is disposed, and
                        // disposing the writer flushes the text into the stream before the rewind.
                        using (StreamWriter writer = new StreamWriter(jsonContentStream, new UTF8Encoding(), 1024, true))
                        {
                            writer.Write(jsonContent);
                        }
                        jsonContentStream.Seek(0, SeekOrigin.Begin);
                        packageWriter.WritePackage(Path.Combine(zipPath, jsonName), jsonContentStream);
                    }
                }
            }

            // Runs for every file, including UninstallLog.xml, so a converted file appears twice:
            // once as XML and once as JSON.
            using (FileStream originalFile = File.OpenRead(filename))
            {
                originalFile.Seek(0, SeekOrigin.Begin);
                packageWriter.WritePackage(Path.Combine(zipPath, sourceName), originalFile);
            }
        }

        // zip the content under 'directoryPath' to 'zipPath'
        public virtual void AddDirectory(string directoryPath, string zipPath, IPackageWriter packageWriter, PackageContext context)
        {
            // A missing folder or subfolder is skipped without a log entry.
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            // for each file under the directory, compress it to the zip file
            if (context.isParallel)
            {
                // Files of one folder are written concurrently through the same writer, which must
                // accept concurrent calls; subfolders are walked one after another afterwards.
                Parallel.ForEach(Directory.GetFiles(directoryPath), (filename) =>
                    {
                        try
                        {
                            AddOneFile(packageWriter, zipPath, filename);
                        }
                        catch (Exception e)
                        {
                            // Only the exception message is logged, not the stack trace, and the
                            // loop goes on with the next file.
                            context.Journal.AddMessage(CollectorID, $"An Error occured while collecting VDA Cleanup Utility output file: {e.Message}");
                        }
                    }
                );
            }
            else
            {
                foreach (string filename in Directory.GetFiles(directoryPath))
                {
                    try
                    {
                        AddOneFile(packageWriter, zipPath, filename);
                    }
                    catch (Exception e)
                    {
                        context.Journal.AddMessage(CollectorID, $"An Error occured while collecting VDA Cleanup Utility output file: {e.Message}");
                    }
                }
            }

            // for each sub-directory, recursively call this function
            foreach (string subdirPath in Directory.GetDirectories(directoryPath))
            {
                // With the root zip path "VDACleanupUtility\", a subfolder named Logs maps to
                // "VDACleanupUtility\Logs".
                AddDirectory(subdirPath, Path.Combine(zipPath, Path.GetFileName(subdirPath)), packageWriter, context);
            }
        }

        #region ICollector Members
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            context.Journal.AddMessage(this.CollectorID, "Begin VDA Cleanup Utility output collection.");
            try
            {
                string vcuOutputPath = Environment.ExpandEnvironmentVariables(vcuDefaultOutputPath);

                // Errors outside the per-file handling, such as a failure to list a folder, end up
                // in the catch below.
                AddDirectory(vcuOutputPath, this.ZipEntryName + @"\", packageWriter, context);
            }
            catch (Exception e)
            {
                context.Journal.AddMessage(this.CollectorID, "An exception occurred while collecting VDA Cleanup Utility output: {0}", e.ToString());
            }
            // Written even after an exception.
            context.Journal.AddMessage(this.CollectorID, "completed writing VDA Cleanup Utility output.");
        }

        public string CollectorID
        {
            get
            {
                return "vcu";
            }
        }

        /// <summary>
        /// Path name in the zip file to where the content should be written.
        /// </summary>
        public string ZipEntryName
        {
            get
            {
                return "VDACleanupUtility";
            }
        }

        /// <summary>
        /// [internal] verify if some of the output files have been generated.
        /// </summary>
        /// <param name="context">logging context</param>
        /// <returns>True if there are output files, otherwise False</returns>
        public bool HaveDataAvailable(PackageContext context)
        {
            XenDesktopVdaCollector VdaCollector = new XenDesktopVdaCollector();
            // Output is looked for only when the VDA role is present.
            if (VdaCollector.GetIsRolePresent())
            {
                string vcuOutputPath = Environment.ExpandEnvironmentVariables(vcuDefaultOutputPath);

                // Only top-level files count: a folder whose files all sit in subfolders reports
                // no data, even though AddDirectory would collect them.
                if (Directory.Exists(vcuOutputPath) && Directory.GetFiles(vcuOutputPath).Length > 0)
                    return true;
                else
                {
                    context.Journal.AddMessage(CollectorID, "There is no VDA Cleanup Utility output, skip collect");
                    return false;
                }

            }
            else
            {
                context.Journal.AddMessage(CollectorID, "There is no VDA Cleanup Utility output, skip collect");
                return false;
            }
        }
        #endregion ICollector Members
    }
}
