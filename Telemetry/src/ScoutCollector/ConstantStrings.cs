namespace Telemetry.ScoutCollector
{
    using System;

    /// <summary>
    /// Class for Constant Strings
    /// </summary>
    public static class ConstantStrings
    {
        /// <summary>
        /// String for Setting Execution Policy
        /// </summary>
        public const string StrRegPS = @"SOFTWARE\Microsoft\PowerShell";

        /// <summary>
        /// xml files
        /// </summary>
        public const string MachineXML = @"DataPointsConfiguration\MachineDataPoints.xml";
        
        /// <summary>
        /// xml for site xml files
        /// </summary>
        public const string SiteXML = @"DataPointsConfiguration\SiteDataPoints.xml";

        /// <summary>
        /// xml for tool xml files
        /// </summary>
        public const string ToolXML = @"DataPointsConfiguration\ToolDataPoints.xml";
        
        /// <summary>
        /// Scout
        /// </summary>
        public const string Scout = "Scout";

        /// <summary>
        /// SiteInfo
        /// </summary>
        public const string Site = "SiteInfo";

        /// <summary>
        /// Local
        /// </summary>
        public const string Local = "Local";

        /// <summary>
        /// DDC
        /// </summary>
        public const string DDC = "Obrotro XenDesktop";
        
        /// <summary>
        /// Obrotro VDA
        /// </summary>
        public const string VDA = "Obrotro Virtual Delivery Agent";
        
        /// <summary>
        /// uninstall
        /// </summary>
        public const string StrGetUninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        
        /// <summary>
        /// get the child items -path
        /// </summary>
        public const string getReg = @"Get-ChildItem -path";

        /// <summary>
        /// getFQDN
        /// </summary>
        public const string getFQDN = @"(Get-WmiObject win32_computersystem).DNSHostName+"".""+(Get-WmiObject win32_computersystem).Domain | Out-String";

        /// <summary>
        /// Names of the PowerShell snap-ins that are expected to be loaded.
        /// </summary>
        public static readonly string[] psSnapinList = new string[]{"Obrotro.Broker.Admin.V2", 
                                                "Obrotro.Configuration.Admin.V2", 
                                                "Obrotro.Monitor.Admin.V1",
                                                "Obrotro.Host.Admin.V2"};

        /// <summary>
        /// Column names in the same order as StrRegistryHeaderFormat and the five placeholders of
        /// the entry formats.
        /// </summary>
        public static readonly string[] StrRegistryHeaderArray = { "RegistryPath", "Path", "Name", "Kind", "Value"};

        /// <summary>
        /// Folder under ProgramData, including the trailing separator, so file names can be
        /// appended directly.
        /// </summary>
        public static readonly string CdcInstallPath = String.Concat(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"\Obrotro\TelemetryService\CDC\");

        /// <summary>
        /// manifestTag
        /// </summary>
        public const string manifestTag = "ScoutCaptureInfo";

        /// <summary>
        /// strUser
        /// </summary>
        public const string strUser = "ScoutUser";

        /// <summary>
        /// strName
        /// </summary>
        public const string strName = "Name";
        /// <summary>
        /// Has the same value as Local.
        /// </summary>
        public const string strLocal = "Local";
        public const string strComputer = "Computer";

        /// <summary>
        /// strDate
        /// </summary>
        public const string strDate = "Date";
        /// <summary>
        /// Paired with strUtcDateFormat, which produces timestamps such as 2020-01-31T14:05:09Z.
        /// </summary>
        public const string strUtcDate = "UTCDate";

        /// <summary>
        /// This is a custom format, so the Z is written literally and the time must already be
        /// converted to UTC.
        /// </summary>
        public const string strUtcDateFormat = "yyyy-MM-ddTHH:mm:ssZ";

        /// <summary>
        /// strDateFormat
        /// </summary>
        public const string strDateFormat = "{0:MM/dd/yyyy hh:mm:ss tt}";

        /// <summary>
        /// strManifest
        /// </summary>
        public const string strManifest = "Manifest.xml";

        /// <summary>
        /// Constant String CSV column heads registry for Premier
        /// </summary>
        public const string StrRegistryHeaderFormat = "\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"";

        /// <summary>
        /// Constant String CSV registry for Premier
        /// </summary>
        public const string StrRegistryEntryFormat = "\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"";

        /// <summary>
        /// Constant String CSV registry for Premier
        /// </summary>
        public const string StrRegistryEntryArray = "{0},{1},{2},{3},{4}";

        /// <summary>
        /// Constant string "Product"
        /// </summary>
        public const string strProduct = "Product";

        /// <summary>
        /// Constant string "XenDesktop"
        /// </summary>
        public const string productValue = "XenDesktop";

        /// <summary>
        /// strXDRole
        /// </summary>
        public const string strXDRole = "XD.Role";

        /// <summary>
        /// strReason
        /// </summary>
        public const string strReason = "Reason";

        /// <summary>
        /// strCallHome
        /// </summary>
        public const string strCallHome = "CallHome";

        /// <summary>
        /// strCdfTrace
        /// </summary>
        public const string strCdfTrace = "cdf_trace";

        /// <summary>
        /// No unit is stated for this limit.
        /// </summary>
        public const double AOTTraceAgeLimit = 700000;
        /// <summary>
        /// Value is in megabytes, as the name says.
        /// </summary>
        public const UInt32 AOTTraceSizeLimitInMB = 100;
        public const uint HDXTraceSizeLimitInMB = 30;
        /// <summary>
        /// These buffer settings keep the spelling "Perperty" from their names; code refers to them
        /// as written.
        /// </summary>
        public const uint EventTracePerpertyBufferSize = 64;
        public const uint EventTracePerpertyMinimumBuffers = 12;
        public const uint EventTracePerpertyMaximumBuffers = 256;
        public const string AOTTraceFileNameWithoutExtension = "AOTTrace";
        public const string HDXTraceFileNameWithoutExtension = "HDXTrace";
        public const string AOTTraceFolderName = "AOTTraces";
        public const string AOTTraceHomeLocal = @"Obrotro\TelemetryService\ObrotroAOT";

        /// <summary>
        /// Relative path; it has to be combined with an installation folder before use.
        /// </summary>
        public const string GetCDCSystemInfoFile = "Lib\\GetCdcSystemInfo.ps1";

        /// <summary>
        /// strRole
        /// </summary>
        public const string strRole = "Role";

        /// <summary>
        /// strVdaRole
        /// </summary>
        public const string strVdaRole = "VDA";

        /// <summary>
        /// strDdcRole
        /// </summary>
        public const string strDdcRole = "Controller";

        /// <summary>
        /// strXDSite
        /// </summary>
        public const string strXDSite = "XenDesktopSite";

        /// <summary>
        /// strXDSiteName
        /// </summary>
        public const string strXDSiteName = "XD.DDC.SiteName";

        /// <summary>
        /// strVersion
        /// </summary>
        public const string strVersion = "Version";

        /// <summary>
        /// strXDVersion
        /// </summary>
        public const string strXDVersion = "XD.DDC.Version";

        /// <summary>
        /// strMachineOSInfo
        /// </summary>
        public const string strMachineOSInfo = @"gwmi win32_operatingsystem |select Caption, Version, Buildnumber";

        /// <summary>
        /// strMachineSysInfo
        /// </summary>
        public const string strMachineSysInfo = @"gwmi Win32_ComputerSystem |select Name, Domain, Manufacturer, Model";

        public const string strScoutVersion = "ScoutVersion";

        public const string strProductVersion = "ProductVersion";

        /// <summary>
        /// strXDConfigId
        /// </summary>
        public const string strXDConfigId = "XD.DDC.ConfigGroupID";

        /// <summary>
        /// Constant string
        /// </summary> 
        public const string strUuid = "UUID";
    }
}
