/*
 * Entry point of the listener process, which can be tied to an owner process through
 * -ownerProcessId and then exits when that process ends. It registers callbacks on
 * RealTimeAOTTraceSession.instance that start and stop AoTRealTimeTrace, and then starts a
 * Telemetry TraceListener. Afterwards it reads standard input: "exit" stops the listener and exits
 * with code 0, "interrupt" interrupts it, and any other line is echoed.
 */
using System;
using Telemetry.Tracing;
using System.Diagnostics;

namespace AotListener
{
    /// <summary>
    /// Values passed to Environment.Exit as the process exit code.
    /// </summary>
    enum ExitCode
    {
        NormalExit = 0,
        InvalidArgument = 1,
        FailToStart = 2,
        ParentProcessExit = 3
    }
    static class Program
    {
        private static void SelfExit(ExitCode code)
        {
            Environment.Exit((int)code);
        }

        /// <summary>
        /// If the process cannot be found or watched, the listener exits at once with
        /// ParentProcessExit.
        /// </summary>
        private static void EnableExitAfterParent(int parentId)
        {
            try
            {
                var process = Process.GetProcessById(parentId);
                process.EnableRaisingEvents = true;
                process.Exited += (sender, state) => SelfExit(ExitCode.ParentProcessExit);
            }
            catch
            {
                SelfExit(ExitCode.ParentProcessExit);
            }
        }
        static void Main(string[] args)
        {
            // Sends System.Diagnostics.Trace output to a fixed file in the temp folder.
            TextWriterTraceListener tw = new TextWriterTraceListener(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "myTempFileForAotListener.txt"));
            Trace.Listeners.Add(tw);

            Telemetry.Tracing.TraceListener listener = null;

            var index = Array.FindIndex(args, s =>
            {
                // The switch name is matched case-insensitively, and its value is the next
                // argument.
                return StringComparer.OrdinalIgnoreCase.Compare(s, "-ownerProcessId") == 0;
            });
            if (-1 != index)
            {
                var id = 0;
                // Environment.Exit ends the process, so the value after the last argument is never
                // read.
                if (index == args.Length - 1)
                {
                    TraceLogging.Error("Argument ownerProcessId is unspecified.");
                    SelfExit(ExitCode.InvalidArgument);
                }
                try
                {
                    // A non-numeric value such as "abc" makes int.Parse throw, and the process
                    // exits with InvalidArgument.
                    id = int.Parse(args[index + 1]);
                }
                catch (Exception e)
                {
                    TraceLogging.Error("Parse argument failed: " + e.Message);
                    SelfExit(ExitCode.InvalidArgument);
                }
                EnableExitAfterParent(id);
            }

            try
            {
                // These callbacks only start or stop the ETW trace; the session object decides
                // when they run.
                RealTimeAOTTraceSession.instance.StartRealTimeFunc += () =>
                {
                    TraceLogging.Info("Aot Listener StartRealTimeFunc");
                    AoTRealTimeTrace.StartRealTimeTrace();
                };
                RealTimeAOTTraceSession.instance.StopRealTimeFunc += () =>
                {
                    TraceLogging.Info("Aot Listener StopRealTimeFunc");
                    AoTRealTimeTrace.StopRealTimeTrace();
                };

                TraceLogging.Info("Aot Listener Start");
                listener = new Telemetry.Tracing.TraceListener();
                listener.Start();
                TraceLogging.Info("Aot Listener Started");

            }
            catch (Exception e)
            {
                TraceLogging.Error("Aot Listener Failed to Start: " + e.Message);
                SelfExit(ExitCode.FailToStart);
            }

            // keep alive
            while (true)
            {
                string line = Console.ReadLine();
                if (line == null)
                {
                    // End of input: stop reading; the pipe and the owner-exit handling go on.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
                else if (line == "exit")
                {
                    // Stops the listener and leaves the loop, so the process exits with
                    // NormalExit.
                    listener.Stop();
                    break;
                }
                else if (line == "interrupt")
                {
                    listener.Interrupt();
                }
                else
                {
                    // Other lines are echoed to standard output.
                    Console.WriteLine(line);
                }
            }
            TraceLogging.Info("Aot listener exited normally");
            SelfExit(ExitCode.NormalExit);
        }
    }
}
