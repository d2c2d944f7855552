using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// What a record's time stamp counts from.
    /// </summary>
    public enum CdfTimeSource
    {
        TraceStart,
        SystemTime,
    }

    /// <summary>
    /// A record's metadata ("key=value;key" as in TC), read by key.
    /// </summary>
    public interface ICdfTraceRecordMetadata
    {
        bool TryGetValue(string key, out string value);
    }

    public interface IHaveMetadataDictionary
    {
        /// <summary>
        /// The live dictionary: changing it changes the record's metadata.
        /// </summary>
        IDictionary<string, string> GetDictionary();
    }

    /// <summary>
    /// One captured CDF trace line.
    /// </summary>
    public interface ICdfTraceRecord
    {
        long TraceNumber { get; set; }

        DateTime Timestamp { get; }

        int ProcessId { get; }

        int ThreadId { get; }

        int ProcessorNumber { get; }

        string ModuleName { get; }

        CdfClass Class { get; }

        int Level { get; }

        string Message { get; }

        ICdfTraceRecordMetadata Metadata { get; }

        ICdfTraceRecord Clone();
    }

    public interface ICdfCaptureTraceRecordHandler
    {
        void OnHandleRecord(ICdfTraceRecord record);
    }

    public class CdfTraceRecord : ICdfTraceRecord
    {
        private readonly RecordMetadata m_metadata;

        public CdfTraceRecord(ICdfTraceRecord record)
        {
            TraceNumber = record.TraceNumber;
            Timestamp = record.Timestamp;
            ProcessId = record.ProcessId;
            ThreadId = record.ThreadId;
            ProcessorNumber = record.ProcessorNumber;
            ModuleName = record.ModuleName;
            Class = record.Class;
            Level = record.Level;
            Message = record.Message;
            m_metadata = new RecordMetadata(record.Metadata is IHaveMetadataDictionary source ? source.GetDictionary() : null);
        }

        /// <summary>
        /// fileName, function and line name the source; tc is the metadata text ("key=value;key").
        /// </summary>
        public CdfTraceRecord(long traceNumber, DateTime timestamp, CdfTimeSource timeSource, int processId, int threadId, int processorNumber,
            string moduleName, CdfClass cdfClass, int level, string message, string fileName, string function, int line, string tc)
        {
            TraceNumber = traceNumber;
            Timestamp = timestamp;
            ProcessId = processId;
            ThreadId = threadId;
            ProcessorNumber = processorNumber;
            ModuleName = moduleName;
            Class = cdfClass;
            Level = level;
            Message = message;
            m_metadata = new RecordMetadata(new TC(default(TC.Empty), tc).ToMetadataDictionary());
        }

        public long TraceNumber { get; set; }

        public DateTime Timestamp { get; }

        public int ProcessId { get; }

        public int ThreadId { get; }

        public int ProcessorNumber { get; }

        public string ModuleName { get; }

        public CdfClass Class { get; }

        public int Level { get; }

        public string Message { get; }

        public ICdfTraceRecordMetadata Metadata => m_metadata;

        public ICdfTraceRecord Clone() => new CdfTraceRecord(this);

        /// <summary>
        /// The metadata as TC writes it.
        /// </summary>
        public static string FormatMetadata(ICdfTraceRecordMetadata metadata)
        {
            var dictionary = (metadata as IHaveMetadataDictionary)?.GetDictionary();
            return dictionary == null ? string.Empty : string.Join(";", dictionary.Select(item => string.IsNullOrEmpty(item.Value) ? item.Key : item.Key + "=" + item.Value));
        }

        private sealed class RecordMetadata : ICdfTraceRecordMetadata, IHaveMetadataDictionary
        {
            private readonly Dictionary<string, string> m_dictionary;

            public RecordMetadata(IDictionary<string, string> items)
            {
                m_dictionary = items == null ? new Dictionary<string, string>() : new Dictionary<string, string>(items);
            }

            public bool TryGetValue(string key, out string value) => m_dictionary.TryGetValue(key, out value);

            public IDictionary<string, string> GetDictionary() => m_dictionary;
        }
    }

    /// <summary>
    /// Puts records back in time order before they reach the next handler: up to heapSize records
    /// wait in a heap, the earliest leaves when it is full. Records are numbered on the way out.
    /// </summary>
    public class CdfTraceRecordSortingHandler : ICdfCaptureTraceRecordHandler
    {
        private readonly ICdfCaptureTraceRecordHandler m_next;
        private readonly int m_heapSize;
        private readonly SortedList<(DateTime, long), ICdfTraceRecord> m_heap = new SortedList<(DateTime, long), ICdfTraceRecord>();
        private long m_arrival;
        private long m_traceNumber;

        public CdfTraceRecordSortingHandler(ICdfCaptureTraceRecordHandler next, int heapSize, long firstNo)
        {
            m_next = next;
            m_heapSize = heapSize;
            m_traceNumber = firstNo;
        }

        public void OnHandleRecord(ICdfTraceRecord record)
        {
            lock (m_heap)
            {
                m_heap.Add((record.Timestamp, m_arrival++), record);
                if (m_heap.Count > m_heapSize)
                {
                    Pop();
                }
            }
        }

        /// <summary>
        /// Passes on every waiting record and numbers the next ones from firstNo. Returns the
        /// number the next record would have had (1 + the count when numbering began at 1).
        /// </summary>
        public long Flush(long firstNo)
        {
            lock (m_heap)
            {
                while (m_heap.Count > 0)
                {
                    Pop();
                }
                var next = m_traceNumber;
                m_traceNumber = firstNo;
                return next;
            }
        }

        private void Pop()
        {
            var record = m_heap.Values[0];
            m_heap.RemoveAt(0);
            record.TraceNumber = m_traceNumber++;
            m_next.OnHandleRecord(record);
        }
    }
}
