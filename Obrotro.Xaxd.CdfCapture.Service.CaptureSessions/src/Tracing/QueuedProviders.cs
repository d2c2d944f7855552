using System;
using System.Collections.Concurrent;
using System.Threading;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Tracing
{
    /// <summary>
    /// Lines are queued by the tracing thread and written by a background thread, so tracing
    /// does not wait on the console or the disk; Flush waits until the queue is empty.
    /// </summary>
    public abstract class QueuedTraceProvider : TraceProvider
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private int _pending;

        protected QueuedTraceProvider()
        {
            new Thread(() =>
            {
                foreach (var write in _queue.GetConsumingEnumerable())
                {
                    try { write(); } catch { }
                    Interlocked.Decrement(ref _pending);
                }
            }) { IsBackground = true, Name = GetType().Name }.Start();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Flush();
        }

        public override void Write(string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            var time = DateTime.Now;
            Interlocked.Increment(ref _pending);
            _queue.Add(() => WriteNow(time, moduleName, cdfClass, tc, message));
        }

        public void Flush()
        {
            while (Volatile.Read(ref _pending) > 0)
            {
                Thread.Sleep(10);
            }
        }

        protected abstract void WriteNow(DateTime time, string moduleName, CdfClass cdfClass, TC tc, string message);
    }

    public sealed class QueuedConsoleProvider : QueuedTraceProvider
    {
        private readonly bool _messageOnly;

        /// <summary>
        /// messageOnly prints the bare message (what a user is told), else the full trace line.
        /// </summary>
        public QueuedConsoleProvider(bool messageOnly)
        {
            _messageOnly = messageOnly;
        }

        protected override void WriteNow(DateTime time, string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            Console.WriteLine(_messageOnly ? message : FormatLine(time, moduleName, cdfClass, tc, message));
        }
    }

    /// <summary>
    /// The private log: &lt;folder&gt;/&lt;name&gt;.yyyy-MM-dd.csv.
    /// </summary>
    public sealed class QueuedCsvProvider : QueuedTraceProvider
    {
        private readonly TraceProvider _csv;

        public QueuedCsvProvider(string folder, string name)
        {
            _csv = CsvProvider.Create(name, folder, true);
        }

        protected override void WriteNow(DateTime time, string moduleName, CdfClass cdfClass, TC tc, string message)
        {
            _csv.Write(moduleName, cdfClass, tc, message);
        }
    }
}
