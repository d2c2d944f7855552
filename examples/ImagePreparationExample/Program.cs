using System;
using Obrotro.MachineCreation.ImagePreparation;

// Checks access to the metadata service at the base URL given (e.g. the stand-in in stubs/MetadataService,
// http://127.0.0.1:8099), then saves a preparation result and image info there as guest attributes.
class Program
{
    class ConsoleLog : ILogSink
    {
        public void TraceMessage(string message) => Console.WriteLine("log: " + message);
    }

    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: ImagePreparationExample.exe <metadata base URL> <preparation result> <image info>");
            return 2;
        }
        var log = new ConsoleLog();
        var access = new MetadataAccess(log, args[0]);
        Console.WriteLine("HaveMetadataAccess: {0}", access.HaveMetadataAccess);
        access.SaveResults(log, args[1], args[2]);
        return access.HaveMetadataAccess ? 0 : 1;
    }
}
