using System;
using Telemetry.NamedPipeWrapper;

namespace Telemetry
{
    /// <summary>
    /// Asks the Broker's analytics query proxy, over its pipe, for the data set of one proxy name.
    /// </summary>
    public static class AnalyticsQueryClient
    {
        private const string PipeName = "ObrotroAnalyticsQueryProxy";

        public static string Collect(string proxyName)
        {
            using (var client = new PipeClient<AnalyticsQueryProxyMessage>(PipeName))
            {
                client.Connect(5000);
                var reply = client.SendRequest(AnalyticsQueryProxyMessage.MsgTypeCollectRequest, proxyName);
                if (reply.MsgType != AnalyticsQueryProxyMessage.MsgTypeCollectResponse)
                {
                    throw new InvalidOperationException("Unexpected reply " + reply.MsgType + " from the analytics query proxy.");
                }
                return MessageReceivedEventArgs<AnalyticsQueryProxyMessage>.Deserialize<string>(reply.Payload);
            }
        }
    }
}
