/*
 * Gives UploadContext's sysinfo collection one shared package writer that reads stream content
 * whole as UTF-8 and saves it as text files under UploadContext.collectionFolder, which Reset
 * creates beforehand.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Telemetry;

namespace ScoutUtil.Utils.TelemetryService
{
    public class SysinfoCollectorAdaptor
    {
        public class FileSystemPackageWriter : IPackageWriter
        {
            public static FileSystemPackageWriter Instance { get; } = new FileSystemPackageWriter();

            public void WritePackage(string path, Stream input, CancellationToken token)
            {
                // Only the overloads without a cancellation token write anything; this one always
                // throws.
                throw new NotSupportedException();
            }

            public void WritePackage(string path, Stream input)
            {
                using (StreamReader reader = new StreamReader(input, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    WritePackage(path, text);
                }
            }

            public void WritePackage(string path, string input)
            {
                // An existing file with the same name is overwritten.
                File.WriteAllText(Path.Combine(UploadContext.collectionFolder, path), input);
            }
        }
    }
}
