/*
 * Persists discovered machines as a JSON array of name and type pairs in one file, whose folder
 * and file name default to HealthCheckConstants values unless a folder is passed in.
 * SaveMachineListToLocal overwrites the file with a list of names that all share one type.
 * LoadMachineListFromLocalFile reads the file back. RemoveMachineFromLocalFile loads the list,
 * drops one matching entry and writes the rest through the same private writer. The load path
 * never throws: a missing file or a read or parse failure gives an empty list.
 */
using ScoutUtil.Utils.Common;
using ScoutUtil.Utils.HealthCheck;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace ScoutUtil.Utils.CloudService
{
    /// <summary>
    /// Serialized as is by Json.NET, so these property names become the JSON keys in the saved
    /// file.
    /// </summary>
    public class MachineInfo
    {
        public string MachineName { get; set; }
        public string MachineType { get; set; }
    }

    public static class RetrieveMachineListUtils
    {
        public static List<MachineInfo> LoadMachineListFromLocalFile(string jsonFileDirPath = null)
        {
            List<MachineInfo> machineList = new List<MachineInfo>();
            try
            {
                // Null selects the default discovery folder, and the same fallback is repeated in
                // the writer so both sides resolve the same file.
                jsonFileDirPath = jsonFileDirPath ?? HealthCheckConstants.DiscoveredMachineFileDirPath;

                string filePath = Path.Combine(jsonFileDirPath, HealthCheckConstants.DiscoveredMachineListFileName);
                if (File.Exists(filePath))
                {
                    string machineInfos = File.ReadAllText(filePath);
                    Logging.Debug(string.Format("Load machine list form Json file: {0}", machineInfos));
                    machineList = JsonConvert.DeserializeObject<List<MachineInfo>>(machineInfos);
                }
            }
            catch (Exception ex)
            {
                Logging.Error(string.Format("Load Local saved Machine list failed, reason: {0}", ex.Message));
            }
            return machineList;
        }

        public static void RemoveMachineFromLocalFile(string machineName, string type, string jsonFileDirPath = null)
        {
            List<MachineInfo> machineList = LoadMachineListFromLocalFile(jsonFileDirPath);
            bool removed = false;

            // Name and type must both match exactly and case-sensitively, and only the first match
            // is removed. The break right after Remove is what keeps the foreach from failing on
            // the modified list.
            foreach(MachineInfo machine in machineList)
            {
                if (machine.MachineName.Equals(machineName) && machine.MachineType.Equals(type))
                {
                    machineList.Remove(machine);
                    removed = true;
                    break;
                }
            }
            // The file is rewritten only when something was removed, so an unknown machine leaves
            // it untouched.
            if (removed)
            {
                SaveMachineInfoListToLocal(machineList, jsonFileDirPath);
            }
        }

        /// <summary>
        /// Creates the folder if needed and replaces the whole file. Nothing is caught here, so
        /// RemoveMachineFromLocalFile passes failures on to its caller, while
        /// SaveMachineListToLocal logs them.
        /// </summary>
        private static void SaveMachineInfoListToLocal(List<MachineInfo> machineList, string jsonFileDirPath = null)
        {
            jsonFileDirPath = jsonFileDirPath ?? HealthCheckConstants.DiscoveredMachineFileDirPath;

            if (!Directory.Exists(jsonFileDirPath))
            {
                Directory.CreateDirectory(jsonFileDirPath);
            }
            string machineInfos = JsonConvert.SerializeObject(machineList);
            File.WriteAllText(Path.Combine(jsonFileDirPath, HealthCheckConstants.DiscoveredMachineListFileName), machineInfos);
        }

        public static void SaveMachineListToLocal(List<string> machineList, string machineType, string jsonFileDirPath = null)
        {
            try
            {
                List<MachineInfo> machineInfoList = new List<MachineInfo>();
                foreach(var machine in machineList)
                {
                    MachineInfo info = new MachineInfo();
                    info.MachineName = machine;
                    info.MachineType = machineType;
                    machineInfoList.Add(info);
                }
                SaveMachineInfoListToLocal(machineInfoList, jsonFileDirPath);
            }
            catch (Exception ex)
            {
                Logging.Error(string.Format("Save machine list in local failed, reason: {0}", ex.Message));
            }
        }
    }
}
