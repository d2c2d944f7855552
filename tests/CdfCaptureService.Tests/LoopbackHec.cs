using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// A loopback HTTP endpoint standing in for Splunk's HEC or Loki: it keeps the bodies and
    /// the last Authorization and X-Scope-OrgID headers it received.
    /// </summary>
    internal sealed class LoopbackHec : IDisposable
    {
        private readonly HttpListener _listener;

        /// <summary>
        /// Listens on the first free port of this project's loopback range, 40500-40599.
        /// </summary>
        public LoopbackHec()
        {
            for (var port = 40500; ; port++)
            {
                Url = $"http://127.0.0.1:{port}/";
                _listener = new HttpListener();
                _listener.Prefixes.Add(Url);
                try
                {
                    _listener.Start();
                    break;
                }
                catch (Exception) when (port < 40599)
                {
                    _listener.Close();
                }
            }
            Task.Run(() =>
            {
                while (_listener.IsListening)
                {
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
