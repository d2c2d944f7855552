using System.Reflection;

[assembly: AssemblyTitle("Obrotro CDF Capture Service")]
[assembly: AssemblyProduct("CdfCaptureService")]
[assembly: AssemblyCopyright("Copyright © Obrotro")]
