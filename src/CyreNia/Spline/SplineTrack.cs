using System;

namespace CyreNia
{
    /// <summary>
    /// A track that already knows its values, one per millisecond.
    /// </summary>
    public sealed class SplineTrack : IAxisTrack
    {
        private readonly double[] values;

        /// <param name="valuesPerMs">one value per millisecond from t = 0 - Length+1 entries;
        /// past either end the value holds.</param>
        public SplineTrack(double[] valuesPerMs)
        {
            // At least one value, so values[0] always exists and LengthMs is never negative.
            if (valuesPerMs == null || valuesPerMs.Length == 0)
                throw new ArgumentException("A spline needs at least one value", "valuesPerMs");
            // The array is kept as given, so later changes to it by the caller show through.
            values = valuesPerMs;
        }

        public int LengthMs
        {
            // 1001 values cover 0 to 1000 ms, giving LengthMs 1000.
            get { return values.Length - 1; }
        }

        public double ValueAt(int ms)
        {
            // Before the start the first value holds; past the end the last one does.
            if (ms <= 0)
                return values[0];
            return ms < values.Length ? values[ms] : values[values.Length - 1];
        }
    }
}
