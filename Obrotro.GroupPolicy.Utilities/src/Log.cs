using Obrotro.Diagnostics.Tracing;

namespace Obrotro.GroupPolicy.Utilities;

[TraceModule("GpUtilities", null)]
sealed class GpUtilitiesTraceModuleInstaller : TraceModuleInstaller
{
}

/// <summary>
/// The library's trace module; TraceProviderFactory decides where its lines go.
/// </summary>
internal sealed class Log : TraceModule<GpUtilitiesTraceModuleInstaller>
{
    public static readonly TraceModule Tracer = new TraceModule("GpUtilities");
}
