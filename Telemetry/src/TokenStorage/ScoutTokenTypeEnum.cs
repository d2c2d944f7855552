/*
 * Names the two token kinds, obrotro and cloud, with values 0 and 1.
 */
namespace Telemetry.TokenStorage
{
    public enum ScoutTokenTypeEnum
    {
        obrotro = 0,
        cloud = 1,
    }
}
