using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// Lets a developer attach a debugger at start: when HKLM\RegBasePath\SubkeyName holds a
    /// DWORD "WaitForDebugger" of N > 0, start waits up to N seconds for a debugger.
    /// </summary>
    public static class DebuggerSupport
    {
        public static string RegBasePath { get; set; }

        public static string SubkeyName { get; set; }

        public static void WaitForDebuggerAttached()
        {
            if (string.IsNullOrEmpty(RegBasePath))
                return;
            using (var key = Registry.LocalMachine.OpenSubKey(RegBasePath + "\\" + SubkeyName))
            {
                if (!(key?.GetValue("WaitForDebugger") is int seconds) || seconds <= 0)
                    return;
                var stopwatch = Stopwatch.StartNew();
                while (!Debugger.IsAttached && stopwatch.Elapsed < TimeSpan.FromSeconds(seconds))
                    Thread.Sleep(250);
            }
        }
    }
}
