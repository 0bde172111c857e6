// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Spline.CMSpline, the curve the motor runs between its spline points. Computed for real: the
// Catmull-Rom point between y1 and y2, with y0 and y3 giving the slopes at either end.
using System;

namespace CoolMuscle.Spline
{
    public static class CMSpline
    {
        /// <summary>
        /// The position <paramref name="localMs"/> into an interval of <paramref name="intervalMs"/> that runs
        /// from <paramref name="y1"/> to <paramref name="y2"/>, on the Catmull-Rom curve through y0..y3.
        /// </summary>
        public static double PositionAt(double y0, double y1, double y2, double y3, int localMs, int intervalMs)
        {
            if (intervalMs < 1)
            {
                throw new ArgumentOutOfRangeException("intervalMs", "The interval must be at least 1 ms");
            }

            double t = (double)localMs / intervalMs;
            double t2 = t * t;
            double t3 = t2 * t;

            return 0.5 * (2.0 * y1
                + (y2 - y0) * t
                + (2.0 * y0 - 5.0 * y1 + 4.0 * y2 - y3) * t2
                + (3.0 * y1 - y0 - 3.0 * y2 + y3) * t3);
        }
    }
}
