/*
 * Tests MetadataAccess against a local MetadataService.exe started on a free loopback port for
 * each test, and reads the guest attributes back over HTTP to see what was stored. The constructor
 * waits for the stub's "listening" line, so no test sends a request before the port is bound, and
 * Dispose kills the stub. ListLog collects the messages MetadataAccess traces, so tests can assert
 * on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Obrotro.MachineCreation.ImagePreparation;
using Xunit;

namespace Obrotro.MachineCreation.ImagePreparation.Tests
{
    // Each test runs against the loopback metadata stand-in (stubs/MetadataService), never the fixed address.
    public class MetadataAccessTests : IDisposable
    {
        /// <summary>
        /// Guest attributes are read back from under this path, with the key added at the end.
        /// </summary>
        private const string GuestAttributes = "/computeMetadata/v1/instance/guest-attributes/hostkeys/";
        private readonly Process _service;
        private readonly string _url;

        public MetadataAccessTests()
        {
            _url = "http://127.0.0.1:" + FreePort();
            // Removing the first 17 characters, the scheme and host of _url up to and including
            // the colon, leaves only the port number for the stub's argument.
            _service = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MetadataService.exe"), _url.Substring(17))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Reading this line blocks until the stub has started listening.
            Assert.StartsWith("listening", _service.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            _service.Kill();
            _service.Dispose();
        }

        /// <summary>
        /// A working service makes MetadataAccess store the ctxmcs-access key, whose stored value
        /// is its own name.
        /// </summary>
        [Fact]
        public void HaveMetadataAccessWhenTheServiceAnswers()
        {
            var log = new ListLog();
            Assert.True(new MetadataAccess(log, _url).HaveMetadataAccess);
            Assert.Equal("ctxmcs-access", Read("ctxmcs-access"));
            Assert.Contains("Metadata access on GCP available", log.Lines);
        }

        /// <summary>
        /// A port that is free and not in use means nothing answers, so access is false and exactly
        /// one failure line is logged.
        /// </summary>
        [Fact]
        public void NoMetadataAccessWhenNothingListens()
        {
            var log = new ListLog();
            Assert.False(new MetadataAccess(log, "http://127.0.0.1:" + FreePort()).HaveMetadataAccess);
            Assert.StartsWith("Failed to initialize metadata access", Assert.Single(log.Lines));
        }

        /// <summary>
        /// Both values are stored under their own keys, and the last log line reports the save.
        /// </summary>
        [Fact]
        public void SaveResultsStoresBothValues()
        {
            var log = new ListLog();
            new MetadataAccess(log, _url).SaveResults(log, "Success", "image 42");
            Assert.Equal("Success", Read("ctxmcs-preparation-result"));
            Assert.Equal("image 42", Read("ctxmcs-image-info"));
            Assert.Equal("Save preparation results to guest-attributes: OK", log.Lines[log.Lines.Count - 1]);
        }

        /// <summary>
        /// A second instance on the same URL must still get through to the service, and saving a
        /// null image info stores an empty value.
        /// </summary>
        [Fact]
        public void SecondInstanceStillSendsOneMetadataFlavor()
        {
            var log = new ListLog();
            new MetadataAccess(log, _url);
            var second = new MetadataAccess(log, _url);
            Assert.True(second.HaveMetadataAccess);
            second.SaveResults(log, "Success", null);
            Assert.Equal("", Read("ctxmcs-image-info"));
        }

        private string Read(string key)
        {
            using (var client = new HttpClient())
            {
                // Requests to the metadata service carry the Metadata-Flavor header.
                client.DefaultRequestHeaders.Add("Metadata-Flavor", "Google");
                return client.GetStringAsync(_url + GuestAttributes + key).Result;
            }
        }

        /// <summary>
        /// Port 0 lets the system pick a free port; stopping the listener releases it for whoever
        /// binds it next.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private class ListLog : ILogSink
        {
            public readonly List<string> Lines = new List<string>();
            public void TraceMessage(string message) => Lines.Add(message);
        }
    }
}
