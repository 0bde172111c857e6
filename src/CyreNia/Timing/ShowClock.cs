using System;

namespace CyreNia
{
    /// <summary>
    /// Where the show is, worked out from what has played rather than from a stopwatch.
    /// </summary>
    public static class ShowClock
    {
        /// <summary>The show clock's tick, in milliseconds.</summary>
        public const int TickMs = 33;

        /// <summary>Where the show is: the start plus what has played (never less than nothing),
        /// clamped to the track's length.</summary>
        public static double Simulated(double startSeconds, double playedMs, double lengthSeconds)
        {
            // Start 5 s, played 2500 ms, length 6 s: min(7.5, 6) = 6. A negative playedMs counts
            // as 0.
            return Math.Min(startSeconds + Math.Max(0, playedMs) / 1000, lengthSeconds);
        }
    }
}
