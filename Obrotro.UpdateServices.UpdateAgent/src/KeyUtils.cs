/*
 * Finds and loads the agent's key data file for ApiClientBase.GetConnectionInfo. ReadKeyData
 * builds the path folder\BrokerAgentInfo\keydata.json, takes the folder from the
 * PersistentDataLocation property, and returns null on any failure so the caller can fall back to
 * the registry.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Management;
using System.Reflection;
namespace Obrotro.UpdateServices.UpdateAgent
{
    internal class KeyUtils
    {
        private const string KeyDataFilename = "keydata.json";
        private const string BrokerAgentInfoFolder = "BrokerAgentInfo";
        public static KeyData ReadKeyData()
        {
            KeyData keyData = null;
            var filename = Path.Combine(PersistentDataLocation, BrokerAgentInfoFolder, KeyDataFilename);
            CustomLogger.TraceInfo("KeyUtils.ReadKeyData: Complete path to read keydata.json: " + filename);
            try
            {
                // A missing file and any other read or parse error both give null. Empty or "null"
                // JSON text also deserializes to null.
                keyData = JsonConvert.DeserializeObject<KeyData>(File.ReadAllText(filename));
            }
            catch (FileNotFoundException)
            {
                CustomLogger.TraceInfo("KeyUtils.ReadKeyData: An existing key data file was not found.");
            }
            catch (Exception e)
            {
                CustomLogger.TraceInfo(string.Format("KeyUtils.ReadKeyData: Failed to read key data. Details: {0}", e));
            }
            return keyData;
        }
        /// <summary>
        /// The WMI query runs again on every read, and only the first Obrotro_virtualDesktopInfo
        /// instance is used. The folder falls back to Policy beside the running assembly when the
        /// query throws, finds nothing, or returns a null or empty property; a null property makes
        /// ToString throw into the catch. For example, C:\Agent\UpdateAgent.dll gives
        /// C:\Agent\Policy.
        /// </summary>
        public static string PersistentDataLocation
        {
            get
            {
                string result = string.Empty;
                try
                {
                    ManagementScope scope = new ManagementScope(@"\\localhost\Root\Obrotro\DesktopInformation");
                    ObjectQuery query = new ObjectQuery("select * from Obrotro_virtualDesktopInfo");
                    using (var searcher = new ManagementObjectSearcher(scope, query))
                    {
                        foreach (var item in searcher.Get())
                        {
                            result = ((ManagementObject)item)["PersistentDataLocation"].ToString();
                            break;
                        }
                    }

                }
                catch
                {
                    CustomLogger.TraceInfo("PersistentDataLocation: Not found from ManagementObject");
                }

                if (string.IsNullOrEmpty(result))
                {
                    result = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\Policy";
                }
                CustomLogger.TraceInfo("PersistentDataLocation = " + result);
                return result;
            }
        }
    }
}
