using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace CyreNia
{
    /// <summary>
    /// A span divided into the named steps it was spent in, rendered as one line next to the
    /// span's own total.
    /// </summary>
    public sealed class StepTimes
    {
        /// <summary>
        /// Steps shorter than this aren't named, only counted.
        /// </summary>
        public const long ShownFromMs = 5;

        private readonly Stopwatch all = Stopwatch.StartNew();
        private readonly List<KeyValuePair<string, long>> steps = new List<KeyValuePair<string, long>>();

        /// <summary>Runs one step under this timer's total.</summary>
        public void Time(string name, Action step)
        {
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                step();
            }
            finally
            {
                // In finally, so a step that throws is still recorded before the exception carries
                // on.
                steps.Add(new KeyValuePair<string, long>(name, clock.ElapsedMilliseconds));
            }
        }

        /// <summary>The total in ms with what it was spent on, e.g. "20 ms: file 6, read 9, and 2 under 5 ms".</summary>
        public string Text => Describe(all.ElapsedMilliseconds, steps);

        internal static string Describe(long totalMs, IList<KeyValuePair<string, long>> steps)
        {
            // Steps of ShownFromMs or more are named in run order. With file 6, read 9, then steps
            // of 2 and 1 ms, the line is "20 ms: file 6, read 9, and 2 under 5 ms".
            List<string> kept = (from s in steps where s.Value >= ShownFromMs select s.Key + " " + s.Value.ToString(CultureInfo.InvariantCulture)).ToList();
            int under = steps.Count - kept.Count;
            if (under > 0)
                kept.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1} under {2} ms", kept.Count > 0 ? "and" : "all", under, ShownFromMs));
            return totalMs.ToString(CultureInfo.InvariantCulture) + " ms" + (kept.Count > 0 ? ": " + string.Join(", ", kept) : "");
        }
    }
}
