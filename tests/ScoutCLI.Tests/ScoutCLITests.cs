/*
 * Runs the ScoutCLI tool once per Run call through ScoutCLIRun and checks its exit code, printed
 * output and the session state that the logman stub records in LogmanState. A test reuses one run
 * object across several verbs, so its Machine directory and any sessions created by an earlier
 * call are still there for the next call. Tests read ExitCode and Output after each call.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace ScoutCLI.Tests
{
    /// <summary>
    /// Each ScoutCLI verb as `mono ScoutCLI.exe verb ...` runs it, and the parsing and branching rules the verbs rest on.
    /// </summary>
    public class ScoutCLITests
    {
        /// <summary>
        /// Writes a control file with one provider line, a GUID then a module name, into the run's
        /// Machine directory. It returns the path for the -g option and overwrites the file on each
        /// call.
        /// </summary>
        private static string Ctl(ScoutCLIRun run)
        {
            string path = Path.Combine(run.Machine, "providers.ctl");
            File.WriteAllText(path, "11111111-2222-3333-4444-555555555555 TestModule\n");
            return path;
        }

        /// <summary>
        /// The empty argument string and a help flag after the verb, as in -h or -help before -n,
        /// must all print usage and exit 0. An empty LogmanState shows that logman recorded no
        /// session.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("stopcdc -h")]
        [InlineData("starttrace -help -n h1")]
        public void NoArgumentsOrHelpPrintsUsageAndRunsNothing(string arguments)
        {
            var run = new ScoutCLIRun().Run(arguments);
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Usage:", run.Output);
            Assert.Equal("", run.LogmanState);
        }

        [Fact]
        public void VersionPrintsTheStampedVersion()
        {
            var run = new ScoutCLIRun().Run("-v");
            Assert.Equal(0, run.ExitCode);
            // Output is trimmed before comparing, so this passes only while the tool is stamped
            // with the same version as the test assembly.
            Assert.Equal(typeof(ScoutCLITests).Assembly.GetName().Version.ToString(), run.Output.Trim());
        }

        [Fact]
        public void CollectWritesTheZipWithoutExcludedCollectors()
        {
            var run = new ScoutCLIRun();
            string zip = Path.Combine(run.Machine, "out.zip");
            // -e takes a comma-separated list of collectors to leave out, and header.json is still
            // expected in the zip.
            run.Run($"collect -e process,registry -o \"{zip}\"");
            // Passing Output as the assertion message puts the tool's own text in the failure
            // report.
            Assert.True(run.ExitCode == 0, run.Output);
            using (var archive = ZipFile.OpenRead(zip))
            {
                // Entry.Name is the file name without its folder, so a collector file is found
                // wherever it sits in the archive.
                var names = archive.Entries.Select(e => e.Name).ToList();
                Assert.Contains("header.json", names);
                Assert.DoesNotContain("process.json", names);
                Assert.DoesNotContain("registry.json", names);
            }
        }

        [Fact]
        public void StartTraceCreatesTheScoutSessionWithTheCtlProviders()
        {
            var run = new ScoutCLIRun();
            // -n t1 is stored under the name Scout_t1, and the GUID must come from the file
            // written by Ctl.
            run.Run($"starttrace -n t1 -g \"{Ctl(run)}\" -m 20 -o \"{Path.Combine(run.Machine, "t1.etl")}\"");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("\"Name\":\"Scout_t1\"", run.LogmanState);
            Assert.Contains("11111111-2222-3333-4444-555555555555", run.LogmanState);
        }

        [Fact]
        public void StartTraceTakesPathsWithSpaces()
        {
            var run = new ScoutCLIRun();
            string dir = Directory.CreateDirectory(Path.Combine(run.Machine, "my dir")).FullName;
            File.WriteAllText(Path.Combine(dir, "my.ctl"), "11111111-2222-3333-4444-555555555555 A\n66666666-7777-8888-9999-000000000000 B\n");
            // listsession -n takes the bare name s1 rather than Scout_s1. Both GUIDs of the
            // two-line file must be listed.
            run.Run($"starttrace -n s1 -g \"{dir}/my.ctl\" -o \"{dir}/s1.etl\"");
            Assert.True(run.ExitCode == 0, run.Output);
            run.Run("listsession -n s1");
            Assert.Contains("66666666-7777-8888-9999-000000000000", run.Output);
            Assert.Contains("11111111-2222-3333-4444-555555555555", run.Output);
        }

        [Fact]
        public void ListSessionShowsOnlyScoutSessions()
        {
            var run = new ScoutCLIRun();
            // The second argument runs the logman stub directly, so a session that ScoutCLI did
            // not create shares the same state.
            run.Run("create trace -ets -n Other", "stubs/logman/bin/Debug/logman.exe");
            run.Run($"starttrace -n t2 -g \"{Ctl(run)}\"");
            run.Run("listsession");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.Contains("Scout_t2", run.Output);
            Assert.DoesNotContain("Other", run.Output);
        }

        [Fact]
        public void StopTraceStopsTheSessionAndAMissingOneFails()
        {
            var run = new ScoutCLIRun();
            run.Run($"starttrace -n t3 -g \"{Ctl(run)}\"");
            run.Run("stoptrace -n t3");
            Assert.True(run.ExitCode == 0, run.Output);
            Assert.DoesNotContain("Scout_t3", run.LogmanState);

            // A second stop of the same name finds no session.
            run.Run("stoptrace -n t3");
            Assert.Equal(3, run.ExitCode); // ErrorCode.CommandFailure: logman's exit code was not 0
        }

        [Fact]
        public void RemoteFormsGiveTheRemotingError()
        {
            // A remote starttrace and a remote collect hit the same WinRM failure but return
            // different exit codes, 3 and 2.
            var run = new ScoutCLIRun().Run("starttrace -n r1 -fqdn host1.example");
            Assert.Equal(3, run.ExitCode); // ErrorCode.CommandFailure
            Assert.Contains("WinRM", run.Output);

            run.Run($"collect -fqdn host1.example -o \"{Path.Combine(run.Machine, "r.zip")}\"");
            Assert.Equal(2, run.ExitCode); // remote collection failed
            Assert.Contains("WinRM", run.Output);
        }

        [Fact]
        public void StartAndStopCdcCheckTheirInputsFirst()
        {
            // startcdc fails on the missing -config before any install check. stopcdc has no
            // config to check, so it reaches the install check.
            var run = new ScoutCLIRun().Run("startcdc");
            Assert.Equal(22, run.ExitCode); // ErrorCode.ErrInvalidParameters: -config is required
            run.Run("stopcdc");
            Assert.Equal(20, run.ExitCode); // ErrorCode.ErrPathNotFound: the CDC tool is not installed
        }

        [Fact]
        public void StartAndStopCdcLeaveTheToolsOutputInLogsLocation()
        {
            var run = new ScoutCLIRun();
            // This folder is shared by the whole machine, not the run. created records whether the
            // test made it, so the finally block deletes only a folder the test added.
            string cdc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro/TelemetryService/CDC");
            bool created = !Directory.Exists(cdc);
            Directory.CreateDirectory(cdc);
            File.Copy(Path.Combine(ScoutCLIRun.Root, "stubs/CDC/bin/Debug/CDC.ps1"), Path.Combine(cdc, "CDC.ps1"), true);
            string config = Path.Combine(run.Machine, "cdc config.json"), logs = Path.Combine(run.Machine, "cdc logs");
            try
            {
                File.WriteAllText(config, "{\"CollectPerfmon\":false,\"CollectCDF\":false,\"CollectReceiverLogs\":false}");
                // All three Collect flags set to false leave nothing to start.
                Assert.Equal(23, run.Run($"startcdc -config \"{config}\" -p \"{logs}\"").ExitCode); // ErrInvalidConfig: no tools
                // The help's example with the config inside the -p folder: the config survives the clearing.
                string dir = Path.Combine(run.Machine, "cdc"), inside = Path.Combine(dir, "tools.json");
                Directory.CreateDirectory(dir);
                File.WriteAllText(inside, "{\"CollectPerfmon\":true,\"CollectCDF\":false,\"CollectReceiverLogs\":false}");
                run.Run($"startcdc -config {inside} -p {dir}");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.True(run.Run("stopcdc").ExitCode == 0, run.Output);
                Assert.True(File.Exists(inside));
                Assert.Contains("Perfmon stopped", File.ReadAllText(Path.Combine(dir, "Perfmon.log")));
                // Without -p the config's own LogsLocation is kept; the config's path has a space.
                File.WriteAllText(config, "{\"CollectPerfmon\":true,\"CollectCDF\":false,\"CollectReceiverLogs\":false,\"LogsLocation\":\"" + logs + "\"}");
                run.Run($"startcdc -config \"{config}\"");
                Assert.True(run.ExitCode == 0, run.Output);
                Assert.True(run.Run("stopcdc").ExitCode == 0, run.Output);
                Assert.Contains("Perfmon stopped", File.ReadAllText(Path.Combine(logs, "Perfmon.log")));
            }
            finally
            {
                if (created) Directory.Delete(cdc, true); // a tool still running ends when its state file is gone
            }
        }

        [Fact]
        public void OptionRulesOfTheVerbs()
        {
            // A missing -o and an unknown collector both give 4. The remote stoptrace without -o
            // below gives 22 instead.
            var run = new ScoutCLIRun().Run("collect");
            Assert.Equal(4, run.ExitCode); // -o is required
            run.Run("collect -o x.zip -e wmi,bogus");
            Assert.Equal(4, run.ExitCode); // unknown collector
            run.Run("stoptrace -n s -fqdn host1.example");
            Assert.Equal(22, run.ExitCode); // remote stop needs -o
            run.Run("-n a -n b");
            // A process exit status is kept as one byte, so -1 is read back as 255.
            Assert.Equal(255, run.ExitCode); // a repeated option escapes Process: Main returns -1
        }
    }
}
