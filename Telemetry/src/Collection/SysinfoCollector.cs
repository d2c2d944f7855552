/*
 * Runs the PowerShell commands of the PowerShell collector's data points and stores each command's
 * output objects as lists of property dictionaries. It writes these, together with a UpmUid
 * setting when one is found, into sysinfo.json. For a CEIP-type collection on a machine with the
 * VDA role, it also trims selected outputs into basicInfo and adds the VDA version, deployment
 * type and domain join state. That JSON is then sent as one per-machine data point through
 * CeipProv. CollectDatapointsForTAP fills basicInfo during the data point loop, and
 * CollectVDADeployTypeForTAP reads it afterward, so that order matters.
 */
using Obrotro;
using GarbeRia = Obrotro.GarbeRia;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Web.Script.Serialization;
using Telemetry.HeaderGeneration;
using Telemetry.Journal;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class SysinfoCollector : ICollector
    {
        /// <summary>
        /// Provider through which the per-machine data point is sent at the end of Collect.
        /// </summary>
        readonly GarbeRia.GarbeRiaProv CeipProv = new GarbeRia.GarbeRiaProv();
        /// <summary>
        /// Holds the reduced fields for each output name plus the extra VDA entries. As an instance
        /// field, it keeps its keys across Collect calls on the same instance, and later calls
        /// overwrite them.
        /// </summary>
        readonly Dictionary<string, object> basicInfo = new Dictionary<string, object>();
        /// <summary>
        /// Shared serializer that is created on first access and reused afterward.
        /// </summary>
        public static JavaScriptSerializer Serializer => _serializer ?? (_serializer = new JavaScriptSerializer());

        private static JavaScriptSerializer _serializer;
        /// <summary>
        /// Key path and value name, in the form passed to RegistryHelpers.GetString.
        /// </summary>
        private const string VDAInstallDirRegKey = @"HKLM:Software\Obrotro\Obrotro Virtual Desktop Agent[InstallDir]";
        private const string UPMCEIPConfigIniPath = @"User Profile Manager\CEIP\CEIPConfig.ini";
        private const string VDAVersionRegKey = @"HKLM:SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Obrotro Virtual Desktop Agent[DisplayVersion]";

        // sessionID = 0 for permachine CEIP data point
        private const uint PERMACHINE_CEIP_SESSIONID = 0;
        // transactionID = empty string for permanent CEIP data point
        private const string PERMACHINE_CEIP_TRANSACTIONID = "";
        private const string PERMACHINE_CEIP_DOMAIN = "machine_sysinfo";
        private const string PERMACHINE_CEIP_SUBDOMAIN = "vda_sysinfo";
        /// <summary>
        /// Output names whose data is also reduced for the per-machine data point.
        /// CollectVDADeployTypeForTAP relies on computer-system being among them.
        /// </summary>
        private readonly string[] OutputNamesForTAP = new string[] { "operating-system", "uptime", "computer-system", "video-controller" };

        public string ZipEntryName => @"sysinfo.json";

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        public string CollectorID => "sysinfo";

        /// <summary>
        /// True only for a CEIP collection on a machine where the VDA role is detected. The role
        /// check runs whatever the collect type is. The method is virtual so the decision can be
        /// overridden.
        /// </summary>
        public virtual bool ShouldCollectVDAMachineData(PackageContext context)
        {
            bool isVda = new XenDesktopVdaCollector().GetIsRolePresent();
            if (context.CollectType == CollectTypeEnum.Ceip && isVda)
                return true;
            return false;
        }

        /// <summary>
        /// Reads the VDA install folder from the registry, then reads UpmUid from the Config
        /// section of the CEIP ini file below that folder. The key is added only when both values
        /// are non-empty. Any exception is journaled and an empty dictionary is returned, which
        /// Collect then fills with data point results.
        /// </summary>
        private Dictionary<string, object> SetResultDict(PackageContext context)
        {
            var bundleResultDict = new Dictionary<string, object>();
            try
            {
                var vdaInstallDir = RegistryHelpers.GetString(VDAInstallDirRegKey);
                if(!String.IsNullOrEmpty(vdaInstallDir))
                {
                    var iniFile = new IniFile(System.IO.Path.Combine(vdaInstallDir, UPMCEIPConfigIniPath), ";");
                    var upmuid = iniFile.GetValue("Config", "UpmUid", "");
                    if(!String.IsNullOrEmpty(upmuid))
                        bundleResultDict["UpmUid"] = upmuid;
                }
            }
            catch(Exception ex)
            {
                context.Journal.AddMessage(CollectorID, @"An exception occurred while collecting UpmUid: " + ex.Message);
            }
            return bundleResultDict;
        }

        /// <summary>
        /// Returns the version read from the uninstall entry. When an exception is journaled, it
        /// keeps the empty default.
        /// </summary>
        private string CollectVDAVersionForTAP(PackageContext context)
        {
            context.Journal.AddMessage(CollectorID, @"Start to collect vda version");

            // default return value
            string VDAVersion = "";
            try
            {
                VDAVersion = RegistryHelpers.GetString(VDAVersionRegKey);

            }
            catch (Exception ex)
            {
                context.Journal.AddMessage(CollectorID, @"An exception occurred while collecting VDA version: " + ex.Message);
            }
            return VDAVersion;
        }

        /// <summary>
        /// Uses the cached type when CeipConfiguration already holds one. Otherwise it checks in
        /// order: the AWS test, then the manufacturer and model of the first computer-system entry,
        /// then a Microsoft manufacturer together with the Azure test, and finally falls back to
        /// On-Prem. The result is cached. If the computer-system entry is missing or any check
        /// throws, Unknown is returned and nothing is cached, so the next call tries again.
        /// </summary>
        private string CollectVDADeployTypeForTAP(PackageContext context)
        {
            context.Journal.AddMessage(CollectorID, @"Start to collect vda deploy machine type");

            // default return value
            string type = CeipConfiguration.VDADeploymentType;// fast path, assume vda depoyment type is fixed once determinded.
            if (string.IsNullOrEmpty(type))
            {
                try
                {
                    // Reads the lowercase keys written by CollectDatapointsForTAP. It works only
                    // after the computer-system data point has been reduced, in this run or an
                    // earlier run on the same instance.
                    object sManufacturer = ((List<Dictionary<string, Object>>)(basicInfo["computer-system"]))[0]["manufacturer"];
                    object sModel = ((List<Dictionary<string, Object>>)(basicInfo["computer-system"]))[0]["model"];

                    if (Utils.IsDeployOnAWSCloud())
                    {
                        type = "AWS EC2 Cloud";
                    }
                    else if (sManufacturer.Equals("Google") && sModel.Equals("Google Compute Engine"))
                    {
                        type = "Google Cloud";
                    }
                    else if (sManufacturer.Equals("Microsoft Corporation") && Utils.IsDeployOnAzureCloud())
                    {
                        type = "Azure Cloud";
                    }
                    else
                    {
                        type = "On-Prem";
                    }

                    CeipConfiguration.VDADeploymentType = type;
                }
                catch (Exception ex)
                {
                    type = "Unknown";
                    context.Journal.AddMessage(CollectorID, @"An exception occurred while collecting VDA deploy type: " + ex.Message);
                }
            }
            return type;
        }

        /// <summary>
        /// Copies only the listed properties of each output row into new dictionaries with
        /// lowercase names, converting each value to a string; a null value becomes an empty
        /// string. A name outside the four branches stores an empty list. A row missing one of the
        /// listed properties throws, and CollectDatapoint's handler catches it.
        /// </summary>
        private void CollectDatapointsForTAP(string dataPointName, List<Dictionary<string, object>> list)
        {
            var tmpList = new List<Dictionary<string, object>>();
            if (dataPointName.Equals("operating-system"))
            {
                tmpList = list.Select(item => new Dictionary<string, object>
                {
                    {"os-name", Convert.ToString(item["Caption"]) },
                    {"os-version", Convert.ToString(item["Version"]) },
                    {"locale", Convert.ToString(item["Locale"]) } }).ToList();
            }
            else if (dataPointName.Equals("uptime"))
            {
                tmpList = list.Select(item => new Dictionary<string, object>
                {
                    {"ticks", Convert.ToString(item["Ticks"]) } }).ToList();
            }
            else if (dataPointName.Equals("computer-system"))
            {
                tmpList = list.Select(item => new Dictionary<string, object>
                {
                    {"manufacturer", Convert.ToString(item["Manufacturer"]) },
                    {"model", Convert.ToString(item["Model"]) } }).ToList();
            }
            else if (dataPointName.Equals("video-controller"))
            {
                tmpList = list.Select(item => new Dictionary<string, object>
                {
                    {"name", Convert.ToString(item["Name"]) },
                    {"videomode", Convert.ToString(item["VideoModeDescription"]) },
                    {"videoprocessor", Convert.ToString(item["VideoProcessor"]) } }).ToList();
            }
            basicInfo[dataPointName] = tmpList;
        }
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            context.Journal.AddMessage(CollectorID, @"Beginnig SysInfo collection.");
            // decide if run on a VDA machine or not
            bool bRunTAPTask = ShouldCollectVDAMachineData(context);
            // When no PowerShell collector is returned, no data point runs and sysinfo.json is not
            // written. The per-machine data point is still sent, built from whatever basicInfo
            // holds.
            var powerShellCollector = RootNode.Instance.GetCollector(Telemetry.Collection.CollectorID.PowerShell);
            var resultDict = SetResultDict(context);

            if (powerShellCollector != null)
            {
                var bGetOutputNameForTAP = false;
                foreach (var dataPoint in powerShellCollector.DataPoints)
                {
                    if (bRunTAPTask)
                    {
                        var dataPointOutput = dataPoint.OutputName;
                        // Recomputed for every data point: uptime gives true and any name outside
                        // OutputNamesForTAP gives false. Outside a TAP run, the flag stays false.
                        bGetOutputNameForTAP = Array.IndexOf(OutputNamesForTAP, dataPointOutput) > -1;
                    }
                    CollectDatapoint(context, dataPoint, resultDict, bGetOutputNameForTAP);
                }
                // Written only when something was found, and a UpmUid on its own counts.
                if (resultDict.Any())
                {
                    packageWriter.WritePackage(ZipEntryName, JsonConvert.SerializeObject(resultDict));
                }
            }

            if (bRunTAPTask)
            {
                basicInfo["vda-version"] = CollectVDAVersionForTAP(context);
                basicInfo["vda-deploytype"] = CollectVDADeployTypeForTAP(context);

                // Each of the three keys is read directly, so a missing key throws out of Collect.
                Dictionary<string, string> domainJoinedStatus = Utils.GetDomainJoinedStatus();
                basicInfo["azuread-joined"] = domainJoinedStatus["AzureAdJoined"];
                basicInfo["enterprise-joined"] = domainJoinedStatus["EnterpriseJoined"];
                basicInfo["domain-joined"] = domainJoinedStatus["DomainJoined"];

                // basicInfo is serialized once, after all its entries are set. The same string is
                // echoed to the console and then sent.
                string basicInfoStr = JsonConvert.SerializeObject(basicInfo);
                Console.WriteLine("vda basicInfoStr is " + basicInfoStr);

                //send it to local TAP
                CeipProv.CeipSetStringValueEx(
                    PERMACHINE_CEIP_SESSIONID,
                    PERMACHINE_CEIP_TRANSACTIONID,
                    PERMACHINE_CEIP_DOMAIN,
                    PERMACHINE_CEIP_SUBDOMAIN,
                    "vda-basicinfo",
                    basicInfoStr,
                    GarbeRia.CEIP_GROUPING.CEIP_GROUP_UNDEFINED,
                    GarbeRia.CeipConstants.CEIP_GROUPING_NO_HINT);
                context.Journal.AddMessage(CollectorID, @"Send the per-machine datapoint to TAP");
            }
            context.Journal.AddMessage(CollectorID, @"SysInfo collection complelted.");
        }

        /// <summary>
        /// Runs the data point's Command parameter as a PowerShell script and turns each result
        /// object into a dictionary of property names and values. Results are stored under the
        /// output name only when at least one object comes back, so empty output leaves no key. Any
        /// exception, including one from the TAP reduction, is journaled and the whole data point
        /// is skipped, because the store into resultDict comes after the reduction.
        /// </summary>
        private void CollectDatapoint(PackageContext context, DataPoint dataPoint, Dictionary<string, object> resultDict, bool isOutputNameForTAP)
        {
            try
            {
                string dataPointOutput = dataPoint.OutputName;
                context.Journal.AddMessage(CollectorID, @"Start to collect datapoint " + dataPointOutput);
                using (var powershell = PowerShell.Create())
                {
                    powershell.Commands.AddScript(dataPoint.GetParameter("Command"));
                    Collection<PSObject> data = powershell.Invoke();
                    var list = new List<Dictionary<string, object>>();
                    foreach (PSObject result in data)
                    {
                        var dictionary = new Dictionary<string, object>();
                        foreach (PSPropertyInfo property in result.Properties)
                            dictionary[property.Name] = property.Value;
                        list.Add(dictionary);
                    }
                    if (list.Any())
                    {
                        if (isOutputNameForTAP)
                            CollectDatapointsForTAP(dataPointOutput, list);
                        // Stored as an array, so a command that returns two objects becomes a JSON
                        // array of two objects under its output name.
                        resultDict[dataPointOutput] = list.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                // dataPoint is null-checked here because a null data point throws inside the try
                // before its name is read.
                string dataPointOutput = dataPoint == null ? "Unknown" : dataPoint.OutputName;
                context.Journal.AddMessage(CollectorID, @"An exception occurred while collecting datapoint: {0}, Exception: {1}", dataPointOutput, ex);
            }
        }
    }
}
