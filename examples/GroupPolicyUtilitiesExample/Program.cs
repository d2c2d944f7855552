using System;
using System.IO;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Obrotro.GroupPolicy.Utilities;

// Reads two version tokens as "scopes:versions" (bit indexes, comma-separated, e.g. 0,1:5) and
// prints what VersionToken computes from them; then looks up the account and organizational unit
// named by the third argument and prints the trace lines the library wrote to its log file.
class Program
{
    static void Main(string[] args)
    {
        var provider = (LogFileProvider)LogFileProvider.Create("GpUtilities", Path.Combine(Path.GetTempPath(), "GroupPolicyUtilitiesExample"), dailyLog: false);
        File.Delete(provider.FilePathName);
        TraceProviderFactory.ExternalProviderLoader = (providerType, moduleName) => provider;

        var left = Parse(args[0]);
        var right = Parse(args[1]);
        Console.WriteLine("Match: {0}, Equal: {1}, CanRead: {2}, CanWrite: {3}", left.Match(right), left == right, left.CanRead(right), left.CanWrite(right));
        Console.WriteLine("A | B:{0}", left | right);
        Console.WriteLine("A & B:{0}", left & right);

        var proxies = new NonUiProxies();
        Console.WriteLine("SID of '{0}': {1}", args[2], proxies.LookupAccountSid(args[2]) ?? "<none>");
        Console.WriteLine("OUs named '{0}': {1}", args[2], proxies.LookupOrgUnit(args[2]).Count);

        Console.WriteLine("Trace lines in {0}:", provider.FilePathName);
        foreach (var line in File.ReadAllLines(provider.FilePathName))
        {
            Console.WriteLine("  " + line);
        }
    }

    static VersionToken Parse(string text)
    {
        var parts = text.Split(':');
        return new VersionToken(Bits(parts[0]), Bits(parts[1]));
    }

    static bool[] Bits(string indexes)
    {
        var bits = new bool[VersionToken.MaxNumberOfVersions];
        foreach (var index in indexes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse))
        {
            bits[index] = true;
        }
        return bits;
    }
}
