/*
 * Checks the rotating CSV capture file and the sorting handler. The rotation tests drive
 * CsvProvider.CreateRotating with records and use its ArchiveFile and CloseAndReopen hooks to move
 * files, then look at which files are left in a per-test temp folder. The sorting test feeds
 * records out of time order through CdfTraceRecordSortingHandler into a list sink and checks both
 * the order and the trace numbers that reach it. Record builds a record whose time differs only in
 * its seconds.
 */
using System;
using System.IO;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// The capture file's rotation and the sorting heap's order and numbering.
    /// </summary>
    public class RecordRuleTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "cdf-rules-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The second argument sets the record's seconds, which is the only thing the sorting test
        /// orders by.
        /// </summary>
        private static CdfTraceRecord Record(string message, int second) =>
            new CdfTraceRecord(0, new DateTime(2024, 5, 1, 10, 0, second), CdfTimeSource.TraceStart, 1, 1, 0, "M", CdfClass.Information, 0, message, null, null, 0, null);

        /// <summary>
        /// Twenty records of 50-character messages give ten archives, one for every two records,
        /// and with a trail count of 2 the two newest archives, 09 and 10, must be among the three
        /// files left.
        /// </summary>
        [Fact]
        public void FullFile_IsArchived_AndOnlyTrailCountArchivesAreKept()
        {
            var archived = 0;
            using (var csv = CsvProvider.CreateRotating(Path.Combine(_folder, "cap.csv"), 2, 200))
            {
                // The handler renames the full file to a name with a two-digit count, 01 to 10, so
                // the archives sort by name in the order they were made.
                csv.ArchiveFile += (s, e) =>
                {
                    archived++;
                    File.Move(csv.FilePathName, Path.Combine(_folder, $"cap.2024-05-01.10.00.{archived:00}.csv"));
                };
                for (int i = 0; i < 20; i++)
                    csv.OnHandleRecord(Record(new string('x', 50), i));
                Assert.Equal(10, archived);
            }
            var files = Directory.GetFiles(_folder, "cap.*.csv").Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(3, files.Length);
            Assert.Contains("cap.2024-05-01.10.00.09.csv", files);
            Assert.Contains("cap.2024-05-01.10.00.10.csv", files);
        }

        /// <summary>
        /// The callback's result decides what happens: true keeps writing to the same file, while
        /// false after moving the file away makes the provider open a new one.
        /// </summary>
        [Fact]
        public void CloseAndReopen_KeepsTheFileOnTrue_StartsANewOneWhenMovedAway()
        {
            using (var csv = CsvProvider.CreateRotating(Path.Combine(_folder, "cap.csv"), 5, 1000000))
            {
                var first = csv.FilePathName;
                csv.CloseAndReopen(() => true);
                csv.OnHandleRecord(Record("after flush", 1));
                Assert.Equal(first, csv.FilePathName);
                csv.CloseAndReopen(() =>
                {
                    // A record written after the first reopen must end up in the moved file, which
                    // shows the first reopen kept the same file.
                    File.Move(first, Path.ChangeExtension(first, ".!---ROTATE---!.csv"));
                    return false;
                });
                Assert.NotEqual(first, csv.FilePathName);
                Assert.Contains("after flush", File.ReadAllText(Path.ChangeExtension(first, ".!---ROTATE---!.csv")));
            }
        }

        /// <summary>
        /// Three records arrive as c, a, b; once all three are held the earliest, a, goes to the
        /// sink.
        /// </summary>
        [Fact]
        public void SortingHandler_PassesRecordsInTimeOrder_NumbersThem_AndFlushRestarts()
        {
            var sink = new Sink();
            var sorter = new CdfTraceRecordSortingHandler(sink, 2, 1);
            sorter.OnHandleRecord(Record("c", 3));
            sorter.OnHandleRecord(Record("a", 1));
            sorter.OnHandleRecord(Record("b", 2));
            Assert.Equal(new[] { "a" }, sink.Messages());
            // Flush passes b and c in time order and returns the next number: three records
            // numbered from 1 give 4.
            Assert.Equal(4, sorter.Flush(1));
            Assert.Equal(new[] { "a:1", "b:2", "c:3" }, sink.Records.Select(r => r.Message + ":" + r.TraceNumber));
            sorter.OnHandleRecord(Record("d", 0));
            // After that flush numbering restarts from the argument 1, so d is numbered 1 and the
            // next number is 2.
            Assert.Equal(2, sorter.Flush(1));
            Assert.Equal(1, sink.Records.Last().TraceNumber);
        }

        public void Dispose()
        {
            // Cleanup is best effort: an IOException from a file still held open must not fail the
            // test.
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Collects every record it gets, in arrival order, so assertions can see both the order
        /// and each record's TraceNumber.
        /// </summary>
        private sealed class Sink : ICdfCaptureTraceRecordHandler
        {
            public readonly System.Collections.Generic.List<ICdfTraceRecord> Records = new System.Collections.Generic.List<ICdfTraceRecord>();

            public void OnHandleRecord(ICdfTraceRecord record) => Records.Add(record);

            public string[] Messages() => Records.Select(r => r.Message).ToArray();
        }
    }
}
