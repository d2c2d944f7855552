using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Trace context: where a trace line comes from (member, file, line, filled in by the compiler)
    /// and the metadata that goes with it. Metadata is written as "key=value;key=value"; a key added
    /// without a value (such as "*Event") is written on its own.
    /// </summary>
    public sealed class TC
    {
        /// <summary>
        /// Selects the constructor that records no caller.
        /// </summary>
        public struct Empty
        {
        }

        private readonly Dictionary<string, string> m_metadata = new Dictionary<string, string>();

        public TC([CallerLineNumber] int line = 0, [CallerMemberName] string method = null, [CallerFilePath] string file = null)
        {
            Line = line;
            Method = method;
            File = file;
        }

        public TC(string tcms, [CallerLineNumber] int line = 0, [CallerMemberName] string method = null)
            : this(line, method, null)
        {
            Parse(tcms);
        }

        public TC(Empty empty, string tcms = null)
        {
            Parse(tcms);
        }

        public int Line { get; }

        public string Method { get; }

        public string File { get; }

        /// <summary>
        /// A new context for the calling member holding one key.
        /// </summary>
        public static TC Add(string key, [CallerLineNumber] int line = 0, [CallerMemberName] string method = null, [CallerFilePath] string file = null)
        {
            return new TC(line, method, file).Add(key);
        }

        public TC Add(string key)
        {
            return Add(key, string.Empty);
        }

        /// <summary>
        /// A key added again takes the new value.
        /// </summary>
        public TC Add(string key, object value)
        {
            m_metadata[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return this;
        }

        public TC Add(IDictionary<string, string> metadata)
        {
            foreach (var item in metadata)
            {
                Add(item.Key, item.Value);
            }
            return this;
        }

        public TC Add(Action<TC> add)
        {
            add(this);
            return this;
        }

        public TC Clear()
        {
            m_metadata.Clear();
            return this;
        }

        /// <summary>
        /// A copy: changing it leaves this context as it is.
        /// </summary>
        public IDictionary<string, string> ToMetadataDictionary()
        {
            return new Dictionary<string, string>(m_metadata);
        }

        public string ToMetadata()
        {
            return string.Join(";", m_metadata.Select(item => item.Value.Length == 0 ? item.Key : item.Key + "=" + item.Value));
        }

        public override string ToString()
        {
            return ToMetadata();
        }

        private void Parse(string tcms)
        {
            foreach (var item in (tcms ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var index = item.IndexOf('=');
                Add(index < 0 ? item : item.Substring(0, index), index < 0 ? string.Empty : item.Substring(index + 1));
            }
        }
    }
}
