/*
 * Sends one warning record through GrafanaLokiSender to a loopback endpoint and checks the HTTP
 * request that arrives: the labels, the bearer token, the tenant header, the record's properties
 * and the property left out.
 */
using System;
using Obrotro.Diagnostics.Tracing;
using Xunit;

namespace CdfCaptureService.Tests
{
    /// <summary>
    /// Sender behavior is judged only through what LoopbackHec records from the requests it
    /// receives.
    /// </summary>
    public class SenderTests
    {
        /// <summary>
        /// Loki gets one labelled stream on its push path, the tenant in X-Scope-OrgID, and the
        /// excluded property left out.
        /// </summary>
        [Fact]
        public void GrafanaLoki_PushesLabelledStreamForTenant()
        {
            using (var loki = new LoopbackHec())
            {
                // The first four arguments become the stream labels cluster, env, product and
                // component; the tenant goes into X-Scope-OrgID and the token into the
                // Authorization header.
                var sender = GrafanaLokiSender.GetInstance("east", "prod", "CVAD", "CdfCapture:All", "tenant-1", "tok", new Uri(loki.Url), null);
                sender.ExcludedProperties = new[] { "TraceNumber" };
                sender.Send(new CdfTraceRecord(5, DateTime.Now, CdfTimeSource.TraceStart, 1, 2, 0, "Mod", CdfClass.Warning, 3, "low disk", null, null, 0, "Drive=C"));
                sender.Flush();
                // Sending runs in the background, so the test waits for the endpoint to see a body
                // before asserting.
                Assert.True(ServiceFolder.WaitFor(() => loki.Body.Length > 0, 10));
                Assert.Equal("Bearer tok", loki.Authorization);
                Assert.Equal("tenant-1", loki.OrgId);
                Assert.Contains("\"stream\":{\"cluster\":\"east\",\"env\":\"prod\",\"product\":\"CVAD\",\"component\":\"CdfCapture:All\"}", loki.Body);
                Assert.Contains("low disk", loki.Body);
                // The record's Drive=C property shows up as JSON inside the line text, which is
                // itself a JSON string, so its quotes appear escaped in the body.
                Assert.Contains("\\\"Drive\\\":\\\"C\\\"", loki.Body);
                Assert.DoesNotContain("TraceNumber", loki.Body);
            }
        }
    }
}
