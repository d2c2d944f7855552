/*
 * Serializes the context's Header object to JSON with Json.NET and stores it as the "header.json"
 * entry, buffering the whole document in memory before handing it to the package writer.
 */
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.ComponentModel.Composition;

namespace Telemetry.Collection
{
    /// <summary>
    /// Generates and injects telemetry header into a zip file.
    /// </summary>
    [Export(typeof(ICollector))]
    public class HeaderCollector : ICollector
    {
        #region ICollector Members
        public string CollectorID
        {
            get
            {
                return "header";
            }
        }

        /// <summary>
        /// Path name in the zip file to where the content should be written.
        /// </summary>
        public string ZipEntryName
        {
            get
            {
                return "header.json";
            }
        }

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            using (MemoryStream headerStream = new MemoryStream())
            {
                JsonSerializer serializer = new JsonSerializer();
                // UTF-8 without a byte order mark, throwing on invalid characters; leaveOpen keeps
                // headerStream usable after this writer is disposed, and AutoFlush pushes each
                // write into it.
                using (var streamWriter = new StreamWriter(headerStream, new UTF8Encoding(false, true), 1024, true) { AutoFlush = true })
                {
                    var writer = new JsonTextWriter(streamWriter) { CloseOutput = false };
                    serializer.Serialize(writer, context.Header);
                }
                // Rewind so the package writer reads the JSON from its first byte.
                headerStream.Seek(0, SeekOrigin.Begin);
                packageWriter.WritePackage(this.ZipEntryName, headerStream);
            }
        }

        #endregion ICollector Members
    }
}
