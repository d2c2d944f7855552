using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// A named source of trace lines. Each line goes to the module's TraceProvider. A format is
    /// passed to string.Format only when arguments follow it, so a plain message may hold braces.
    /// </summary>
    public class TraceModule
    {
        private readonly string m_moduleName;
        private TraceProvider m_traceProvider;

        public TraceModule(string moduleName)
        {
            m_moduleName = moduleName;
        }

        /// <summary>
        /// Chosen by TraceProviderFactory the first time it is needed; set to null to have it chosen
        /// again.
        /// </summary>
        public TraceProvider TraceProvider
        {
            get => m_traceProvider ?? (m_traceProvider = TraceProviderFactory.CreateProvider(m_moduleName));
            set => m_traceProvider = value;
        }

        public void TraceError(string format, params object[] args) => Trace(CdfClass.Error, null, Format(format, args));

        public void TraceError(TC tc, string format, params object[] args) => Trace(CdfClass.Error, tc, Format(format, args));

        public void TraceWarning(string format, params object[] args) => Trace(CdfClass.Warning, null, Format(format, args));

        public void TraceWarning(TC tc, string format, params object[] args) => Trace(CdfClass.Warning, tc, Format(format, args));

        public void TraceInformation(string format, params object[] args) => Trace(CdfClass.Information, null, Format(format, args));

        public void TraceInformation(TC tc, string format, params object[] args) => Trace(CdfClass.Information, tc, Format(format, args));

        public void TraceVerbose(string format, params object[] args) => Trace(CdfClass.Verbose, null, Format(format, args));

        public void TraceVerbose(TC tc, string format, params object[] args) => Trace(CdfClass.Verbose, tc, Format(format, args));

        public void TraceEntry(string format, params object[] args) => TraceEntry((TC)null, format, args);

        public void TraceEntry(TC tc, string format, params object[] args) => Trace(CdfClass.Verbose, tc, "Entry: " + Format(format, args));

        public void TraceExit(string format, params object[] args) => TraceExit((TC)null, format, args);

        public void TraceExit(TC tc, string format, params object[] args) => Trace(CdfClass.Verbose, tc, "Exit: " + Format(format, args));

        public IDisposable TraceEntryExit(string format, params object[] args) => TraceEntryExit((TC)null, format, args);

        /// <summary>
        /// Traces the entry now and the exit, with the same text, when the result is disposed.
        /// </summary>
        public IDisposable TraceEntryExit(TC tc, string format, params object[] args)
        {
            var text = Format(format, args);
            Trace(CdfClass.Verbose, tc, "Entry: " + text);
            return new Scope(stopwatch => Trace(CdfClass.Verbose, tc, "Exit: " + text));
        }

        public IDisposable TracePerformance(string format, params object[] args) => TracePerformance((TC)null, format, args);

        /// <summary>
        /// Traces one line when the result is disposed. "{Elapsed}" in the format, written singly or
        /// doubled, becomes the time taken.
        /// </summary>
        public IDisposable TracePerformance(TC tc, string format, params object[] args)
        {
            return new Scope(stopwatch =>
            {
                var elapsed = stopwatch.Elapsed.ToString();
                Trace(CdfClass.Information, tc, Format(format.Replace("{{Elapsed}}", elapsed).Replace("{Elapsed}", elapsed), args));
            });
        }

        /// <summary>
        /// Traces message(stopwatch) when the result is disposed; name only tells the measurement
        /// apart at the call.
        /// </summary>
        public IDisposable TracePerformance(string name, Func<Stopwatch, string> message)
        {
            return new Scope(stopwatch => Trace(CdfClass.Information, null, message(stopwatch)));
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private void Trace(CdfClass cdfClass, TC tc, string message)
        {
            TraceProvider.Write(m_moduleName, cdfClass, tc, message);
        }

        private sealed class Scope : IDisposable
        {
            private readonly Stopwatch m_stopwatch = Stopwatch.StartNew();
            private Action<Stopwatch> m_end;

            public Scope(Action<Stopwatch> end)
            {
                m_end = end;
            }

            public void Dispose()
            {
                m_stopwatch.Stop();
                m_end?.Invoke(m_stopwatch);
                m_end = null;
            }
        }
    }

    /// <summary>
    /// Static tracing under the module name that T's [TraceModule] attribute gives.
    /// </summary>
    public class TraceModule<T> where T : TraceModuleInstaller
    {
        private static readonly TraceModule s_module = new TraceModule(
            typeof(T).GetCustomAttributes(typeof(TraceModuleAttribute), false).Cast<TraceModuleAttribute>().FirstOrDefault()?.ModuleName ?? typeof(T).Name);

        protected TraceModule()
        {
        }

        public static void TraceInformation(string format, params object[] args) => s_module.TraceInformation(format, args);

        public static void TraceError(string format, params object[] args) => s_module.TraceError(format, args);
    }

    /// <summary>
    /// Base of the class that names a trace module through its [TraceModule] attribute.
    /// </summary>
    public abstract class TraceModuleInstaller
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TraceModuleAttribute : Attribute
    {
        public TraceModuleAttribute(string moduleName, string moduleGuid)
        {
            ModuleName = moduleName;
            ModuleGuid = moduleGuid;
        }

        public string ModuleName { get; }

        /// <summary>
        /// The module's CDF GUID; null when it has none.
        /// </summary>
        public string ModuleGuid { get; }
    }
}
