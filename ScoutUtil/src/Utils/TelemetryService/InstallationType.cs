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
        FAS,
        /// <summary>
        /// A machine with the full product installed (controller and agent), as ScoutUI tells it.
        /// </summary>
        CVAD,
        /// <summary>
        /// Scout installed from its own package, on a machine without a product role.
        /// </summary>
        PackageInstallation
    }
}
