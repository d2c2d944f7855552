using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelemetryModule.Commands.Tests
{
    /// <summary>
    /// Start-ObrotroCallHomeUpload as callers run it: the stand-in powershell.exe -Command on a
    /// fresh machine, with PSModulePath naming the module folder.
    /// </summary>
    public class StartObrotroCallHomeUploadTests
    {
        [Fact]
        public void WritesPackageWithHeaderJournalAndCollectorData()
        {
            var folder = PowerShellRun.NewMachine();
            var traces = Directory.CreateDirectory(Path.Combine(folder, "cdf")).FullName;
            File.WriteAllText(Path.Combine(traces, "session.etl"), "etl");
            var zip = Path.Combine(folder, "pkg.zip");

            var run = PowerShellRun.Run($"Start-ObrotroCallHomeUpload -OutputPath '{zip}' -CDFControlTraces '{traces}'");

            Assert.True(run.ExitCode == 0, run.Errors);

            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = archive.Entries.Select(e => e.FullName).ToList();
                foreach (var name in new[] { "header.json", "journal.json", "process.json", "registry.json", "session.etl", "pkg.json", "pkg.upload.json" })
                {
                    Assert.Contains(name, names);
                }
                var header = JObject.Parse(new StreamReader(archive.GetEntry("header.json").Open()).ReadToEnd());
                Assert.Equal("Manual", (string)header["Reason"]);

                // WMI has no provider here, and the role checks find no msi.dll: the journal says so.
                var journal = JObject.Parse(new StreamReader(archive.GetEntry("journal.json").Open()).ReadToEnd());
                var packager = journal["Packager"].Select(m => (string)m).ToList();
                Assert.Contains(packager, m => m.Contains(" wmi. System.NotImplementedException"));
                Assert.Contains(packager, m => m.Contains("Collector trace skipped") && m.Contains("msi.dll"));
            }
        }

        [Fact]
        public void BadCollectJsonEndsWithNonZeroExit()
        {
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            Assert.NotEqual(0, PowerShellRun.Run($"Start-ObrotroCallHomeUpload -OutputPath '{zip}' -Collect 'not json'").ExitCode);
        }
    }
}
