// Stand-in for the CDF ETW controller (Obrotro.Diagnostics.Tracing.CdfCapture), which starts,
// flushes and stops Windows ETW sessions; ETW does not exist here. Sessions live in this
// process: Start opens the first log file of a NewFile session ("<base>-1.etl", empty, since no
// ETW events reach it), Enable/DisableModule keep the set of enabled module GUIDs, Flush and
// SetFlushInterval act on the session of that name, if any. The trace modules "from the
// registry" are the values under HKLM\SOFTWARE\Obrotro\CDF\Modules (name = module, data = GUID).
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Obrotro.Diagnostics.Tracing
{
    public enum CdfCaptureFileMode
    {
        Sequential,
        Circular,
        NewFile,
    }

    public sealed class CdfCaptureOptions
    {
        public string LogFileName { get; set; }

        public CdfCaptureFileMode FileMode { get; set; }

        public int MaximumFileSize { get; set; }

        public int FlushTimer { get; set; }
    }

    public sealed class CdfCapture : IDisposable
    {
        private static readonly Dictionary<string, CdfCapture> s_sessions = new Dictionary<string, CdfCapture>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<Guid> _modules = new HashSet<Guid>();

        private CdfCapture(string name, CdfCaptureOptions options)
        {
            Name = name;
            Options = options;
        }

        public string Name { get; }

        public CdfCaptureOptions Options { get; }

        public int FlushInterval { get; private set; }

        public IEnumerable<Guid> EnabledModules => _modules;

        public static CdfCapture TryGetSession(string name)
        {
            lock (s_sessions)
            {
                return s_sessions.TryGetValue(name, out var capture) ? capture : null;
            }
        }

        public static CdfCapture Start(string name, CdfCaptureOptions options)
        {
            var capture = new CdfCapture(name, options) { FlushInterval = options.FlushTimer };
            if (options.LogFileName != null)
            {
                var file = options.FileMode == CdfCaptureFileMode.NewFile
                    ? Path.Combine(Path.GetDirectoryName(options.LogFileName), Path.GetFileNameWithoutExtension(options.LogFileName) + "-1" + Path.GetExtension(options.LogFileName))
                    : options.LogFileName;
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, new byte[0]);
            }
            lock (s_sessions)
            {
                s_sessions[name] = capture;
            }
            return capture;
        }

        public static void Flush(string sessionName)
        {
            TryGetSession(sessionName)?.Flush();
        }

        public static void SetFlushInterval(string sessionName, int seconds)
        {
            var capture = TryGetSession(sessionName);
            if (capture != null)
            {
                capture.FlushInterval = seconds;
            }
        }

        public static IDictionary<string, string> GetAllTraceModulesFromRegistry()
        {
            var modules = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\CDF\Modules"))
            {
                foreach (var name in key?.GetValueNames() ?? new string[0])
                {
                    modules[name] = key.GetValue(name) as string;
                }
            }
            return modules;
        }

        public void Flush()
        {
        }

        public void EnableModule(int cdfClass, int level, Guid guid)
        {
            _modules.Add(guid);
        }

        public void DisableModule(Guid guid)
        {
            _modules.Remove(guid);
        }

        public void Stop()
        {
            lock (s_sessions)
            {
                if (TryGetSession(Name) == this)
                {
                    s_sessions.Remove(Name);
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
