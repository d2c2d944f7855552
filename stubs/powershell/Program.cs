// Stands in for Windows PowerShell's console host: `powershell.exe -Command <text>` (every argument
// after -Command, joined by spaces, is the text) runs the text through the stand-in engine
// (stubs/System.Management.Automation), prints the output objects as Out-String formats them, writes
// each error record to stderr, and exits 1 after any error (0 otherwise). Commands come from the
// [Cmdlet] classes of the modules in PSModulePath and from programs on PATH.
using System;
using System.Linq;
using System.Management.Automation;

namespace PowerShellHost
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int i = Array.FindIndex(args, a => a.Equals("-Command", StringComparison.OrdinalIgnoreCase) || a.Equals("-c", StringComparison.OrdinalIgnoreCase));
            if (i < 0)
            {
                Console.Error.WriteLine("usage: powershell.exe -Command <text>");
                return 1;
            }
            using (var ps = PowerShell.Create())
            {
                ps.AddScript(string.Join(" ", args.Skip(i + 1))).AddCommand("Out-String");
                ps.Streams.Error.DataAdded += (s, e) => Console.Error.WriteLine(ps.Streams.Error[e.Index]);
                try
                {
                    foreach (PSObject o in ps.Invoke()) Console.Write(o);
                }
                catch (RuntimeException e)
                {
                    Console.Error.WriteLine(e.Message);
                    return 1;
                }
                return ps.Streams.Error.Count > 0 ? 1 : 0;
            }
        }
    }
}
