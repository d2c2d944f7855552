using Obrotro.Xaxd.CdfCapture.Service.Interfaces;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    /// <summary>
    /// The custom commands the command line sends; the service reads the same codes as
    /// ServiceCommands.
    /// </summary>
    enum CustomCommands
    {
        Flush = (int)ServiceCommands.CustomFlushLog,
        Rotate = (int)ServiceCommands.CustomRotateLog,
        ApplyConfig = (int)ServiceCommands.CustomApplyConfig,
        Stop = (int)ServiceCommands.CustomStopService,
    }
}
