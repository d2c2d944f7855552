using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// A private copy of CdfCaptureService's bin/Debug (so each test has its own config, Logs folder and
    /// replay file) and the ways its start commands are run.
    /// </summary>
    internal sealed class ServiceFolder : IDisposable
    {
        public ServiceFolder()
        {
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../Obrotro.Xaxd.CdfCapture.Service/bin/Debug"));
            Folder = Path.Combine(Path.GetTempPath(), "cdf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (var file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            File.WriteAllText(Events, string.Empty);
            SetAppSetting("TraceEvent.ReplayFile", Events);
        }

        public string Folder { get; }

        public string Events => Path.Combine(Folder, "events.jsonl");

        public string Logs => Path.Combine(Folder, "Logs");

        public void SetAppSetting(string key, string value)
        {
            var path = Path.Combine(Folder, "CdfCaptureService.exe.config");
            var config = XDocument.Load(path);
            var settings = config.Root.Element("appSettings");
            settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
            settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            config.Save(path);
        }

        /// <summary>
        /// Sets values in the service's own file-backed registry (MONO_REGISTRY_PATH of its runs),
        /// in Mono's layout: a lower-case folder per key under LocalMachine, its values in values.xml.
        /// Each value is (name, type, data): type "string" or "bytearray" (data in base64).
        /// </summary>
        public void SetRegistryValues(string key, params string[][] values)
        {
            var folder = Path.Combine(Folder, "registry", "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            new XElement("values", values.Select(v => new XElement("value", new XAttribute("name", v[0]), new XAttribute("type", v[1]), v[2])))
                .Save(Path.Combine(folder, "values.xml"));
        }

        public void AddEvent(string json) => File.AppendAllText(Events, json + "\n");

        public string[] LogFiles(string pattern) => Directory.Exists(Logs) ? Directory.GetFiles(Logs, pattern) : new string[0];

        public string ReadLog(string pattern) => string.Join("\n", LogFiles(pattern).Select(File.ReadAllText));

        /// <summary>
        /// Runs file with arguments in the folder; stdin gets input; returns the exit code.
        /// </summary>
        public int Run(string file, string arguments, out string output, string input = null, int timeoutSeconds = 60)
        {
            var start = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "registry");
            start.EnvironmentVariables.Remove("TRACEEVENT_REPLAY_FILE");
            using (var process = Process.Start(start))
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                foreach (var key in input ?? string.Empty)
                {
                    Thread.Sleep(key == ' ' ? 1000 : 0);
                    if (key != ' ')
                        process.StandardInput.Write(key);
                    process.StandardInput.Flush();
                }
                if (!process.WaitForExit(timeoutSeconds * 1000))
                    process.Kill();
                output = stdout.Result + stderr.Result;
                return process.ExitCode;
            }
        }

        private string LockFile => Path.Combine(Folder, "service.lock");

        /// <summary>
        /// Starts the service under mono-service, its lock file in the folder; returns mono-service's exit code.
        /// </summary>
        public int StartMonoService() => Run("mono-service", $"-l:{LockFile} -d:{Folder} CdfCaptureService.exe", out _);

        /// <summary>
        /// mono-service stops the service on SIGTERM to the pid in its lock file; waits until it has
        /// ended (its /proc cmdline is gone or empty), so nothing writes to the folder afterwards.
        /// </summary>
        public void StopMonoService()
        {
            var lockFile = LockFile;
            if (!WaitFor(() => File.Exists(lockFile), 10))
                return;
            var pid = File.ReadAllText(lockFile).Trim();
            Run("kill", pid, out _);
            WaitFor(() => !File.Exists($"/proc/{pid}/cmdline") || File.ReadAllText($"/proc/{pid}/cmdline").Length == 0);
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
