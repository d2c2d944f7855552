namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// Body of the PUT .../schedules/{id}/state call.
    /// </summary>
    public class UpgradeStateInfo
    {
        public MachineScheduleState State { get; set; }
        public string StatusMessage { get; set; }
    }

    /// <summary>
    /// A status the controller did not accept yet, re-sent on later updater ticks.
    /// </summary>
    public class StatusCacheModel
    {
        public string UpgradeId { get; set; }
        public MachineScheduleState MachineScheduleState { get; set; }
        public string StatusMessage { get; set; }
        public int RetryCount { get; set; }
    }
}
