namespace ScoutUtil.Utils.TelemetryService
{
	public enum FlowType
	{
        /// <summary>
        /// None is 0, the default when no flow is set.
        /// </summary>
        None,
        Collect,
        Reproduce,
        Schedule,
        HealthCheck,
        /// <summary>
        /// Refreshes the upload schedule shown for each machine (ScoutUI reads it; nothing sets it yet).
        /// </summary>
        RefreshSchedule
    }
}
