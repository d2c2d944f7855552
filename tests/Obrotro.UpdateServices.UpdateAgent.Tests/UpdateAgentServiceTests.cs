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
        private readonly int m_port = AgentHost.FreePort();
        private readonly string m_data = AgentHost.NewFolder();
        private readonly UpdateControllerServer m_controller;

        public UpdateAgentServiceTests()
        {
            m_controller = new UpdateControllerServer(m_port, m_data);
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
            var signer = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "metadata-signer.pfx"), "test");
            var installers = new[] { new Installer { PackageName = "VDAServerSetup_2212.exe", DownloadPath = "vda/VDAServerSetup_2212.exe", PackageHash = "00", PackageVersion = "2212.0.0.1" } }.ToList();
            var schedule = new UpgradeInfo
            {
                UpgradeId = "upgrade-1",
                ReleaseVersion = "2212.0.0.1",
                ComponentType = ComponentType.VDA,
                DownloadLink = $"http://127.0.0.1:{m_port}/cdn",
                PublicKeyCert = Convert.ToBase64String(signer.RawData),
                VDAPackageInfo = new VDAPackageInfo
                {
                    Installers = installers,
                    Signature = Convert.ToBase64String(signer.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(installers)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                }
            };
            File.WriteAllText(Path.Combine(m_data, "schedule.json"), JsonConvert.SerializeObject(schedule));

            AgentHost.RunService(() => m_controller.Calls("PUT", "/schedules/upgrade-1/state").Any());

            var state = m_controller.Calls("PUT", "/schedules/upgrade-1/state").Single();
            Assert.Contains("\"State\":" + (int)MachineScheduleState.Error, state);
            Assert.Contains("Unable to perform upgrade validation checks", state);
            Assert.Equal("Idle", UpdateAgent.State);
        }
    }
}
