/*
 * Serves HTTP on a free loopback port and records what senders post to it, so sender tests can
 * assert on the exact request bodies and headers. A background loop takes one request at a time:
 * it keeps the last Authorization and X-Scope-OrgID headers, adds the body plus a newline to Body,
 * and closes the response, which gives the sender an empty success reply. Dispose closes the
 * listener and so ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// A loopback HTTP endpoint standing in for Splunk's HEC or Loki: it keeps the bodies and
    /// the last Authorization and X-Scope-OrgID headers it received.
    /// </summary>
    internal sealed class LoopbackHec : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackHec()
        {
            // Binding a TcpListener to port 0 makes the system pick a free port; it is released
            // straight away so the HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
                    // GetContext blocks until a request arrives, so only one request is handled at
                    // a time.
                    var context = _listener.GetContext();
                    Authorization = context.Request.Headers["Authorization"];
                    OrgId = context.Request.Headers["X-Scope-OrgID"];
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Body += reader.ReadToEnd() + "\n";
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public string Body { get; private set; } = string.Empty;

        public string Authorization { get; private set; }

        public string OrgId { get; private set; }

        public void Dispose() => _listener.Close();
    }
}
