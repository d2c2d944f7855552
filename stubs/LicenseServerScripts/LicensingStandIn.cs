// Stands in for what the vendor's licence-server scripts (GetConfigSite.ps1, CheckLicInventory.ps1, ...)
// find out through the Config and Licensing SDK snap-ins, WMI and the firewall, none of which exist here.
// Each cmdlet answers for one script, in the script's own output form (one Dictionary[string,string];
// CheckLicInventory a Dictionary[string,object]), from its arguments and this machine:
//  - the site names a licence server on this machine: LicenseServerName 127.0.0.1, LicenseServerPort from
//    LICENSESERVER_PORT (default 27000), LicenseServerUri https://127.0.0.1:<LICENSESERVER_WEB_PORT, default 8083>/;
//  - no licence server with licences runs here, so every licence answer is "unlicensed": the grace period is
//    active with 0 hours left, the vendor daemon is down, the inventory fails certificate verification;
//  - what needs the licence server's machine (its clock, services, installed version; WMI) is an Error;
//    no licence server is installed, so no options file exists;
//  - the service-port check connects to both ports and lists those that refuse; no firewall rule exists here.
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Net.Sockets;

namespace LicenseServerScripts
{
    public abstract class ScriptStandInCommand : PSCmdlet
    {
        protected void Answer(string result, string message, params string[] namesAndValues)
        {
            var answer = new Dictionary<string, string> { { "Result", result }, { "Message", message } };
            for (int i = 0; i < namesAndValues.Length; i += 2) answer[namesAndValues[i]] = namesAndValues[i + 1];
            WriteObject(answer);
        }
    }

    [Cmdlet(VerbsCommon.Get, "LicensingStandInConfigSite")]
    public class GetConfigSiteCommand : ScriptStandInCommand
    {
        protected override void ProcessRecord()
        {
            string port = Environment.GetEnvironmentVariable("LICENSESERVER_PORT") ?? "27000";
            string webPort = Environment.GetEnvironmentVariable("LICENSESERVER_WEB_PORT") ?? "8083";
            Answer("Success", "", "LicenseServerName", "127.0.0.1", "LicenseServerPort", port,
                "LicenseServerUri", "https://127.0.0.1:" + webPort + "/", "ProductCode", "XDT", "ProductEdition", "PLT", "LicensingModel", "UserDevice");
        }
    }

    [Cmdlet(VerbsCommon.Get, "LicensingStandInGracePeriod")]
    public class GetGracePeriodCommand : ScriptStandInCommand
    {
        protected override void ProcessRecord() => Answer("Success", "", "LicensingGracePeriodActive", "True", "LicensingGraceHoursLeft", "0");
    }

    [Cmdlet("Test", "LicensingStandInVendorDaemon")]
    public class TestVendorDaemonCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        [Parameter] public string licenseServerPort { get; set; }
        protected override void ProcessRecord() =>
            Answer("Error", $"The vendor daemon is not running on {licenseServerFQDN}:{licenseServerPort}: no licence server with licences runs here.");
    }

    [Cmdlet("Test", "LicensingStandInTimeDiff")]
    public class TestTimeDiffCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        protected override void ProcessRecord() => Answer("Error", $"Cannot read the clock of {licenseServerFQDN}: WMI is not available on this machine.");
    }

    [Cmdlet("Test", "LicensingStandInServiceAccount")]
    public class TestServiceAccountCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        [Parameter] public string serviceName { get; set; }
        protected override void ProcessRecord() => Answer("Error", $"Cannot find the service '{serviceName}' on {licenseServerFQDN}: WMI is not available on this machine.");
    }

    [Cmdlet("Test", "LicensingStandInOptFile")]
    public class TestOptFileCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        protected override void ProcessRecord() => Answer("Success", "", "OptFilePresent", "False");
    }

    [Cmdlet(VerbsCommon.Get, "LicensingStandInInstalledVersion")]
    public class GetInstalledVersionCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        protected override void ProcessRecord() => Answer("Error", $"No licence server is installed on {licenseServerFQDN}.");
    }

    [Cmdlet(VerbsCommon.Get, "LicensingStandInInventory")]
    public class GetInventoryCommand : ScriptStandInCommand
    {
        [Parameter] public string adminAddress { get; set; }
        [Parameter] public string productCode { get; set; }
        [Parameter] public string productEdition { get; set; }
        [Parameter] public string licenseMode { get; set; }
        protected override void ProcessRecord() => WriteObject(new Dictionary<string, object>
        {
            { "Result", "Error" },
            { "Message", $"CertificateVerificationFailed: the licence server at {adminAddress} presents no certificate trusted here ({productCode} {productEdition} {licenseMode} is not licensed)." }
        });
    }

    [Cmdlet("Test", "LicensingStandInServicePort")]
    public class TestServicePortCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        [Parameter] public string webServicePort { get; set; }
        [Parameter] public string licenseServerPort { get; set; }

        protected override void ProcessRecord()
        {
            var refused = new List<string>();
            foreach (string port in new[] { webServicePort, licenseServerPort })
            {
                try { using (var client = new TcpClient()) client.Connect(licenseServerFQDN, int.Parse(port)); }
                catch (SocketException) { refused.Add(port); }
            }
            if (refused.Count == 0) Answer("Success", "");
            else Answer("Error", "No service listens on port(s) " + string.Join(",", refused) + " of " + licenseServerFQDN + ".", "AbnormalServicePortList", string.Join(",", refused));
        }
    }

    [Cmdlet("Test", "LicensingStandInFireWall")]
    public class TestFireWallCommand : ScriptStandInCommand
    {
        [Parameter] public string licenseServerFQDN { get; set; }
        [Parameter] public string webServicePort { get; set; }
        [Parameter] public string licenseServerPort { get; set; }
        protected override void ProcessRecord() =>
            Answer("Error", $"No inbound firewall rule allows ports {webServicePort},{licenseServerPort} on {licenseServerFQDN}: Windows Firewall is not on this machine.",
                "AbnormalPortListInFireWall", webServicePort + "," + licenseServerPort);
    }
}
