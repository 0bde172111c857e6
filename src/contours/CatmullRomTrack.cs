using System;

namespace CyreNia
{
    /// <summary>A path through its markers, over the same
    /// CoolMuscle.Spline.CMSpline.PositionAt the motor evaluates.
    ///
    /// Interpolating Catmull-Rom: the curve passes through every marker, and each
    /// interval is its middle two markers with one either side for the slope.
    /// </summary>
    public sealed class CatmullRomTrack : IAxisTrack
    {
        private readonly double[] y;
        private readonly int time;

        public CatmullRomTrack(double[] markers, int intervalMs)
        {
            if (markers == null || markers.Length < 2)
                throw new ArgumentException("A spline needs at least two points", "markers");
            if (intervalMs < 1)
                throw new ArgumentOutOfRangeException("intervalMs",
                    "The interval must be at least 1 ms");
            // Copied, so later changes to the caller's array do not move the curve.
            y = (double[])markers.Clone();
            time = intervalMs;
        }

        /// <summary>
        /// Each interval spans intervalMs between neighbouring markers, so 4 markers at 100 ms give
        /// 300 ms.
        /// </summary>
        public int LengthMs => (y.Length - 1) * time;

        public double ValueAt(int ms)
        {
            if (ms <= 0) ms = 0;
            // Clamped to the markers; past them the curve would go on into
            // extrapolation.
            if (ms >= LengthMs) ms = LengthMs;
            int at = ms / time;
            int local = ms % time;
            // Only reached at ms == LengthMs, which falls on the last marker past the last
            // interval; it is read as the very end of the last interval. With 3 markers at 100 ms,
            // 200 ms becomes interval 1 at local 100.
            if (at >= y.Length - 1) { at = y.Length - 2; local = time; }

            // The end intervals need a point beyond the end marker; it is the
            // marker next to it mirrored past the end, carrying the slope on.
            double y0, y1, y2, y3;
            // With two markers the one interval is both the first and the last, so both outer
            // points are mirrored; the first-interval case would read y[2].
            if (y.Length == 2)
            {
                y1 = y[0];
                y2 = y[1];
                y0 = y1 - y2 + y1;
                y3 = y2 + y2 - y1;
            }
            else if (at == 0)
            {
                y0 = y[0] - (y[1] - y[0]);
                y1 = y[0];
                y2 = y[1];
                y3 = y[2];
            }
            else if (at == y.Length - 2)
            {
                y0 = y[at - 1];
                y1 = y[at];
                y2 = y[at + 1];
                y3 = y2 + y2 - y1;
            }
            else
            {
                y0 = y[at - 1];
                y1 = y[at];
                y2 = y[at + 1];
                y3 = y[at + 2];
            }

            return CoolMuscle.Spline.CMSpline.PositionAt(y0, y1, y2, y3, local, time);
        }
    }

}
