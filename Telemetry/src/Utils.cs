using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using Microsoft.Win32;
using Newtonsoft.Json;
using Telemetry.HeaderGeneration;

namespace Telemetry
{
    public static class Utils
    {
        /// <summary>
        /// Turns a timestamp into UTC text such as "2024-01-05T15:07:09.0000000Z". Text that is not
        /// a timestamp is returned unchanged.
        /// </summary>
        public static string ConvertToUtc(string timeStamp)
        {
            DateTime time;
            if (!DateTime.TryParse(timeStamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
            {
                return timeStamp;
            }
            return time.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The XML file as JSON text (root element included).
        /// </summary>
        public static string ConvertXmlToJson(string file)
        {
            var document = new XmlDocument();
            document.Load(file);
            return JsonConvert.SerializeXmlNode(document.DocumentElement);
        }

        /// <summary>
        /// The "AzureAdJoined", "EnterpriseJoined" and "DomainJoined" states ("YES"/"NO") as
        /// "dsregcmd /status" reports them.
        /// </summary>
        public static Dictionary<string, string> GetDomainJoinedStatus()
        {
            var status = new Dictionary<string, string>();
            var psi = new ProcessStartInfo("dsregcmd", "/status")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var process = Process.Start(psi))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    var parts = line.Split(new[] { ':' }, 2);
                    var name = parts[0].Trim();
                    if (parts.Length == 2 && (name == "AzureAdJoined" || name == "EnterpriseJoined" || name == "DomainJoined"))
                    {
                        status[name] = parts[1].Trim();
                    }
                }
                process.WaitForExit();
            }
            return status;
        }

        public static bool IsVDA()
        {
            return new XenDesktopVdaCollector().GetIsRolePresent();
        }

        public static bool IsDDC()
        {
            return new XenDesktopDdcCollector().GetIsRolePresent();
        }

        /// <summary>
        /// An EC2 instance carries Amazon's launch agent (EC2Launch or the older EC2ConfigService).
        /// </summary>
        public static bool IsDeployOnAWSCloud()
        {
            return KeyExists(@"SOFTWARE\Amazon\EC2Launch") || KeyExists(@"SOFTWARE\Amazon\EC2ConfigService");
        }

        /// <summary>
        /// An Azure VM carries the Azure guest agent's key.
        /// </summary>
        public static bool IsDeployOnAzureCloud()
        {
            return KeyExists(@"SOFTWARE\Microsoft\Windows Azure");
        }

        private static bool KeyExists(string path)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null;
            }
        }
    }
}
