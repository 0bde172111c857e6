using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.Generate {

    /// <summary>Compares an axis's column in generated CSV text with a take, and header names with axis names.</summary>
    public static class ColumnMatch {

        /// <summary>How far a column's value may be from the take's and still count as the same; float rounding separates save from load.</summary>
        public const double Tolerance = 0.0001;

        /// <summary>Whether every value of the column is the take's, within <see cref="Tolerance"/>; past the take's end the column must hold the take's last value.</summary>
        public static bool Same(IList<double> column, IList<double> take) {
            // An empty take matches nothing, and a column shorter than the take can't match.
            if (column == null || take == null || take.Count == 0 || column.Count < take.Count) {
                return false;
            }
            for (int i = 0; i < column.Count; i++) {
                // Past the take's end the index clamps to its last value. For example, take [1, 2]
                // matches column [1, 2, 2, 2] but not [1, 2, 3].
                double expected = take[Math.Min(i, take.Count - 1)];
                // NaN needs its own test because Math.Abs(NaN - x) > Tolerance is false, so a NaN
                // would otherwise pass.
                if (double.IsNaN(column[i]) || Math.Abs(column[i] - expected) > Tolerance) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The samples of a take cut at <paramref name="takeIntervalMs"/> resampled onto an <paramref name="intervalMs"/> grid. The take itself when the intervals match or the take's interval isn't known.</summary>
        public static double[] AtInterval(IList<double> take, int takeIntervalMs, int intervalMs) {
            if (take == null) {
                throw new ArgumentNullException("take");
            }
            // When the take is already an array, that same array is returned on the early path
            // below.
            double[] samples = take as double[] ?? take.ToArray();
            // A take interval of zero or less counts as unknown, so the samples come back
            // unchanged.
            if (samples.Length == 0 || takeIntervalMs <= 0 || takeIntervalMs == intervalMs) {
                return samples;
            }
            // The take's own sample times.
            double[] own = new double[samples.Length];
            for (int i = 0; i < own.Length; i++) {
                // Sample i sits at i × takeIntervalMs. For example, four samples at 50 ms sit at
                // 0, 50, 100 and 150, and the placement spans 0 to 150.
                own[i] = (double) i * takeIntervalMs;
            }
            return Import.ImportTiming.Resample(own, samples, new Import.Placement(0, own[own.Length - 1]), intervalMs, System.Threading.CancellationToken.None);
        }

        /// <summary>Whether the two names are the same name, trimmed and case-blind, the way the CSV parser reads a header.</summary>
        public static bool SameName(string a, string b) {
            return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
