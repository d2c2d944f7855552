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
            new CompositionContainer(new AssemblyCatalog(typeof(Packager).Assembly)).ComposeParts(packager);
            return packager;
        }

        private static PackageContext ManualContext()
        {
            var context = new PackageContext { CollectType = CollectTypeEnum.Diagnostic };
            context["Reason"] = "Manual";
            return context;
        }

        [Fact]
        public void CollectJsonWithoutSitedataDisablesItAndKeepsTraceOn()
        {
            // The -Collect JSON that 011 CollectCommand builds has no sitedata section.
            var context = ManualContext();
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
            packager.CheckFileConflict(context);

            context.InputPaths = new[] { "/traces/Process.json" };
            Assert.Throws<InputPathConflictException>(() => packager.CheckFileConflict(context));
        }

        [Fact]
        public void EntryNamesUseForwardSlashes()
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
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
            Assert.Contains(context.Journal["Header"], m => m.Contains("XenDesktopVdaCollector"));
        }

        [Fact]
        public void JournalKeepsExceptionTextWithBraces()
        {
            var journal = new CollectionJournal();
            journal.AddMessage("Packager", "Error occurred while collecting data for wmi. Unexpected '{' in {0x1F}");
            Assert.EndsWith("Unexpected '{' in {0x1F}", journal["Packager"].Single());
        }
    }
}
