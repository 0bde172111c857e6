using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.ViewModel
{
    // Axis ranges for the charts: the defaults, a range for a chart with
    // points in it, and scales shared by series of the same unit.
    public static class ChartRanges
    {
        // What a fresh chart is scaled to before anything has been drawn.
        public static void Default(double sampleMin, double sampleMax, double settingMin, double settingMax,
             out double min, out double max)
        {
            // Each candidate range is used only when both ends are finite and max is above min.
            // The sample range wins over the setting, and -1..1 is the last resort.
            if (Usable(sampleMin, sampleMax)) { min = sampleMin; max = sampleMax; return; }
            if (Usable(settingMin, settingMax)) { min = settingMin; max = settingMax; return; }
            min = -1.0; max = 1.0;
        }

        // The scale to open a chart with. `points` is how many are in it. A
        // range that moves is kept; a flat one outside the default range gets
        // the default range's width, centred on it.
        public static void For(int points, double min, double max, double defaultMin, double defaultMax,
             out double from, out double to)
        {
            // An unusable default is replaced with -1..1, as in Default.
            if (!Usable(defaultMin, defaultMax)) { defaultMin = -1.0; defaultMax = 1.0; }
            // A range that moves is kept as it is, even when it lies inside or across the default
            // range.
            if (points > 0 && !double.IsNaN(min) && !double.IsNaN(max) && Moves(min, max)) { from = min; to = max; return; }
            // No points, no min, or a flat value inside the default range all give the default
            // range.
            if (points == 0 || double.IsNaN(min) || (min >= defaultMin && min <= defaultMax)) { from = defaultMin; to = defaultMax; return; }
            // A flat value outside it is centred in the default's width: default 0..10 and min 20
            // give 15..25.
            double half = (defaultMax - defaultMin) / 2.0;
            from = min - half; to = min + half;
        }
        // Same units share a scale so the axes compare.
        public static void Share(IList<string> units, double[] from, double[] to, double[] lowest, double[] highest)
        {
            // Only units shared by two or more series come here, so a lone series keeps its own
            // range.
            foreach (List<int> group in UnitGroups(units))
            {
                // A series that has nothing in it is left out of the range.
                List<int> filled = group.Where(i => !double.IsNaN(lowest[i]) && !double.IsNaN(highest[i])).ToList();
                // When nothing in the group moves, from and to are left as they were. This also
                // keeps Min and Max off an empty list.
                if (!filled.Any(i => Moves(lowest[i], highest[i]))) continue;
                double lo = filled.Min(i => lowest[i]), hi = filled.Max(i => highest[i]);
                // Every series of the group gets the shared range, the empty ones too.
                foreach (int i in group) { from[i] = lo; to[i] = hi; }
            }
        }

        // The series of a unit group that do not move take the range of those
        // that do, widened to take in their own value.
        public static void Still(IList<string> units, double[] from, double[] to, double[] lowest, double[] highest)
        {
            foreach (List<int> group in UnitGroups(units))
            {
                List<int> filled = group.Where(i => !double.IsNaN(lowest[i]) && !double.IsNaN(highest[i])
                    && Moves(lowest[i], highest[i])).ToList();
                // With no moving series there is no range to take, and Min and Max would meet an
                // empty list.
                if (filled.Count == 0) continue;
                double lo = filled.Min(i => lowest[i]), hi = filled.Max(i => highest[i]);
                foreach (int i in group)
                {
                    // A series with no real lowest/highest is left out, as it is in Share.
                    if (double.IsNaN(lowest[i]) || double.IsNaN(highest[i]) || Moves(lowest[i], highest[i])) continue;
                    // Moving series spanning 0..10 and a still series at 12 give that series
                    // 0..12.
                    from[i] = Math.Min(lo, lowest[i]);
                    to[i] = Math.Max(hi, highest[i]);
                }
            }
        }

        // The series grouped by name of unit. Series without a unit are left
        // out; so are groups of one.
        private static IEnumerable<List<int>> UnitGroups(IList<string> units)
        {
            // Units match without regard to case, after trimming, so "Hz" and " hz " fall in one
            // group.
            var groups = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < units.Count; i++)
            {
                // A null unit counts as blank and is skipped.
                string unit = units[i] == null ? string.Empty : units[i].Trim();
                if (unit.Length == 0) continue;
                List<int> group;
                if (!groups.TryGetValue(unit, out group)) groups[unit] = group = new List<int>();
                group.Add(i);
            }
            return groups.Values.Where(g => g.Count > 1);
        }

        /// <summary>
        /// A NaN at either end never moves, as the comparison is then false.
        /// </summary>
        public static bool Moves(double min, double max) { return max - min > Flat(min, max); }

        private static bool Usable(double min, double max)
        {
            return !double.IsNaN(min) && !double.IsNaN(max) &&
                !double.IsInfinity(min) && !double.IsInfinity(max) && max > min;
        }

        private static double Flat(double min, double max)
        {
            // The tolerance is a billionth of the larger magnitude, never under 1e-9. At 1000 a
            // spread of 5e-7 is still flat.
            return 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(min), Math.Abs(max)));
        }
    }

    // The scales to open a chart with when recording a part with the
    // joystick, around where the chart started, with a 10% margin.
    public sealed class RecordTakeRange
    {
        public const double Margin = 0.10;

        public double? PositionFrom { get; private set; }
        public double? PositionTo { get; private set; }
        public double? SpeedFrom { get; private set; }
        public double? SpeedTo { get; private set; }

        public static RecordTakeRange For(string controlType, double start,
             double positionRange, double speedRange)
        {
            RecordTakeRange range = new RecordTakeRange();
            // object.Equals compares the string contents. Any other control type leaves all four
            // ranges null.
            if (object.Equals(controlType, CyreNia.Localization.UIStrings.RecordingControlTypeJoystickPosition))
            {
                // A positionRange of 100 around a start of 50 gives a half of 55, so -5..105.
                double half = Math.Abs(positionRange) / 2.0 * (1.0 + Margin);
                // A zero range leaves the position range null.
                if (half > 0) { range.PositionFrom = start - half; range.PositionTo = start + half; }
            }
            else if (object.Equals(controlType, CyreNia.Localization.UIStrings.RecordingControlTypeJoystickSpeed))
            {
                double width = Math.Abs(speedRange);
                if (width > 0)
                {
                    // Speed is centred on zero with the margin, so a speedRange of 20 gives
                    // -22..22.
                    range.SpeedFrom = -width * (1.0 + Margin);
                    range.SpeedTo = width * (1.0 + Margin);
                    // Position is the start plus or minus the speed range, without the margin.
                    range.PositionFrom = start - width;
                    range.PositionTo = start + width;
                }
            }
            return range;
        }
    }

    // The horizontal scale while recording: Fit shows the whole take, Scroll
    // keeps the newest samples in view, and the fixed scale shows the saved
    // length from zero.
    public static class RecordTimeView
    {
        public const double Lead = 0.10;
        public const double MinimumWindow = 1.0;

        // Whether the view should be set. `taken`, `window` and `showLength`
        // are the take, the visible length and the saved fixed view length,
        // in seconds.
        public static bool For(FitTypes mode, double taken, double window, double showLength, bool reset,
             out double from, out double to)
        {
            // The visible length is never under a second, so Fit and Scroll never open an empty
            // range.
            window = Math.Max(MinimumWindow, window);
            switch (mode)
            {
                case FitTypes.Fit:
                    // From zero to a little past where the take has run.
                    from = 0.0; to = Math.Max(window, taken * (1.0 + Lead));
                    return true;
                case FitTypes.Scroll:
                    // The newest sample, plus a little room.
                    to = Math.Max(window, taken + window * Lead);
                    from = to - window;
                    return true;
                default:
                    // Only on a reset, and only once the length is known.
                    from = 0.0; to = showLength;
                    // from and to are set even when false is returned.
                    return reset && showLength > 0;
            }
        }
    }

    // Moves the shown end of a recording's time axis on between samples, at
    // most one interval past the newest one, and tells when the samples have
    // stopped coming.
    public sealed class RecordTimeGlide
    {
        private readonly double intervalMs;
        private double arrivedMs;
        private double newest = double.NaN;

        public RecordTimeGlide(double intervalMs)
        {
            // An interval under 1 ms is taken as 1 ms.
            this.intervalMs = Math.Max(1.0, intervalMs);
        }

        public double Shown { get; private set; }

        // The displayed range is in absolute take seconds.
        public bool Report(double seconds, double nowMs)
        {
            // A sample no later than the newest is ignored, so the newest time never runs back.
            if (!double.IsNaN(newest) && seconds <= newest) return false;
            newest = seconds;
            arrivedMs = nowMs;
            // Shown never decreases, so a sample behind a glide already past it leaves it where it
            // is.
            if (seconds > Shown) Shown = seconds;
            return true;
        }

        public bool Advance(double nowMs)
        {
            // Before the first sample there is nothing to glide from.
            if (double.IsNaN(newest)) return false;
            // The glide is the time since the newest sample, never negative and capped at one
            // interval. Newest 3.0 s, 250 ms later, with a 100 ms interval, gives 3.1 s.
            double target = newest + Math.Min(Math.Max(0.0, nowMs - arrivedMs), intervalMs) / 1000.0;
            if (target <= Shown) return false;
            Shown = target;
            return true;
        }

        // No sample for more than an interval and a second.
        public bool Idle(double nowMs)
        {
            // With a 100 ms interval this is idle after more than 1100 ms. It is never idle before
            // the first sample.
            return !double.IsNaN(newest) && nowMs - arrivedMs > intervalMs + 1000.0;
        }
    }

    // A time axis never starts below zero.
    public static class TimeFromZero
    {
        // Moves a range that starts below zero to start at zero, its length
        // kept. Returns whether it moved.
        public static bool Shift(ref double min, ref double max)
        {
            if (min >= 0) return false;
            // A range of -2..8 becomes 0..10.
            max -= min;
            min = 0;
            return true;
        }
        // When a time axis change went below zero, the time axes are set
        // from zero and the other axes are set to their new ranges.
        public static bool Apply(IList<LightningChartLib.WPF.Charting.RangeChangeInfo> time,
             IList<LightningChartLib.WPF.Charting.RangeChangeInfo> others)
        {
            // With no time change below zero, nothing is set and false is returned.
            if (time == null || !time.Any(c => c.NewMin < 0)) return false;
            foreach (var change in time)
            {
                double min = change.NewMin, max = change.NewMax;
                // Every time axis is set, and those already at or above zero are left unchanged by
                // Shift.
                Shift(ref min, ref max);
                // A change with no axis is skipped.
                if (change.Axis != null) change.Axis.SetRange(min, max);
            }
            if (others != null) foreach (var change in others)
            {
                if (change.Axis != null) change.Axis.SetRange(change.NewMin, change.NewMax);
            }
            return true;
        }
    }
}
