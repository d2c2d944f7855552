using System;
using System.Collections.Generic;
using System.IO;
using Telemetry.HeaderGeneration;
using Telemetry.Journal;

namespace Telemetry
{
    /// <summary>
    /// The settings of one collection run ("Collect", "Reason", "TargetFile", ...) plus the header,
    /// the journal and the collect type that every collector receives.
    /// </summary>
    public class PackageContext : Dictionary<string, string>
    {
        public CollectionJournal Journal { get; set; } = new CollectionJournal();
        public Header Header { get; set; }
        public CollectTypeEnum CollectType { get; set; }
        public bool isParallel { get; set; }
        public string[] InputPaths { get; set; }
        public string[] OutputPaths { get; set; }
        public DateTime VdaCeipFrom { get; set; }
        public DateTime VdaCeipUpto { get; set; }

        /// <summary>
        /// The "params" of the upload request: reason, name, size and, when set, sr and desc.
        /// </summary>
        public Dictionary<string, string> GetParamDictFromContext(long size)
        {
            var paramDict = new Dictionary<string, string>();
            foreach (var key in new[] { "reason", "name", "sr", "desc" })
            {
                if (ContainsKey(key))
                {
                    paramDict[key] = this[key];
                }
            }
            if (!paramDict.ContainsKey("reason") && ContainsKey("Reason"))
            {
                paramDict["reason"] = this["Reason"];
            }
            if (!paramDict.ContainsKey("name") && ContainsKey("TargetFile"))
            {
                paramDict["name"] = Path.GetFileName(this["TargetFile"]);
            }
            paramDict["size"] = Convert.ToString(size);
            return paramDict;
        }

        /// <summary>
        /// Rebuilds a context from the "params" of a saved upload; "reason" also becomes "Reason",
        /// which the collectors read.
        /// </summary>
        public static PackageContext createContextFromSavedFile(Dictionary<string, string> parameters)
        {
            var context = new PackageContext();
            foreach (var pair in parameters)
            {
                context[pair.Key] = pair.Value;
            }
            if (context.ContainsKey("reason"))
            {
                context["Reason"] = context["reason"];
            }
            return context;
        }
    }
}
