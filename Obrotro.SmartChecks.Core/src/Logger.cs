using System.Diagnostics;

namespace Obrotro.SmartChecks.Core
{
    /// <summary>
    /// Trace lines of a check or output processor, written to System.Diagnostics.Trace with the
    /// writer's name in front. Checks and output processors call Close in mid-flow and may log after
    /// it, so Close only flushes the listeners and the logger stays usable.
    /// </summary>
    public class Logger
    {
        private readonly string mName;

        public Logger(string name)
        {
            mName = name;
        }

        public void TraceInformation(string message)
        {
            Trace.TraceInformation(mName + ": " + message);
        }

        public void TraceInformation(string format, params object[] args)
        {
            Trace.TraceInformation(mName + ": " + string.Format(format, args));
        }

        public void TraceWarning(string message)
        {
            Trace.TraceWarning(mName + ": " + message);
        }

        public void Close()
        {
            Trace.Flush();
        }
    }
}
