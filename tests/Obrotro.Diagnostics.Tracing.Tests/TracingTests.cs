/*
 * Checks message formatting in TraceModule by giving it ListProvider, which records
 * "Class|Message" for each line it is asked to write. The tests cover when format arguments get
 * applied, entry and exit lines, the four ways a performance line can name its elapsed time, how
 * TC metadata strings parse and rebuild, the CSV provider's file name and quoting, and
 * TraceProviderFactory's use of an external loader. The factory test sets static settings and
 * always resets them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace Obrotro.Diagnostics.Tracing.Tests
{
    public class TracingTests
    {
        /// <summary>
        /// Keeps "Class|Message" of each line.
        /// </summary>
        private sealed class ListProvider : TraceProvider
        {
            public readonly List<string> Lines = new List<string>();

            public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
            {
                Lines.Add(ClassName(cdfClass) + "|" + message);
            }
        }

        /// <summary>
        /// Each test gets a new module and provider, so lines from one test never show up in
        /// another.
        /// </summary>
        private static TraceModule Module(out ListProvider provider)
        {
            provider = new ListProvider();
            return new TraceModule("Test") { TraceProvider = provider };
        }

        /// <summary>
        /// A message without arguments must pass through with its braces untouched; only a call
        /// that has arguments is formatted.
        /// </summary>
        [Fact]
        public void FormatIsAppliedOnlyWhenArgumentsFollow()
        {
            var module = Module(out var provider);
            module.TraceError(new TC(), "System.Exception: {not a placeholder}");
            module.TraceInformation("x={0:0.00}", 1.5);
            // The entry and exit lines are Verbose, carry the formatted text, and surround
            // whatever is traced inside the using block; the TC metadata does not appear in the
            // message.
            using (module.TraceEntryExit(new TC("HostId=h"), "Op - [{0}]", "c1"))
            {
                module.TraceVerbose("inside");
            }
            Assert.Equal(new[] { "Error|System.Exception: {not a placeholder}", "Information|x=1.50", "Verbose|Entry: Op - [c1]", "Verbose|inside", "Verbose|Exit: Op - [c1]" }, provider.Lines);
        }

        /// <summary>
        /// All four forms produce one Information line in which the placeholder or callback result
        /// becomes the elapsed time printed as hh:mm:ss with a fraction.
        /// </summary>
        [Fact]
        public void PerformanceLineGetsTheElapsedTimeInEachCallersForm()
        {
            var module = Module(out var provider);
            using (module.TracePerformance(new TC(), "Flush - Took: {Elapsed}")) { }
            using (module.TracePerformance(new TC(), "Rotate - Took: {{Elapsed}}")) { }
            // With format arguments present, Elapsed is written with doubled braces, so formatting
            // with a.csv leaves a single {Elapsed} to be filled in afterwards.
            using (module.TracePerformance("Archive - \"{0}\" Took: {{Elapsed}}", "a.csv")) { }
            using (module.TracePerformance("Refresh", stopwatch => "Refresh - Took: " + stopwatch.Elapsed)) { }
            Assert.Equal(4, provider.Lines.Count);
            Assert.Matches(@"^Information\|Flush - Took: \d\d:\d\d:\d\d\.\d+$", provider.Lines[0]);
            Assert.Matches(@"^Information\|Rotate - Took: \d\d:\d\d:\d\d\.\d+$", provider.Lines[1]);
            Assert.Matches(@"^Information\|Archive - ""a\.csv"" Took: \d\d:\d\d:\d\d\.\d+$", provider.Lines[2]);
            Assert.Matches(@"^Information\|Refresh - Took: \d\d:\d\d:\d\d\.\d+$", provider.Lines[3]);
        }

        [Fact]
        public void MetadataStringRoundTrips()
        {
            // Entries are split on semicolons; *Event has no value, and b=x=y keeps x=y as its
            // value because only the first equals sign splits.
            var tc = new TC(default, "a=1;*Event;b=x=y");
            var metadata = tc.ToMetadataDictionary();
            metadata["HostId"] = "h1";
            // Rebuilding from the dictionary must keep the original order and add HostId at the
            // end.
            Assert.Equal("a=1;*Event;b=x=y;HostId=h1", tc.Clear().Add(metadata).ToMetadata());
            // The static Add begins a new TC, the lambda form adds entries through the same chain,
            // and the integer 5 is written as text.
            Assert.Equal("*Event;Guid=G;Total=5", TC.Add("*Event").Add("Guid", "G").Add(t => t.Add("Total", 5)).ToString());
        }

        /// <summary>
        /// The daily file name carries the current day, and the line ends with module, class,
        /// member(file:line) using just the file name, the metadata, and the message quoted with
        /// its inner quotes doubled.
        /// </summary>
        [Fact]
        public void CsvProviderQuotesFieldsInADailyFile()
        {
            var directory = Path.Combine(Path.GetTempPath(), "TracingTests-" + Guid.NewGuid().ToString("N"));
            var provider = (CsvProvider)CsvProvider.Create("trace", directory, dailyLog: true);
            new TraceModule("Csv") { TraceProvider = provider }.TraceError(new TC(7, "Run", @"C:\src\Job.cs").Add("k", "v"), "a, \"b\"");
            Assert.Equal(Path.Combine(directory, "trace." + DateTime.Now.ToString("yyyy-MM-dd") + ".csv"), provider.FilePathName);
            Assert.EndsWith(",Csv,Error,Run(Job.cs:7),k=v,\"a, \"\"b\"\"\"" + Environment.NewLine, File.ReadAllText(provider.FilePathName));
            Directory.Delete(directory, true);
        }

        /// <summary>
        /// The loader is asked once per module with "type/module"; a null answer must make the
        /// factory fall back to some other, non-null provider.
        /// </summary>
        [Fact]
        public void FactoryAsksTheLoaderAndFallsBackWhenItGivesNull()
        {
            var provider = new ListProvider();
            var asked = new List<string>();
            TraceProviderFactory.ProviderType = "QueuedCsvProvider";
            TraceProviderFactory.ExternalProviderLoader = (providerType, moduleName) =>
            {
                asked.Add(providerType + "/" + moduleName);
                return moduleName == "Mine" ? provider : null;
            };
            try
            {
                new TraceModule("Mine").TraceWarning("w");
                var other = new TraceModule("Other");
                Assert.NotNull(other.TraceProvider);
                Assert.NotSame(provider, other.TraceProvider);
                Assert.Equal(new[] { "Warning|w" }, provider.Lines);
                Assert.Equal(new[] { "QueuedCsvProvider/Mine", "QueuedCsvProvider/Other" }, asked);
            }
            finally
            {
                // ProviderType and ExternalProviderLoader are static, so they are reset even when
                // an assertion fails, keeping other tests on the default factory.
                TraceProviderFactory.ExternalProviderLoader = null;
                TraceProviderFactory.ProviderType = null;
            }
        }
    }
}
