namespace ScoutUtil.Utils.TelemetryService
{
	public enum InstallationType
	{
		/// <summary>
		/// None is 0, the default before a type is known.
		/// </summary>
		None,
		XDDDC,
		XDVDA,
		StoreFront,
		PVS,
        XDConnector,
		SPA,
        FAS
    }
}
