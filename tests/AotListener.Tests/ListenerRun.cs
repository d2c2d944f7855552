/*
 * Starts AotListener.exe as a Mono child process inside a throwaway temp folder, and points Mono's
 * file-based registry at that folder so the listener reads a pipe name and settings written by the
 * test. A test calls Start, which writes the settings and launches the process, then talks to it
 * through Ask over the named pipe, and ends it through Exit, which writes a command line to its
 * standard input. Dispose kills a process that is still running and deletes the whole folder, so
 * each run leaves nothing behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Telemetry;
using Telemetry.NamedPipeWrapper;

namespace AotListener.Tests
{
    /// <summary>
    /// Runs AotListener.exe under Mono on a machine folder of its own: its registry (MONO_REGISTRY_PATH)
    /// names a pipe of its own and the folder's "aot" directory as the trace cache (DefaultListen).
    /// </summary>
    internal sealed class ListenerRun : IDisposable
    {
        /// <summary>
        /// The executable path is resolved four directories above the test output folder, into the
        /// listener project's Debug build output.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../AotListener/bin/Debug/AotListener.exe"));

        /// <summary>
        /// The folder is created as the field is initialized, so every instance has its own
        /// directory as soon as it is constructed.
        /// </summary>
        internal readonly string Machine = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aot-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// A unique pipe name keeps concurrent runs from connecting to each other's listener.
        /// </summary>
        internal string PipeName = "aot-" + Guid.NewGuid().ToString("N");
        internal Process Process;

        internal string Cache => Path.Combine(Machine, "aot");

        /// <summary>
        /// Mono's registry keeps each key as a directory holding a values.xml file, and this is the
        /// directory of the key the settings go to.
        /// </summary>
        internal string TelemetryKey => Path.Combine(Machine, "registry/LocalMachine/software/obrotro/telemetry");

        /// <summary>Writes the registry values; trace is the start of DefaultListen's trace section (the listener re-reads it).</summary>
        internal void WriteSettings(string trace = "\"enabled\":true")
        {
            // The key's directories must exist before values.xml can be written into them.
            Directory.CreateDirectory(TelemetryKey);
            // DefaultListen is JSON held inside an XML element, so the JSON is escaped as a whole;
            // with the default trace it reads
            // {"trace":{"enabled":true,"hdxEnabled":true,"persistDirectory":"<Cache>"}}.
            File.WriteAllText(Path.Combine(TelemetryKey, "values.xml"),
                "<values><value name=\"AotProcessNamedPipeName\" type=\"string\">" + PipeName + "</value>" +
                "<value name=\"DefaultListen\" type=\"string\">" + SecurityElement.Escape("{\"trace\":{" + trace + ",\"hdxEnabled\":true,\"persistDirectory\":\"" + Cache + "\"}}") + "</value></values>");
        }

        /// <summary>
        /// Settings are written before the process starts, so the listener reads them on its first
        /// look at the registry.
        /// </summary>
        internal ListenerRun Start(string arguments = "", string trace = "\"enabled\":true")
        {
            WriteSettings(trace);
            // Standard input is redirected so that Exit can send commands; the executable path is
            // quoted so folders with spaces still work.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // These environment variables apply only to the child process; the registry path sends
            // its registry reads into the run's own folder.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Machine, "registry");
            // MONO_IOMAP=all makes Mono match file paths without regard to case or separator
            // style.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process = Process.Start(psi);
            // Returning this lets a caller construct, start and keep the run in one expression.
            return this;
        }

        /// <summary>
        /// Each call opens a new client connection, waits up to 20 seconds for the listener's pipe
        /// to appear, and deserializes the reply payload as TRsp.
        /// </summary>
        internal TRsp Ask<TReq, TRsp>(TelemetryServiceMessageTypes type, TReq request)
        {
            using (var client = new PipeClient<TelemetryServiceMessageTypes>(PipeName))
            {
                client.Connect(20000);
                var reply = client.SendRequest(type, request);
                return MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<TRsp>(reply.Payload);
            }
        }

        /// <summary>
        /// The line goes to the listener's standard input and is flushed at once, so the process
        /// sees it without waiting for more output to fill a buffer.
        /// </summary>
        internal int Exit(string line = "exit")
        {
            Process.StandardInput.WriteLine(line);
            Process.StandardInput.Flush();
            Process.WaitForExit(30000);
            return Process.ExitCode;
        }

        /// <summary>
        /// A process still running is killed first, so the folder is no longer in use when it is
        /// deleted with all its contents.
        /// </summary>
        public void Dispose()
        {
            if (Process != null && !Process.HasExited)
            {
                Process.Kill();
                Process.WaitForExit(30000);
            }
            Directory.Delete(Machine, true);
        }
    }
}
