using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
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
        /// A provider that a DataStore "ddc" config adds (written to TraceProviders.new.json beside
        /// the exe) is captured after the reader's first timed poll (60 s).
        /// </summary>
        [Fact]
        public void MonoService_AppliesDataStoreProviderConfig()
        {
            using (var service = new ServiceFolder())
            {
                var store = Path.Combine(service.Folder, "store");
                foreach (var node in new[] { new[] { "splunk", "{}" }, new[] { "ddc", "{\"Providers\":[{\"Name\":\"Obrotro-Other\",\"Capture\":true,\"CaptureFilter\":{\"Class\":4294967295,\"Level\":255}}]}" } })
                {
                    Directory.CreateDirectory(Path.Combine(store, "services/xdcdfcaptureservice", node[0]));
                    File.WriteAllText(Path.Combine(store, "services/xdcdfcaptureservice", node[0], "values.json"), node[1]);
                    File.WriteAllText(Path.Combine(store, "services/xdcdfcaptureservice", node[0], "revision.txt"), "5");
                }
                service.SetAppSetting("Site", "ObrotroCloud");
                service.SetAppSetting("CsvSession.ReadDataStore", "true");
                service.SetAppSetting("DataStoreClient.Folder", store);
                service.StartMonoService();
                try
                {
                    Assert.True(ServiceFolder.WaitFor(() => File.Exists(Path.Combine(service.Folder, "TraceProviders.new.json")), 90));
                    service.AddEvent("{\"ProviderName\":\"Obrotro-Other\",\"EventName\":\"Ping\",\"FormattedMessage\":\"Other provider\"}");
                    Assert.True(ServiceFolder.WaitFor(() => service.ReadLog("CdfCaptureService.2*.csv").Contains(",Obrotro-Other,Information,0,Other provider,")));
                }
                finally
                {
                    service.StopMonoService();
                }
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
    }
}
