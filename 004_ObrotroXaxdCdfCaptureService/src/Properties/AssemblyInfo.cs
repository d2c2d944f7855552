using System.Reflection;

[assembly: AssemblyTitle("Obrotro CDF Capture Service")]
[assembly: AssemblyProduct("CdfCaptureService")]
[assembly: AssemblyCopyright("Copyright © Obrotro")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
