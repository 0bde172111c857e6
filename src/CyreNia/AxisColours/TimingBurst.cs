using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using log4net;

namespace CyreNia
{
    /// <summary>
    /// What one burst of repeats of an operation costs, reported once: a burst ends when the
    /// next beat comes after a pause longer than IdleMs, and its line gives the total, how many,
    /// the average gap and the longest, and the average and longest of any named parts.
    /// </summary>
    public sealed class TimingBurst
    {
        /// <summary>A pause this long between beats ends a burst.</summary>
        public const double IdleMs = 500;

        private static readonly ILog Log = LogManager.GetLogger(typeof(TimingBurst));
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Bursts of time cursor moves.</summary>
        public static readonly TimingBurst TimeCursor = new TimingBurst("Time cursor", "moves");
        /// <summary>Bursts of the model pane's pose pushes.</summary>
        public static readonly TimingBurst ModelPane = new TimingBurst("Model pane", "poses");
        /// <summary>Bursts of the model window's pose pushes.</summary>
        public static readonly TimingBurst ModelWindow = new TimingBurst("Model window", "poses");

        public static double CursorMovedAt { get; set; }

        /// <summary>Milliseconds since Clock started.</summary>
        public static double NowMs() => Clock.Elapsed.TotalMilliseconds;

        readonly string name;
        readonly string beatsName;
        /// <summary>
        /// Time can be handed in so a test can drive beats; otherwise the shared Clock is used.
        /// </summary>
        readonly Func<double> now;
        double first, last, longestGap;
        int beats;
        readonly List<string> order = new List<string>();
        readonly Dictionary<string, Part> parts = new Dictionary<string, Part>();

        public TimingBurst(string name, string beatsName, Func<double> now = null)
        {
            this.name = name;
            this.beatsName = beatsName;
            this.now = now ?? (Func<double>)NowMs;
        }

        /// <summary>One beat: call when the operation repeats.</summary>
        public void Beat()
        {
            double t = now();
            // The pause is tested before this beat counts, so a long pause ends the old burst and
            // never shows up as its longest gap.
            if (beats > 0 && t - last > IdleMs)
                Flush();
            // first is only set on a burst's first beat; gaps are only measured between beats of
            // the same burst.
            if (beats == 0)
                first = t;
            else
                longestGap = Math.Max(longestGap, t - last);
            last = t;
            beats++;
        }

        /// <summary>Adds one named slice of a beat's cost to the open burst.</summary>
        public void Add(string part, double ms)
        {
            Part p;
            if (!parts.TryGetValue(part, out p))
            {
                // order keeps parts in first-seen order for the line, since the dictionary's own
                // order isn't relied on.
                parts[part] = p = new Part();
                order.Add(part);
            }
            p.Count++;
            p.Total += ms;
            p.Longest = Math.Max(p.Longest, ms);
        }

        /// <summary>Flushes the open burst once it has been quiet for longer than IdleMs.</summary>
        public void FlushIfIdle()
        {
            if (beats > 0 && now() - last > IdleMs)
                Flush();
        }

        /// <summary>FlushIfIdle on each of the shared bursts.</summary>
        public static void FlushIdle()
        {
            TimeCursor.FlushIfIdle();
            ModelPane.FlushIfIdle();
            ModelWindow.FlushIfIdle();
        }

        internal string Line()
        {
            // With 11 beats over 1000 ms, spacing is 1000 / 10 = 100.0 ms; a single beat gives 0.
            double spacing = beats > 1 ? (last - first) / (beats - 1) : 0;
            string s = string.Format(Inv, "{0}: {1:0.00} s, {2} {3}, every {4:0.0} ms (longest {5:0.0})",
                name, (last - first) / 1000, beats, beatsName, spacing, longestGap);
            if (order.Count > 0)
                s += "; " + string.Join(", ", order.Select(k =>
                    string.Format(Inv, "{0} {1:0.0} ms (longest {2:0.0})", k, parts[k].Total / parts[k].Count, parts[k].Longest)));
            return s;
        }

        /// <summary>How many beats the open burst has; for tests.</summary>
        internal int Beats => beats;

        void Flush()
        {
            // A lone beat isn't logged, but the burst is still cleared. first and last needn't be
            // reset: the next beat sets both.
            if (beats > 1)
                Log.Info(Line());
            beats = 0;
            longestGap = 0;
            parts.Clear();
            order.Clear();
        }

        sealed class Part
        {
            public int Count;
            public double Total;
            public double Longest;
        }
    }
}
