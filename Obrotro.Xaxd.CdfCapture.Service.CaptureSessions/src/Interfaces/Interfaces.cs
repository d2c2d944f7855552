using System;
using Microsoft.Diagnostics.Tracing;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.Interfaces
{
    /// <summary>
    /// The site the service runs on (appSetting "Site"). ORT is 0: the handler polls the
    /// provisioning state only there.
    /// </summary>
    public enum SiteIds
    {
        ORT = 0,
        All,
        CSSDev,
        MainSiteId,
        PrimarySiteId,
        ObrotroCloud,
    }

    /// <summary>
    /// Service custom command codes (128-255); the command line sends the same values.
    /// </summary>
    public enum ServiceCommands
    {
        CustomFlushLog = 128,
        CustomRotateLog = 129,
        CustomApplyConfig = 130,
        CustomStopService = 131,
        CkShutdown = 132,
        CkLogCapture = 133,
    }

    public interface ICdfCaptureService
    {
        SiteIds SiteId { get; }

        ICaptureSession CaptureSession { get; }

        ServiceCommands ServiceCommand { get; }

        void StopCommand();
    }

    public interface ICaptureSession : IDisposable
    {
        bool CanFlush { get; }

        bool CanRotate { get; }

        bool CanApplyConfig { get; }

        bool CanStop { get; }

        void OnStart(Action action);

        void OnStop();

        void Flush();

        void Rotate();

        void ApplyConfig(bool force);

        void Stop();

        void CountErrors(ICdfTraceRecord cdfTraceRecord);
    }

    public interface IEtwTraceEventHandler
    {
        void OnHandleTraceEvent(TraceEvent traceEvent);
    }
}
