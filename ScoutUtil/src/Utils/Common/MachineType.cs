using ScoutUtil.Utils.HealthCheck;
using System.Collections.Generic;

namespace ScoutUtil.Utils.Common
{
    // do not change the string value, this will lead issue when xml File reading
    public static class MachineType
    {
        public static string MACHINE_TYPE_LOCALMACHINE
        {
            get { return Properties.Resources.MachineTypeLocalMachine; }
        }

        // do not change the string value, this will lead issue when xml File reading
        public static string MACHINE_TYPE_UNKNOWN
        {
            get { return Properties.Resources.MachineTypeUnkown; }
        }

        // do not change the string value, this will lead issue when xml File reading
        public const string MACHINE_TYPE_CONTROLLER = "Controller";

        // do not change the string value, this will lead issue when xml File reading
        public const string MACHINE_TYPE_WINDOWS_VDA = "Windows VDA";

        // do not change the string value, this will lead issue when xml File reading
        public const string MACHINE_TYPE_LINUX_VDA = "Linux VDA";

        // do not change the string value, this will lead issue when xml File reading
        public const string MACHINE_TYPE_STOREFRONT = "StoreFront";

        // do not change the string value, this will lead issue when xml File reading
        public const string MACHINE_TYPE_PVS = "Provisioning";
        public const string MACHINE_TYPE_LICENSE_SERVER = "License Server";
        public const string MACHINE_TYPE_CLI_DDC_TYPE = "DDC";
        public const string MACHINE_TYPE_CONNECTOR = "Connector";
        public const string MACHINE_TYPE_SPA = "Secure Private Access";
        public const string MACHINE_TYPE_FAS = "FAS";

        /// <summary>
        /// Matches by substring, case-insensitively, so a combined type string such as "Controller,
        /// StoreFront" collects several checks. The output is null when nothing matches.
        /// </summary>
        public static void GetApplicableChecks(string type, out HealthCheckData tempData)
        {
            List<string> checkTypeList = new List<string>();
            List<string> bindChecksList = new List<string>();
            bool haveChecks = false;
            //VDA
            string lowerType = type.ToLower();
            if (lowerType.Contains(MACHINE_TYPE_WINDOWS_VDA.ToLower()))
            {
                // The Windows VDA check type is the literal "VDA", not the type constant.
                checkTypeList.Add("VDA");
                bindChecksList.Add("VDA Health Check");
                haveChecks = true;
            }

            //DDC
            if (lowerType.Contains(MACHINE_TYPE_CONTROLLER.ToLower()))
            {
                checkTypeList.Add(MACHINE_TYPE_CLI_DDC_TYPE);
                bindChecksList.Add("DDC Configuration Check");
                bindChecksList.Add("Site Health Check");
                haveChecks = true;
            }

            //License Server
            if (lowerType.Contains(MACHINE_TYPE_LICENSE_SERVER.ToLower()))
            {
                checkTypeList.Add(MACHINE_TYPE_LICENSE_SERVER);
                bindChecksList.Add("License Server Check");
                haveChecks = true;
            }

            //StoreFront
            if (lowerType.Contains(MACHINE_TYPE_STOREFRONT.ToLower()))
            {
                checkTypeList.Add(MACHINE_TYPE_STOREFRONT);
                bindChecksList.Add("StoreFront Check");
                haveChecks = true;
            }

            if (haveChecks)
            {
                // CheckType joins the matched types with ", ", e.g. "DDC, StoreFront".
                tempData = new HealthCheckData(string.Join(", ", checkTypeList.ToArray()), bindChecksList);
                return;
            }

            tempData = null;
        }
    }

    public class HealthCheckData
    {
        public string CheckType { get; set; }
        public List<string> BindChecks { get; set; }

        public HealthCheckData(string checkType, List<string> bindChecks)
        {
            this.CheckType = checkType;
            this.BindChecks = bindChecks;
        }
    }
}
