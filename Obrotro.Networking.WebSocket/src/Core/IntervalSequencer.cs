/*
 * Supplies growing retry intervals. FibonacciTimeSpan produces multiples of a unit along the
 * Fibonacci sequence up to a cap, and FibonacciIntervalSequencer exposes it through
 * IIntervalSequencer with a Reset that restarts the sequence from one unit.
 * SequencedTimerEventArgs carries what a SequencedTimer passes to its handlers.
 */
using System;

namespace Obrotro.Networking.WebSocket.Core
{
    public interface IIntervalSequencer
    {
        TimeSpan MaxInterval { get; }

        bool IsReset { get; }

        TimeSpan GetNext();

        void Reset();
    }

    public static class IntervalSequencer
    {
        public static readonly TimeSpan DefaultMaxInterval = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Fibonacci steps of a unit (1, 1, 2, 3, 5, ... units), capped at a maximum.
    /// </summary>
    public class FibonacciTimeSpan
    {
        private readonly TimeSpan m_unit;
        private readonly TimeSpan m_max;
        /// <summary>
        /// m_previous and m_current are consecutive Fibonacci numbers, starting at 0 and 1;
        /// m_current is the multiplier for the next result.
        /// </summary>
        private long m_previous;
        private long m_current = 1;

        /// <summary>
        /// One second steps up to IntervalSequencer.DefaultMaxInterval.
        /// </summary>
        public FibonacciTimeSpan()
            : this(TimeSpan.FromSeconds(1), IntervalSequencer.DefaultMaxInterval)
        {
        }

        public FibonacciTimeSpan(TimeSpan unit, TimeSpan max)
        {
            m_unit = unit;
            m_max = max;
        }

        public TimeSpan GetNext()
        {
            // Example with a one-second unit and a five-minute cap: results run 1, 1, 2, 3, 5, 8
            // seconds and so on up to 233 seconds. The next step, 377 seconds, reaches the cap, so
            // from then on every call returns five minutes and the counters stop advancing.
            var next = TimeSpan.FromTicks(m_unit.Ticks * m_current);
            if (next >= m_max)
            {
                return m_max;
            }
            var sum = m_previous + m_current;
            m_previous = m_current;
            m_current = sum;
            return next;
        }
    }

    public class FibonacciIntervalSequencer : IIntervalSequencer
    {
        private readonly TimeSpan m_unit;
        private FibonacciTimeSpan m_sequence;
        /// <summary>
        /// True from construction, and again after Reset, until the next GetNext call.
        /// </summary>
        private bool m_isReset = true;

        /// <summary>
        /// Null arguments take one second steps up to IntervalSequencer.DefaultMaxInterval.
        /// </summary>
        public FibonacciIntervalSequencer(TimeSpan? unit, TimeSpan? maxInterval)
        {
            m_unit = unit ?? TimeSpan.FromSeconds(1);
            MaxInterval = maxInterval ?? IntervalSequencer.DefaultMaxInterval;
            m_sequence = new FibonacciTimeSpan(m_unit, MaxInterval);
        }

        public TimeSpan MaxInterval { get; }

        public bool IsReset => m_isReset;

        public TimeSpan GetNext()
        {
            m_isReset = false;
            return m_sequence.GetNext();
        }

        /// <summary>
        /// A fresh FibonacciTimeSpan makes the next GetNext return one unit again.
        /// </summary>
        public void Reset()
        {
            m_sequence = new FibonacciTimeSpan(m_unit, MaxInterval);
            m_isReset = true;
        }
    }

    public class SequencedTimerEventArgs : EventArgs
    {
        public SequencedTimerEventArgs(SequencedTimer timer, DateTime sequenceStart, TimeSpan elapsedSinceSequenceStart, TimeSpan nextInterval, bool isLongInterval, TimeSpan timeToNextLongIntervalRun)
        {
            Timer = timer;
            SequenceStart = sequenceStart;
            ElapsedSinceSequenceStart = elapsedSinceSequenceStart;
            NextInterval = nextInterval;
            IsLongInterval = isLongInterval;
            TimeToNextLongIntervalRun = timeToNextLongIntervalRun;
        }

        public SequencedTimer Timer { get; }

        public DateTime SequenceStart { get; }

        public TimeSpan ElapsedSinceSequenceStart { get; }

        public TimeSpan NextInterval { get; }

        public bool IsLongInterval { get; }

        public TimeSpan TimeToNextLongIntervalRun { get; }

        /// <summary>
        /// The only member a handler can change; all the others are fixed when the arguments are
        /// made.
        /// </summary>
        public TimeSpan ResetDelay { get; set; }
    }
}
