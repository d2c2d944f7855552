using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class Utility
    {
        private const string MachineSidValueName = "MachineSid";

        /// <summary>
        /// "Type.Member" of the caller, e.g. "UpdateAgent.RunUpdater".
        /// </summary>
        public static string GetMemberName(object caller, [CallerMemberName] string memberName = "")
        {
            return caller?.GetType().Name + "." + memberName;
        }

        /// <summary>
        /// The machine account's SID (the SID of the computer name), e.g. "S-1-5-21-1-2-3".
        /// Where advapi32 is missing (not Windows) there is no account database: the SID is then
        /// the MachineSid value under the agent's registry key, and the call throws without it.
        /// </summary>
        public static string GetMachineSid()
        {
            try
            {
                int sidSize = 0, domainSize = 0;
                LookupAccountName(null, Environment.MachineName, null, ref sidSize, null, ref domainSize, out _);
                var sid = new byte[sidSize];
                var domain = new StringBuilder(domainSize);
                if (!LookupAccountName(null, Environment.MachineName, sid, ref sidSize, domain, ref domainSize, out _))
                {
                    throw new InvalidOperationException("LookupAccountName failed with error " + Marshal.GetLastWin32Error());
                }
                return new SecurityIdentifier(sid, 0).Value;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                var sid = RegistryConfiguration.GetSetting<string>(UpdateAgent.Constants.ConfigRegistry, MachineSidValueName, null);
                if (string.IsNullOrEmpty(sid))
                {
                    throw new PlatformNotSupportedException("No account database to read the machine SID from, and no " + MachineSidValueName + " setting.", ex);
                }
                return sid;
            }
        }

        /// <summary>
        /// Restarts the machine at once, after enabling SE_SHUTDOWN_NAME in the process token, which
        /// InitiateSystemShutdownEx requires (LocalSystem holds it disabled). Off Windows (no
        /// advapi32) nothing restarts; the failure is logged.
        /// </summary>
        public static void Reboot()
        {
            try
            {
                int error = EnableShutdownPrivilege();
                if (error != 0)
                {
                    CustomLogger.TraceError("Reboot: enabling " + ShutdownPrivilegeName + " failed with error " + error);
                }
                else if (!InitiateSystemShutdownEx(null, null, 0, true, true, ShutdownReasonMajorApplication | ShutdownReasonMinorInstallation | ShutdownFlagPlanned))
                {
                    CustomLogger.TraceError("Reboot: InitiateSystemShutdownEx failed with error " + Marshal.GetLastWin32Error());
                }
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError("Reboot: " + ex);
            }
        }

        /// <summary>
        /// Enables SE_SHUTDOWN_NAME in this process's token; returns 0, or the Win32 error.
        /// </summary>
        private static int EnableShutdownPrivilege()
        {
            using (var process = Process.GetCurrentProcess())
            {
                if (!OpenProcessToken(process.Handle, TokenAdjustPrivileges | TokenQuery, out IntPtr token))
                {
                    return Marshal.GetLastWin32Error();
                }
                try
                {
                    var privileges = new TokenPrivileges { PrivilegeCount = 1, Attributes = PrivilegeEnabled };
                    if (!LookupPrivilegeValue(null, ShutdownPrivilegeName, out privileges.Luid))
                    {
                        return Marshal.GetLastWin32Error();
                    }
                    // AdjustTokenPrivileges sets the last error even when it succeeds: 0, or
                    // ERROR_NOT_ALL_ASSIGNED (1300) when the token does not hold the privilege.
                    AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero);
                    return Marshal.GetLastWin32Error();
                }
                finally
                {
                    CloseHandle(token);
                }
            }
        }

        /// <summary>
        /// Runs the program and waits for it; returns its exit code.
        /// </summary>
        public static int RunProcessSync(string fileName, string arguments, bool hidden)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = hidden };
            CustomLogger.TraceInfo($"RunProcessSync: {fileName} {arguments}");
            using (var process = Process.Start(startInfo))
            {
                process.WaitForExit();
                CustomLogger.TraceInfo($"RunProcessSync: {fileName} exited with {process.ExitCode}");
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Starts the program and returns without waiting.
        /// </summary>
        public static void RunProcessAsync(string fileName, string arguments)
        {
            CustomLogger.TraceInfo($"RunProcessAsync: {fileName} {arguments}");
            Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }).Dispose();
        }

        private const uint ShutdownReasonMajorApplication = 0x00040000;
        private const uint ShutdownReasonMinorInstallation = 0x00000002;
        private const uint ShutdownFlagPlanned = 0x80000000;
        private const string ShutdownPrivilegeName = "SeShutdownPrivilege";
        private const uint TokenAdjustPrivileges = 0x0020;
        private const uint TokenQuery = 0x0008;
        private const int PrivilegeEnabled = 0x00000002;

        /// <summary>
        /// TOKEN_PRIVILEGES with one LUID_AND_ATTRIBUTES (4-byte packing, as in winnt.h).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref int sidSize, StringBuilder domainName, ref int domainNameSize, out int use);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InitiateSystemShutdownEx(string machineName, string message, uint timeout, bool forceAppsClosed, bool rebootAfterShutdown, uint reason);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TokenPrivileges newState, int bufferLength, IntPtr previousState, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
