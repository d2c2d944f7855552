/*
 * Identifies a Scout page; None is 0 and the enum default.
 */
namespace ScoutUtil.Utils.TelemetryService
{
	public enum ScoutPage
	{
		None,
		CDFCollecting,
		CDFChooseTag,
		TelemetryCollecting,
		HealthChecking
	}
}
