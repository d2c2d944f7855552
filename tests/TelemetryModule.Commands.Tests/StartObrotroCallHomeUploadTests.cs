/*
 * Runs Start-ObrotroCallHomeUpload through PowerShellRun and checks the package zip it writes, its
 * upload to a local HTTP server, and a failing exit on bad input. The upload test points the
 * module at CisServer through the machine's registry file. It runs enable and then two uploads in
 * one command, and afterwards runs once more with the server gone to see that the package is kept
 * on disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

            // -CDFControlTraces names a folder whose trace files go into the package, so
            // session.etl appears as an entry under its own name.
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
                // Journal messages are matched by substring: one names the collector and its
                // exception type, the other the skipped trace collector and msi.dll.
                Assert.Contains(packager, m => m.Contains(" wmi. System.NotImplementedException"));
                Assert.Contains(packager, m => m.Contains("Collector trace skipped") && m.Contains("msi.dll"));
            }
        }

        [Fact]
        public void UploadsToCisWithOneTokenExchangeAndKeepsThePackageWhenCisIsDown()
        {
            var machine = PowerShellRun.NewMachine();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding port 0 lets the OS choose a free port; the listener is stopped at once so
            // CisServer can bind that port.
            listener.Stop();
            // The mono registry keeps LocalMachine keys as folders with a values.xml; writing
            // CisUploadUri there sends uploads to the local server.
            Directory.CreateDirectory(Path.Combine(machine, "registry/LocalMachine/software/obrotro/telemetry"));
            File.WriteAllText(Path.Combine(machine, "registry/LocalMachine/software/obrotro/telemetry/values.xml"),
                $"<values><value name=\"CisUploadUri\" type=\"string\">http://127.0.0.1:{port}/</value></values>");
            var cis = Path.Combine(machine, "cis");

            using (new CisServer(port, cis))
            {
                var run = PowerShellRun.Run("Enable-ObrotroCallHome -UploadToken 'grant-1' -Confirm:$false; Start-ObrotroCallHomeUpload; Start-ObrotroCallHomeUpload", machine);
                Assert.True(run.ExitCode == 0, run.Errors);
            }

            // Both uploads run in one process after one Enable, and the single line in tokens.txt
            // shows the token was exchanged once and then reused.
            Assert.Single(File.ReadAllLines(Path.Combine(cis, "tokens.txt")));
            var uploads = Directory.GetDirectories(cis);
            Assert.Equal(2, uploads.Length);
            Assert.Contains("\"reason\":\"Manual\"", File.ReadAllText(Path.Combine(uploads[0], "metadata.json")));
            using (var archive = ZipFile.OpenRead(Path.Combine(uploads[0], "package.zip")))
            {
                var header = JObject.Parse(new StreamReader(archive.GetEntry("header.json").Open()).ReadToEnd());
                Assert.Equal(Environment.MachineName, (string)header["Environment.MachineName"]);
                var schedule = JObject.Parse(new StreamReader(archive.GetEntry("CallHomeSchedule.json").Open()).ReadToEnd());
                // StartTime is serialized as a TimeSpan object, so TotalMinutes is read from
                // inside it.
                Assert.Equal(180.0, (double)schedule["StartTime"]["TotalMinutes"]);
            }

            // The stand-in is gone: the upload fails and the package stays on local disk.
            Assert.NotEqual(0, PowerShellRun.Run("Start-ObrotroCallHomeUpload", machine).ExitCode);
            // The failed upload leaves exactly one Pkg-*.zip in the ObrotroTelemetryService folder
            // under the machine folder, which is also the child's temp folder.
            Assert.Single(Directory.GetFiles(Path.Combine(machine, "ObrotroTelemetryService"), "Pkg-*.zip"));
            Directory.Delete(machine, true);
        }

        [Fact]
        public void BadCollectJsonEndsWithNonZeroExit()
        {
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            // -Collect must be JSON; a string that does not parse makes the process exit non-zero.
            Assert.NotEqual(0, PowerShellRun.Run($"Start-ObrotroCallHomeUpload -OutputPath '{zip}' -Collect 'not json'").ExitCode);
        }
    }
}
