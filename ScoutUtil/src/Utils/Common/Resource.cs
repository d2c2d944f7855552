namespace ScoutUtil.Utils.Common
{
    /// <summary>
    /// A broker service host listed as a DDC of a machine.
    /// </summary>
    public class BrokerServiceHost
    {
        public string HostName { get; set; }
        public BrokerServiceType ServiceType { get; set; }
        public DeploymentType DeploymentType { get; set; }
    }

    public static class Resource
    {
        /// <summary>
        /// Returns the broker for a DDC host name, or null for an empty name.
        /// </summary>
        public static BrokerServiceHost GetBroker(string hostName)
        {
            if (string.IsNullOrWhiteSpace(hostName)) return null;
            return new BrokerServiceHost { HostName = hostName.Trim(), ServiceType = BrokerServiceType.DDC, DeploymentType = DeploymentType.OnPrem };
        }
    }
}
