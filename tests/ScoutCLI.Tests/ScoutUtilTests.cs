/*
 * Calls ScoutUtil's CdcUtil and the data-masking Worker directly on zips built in a private temp
 * folder, which Dispose deletes after each test because xUnit makes a new instance per test. The
 * bundle test checks the archive paths CdcUtil produces. The masking test builds a zip that holds
 * the current user, domain and machine names in three encodings, runs Worker.Mask, and reads back
 * the target zip to check that the names are gone and that bytes and byte order marks are kept.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ScoutUtil.Utils;
using ScoutUtil.Utils.DataMasking;
using ScoutUtil.Utils.DataMasking.Business;
using Xunit;

namespace ScoutCLI.Tests
{
    /// <summary>
    /// The ScoutUtil jobs behind the CLI and UI that no verb reaches: the CDC bundle and data masking.
    /// </summary>
    public class ScoutUtilTests : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance keeps tests that run in parallel apart.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scoututil-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void CdcBundleKeepsEachFilesPathBelowTheCdcFolder()
        {
            string cdc = Path.Combine(dir, "cdc"), zip = Path.Combine(dir, "bundle.zip");
            foreach (string tool in new[] { "Perfmon", "Procmon" })
            {
                Directory.CreateDirectory(Path.Combine(cdc, tool, "run1"));
                File.WriteAllText(Path.Combine(cdc, tool, "run1", "log.txt"), tool);
            }
            // Each entry is CDCLogs plus the file's path below cdc, so both tools' run1/log.txt
            // stay distinct. The entries are sorted before comparing because archive order is not
            // asserted.
            CdcUtil.ZipDirectoryToExistingFile(zip, cdc);
            using (var archive = ZipFile.OpenRead(zip))
            {
                Assert.Equal(new[] { Path.Combine("CDCLogs", "Perfmon", "run1", "log.txt"), Path.Combine("CDCLogs", "Procmon", "run1", "log.txt") },
                    archive.Entries.Select(e => e.FullName).OrderBy(n => n));
            }
        }

        [Fact]
        public void MaskingReplacesWholeNamesInTextAndEntryNamesAndKeepsEachEncoding()
        {
            string user = Environment.UserName, machine = Environment.MachineName, domain = Environment.UserDomainName;
            // word holds the user name with its first letter upper-cased inside a longer token
            // (user ann gives PSScriptAnn), so masking must replace whole names only and leave
            // word intact.
            string word = "PSScript" + char.ToUpper(user[0]) + user.Substring(1), zip = Path.Combine(dir, "bundle.zip");
            byte[] ansi = { 0x4A, 0x6F, 0x73, 0xE9, 0x0D, 0x0A }; // "José" in an ANSI code page
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // The machine name is both a folder in the entry name and part of the text,
                // covering both places masking must rewrite.
                Write(archive, machine + "/sysinfo.json", Encoding.UTF8.GetBytes($"{user} {domain}\\{machine} {word}"));
                // UTF-16LE with its FF FE preamble, to check that the rewritten entry keeps the
                // same encoding and mark.
                Write(archive, "app.reg", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes($"\"Host\"=\"{machine}\"")).ToArray());
                Write(archive, "ansi.txt", ansi);
            }
            var context = new DataContext(new Arguments { ZipFilePath = zip }, null);
            // An empty string from Mask is the expected result; the masked copy is then read from
            // context.Bundle.TargetZipPath, not from the input zip.
            Assert.Equal("", Worker.Mask(context));
            using (var archive = ZipFile.OpenRead(context.Bundle.TargetZipPath))
            {
                var sysinfo = archive.Entries.Single(e => e.Name == "sysinfo.json");
                Assert.DoesNotContain(machine, sysinfo.FullName);
                string text = Read(sysinfo, Encoding.UTF8);
                Assert.Contains(word, text);
                foreach (string name in new[] { user, domain, machine })
                {
                    // The lookarounds match a name only where no word character touches it; word
                    // is cut out first because it may contain the user name.
                    Assert.DoesNotMatch(@"(?<!\w)" + Regex.Escape(name) + @"(?!\w)", text.Replace(word, ""));
                }
                byte[] reg = Read(archive.GetEntry("app.reg"));
                Assert.Equal(new byte[] { 0xFF, 0xFE }, reg.Take(2));
                Assert.Matches("^\uFEFF\"Host\"=\"[A-Za-z]+[0-9]\"$", Encoding.Unicode.GetString(reg));
                // Bytes that are not valid UTF-8 must come back unchanged.
                Assert.Equal(ansi, Read(archive.GetEntry("ansi.txt")));
            }
        }

        private static void Write(ZipArchive archive, string name, byte[] content)
        {
            // The entry stream is disposed before the archive is, which completes the entry's
            // data.
            using (var stream = archive.CreateEntry(name).Open()) stream.Write(content, 0, content.Length);
        }

        private static byte[] Read(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open())
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Decodes without detecting a byte order mark; any preamble stays in the string as U+FEFF.
        /// </summary>
        private static string Read(ZipArchiveEntry entry, Encoding encoding) => encoding.GetString(Read(entry));
    }
}
