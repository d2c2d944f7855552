/*
 * Sets up the registry and folders an update agent needs, and runs the agent as a service under
 * mono-service. SetUp first calls CleanUp and then writes the Broker Agent WebSocket values, the
 * agent's controller scheme, port and machine SID, the VDA version and the HDX product type;
 * CleanUp deletes the same four keys. RunService starts the agent exe with its trace output sent
 * to standard output. It then polls a condition from the caller, sends SIGTERM and returns
 * everything the agent wrote. FreePort supplies a controller port and NewFolder supplies a fresh
 * temporary folder that holds a cdn subfolder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    /// <summary>
    /// The host the agent runs on: the Broker Agent's connection values (pointing at the controller
    /// stand-in), the agent's settings, the VDA version, and `mono-service` to start it.
    /// </summary>
    internal static class AgentHost
    {
        public const string MachineSid = "S-1-5-21-100-200-300";
        public const string VdaVersion = "2203.0.1.5";
        private const string WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
        private const string AgentKey = @"SOFTWARE\Obrotro\UpdateServices";
        private const string VdaKey = @"SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent";
        private const string HdxKey = @"SOFTWARE\Obrotro\Install\HDX";

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused port. The listener is stopped again, so
        /// the port is free for the caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ua-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "cdn"));
            return folder;
        }

        /// <summary>
        /// CleanUp runs first, so no values left over from an earlier run stay in these keys.
        /// </summary>
        public static void SetUp(int controllerPort)
        {
            CleanUp();
            using (var ws = Registry.LocalMachine.CreateSubKey(WebSocketKey))
            using (var rsa = RSA.Create())
            {
                ws.SetValue("SiteAddress", "https://127.0.0.1");
                // Passing true includes the private key parameters in the XML.
                ws.SetValue("PrivateKey", rsa.ToXmlString(true));
                ws.SetValue("CustomerId", "customer1");
                ws.SetValue("VdaHostId", "vdahost1");
                ws.SetValue("VirtualSiteId", "site1");
            }
            using (var agent = Registry.LocalMachine.CreateSubKey(AgentKey + @"\UpdateAgent"))
            {
                agent.SetValue("ControllerScheme", "http");
                // An int is passed, so the value is stored as a DWORD.
                agent.SetValue("ControllerPort", controllerPort);
                agent.SetValue("MachineSid", MachineSid);
            }
            using (var vda = Registry.LocalMachine.CreateSubKey(VdaKey))
            {
                vda.SetValue("ProductVersion", VdaVersion);
            }
            using (var hdx = Registry.LocalMachine.CreateSubKey(HdxKey))
            {
                hdx.SetValue("ProductType", "TS");
            }
        }

        public static void CleanUp()
        {
            // With false, a key that does not exist is skipped and does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(WebSocketKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(AgentKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(VdaKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(HdxKey, false);
        }

        /// <summary>
        /// Starts the service exe under mono-service, waits until done() or the given seconds, stops it with
        /// SIGTERM (the service's OnStop) and returns its trace output. Certificates given as PEM are
        /// trusted for this run only, in a user store of its own (cert-sync --user).
        /// </summary>
        public static string RunService(Func<bool> done, string trustedPem = null, int seconds = 60)
        {
            // Each run gets its own config folder. XDG_CONFIG_HOME points both cert-sync --user
            // and the service at it, so trusted certificates stay in this run's user store.
            var configHome = NewFolder();
            if (trustedPem != null)
            {
                File.WriteAllText(Path.Combine(configHome, "trusted.pem"), trustedPem);
                var sync = new ProcessStartInfo("cert-sync", "--quiet --user trusted.pem") { UseShellExecute = false, WorkingDirectory = configHome };
                sync.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
                // Waits up to 30 seconds for cert-sync before the service starts.
                Process.Start(sync).WaitForExit(30000);
            }
            var exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..",
                "Obrotro.UpdateServices.UpdateAgent", "bin", "Debug", "Obrotro.UpdateServices.UpdateAgent.exe"));
            // A unique lock file for each run keeps separate mono-service runs from treating each
            // other as already running.
            var lockFile = Path.Combine(Path.GetTempPath(), "ua-tests-" + Guid.NewGuid().ToString("N") + ".lock");
            var startInfo = new ProcessStartInfo("mono-service", $"--debug -l:{lockFile} \"{exe}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe)
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Sends Trace output to Console.Out, which is redirected below and collected into
            // output.
            startInfo.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            startInfo.EnvironmentVariables["XDG_CONFIG_HOME"] = configHome;
            var output = new StringBuilder();
            using (var service = Process.Start(startInfo))
            {
                // The handler runs on another thread, so each append takes the lock on output. A
                // null e.Data at the end of the stream appends only a line break.
                service.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                service.BeginOutputReadLine();
                var deadline = DateTime.UtcNow.AddSeconds(seconds);
                // done() is checked every 200 ms, so the run can last up to about 200 ms past the
                // deadline. done() is always called at least once.
                while (!done() && DateTime.UtcNow < deadline)
                {
                    Thread.Sleep(200);
                }
                Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                // If the service has not exited 20 seconds after SIGTERM, it is killed.
                if (!service.WaitForExit(20000))
                {
                    service.Kill();
                }
                // The WaitForExit overload with no timeout also waits for the asynchronous output
                // reads to finish, so the last lines are in output before it is read.
                service.WaitForExit();
            }
            Directory.Delete(configHome, true);
            // Taken under the same lock as the appends, so the text read is complete.
            lock (output) return output.ToString();
        }
    }
}
