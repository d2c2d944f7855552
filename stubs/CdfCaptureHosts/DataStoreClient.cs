// Stand-in for the cloud DataStore client (Obrotro.XenDesktop.Cloud.DataStore.Client), the
// key-value store the Cloud Connector polls. Here the store is a folder (appSetting
// "DataStoreClient.Folder"): a key path is a sub-folder; its "values.json" holds the node's
// values, "revision.txt" its revision; sub-folders are its children. "customer.txt" at the top
// holds the customer id, "features/<name>.json" a feature's flags ({"Enabled":"true"}).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obrotro.XenDesktop.Cloud.DataStore.Client
{
    public sealed class DataStoreNode
    {
        public string Self { get; set; }

        public JToken Values { get; set; }

        public long Revision { get; set; }

        public List<DataStoreNode> Children { get; set; } = new List<DataStoreNode>();
    }

    public sealed class DataStoreClient
    {
        private readonly string _folder;

        public DataStoreClient()
        {
            _folder = ConfigurationManager.AppSettings["DataStoreClient.Folder"];
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
                throw new InvalidOperationException("The DataStore is not reachable (appSetting DataStoreClient.Folder names no folder).");
        }

        public string GetCustomerId()
        {
            var file = Path.Combine(_folder, "customer.txt");
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        /// <summary>
        /// The node at path with its children down to depth levels (at most limit children each);
        /// null when the path does not exist.
        /// </summary>
        public DataStoreNode GetKeyValue(string path, int depth, int limit)
        {
            var folder = Path.Combine(_folder, path.Replace('/', Path.DirectorySeparatorChar));
            return Directory.Exists(folder) ? Read(folder, depth, limit) : null;
        }

        public IDictionary<string, string> GetFeature(string name)
        {
            var file = Path.Combine(_folder, "features", name + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)) : new Dictionary<string, string>();
        }

        private static DataStoreNode Read(string folder, int depth, int limit)
        {
            var values = Path.Combine(folder, "values.json");
            var revision = Path.Combine(folder, "revision.txt");
            return new DataStoreNode
            {
                Self = Path.GetFileName(folder),
                Values = File.Exists(values) ? JToken.Parse(File.ReadAllText(values)) : new JObject(),
                Revision = File.Exists(revision) ? long.Parse(File.ReadAllText(revision).Trim()) : 0,
                Children = depth > 0 ? Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal).Take(limit).Select(d => Read(d, depth - 1, limit)).ToList() : new List<DataStoreNode>(),
            };
        }
    }
}
