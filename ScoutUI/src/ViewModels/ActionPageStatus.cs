namespace ScoutUI.ViewModels
{
    /// <summary>
    /// What the data collection page is doing: applying a schedule or collecting, and whether it has finished.
    /// </summary>
    public enum ActionPageStatus
    {
        Scheduling,
        TelemetryCollecting,
        ScheduleDone,
        TelemetryCollectDone
    }
}
