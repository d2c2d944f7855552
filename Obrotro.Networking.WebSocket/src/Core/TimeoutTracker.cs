/*
 * Tracks how much of a fixed time budget remains, measured by a Stopwatch that the constructor
 * starts. HaveTime and TimeLeft read the elapsed time on each access. MinTimeLeft is a separate
 * stored value that only its setter checks. Two trackers count as equal only when they share the
 * same Stopwatch instance, as copies of one tracker do.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Obrotro.Networking.WebSocket.Core
{
    internal struct TimeoutTracker : System.IEquatable<TimeoutTracker>
    {
        private readonly TimeSpan m_timeout;
        private TimeSpan m_minTimeLeft;
        /// <summary>
        /// Only the constructor creates the stopwatch, so a default instance has none to read.
        /// </summary>
        private readonly Stopwatch m_stopwatch;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeoutTracker(TimeSpan timeout)
        {
            m_timeout = timeout;
            m_minTimeLeft = TimeSpan.Zero;
            m_stopwatch = Stopwatch.StartNew();
        }

        public bool HaveTime
        {
            // True while elapsed time is strictly below the timeout, so a zero or negative timeout
            // is false from the start.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_timeout > m_stopwatch.Elapsed;
        }

        public TimeSpan TimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                var timeLeft = m_timeout - m_stopwatch.Elapsed;
                // Clamped at zero once the budget is spent: a 5s timeout after 7s elapsed gives
                // −2s, which is returned as zero.
                return timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.Zero;
            }
        }

        public TimeSpan MinTimeLeft
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => m_minTimeLeft;
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // Rejects negative values. Zero is allowed and is also the initial value.
                if (value < TimeSpan.Zero)
                    throw new System.ArgumentOutOfRangeException(nameof(value));
                m_minTimeLeft = value;
            }

        }

        #region .NET IEquatable implementation.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator ==(TimeoutTracker left, TimeoutTracker right) => Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool operator !=(TimeoutTracker left, TimeoutTracker right) => !Equals(left, right);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Equals(TimeoutTracker other) => Equals(this, other);

        /// <summary>
        /// The stopwatch is compared by reference. Two trackers built separately with the same
        /// timeout are unequal, while copies of one tracker stay equal because a copy of the struct
        /// shares the Stopwatch.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(TimeoutTracker left, TimeoutTracker right) => left.m_timeout == right.m_timeout
                                                                                && left.m_minTimeLeft ==
                                                                                right.m_minTimeLeft &&
                                                                                object.ReferenceEquals(left.m_stopwatch,
                                                                                right.m_stopwatch);

        public override bool Equals(object obj) => obj is TimeoutTracker other && Equals(this, other);

        public override int GetHashCode()
        {
            // XORs the same three parts that Equals compares, so equal trackers get equal hash
            // codes.
            return m_timeout.GetHashCode() ^ m_minTimeLeft.GetHashCode() ^ m_stopwatch.GetHashCode();
        }
        #endregion
    }
}
