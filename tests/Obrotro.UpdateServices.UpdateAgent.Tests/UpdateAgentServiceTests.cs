using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    /// <summary>
    /// The service as mono-service starts it, against the update controller stand-in.
    /// </summary>
    public class UpdateAgentServiceTests : IDisposable
    {
        private static readonly X509Certificate2 Signer = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "metadata-signer.pfx"), "test");
        private readonly int m_port = AgentHost.FreePort();
        private readonly int m_httpsPort = AgentHost.FreePort();
        private readonly string m_data = AgentHost.NewFolder();
        private UpdateControllerServer m_controller;

        public UpdateAgentServiceTests()
        {
            m_controller = new UpdateControllerServer(m_port, m_data, m_httpsPort);
            AgentHost.SetUp(m_port);
        }

        public void Dispose()
        {
            m_controller.Dispose();
            AgentHost.CleanUp();
            Directory.Delete(m_data, true);
        }

        [Fact]
        public void Start_RegistersMachine_ReportsVersions_ChecksSchedule_AndStops()
        {
            var output = AgentHost.RunService(() => m_controller.Calls("GET", "/schedules").Any());

            Assert.NotEmpty(m_controller.Calls("POST", "/AdditionalComponentVersions", "\"Version\":\"" + AgentHost.VdaVersion + "\""));
            Assert.NotEmpty(m_controller.Calls("GET", "/machines/" + AgentHost.MachineSid));
            Assert.Contains("Initializing timer: Updater", output);
            Assert.Contains("Entry: Update Agent Dispose", output);
        }

        [Fact]
        public void Schedule_SignedByUntrustedCertificate_IsReportedAsError()
        {
            WriteVdaSchedule($"http://127.0.0.1:{m_port}/cdn", new byte[1], null);

            AgentHost.RunService(() => m_controller.Calls("PUT", "/schedules/upgrade-1/state").Any());

            var state = m_controller.Calls("PUT", "/schedules/upgrade-1/state").Single();
            Assert.Contains("\"State\":" + (int)MachineScheduleState.Error, state);
            Assert.Contains("Unable to perform upgrade validation checks", state);
            Assert.Equal("Idle", UpdateAgent.State);
        }

        [Fact]
        public void StopRightAfterReport_KeepsState_AndNextStartFetchesSchedules()
        {
            WriteVdaSchedule($"http://127.0.0.1:{m_port}/cdn", new byte[1], null);
            AgentHost.RunService(() => m_controller.Calls("PUT", "/schedules/upgrade-1/state").Any(), TrustedPem());
            int fetched = m_controller.Calls("GET /", "/schedules ").Length;

            var output = AgentHost.RunService(() => m_controller.Calls("GET /", "/schedules ").Length > fetched, TrustedPem());

            Assert.True(m_controller.Calls("GET /", "/schedules ").Length > fetched);
            Assert.DoesNotContain("NullReferenceException", output);
        }

        [Fact]
        public void ControllerStoppedDuringDownloadRetries_LaterStartReportsFailure_AndFetchesSchedules()
        {
            // The CDN is down, so the download retries for about 156 s and fails; the controller is stopped
            // meanwhile, so the failure report retries too, and the service is stopped while it does.
            WriteVdaSchedule($"https://127.0.0.1:{AgentHost.FreePort()}/cdn", new byte[1], null);
            DateTime? stopped = null;
            AgentHost.RunService(() =>
            {
                if (stopped == null && m_controller.Calls("GET /", "/schedules ").Any())
                {
                    m_controller.Dispose();
                    stopped = DateTime.UtcNow;
                }
                return DateTime.UtcNow > stopped?.AddSeconds(165);
            }, TrustedPem(), 240);
            m_controller = new UpdateControllerServer(m_port, m_data);

            var output = AgentHost.RunService(() => m_controller.Calls("PUT", "/schedules/upgrade-1/state").Any(), TrustedPem()) +
                AgentHost.RunService(() => m_controller.Calls("GET /", "/schedules ").Any(), TrustedPem());

            var state = m_controller.Calls("PUT", "/schedules/upgrade-1/state").Single();
            Assert.Contains("\"State\":" + (int)MachineScheduleState.UpgradeFailure, state);
            Assert.Contains("Upgrade failed: No error details", state);
            Assert.NotEmpty(m_controller.Calls("GET /", "/schedules "));
            Assert.DoesNotContain("NullReferenceException", output);
        }

        [Fact]
        public void ServerVdaWithOnlyWorkstationLocation_DownloadsServerPackageOverHttps_FailsOnlyAtSignatureCheck()
        {
            var package = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "VDAServerSetup_signed.exe"));
            File.WriteAllBytes(Path.Combine(m_data, "cdn", "VDAWorkstationSetup_2212.exe"), new byte[1]);
            WriteVdaSchedule($"https://127.0.0.1:{m_httpsPort}/cdn", package, "F4FCD0784B624A3A477EF3BADF3632932ECEF1DE",
                $"https://127.0.0.1:{m_httpsPort}/cdn/VDAWorkstationSetup_2212.exe");

            AgentHost.RunService(() => m_controller.Calls("PUT", "/schedules/upgrade-1/state").Any(), TrustedPem());

            var state = m_controller.Calls("PUT", "/schedules/upgrade-1/state").Single();
            Assert.Contains("\"State\":" + (int)MachineScheduleState.UpgradeFailure, state);
            Assert.Contains("Package validation failed. Certificate validation failed (failure type: Signature).", state);
        }

        private string TrustedPem() => File.ReadAllText(Path.Combine(m_data, "https.pem")) +
            "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(Signer.RawData) + "\n-----END CERTIFICATE-----\n";

        /// <summary>
        /// A VDA 2212 schedule whose metadata Signer signs, with the package put in the stand-in's cdn/
        /// and, if given, a customer's workstation download location.
        /// </summary>
        private void WriteVdaSchedule(string downloadLink, byte[] package, string thumbprint, string workstationUri = null)
        {
            Directory.CreateDirectory(Path.Combine(m_data, "cdn", "vda"));
            File.WriteAllBytes(Path.Combine(m_data, "cdn", "vda", "VDAServerSetup_2212.exe"), package);
            var hash = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", "");
            var installers = new[] { new Installer { PackageName = "VDAServerSetup_2212.exe", DownloadPath = "vda/VDAServerSetup_2212.exe", PackageHash = hash, PackageVersion = "2212.0.0.1", Thumbprint = thumbprint } }.ToList();
            var schedule = new UpgradeInfo
            {
                UpgradeId = "upgrade-1",
                ReleaseVersion = "2212.0.0.1",
                ComponentType = ComponentType.VDA,
                DownloadLink = downloadLink,
                SASToken = "sig=x",
                PublicKeyCert = Convert.ToBase64String(Signer.RawData),
                VDAPackageInfo = new VDAPackageInfo
                {
                    Installers = installers,
                    InstallerCustomerLocations = new InstallerCustomerLocations { VdaWorkstationUri = workstationUri },
                    Signature = Convert.ToBase64String(Signer.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(installers)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                }
            };
            File.WriteAllText(Path.Combine(m_data, "schedule.json"), JsonConvert.SerializeObject(schedule));
        }
    }
}
