/*
 * Sends queued real-time AOT messages to a data store in batches. ProcessQueue loops about once a
 * second: it dequeues up to 500 messages, wraps their JSON in an envelope with the current role
 * and host name, and posts it. A post that fails with HttpRequestException is logged and that
 * batch is not retried. updateRole changes the role for later batches, and only cancellation ends
 * the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telemetry.Tracing
{
    /// <summary>
    /// Drains the real-time AOT queue and POSTs the events in batches to the AOT data store
    /// (RealtimeAOTCollectSettings.AotDataStoreEndpoint) until cancelled.
    /// </summary>
    public class AOTEventsSender
    {
        private const int BatchSize = 500;
        private readonly ConcurrentQueue<RealTimeAoTMsg> _queue;
        private readonly HttpClient _client = new HttpClient();
        private string _role;

        public AOTEventsSender(ConcurrentQueue<RealTimeAoTMsg> queue, string role)
        {
            _queue = queue;
            _role = role;
        }

        public void updateRole(string role)
        {
            _role = role;
        }

        public async Task ProcessQueue(CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var batch = new List<string>();
                RealTimeAoTMsg msg;
                // The count is checked before TryDequeue, so a 501st message is never taken out
                // and left behind.
                while (batch.Count < BatchSize && _queue.TryDequeue(out msg))
                {
                    batch.Add(msg.ToJson());
                }

                if (batch.Count > 0)
                {
                    // Example: role web, host h1 and two events give
                    // {"Role":"web","HostName":"h1","Events":[e1,e2]}.
                    var body = "{\"Role\":\"" + _role + "\",\"HostName\":\"" + RealtimeAOTCollectSettings.Instance.HostName
                               + "\",\"Events\":[" + string.Join(",", batch) + "]}";
                    try
                    {
                        var response = await _client.PostAsync(RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint,
                            new StringContent(body, Encoding.UTF8, "application/json"), cancellationToken);
                        // PostAsync does not throw on an error status, so a rejected batch is
                        // logged here with its status code rather than as unsent.
                        TraceLogging.Info("AOTEventsSender: sent " + batch.Count + " events, status " + (int)response.StatusCode);
                    }
                    catch (HttpRequestException e)
                    {
                        TraceLogging.Error("AOTEventsSender: " + batch.Count + " events not sent: " + e.Message);
                    }
                }

                await Task.Delay(1000, cancellationToken);
            }
        }
    }
}
