// Stands in for the update controller (the cloud VDA update service) and the CDN that the update agent
// (Obrotro.UpdateServices.UpdateAgent) calls at <scheme>://<host>[:port]/obrotro/vdaupdateservice/api. Loopback only: listens on
// http://127.0.0.1:<port>/ and, given an https port, the same on https://127.0.0.1:<https port>/ with a
// self-signed certificate for 127.0.0.1 that it makes at start. Works from a data folder:
//   schedule.json   an UpgradeInfo served to every registered machine until that machine reports a state for
//                   its UpgradeId (absent: no schedule, 204)
//   cdn/<path>      files served at GET /cdn/<path> (the query, e.g. a SAS token, is ignored)
//   received.jsonl  written: one JSON line per call it accepted (method, path, machine, body)
//   https.pem       written: the https certificate (PEM), for a client to trust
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
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public class UpdateControllerServer : IDisposable
{
    private const string ApiPrefix = "/obrotro/vdaupdateservice/api";
    private readonly HttpListener m_listener = new HttpListener();
    private TcpListener m_httpsListener;
    private readonly string m_dataFolder;
    private readonly Dictionary<string, string> m_machineIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> m_reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object m_lock = new object();

    /// <summary>
    /// Each accepted call as "METHOD path body".
    /// </summary>
    public List<string> Received { get; } = new List<string>();

    public UpdateControllerServer(int port, string dataFolder, int httpsPort = 0)
    {
        m_dataFolder = dataFolder;
        m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        if (httpsPort > 0)
        {
            var certificate = MakeCertificate();
            File.WriteAllText(Path.Combine(dataFolder, "https.pem"), "-----BEGIN CERTIFICATE-----\n" +
                Convert.ToBase64String(certificate.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            m_httpsListener = new TcpListener(IPAddress.Loopback, httpsPort);
            m_httpsListener.Start();
            new Thread(() => ServeHttps(certificate)) { IsBackground = true }.Start();
        }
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

    public void Dispose()
    {
        m_listener.Close();
        m_httpsListener?.Stop();
    }

    /// <summary>
    /// A self-signed certificate (with its key) for 127.0.0.1, valid for 30 days.
    /// </summary>
    private static X509Certificate2 MakeCertificate()
    {
        var random = new SecureRandom();
        var generator = new RsaKeyPairGenerator();
        generator.Init(new KeyGenerationParameters(random, 2048));
        var keys = generator.GenerateKeyPair();
        var name = new X509Name("CN=127.0.0.1");
        var builder = new X509V3CertificateGenerator();
        builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        builder.SetIssuerDN(name);
        builder.SetSubjectDN(name);
        builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        builder.SetNotAfter(DateTime.UtcNow.AddDays(30));
        builder.SetPublicKey(keys.Public);
        builder.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.IPAddress, "127.0.0.1")));
        var certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("key", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
        using (var pfx = new MemoryStream())
        {
            store.Save(pfx, new char[0], random);
            return new X509Certificate2(pfx.ToArray(), string.Empty, X509KeyStorageFlags.Exportable);
        }
    }

    /// <summary>
    /// HTTP/1.1 over TLS, one request per connection (Content-Length bodies), answered by Handle.
    /// </summary>
    private void ServeHttps(X509Certificate2 certificate)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = m_httpsListener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            new Thread(() =>
            {
                try
                {
                    using (client)
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        tls.AuthenticateAsServer(certificate);
                        var head = new List<string>();
                        for (var line = ReadLine(tls); !string.IsNullOrEmpty(line); line = ReadLine(tls))
                        {
                            head.Add(line);
                        }
                        var headers = new System.Collections.Specialized.NameValueCollection(StringComparer.OrdinalIgnoreCase);
                        foreach (var header in head.Skip(1).Select(h => h.Split(new[] { ':' }, 2)).Where(h => h.Length == 2))
                        {
                            headers[header[0].Trim()] = header[1].Trim();
                        }
                        var body = new byte[int.Parse(headers["Content-Length"] ?? "0")];
                        for (int read = 0, n; read < body.Length && (n = tls.Read(body, read, body.Length - read)) > 0; read += n) { }
                        var request = head[0].Split(' ');
                        var path = request[1].Split('?')[0];
                        byte[] content;
                        int status;
                        lock (m_lock)
                        {
                            status = Handle(request[0], path, headers, Encoding.UTF8.GetString(body), out content);
                        }
                        var answer = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
                            $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                        tls.Write(answer, 0, answer.Length);
                        tls.Write(content, 0, content.Length);
                        Console.WriteLine("{0} https {1} -> {2}", request[0], path, status);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("https: " + ex.Message);
                }
            }) { IsBackground = true }.Start();
        }
    }

    private static string ReadLine(Stream stream)
    {
        var line = new StringBuilder();
        for (int c = stream.ReadByte(); c >= 0 && c != '\n'; c = stream.ReadByte())
        {
            line.Append((char)c);
        }
        return line.ToString().TrimEnd('\r');
    }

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
