using System;
using System.Diagnostics;

namespace RcmAgentCommonLib.Utilities
{
    /// <summary>
    /// A point on a clock that never goes back (unlike DateTime when the wall clock is set), for
    /// measuring how long something took.
    /// </summary>
    public struct MonotonicTime
    {
        private readonly long timestamp;

        private MonotonicTime(long timestamp)
        {
            this.timestamp = timestamp;
        }

        public static MonotonicTime Now => new MonotonicTime(Stopwatch.GetTimestamp());

        public static TimeSpan operator -(MonotonicTime end, MonotonicTime start)
        {
            return TimeSpan.FromTicks((long)((end.timestamp - start.timestamp) * ((double)TimeSpan.TicksPerSecond / Stopwatch.Frequency)));
        }
    }
}
