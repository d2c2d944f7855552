// Stands in for the CIS upload service that Telemetry's CisClient calls at HKLM\Software\Obrotro\Telemetry[CisUploadUri].
// Loopback only: listens on http://127.0.0.1:<port>/. Works in a data folder:
//   tokens.txt           the upload tokens it issued, one a line (read again when it starts)
//   <correlation id>/    one folder per accepted upload: metadata.json and the package file as sent
// API:
//   POST /token    body = an upload grant; 200 with a new upload token (400 for an empty grant)
//   POST /upload   needs "Authorization: Bearer <a token it issued>" (else 401) and a multipart/form-data body
//                  with the parts "metadata" and "file" (else 400); stores both, 200 with the correlation id
// Anything else (the segmented upload too) is 404.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public class CisServer : IDisposable
{
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private readonly HttpListener m_listener = new HttpListener();
    private readonly string m_dataFolder;
    private readonly HashSet<string> m_tokens;
    private readonly object m_lock = new object();

    public CisServer(int port, string dataFolder)
    {
        m_dataFolder = Directory.CreateDirectory(dataFolder).FullName;
        var tokens = Path.Combine(m_dataFolder, "tokens.txt");
        m_tokens = new HashSet<string>(File.Exists(tokens) ? File.ReadAllLines(tokens) : new string[0]);
        m_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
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
                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                string reply;
                int status;
                lock (m_lock)
                {
                    status = Handle(request, body.ToArray(), out reply);
                }
                var content = Encoding.UTF8.GetBytes(reply);
                response.StatusCode = status;
                response.KeepAlive = false;
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
                Console.WriteLine("{0} {1} -> {2}", request.HttpMethod, request.Url.AbsolutePath, status);
            }
        }
    }

    private int Handle(HttpListenerRequest request, byte[] body, out string reply)
    {
        string path = request.Url.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "POST" && path == "/token")
        {
            if (Encoding.UTF8.GetString(body).Trim().Length == 0)
            {
                reply = "No upload grant was given.";
                return 400;
            }
            reply = Guid.NewGuid().ToString("N");
            m_tokens.Add(reply);
            File.AppendAllLines(Path.Combine(m_dataFolder, "tokens.txt"), new[] { reply });
            return 200;
        }
        if (request.HttpMethod != "POST" || path != "/upload")
        {
            reply = "Not found";
            return 404;
        }
        var bearer = Regex.Match(request.Headers["Authorization"] ?? "", @"^Bearer\s+(\S+)$", RegexOptions.IgnoreCase);
        if (!bearer.Success || !m_tokens.Contains(bearer.Groups[1].Value))
        {
            reply = "The upload token was not issued by this service.";
            return 401;
        }
        var parts = Multipart(request.ContentType, body);
        if (!parts.TryGetValue("metadata", out var metadata) || !parts.TryGetValue("file", out var file))
        {
            reply = "The upload needs the multipart parts metadata and file.";
            return 400;
        }
        reply = Guid.NewGuid().ToString();
        var folder = Directory.CreateDirectory(Path.Combine(m_dataFolder, reply)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "metadata.json"), metadata.Value);
        File.WriteAllBytes(Path.Combine(folder, file.Key ?? "file"), file.Value);
        return 200;
    }

    /// <summary>
    /// The parts of a multipart/form-data body by name, each with its file name (or null) and content.
    /// </summary>
    private static Dictionary<string, KeyValuePair<string, byte[]>> Multipart(string contentType, byte[] body)
    {
        var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
        var boundary = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?");
        if (!boundary.Success)
        {
            return parts;
        }
        // Latin-1 maps every byte to one char and back, so the binary file part survives the split.
        foreach (string part in Latin1.GetString(body).Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
        {
            int headersEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var name = Regex.Match(part.Substring(0, Math.Max(headersEnd, 0)), "\\bname=\"?([^\";\r\n]+)");
            if (headersEnd < 0 || !name.Success)
            {
                continue;
            }
            var fileName = Regex.Match(part.Substring(0, headersEnd), "\\bfilename=\"?([^\";\r\n]+)");
            string content = part.Substring(headersEnd + 4);
            content = content.EndsWith("\r\n") ? content.Substring(0, content.Length - 2) : content;
            parts[name.Groups[1].Value] = new KeyValuePair<string, byte[]>(
                fileName.Success ? Path.GetFileName(fileName.Groups[1].Value) : null, Latin1.GetBytes(content));
        }
        return parts;
    }
}
