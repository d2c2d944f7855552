/*
 * Credential types; SaveLocally, with value 0, is the enum default.
 */
namespace ScoutUtil.Utils.TelemetryService
{
	public enum CredentialType
	{
        SaveLocally,
        Obrotro,
        Cloud
    }
}
