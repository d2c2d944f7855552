namespace ScoutUtil.Utils.Common
{
    // Proxy type
    public enum ProxyType
    {
        off,
        defaultProxy,
        customProxy
    }

    // Broker service deployment type
    public enum DeploymentType
    {
        /// <summary>
        /// Unknown is first, so a default DeploymentType is Unknown.
        /// </summary>
        Unknown,
        OnPrem,
        HybridCloud,
    }

    // Server type
    public enum BrokerServiceType
    {
        /// <summary>
        /// None is 0 and is the default. It is a separate value from Unknown.
        /// </summary>
        None,
        DDC,
        Connector,
        Unknown,
    }

    //CDF trace type
    public enum CDFTraceType
    {
        IssueDetected,
        NoIssueDetected,
        NotSure
    }
}
