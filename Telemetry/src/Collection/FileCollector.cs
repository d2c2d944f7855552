/*
 * Copies the files named by the caller in the context's InputPaths into the package, one entry per
 * file. When OutputPaths is given, it is read at the same index and supplies each entry's name;
 * otherwise the source file name is used. Files are written one by one or, when the context asks
 * for it, in parallel through the same package writer.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using Telemetry;
using System.Threading.Tasks;

namespace Telemetry.Collection
{
    /// <summary>
    /// Handles injecting client-supplied file collector(s) into a zip file .
    /// </summary>
    [Export(typeof(ICollector))]
    public class FileCollector : ICollector
    {
        #region ICollector Members
        /// <summary>
        /// Path name in the zip file to where the content should be written.
        /// </summary>
        public string ZipEntryName
        {
            get
            {
                // This collector has no single entry name; Collect chooses a name for each file.
                throw new NotSupportedException();
            }
        }

        public CompressionAction CompressionAction
        {
            get
            {
                return CompressionAction.CreateMultipleEntries;
            }
        }

        public bool HaveDataAvailable(PackageContext context)
        {
            // Only a null InputPaths means no data; an empty array still reports data, and Collect
            // then writes nothing.
            if (context.InputPaths == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }


        public string CollectorID
        {
            get
            {
                return "file";
            }
        }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            try
            {
                context.Journal.AddMessage("fileCollector", "Injecting the following files: " + string.Join(", ", context.InputPaths));
                if (context.isParallel)
                {
                    // Parallel mode calls WritePackage from several threads, so the writer must
                    // accept concurrent calls.
                    Parallel.For(0, context.InputPaths.Length, (index) =>
                    {
                        using (FileStream originalFile = File.OpenRead(context.InputPaths[index]))
                        {
                            originalFile.Seek(0, SeekOrigin.Begin);
                            string zipPath = Path.GetFileName(context.InputPaths[index]);
                            // When OutputPaths is not null, it must be at least as long as
                            // InputPaths. Example: input C:\logs\a.txt with no output name becomes
                            // entry "a.txt", and with output name "diag/b.txt" it becomes
                            // "diag/b.txt"; an empty output name also falls back to the file name.
                            if (context.OutputPaths != null && !string.IsNullOrEmpty(context.OutputPaths[index]))
                            {
                                zipPath = context.OutputPaths[index];
                            }
                            packageWriter.WritePackage(zipPath, originalFile);
                        }
                    }
                    );
                }
                else
                {
                    for (int index = 0; index < context.InputPaths.Length; index++)
                    {
                        using (FileStream originalFile = File.OpenRead(context.InputPaths[index]))
                        {
                            originalFile.Seek(0, SeekOrigin.Begin);
                            string zipPath = Path.GetFileName(context.InputPaths[index]);
                            if (context.OutputPaths != null && !string.IsNullOrEmpty(context.OutputPaths[index]))
                            {
                                zipPath = context.OutputPaths[index];
                            }
                            packageWriter.WritePackage(zipPath, originalFile);
                        }
                    }
                }
                context.Journal.AddMessage("fileCollector", "Injecting completed.");
            }
            catch (Exception e)
            {
                // The first failing file stops the remaining ones and skips the completion
                // message; the exception does not reach the caller.
                context.Journal.AddMessage("fileCollector", "An Error occured while injecting file: " + e.ToString());
            }
        }
        #endregion ICollector Members
    }
}
