using System;
using System.IO;

namespace Telemetry
{
    /// <summary>
    /// Reads "key=value" lines of an INI file by [section]; lines starting with the comment text
    /// are skipped. Section and key names are matched without regard to case.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;
        private readonly string _commentChar;

        public IniFile(string path, string commentChar)
        {
            _path = path;
            _commentChar = commentChar;
        }

        public string GetValue(string section, string key, string @default)
        {
            string currentSection = null;
            foreach (var rawLine in File.ReadAllLines(_path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(_commentChar))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var index = line.IndexOf('=');
                if (index > 0 && string.Equals(currentSection, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, index).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(index + 1).Trim();
                }
            }
            return @default;
        }
    }
}
