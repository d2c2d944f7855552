/*
 * Sends telemetry packages to the CIS upload service over HTTP. A caller first trades a grant
 * token for an upload token with GetUploadTokenAsync, then passes that token to one of two upload
 * paths. The DoUploadAsync overloads send a whole package, from memory or from a file, in one
 * multipart request. DoUploadSegmentedAsync registers the metadata, posts the file in pieces and
 * then asks for completion. Every request goes through PostAsync, which uses the one HttpClient of
 * the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Telemetry.Communication
{
    /// <summary>
    /// Client of the CIS upload service at Configuration.CisUploadUri:
    ///   POST token                      body = grant token, reply = upload token
    ///   POST upload                     multipart "metadata" (JSON {"headers","params"}) + "file"; reply = correlation id
    ///   POST upload/segmented           body = metadata; reply = upload id
    ///   POST upload/{id}/{index}        body = one segment of the file
    ///   POST upload/{id}/complete       reply = correlation id
    /// Every request but the first carries "Authorization: Bearer {upload token}". A failed
    /// request throws HttpRequestException.
    /// </summary>
    public class CisClient
    {
        /// <summary>
        /// Each segment is at most 4 MiB (4,194,304 bytes): a 10 MiB file goes up as segments 0 and
        /// 1 of 4 MiB and segment 2 of 2 MiB.
        /// </summary>
        private const int SegmentSize = 4 * 1024 * 1024;
        private readonly ICmdletCallback _callback;
        private readonly string _clientId;
        private readonly HttpClient _client;

        public CisClient(ICmdletCallback callback, string clientId = null, bool isProxyEnabled = false)
        {
            _callback = callback;
            _clientId = clientId;
            _client = new HttpClient(new HttpClientHandler { UseProxy = isProxyEnabled });
        }

        public Task<string> GetUploadTokenAsync(string uploadGrantToken)
        {
            // Passes no upload token, so this first request carries no Authorization header; the
            // trimmed reply is the upload token for all later calls.
            return PostAsync("token", new StringContent(uploadGrantToken), null, CancellationToken.None);
        }

        public async Task<string> DoUploadAsync(Packager packager, string uploadToken, PackageContext context)
        {
            using (var package = new MemoryStream())
            {
                // Rewinds after the package is written so that StreamContent sends it from its
                // first byte rather than from wherever writing left the position.
                packager.Upload(package);
                package.Seek(0, SeekOrigin.Begin);
                return await UploadAsync(package, uploadToken, context);
            }
        }

        public async Task<string> DoUploadAsync(string bundlePath, string uploadToken, PackageContext context)
        {
            using (var bundle = File.OpenRead(bundlePath))
            {
                return await UploadAsync(bundle, uploadToken, context);
            }
        }

        public async Task<string> DoUploadSegmentedAsync(string zipPath, long length, string uploadToken, PackageContext context,
            CancellationToken cancellationToken, IProgress<int> progress)
        {
            // The trimmed reply is the upload id that names every later segment request and the
            // completion request.
            var uploadId = await PostAsync("upload/segmented", new StringContent(Metadata(context, length), Encoding.UTF8, "application/json"),
                uploadToken, cancellationToken);
            using (var file = File.OpenRead(zipPath))
            {
                var buffer = new byte[SegmentSize];
                long sent = 0;
                int index = 0;
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Segments go one at a time in order from index 0. The buffer is refilled only
                    // after the previous post has finished, and ByteArrayContent sends only the
                    // bytes just read.
                    await PostAsync("upload/" + uploadId + "/" + index++, new ByteArrayContent(buffer, 0, read), uploadToken, cancellationToken);
                    sent += read;
                    // Gives the percent sent against the caller's length, in long arithmetic so it
                    // does not overflow: after the first segment of a 10 MiB file, 4194304 * 100 /
                    // 10485760 = 40. A length of 0 reports 100.
                    progress?.Report(length > 0 ? (int)(sent * 100 / length) : 100);
                }
            }
            return await PostAsync("upload/" + uploadId + "/complete", new StringContent(""), uploadToken, cancellationToken);
        }

        private async Task<string> UploadAsync(Stream package, string uploadToken, PackageContext context)
        {
            var content = new MultipartFormDataContent
            {
                { new StringContent(Metadata(context, package.Length), Encoding.UTF8, "application/json"), "metadata" },
                { new StreamContent(package), "file", "package.zip" }
            };
            var correlationId = await PostAsync("upload", content, uploadToken, CancellationToken.None);
            // Progress is raised only after the one-request upload has succeeded; the segmented
            // path reports through its IProgress instead.
            _callback?.UpdateProgress((int)ActionEffort.Upload);
            return correlationId;
        }

        /// <summary>
        /// The request body CIS expects: the product key header and the upload params.
        /// </summary>
        private static string Metadata(PackageContext context, long size)
        {
            var productKey = context.CollectType == CollectTypeEnum.Ceip
                ? Configuration.Current.CEIPProductKey
                : Configuration.Current.CisProductKey;
            return new JavaScriptSerializer().Serialize(new Dictionary<string, Dictionary<string, string>>
            {
                { "headers", new Dictionary<string, string> { { "pk", productKey } } },
                { "params", context.GetParamDictFromContext(size) }
            });
        }

        private async Task<string> PostAsync(string relativePath, HttpContent content, string uploadToken, CancellationToken cancellationToken)
        {
            var baseUri = Configuration.Current.CisUploadUri;
            if (string.IsNullOrEmpty(baseUri))
            {
                throw new InvalidOperationException("No CIS upload address is configured (HKLM\\Software\\Obrotro\\Telemetry[CisUploadUri]).");
            }
            // Trimming the base and adding back one slash makes it act as a folder: a base ending
            // in api or api/ resolves upload to api/upload. Without the slash, the relative path
            // would replace api.
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(baseUri.TrimEnd('/') + "/"), relativePath)) { Content = content };
            if (uploadToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", uploadToken);
            }
            if (_clientId != null)
            {
                request.Headers.Add("X-Client-Id", _clientId);
            }
            using (var response = await _client.SendAsync(request, cancellationToken))
            {
                // Any non-success status throws here, and the using block disposes the response
                // either way.
                response.EnsureSuccessStatusCode();
                return (await response.Content.ReadAsStringAsync()).Trim();
            }
        }
    }
}
