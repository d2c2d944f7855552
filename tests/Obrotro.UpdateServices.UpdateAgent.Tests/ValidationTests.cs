using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Obrotro.UpdateServices.UpdateAgent.Utils;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Xunit;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    public class ValidationTests
    {
        private static readonly X509Certificate2 Signer = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "metadata-signer.pfx"), "test");

        [Fact]
        public void CompareHash_IgnoresCase_AndRejectsOtherOrEmptyHashes()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            var hash = PackageHashValidation.CalculateSHA256Hash(file);
            File.Delete(file);

            Assert.True(PackageHashValidation.CompareHash(hash, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
            Assert.False(PackageHashValidation.CompareHash(hash, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ae"));
            Assert.False(PackageHashValidation.CompareHash(string.Empty, string.Empty));
        }

        [Fact]
        public void ValidateResponse_RejectsChangedMetadataAndForeignSignature()
        {
            var installers = new[] { new Installer { PackageName = "VDAServerSetup_2212.exe", PackageHash = "AA" } }.ToList();
            var info = new VDAPackageInfo
            {
                Installers = installers,
                Signature = Convert.ToBase64String(Signer.GetRSAPrivateKey().SignData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(installers)), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            };
            var publicCertificate = new X509Certificate2(Signer.RawData);
            Assert.True(MetadataValidation.ValidateResponse(info, publicCertificate));

            installers[0].PackageHash = "BB";
            Assert.False(MetadataValidation.ValidateResponse(info, publicCertificate));

            installers[0].PackageHash = "AA";
            Assert.False(MetadataValidation.ValidateResponse(info, new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "other-subject.cer"))));
            info.Signature = "not base64!";
            Assert.False(MetadataValidation.ValidateResponse(info, publicCertificate));
        }

        [Fact]
        public void VerifyCertificate_RejectsOtherSubject_ThenUntrustedChain()
        {
            var other = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "other-subject.cer"));
            Assert.Equal((false, (CertificateValidationFailureType?)CertificateValidationFailureType.Subject), MetadataValidation.VerifyCertificate(other));
            Assert.Equal((false, (CertificateValidationFailureType?)CertificateValidationFailureType.Chain), MetadataValidation.VerifyCertificate(new X509Certificate2(Signer.RawData)));
        }

        [Fact]
        public void SelfUpdate_UnsignedPackage_IsDownloadedRejectedAndDeleted()
        {
            int port = AgentHost.FreePort();
            var data = AgentHost.NewFolder();
            AgentHost.SetUp(port);
            try
            {
                using (new UpdateControllerServer(port, data))
                {
                    var package = Encoding.UTF8.GetBytes("not an Authenticode-signed program");
                    Directory.CreateDirectory(Path.Combine(data, "cdn", "vus"));
                    File.WriteAllBytes(Path.Combine(data, "cdn", "vus", "Obrotro.UpdateServices.SelfUpdate.exe"), package);
                    var factory = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetService<IHttpClientFactory>();
                    var manager = new InstallManager(factory, null);
                    manager.UpgradeInfo = new UpgradeInfo
                    {
                        ComponentType = ComponentType.VUS,
                        ReleaseVersion = "9.9.9.9",
                        DownloadLink = $"http://127.0.0.1:{port}/cdn",
                        SASToken = "sig=x",
                        VDAPackageInfo = new VDAPackageInfo
                        {
                            Installers = new[] { new Installer
                            {
                                PackageName = "Obrotro.UpdateServices.SelfUpdate.exe",
                                DownloadPath = "vus/Obrotro.UpdateServices.SelfUpdate.exe",
                                PackageHash = BitConverter.ToString(SHA256.Create().ComputeHash(package)).Replace("-", ""),
                                Thumbprint = Signer.Thumbprint
                            } }.ToList()
                        }
                    };

                    new VusUpdateConfig(factory).OnDownloadAndValidate(manager);

                    Assert.Equal(InstallManager.InstallManagerState.ValidationFailure, manager.State);
                    Assert.Contains("Certificate thumbprint validation failed", manager.Error);
                    Assert.DoesNotContain("Hash validation failed", manager.Error);
                    Assert.False(File.Exists(Path.Combine(DownloadManager.BaseDownloadPath, "VUS", "9.9.9.9", "Obrotro.UpdateServices.SelfUpdate.exe")));
                }
            }
            finally
            {
                AgentHost.CleanUp();
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void SelfUpdate_UnknownPackageName_IsRejectedBeforeDownload()
        {
            AgentHost.SetUp(AgentHost.FreePort());
            try
            {
                var manager = new InstallManager(null, null);
                manager.UpgradeInfo = new UpgradeInfo
                {
                    ComponentType = ComponentType.VUS,
                    VDAPackageInfo = new VDAPackageInfo { Installers = new[] { new Installer { PackageName = "evil.exe" } }.ToList() }
                };

                new VusUpdateConfig(null).OnDownloadAndValidate(manager);

                Assert.Equal(InstallManager.InstallManagerState.ValidationFailure, manager.State);
                Assert.Contains("evil.exe is Invalid", manager.Error);
            }
            finally
            {
                AgentHost.CleanUp();
            }
        }

        [Fact]
        public void VdaUpgrade_SkipsReleaseNotNewer_AndRefusesPlainHttpDownload()
        {
            AgentHost.SetUp(AgentHost.FreePort());
            try
            {
                var manager = new InstallManager(null, null);
                var installers = new[] { new Installer { PackageName = "VDAServerSetup_2212.exe", DownloadPath = "vda/VDAServerSetup_2212.exe" } }.ToList();
                manager.UpgradeInfo = new UpgradeInfo { ComponentType = ComponentType.VDA, ReleaseVersion = AgentHost.VdaVersion, DownloadLink = "http://127.0.0.1:1/cdn", VDAPackageInfo = new VDAPackageInfo { Installers = installers } };
                new CvadUpdateConfig(null).OnDownloadAndValidate(manager);
                Assert.Equal(InstallManager.InstallManagerState.Done, manager.State);

                manager.State = InstallManager.InstallManagerState.InProgress;
                manager.UpgradeInfo = new UpgradeInfo { ComponentType = ComponentType.VDA, ReleaseVersion = "2212.0.0.1", DownloadLink = "http://127.0.0.1:1/cdn", VDAPackageInfo = new VDAPackageInfo { Installers = installers } };
                new CvadUpdateConfig(null).OnDownloadAndValidate(manager);
                Assert.Equal(InstallManager.InstallManagerState.DownloadFailure, manager.State);
                Assert.Contains("unsupported download URI scheme", manager.Error);
            }
            finally
            {
                AgentHost.CleanUp();
            }
        }
    }
}
