// Stands in for the update controller (the cloud VDA update service) and the CDN that the update agent
// (003/013) calls at <scheme>://<host>[:port]/obrotro/vdaupdateservice/api. Loopback only: listens on
// http://127.0.0.1:<port>/. Works from a data folder:
//   schedule.json   an UpgradeInfo served to every registered machine until that machine reports a state for
//                   its UpgradeId (absent: no schedule, 204)
//   cdn/<path>      files served at GET /cdn/<path> (the query, e.g. a SAS token, is ignored)
//   received.jsonl  written: one JSON line per call it accepted (method, path, machine, body)
// API (every call needs an Authorization header and X-Obrotro-CustomerId, else 401):
//   GET  /machines/{sid}                               registers the SID once, 200 "<machine id>"
//   POST /machines/{id}/AdditionalComponentVersions    stores the body, 200 (404 for an unknown id)
//   POST /machines/{id}/componentVersions              stores the body, 200
//   GET  /machines/{id}/schedules                      200 schedule.json, or 204
//   PUT  /machines/{id}/schedules/{upgradeId}/state    stores the body, 200; the schedule is then done for it
//   PUT  /machines/{id}/downloadTime, POST /logs       store the body, 200
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

public class UpdateControllerServer : IDisposable
{
    private const string ApiPrefix = "/obrotro/vdaupdateservice/api";
    private readonly HttpListener m_listener = new HttpListener();
    private readonly string m_dataFolder;
    private readonly Dictionary<string, string> m_machineIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> m_reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object m_lock = new object();

    /// <summary>
    /// Each accepted call as "METHOD path body".
    /// </summary>
    public List<string> Received { get; } = new List<string>();

    public UpdateControllerServer(int port, string dataFolder)
    {
        m_dataFolder = dataFolder;
        m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The calls received so far whose text contains all the given parts.
    /// </summary>
    public string[] Calls(params string[] parts)
    {
        lock (m_lock)
        {
            return Received.Where(call => parts.All(part => call.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
        }
    }

    public void Dispose() => m_listener.Close();

    private void Serve()
    {
        while (m_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = m_listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            using (var response = context.Response)
            {
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                byte[] content;
                int status;
                lock (m_lock)
                {
                    status = Handle(request.HttpMethod, request.Url.AbsolutePath, request.Headers, body, out content);
                }
                response.StatusCode = status;
                response.KeepAlive = false;
                response.ContentType = "application/json";
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
                Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, status);
            }
        }
    }

    private int Handle(string method, string path, System.Collections.Specialized.NameValueCollection headers, string body, out byte[] content)
    {
        content = new byte[0];
        if (method == "GET" && path.StartsWith("/cdn/", StringComparison.Ordinal))
        {
            var file = Path.Combine(m_dataFolder, "cdn", Uri.UnescapeDataString(path.Substring(5)));
            if (!File.Exists(file) || path.Contains(".."))
            {
                return 404;
            }
            content = File.ReadAllBytes(file);
            return 200;
        }
        if (!path.StartsWith(ApiPrefix + "/", StringComparison.OrdinalIgnoreCase))
        {
            return 404;
        }
        if (string.IsNullOrEmpty(headers["Authorization"]) || string.IsNullOrEmpty(headers["X-Obrotro-CustomerId"]))
        {
            return 401;
        }
        var segments = path.Substring(ApiPrefix.Length + 1).Split('/');
        Record(method, path, body);
        if (method == "POST" && segments.Length == 1 && segments[0] == "logs")
        {
            return 200;
        }
        if (segments[0] != "machines" || segments.Length < 2)
        {
            return 404;
        }
        if (method == "GET" && segments.Length == 2)
        {
            if (!m_machineIds.TryGetValue(segments[1], out var machineId))
            {
                m_machineIds[segments[1]] = machineId = Guid.NewGuid().ToString();
            }
            content = Encoding.UTF8.GetBytes("\"" + machineId + "\"");
            return 200;
        }
        var machine = segments[1];
        if (!m_machineIds.ContainsValue(machine))
        {
            return 404;
        }
        var action = string.Join("/", segments.Skip(2));
        if (method == "GET" && action == "schedules")
        {
            var schedule = Path.Combine(m_dataFolder, "schedule.json");
            if (!File.Exists(schedule))
            {
                return 204;
            }
            var text = File.ReadAllText(schedule);
            var upgradeId = System.Text.RegularExpressions.Regex.Match(text, "\"UpgradeId\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
            if (m_reported.Contains(machine + "/" + upgradeId))
            {
                return 204;
            }
            content = Encoding.UTF8.GetBytes(text);
            return 200;
        }
        if (method == "PUT" && segments.Length == 5 && segments[2] == "schedules" && segments[4] == "state")
        {
            m_reported.Add(machine + "/" + segments[3]);
            return 200;
        }
        if ((method == "POST" && (action == "AdditionalComponentVersions" || action == "componentVersions")) ||
            (method == "PUT" && action == "downloadTime"))
        {
            return 200;
        }
        return 404;
    }

    private void Record(string method, string path, string body)
    {
        Received.Add(method + " " + path + " " + body);
        File.AppendAllText(Path.Combine(m_dataFolder, "received.jsonl"),
            "{\"method\":\"" + method + "\",\"path\":\"" + path + "\",\"body\":\"" + body.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n") + "\"}" + Environment.NewLine);
    }
}
