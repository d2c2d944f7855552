namespace TelemetryModule.Commands
{
    /// <summary>
    /// How often call home uploads. Each value is the number of days between uploads, since the
    /// schedule adds (int)frequency days.
    /// </summary>
    public enum UploadFrequency
    {
        Daily = 1,
        Weekly = 7
    }
}
