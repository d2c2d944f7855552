/*
 * Collects diagnostic data points described by an XML config and writes each one's output into a
 * package. DoCollect walks the config elements recursively and skips elements that are not marked
 * as data points, that do not match the machine role in the context header, or that are
 * manual-only during a scheduled upload. For each remaining element, HandleXmlElementCommands
 * sends every command child to a PowerShell, registry, WMI, file or proxy reader, which fills a
 * plain/CSV stream and a JSON stream. Both streams then go to IPackageWriter under a path built
 * from the element chain. The constructor creates one runspace and one PowerShell instance, and
 * every script call shares them under a lock. CreateManifest separately writes an XML summary
 * built from the context header.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Xml;

using Microsoft.Win32;


using Telemetry;
using Telemetry.HeaderGeneration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;

namespace Telemetry.ScoutCollector
{
    /**
    * Configs are defined in xml files. 
    * 1. Scout code technically agnostic to file option structure, each config entry should describe its to be collected (how to get its content) 
    * and where to save content (filename) and its output format (as json, csv, plain text) properties with attributes and commands.
    * 2. Users can control what types of config option will be collected by setting a condition attribute with multiple options per each config, 
    * So CAS server and Delivery Controll server in the same machine will only collect change management logs once not twice.
    * 3. The output of collect command can be inserted to config as file attribute. 
    * 4. The config option type can be an attribute of the command. 
    *   technically we can configure more command types with different "CommandType" definition.
    * 5. Each config entry using "DataPoint" attribute to mark it as "file" like items. 
    */

    public class ScoutUtils
    {
        /// <summary>
        /// Config document filled by LoadXmlDocument; within this class it is only written there,
        /// never read.
        /// </summary>
        public XmlDocument dataPoints = new XmlDocument();
        private readonly PackageContext context;
        /// <summary>
        /// Defaults to "Local" until AddFQDN replaces it from the header; CreateManifest writes it
        /// as the Computer Name attribute.
        /// </summary>
        public string machineFQDN = "Local";
        public string curpath { get; set; }

        /// <summary>
        /// Shared PowerShell instance bound to psRunspace; each script method locks on it and
        /// clears its command list before building a new pipeline.
        /// </summary>
        public PowerShell posh { get; set; }

        public Runspace psRunspace { get; set; }

        /// <summary>
        /// True only when the constructor managed to create and open the runspace.
        /// </summary>
        public bool isPSInstalled { get; protected set; }


        /// <summary>
        /// Runspace creation errors are logged rather than thrown, so construction always succeeds;
        /// on failure posh or psRunspace may stay null and isPSInstalled is false.
        /// </summary>
        public ScoutUtils(PackageContext _context)
        {
            // curpath is the directory holding the executing assembly, not the process working
            // directory.
            this.curpath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            context = _context;
            try
            {
                psRunspace = RunspaceFactory.CreateRunspace();
                psRunspace.Open();
                posh = PowerShell.Create();
                posh.Runspace = psRunspace;
                isPSInstalled = true;
            }
            catch (Exception ex)
            {
                isPSInstalled = false;
                context.Journal.AddMessage("ScoutUtil", "Error: Cannot Create Powershell Session." + ex.ToString());
            }
        }

        /// <summary>
        /// Reports whether the HKLM PowerShell registry key exists; this check is independent of
        /// isPSInstalled, which reflects whether a runspace actually opened.
        /// </summary>
        public bool CheckPowerShellInstalled()
        {
            bool powershellInstalled = false;
            const string keyMsh =
                @"SOFTWARE\Microsoft\PowerShell";
            try
            {
                RegistryKey regKey =
                    Registry.LocalMachine.OpenSubKey(keyMsh);
                powershellInstalled = regKey != null;
            }
            catch (NullReferenceException)
            {
                powershellInstalled = false;
                throw;
            }
            return powershellInstalled;
        }


        /// <summary>
        /// Load errors are logged with the file name and then rethrown, so the caller still sees a
        /// missing or malformed config; XmlException covers malformed XML.
        /// </summary>
        public void LoadXmlDocument(String file)
        {
            try
            {
                dataPoints.Load(file);
            }
            catch (NullReferenceException ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: Cannot load config file " + file + ex.ToString());
                throw;
            }
            catch (XmlException ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: Invalid config file " + file + ex.ToString());
                throw;
            }
        }


        /// <summary>
        /// Chooses the output shape from the FileType: "JSON" gives compressed JSON, "CSV" gives
        /// CSV text, and anything else gives plain Out-String text. Results are appended to the
        /// caller's collection so that several command elements accumulate into one list, which
        /// HandleXmlElementCommands merges afterwards.
        /// </summary>
        private void ExecutePowershell(XmlElement command, string format, Collection<PSObject> psCollections)
        {
            Collection<PSObject> pr = null;
            if (format.Equals("JSON"))
            {
                pr = ExecutePSScriptToJson(command.InnerText);
            }
            else
            {
                bool reqCsv = format.Equals("CSV");
                pr = ExecutePSScript(command.InnerText, reqCsv);
            }

            // Both script helpers return an empty collection on failure, so a failed script adds
            // nothing here and the loop is skipped.
            if (pr != null)
            {
                foreach (PSObject p in pr)
                {
                    psCollections.Add(p);
                }
            }
        }

        /// <summary>
        /// Writes the plain stream and the JSON stream under the same output path. If both hold
        /// data, WritePackage is called twice with that name. Errors are logged and not thrown, so
        /// the remaining data points are still collected.
        /// </summary>
        private void GenerateXmlElementOutputFile(string pathPrefix, XmlElement currentElement, MemoryStream stream, MemoryStream jsonStream, IPackageWriter packageWriter)
        {
            try
            {
                string outputFilePath = getOutputName(pathPrefix, currentElement);
                if (stream.Length > 0)
                {
                    // The writers leave each stream positioned at its end; rewinding lets
                    // WritePackage read the content from the start.
                    stream.Seek(0, SeekOrigin.Begin);
                    context.Journal.AddMessage("ScoutUtils", "Stream file : {0}", outputFilePath);
                    packageWriter.WritePackage(outputFilePath, stream);
                }

                if (jsonStream.Length > 0)
                {
                    jsonStream.Seek(0, SeekOrigin.Begin);
                    context.Journal.AddMessage("ScoutUtils", "Json stream file : {0}", outputFilePath);
                    packageWriter.WritePackage(outputFilePath, jsonStream);
                }

                // An element that produced no output in either stream writes no package entry and
                // only leaves a log line.
                if (stream.Length == 0 && jsonStream.Length == 0)
                {
                    context.Journal.AddMessage("ScoutUtils", "File size is zero : {0}", outputFilePath);
                }
            }
            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error Writing " + currentElement.GetAttribute("Text") + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Only direct children named "command" count; an element without any produces no output
        /// file, but DoCollect still descends into its "p" children.
        /// </summary>
        private void HandleXmlElementCommands(string pathPrefix, XmlElement currentElement, IPackageWriter packageWriter)
        {
            // Multiple collect command support.
            XmlNodeList comlist = currentElement.SelectNodes("command");
            if (comlist == null || comlist.Count == 0)
            {
                return;
            }

            // The JSON StreamWriter below is not created with leaveOpen, so disposing it also
            // closes this stream; the output is written before that happens, inside the usings.
            MemoryStream formatJsonStream = new MemoryStream();
            using (MemoryStream stream = new MemoryStream())
            {
                // leaveOpen is true here, so the outer using, not the writer, owns and disposes
                // the plain stream.
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(), 1024, true))
                {
                    using (StreamWriter jsonWriter = new StreamWriter(formatJsonStream, Encoding.UTF8))
                    {
                        string type = currentElement.GetAttribute("CommandType");
                        // A missing FileType gives an empty format, which the collectors treat as
                        // plain text.
                        var format = currentElement.HasAttribute("FileType") ? currentElement.GetAttribute("FileType") : "";

                        // Registry, JSON and more than one command go through a dedicated path
                        // that gathers every command's rows into one JSON array; the per-command
                        // path would write one array per command back to back, such as
                        // "[...][...]".
                        if (type.Equals("Registry") && format.Equals("JSON") && comlist.Count > 1)
                        {
                            context.Journal.AddMessage("ScoutUtils", "One Registry datapoint contains {0} commands", comlist.Count);
                            CollectRegistryElementWithMultiCmds(currentElement, comlist, jsonWriter);
                        }
                        else
                        {
                            // Non-PowerShell command types write straight into the writers inside
                            // CollectXmlElement; only PowerShell output is buffered here for
                            // merging.
                            Collection<PSObject> psCollections = new Collection<PSObject>();
                            foreach (XmlElement command in comlist)
                            {
                                CollectXmlElement(currentElement, command, writer, jsonWriter, type, psCollections);
                            }

                            if (psCollections.Any())
                            {
                                // The log reports the number of PowerShell result objects, which
                                // can differ from the number of command elements.
                                context.Journal.AddMessage("ScoutUtils", "One datapoint contains {0} commands", psCollections.Count);
                                // Powershell output merge happens here.
                                if (format.Equals("JSON"))
                                {
                                    // Any non-JSON format, plain text included, is merged by the
                                    // CSV routine, which treats each result's first line as a
                                    // header.
                                    WriteMergedCollectionJson(jsonWriter, psCollections);
                                }
                                else
                                {
                                    WriteMergedCollectionCsv(writer, psCollections);
                                }
                            }
                        }
                        // Called inside the usings so that both streams are still open when handed
                        // to the package writer.
                        GenerateXmlElementOutputFile(pathPrefix, currentElement, stream, formatJsonStream, packageWriter);
                    }
                }
            }
            formatJsonStream.Close();
        }

        /// <summary>
        /// Recursive walk of the config tree. An element is processed, and its "p" children
        /// visited, only when DataPoint is exactly "TRUE", so an unmarked element cuts off its
        /// whole subtree. MachineType is matched against the header role by CheckRole. Each level
        /// extends the prefix with the parent's Text and a slash: prefix "Root/" and Text
        /// "Registry" give children the prefix "Root/Registry/".
        /// </summary>
        public void DoCollect(String pathPrefix, XmlElement currentElement, IPackageWriter packageWriter)
        {
            if (currentElement.GetAttribute("DataPoint") != "TRUE")
            {
                return;
            }

            if (currentElement.HasAttribute("MachineType") && !CheckRole(currentElement.GetAttribute("MachineType")))
            {
                return;
            }

            // Scheduled Upload don't generate any result for user-action-required datapoint
            if (currentElement.HasAttribute("SupportedCollectType") && currentElement.GetAttribute("SupportedCollectType").Equals("Manual") && this.IsUploadReasonScheduled())
            {
                return;
            }

            HandleXmlElementCommands(pathPrefix, currentElement, packageWriter);

            foreach (XmlElement item in GetChildNodesByTag(currentElement, "p"))
            {
                DoCollect(pathPrefix + currentElement.GetAttribute("Text") + "/", item, packageWriter);
            }
        }

        /// <summary>
        /// Runs every registry command of one element into a single row list and serializes it
        /// once. For example, two keys with 3 and 2 values become one JSON array of 5 objects.
        /// Recurse must be exactly "True". If no key yields rows, nothing is written and the output
        /// is only logged as zero size.
        /// </summary>
        private void CollectRegistryElementWithMultiCmds(XmlElement currentElement, XmlNodeList comlist, StreamWriter jsonWriter)
        {
            try
            {
                List<Dictionary<string, string>> registryData = new List<Dictionary<string, string>>();
                bool recurse = currentElement.GetAttribute("Recurse").Equals("True");
                foreach (XmlElement command in comlist)
                {
                    List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
                    GetRegistryValue(command, recurse, data);
                    if (data.Count > 0)
                    {
                        registryData.AddRange(data);
                    }
                }

                if (registryData.Count > 0)
                {
                    string jresult = JsonConvert.SerializeObject(registryData);
                    jsonWriter.Write(jresult);
                    jsonWriter.Flush();
                }
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("ScoutUtil", "Error Collecting " + currentElement.GetAttribute("Text") + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends one command element to its reader. If the RequireProxy attribute is present,
        /// "TRUE" sends the command to GetProxyData whatever the CommandType; any other value runs
        /// it only when it is a PowerShell command and the upload is manual. Unknown command types
        /// write nothing. Exceptions are logged per command, so the element's other commands still
        /// run.
        /// </summary>
        private void CollectXmlElement(XmlElement currentElement, XmlElement command, StreamWriter writer, StreamWriter jsonWriter, string cmdType, Collection<PSObject> psCollections)
        {
            try
            {
                var format = currentElement.HasAttribute("FileType") ? currentElement.GetAttribute("FileType") : "";

                if (command.HasAttribute("RequireProxy"))
                {
                    if (command.GetAttribute("RequireProxy").Equals("TRUE"))
                    {
                        // Proxy results go to the JSON writer, so they reach the package through
                        // the JSON stream.
                        GetProxyData(jsonWriter, command, currentElement);
                    }
                    else if (this.IsUploadReasonManual() && cmdType.Equals("Powershell"))
                    {
                        ExecutePowershell(command, format, psCollections);
                    }
                }
                else if (cmdType.Equals("Powershell"))
                {
                    ExecutePowershell(command, format, psCollections);
                }
                else if (cmdType.Equals("Registry"))
                {
                    // Recurse is read from the parent data point, not the command, so it applies
                    // to every key the element lists.
                    GetRegistryValue(command, writer, jsonWriter, format, currentElement.GetAttribute("Recurse").Equals("True"));
                }
                else if (cmdType.Equals("WMI"))
                {
                    GetDataFromWMI(command, writer, jsonWriter, format);
                }
                else if (cmdType.Equals("LogFile"))
                {
                    getLogFile(writer, command);
                }
                else if (cmdType.Equals("TelemetryFile"))
                {
                    GetToolTelemetryFile(writer, command);
                }
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("ScoutUtil", "Error Collecting " + currentElement.GetAttribute("Text") + "  " + e.Message);
            }
        }

        /// <summary>
        /// The using disposes the WMI result collection once it has been written. JSON output is an
        /// array of property-name/value objects; otherwise rows are comma separated, with CSV
        /// quoting applied only when the format is "CSV".
        /// </summary>
        private void GetDataFromWMI(XmlElement command, StreamWriter writer, StreamWriter jsonWriter, string format)
        {
            using (ManagementObjectCollection wmiResults = GetWmiValue(command))
            {
                if (wmiResults != null)
                {
                    if (format.Equals("JSON"))
                    {
                        WriteWmiCollection(jsonWriter, wmiResults);
                    }
                    else
                    {
                        bool reqCsv = format.Equals("CSV");
                        WriteWmiCollection(writer, wmiResults, reqCsv);
                    }
                }
            }
        }

        /// <summary>
        /// Writes each result's text back to back with no separator. It serves the single-result
        /// case, so the output is exactly the JSON text PowerShell produced. A null collection only
        /// flushes.
        /// </summary>
        public void WriteToJsonStream(StreamWriter writer, Collection<PSObject> result)
        {
            if (result != null)
            {
                foreach (PSObject pa in result)
                {
                    writer.Write(pa.ToString());
                }
            }
            writer.Flush();
        }

        /// <summary>
        /// Builds the pipeline "script | ConvertTo-Json -Depth 3 -Compress", so nesting deeper than
        /// three levels is flattened to strings by ConvertTo-Json and the output is one line. Any
        /// exception is logged and turned into an empty collection, so callers cannot tell a
        /// failure apart from a script that produced nothing.
        /// </summary>
        public Collection<PSObject> ExecutePSScriptToJson(string script)
        {

            try
            {
                // posh is shared, so clearing, adding and invoking commands must not interleave
                // with another thread's pipeline on the same instance.
                lock (posh)
                {
                    posh.Commands.Clear();
                    posh.Commands.AddScript(script);
                    posh.AddCommand("ConvertTo-Json");
                    posh.AddParameter("Depth", 3);
                    posh.AddParameter("Compress", true);
                    return posh.Invoke();
                }
            }

            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "To JSON: Error executing " + script + "  " + ex.ToString());
            }
            return new Collection<PSObject>();
        }

        /// <summary>
        /// Pipes the script's output through Out-String, which yields the whole output as text.
        /// With reqCsv, ConvertTo-Csv -NoTypeInformation runs first, so the text starts with a
        /// header line and no type line. WriteMergedCollectionCsv relies on that header being
        /// first. Failures are logged and return an empty collection.
        /// </summary>
        public Collection<PSObject> ExecutePSScript(string script, bool reqCsv = false)
        {

            try
            {
                lock (posh)
                {
                    posh.Commands.Clear();
                    posh.Commands.AddScript(script);
                    if (reqCsv)
                    {
                        posh.AddCommand("ConvertTo-Csv");
                        posh.AddParameter("NoTypeInformation");
                    }
                    posh.AddCommand("Out-String");
                    return posh.Invoke();
                }
            }

            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: Error executing " + script + "  " + ex.ToString());
            }
            return new Collection<PSObject>();
        }

        /// <summary>
        /// Writes the rows of one key path as CSV under a fixed five-column header line. Values are
        /// placed inside quotes as they are; embedded quotes are not doubled.
        /// </summary>
        public void GetRegistryValue(string regKeyStr, StreamWriter writer, bool recurse)
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            GetRegistryValue(regKeyStr, recurse, data);

            writer.WriteLine("\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"");
            foreach (Dictionary<string, string> element in data)
            {
                var header = "\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"".Split(',');
                string line = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"", element[header[0]], element[header[1]], element[header[2]], element[header[3]], element[header[4]]);
                writer.WriteLine(line);
            }
            writer.Flush();
        }

        /// <summary>
        /// For "JSON" it writes the serialized row list and returns, so nothing goes to the plain
        /// stream. Any other format writes CSV with embedded quotes doubled: a value a"b becomes
        /// "a""b". An unreadable or missing key still writes the header line, or "[]" in JSON.
        /// </summary>
        public void GetRegistryValue(XmlElement regKeyElement, StreamWriter writer, StreamWriter jsonWriter, string format, bool recurse)
        {
            List<Dictionary<string, string>> data = new List<Dictionary<string, string>>();
            GetRegistryValue(regKeyElement, recurse, data);

            if (format.Equals("JSON"))
            {
                string jresult = JsonConvert.SerializeObject(data);
                jsonWriter.Write(jresult);
                jsonWriter.Flush();
                return;
            }
            writer.WriteLine("\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"");
            foreach (Dictionary<string, string> element in data)
            {
                var header = ConstantStrings.StrRegistryHeaderArray;
                string line = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"", element[header[0]].Replace("\"", "\"\""), element[header[1]].Replace("\"", "\"\""), element[header[2]].Replace("\"", "\"\""), element[header[3]].Replace("\"", "\"\""), element[header[4]].Replace("\"", "\"\""));
                writer.WriteLine(line);
            }
            writer.Flush();
        }

        /// <summary>
        /// The command element's inner text is the key path, for example HKLM:\SOFTWARE\Example.
        /// </summary>
        public void GetRegistryValue(XmlElement regKeyElement, bool recurse, List<Dictionary<string, string>> data)
        {
            var regKeyStr = regKeyElement.InnerText;
            this.GetRegistryValue(regKeyStr, recurse, data);
        }

        /// <summary>
        /// Expects "HIVE:\path". "HKLM:\SOFTWARE\Example" gives the hive "HKLM" and the subkey
        /// "SOFTWARE\Example". Only HKLM and HKCU are accepted, in any letter case. Empty strings,
        /// strings without ":\", other hives and missing keys all return with no rows and no log.
        /// The key is opened read-only, and the hive text is stored in the rows as written, such as
        /// "hklm".
        /// </summary>
        public void GetRegistryValue(string regKeyStr, bool recurse, List<Dictionary<string, string>> data)
        {
            if (string.IsNullOrEmpty(regKeyStr))
            {
                return;
            }

            var indexOfPath = regKeyStr.IndexOf(@":\", 0, StringComparison.Ordinal);
            if (indexOfPath == -1)
            {
                return;
            }
            var baseType = regKeyStr.Substring(0, indexOfPath);

            // Adding 2 skips the colon and backslash that IndexOf found.
            var regKeyRealStr = regKeyStr.Substring(indexOfPath + 2);
            RegistryKey regKey = null;
            if (baseType.Equals("HKLM", StringComparison.InvariantCultureIgnoreCase))
            {
                regKey = Registry.LocalMachine.OpenSubKey(regKeyRealStr, false);
            }
            else if (baseType.Equals("HKCU", StringComparison.InvariantCultureIgnoreCase))
            {
                regKey = Registry.CurrentUser.OpenSubKey(regKeyRealStr, false);
            }
            else
            {
                //Fail to collect registry.
                return;
            }
            if (regKey == null)
            {
                return;
            }
            WriteRegValue(regKey, baseType, recurse, data);
        }

        /// <summary>
        /// Converts one value to text by its kind. Binary becomes uppercase hex with two digits per
        /// byte: bytes 0x0A and 0xFF give "0AFF". MultiString CSV-escapes each entry, follows it
        /// with a comma and wraps the result in quotes: entries a and b give "a,b,". Other kinds
        /// use ToString, and GetValue expands environment variables in expandable strings by
        /// default.
        /// </summary>
        private string GetValueAsString(RegistryKey regKey, string subValue, RegistryValueKind type)
        {
            StringBuilder sb, builder;
            switch (type)
            {
                case RegistryValueKind.Binary:
                    byte[] bytes = (byte[])regKey.GetValue(subValue);
                    builder = new StringBuilder();
                    foreach (byte character in bytes)
                    {
                        builder.AppendFormat("{0:X2}", character);
                    }
                    return builder.ToString();
                case RegistryValueKind.MultiString:
                    string[] strings = (string[])regKey.GetValue(subValue);
                    sb = new StringBuilder("\"");
                    foreach (string s in strings)
                    {
                        var ss = ConvertToCsv(s);
                        sb.Append(ss + ",");
                    }
                    sb.Append("\"");
                    return sb.ToString();
                default:
                    return regKey.GetValue(subValue).ToString();
            }
        }

        /// <summary>
        /// Adds one row per value name, keyed by ConstantStrings.StrRegistryHeaderArray in this
        /// order: hive text, full key name, value name, kind, value text. A failure on one value is
        /// logged and skipped, so the other values of the key are still recorded. Subkeys are
        /// visited only after the key's own values, so a parent's rows come before its children's.
        /// </summary>
        public void WriteRegValue(RegistryKey regKey, string baseType, bool recurse, List<Dictionary<string, string>> data)
        {
            foreach (String regValueName in regKey.GetValueNames())
            {
                try
                {
                    string valueString = string.Empty;
                    RegistryValueKind type = regKey.GetValueKind(regValueName);
                    valueString = GetValueAsString(regKey, regValueName, type);

                    var subData = new Dictionary<string, string>();
                    var fieldsName = ConstantStrings.StrRegistryHeaderArray;
                    var fieldsContent = new[] { baseType, regKey.Name, regValueName, type.ToString(), valueString };

                    // fieldsContent has five entries, so the header array must not hold more than
                    // five names.
                    for (int i = 0; i < fieldsName.Count(); i++)
                    {
                        subData[fieldsName[i]] = fieldsContent[i];
                    }
                    data.Add(subData);
                }
                catch (IOException ex)
                {
                    context.Journal.AddMessage("Util", "Exception: while reading or writing registry " + regValueName + " : " + ex.Message);
                }
                catch (NullReferenceException ex)
                {
                    context.Journal.AddMessage("Util", "Exception: no key named " + regValueName + "or null value : " + ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    context.Journal.AddMessage("Util", "Exception: Unauthorized access to key " + regValueName + " : " + ex.Message);
                }
            }

            TranversingSubkey(recurse, regKey, baseType, data);
        }

        /// <summary>
        /// When recurse is set, opens each subkey read-only and repeats WriteRegValue with recurse
        /// forced true, walking the whole subtree depth first. Each subkey is disposed after its
        /// subtree is read. A failure anywhere under one subkey is logged and the remaining
        /// siblings continue.
        /// </summary>
        private void TranversingSubkey(bool recurse, RegistryKey regKey, string baseType, List<Dictionary<string, string>> data)
        {
            if (recurse)
            {
                foreach (string subKey in regKey.GetSubKeyNames())
                {
                    try
                    {
                        using (RegistryKey subRegKey = regKey.OpenSubKey(subKey))
                        {
                            WriteRegValue(subRegKey, baseType, true, data);
                        }
                    }
                    catch (Exception)
                    {
                        context.Journal.AddMessage("ScoutUtil", "Exception: Error while traversing subkey " + subKey);
                    }
                }
            }
        }

        /// <summary>
        /// The command needs "namespace" and "query" child elements; if either is missing,
        /// SelectSingleNode returns null and the InnerText access throws, which CollectXmlElement
        /// logs. The caller owns the returned collection and disposes it.
        /// </summary>
        public ManagementObjectCollection GetWmiValue(XmlElement command)
        {
            var scope = command.SelectSingleNode("namespace").InnerText;
            var query = command.SelectSingleNode("query").InnerText;

            ManagementObjectCollection results;
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new WqlObjectQuery(query)))
            {
                results = searcher.Get();
            }
            return results;
        }

        /// <summary>
        /// Puts results side by side using only the first two lines of each, its header and its
        /// first data row: results "A\n1" and "B\n2" give the lines "A,B" and "1,2".
        /// </summary>
        public void WriteCollection(StreamWriter writer, Collection<PSObject> data)
        {

            StringBuilder headers = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (PSObject item in data)
            {
                string[] splitLines = item.ToString().Replace("\r\n", "\n").Split('\n');
                headers.Append(splitLines[0] + ",");
                values.Append(splitLines[1] + ",");
            }
            headers.Remove(headers.Length - 1, 1);
            values.Remove(values.Length - 1, 1);

            writer.WriteLine(headers.ToString());
            writer.WriteLine(values.ToString());
            writer.Flush();
        }

        /// <summary>
        /// With more than one result, parses each as JSON into one array: objects are added as
        /// elements and arrays are flattened into it, while other JSON values are ignored. Results
        /// {"a":1} and [{"b":2},{"c":3}] give [{"a":1},{"b":2},{"c":3}]. A single result is written
        /// unchanged. A parse error is logged and, because the array is only written at the end,
        /// leaves the JSON stream empty.
        /// </summary>
        public void WriteMergedCollectionJson(StreamWriter jsonWriter, Collection<PSObject> data)
        {
            try
            {
                if (data.Count > 1)
                {
                    JArray array = new JArray();
                    foreach (PSObject item in data)
                    {
                        dynamic obj = JsonConvert.DeserializeObject(item.ToString());
                        if (obj is JObject)
                        {
                            array.Add(obj as JObject);
                        }
                        else if (obj is JArray)
                        {
                            array.Add((obj as JArray).Children());
                        }
                    }
                    var jresult = JsonConvert.SerializeObject(array);
                    jsonWriter.Write(jresult);
                    jsonWriter.Flush();
                }
                else
                {
                    WriteToJsonStream(jsonWriter, data);
                }
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("ScoutUtil", "Error happened when merging the json format collect result " + e.Message);
            }
        }

        /// <summary>
        /// Each result is Out-String text. Its first line is a header, added only if the
        /// accumulated header text does not already contain it, and the remaining lines become
        /// rows. Two results "A,B\r\n1,2\r\n" and "A,B\r\n3,4\r\n" give the header "A,B" followed
        /// by the rows "1,2" and "3,4". Because the containment test is a substring check, a
        /// differing header is appended straight onto the existing header text.
        /// </summary>
        public void WriteMergedCollectionCsv(StreamWriter writer, Collection<PSObject> data)
        {
            StringBuilder headers = new StringBuilder();
            List<string> lineBuilder = new List<string>();
            foreach (PSObject item in data)
            {
                string[] splitLines = item.ToString().Replace("\r\n", "\n").Split('\n');

                // The bound skips the last split element, which is the empty string after the
                // trailing newline that Out-String adds. For text without that newline, its last
                // line is dropped.
                for (int i = 0; i < splitLines.Count() - 1; i++)
                {
                    if (i == 0)
                    {
                        if (!headers.ToString().Contains(splitLines[0]))
                        {
                            headers.Append(splitLines[0]);
                        }
                    }
                    else
                    {
                        lineBuilder.Add(splitLines[i]);
                    }
                }
            }
            writer.WriteLine(headers.ToString());
            foreach (var line in lineBuilder)
            {
                writer.WriteLine(line);
            }
            writer.Flush();
        }

        /// <summary>
        /// Serializes every object's properties as a name/value dictionary into one JSON array; an
        /// empty result set writes "[]".
        /// </summary>
        public void WriteWmiCollection(StreamWriter jsonWriter, ManagementObjectCollection data)
        {
            List<Dictionary<string, object>> wmiObjects = new List<Dictionary<string, object>>();
            foreach (ManagementBaseObject mo in data)
            {
                var subData = new Dictionary<string, object>();
                foreach (PropertyData property in mo.Properties)
                {
                    subData[property.Name] = property.Value;
                }
                wmiObjects.Add(subData);
            }

            string jresult = JsonConvert.SerializeObject(wmiObjects);
            jsonWriter.Write(jresult);
            jsonWriter.Flush();
        }

        /// <summary>
        /// The header row comes from the property names of the first non-null object only, so every
        /// object from the query is assumed to share that property order. Every name and value is
        /// followed by a comma, so each line ends with a trailing comma.
        /// </summary>
        public void WriteWmiCollection(StreamWriter writer, ManagementObjectCollection data, bool formatCsv)
        {
            foreach (ManagementBaseObject mo in data)
            {
                if (mo != null)
                {
                    foreach (PropertyData prop in mo.Properties)
                    {
                        string name = prop.Name;
                        if (formatCsv)
                        {
                            name = ConvertToCsv(name);
                        }
                        writer.Write(name + ",");
                    }
                    writer.WriteLine();
                    break;
                }
            }
            // Data rows: array properties become a single quoted field, and other properties
            // become one field each.
            foreach (ManagementBaseObject mo in data)
            {
                foreach (PropertyData prop in mo.Properties)
                {
                    if (prop.IsArray)
                    {
                        HandleArrayValue(prop.Value, formatCsv, writer);
                    }
                    else
                    {
                        HandleValue(prop, formatCsv, writer);
                    }
                }
                writer.WriteLine();
            }
            writer.Flush();
        }

        /// <summary>
        /// A null property value is written as an empty field.
        /// </summary>
        private void HandleValue(PropertyData property, bool formatCsv, StreamWriter writer)
        {
            string value = property.Value == null ? string.Empty : property.Value.ToString();
            if (formatCsv)
            {
                value = ConvertToCsv(value);
            }
            writer.Write(value + ",");
        }

        /// <summary>
        /// Joins the array elements, each followed by a comma, inside one quoted field: {1,2} gives
        /// "1,2,". A null value writes only the separating comma, which keeps the column count.
        /// </summary>
        public void HandleArrayValue(object arrayValue, bool formatCsv, StreamWriter writer)
        {
            if (arrayValue != null)
            {
                StringBuilder sb = new StringBuilder("\"");
                var array = arrayValue as Array;
                foreach (var a in array)
                {
                    var value = a.ToString();
                    if (formatCsv)
                    {
                        value = ConvertToCsv(value);
                    }
                    sb.Append(value + ",");
                }
                sb.Append("\",");
                writer.Write(sb.ToString());
            }
            else
            {
                writer.Write(",");
            }
        }

        /// <summary>
        /// Turns a JSON array of objects into comma-separated lines. The headers are the keys of
        /// the first object, and each row writes only the values whose keys it has, so a row
        /// missing a key has fewer fields. An empty array makes data[0] throw, and that error, like
        /// a parse error, is only logged.
        /// </summary>
        public void WriteJSON(StreamWriter writer, string jresult)
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var data = ser.Deserialize<Dictionary<string, object>[]>(jresult);
                var headers = data[0].Keys.ToArray();
                foreach (string header in headers)
                {
                    writer.Write(header + ",");
                }
                writer.WriteLine();
                foreach (var row in data)
                {
                    foreach (string head in headers.Where(head => row.ContainsKey(head)))
                    {
                        writer.Write(row[head] + ",");
                    }
                    writer.WriteLine();
                }
                writer.Flush();
            }
            catch (Exception e)
            {
                context.Journal.AddMessage("ScoutUtil", "Error while writing Json " + e.Message);
            }
        }

        /// <summary>
        /// Writes an XML capture summary to the stream and leaves the stream open for the caller.
        /// DDC is tested before VDA, so a machine holding both roles is reported as Controller, and
        /// only that role gets a UUID element. The Computer name is machineFQDN, so AddFQDN must
        /// run first to report more than "Local". Errors are logged, not thrown.
        /// </summary>
        public void CreateManifest(Stream stream)
        {
            try
            {
                string role = string.Empty;
                // Defaults to empty so that the ProductVersion element is always present, even
                // when the header lacks a version.
                string ddcversion = getFromHeader("XD.DDC.Version") ?? string.Empty;
                string uuid = string.Empty;
                if (this.CheckRole("DDC"))
                {
                    role = "Controller";
                    uuid = getFromHeader("XD.DDC.ConfigGroupID");
                }
                else if (this.CheckRole("VDA"))
                {
                    role = "VDA";
                }
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("ScoutCaptureInfo");
                doc.AppendChild(root);

                XmlElement element = doc.CreateElement("ScoutUser");
                element.InnerText = Environment.UserName;
                root.AppendChild(element);

                element = doc.CreateElement("ScoutVersion");
                element.InnerText = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                root.AppendChild(element);

                element = doc.CreateElement("Computer");
                element.SetAttribute("Name", this.machineFQDN);
                element.SetAttribute("Local", "True");
                if (!string.IsNullOrEmpty(role))
                {
                    element.SetAttribute("Role", role);
                }
                if (!string.IsNullOrEmpty(ddcversion))
                {
                    element.SetAttribute("Version", ddcversion);
                }

                root.AppendChild(element);

                element = doc.CreateElement("Product");
                element.InnerText = "XenDesktop";
                root.AppendChild(element);

                element = doc.CreateElement("ProductVersion");
                element.InnerText = ddcversion;
                root.AppendChild(element);

                if (!string.IsNullOrEmpty(uuid))
                {
                    element = doc.CreateElement("UUID");
                    element.InnerText = uuid;
                    root.AppendChild(element);
                }

                element = doc.CreateElement("UTCDate");
                // UTC time in invariant culture; the T and Z pass through literally, giving e.g.
                // 2000-01-31T13:05:09Z.
                element.InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                root.AppendChild(element);

                element = doc.CreateElement("Date");
                // Local time on a 12-hour clock with AM/PM; the invariant culture keeps the output
                // independent of the machine locale.
                element.InnerText = string.Format(CultureInfo.InvariantCulture, "{0:MM/dd/yyyy hh:mm:ss tt}", DateTime.Now);
                root.AppendChild(element);

                element = doc.CreateElement("CallHome");
                element.InnerText = getFromHeader("Reason");
                root.AppendChild(element);


                // leaveOpen is true, so disposing this writer only flushes and leaves the caller's
                // stream open.
                using (var sw = new StreamWriter(stream, new UTF8Encoding(), 1024, true))
                {
                    doc.Save(sw);
                }
            }
            catch (XmlException ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: XMLError while creating manifest file. " + ex.Message);
            }
            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: occurred while creating manifest file." + ex.Message);
            }
        }

        /// <summary>
        /// Returns a header value as a string. A string is returned as it is; an enumerable gives
        /// its first non-null item, so ["a","b"] yields "a". A missing key, an unsupported type or
        /// a list of only nulls yields null.
        /// </summary>
        public string getFromHeader(string key)
        {
            object value;
            if (!context.Header.TryGetValue(key, out value))
            {
                return null;
            }

            // This test must come first because a string is itself IEnumerable; without it "abc"
            // would come back as "a".
            if (value is string)
            {
                return value.ToString();
            }

            var list = value as IEnumerable;
            if (list == null) return null;
            foreach (var item in list)
            {
                if (item == null) continue;
                return item.ToString();
            }

            return null;
        }

        /// <summary>
        /// Creates a new collector on every call and returns its role check.
        /// </summary>
        public static bool IsLocalMachineDDC()
        {
            return new XenDesktopDdcCollector().GetIsRolePresent();
        }

        public static bool IsLocalMachineStoreFront()
        {
            return new XenDesktopStoreFrontCollector().GetIsRolePresent();
        }

        /// <summary>
        /// Closes the shared runspace that posh runs on; run it only after every script call is
        /// finished.
        /// </summary>
        public void EndPSSession()
        {
            psRunspace.Close();
        }

        public void AddFQDN()
        {
            // Falls back to "Local" when the header has no FQDN.
            this.machineFQDN = getFromHeader("Environment.Fqdn") ?? "Local";
        }


        /// <summary>
        /// Applies CSV quoting: a value containing a quote, a comma or Environment.NewLine has its
        /// quotes doubled and is wrapped in quotes, so say "hi", then becomes "say ""hi"", then".
        /// Null and empty values come back unchanged, and a bare line feed alone does not trigger
        /// quoting.
        /// </summary>
        public string ConvertToCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            if (value.Contains("\"") || value.Contains(",") || value.Contains(Environment.NewLine))
            {
                value = value.Replace("\"", "\"\"");
                value = string.Format("\"{0}\"", value);
            }

            return value;
        }

        /// <summary>
        /// Reads the "XD.Role" header. A string must equal the target exactly, case included; an
        /// enumerable matches if any element is equal, and each element is cast to string. A
        /// missing key or any other type gives false. Roles ["DDC","VDA"] make CheckRole("VDA")
        /// true.
        /// </summary>
        public bool CheckRole(string targetRole)
        {
            object roleValue;
            this.context.Header.TryGetValue("XD.Role", out roleValue);
            if (roleValue is string)
            {
                return roleValue.ToString().Equals(targetRole);
            }
            if (roleValue is IEnumerable)
            {
                var list = roleValue as IEnumerable;
                if (list.Cast<string>().Any(roleType => roleType.Equals(targetRole)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Passes the command's ProxyName attribute to AnalyticsQueryClient.Collect.
        /// InvalidOperationException is logged as a permission denial and any other error as a
        /// collection failure; in both cases nothing is written. A non-empty result is written to
        /// the given writer as raw text.
        /// </summary>
        public void GetProxyData(StreamWriter writer, XmlElement command, XmlElement currentElement)
        {
            string result = string.Empty;
            try
            {
                result = AnalyticsQueryClient.Collect(command.GetAttribute("ProxyName"));
            }
            catch (InvalidOperationException ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error: User is not permitted to get data point from Analytics: " + currentElement.GetAttribute("Text") + "  " + ex.Message);
            }
            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error Collecting from Analytics - " + currentElement.GetAttribute("Text") + "  " + ex.Message);
            }

            if (!string.IsNullOrEmpty(result))
            {
                writer.Write(result);
                writer.Flush();
            }
        }

        /// <summary>
        /// Each "file" child is a path relative to the ProgramFiles folder; Path.Combine returns
        /// the child path itself when it is rooted. Existing files are appended whole, in document
        /// order and with no separator, while missing ones are skipped without a log entry.
        /// </summary>
        public void getLogFile(StreamWriter writer, XmlElement command)
        {
            foreach (XmlElement fileCmd in command.SelectNodes("file"))
            {
                string logFileRelatedPath = fileCmd.InnerText;
                string progamPath = System.Environment.ExpandEnvironmentVariables("%ProgramFiles%");
                string logFileFullPath = System.IO.Path.Combine(progamPath, logFileRelatedPath);
                if (System.IO.File.Exists(logFileFullPath))
                {
                    using (StreamReader sr = new StreamReader(logFileFullPath))
                    {
                        writer.Write(sr.ReadToEnd());
                    }
                }
            }
            writer.Flush();
        }

        /// <summary>
        /// Each "file" child holds a full path. Existing files are appended in order; a missing one
        /// is logged and skipped.
        /// </summary>
        public void GetToolTelemetryFile(StreamWriter writer, XmlElement command)
        {
            foreach (XmlElement fileCmd in command.SelectNodes("file"))
            {
                string logFileFullPath = fileCmd.InnerText;
                if (System.IO.File.Exists(logFileFullPath))
                {
                    using (StreamReader sr = new StreamReader(logFileFullPath))
                    {
                        writer.Write(sr.ReadToEnd());
                    }
                }
                else
                {
                    context.Journal.AddMessage("ScoutUtil", "Telemetry file under this path is not existed, skip. " + logFileFullPath);
                }
            }
            writer.Flush();
        }

        /// <summary>
        /// Uses FileName when present and Text otherwise, adding the lowercased FileType as an
        /// extension. Prefix "Logs/", Text "Broker" and FileType "CSV" give "Logs/Broker.csv";
        /// without FileType there is no extension.
        /// </summary>
        public string getOutputName(string prefix, XmlElement element)
        {
            string outputName = string.Empty;
            if (element.HasAttribute("FileName"))
            {
                outputName = prefix + element.GetAttribute("FileName");
            }
            else
            {
                outputName = prefix + element.GetAttribute("Text");
            }
            if (element.HasAttribute("FileType"))
            {
                outputName = outputName + "." + element.GetAttribute("FileType").ToLower();
            }
            return outputName;
        }

        /// <summary>
        /// Get all child nodes of the current xml element according to the tag.
        /// </summary>
        /// <param name="current"></param>
        /// <param name="tag"></param>
        /// <returns></returns>
        public List<XmlElement> GetChildNodesByTag(XmlElement current, string tag)
        {
            // Looks only at direct children and matches Name exactly, case included. Every child
            // node must be an element, since the Cast throws on a text or comment child. A null
            // element gives an empty list.
            List<XmlElement> res = new List<XmlElement>();
            if (current != null)
            {
                res.AddRange(current.Cast<XmlElement>().Where(child => child.Name.Equals(tag)));
            }
            return res;
        }

        /// <summary>
        /// Builds a runspace configuration holding the snap-ins from ConstantStrings.psSnapinList,
        /// then replaces the shared runspace with one built from it and rebinds posh. Run it before
        /// scripts that need those snap-ins; state left by earlier scripts does not carry into the
        /// new runspace. Errors are logged, not thrown.
        /// </summary>
        public void loadObrotroSnapin()
        {
            try
            {
                // Add the Windows PowerShell snap-ins to the runspace
                // configuration.
                RunspaceConfiguration rsConfig =
                                RunspaceConfiguration.Create();

                PSSnapInException warning = null;
                foreach (string psSnapinName in ConstantStrings.psSnapinList)
                {
                    rsConfig.AddPSSnapIn(psSnapinName, out warning);
                }

                // Snap-ins are added before the old runspace is closed, so a failure while adding
                // them leaves the old runspace in place.
                psRunspace.Close();
                psRunspace.Dispose();
                psRunspace = RunspaceFactory.CreateRunspace(rsConfig);
                psRunspace.Open();
                posh.Runspace = psRunspace;
            }
            catch (Exception ex)
            {
                context.Journal.AddMessage("ScoutUtil", "Error while adding snapins to powershell.  " + ex.Message);
            }
        }

        public bool IsUploadReasonManual()
        {
            // The reason must equal "Manual" exactly. When it does, manual-only data points are
            // collected, and PowerShell commands whose RequireProxy is not "TRUE" are run.
            if (this.context["Reason"].Equals("Manual"))
            {
                return true;
            }
            return false;
        }

        public bool IsUploadReasonScheduled()
        {
            // The reason must equal "Scheduled" exactly; any other reason makes both this and
            // IsUploadReasonManual false, so manual-only data points are still collected.
            if (this.context["Reason"].Equals("Scheduled"))
            {
                return true;
            }
            return false;
        }
    }
}
