/*
 * Stores settings as key/value pairs in one XML file and reloads that file on every read and
 * write, so each call sees the file as it is at that moment. Reads and writes share one lock,
 * which makes setValue's load, change and save a single step within this process. Typed getters
 * parse the stored strings and fall back to a default. Each saved machine list is encoded into a
 * single value and rewritten whole whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ScoutUtil.Utils.Common;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// A machine the user added by hand, saved under a list key.
    /// </summary>
    public class SavedMachine
    {
        public string MachineName { get; set; }
        public string MachineType { get; set; }
    }

    /// <summary>
    /// Persisted key/value settings: an xml file of &lt;add key="" value=""/&gt; entries under
    /// %LocalAppData%\Obrotro\Scout. A saved machine list is one value of "name|type" entries split by ';'.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// Fixed telemetry port numbers; they are never read from the file.
        /// </summary>
        public const int LinuxVDATelemetryServicePort = 8081;
        public const int LinuxVDATelemetryWakeupPort = 8082;

        /// <summary>
        /// Keys of settings read elsewhere; each default below is used when its key is missing or
        /// cannot be parsed.
        /// </summary>
        public const string helpURLKey = "helpURL";
        public const string bulkImportHelpURLKey = "bulkImportHelpURL";
        public const string feedbackURLKey = "feedbackURL";
        public const string showHealthCheckOnlyToggleKey = "showHealthCheckOnly";
        public const string enableAutoFixKey = "enableAutoFix";
        public const string fullyGAToggleKey = "fullyGA";
        public const string gaTrackIdKey = "gaTrackId";
        public const string maxVDAKey = "maxVDA";
        public const string enableCdcCollection = "enableCdcCollection";

        public const string defaultHelpURL = "https://docs.example/scout/help";
        public const string defaultBulkImportHelpURL = "https://docs.example/scout/bulk-import";
        public const string defaultFeedbackURL = "https://docs.example/scout/feedback";
        public const string defaultCloudHealthCheckHelpURL = "https://docs.example/cloud-health-check/help";
        public const string defaultCloudHealthCheckBulkImportHelpURL = "https://docs.example/cloud-health-check/bulk-import";
        public const string defaultCloudHealthCheckFeedbackURL = "https://docs.example/cloud-health-check/feedback";
        public const string prodGATrackID = "UA-PROD";
        public const bool defaultShowHealthCheckOnlyToggleValue = false;
        public const bool defaultEanbleAutoFix = false;
        public const bool defaultfullyGAToggleValue = false;
        public const bool defaultEnableCdcCollection = false;
        public const int defaultMaxVDA = 1000;

        // CDF trace settings read by ScoutUI: the ctl file of extra providers (none by default),
        // the trace file's maximum size in MB and the trace's maximum duration in minutes.
        public const string ctlFilePathKey = "ctlFilePath";
        public const string defaultCtlFilePathValue = "";
        public const string traceMaxSize = "traceMaxSize";
        public const int defaultTraceSize = 512;
        public const string traceMaxDuration = "traceMaxDuration";
        public const int defaultTraceDuration = 60;

        /// <summary>
        /// Guards every load and save; without it, two setValue calls could each load the file, and
        /// the later save would drop the other's change.
        /// </summary>
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Settable, so callers can point the store at another file; the default lies under the
        /// user's local application data folder.
        /// </summary>
        public static string ConfigFilePath { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Obrotro\Scout\ScoutConfig.xml");

        /// <summary>
        /// A missing or unreadable file becomes an empty appSettings document; a read error is
        /// logged, and the next setValue overwrites the unreadable file.
        /// </summary>
        private static XDocument Load()
        {
            if (File.Exists(ConfigFilePath))
            {
                try { return XDocument.Load(ConfigFilePath); }
                catch (Exception ex) { Logging.Error("Failed to read " + ConfigFilePath + ": " + ex.Message); }
            }
            return new XDocument(new XElement("appSettings"));
        }

        public static string getValue(string key, string defaultValue = null)
        {
            lock (syncRoot)
            {
                // If a key appears more than once, the first add element wins; a key present
                // without a value attribute returns null, not the default.
                var entry = Load().Root.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                return entry == null ? defaultValue : (string)entry.Attribute("value");
            }
        }

        public static bool getBoolValue(string key, bool defaultValue)
        {
            // A missing key, or text that is not true or false, gives the default; bool.TryParse
            // ignores case, so "TRUE" reads as true.
            return bool.TryParse(getValue(key), out bool value) ? value : defaultValue;
        }

        public static bool getBoolValue(string key)
        {
            return getBoolValue(key, false);
        }

        public static int getIntValue(string key, int defaultValue)
        {
            // For example, "512" gives 512, while "" or "12MB" gives defaultValue.
            return int.TryParse(getValue(key), out int value) ? value : defaultValue;
        }

        public static void setValue(string key, string value)
        {
            lock (syncRoot)
            {
                var doc = Load();
                var entry = doc.Root.Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == key);
                if (entry == null)
                {
                    // A null value is stored as an empty string, so a later getValue returns ""
                    // rather than the default.
                    doc.Root.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value ?? "")));
                }
                else
                {
                    entry.SetAttributeValue("value", value ?? "");
                }
                // Creates the folder on the first save; the whole document is rewritten every
                // time.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                doc.Save(ConfigFilePath);
            }
        }

        public static List<SavedMachine> GetSavedMachines(string key)
        {
            // For example, "pc1|TypeA;;pc2" gives pc1 with TypeA and pc2 with the unknown type;
            // the empty segment between the two semicolons is skipped.
            return (getValue(key) ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Split('|'))
                .Select(p => new SavedMachine { MachineName = p[0], MachineType = p.Length > 1 ? p[1] : Common.MachineType.MACHINE_TYPE_UNKNOWN })
                .ToList();
        }

        public static void AddOneMachine(string name, string type, string key)
        {
            var machines = GetSavedMachines(key);
            // A name and type pair that is already saved is left alone, so the list holds no exact
            // duplicates; the same name with another type is kept as a separate entry.
            if (machines.Any(m => m.MachineName == name && m.MachineType == type)) return;
            machines.Add(new SavedMachine { MachineName = name, MachineType = type });
            SaveMachines(machines, key);
        }

        public static void RemoveOneMachine(string name, string type, string key)
        {
            var machines = GetSavedMachines(key);
            // Removes every matching entry and saves even when nothing matched.
            machines.RemoveAll(m => m.MachineName == name && m.MachineType == type);
            SaveMachines(machines, key);
        }

        private static void SaveMachines(List<SavedMachine> machines, string key)
        {
            // Names and types must not contain ';' or '|', because GetSavedMachines splits the
            // value on those characters.
            setValue(key, string.Join(";", machines.Select(m => m.MachineName + "|" + m.MachineType)));
        }
    }
}
