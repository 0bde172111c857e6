using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.Import
{
    // Deciding which column feeds which axis by its heading. Headings are split into words at
    // blanks, underscores, dashes, tabs and dots, and compared without case.
    public static class ColumnMatcher
    {
        /// <summary>
        /// Unlike UnitsFromHeader, digits and other punctuation stay inside words.
        /// </summary>
        static readonly char[] Separators = new char[] { ' ', '_', '-', '\t', '.' };

        // Every column with the axis it feeds and how it was matched, a skip where nothing fits;
        // no two columns share an axis. First a column whose words are an axis name, then one
        // whose words end with an axis name, the longest such name; what is left goes by position.
        public static KeyValuePair<int, MatchKind>[] Match(IList<string> columnNames, IList<string> axisNames)
        {
            var result = new KeyValuePair<int, MatchKind>[columnNames.Count];
            var taken = new bool[axisNames.Count];
            var normalised = axisNames.Select(Words).ToList();

            for (int c = 0; c < columnNames.Count; c++)
            {
                // Skip stands until a pass below assigns an axis.
                result[c] = new KeyValuePair<int, MatchKind>(-1, MatchKind.Skip);
                var words = Words(columnNames[c]);
                // A blank heading can't match by name, but it can still take an axis by position.
                if (words.Length == 0) continue;
                for (int a = 0; a < axisNames.Count; a++)
                {
                    // Joined words are compared, so "Pos_X" matches an axis named "pos x". An axis
                    // already taken, or one with no words, is passed over; the first free axis in
                    // list order wins.
                    if (taken[a] || normalised[a].Length == 0 || Normalise(words) != Normalise(normalised[a]))
                        continue;
                    result[c] = new KeyValuePair<int, MatchKind>(a, MatchKind.ByName);
                    taken[a] = true;
                    break;
                }
            }
            // This pass runs only after every exact match is settled, so an exact match in a later
            // column beats a tail match in an earlier one.
            for (int c = 0; c < columnNames.Count; c++)
            {
                if (result[c].Value != MatchKind.Skip) continue;
                var words = Words(columnNames[c]);
                int pick = -1;
                for (int a = 0; a < axisNames.Count; a++)
                {
                    if (taken[a] || !EndsWith(words, normalised[a])) continue;
                    // Column "left arm x" ends with both "arm x" and "x"; the longer, "arm x",
                    // wins. On equal length the earlier axis stays.
                    if (pick < 0 || Normalise(normalised[a]).Length > Normalise(normalised[pick]).Length) pick = a;
                }
                if (pick >= 0)
                {
                    result[c] = new KeyValuePair<int, MatchKind>(pick, MatchKind.ByName);
                    taken[pick] = true;
                }
            }
            // Remaining columns take the free axes in order; once those run out, the rest stay
            // Skip. With axes 0 and 2 free, three leftover columns get 0, 2 and Skip.
            int axis = 0;
            for (int c = 0; c < columnNames.Count; c++)
            {
                if (result[c].Value != MatchKind.Skip) continue;
                while (axis < axisNames.Count && taken[axis]) axis++;
                if (axis >= axisNames.Count) break;
                result[c] = new KeyValuePair<int, MatchKind>(axis, MatchKind.ByPosition);
                taken[axis] = true;
            }
            return result;
        }

        internal static string[] Words(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return new string[0];
            return name.ToLowerInvariant().Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }

        // The words of a name joined, so the separators between them don't count.
        static string Normalise(string[] words)
        {
            return string.Concat(words);
        }

        static bool EndsWith(string[] words, string[] tail)
        {
            // An empty axis name never matches.
            if (tail.Length == 0 || tail.Length > words.Length) return false;
            for (int i = 1; i <= tail.Length; i++)
                if (words[words.Length - i] != tail[tail.Length - i]) return false;
            return true;
        }
    }

    // Checks on a file's columns before import.
    public static class ImportChecks
    {
        // The motor's highest speed.
        public const double MotorMaxRpm = 4000.0;
        // Pulses in one turn.
        public const double PulsesPerTurn = 50000.0;

        // The column's lowest and highest numbers, ignoring blanks; null when it has none.
        public static Tuple<double, double> Range(double[] values)
        {
            double min = double.PositiveInfinity, max = double.NegativeInfinity;
            foreach (var v in values)
            {
                if (double.IsNaN(v)) continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
            // Empty or all-NaN columns leave min above max and give null.
            return min <= max ? Tuple.Create(min, max) : null;
        }

        // The highest change per second of the column's value the motor can follow, given the
        // position's multiple; nothing where the multiple is 0.
        public static double? SpeedLimit(double positionMultiple)
        {
            double multiple = Math.Abs(positionMultiple);
            // Math.Abs of NaN is NaN, which fails the comparison, hence the separate test.
            if (multiple < 1e-12 || double.IsNaN(multiple)) return null;
            // 4000 × 50000 / 60 = 3,333,333 pulses a second; with a multiple of 100 that is 33,333
            // per second.
            return MotorMaxRpm * PulsesPerTurn / 60.0 / multiple;
        }

        // Where the column moves by more than the speed allows between two samples, in
        // milliseconds from its start; null where it never does.
        public static double? TooFastAtMs(double[] values, int intervalMs, double? limit)
        {
            if (limit == null || values == null || intervalMs <= 0) return null;
            // At 20 ms that limit allows 667 per step.
            double allowed = limit.Value * intervalMs / 1000.0;
            // The result is the time of the later sample of the first pair that moves too far. A
            // NaN on either side makes the comparison false, so blanks never count.
            for (int i = 1; i < values.Length; i++)
                if (Math.Abs(values[i] - values[i - 1]) > allowed)
                    return i * (double)intervalMs;
            return null;
        }

        // Whether the chosen columns end at times that differ by more than the widest of their
        // spacings.
        public static bool EndAtDifferentTimes(IList<double> endsMs, IList<int> intervalsMs)
        {
            if (endsMs.Count < 2) return false;
            double latest = endsMs.Max(), earliest = endsMs.Min();
            int finest = intervalsMs.Count > 0 ? intervalsMs.Max() : 0;
            // Ends of 1000 and 1030 ms with spacings of 20 and 50 differ by no more than 50, so
            // this is false. With no spacings, any difference counts.
            return latest - earliest > finest;
        }
    }
}
