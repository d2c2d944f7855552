/*
 * Wraps an Application Insights TelemetryClient in a lazily created singleton. The connection
 * string is read once, when GetInstance first builds the client. Each TrackEvent sends one event
 * with at most one property and flushes right away.
 */
using System.Collections.Generic;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using ScoutUtil.Utils;

namespace ScoutUI
{
    /// <summary>
    /// A usage event with one measured property.
    /// </summary>
    public class EventMessage
    {
        public static readonly EventMessage CHECK_START_METRIC_EVENT = new EventMessage("HealthCheckStart");

        public EventMessage(string eventName)
        {
            EventName = eventName;
        }

        public string EventName { get; private set; }
        public string PropertyName { get; set; }
        public object PropertyValue { get; set; }
    }

    /// <summary>
    /// Sends usage events to Application Insights at the connection string that the setting
    /// "appInsightsConnectionString" names. Without that setting nothing is sent.
    /// </summary>
    public class AzureTelemetryClient
    {
        public const string connectionStringKey = "appInsightsConnectionString";
        /// <summary>
        /// Built once, so later changes to the setting take effect only in a new process.
        /// </summary>
        private static AzureTelemetryClient instance;
        private static readonly object syncRoot = new object();
        private readonly TelemetryClient client;

        private AzureTelemetryClient()
        {
            TelemetryConfiguration configuration = new TelemetryConfiguration();
            string connectionString = AppConfig.getValue(connectionStringKey);
            if (string.IsNullOrEmpty(connectionString))
            {
                // The client is still created, so TrackEvent works but sends nothing.
                configuration.DisableTelemetry = true;
            }
            else
            {
                configuration.ConnectionString = connectionString;
            }
            client = new TelemetryClient(configuration);
        }

        public static AzureTelemetryClient GetInstance()
        {
            // The lock makes concurrent first calls build only one instance.
            lock (syncRoot)
            {
                if (instance == null)
                {
                    instance = new AzureTelemetryClient();
                }
                return instance;
            }
        }

        public void TrackEvent(EventMessage message)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(message.PropertyName))
            {
                // The value is stored as text, so 3 becomes "3"; a null value stays null.
                properties[message.PropertyName] = message.PropertyValue?.ToString();
            }
            client.TrackEvent(message.EventName, properties);
            // Flushes on every event instead of waiting for batching, so each call pays for the
            // send.
            client.Flush();
        }
    }
}
