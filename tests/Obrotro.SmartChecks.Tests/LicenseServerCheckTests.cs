/*
 * Tests the license server check in two ways. One runs it end to end through PowerShellRun against
 * loopback ports that either refuse or accept connections. The other runs it in process through
 * ScriptedCheck, which replaces runPS with canned answers looked up by script name. Answer builds
 * the Result/Message dictionaries those scripts return, and Fields turns "Name : Value" output
 * lines into a lookup. The assertions pin which steps pass, fail or are marked INTERRUPTED, and
 * that a site-info error stops every later script.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Sockets;
using Obrotro.SmartChecks.LicenseServerCheck;
using Xunit;
using Check = Obrotro.SmartChecks.LicenseServerCheck.LicenseServerCheck;

namespace Obrotro.SmartChecks.Tests
{
    public class LicenseServerCheckTests
    {
        /// <summary>Answers each script from the table (unlicensed answers only) and records the order they ran in.</summary>
        private class ScriptedCheck : Check
        {
            /// <summary>
            /// Keyed by script name. A script with no entry makes the indexer throw
            /// KeyNotFoundException, so each test must answer every script its run reaches.
            /// </summary>
            internal readonly Dictionary<string, object> Answers = new Dictionary<string, object>();
            /// <summary>
            /// Script names in the order runPS received them, letting tests prove that later steps
            /// were skipped.
            /// </summary>
            internal readonly List<string> Ran = new List<string>();

            public override Collection<PSObject> runPS(string psscript, Dictionary<string, string> dictParams = null)
            {
                Ran.Add(psscript);
                // Each answer is returned as the single PSObject of the result collection.
                return new Collection<PSObject> { new PSObject(Answers[psscript]) };
            }
        }

        private static Dictionary<string, string> Answer(string result, params string[] namesAndValues)
        {
            // Message is empty only for "Success"; any other result gets "failed here", which then
            // shows up in the check's error text.
            var answer = new Dictionary<string, string> { { "Result", result }, { "Message", result == "Success" ? "" : "failed here" } };
            // Arguments come as name/value pairs, e.g. ("TimeDelta", "301") adds TimeDelta =
            // "301". An odd count makes namesAndValues[i + 1] throw.
            for (int i = 0; i < namesAndValues.Length; i += 2) answer[namesAndValues[i]] = namesAndValues[i + 1];
            return answer;
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. Stopping the listener leaves nothing
        /// there, so connections to it are refused.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Each line is split only at the first " : ", so values containing that separator stay
        /// whole. Lines without it are dropped, and a repeated name makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, string> Fields(string output) =>
            output.Split('\n').Select(l => l.Split(new[] { " : " }, 2, StringSplitOptions.None)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());

        [Fact]
        public void RefusedPortsFailAndOnlyTheNetworkChecksRun()
        {
            int lsPort = FreePort(), webPort = FreePort();
            var run = PowerShellRun.Run("Invoke-LicenseServerCheck | Select-Object -ExpandProperty Data", lsPort, webPort);

            // Errors is the assertion message, so a failed script run shows its error output.
            Assert.True(run.ExitCode == 0, run.Errors);
            var data = Fields(run.Output);
            Assert.Equal("PASSED", data["GetSiteInfoStatus"]);
            Assert.Equal("FAILED", data["LSPortStatus"]);
            Assert.Equal("FAILED", data["WSLPortStatus"]);
            Assert.Equal("FAILED", data["CheckGracePeriodStatus"]);
            Assert.Equal("FAILED", data["CheckServiceStatus"]);
            // The expected list puts the web port first, then the license server port, joined by a
            // comma.
            Assert.Equal(webPort + "," + lsPort, data["AbnormalServicePortList"]);
            Assert.Equal("FAILED", data["CheckFireWallStatus"]);
            // Steps after the failed network checks report INTERRUPTED rather than FAILED.
            Assert.Equal("INTERRUPTED", data["CheckVendorDaemonStatus"]);
            Assert.Equal("INTERRUPTED", data["CheckCertInstalledStatus"]);
        }

        [Fact]
        public void OpenPortsReachTheLicenceChecksWhichFail()
        {
            // Live listeners let both port checks pass, so the run goes on to the licence checks.
            // The finally block stops them even when an assertion fails.
            var ls = new TcpListener(IPAddress.Loopback, 0);
            var web = new TcpListener(IPAddress.Loopback, 0);
            ls.Start();
            web.Start();
            try
            {
                var run = PowerShellRun.Run("Invoke-LicenseServerCheck | Select-Object -ExpandProperty Data",
                    ((IPEndPoint)ls.LocalEndpoint).Port, ((IPEndPoint)web.LocalEndpoint).Port);

                var data = Fields(run.Output);
                Assert.Equal("PASSED", data["LSPortStatus"]);
                Assert.Equal("FAILED", data["CheckGracePeriodStatus"]);
                Assert.Equal("FAILED", data["CheckVendorDaemonStatus"]);
                Assert.Equal("FAILED", data["CheckCertInstalledStatus"]);
                Assert.Equal("INTERRUPTED", data["CheckSADateExpiredStatus"]);
                Assert.Equal("INTERRUPTED", data["CheckServiceStatus"]);
            }
            finally
            {
                ls.Stop();
                web.Stop();
            }
        }

        [Fact]
        public void SiteInfoErrorEndsTheRun()
        {
            var check = new ScriptedCheck();
            check.Answers["GetConfigSite.ps1"] = Answer("Error");

            var status = check.Run();

            Assert.False(status.Success);
            // Only the site-info script ran, so the error ended the run before any other step.
            Assert.Equal(new[] { "GetConfigSite.ps1" }, check.Ran);
            Assert.Equal(LSCheckStatus.FAILED, ((PayloadData)status.Data).GetSiteInfoStatus);
            // The error text is "Get Config Site Failed:" followed by the script's Message.
            Assert.Equal(new[] { "Get Config Site Failed:failed here" }, status.Errors);
        }

        /// <summary>
        /// Rows show a time delta of 301 or -600 failing the clock check while -300 passes, and
        /// LocalSystem failing the account check while LocalService passes regardless of letter
        /// case.
        /// </summary>
        [Theory]
        [InlineData("301", "LocalSystem", LSCheckStatus.FAILED, LSCheckStatus.FAILED)]
        [InlineData("-600", @"NT AUTHORITY\LocalService", LSCheckStatus.FAILED, LSCheckStatus.PASSED)]
        [InlineData("-300", @"NT AUTHORITY\LOCALSERVICE", LSCheckStatus.PASSED, LSCheckStatus.PASSED)]
        public void ClockAndAccountAreCheckedAndExpiredSubscriptionFails(string timeDelta, string startName, LSCheckStatus clock, LSCheckStatus account)
        {
            var ls = new TcpListener(IPAddress.Loopback, 0);
            var web = new TcpListener(IPAddress.Loopback, 0);
            ls.Start();
            web.Start();
            try
            {
                var check = new ScriptedCheck();
                // The site answer points at the two live listeners: the port for the license
                // server, an https URI for the web port.
                check.Answers["GetConfigSite.ps1"] = Answer("Success", "LicenseServerName", "127.0.0.1", "LicenseServerPort", ((IPEndPoint)ls.LocalEndpoint).Port.ToString(),
                    "LicenseServerUri", "https://127.0.0.1:" + ((IPEndPoint)web.LocalEndpoint).Port + "/", "ProductCode", "XDT", "ProductEdition", "PLT", "LicensingModel", "UserDevice");
                check.Answers["GetGracePeriod.ps1"] = Answer("Success", "LicensingGracePeriodActive", "True", "LicensingGraceHoursLeft", "");
                check.Answers["CheckVendorDaemonStatus.ps1"] = Answer("Error");
                check.Answers["CheckTimeDiff.ps1"] = Answer("Success", "TimeDelta", timeDelta);
                check.Answers["CheckServiceRunAsLocalService.ps1"] = Answer("Success", "StartName", startName);
                check.Answers["CheckOptFile.ps1"] = Answer("Success", "OptFilePresent", "False");
                check.Answers["GetInstalledLSVersion.ps1"] = Answer("Error");
                // The inventory answer nests a list of dictionaries, which is why Answers holds
                // objects rather than strings. Its single expired entry matches the site's product
                // and edition.
                check.Answers["CheckLicInventory.ps1"] = new Dictionary<string, object>
                {
                    { "Result", "Success" },
                    { "ExpiredLicense", new List<Dictionary<string, string>> { new Dictionary<string, string> {
                        { "LicenseProductName", "XDT" }, { "LicenseEdition", "PLT" }, { "LicensesInUse", "0" }, { "LicensesAvailable", "0" },
                        { "LicenseSubscriptionAdvantageDate", "2020:0101" }, { "LocalizedLicenseModel", "User/Device" } } } }
                };

                var data = (PayloadData)check.Run().Data;

                Assert.Equal(0, data.GraceHoursLeft);
                Assert.Equal(clock, data.CheckTimeDiffStatus);
                Assert.Equal(account, data.CheckServiceRunAsLocalServiceStatus);
                Assert.Equal(LSCheckStatus.FAILED, data.CheckSADateExpiredStatus);
                // The expired licence is reported as "Name: value" lines ending in "\n".
                Assert.Contains("LicensesAvailable: 0\n", data.ExpiredLicenseInfo);
            }
            finally
            {
                ls.Stop();
                web.Stop();
            }
        }
    }
}
