using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// The start commands of CdfCaptureService.exe, run as a user runs them (under Mono), with the
    /// ETW stand-in replaying events.jsonl.
    /// </summary>
    public class ServiceJobTests
    {
        private const string SampleEvent = "{\"ProviderName\":\"Obrotro-Sample-EventSource\",\"EventName\":\"OrderPlaced\",\"ID\":7,\"Level\":4,\"ProcessID\":4242,\"ThreadID\":7,\"FormattedMessage\":\"Order 17 placed\",\"Payload\":{\"OrderId\":17}}";
        private const string CdfRecordEvent = "{\"ProviderName\":\"CdfCaptureService\",\"EventName\":\"CdfRecord\",\"Payload\":{\"ModuleName\":\"CdfCaptureService\",\"Class\":\"Error\",\"Level\":1,\"Message\":\"Disk almost full\",\"TC\":\"Drive=C\"}}";
        private const string ForwardCdfCaptureService = "{\"Version\":\"1.0\",\"SplunkEnabled\":true,\"Providers\":[{\"Name\":\"CdfCaptureService\",\"Capture\":true," +
            "\"CaptureFilter\":{\"Class\":4294967295,\"Level\":255},\"SplunkFilter\":{\"Class\":4294967295,\"Level\":255}}]}";

        [Fact]
        public void Help_PrintsUsage()
        {
            using (var service = new ServiceFolder())
            {
                Assert.Equal(0, service.Run("mono", "CdfCaptureService.exe /help", out var output));
                Assert.Contains("Obrotro CDF Capture Service [Version: 1.0.0.0]", output);
                Assert.Contains("/applyconfig", output);
            }
        }

        /// <summary>
        /// ServiceController is not implemented on Mono, so each verb logs that and exits -1
        /// before it reaches the named mutex/event handshake.
        /// </summary>
        [Theory]
        [InlineData("/flush")]
        [InlineData("/rotate")]
        [InlineData("/applyconfig")]
        [InlineData("/stop")]
        public void ControlVerb_WithoutServiceController_LogsAndFails(string verb)
        {
            using (var service = new ServiceFolder())
            {
                Assert.Equal(255, service.Run("mono", "CdfCaptureService.exe " + verb, out _));
                Assert.Contains("NotImplementedException", service.ReadLog("CdfCaptureService.Private.*.csv"));
            }
        }

        /// <summary>
        /// /run hosts the service in the console (keys need a terminal: script gives one): F copies
        /// the live capture to a FLUSH file, S stops the capture and rotates to a STOP file.
        /// </summary>
        [Fact]
        public void RunInConsole_FlushThenStop()
        {
            using (var service = new ServiceFolder())
            {
                service.AddEvent(SampleEvent);
                service.AddEvent(CdfRecordEvent);
                service.Run("script", "-qec \"mono CdfCaptureService.exe /run /noconsole\" /dev/null", out var output, "     f   s");
                Assert.Contains("Flushing...", output);
                var flushed = service.ReadLog("*.!---FLUSH---!.csv");
                Assert.Contains(",Obrotro-Sample-EventSource,Information,0,Order 17 placed,EventID=7;EventName=OrderPlaced", flushed);
                Assert.Contains(",CdfCaptureService,Error,1,Disk almost full,Drive=C", flushed);
                Assert.Single(service.LogFiles("*.!---STOP---!.csv"));
            }
        }

        /// <summary>
        /// R with compression zips the rotated file (the archiver is woken) and capture goes on.
        /// </summary>
        [Fact]
        public void RunInConsole_RotateWithCompression_ZipsAndGoesOn()
        {
            using (var service = new ServiceFolder())
            {
                service.SetAppSetting("TraceProvider.Csv.CompressionLevel", "Optimal");
                service.AddEvent(SampleEvent);
                service.AddEvent(CdfRecordEvent);
                Task.Delay(9000).ContinueWith(t => service.AddEvent(SampleEvent.Replace("Order 17", "Order 19")));
                service.Run("script", "-qec \"mono CdfCaptureService.exe /run /noconsole\" /dev/null", out var output, "    r          \u001b  ", 40);
                Assert.Contains("Done.", output);
                string Unzip(string pattern) { using (var zip = ZipFile.OpenRead(Assert.Single(service.LogFiles(pattern)))) using (var reader = new StreamReader(zip.Entries[0].Open())) return reader.ReadToEnd(); }
                Assert.Contains("Disk almost full", Unzip("*.!---ROTATE---!.zip"));
                Assert.Contains("Order 19 placed", Unzip("*.!---STOP---!.zip"));
            }
        }

        /// <summary>
        /// A zip that cannot be written (a folder stands at its name) keeps the rotated file that was
        /// to go into it, and a compressed flush whose zip fails returns instead of waiting for it.
        /// </summary>
        [Fact]
        public void RunInConsole_ZipFailure_KeepsTheLogAndFlushGoesOn()
        {
            using (var service = new ServiceFolder())
            {
                service.SetAppSetting("TraceProvider.Csv.CompressionLevel", "Optimal");
                service.AddEvent(SampleEvent);
                var archiving = Path.Combine(service.Logs, "CdfCaptureService.2024-05-01.10.00.01.!---ROTATE---!.archiving");
                Directory.CreateDirectory(Path.ChangeExtension(archiving, ".zip"));
                File.WriteAllText(archiving, "kept");
                Task.Delay(3000).ContinueWith(t => Directory.CreateDirectory(Path.ChangeExtension(
                    service.LogFiles("CdfCaptureService.20*.csv").Single(), ".!---FLUSH---!.zip")));
                service.Run("script", "-qec \"mono CdfCaptureService.exe /run /noconsole\" /dev/null", out var output, "      f   \u001b  ", 30);
                Assert.Contains("Flushing...", output);
                Assert.Contains("Done.", output);
                Assert.Equal("kept", File.ReadAllText(archiving));
            }
        }

        /// <summary>
        /// With ReadDataStore on, the reader's first poll at start applies the DataStore's "ddc"
        /// provider config (written to TraceProviders.new.json beside the exe), so that provider's
        /// events are captured at once; a later "ddc" revision without a "splunk" node is applied
        /// by the next timed poll (60 s).
        /// </summary>
        [Fact]
        public void MonoService_AppliesDataStoreProviderConfig()
        {
            using (var service = new ServiceFolder())
            {
                var cdf = Path.Combine(service.Folder, "store", "services", "xdcdfcaptureservice");
                void SetNode(string node, string values, int revision)
                {
                    Directory.CreateDirectory(Path.Combine(cdf, node));
                    File.WriteAllText(Path.Combine(cdf, node, "values.json"), values);
                    File.WriteAllText(Path.Combine(cdf, node, "revision.txt"), revision.ToString());
                }
                string Providers(string name) => "{\"Providers\":[{\"Name\":\"" + name + "\",\"Capture\":true,\"CaptureFilter\":{\"Class\":4294967295,\"Level\":255}}]}";
                string Ping(string name) => "{\"ProviderName\":\"" + name + "\",\"EventName\":\"Ping\",\"FormattedMessage\":\"Ping\"}";
                bool Captured(string name) => service.ReadLog("CdfCaptureService.2*.csv").Contains("," + name + ",Information,0,Ping,");
                SetNode("splunk", "{}", 5);
                SetNode("ddc", Providers("Obrotro-Other"), 5);
                service.SetAppSetting("Site", "ObrotroCloud");
                service.SetAppSetting("CsvSession.ReadDataStore", "true");
                service.SetAppSetting("DataStoreClient.Folder", Path.Combine(service.Folder, "store"));
                service.AddEvent(Ping("Obrotro-Other"));
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => Captured("Obrotro-Other"), 30));
                    Directory.Delete(Path.Combine(cdf, "splunk"), true);
                    SetNode("ddc", Providers("Obrotro-Third"), 6);
                    Assert.True(ServiceFolder.WaitFor(() => { service.AddEvent(Ping("Obrotro-Third")); return Captured("Obrotro-Third"); }, 90));
                }
                finally
                {
                    service.StopMonoService();
                }
            }
        }

        /// <summary>
        /// A first start without TraceProviders.json saves the merged provider file: from the
        /// registry's trace modules (the warning counts them) or from TraceProviders.new.json alone.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MonoService_FirstStartWithoutProviderFile_SavesIt(bool newProviders)
        {
            using (var service = new ServiceFolder())
            {
                var saved = Path.Combine(service.Folder, "TraceProviders.json");
                File.Delete(saved);
                if (newProviders)
                    File.WriteAllText(Path.Combine(service.Folder, "TraceProviders.new.json"), "{\"Providers\":[{\"Name\":\"Obrotro-Other\",\"Capture\":true,\"CaptureFilter\":{\"Class\":1,\"Level\":4}}]}");
                else
                    service.SetRegistryValues(@"SOFTWARE\Obrotro\CDF\Modules", new[] { "CdfCaptureService", "string", "" }, new[] { "Obrotro-Other", "string", "6d1f0c43-1111-4222-8333-444455556666" });
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => File.Exists(saved) && File.ReadAllText(saved).Contains("\"NeedRegGuids\": false")));
                    if (!newProviders)
                    {
                        Assert.Contains("\"Guid\": \"6d1f0c43-1111-4222-8333-444455556666\"", File.ReadAllText(saved));
                        Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains("Will capture all 2 providers from the registry.")));
                    }
                }
                finally
                {
                    service.StopMonoService();
                }
            }
        }

        /// <summary>
        /// The ETL session (Site CSSDev) under another base name: closed files are zipped in
        /// sequence order (-10 after -9, the newest left open), named after the base name, and
        /// handed to the Logger Service's upload, which takes "&lt;base&gt;*.zip".
        /// </summary>
        [Fact]
        public void MonoService_EtlSessionWithOtherBaseName_ZipsAndUploadsInOrder()
        {
            using (var service = new ServiceFolder())
            {
                var etl = Path.Combine(service.Folder, "etl");
                var upload = Path.Combine(service.Folder, "upload");
                Directory.CreateDirectory(etl);
                foreach (var n in new[] { 2, 9, 10, 11 })
                {
                    var file = Path.Combine(etl, $"CdfTrace-{n}.etl");
                    File.WriteAllBytes(file, new byte[600000]);
                    File.SetLastWriteTime(file, new DateTime(2024, 5, 1, 10, 0, n));
                }
                service.SetAppSetting("Site", "CSSDev");
                service.SetAppSetting("EtlSession.BaseFilename", Path.Combine(etl, "CdfTrace"));
                service.SetAppSetting("LoggerService.Token", "{}");
                service.SetAppSetting("LoggerService.UploadFolder", upload);
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => Directory.Exists(upload) && Directory.GetFiles(upload).Length == 3));
                }
                finally
                {
                    service.StopMonoService();
                }
                Assert.Equal(new[] { "CdfTrace.2024-05-01.10.00.02.zip", "CdfTrace.2024-05-01.10.00.09.zip", "CdfTrace.2024-05-01.10.00.10.zip" }, Directory.GetFiles(upload).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
                Assert.True(File.Exists(Path.Combine(etl, "CdfTrace-11.etl")));
            }
        }

        /// <summary>
        /// A replay line that does not parse is skipped; the lines after it are captured.
        /// </summary>
        [Fact]
        public void MonoService_SkipsMalformedReplayLine()
        {
            using (var service = new ServiceFolder())
            {
                service.AddEvent("{\"ProviderName\":\"Obrotro-Sample-EventSource\", broken");
                service.AddEvent(SampleEvent);
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains("Order 17 placed")));
                }
                finally
                {
                    service.StopMonoService();
                }
            }
        }

        /// <summary>
        /// mono-service starts the service with no arguments; events appended while it runs are
        /// captured; stopping it rotates the capture to a STOP file.
        /// </summary>
        [Fact]
        public void MonoService_CapturesLiveEvents_StopRotates()
        {
            using (var service = new ServiceFolder())
            {
                service.AddEvent(SampleEvent);
                Assert.Equal(0, service.StartMonoService());
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains("Order 17 placed")));
                    service.AddEvent(CdfRecordEvent);
                    Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains("Disk almost full")));
                }
                finally
                {
                    service.StopMonoService();
                }
                Assert.True(ServiceFolder.WaitFor(() => service.LogFiles("*.!---STOP---!.csv").Length == 1));
                var lines = File.ReadAllLines(service.LogFiles("*.!---STOP---!.csv")[0]).Where(l => !l.StartsWith("0,")).ToArray();
                Assert.Equal("TraceNumber,Time,ProcessId,ThreadId,Processor,Module,Class,Level,Message,Metadata", lines[0]);
                Assert.StartsWith("1,", lines[1]);
                Assert.StartsWith("2,", lines[2]);
            }
        }

        /// <summary>
        /// A native event of a provider with a Splunk filter goes to the HEC (appSettings
        /// SplunkSender.Default.*) as well as to the CSV; a filtered-out class does not.
        /// </summary>
        [Fact]
        public void MonoService_ForwardsFilteredEventsToSplunk()
        {
            using (var service = new ServiceFolder())
            using (var hec = new LoopbackHec())
            {
                File.WriteAllText(Path.Combine(service.Folder, "TraceProviders.json"),
                    "{\"Version\":\"1.0\",\"SplunkEnabled\":true,\"Providers\":[{\"Name\":\"Obrotro-Sample-EventSource\",\"Capture\":true," +
                    "\"CaptureFilter\":{\"Class\":4294967295,\"Level\":255},\"SplunkFilter\":{\"Class\":1,\"Level\":255}}]}");
                service.SetAppSetting("SplunkSender.Default.Token", "hec-token");
                service.SetAppSetting("SplunkSender.Default.Index", "cdf");
                service.SetAppSetting("SplunkSender.Default.HostUrl", hec.Url);
                service.SetAppSetting("CsvSession.UseDefaultWebProxy", "false");
                service.AddEvent(SampleEvent);
                service.AddEvent(SampleEvent.Replace("\"Level\":4", "\"Level\":2").Replace("Order 17 placed", "Order 18 failed"));
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains("Order 18 failed")));
                }
                finally
                {
                    service.StopMonoService();
                }
                Assert.True(ServiceFolder.WaitFor(() => hec.Body.Contains("Order 18 failed")));
                Assert.Equal("Splunk hec-token", hec.Authorization);
                Assert.Contains("\"index\":\"cdf\"", hec.Body);
                Assert.Contains("\"sourcetype\":\"XaXd:CdfCapture.ETW\"", hec.Body);
                Assert.DoesNotContain("Order 17 placed", hec.Body);
            }
        }

        /// <summary>
        /// /debug with CDF records forwarded to Splunk: the service keeps tracing to the console
        /// (also after A), the forwarded rows are numbered, and after A R still rotates them.
        /// </summary>
        [Fact]
        public void DebugInConsole_NumbersForwardedRecords_RotatesAfterApply()
        {
            using (var service = new ServiceFolder())
            using (var hec = new LoopbackHec())
            {
                File.WriteAllText(Path.Combine(service.Folder, "TraceProviders.json"), ForwardCdfCaptureService);
                service.SetAppSetting("SplunkSender.Default.Token", "hec-token");
                service.SetAppSetting("SplunkSender.Default.HostUrl", hec.Url);
                service.SetAppSetting("CsvSession.UseDefaultWebProxy", "false");
                service.AddEvent(CdfRecordEvent);
                service.AddEvent(CdfRecordEvent.Replace("Disk almost full", "Disk full"));
                service.Run("script", "-qec \"mono CdfCaptureService.exe /debug\" /dev/null", out var output, "     a   r   \u001b  ");
                Assert.Contains("Press the [Esc] key to exit...", output);
                Assert.Contains("Entry: OnCustomCommand(CustomRotateLog)", output);
                var rotated = File.ReadAllLines(Assert.Single(service.LogFiles("*.!---ROTATE---!.csv")));
                Assert.StartsWith("1,", rotated.Single(l => l.Contains("Disk almost full")));
                Assert.StartsWith("2,", rotated.Single(l => l.Contains("Disk full")));
                Assert.True(ServiceFolder.WaitFor(() => hec.Body.Contains("Disk full"), 10));
            }
        }

        /// <summary>
        /// A connector (Site PrimarySiteId) whose protected DataStore config enables Loki only: the
        /// forwarded record reaches Loki without TraceNumber, tuned by CsvSession.GrafanaLoki.* and
        /// GrafanaLokiSender.Default.* (messages cut to 4 characters, flushed every second), and
        /// the web proxy is set up.
        /// </summary>
        [Fact]
        public void MonoService_LokiOnlyConnector_DropsTraceNumber_HonoursSettings()
        {
            using (var service = new ServiceFolder())
            using (var loki = new LoopbackHec())
            {
                var config = "{\"grafanaLokiToken\":\"tok\",\"grafanaLokiTenantId\":\"tenant-1\",\"grafanaLokiHost\":\"" + loki.Url + "\",\"grafanaLokiForwardingConnector\":true}";
                var blob = new DpapiDataProtector("CdfCaptureService", "eastcp1", "tenant-1").Protect(Encoding.UTF8.GetBytes(config));
                service.SetRegistryValues(@"SOFTWARE\Obrotro\XaXdCloudProxy", new[] { "ControlPlaneId", "string", "eastcp1" }, new[] { "TenantId", "string", "tenant-1" }, new[] { "SplunkConfig", "bytearray", Convert.ToBase64String(blob) });
                File.WriteAllText(Path.Combine(service.Folder, "TraceProviders.json"), ForwardCdfCaptureService);
                service.SetAppSetting("Site", "PrimarySiteId");
                service.SetAppSetting("CsvSession.GrafanaLoki.MaxMessageCharLength", "4");
                service.SetAppSetting("GrafanaLokiSender.Default.AutoFlushInterval", "00:00:01");
                service.SetAppSetting("CsvSession.UseDefaultWebProxy", "false");
                service.AddEvent(CdfRecordEvent);
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => loki.Body.Contains("Disk")));
                }
                finally
                {
                    service.StopMonoService();
                }
                Assert.Equal("tenant-1", loki.OrgId);
                Assert.DoesNotContain("Disk almost", loki.Body);
                Assert.DoesNotContain("TraceNumber", loki.Body);
                Assert.Contains("ConfigWebProxy - CsvSession.UseDefaultWebProxy=False", service.ReadLog("CdfCaptureService.2*.csv"));
            }
        }
    }
}
