/*
 * Small shared helpers: fixed time spans, a ref-counting disposable contract, a thread-safe moving
 * average, an exception for rejected connections, a stream type, and array and chunking
 * extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Obrotro.Networking.WebSocket.Core
{
    public static class Constants
    {
        public static readonly TimeSpan TimeSpanOneSecond = TimeSpan.FromSeconds(1);

        public static readonly TimeSpan TimeSpanTenSeconds = TimeSpan.FromSeconds(10);
    }

    public interface IRefCountedDisposable : IDisposable
    {
        void AddRef();
    }

    /// <summary>
    /// The average of the last N recorded values.
    /// </summary>
    public class MovingAverage
    {
        /// <summary>
        /// A ring buffer: m_next is the slot the next value overwrites, and m_count is the number
        /// of filled slots, capped at the buffer size.
        /// </summary>
        private readonly int[] m_values;
        private int m_count;
        private int m_next;

        public MovingAverage(int size)
        {
            m_values = new int[size];
        }

        public void Record(int value)
        {
            lock (m_values)
            {
                // Example with size 3: recording 1, 2, 3, 4 leaves [4, 2, 3] with m_next 1 and
                // m_count 3, so Average is 3.
                m_values[m_next] = value;
                m_next = (m_next + 1) % m_values.Length;
                m_count = Math.Min(m_count + 1, m_values.Length);
            }
        }

        public double Average
        {
            get
            {
                lock (m_values)
                {
                    // With no values recorded the result is 0, rather than the exception Average
                    // throws on an empty sequence.
                    return m_count == 0 ? 0d : m_values.Take(m_count).Average();
                }
            }
        }
    }

    [Serializable]
    public class ConnectionRejectedException : Exception
    {
        public ConnectionRejectedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A memory stream that bytes frames are appended to.
    /// </summary>
    public class SegmentedStream : MemoryStream
    {
    }

    public static class Enumerable2
    {
        /// <summary>
        /// A null source gives an empty array instead of throwing.
        /// </summary>
        public static T[] EnumerableToVector<T>(this IEnumerable<T> source) => source == null ? Array.Empty<T>() : source.ToArray();

        public static T[] ToVector<T>(this IEnumerable<T> source) => EnumerableToVector(source);

        public static T[] CollectionToVector<T>(this ICollection<T> source) => EnumerableToVector(source);

        /// <summary>
        /// Splits the items into lists of at most size items.
        /// </summary>
        public static IEnumerable<List<T>> SubsetsOf<T>(this IEnumerable<T> source, int size)
        {
            // A new list is started after each yield because the caller keeps the one it received.
            // Example: five items with size 2 give [a, b], [c, d], [e].
            var subset = new List<T>(size);
            foreach (var item in source)
            {
                subset.Add(item);
                if (subset.Count == size)
                {
                    yield return subset;
                    subset = new List<T>(size);
                }
            }
            if (subset.Count > 0)
            {
                yield return subset;
            }
        }
    }
}
