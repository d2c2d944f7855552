namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// Component a schedule or a version report is about; sent as its number.
    /// CVAD names the same component as VDA: the install-config factory keys on CVAD while the
    /// agent's VDA events, error log and ComponentConfiguration key on VDA.
    /// </summary>
    public enum ComponentType
    {
        VDA = 0,
        CVAD = VDA,
        VUS = 1,
        Plugins = 2
    }

    /// <summary>
    /// Final state of a scheduled upgrade, as reported to the controller.
    /// </summary>
    public enum MachineScheduleState
    {
        Scheduled = 0,
        InProgress = 1,
        UpgradeSuccess = 2,
        UpgradeFailure = 3,
        Error = 4
    }

    /// <summary>
    /// Where a component's installed version is read from.
    /// </summary>
    public enum CheckType
    {
        Msi,
        Registry
    }
}
