using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// Where a module's trace lines go.
    /// </summary>
    public abstract class TraceProvider : IDisposable
    {
        protected static readonly int ProcessId = Process.GetCurrentProcess().Id;

        public abstract void Write(string moduleName, CdfClass cdfClass, TC tc, string message);

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// Example: "2024-05-01 10:00:00.123 [4242:7] GpUtilities Verbose
        /// LookupOrgUnit(NonUiProxies.cs:125) [key=value] Entry: Sales".
        /// </summary>
        protected virtual string FormatLine(DateTime time, string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            var metadata = tc?.ToMetadata();
            return string.Join(" ", new[]
            {
                time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                $"[{ProcessId}:{Thread.CurrentThread.ManagedThreadId}]",
                moduleName,
                ClassName(cdfClass),
                Caller(tc),
                string.IsNullOrEmpty(metadata) ? null : "[" + metadata + "]",
                message
            }.Where(part => !string.IsNullOrEmpty(part)));
        }

        /// <summary>
        /// Error and E share a value, so the name is not left to Enum.ToString.
        /// </summary>
        protected static string ClassName(CdfClass cdfClass)
        {
            return cdfClass == CdfClass.Error ? nameof(CdfClass.Error) : cdfClass.ToString();
        }

        /// <summary>
        /// "Method(File:Line)" with the file name only, or "Method(Line)" when the context has no
        /// file; empty when it names no member.
        /// </summary>
        protected static string Caller(TC tc)
        {
            if (tc?.Method == null)
            {
                return string.Empty;
            }
            var file = tc.File?.Substring(tc.File.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return file == null ? $"{tc.Method}({tc.Line})" : $"{tc.Method}({file}:{tc.Line})";
        }
    }

    /// <summary>
    /// Chooses a module's provider the first time the module traces.
    /// </summary>
    public static class TraceProviderFactory
    {
        private static readonly TraceProvider s_defaultProvider = new SystemTraceProvider();

        /// <summary>
        /// Called with (ProviderType, module name); when it is not set or gives null, lines go to
        /// System.Diagnostics.Trace.
        /// </summary>
        public static Func<string, string, TraceProvider> ExternalProviderLoader { get; set; }

        /// <summary>
        /// The provider type asked for, passed on to ExternalProviderLoader.
        /// </summary>
        public static string ProviderType { get; set; }

        internal static TraceProvider CreateProvider(string moduleName)
        {
            return ExternalProviderLoader?.Invoke(ProviderType, moduleName) ?? s_defaultProvider;
        }

        /// <summary>
        /// Writes each line to the System.Diagnostics.Trace listeners (app.config, or under Mono
        /// the MONO_TRACE_LISTENER variable, e.g. Console.Error, decides where they show).
        /// </summary>
        private sealed class SystemTraceProvider : TraceProvider
        {
            public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
            {
                Trace.WriteLine(FormatLine(DateTime.Now, moduleName, cdfClass, tc, message));
            }
        }
    }

    /// <summary>
    /// Appends each line to a text file in directory: fileName.log, or fileName.yyyy-MM-dd.log with
    /// a daily log.
    /// </summary>
    public class LogFileProvider : TraceProvider
    {
        private readonly object m_lock = new object();
        private readonly string m_directory;
        private readonly string m_fileName;
        private readonly bool m_dailyLog;
        private readonly string m_extension;

        protected LogFileProvider(string fileName, string directory, bool dailyLog, string extension)
        {
            m_fileName = fileName;
            m_directory = directory;
            m_dailyLog = dailyLog;
            m_extension = extension;
            Directory.CreateDirectory(directory);
        }

        public static TraceProvider Create(string fileName, string directory, bool dailyLog)
        {
            return new LogFileProvider(fileName, directory, dailyLog, ".log");
        }

        /// <summary>
        /// The file that lines written now go to.
        /// </summary>
        public string FilePathName => GetFilePathName(DateTime.Now);

        public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            var time = DateTime.Now;
            var line = FormatLine(time, moduleName, cdfClass, tc, message) + Environment.NewLine;
            lock (m_lock)
            {
                File.AppendAllText(GetFilePathName(time), line);
            }
        }

        private string GetFilePathName(DateTime time)
        {
            var date = m_dailyLog ? time.ToString(".yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
            return Path.Combine(m_directory, m_fileName + date + m_extension);
        }
    }

    /// <summary>
    /// A log file of comma-separated fields: time, process id, thread id, module, class, caller,
    /// metadata, message. Fields holding a comma, quote or line break are quoted.
    /// </summary>
    public partial class CsvProvider : LogFileProvider
    {
        protected CsvProvider(string fileName, string directory, bool dailyLog)
            : base(fileName, directory, dailyLog, ".csv")
        {
        }

        public static new TraceProvider Create(string fileName, string directory, bool dailyLog)
        {
            return new CsvProvider(fileName, directory, dailyLog);
        }

        protected override string FormatLine(DateTime time, string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            return string.Join(",", new[]
            {
                time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                ProcessId.ToString(CultureInfo.InvariantCulture),
                Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture),
                moduleName,
                ClassName(cdfClass),
                Caller(tc),
                tc?.ToMetadata(),
                message
            }.Select(Quote));
        }

        private static string Quote(string field)
        {
            field = field ?? string.Empty;
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
