using System;

namespace CyreNia.Import
{
    /// <summary>
    /// Reduces a column to one range per column of screen, before it reaches the screen.
    ///
    /// Keeping the range rather than picking every n-th sample keeps the peaks that a
    /// stride would throw away.
    /// </summary>
    public static class PreviewDecimation
    {
        /// <summary>
        /// Computes per-displayed-column min and max over a pane currently showing
        /// [0, endMs] of a column. NaN marks a column with no samples behind it.
        /// </summary>
        public static void MinMax(
            double[] values, double intervalMs, double endMs, int columns,
            out double[] min, out double[] max)
        {
            // Math.Max turns a zero or negative column count into empty arrays instead of a throw,
            // and the NaN fill below then runs zero times.
            min = new double[Math.Max(0, columns)];
            max = new double[Math.Max(0, columns)];
            for (var i = 0; i < columns; i++)
            {
                min[i] = double.NaN;
                max[i] = double.NaN;
            }

            // Bad input still returns arrays of the requested width, all NaN, so a caller can
            // always index them by column.
            if (values is null || columns <= 0 || endMs <= 0 || intervalMs <= 0)
                return;

            // Example: endMs 1000 over 200 columns is 5 ms per column, so sample 7 at a 2 ms
            // interval sits at 14 ms and lands in column 2.
            var msPerColumn = endMs / columns;
            for (var s = 0; s < values.Length; s++)
            {
                var v = values[s];
                // A NaN sample is skipped without ending the scan, so a gap leaves its columns NaN
                // and later samples still count.
                if (double.IsNaN(v))
                    continue;

                // Samples are in time order, so the first one past endMs ends the scan. A sample
                // exactly at endMs is still kept.
                if (s * intervalMs > endMs)
                    break;

                var col = (int)(s * intervalMs / msPerColumn);
                // A sample at exactly endMs divides to column == columns, so it is folded into the
                // last column.
                if (col >= columns)
                    col = columns - 1;

                // NaN here means the column has nothing yet, so its first sample sets both min and
                // max.
                if (double.IsNaN(min[col]) || v < min[col]) min[col] = v;
                if (double.IsNaN(max[col]) || v > max[col]) max[col] = v;
            }
        }

        /// <summary>
        /// The span of gridlines for a pane: 1, 2, 2.5, 5 or 10 times a power of ten, so the
        /// count stays near the target however wide the range is.
        /// </summary>
        public static double NiceStep(double range, int count)
        {
            // The negated test also catches a NaN range, which a plain range <= 0 would let
            // through.
            if (!(range > 0) || count <= 0)
                return 1;

            // Example: range 730 with count 10 gives raw 73, magnitude 10, mantissa 7.3, rounded
            // up to 10, so the step is 100.
            var raw = range / count;
            var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            var mantissa = raw / magnitude;

            // The mantissa only ever rounds up, so the step is never below raw and range / step
            // never exceeds count.
            var nice = mantissa <= 1 ? 1
                : mantissa <= 2 ? 2
                : mantissa <= 2.5 ? 2.5
                : mantissa <= 5 ? 5 : 10;

            return nice * magnitude;
        }
    }
}
