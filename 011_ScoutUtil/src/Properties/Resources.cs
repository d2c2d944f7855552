using System.IO;

namespace ScoutUtil.Properties
{
    /// <summary>
    /// The library's user-visible strings and its two embedded PowerShell scripts (Properties/*.ps1).
    /// Public, because ScoutUI reads it from its XAML and code.
    /// </summary>
    public class Resources
    {
        public static string CdcStatusInstalled => "Installed";
        public static string CdcStatusNotInstalled => "Not installed";
        public static string CdcStatusPresent => "Present";
        public static string CdcStatusNotPresent => "Not present";
        public static string CHC_ScheduleEventLogCompleteWithIssue => "Scheduled health check completed. Total: {0}, succeeded: {1}, with issues: {2}, errors: {3}. Report: {4}";
        public static string CHC_ScheduleEventLogCompleteWithNoIssue => "Scheduled health check completed on {0} machine(s) with no issue.";
        public static string MachineTypeLocalMachine => "Local Machine";
        public static string MachineTypeUnkown => "Unknown";
        public static string ObrotroScout => "Obrotro Scout";
        public static string ObrotroCloudHealthCheck => "Obrotro Cloud Health Check";
        public static string RowStatusPing => "Machine is not reachable.";
        public static string RowStatusPing_CloudHealthCheck => "Machine is not reachable for health check.";
        public static string RowFixPing => "Check that the machine is turned on and its name resolves.";
        public static string RowStatusNetwork => "Network error.";
        public static string RowFixNetwork => "Check the network connection to the machine.";
        public static string RowStatusPS => "PowerShell remoting is not available.";
        public static string RowStatusPS_CloudHealthCheck => "PowerShell remoting is not available for health check.";
        public static string RowFixPS => "Enable PowerShell remoting (Enable-PSRemoting) and PowerShell 3.0 or later on the machine.";
        public static string RowStatusLocalAppDataDir => "Local application data folder is not accessible.";
        public static string RowFixLocalAppDataDir => "Check that the local application data folder exists and can be written.";
        public static string RowFixFileAndPrinterSharing => "Enable File and Printer Sharing on the machine.";
        public static string RowStatusTelemetry => "Telemetry service is not installed or not running.";
        public static string RowFixTelemetry => "Install and start the Obrotro Telemetry Service.";
        public static string RowStatusTelemetryVersion => "Telemetry service version is too old.";
        public static string RowFixTelemetryVersion => "Upgrade the Obrotro Telemetry Service.";
        public static string RowStatusRemoteAccess => "Remote access is denied.";
        public static string RowFixRemoteAccess => "Use an account with administrator rights on the machine.";
        public static string RowStatusWMI => "WMI is not reachable.";
        public static string RowFixWMI => "Start the WMI service on the machine.";
        public static string RowStatusWMIFireWall => "WMI is blocked by the firewall.";
        public static string RowFixWMIFireWall => "Allow Windows Management Instrumentation through the firewall.";
        public static string RowStatusSystemdPort => "Telemetry wake-up port is not listening.";
        public static string RowFixSystemdPort => "Open port {0} and check that the systemd socket listens on port {1}.";
        public static string RowStatusLinuxTelemetryService => "Linux VDA telemetry service is not running.";
        public static string RowFixLinuxTelemetryService => "Start the Linux VDA telemetry service and open port {0}.";

        public static byte[] DetectMachineRole => ReadScript("DetectMachineRole.ps1");
        public static byte[] ChcScheduledTrigger => ReadScript("ChcScheduledTrigger.ps1");

        private static byte[] ReadScript(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("ScoutUtil.Properties." + name))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
