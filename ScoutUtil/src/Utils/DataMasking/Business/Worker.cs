/*
 * Produces a masked copy of a zipped bundle. Mask first maps the current user, domain and machine
 * names to numbered tokens, ignoring case, and compiles them into one whole-word regex. It then
 * streams every entry of the source zip into a new zip, rewriting entry names and text content
 * through that regex. Decode returns each text entry's string together with the encoding to write
 * it back in. DataContext carries the arguments in, a per-entry progress callback, and the
 * resulting bundle paths out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ScoutUtil.Utils.DataMasking.Replacers;

namespace ScoutUtil.Utils.DataMasking.Business
{
    public class DataContext
    {
        public Arguments Arguments { get; }
        /// <summary>
        /// Invoked once per copied entry, so a caller can count entries to show progress.
        /// </summary>
        public Action Progress { get; }
        public ScoutBundle Bundle { get; set; }

        public DataContext(Arguments arguments, Action progress)
        {
            Arguments = arguments;
            Progress = progress;
        }
    }

    public static class Worker
    {
        /// <summary>
        /// Matched against the lowercased extension of the entry name; entries with any other
        /// extension are copied byte for byte.
        /// </summary>
        private static readonly string[] TextExtensions = { ".txt", ".log", ".xml", ".json", ".csv", ".ini", ".config", ".html", ".reg" };

        /// <summary>
        /// Copies the bundle zip to &lt;name&gt;.masked.zip, replacing in its entry names and text entries each
        /// value of the chosen kinds, as a whole word, with a token (Username1, Domain1, Server1, ...), and
        /// writes the mapping table csv. A text entry is rewritten, in its own encoding, only when it holds a match.
        /// Returns "" on success, else the error text.
        /// </summary>
        public static string Mask(DataContext context)
        {
            try
            {
                string source = context.Arguments.ZipFilePath;
                var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var type in context.Arguments.Replacers)
                {
                    // Kinds other than these three map to null and are skipped, as are empty
                    // values.
                    string value = type == ReplacerTypes.UserNameReplacer ? Environment.UserName
                        : type == ReplacerTypes.DomainReplacer ? Environment.UserDomainName
                        : type == ReplacerTypes.ServerReplacer ? Environment.MachineName : null;
                    // The map ignores case, so when two kinds yield the same value, such as a
                    // machine named like its domain, only the first kind's token is kept.
                    if (!string.IsNullOrEmpty(value) && !values.ContainsKey(value))
                    {
                        // The number is the current map size plus one and is shared across kinds:
                        // user, then domain, then server gives UserName1, Domain2, Server3. If the
                        // domain were skipped as a duplicate, the server would get Server2.
                        values[value] = type.ToString().Replace("Replacer", "") + (values.Count + 1);
                    }
                }
                // ChangeExtension replaces only the last extension, so bundle.zip becomes
                // bundle.masked.zip and bundle.masked.csv beside it.
                var bundle = new ScoutBundle
                {
                    TargetZipPath = Path.ChangeExtension(source, ".masked.zip"),
                    MappingTableCsvPath = Path.ChangeExtension(source, ".masked.csv"),
                };
                // Longer values come first so the alternation prefers them: with WS01 and
                // WS01-LAB, the text WS01-LAB becomes one token rather than WS01's token followed
                // by -LAB. The lookarounds reject a match inside a longer word, so WS010 stays
                // unchanged. Regex.Escape keeps characters such as a dot or backslash literal.
                var pattern = values.Count == 0 ? null : new Regex(@"(?<!\w)(?:" + string.Join("|", values.Keys.OrderByDescending(k => k.Length).Select(Regex.Escape)) + @")(?!\w)", RegexOptions.IgnoreCase);
                // Create mode fails if the file already exists, so any earlier output is removed
                // first; File.Delete does not fail when the file is missing.
                File.Delete(bundle.TargetZipPath);
                using (var input = System.IO.Compression.ZipFile.OpenRead(source))
                using (var output = System.IO.Compression.ZipFile.Open(bundle.TargetZipPath, ZipArchiveMode.Create))
                {
                    foreach (var entry in input.Entries)
                    {
                        // The matched text may differ in case from the key, but the dictionary
                        // ignores case, so the lookup always finds a token.
                        var target = output.CreateEntry(pattern == null ? entry.FullName : pattern.Replace(entry.FullName, m => values[m.Value]));
                        using (var from = entry.Open())
                        using (var to = target.Open())
                        {
                            if (pattern != null && TextExtensions.Contains(Path.GetExtension(entry.Name).ToLowerInvariant()))
                            {
                                var bytes = new MemoryStream();
                                from.CopyTo(bytes);
                                Encoding encoding;
                                string text = Decode(bytes.ToArray(), out encoding);
                                // Entries without a match keep their original bytes. Matched
                                // entries are written as the encoding's preamble, which is empty
                                // when no byte order mark was found, followed by the re-encoded
                                // text.
                                byte[] masked = pattern.IsMatch(text) ? encoding.GetPreamble().Concat(encoding.GetBytes(pattern.Replace(text, m => values[m.Value]))).ToArray() : bytes.ToArray();
                                to.Write(masked, 0, masked.Length);
                            }
                            else
                            {
                                from.CopyTo(to);
                            }
                        }
                        context.Progress?.Invoke();
                    }
                }
                // With nothing to mask, the table holds only its header line.
                File.WriteAllLines(bundle.MappingTableCsvPath, new[] { "Original,Masked" }.Concat(values.Select(v => v.Key + "," + v.Value)));
                context.Bundle = bundle;
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any failure returns its message and leaves context.Bundle unset; a partly
                // written zip is left in place.
                return ex.Message;
            }
        }

        /// <summary>
        /// Reads text by its byte order mark, else as UTF-8 when the bytes are valid UTF-8, else as ANSI.
        /// </summary>
        private static string Decode(byte[] bytes, out Encoding encoding)
        {
            // The strict decoder throws on invalid bytes instead of substituting them, which is
            // what sends non-UTF-8 content to the fallback branch. The final true lets a byte
            // order mark choose the encoding first.
            using (var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, true), true))
            {
                try
                {
                    string text = reader.ReadToEnd();
                    // This is the BOM's encoding when one was found; otherwise it is the strict
                    // UTF-8 decoder passed in, whose preamble is empty, so text without a BOM is
                    // written back without one.
                    encoding = reader.CurrentEncoding;
                    return text;
                }
                catch (DecoderFallbackException)
                {
                    // The whole byte array is decoded again with Encoding.Default, and that same
                    // encoding is returned for writing the masked text back.
                    encoding = Encoding.Default;
                    return encoding.GetString(bytes);
                }
            }
        }
    }
}
