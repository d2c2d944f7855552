using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace Telemetry
{
    /// <summary>
    /// Writes collector output into the package zip. Parallel collectors share one archive, which
    /// opens one entry at a time, so every write locks it. Entry names use '/' as zip requires.
    /// </summary>
    public class PackageArchiveWriter : IPackageWriter
    {
        private readonly ZipArchive _archive;

        public PackageArchiveWriter(ZipArchive archive)
        {
            _archive = archive;
        }

        public void WritePackage(string path, Stream input, CancellationToken token)
        {
            lock (_archive)
            {
                using (var entry = _archive.CreateEntry(path.Replace('\\', '/')).Open())
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        token.ThrowIfCancellationRequested();
                        entry.Write(buffer, 0, read);
                    }
                }
            }
        }

        public void WritePackage(string path, Stream input)
        {
            WritePackage(path, input, CancellationToken.None);
        }

        public void WritePackage(string path, string input)
        {
            using (var stream = new MemoryStream(new UTF8Encoding(false).GetBytes(input)))
            {
                WritePackage(path, stream, CancellationToken.None);
            }
        }
    }
}
