/*
 * Tests Telemetry's Packager and its helpers in process: collector switches parsed from a Collect
 * JSON, input-path conflicts, archive entry names, header contents, and how failures land in
 * CollectionJournal under named sections. ComposedPackager runs MEF composition over the Telemetry
 * assembly so the Packager's imports are filled before use, and ManualContext gives a Diagnostic
 * context with Reason Manual. Two tests reach private members by reflection, and one points
 * ProgramData at a temp folder, restoring it in finally.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Telemetry;
using Telemetry.Collection;
using Telemetry.Journal;
using Xunit;

namespace Telemetry.Tests
{
    public class PackagerTests
    {
        private static Packager ComposedPackager()
        {
            var packager = new Packager();
            // ComposeParts fills the Packager's imports from the exports in its own assembly; the
            // conflict and header tests use this composed instance.
            new CompositionContainer(new AssemblyCatalog(typeof(Packager).Assembly)).ComposeParts(packager);
            return packager;
        }

        private static PackageContext ManualContext()
        {
            var context = new PackageContext { CollectType = CollectTypeEnum.Diagnostic };
            // Reason is stored through the context indexer, and the header test reads it back as
            // the header's Reason.
            context["Reason"] = "Manual";
            return context;
        }

        [Fact]
        public void CollectJsonWithoutSitedataDisablesItAndKeepsTraceOn()
        {
            // The -Collect JSON that ScoutUtil's CollectCommand builds has no sitedata section.
            var context = ManualContext();
            // Only three collectors are named. sitedata, which is absent, still reads as disabled,
            // while trace, also absent, stays enabled.
            context["Collect"] = "{\"wmi\":{\"enabled\":false},\"process\":{\"enabled\":true},\"msi\":{\"enabled\":true}}";

            Assert.False(CollectorParameterParser.IsCollectorEnabled("sitedata", context));
            Assert.False(CollectorParameterParser.IsCollectorEnabled("wmi", context));
            Assert.True(CollectorParameterParser.IsCollectorEnabled("process", context));
            Assert.True(CollectorParameterParser.IsCollectorEnabled("trace", context));
        }

        [Fact]
        public void InputFileNamedLikeAnEntryIsAConflict()
        {
            var packager = ComposedPackager();
            var context = ManualContext();

            context.InputPaths = new[] { "/traces/session.etl" };
            // session.etl matches no package entry and passes. Process.json carries a collector
            // entry's name, so the next check throws InputPathConflictException.
            packager.CheckFileConflict(context);

            context.InputPaths = new[] { "/traces/Process.json" };
            Assert.Throws<InputPathConflictException>(() => packager.CheckFileConflict(context));
        }

        [Fact]
        public void EntryNamesUseForwardSlashes()
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen true keeps the MemoryStream usable after this archive is disposed, and
                // disposing writes the central directory the reading archive needs.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    // A backslash path goes in, and the stored FullName must use forward slashes.
                    new PackageArchiveWriter(zip).WritePackage(@"crash_dumps\CDF\a.dmp", "dump");
                }
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Read))
                {
                    Assert.Equal("crash_dumps/CDF/a.dmp", zip.Entries.Single().FullName);
                }
            }
        }

        [Fact]
        public void HeaderHoldsEnvironmentAndReasonAndJournalsFailingProviders()
        {
            var packager = ComposedPackager();
            var context = ManualContext();

            packager.CollectHeader(context);

            Assert.Equal(System.Net.Dns.GetHostName(), context.Header["Environment.MachineName"]);
            Assert.Equal("Manual", context.Header["Reason"]);
            // Here no provider's role is present (no msi.dll), so none adds XD.Role; each failure is journaled.
            Assert.False(context.Header.ContainsKey("XD.Role"));
            // Journal entries are keyed by section, here Header, and a message names the collector
            // that failed.
            Assert.Contains(context.Journal["Header"], m => m.Contains("XenDesktopVdaCollector"));
        }

        [Fact]
        public void CrashDumpFailureIsJournaledUnderCrashDumps()
        {
            var programData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "crash-" + Guid.NewGuid().ToString("N"))).FullName;
            // One dump file sits under the CDF folder of a temp ProgramData, which the collector
            // searches once the variable points here.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(programData, "Obrotro", "CDF")).FullName, "a.dmp"), "dump");
            var saved = Environment.GetEnvironmentVariable("ProgramData");
            var context = ManualContext();
            var zip = new ZipArchive(new MemoryStream(), ZipArchiveMode.Create);
            // Disposing at once leaves a closed archive, so the collector's write throws
            // ObjectDisposedException.
            zip.Dispose();
            try
            {
                // The archive is already closed, so writing the dump fails.
                Environment.SetEnvironmentVariable("ProgramData", programData);
                new CrashReportCollector().Collect(new PackageArchiveWriter(zip), context);
            }
            finally
            {
                // Restoring the variable in finally keeps the temp ProgramData from leaking into
                // other tests.
                Environment.SetEnvironmentVariable("ProgramData", saved);
                Directory.Delete(programData, true);
            }
            // The collector catches the exception and journals it under Crash dumps, with the
            // exception type in the text.
            Assert.Contains(context.Journal["Crash dumps"], m => m.Contains("An exception occurred while collecting crash dumps: System.ObjectDisposedException"));
        }

        [Fact]
        public void SfbCollectorFindsLogsUnderAppDataLocal()
        {
            // A profile laid out as on Windows: Lync logs and the Temp folder under AppData\Local. The profile
            // lookup needs WMI, so the profile is given to the collector's list directly.
            var profile = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sfb-" + Guid.NewGuid().ToString("N"))).FullName;
            var tracing = Directory.CreateDirectory(Path.Combine(profile, "AppData/Local/Microsoft/Office/16.0/Lync/Tracing")).FullName;
            File.WriteAllText(Path.Combine(tracing, "a.UccApilog"), "log");
            Directory.CreateDirectory(Path.Combine(profile, "AppData/Local/Temp"));
            // A second profile has no Temp folder; it is passed over and the run goes on.
            var noTemp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sfb-" + Guid.NewGuid().ToString("N"))).FullName;
            var collector = new LyncRtopLogCollector();
            var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
            try
            {
                ((System.Collections.Generic.List<string>)typeof(LyncRtopLogCollector).GetField("_targetUserProfiles", flags).GetValue(collector)).AddRange(new[] { profile, noTemp });
                typeof(LyncRtopLogCollector).GetMethod("InitLyncLogList", flags).Invoke(collector, null);
                // The noTemp profile has no Temp folder; an exception here would come back wrapped
                // in TargetInvocationException and fail the test.
                typeof(LyncRtopLogCollector).GetMethod("InitRtopLogList", flags).Invoke(collector, null);

                var lyncLogs = (System.Collections.Generic.List<string>)typeof(LyncRtopLogCollector).GetField("_lyncLogList", flags).GetValue(collector);
                // Only the one log in the first profile's tracing folder is found.
                Assert.Equal("a.UccApilog", Path.GetFileName(lyncLogs.Single()));
            }
            finally
            {
                Directory.Delete(profile, true);
                Directory.Delete(noTemp, true);
            }
        }

        [Fact]
        public void JournalKeepsExceptionTextWithBraces()
        {
            var journal = new CollectionJournal();
            // The braces in the message are not placeholders; the stored text must end with them
            // unchanged, so treating the message as a format string would fail this test.
            journal.AddMessage("Packager", "Error occurred while collecting data for wmi. Unexpected '{' in {0x1F}");
            Assert.EndsWith("Unexpected '{' in {0x1F}", journal["Packager"].Single());
        }
    }
}
