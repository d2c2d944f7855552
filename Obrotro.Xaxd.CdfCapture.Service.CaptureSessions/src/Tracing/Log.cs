using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Tracing
{
    /// <summary>
    /// The service's own trace modules. Default goes to the private log (console or a CSV log
    /// file, as TraceProviderFactory.ProviderType says) or, after UseCdf, into the CDF capture
    /// file itself; Console prints to the console; Csv's provider is the rotating capture file
    /// (appSettings TraceProvider.Csv.BaseFilename, .TrailCount, .MaximumFileSize).
    /// </summary>
    public static class Log
    {
        public const string CdfModuleName = "CdfCaptureService";
        public static readonly string CdfModuleGuid = Rfc4122.GenerateGuidFromName(CdfModuleName).ToString();
        private const string CsvModuleName = CdfModuleName + ".Csv";
        private const string ConsoleModuleName = CdfModuleName + ".Console";
        private static TraceProvider s_privateLog;
        private static CsvProvider s_capture;

        static Log()
        {
            TraceProviderFactory.ExternalProviderLoader = CreateProvider;
            Default = new TraceModule(CdfModuleName);
            Console = new TraceModule(ConsoleModuleName);
            Csv = new TraceModule(CsvModuleName);
        }

        public static TraceModule Default { get; }

        public static TraceModule Console { get; }

        public static TraceModule Csv { get; }

        /// <summary>
        /// The folder of BaseFilename: the capture files and the private log go there.
        /// </summary>
        public static string BaseFilename
        {
            get
            {
                var setting = ConfigurationManager.AppSettings["TraceProvider.Csv.BaseFilename"];
                var exeFolder = Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Log).Assembly).Location);
                return Path.Combine(exeFolder, string.IsNullOrEmpty(setting) ? Path.Combine("Logs", CdfModuleName + ".csv") : setting);
            }
        }

        /// <summary>
        /// Default's lines become CDF records in the capture file.
        /// </summary>
        public static void UseCdf()
        {
            Default.TraceProvider = new CdfProvider();
        }

        public static void UsePrivateLog()
        {
            Default.TraceProvider = PrivateLog;
        }

        /// <summary>
        /// Returns once every queued private log line is written.
        /// </summary>
        public static void FlushPrivateLog()
        {
            (s_privateLog as QueuedTraceProvider)?.Flush();
        }

        /// <summary>
        /// Waits (up to 10 s) until the ETW session named after this process is running, so the
        /// service's own early lines are captured.
        /// </summary>
        public static void WaitForCaptureToStart()
        {
            var name = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);
            var stopwatch = Stopwatch.StartNew();
            while (!Microsoft.Diagnostics.Tracing.Session.TraceEventSession.GetActiveSessionNames().Contains(name) && stopwatch.Elapsed < TimeSpan.FromSeconds(10))
            {
                System.Threading.Thread.Sleep(50);
            }
        }

        private static TraceProvider PrivateLog
        {
            get
            {
                if (s_privateLog == null)
                {
                    s_privateLog = TraceProviderFactory.ProviderType == nameof(QueuedConsoleProvider)
                        ? (TraceProvider)new QueuedConsoleProvider(false)
                        : new QueuedCsvProvider(Path.GetDirectoryName(BaseFilename), CdfModuleName + ".Private");
                }
                return s_privateLog;
            }
        }

        private static TraceProvider CreateProvider(string providerType, string moduleName)
        {
            switch (moduleName)
            {
                case CsvModuleName:
                    int.TryParse(ConfigurationManager.AppSettings["TraceProvider.Csv.TrailCount"], out var trailCount);
                    long.TryParse(ConfigurationManager.AppSettings["TraceProvider.Csv.MaximumFileSize"], out var maximumFileSize);
                    return s_capture = CsvProvider.CreateRotating(BaseFilename, trailCount > 0 ? trailCount : 10, maximumFileSize > 0 ? maximumFileSize : 20000000);
                case ConsoleModuleName:
                    return new QueuedConsoleProvider(true);
                default:
                    return PrivateLog;
            }
        }

        /// <summary>
        /// What the service writes "to CDF": records in the current capture file, dropped while
        /// no capture file is open.
        /// </summary>
        private sealed class CdfProvider : TraceProvider
        {
            public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
            {
                s_capture?.Write(moduleName, cdfClass, tc, message);
            }
        }
    }
}
