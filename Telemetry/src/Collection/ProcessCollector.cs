using System.Diagnostics;
using System.Linq;
using System.Web.Script.Serialization;

using Telemetry.Journal;

namespace Telemetry.Collection
{
    using System.ComponentModel.Composition;

    [Export(typeof(ICollector))]
    public class ProcessCollector : ICollector
    {
        public string CollectorID
        {
            get { return "process"; }
        }

        public string ZipEntryName
        {
            get { return "process.json"; }
        }

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        /// <summary>
        /// Collects the name and id of every running process
        /// </summary>
        /// <param name="packageWriter">Package writer to dump informational packages into</param>
        /// <param name="context">Configuration for the current collection</param>
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            context.Journal.AddMessage("Process", "Starting process enumeration.");
            // A process that exits between enumeration and serialization throws while its name is
            // read; it is left out. This query is run lazily, inside Serialize.
            var processes = Process.GetProcesses().Select(p => { try { return new { Name = p.ProcessName, Pid = p.Id }; } catch (System.InvalidOperationException) { return null; } }).Where(p => p != null);
            var serializer = new JavaScriptSerializer();
            var json = serializer.Serialize(processes);
            context.Journal.AddMessage("Process", "Process enumeration completed.");

            packageWriter.WritePackage(ZipEntryName, json);
            context.Journal.AddMessage("Process", "completed writing Process output.");
        }
    }
}
