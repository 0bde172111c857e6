using System;

namespace CyreNia
{
    /// <summary>
    /// Where the time cursor goes between reports. Instead of jumping to each report, the cursor
    /// is placed at the newest report less what's left of one reporting interval since it
    /// arrived - it never runs back and never passes the report.
    /// </summary>
    public sealed class CursorGlide
    {
        private readonly double startSeconds;
        private readonly double intervalMs;
        private double arrivedMs;
        private double shown;
        private double newest = double.NaN;

        /// <param name="intervalMs">how often reports come, in ms (at least 1); the cursor
        /// catches up with a new report over exactly one interval.</param>
        public CursorGlide(double startSeconds, double intervalMs)
        {
            this.startSeconds = startSeconds;
            // An interval under 1 ms is taken as 1.
            this.intervalMs = Math.Max(1, intervalMs);
            shown = startSeconds;
        }

        /// <summary>The report's time, once one has been recorded.</summary>
        public double? Newest => double.IsNaN(newest) ? (double?)null : newest;

        /// <summary>A fresh report: the cursor slides toward it rather than snapping to it.</summary>
        /// <returns>whether the report was newer than the last one.</returns>
        public bool Report(double seconds, double nowMs)
        {
            // Stale or repeated reports are ignored and arrivedMs isn't reset, so the glide in
            // progress carries on.
            if (!double.IsNaN(newest) && seconds <= newest)
                return false;
            newest = seconds;
            arrivedMs = nowMs;
            return true;
        }

        /// <summary>Where the cursor should be at nowMs - never ahead of the newest report and
        /// never behind where it was last shown or the start; null before any report.</summary>
        public double? At(double nowMs)
        {
            if (double.IsNaN(newest))
                return null;
            // Interval 100 ms, report at 10.0 s arrived 40 ms ago: hold 40, moving = 10.0 - 0.060
            // = 9.94 s. From 100 ms on it is exactly 10.0.
            double hold = Math.Min(Math.Max(0, nowMs - arrivedMs), intervalMs);
            double moving = newest - (intervalMs - hold) / 1000;
            // Nothing behind what was already shown, or the start.
            moving = Math.Max(moving, Math.Max(shown, startSeconds));
            // Nothing ahead of the report either.
            moving = Math.Min(moving, newest);
            // At changes state: the next call never shows less than this, even right after a newer
            // report.
            shown = moving;
            return moving;
        }

        /// <summary>Whether the cursor can be taken as settled: there's a report, and more than
        /// one reporting interval and a second have passed since it arrived.</summary>
        public bool Idle(double nowMs)
        {
            // E.g. with 100 ms reports, settled once more than 1100 ms have passed since the
            // newest arrived.
            return !double.IsNaN(newest) && nowMs - arrivedMs > intervalMs + 1000;
        }
    }
}
