using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.Xaxd.Utils.Windows
{
    /// <summary>
    /// Opens a named mutex, creating it when it does not exist yet.
    /// </summary>
    public static class Mutex
    {
        /// <summary>
        /// retryCount: how often to retry when another process creates or removes it meanwhile.
        /// </summary>
        public static System.Threading.Mutex OpenOrCreate(string name, MutexRights rights, int retryCount)
        {
            for (int i = 0; ; ++i)
            {
                try
                {
                    return System.Threading.Mutex.OpenExisting(name, rights);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    bool createdNew;
                    var mutex = new System.Threading.Mutex(false, name, out createdNew);
                    if (createdNew || i >= retryCount)
                        return mutex;
                    mutex.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Opens a named auto-reset event, creating it when it does not exist yet.
    /// </summary>
    public static class Event
    {
        public static EventWaitHandle OpenOrCreate(string name, EventWaitHandleRights rights, int retryCount)
        {
            for (int i = 0; ; ++i)
            {
                try
                {
                    return EventWaitHandle.OpenExisting(name, rights);
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    bool createdNew;
                    var handle = new EventWaitHandle(false, EventResetMode.AutoReset, name, out createdNew);
                    if (createdNew || i >= retryCount)
                        return handle;
                    handle.Dispose();
                }
            }
        }
    }

    public static class Process
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2_0;
            public IntPtr Reserved2_1;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The parent of this process; null when it is gone or cannot be read.
        /// </summary>
        public static System.Diagnostics.Process GetParentProcess()
        {
            try
            {
                var info = new PROCESS_BASIC_INFORMATION();
                if (NtQueryInformationProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 0, ref info, Marshal.SizeOf(info), out _) != 0)
                    return null;
                return System.Diagnostics.Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static class Services
    {
        /// <summary>
        /// Asks the service control manager to stop the service and waits for it.
        /// </summary>
        public static void StopService(string serviceName, TimeSpan timeout)
        {
            using (var sc = new ServiceController(serviceName))
            {
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
            }
        }
    }

    public static class InstallUtilHelper
    {
        /// <summary>
        /// The InstallUtil arguments for the action ("/i" or "/u"), logging to the console only.
        /// </summary>
        public static string[] BuildInstallUtilArgs(string action)
        {
            return new[] { action, "/LogToConsole=true", "/LogFile=" };
        }

        /// <summary>
        /// Runs the installers of the assembly at path in this process, as InstallUtil does: "/u"
        /// uninstalls, anything else installs. Returns 0, or 1 after a failure (reported on the
        /// console when showOutput).
        /// </summary>
        public static int LaunchInstallUtil(string path, string[] args, bool showOutput, bool waitForExit, bool useNewContext)
        {
            try
            {
                using (var installer = new AssemblyInstaller(path, args.Where(a => !a.StartsWith("/i", StringComparison.OrdinalIgnoreCase) && !a.StartsWith("/u", StringComparison.OrdinalIgnoreCase)).ToArray()) { UseNewContext = useNewContext })
                {
                    var state = new System.Collections.Hashtable();
                    if (args.Any(a => a.Equals("/u", StringComparison.OrdinalIgnoreCase)))
                    {
                        installer.Uninstall(state);
                    }
                    else
                    {
                        installer.Install(state);
                        installer.Commit(state);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                if (showOutput)
                    Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
