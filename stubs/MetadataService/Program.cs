// Stands in for the cloud (GCP) metadata service's guest attributes, which ImagePreparation's MetadataAccess reads and writes
// at http://169.254.169.254/computeMetadata/v1/instance/guest-attributes/. Loopback only:
//   mono MetadataService.exe <port>   serves http://127.0.0.1:<port>/ until the process is ended.
// Every request needs the header "Metadata-Flavor: Google" (403 otherwise). PUT <path> stores the body under that
// path; GET <path>/ lists the names stored directly under it (200, also when empty); GET <path> returns a stored
// body (404 when nothing is stored). Other verbs get 405.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

class Program
{
    static readonly Dictionary<string, string> Stored = new Dictionary<string, string>();

    static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[0])}/");
        listener.Start();
        Console.WriteLine("listening on {0}", listener.Prefixes.First());
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            using (HttpListenerResponse response = context.Response)
            {
                string body = Handle(context.Request, out int status);
                response.StatusCode = status;
                response.KeepAlive = false; // under load on Mono a reused connection sometimes fails ("invalid or unrecognized response")
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.ContentType = "text/plain; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);
            }
        }
    }

    static string Handle(HttpListenerRequest request, out int status)
    {
        string path = request.Url.AbsolutePath;
        if (request.Headers["Metadata-Flavor"] != "Google")
        {
            status = 403;
            return "Missing or wrong Metadata-Flavor header: '" + request.Headers["Metadata-Flavor"] + "'";
        }
        if (request.HttpMethod == "PUT" && !path.EndsWith("/"))
        {
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                Stored[path] = reader.ReadToEnd();
            status = 200;
            return "";
        }
        if (request.HttpMethod != "GET")
        {
            status = 405;
            return "Method not allowed";
        }
        if (path.EndsWith("/"))
        {
            status = 200;
            return string.Concat(Stored.Keys.Where(k => k.StartsWith(path) && k.IndexOf('/', path.Length) < 0)
                .Select(k => k.Substring(path.Length) + "\n"));
        }
        status = Stored.TryGetValue(path, out string value) ? 200 : 404;
        return value ?? "Not found";
    }
}
