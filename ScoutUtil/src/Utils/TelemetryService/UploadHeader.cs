using System;
using System.Collections.Generic;
using Telemetry;

namespace ScoutUtil.Utils.TelemetryService
{
    /// <summary>
    /// Class to handle header used to querying and uploading operations.
    /// </summary>
    public static class UploadHeader
    {
        public static string DefaultBundleName
        {
            get
            {
                var site = EnvironmentDetector.GetSiteName();
                // For example a start at 2:05:09 PM on site "Site1" gives
                // "Scout3-<yyyy-MM-dd>-140509-Site1.zip"; with no site the suffix is left off. The
                // time is the UTC start time from Reset.
                return String.Format("Scout3-{0}{1}.zip", UploadContext.initialTime.ToString("yyyy-MM-dd-HHmmss"), string.IsNullOrWhiteSpace(site) ? "" : "-" + site);
            }
        }

        /// <summary>
        /// Get Upload Header.
        /// </summary>
        public static Dictionary<String, String> GetUploadHeader()
        {
            // The upload time is taken at call time in the "u" format, for example "… 14:05:09Z",
            // so each call gives a fresh value.
            var header = new Dictionary<String, String>()
            {
                {"ScoutUI.version", Configuration.Current.TelemetryServiceVersion.ToString()},
                {"ScoutUI.UploadTime", DateTime.UtcNow.ToString("u")},
                {"ScoutUI.UploadCredentialType", ((int)UploadContext.credentialType).ToString()}
            };
            return header;
        }

        /// <summary>
        /// Get URL and Header to send request to CIS
        /// </summary>
        /// <returns></returns>
        public static Dictionary<String, Dictionary<String, String>> GetUploadParams(long size = -1L, string uploadName = null, String sr = null, String desc = null)
        {
            //Default name Scout3-timestamp
            //Can be overrided by user
            Dictionary<String, String> parameters = new Dictionary<String, String>();
            // Tags.  This is just a list of strings that the CIS Uploader Service will add to the CIS work item for this upload.
            parameters["reason"] = "scout_manual";
            // A null or empty name falls back to the default bundle name.
            if (String.IsNullOrEmpty(uploadName))
            {
                parameters["name"] = DefaultBundleName;
            }
            else
            {
                parameters["name"] = uploadName;
            }
            //size will be added to the work item detail
            if (size != -1)
            {
                parameters["size"] = Convert.ToString(size);
            }

            // Support Case Number
            if (!String.IsNullOrEmpty(sr))
            {
                parameters["sr"] = sr;
            }
            // Issue Description.  This tool is going to store user-supplied information in one or more label files that get added
            // to the package in the Data Zone.  This is just more information to help with later triage.
            if (!String.IsNullOrEmpty(desc))
            {
                parameters["desc"] = desc;
            }

            // The upload service requires this fixed key in every request header.
            Dictionary<String, String> headers = new Dictionary<string, string>
            {
                { "pk", "<CIS_UPLOAD_KEY>" }//this key is defined by CIS, fixed one, cannot be changed
            };
            // The outer keys "headers" and "params" are read by name elsewhere, for example in
            // CollectSysInfo, so they must not be renamed.
            return new Dictionary<String, Dictionary<string, string>>
            {
                { "headers", headers },
                { "params", parameters }
            };
        }
    }

}
