/*
 * Drives AotListener.exe through ListenerRun the way its owner would: each test seeds the cache
 * folder or the settings, starts the process, then sends typed requests over its named pipe with
 * Ask and writes lines to its standard input. The checks cover the pipe replies, the files left in
 * the cache, registry and machine folders, and the exit code: 0 from run.Exit, 1 for a switch
 * without its value, 2 when the pipe cannot be made, and 3 when the owner process goes away.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using Telemetry;
using Telemetry.Collection;
using Xunit;

namespace AotListener.Tests
{
    /// <summary>
    /// AotListener.exe as its owner starts it: its stdin lines, its exit codes, and the AOT requests of its pipe.
    /// </summary>
    public class AotListenerTests
    {
        /// <summary>
        /// Writes a trace named like the listener's cache files, AOTTrace-&lt;host
        /// name&gt;-&lt;stamp&gt;.etl, holding "etl &lt;stamp&gt;" so that a packaged copy can be
        /// matched by content. It also backdates the last write time, which the duration test
        /// filters on.
        /// </summary>
        private static string SeedTrace(string folder, string stamp, DateTime lastWrite)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "AOTTrace-" + Dns.GetHostName() + "-" + stamp + ".etl");
            File.WriteAllText(path, "etl " + stamp);
            File.SetLastWriteTimeUtc(path, lastWrite);
            return path;
        }

        [Fact]
        public void ListensUntilExitLineAndExitsWithZero()
        {
            using (var run = new ListenerRun().Start())
            {
                // Reachable on its pipe, then "interrupt" is taken and it keeps running until "exit".
                Assert.True(run.Ask<ResumeAOTTraceReq, ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).Result);
                run.Process.StandardInput.WriteLine("interrupt");
                // WaitForExit returning false proves the process is still running one second after
                // "interrupt", and it costs the test that second.
                Assert.False(run.Process.WaitForExit(1000));
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void OwnerProcessIdWithoutValueExitsWithOne()
        {
            using (var run = new ListenerRun().Start("-ownerProcessId"))
            {
                // A switch with no value makes it exit with code 1; the 30 seconds only bound the
                // wait.
                Assert.True(run.Process.WaitForExit(30000));
                Assert.Equal(1, run.Process.ExitCode);
            }
        }

        [Fact]
        public void ExitsWithThreeWhenOwnerExitsAndStaysIdleAfterItsInputEnds()
        {
            // The owner is a sleep process, so this test needs a sleep command on the path;
            // killing that process is what leads to exit code 3.
            using (var owner = Process.Start("sleep", "30"))
            using (var run = new ListenerRun().Start("-ownerProcessId " + owner.Id))
            {
                // Its input ends first: it stays idle (writes nothing) and still serves the pipe.
                run.Process.StandardInput.Close();
                Assert.True(run.Ask<ResumeAOTTraceReq, ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).Result);
                owner.Kill();
                Assert.True(run.Process.WaitForExit(30000));
                Assert.Equal(3, run.Process.ExitCode);
                // Read after exit, the whole standard output is empty, so closing its input made
                // the listener write nothing.
                Assert.Equal("", run.Process.StandardOutput.ReadToEnd());
            }
        }

        [Fact]
        public void PipeThatCannotBeMadeExitsWithTwo()
        {
            // "anonymous" is reserved: the pipe server cannot start under that name.
            using (var run = new ListenerRun { PipeName = "anonymous" }.Start())
            {
                Assert.True(run.Process.WaitForExit(30000));
                Assert.Equal(2, run.Process.ExitCode);
            }
        }

        [Fact]
        public void GetAOTTraceReturnsTheCachedTracesOfTheRequestedDuration()
        {
            using (var run = new ListenerRun())
            {
                var recent = SeedTrace(run.Cache, "20250101000000001", DateTime.UtcNow.AddMinutes(-5));
                SeedTrace(run.Cache, "20240101000000001", DateTime.UtcNow.AddDays(-2));
                // This file has the newest stamp, zero bytes and a current write time, yet it is
                // not in the expected reply, so empty traces are left out.
                File.WriteAllText(Path.Combine(run.Cache, "AOTTrace-" + Dns.GetHostName() + "-20250101000000002.etl"), "");
                run.Start();

                // With 3600 as the duration, the reply holds the trace written five minutes ago
                // and not the one from two days ago.
                var reply = run.Ask<GetAOTTraceReq, GetAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeGetAOTTraceReq, new GetAOTTraceReq(3600));

                Assert.Equal(new[] { recent }, reply.Files.Select(f => f.FullName).ToArray());
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void WppCacheLimitCanBeLoweredFrom300To200MB()
        {
            using (var run = new ListenerRun())
            {
                // Three 100 MB traces (sparse): 300 MB keeps them all, 200 MB drops the oldest.
                var traces = new[] { "20250101000000001", "20250101000000002", "20250101000000003" }.Select(stamp => SeedTrace(run.Cache, stamp, DateTime.UtcNow)).ToArray();
                // Each file grows to 100L << 20 = 104,857,600 bytes. Three of them make
                // 314,572,800 bytes, exactly the first limit of 300 << 20, so a total equal to the
                // limit keeps every file, while 200 << 20 = 209,715,200 bytes holds only two.
                foreach (var trace in traces)
                {
                    using (var file = File.OpenWrite(trace)) file.SetLength(100L << 20);
                }
                // trace is a JSON fragment of the trace settings, in the same form that
                // WriteSettings takes below.
                run.Start(trace: "\"enabled\":true,\"maxSizeBytes\":" + (300 << 20));
                Assert.True(run.Ask<ResumeAOTTraceReq, ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).Result);
                Assert.True(traces.All(File.Exists));

                // Resume starts collection again: it re-reads the setting and cleans the cache.
                run.WriteSettings("\"enabled\":true,\"maxSizeBytes\":" + (200 << 20));
                Assert.True(run.Ask<ResumeAOTTraceReq, ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).Result);
                // The first stamp, the one seeded and resized earliest, is the trace that gets
                // dropped.
                Assert.Equal(new[] { false, true, true }, traces.Select(File.Exists).ToArray());
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void InterruptAndResumeAreAnsweredOneClientAfterAnother()
        {
            using (var run = new ListenerRun().Start())
            {
                Assert.True(run.Ask<InterruptAOTTraceReq, InterruptAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "" }).Result);
                // A name that no mutex has gets a false reply, unlike the empty name just before,
                // and the listener still answers the next client.
                Assert.False(run.Ask<InterruptAOTTraceReq, InterruptAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = "NoSuchMutex" }).Result);
                Assert.True(run.Ask<ResumeAOTTraceReq, ResumeAOTTraceRsp>(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()).Result);
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void EnableAndDisableAOTUploadAreKeptInTheRegistry()
        {
            using (var run = new ListenerRun())
            {
                // A fresh machine has no AOT key yet: the first write makes it.
                var aotKey = Path.Combine(run.TelemetryKey, "aot", "values.xml");
                run.Start();
                var request = new EnableAOTUploadReq { AotDataStoreEndpoint = "http://127.0.0.1:1/aot", Role = Role.StoreFront };

                Assert.True(run.Ask<EnableAOTUploadReq, EnableAOTUploadRsp>(TelemetryServiceMessageTypes.MsgTypeEnableAOTUploadReq, request).Result);
                var enabled = File.ReadAllText(aotKey);
                Assert.Contains("EnableAotDataCollection", enabled);
                Assert.Contains("http://127.0.0.1:1/aot", enabled);
                Assert.Contains("StoreFront", enabled);

                Assert.True(run.Ask<DisableAOTUploadReq, DisableAOTUploadRsp>(TelemetryServiceMessageTypes.MsgTypeDisableAOTUploadReq, new DisableAOTUploadReq()).Result);
                Assert.Equal(0, run.Exit());
            }
        }

        [Fact]
        public void TraceCollectorPackagesTheTracesOfARunningListener()
        {
            using (var run = new ListenerRun())
            {
                var trace = SeedTrace(run.Cache, "20250101000000001", DateTime.UtcNow);
                run.Start();
                var context = new PackageContext();
                context["TargetFile"] = Path.Combine(run.Machine, "pkg.zip");
                // The archive below is disposed before its bytes are read back, because a
                // ZipArchive in Create mode writes the zip's central directory only on dispose.
                var zip = new MemoryStream();

                using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    // The collector reaches the listener only through ServerPipeName, so this
                    // value must match the pipe the run started on.
                    new TraceCollector { ServerPipeName = run.PipeName }.Collect(new PackageArchiveWriter(archive), context);
                }

                using (var archive = new ZipArchive(new MemoryStream(zip.ToArray())))
                {
                    Assert.Equal("etl 20250101000000001", new StreamReader(archive.GetEntry("AOTTraces/" + Path.GetFileName(trace)).Open()).ReadToEnd());
                }
                Assert.Contains("\"TraceInterval\":0", File.ReadAllText(Path.Combine(run.Machine, "AOTListener.json")));
            }
        }
    }
}
