using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace CyreNia.Import
{
    // How a file's rows are timed: by one of its columns, or at a fixed interval.
    public sealed class FileTiming
    {
        /// <summary>
        /// Used by the constructor below; Times reads FrameRate only for frames and IntervalMs only
        /// when there is no time column.
        /// </summary>
        public const double DefaultFrameRate = 30.0;
        public const double DefaultIntervalMs = 100.0;

        /// <summary>
        /// Column 0 is the time column unless the caller picks another, or one outside the table,
        /// which times rows by IntervalMs instead.
        /// </summary>
        public FileTiming()
        {
            TimeColumn = 0;
            FrameRate = DefaultFrameRate;
            IntervalMs = DefaultIntervalMs;
        }

        public int TimeColumn { get; set; }
        public TimeUnits Units { get; set; }
        public double FrameRate { get; set; }
        public double IntervalMs { get; set; }
        /// <summary>
        /// Every field is a value type, so the member-wise copy shares nothing with the original.
        /// </summary>
        public FileTiming Clone() { return (FileTiming)MemberwiseClone(); }
    }

    // The times of a file's rows in milliseconds, whatever the file's own unit or step.
    public sealed class FileTimes
    {
        internal FileTimes(double[] timesMs, double stepMs, TimeProblem problem, int problemRow,
            double expectedMs, double foundMs)
        {
            TimesMs = timesMs;
            StepMs = stepMs;
            Problem = problem;
            ProblemRow = problemRow;
            ExpectedMs = expectedMs;
            FoundMs = foundMs;
        }

        // The time of each row, in milliseconds. Kept even when the column has a problem.
        public double[] TimesMs { get; private set; }

        // The step this file will be resampled at (TimeProblem.None) or the step that was looked
        // for (TimeProblem.Uneven); 0 otherwise.
        public double StepMs { get; private set; }

        /// <summary>
        /// ProblemRow is the file's own row number from MotionTable.RowNumbers, not an index into
        /// TimesMs. ExpectedMs and FoundMs are set only for TimeProblem.Uneven and are 0 otherwise.
        /// </summary>
        public TimeProblem Problem { get; private set; }
        public int ProblemRow { get; private set; }
        public double ExpectedMs { get; private set; }
        public double FoundMs { get; private set; }

        public bool IsValid { get { return Problem == TimeProblem.None; } }
        /// <summary>
        /// An empty file reads as starting and ending at 0, so its DurationMs is 0.
        /// </summary>
        public double FirstMs { get { return TimesMs.Length > 0 ? TimesMs[0] : 0; } }
        public double LastMs { get { return TimesMs.Length > 0 ? TimesMs[TimesMs.Length - 1] : 0; } }
        public double DurationMs { get { return LastMs - FirstMs; } }
    }

    public struct Placement
    {
        // Where the file's first sample sits on the clock, and where its track ends.
        public double StartMs;
        public double EndMs;

        public Placement(double startMs, double endMs)
        {
            StartMs = startMs;
            EndMs = endMs;
        }
    }

    // What one chosen column of a file becomes: its samples at a spacing, and its placement.
    public sealed class ImportedTrack
    {
        public ImportedTrack(int intervalMs, double[] values, Placement placement)
        {
            IntervalMs = intervalMs;
            Values = values;
            Placement = placement;
        }

        public int IntervalMs { get; private set; }
        public double[] Values { get; private set; }
        public Placement Placement { get; private set; }

        // The time of the track's last sample, with the first at zero.
        public double EndMs { get { return (Values.Length - 1) * (double)IntervalMs; } }
    }

    public static class ImportTiming
    {
        // The finest spacing the importer will go to.
        public const int MinimumIntervalMs = 10;

        static readonly string[] MillisecondWords = { "ms", "msec", "msecs", "millisecond", "milliseconds" };
        static readonly string[] FrameWords = { "frame", "frames", "fr", "frm" };
        static readonly string[] SecondWords = { "s", "sec", "secs", "second", "seconds" };

        // The clock steps offered for import.
        public static readonly int[] Suggestions = { 10, 20, 25, 50, 100 };

        /// <summary>
        /// A gap may differ from the mean step by a quarter of it: at a 20 ms step, gaps from 15 to
        /// 25 ms pass.
        /// </summary>
        const double StepTolerance = 0.25;
        /// <summary>
        /// Times closer than this, in milliseconds, count as equal. WrittenPrecision also uses it
        /// as a relative slack.
        /// </summary>
        const double SameTimeMs = 0.000001;

        // --------------------------------------------------------------------------------------
        // Units

        public static TimeUnits UnitsFromHeader(IEnumerable<string> headerCells, TimeUnits fallback)
        {
            // "time_ms", "Frame (n)", "Sec" are split into words on every character that is not
            // a letter.
            var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each cell is split on its own non-letter characters, so digits split too: "ms2"
            // yields "ms". Blank cells add nothing, and with no known word the fallback is
            // returned.
            foreach (var cell in headerCells.Where(c => !string.IsNullOrWhiteSpace(c)))
                foreach (var word in cell.Split(cell.Where(ch => !char.IsLetter(ch)).Distinct().ToArray(),
                    StringSplitOptions.RemoveEmptyEntries))
                    words.Add(word);
            // Milliseconds win over frames, and frames over seconds, when a header names more than
            // one: "time (s)" beside "frame" gives Frames.
            if (MillisecondWords.Any(words.Contains)) return TimeUnits.Milliseconds;
            if (FrameWords.Any(words.Contains)) return TimeUnits.Frames;
            if (SecondWords.Any(words.Contains)) return TimeUnits.Seconds;
            return fallback;
        }

        // The header cell of the given column in every header row that reaches it.
        public static IEnumerable<string> HeaderCells(MotionTable table, int column)
        {
            // Header rows too short to reach the column are skipped; a negative column yields
            // nothing.
            return table.HeaderRows
                .Where(row => column >= 0 && column < row.Length)
                .Select(row => row[column]);
        }

        // Milliseconds in one unit; NaN for frames at a frame rate that is not a usable number.
        public static double MillisecondsPer(TimeUnits units, double frameRate)
        {
            switch (units)
            {
                case TimeUnits.Milliseconds: return 1;
                // At 30 frames per second one frame is 33.33 ms. A rate of 0 or below gives NaN,
                // which Times reports as TimeProblem.Missing at the first row when there is one.
                case TimeUnits.Frames: return frameRate > 0 ? 1000.0 / frameRate : double.NaN;
                // Seconds, and any other unit, are 1000 ms.
                default: return 1000;
            }
        }

        // --------------------------------------------------------------------------------------
        // What the file says about time, before any of the app's numbers are consulted.

        public static FileTimes Times(MotionTable table, FileTiming timing)
        {
            int rows = table.RowCount;
            var times = new double[rows];
            // With no usable time column, row i sits at i * IntervalMs. The times are filled in
            // even when a problem is returned.
            if (timing.TimeColumn < 0 || timing.TimeColumn >= table.ColumnCount)
            {
                double step = timing.IntervalMs;
                for (int i = 0; i < rows; i++) times[i] = i * step;
                if (rows < 2)
                    return new FileTimes(times, 0, TimeProblem.TooFewRows,
                        rows > 0 ? table.RowNumbers[0] : 0, 0, 0);
                // A step of 0 or less gives times that never increase, so it is reported as that,
                // at the second row.
                if (step <= 0)
                    return new FileTimes(times, 0, TimeProblem.NotIncreasing, table.RowNumbers[1], 0, 0);
                return new FileTimes(times, step, TimeProblem.None, 0, 0, 0);
            }

            var column = table.Columns[timing.TimeColumn];
            double perUnit = MillisecondsPer(timing.Units, timing.FrameRate);
            for (int i = 0; i < rows; i++)
            {
                // The loop stops at the first blank or non-increasing time; TimesMs after that row
                // stay 0.
                times[i] = column[i] * perUnit;
                if (double.IsNaN(times[i]))
                    return new FileTimes(times, 0, TimeProblem.Missing, table.RowNumbers[i], 0, 0);
                // Two equal times count as not increasing.
                if (i > 0 && times[i] <= times[i - 1])
                    return new FileTimes(times, 0, TimeProblem.NotIncreasing, table.RowNumbers[i], 0, 0);
            }
            // This is checked after the loop, so a single blank time reports Missing rather than
            // TooFewRows.
            if (rows < 2)
                return new FileTimes(times, 0, TimeProblem.TooFewRows,
                    rows > 0 ? table.RowNumbers[0] : 0, 0, 0);

            // This is the mean step from the end points. Times 0, 10, 20, 31 give 31 / 3 = 10.33
            // ms and a tolerance of 2.58 ms.
            double step0 = (times[rows - 1] - times[0]) / (rows - 1);
            double tolerance = StepTolerance * step0;
            // A column written to a coarse precision is allowed the writer's rounding, up to
            // three quarters of a step, when that precision is below its median step.
            double precision = WrittenPrecision(column, rows) * perUnit;
            // A 15 ms step written in seconds to two decimals (0.00, 0.02, 0.03, 0.05, 0.06) has
            // gaps alternating 20 and 10, a mean of 15, a median of 20 and a precision of 10. The
            // tolerance grows from 3.75 to min(10, 11.25) = 10, so every gap passes. A precision
            // of 0 leaves the tolerance as it was. A precision as large as the step, as with whole
            // frame numbers, widens nothing.
            if (precision < 0.9 * MedianStep(times, rows))
                tolerance = Math.Max(tolerance, Math.Min(precision, 0.75 * step0));
            for (int i = 1; i < rows; i++)
            {
                double gap = times[i] - times[i - 1];
                // Only the first gap out of tolerance is reported; ExpectedMs is where that row
                // should have been.
                if (Math.Abs(gap - step0) > tolerance)
                    return new FileTimes(times, step0, TimeProblem.Uneven, table.RowNumbers[i],
                        times[i - 1] + step0, times[i]);
            }
            // The step can be fractional: 33.33 ms at 30 frames per second.
            return new FileTimes(times, step0, TimeProblem.None, 0, 0, 0);
        }

        // The median of the first 2000 steps.
        static double MedianStep(double[] times, int rows)
        {
            // 2001 times give 2000 gaps. Times calls this only with at least two rows, so there is
            // always a gap. With an even count, the upper of the two middle gaps is taken.
            int n = Math.Min(rows, 2001);
            var gaps = new double[n - 1];
            for (int i = 1; i < n; i++) gaps[i - 1] = times[i] - times[i - 1];
            Array.Sort(gaps);
            return gaps[gaps.Length / 2];
        }

        // The coarsest power of ten, from 1 down to 1e-9, of which every one of the first 2000
        // times is a multiple; 0 when there is none.
        static double WrittenPrecision(double[] column, int rows)
        {
            int n = Math.Min(rows, 2000);
            // Powers are tried from 1 downwards, so the first that fits is the coarsest. The test
            // is on the column's own values, before conversion to milliseconds, and Times has
            // already ruled out NaN.
            for (int exponent = 0; exponent <= 9; exponent++)
            {
                double quantum = Math.Pow(10.0, -exponent);
                bool every = true;
                for (int i = 0; i < n && every; i++)
                {
                    double scaled = column[i] / quantum;
                    // The relative slack absorbs binary rounding, such as 0.3 / 0.1 giving
                    // 2.9999999999999996.
                    if (Math.Abs(scaled - Math.Round(scaled)) > SameTimeMs * Math.Max(1, Math.Abs(scaled)))
                        every = false;
                }
                if (every) return quantum;
            }
            return 0;
        }

        // --------------------------------------------------------------------------------------
        // Steps and placement, in milliseconds.

        // A whole number of milliseconds, at least the smallest the importer handles.
        public static bool IsWholeMilliseconds(double stepMs)
        {
            double rounded = Math.Round(stepMs);
            // 20.0004 counts as 20; 33.333, and anything below 10, do not.
            return Math.Abs(stepMs - rounded) <= 0.001 && rounded >= MinimumIntervalMs;
        }

        // The file's own step where it is whole milliseconds, else the highest suggestion that
        // does not exceed it.
        public static int SuggestImportAt(double stepMs)
        {
            // A step of 33.33 ms gives 25. Below 10 ms it gives 10, the first suggestion, though
            // that exceeds the step. Suggestions must be in ascending order for the loop to keep
            // the highest.
            if (IsWholeMilliseconds(stepMs)) return (int)Math.Round(stepMs);
            int best = Suggestions[0];
            foreach (var choice in Suggestions)
                if (choice <= stepMs + SameTimeMs) best = choice;
            return best;
        }

        // The number of samples a track at the given spacing holds to reach the given moment:
        // the first at zero, then every interval to the first at or after it.
        public static int PointCount(double endMs, int intervalMs)
        {
            if (intervalMs <= 0) return 0;
            // An end of 1000 ms at 20 ms gives 51 samples, 0 to 1000; an end of 1005 ms gives 52,
            // the last at 1020. A negative end gives one sample. Subtracting SameTimeMs keeps a
            // quotient a hair above a whole number from adding a sample.
            return (int)Math.Ceiling(Math.Max(0, endMs) / intervalMs - SameTimeMs) + 1;
        }

        // Every valid file starts together at the earliest of them; a file that can't be read has
        // no clock.
        public static double[] DefaultStarts(IList<FileTimes> files)
        {
            return DefaultStarts(files, files.Select(f => true).ToList());
        }

        public static double[] DefaultStarts(IList<FileTimes> files, IList<bool> setTheClock)
        {
            // setTheClock runs parallel to files and must be at least as long. Only valid,
            // non-empty files that set the clock decide the earliest start.
            var clock = files.Where((f, i) => setTheClock[i] && f != null && f.IsValid && f.TimesMs.Length > 0).ToList();
            double earliest = clock.Count > 0 ? clock.Min(f => f.FirstMs) : 0;
            // First times of 500 and 1200 ms give starts of 0 and 700. A valid file that starts
            // before the earliest without setting the clock is put at 0. Null or invalid files get
            // 0, and so do all files when none sets the clock.
            return files.Select((f, i) => f != null && f.IsValid && f.TimesMs.Length > 0 && clock.Count > 0
                ? Math.Max(0, f.FirstMs - earliest) : 0.0).ToArray();
        }

        // One placement out of a start and a duration per file.
        public static Placement[] Place(IList<double> startsAtMs, IList<double> durationMs, LengthOption option)
        {
            // durationMs runs parallel to startsAtMs. With no files the result is empty.
            var ends = startsAtMs.Select((s, i) => s + durationMs[i]).ToArray();
            double last = ends.Length > 0 ? ends.Max() : 0;
            var placements = new Placement[ends.Length];
            for (int i = 0; i < ends.Length; i++)
            {
                switch (option)
                {
                    case LengthOption.FillStart:
                        // Take starts 0 and 0 with durations 1000 and 600. FillStart places the
                        // second file at 400 to 1000, FillEnd at 0 to 1000, and otherwise it stays
                        // at 0 to 600.
                        placements[i] = new Placement(startsAtMs[i] + (last - ends[i]), last);
                        break;
                    case LengthOption.FillEnd:
                        placements[i] = new Placement(startsAtMs[i], last);
                        break;
                    default:
                        placements[i] = new Placement(startsAtMs[i], ends[i]);
                        break;
                }
            }
            return placements;
        }

        // --------------------------------------------------------------------------------------
        // Resampling, with the file's own values kept as they are.

        // The samples of one column at the clock's spacing from zero to the placement's end.
        // Blank samples are skipped and the readable ones on either side interpolated; before the
        // first readable sample its value holds, after the last the last value holds. Null when
        // the column holds no readable value at all.
        public static double[] Resample(double[] timesMs, double[] values, Placement placement,
            int intervalMs, CancellationToken token)
        {
            // Unlike PointCount, which returns 0 here, a spacing of 0 or less is an error.
            if (intervalMs <= 0) throw new ArgumentOutOfRangeException("intervalMs");
            int readable = 0;
            for (int i = 0; i < values.Length; i++) if (!double.IsNaN(values[i])) readable++;
            if (readable == 0) return null;
            var times = new double[readable];
            var readings = new double[readable];
            // The file's first row, readable or not, moves to the placement's start: a file
            // starting at 500 ms and placed at 0 gets a lead of -500. timesMs must be increasing
            // and at least as long as values.
            double lead = placement.StartMs - (timesMs.Length > 0 ? timesMs[0] : 0);
            for (int i = 0, out0 = 0; i < values.Length; i++)
            {
                if (double.IsNaN(values[i])) continue;
                times[out0] = timesMs[i] + lead;
                readings[out0] = values[i];
                out0++;
            }
            // Samples run to the placement's end, which FillEnd can put past the file's last time;
            // those hold the last reading.
            int n = PointCount(placement.EndMs, intervalMs);
            var result = new double[n];
            // Sample times only grow, so the bracket only moves forward and the whole pass is
            // linear.
            int bracket = 0;
            for (int k = 0; k < n; k++)
            {
                // The check runs every 65536 samples, the first included.
                if ((k & 0xFFFF) == 0) token.ThrowIfCancellationRequested();
                double at = k * (double)intervalMs;
                if (at <= times[0] + SameTimeMs) { result[k] = readings[0]; continue; }
                if (at >= times[readable - 1] - SameTimeMs) { result[k] = readings[readable - 1]; continue; }
                while (bracket + 1 < readable && times[bracket + 1] <= at + SameTimeMs) bracket++;
                // A sample within SameTimeMs of a reading takes it as is, without interpolation's
                // rounding.
                if (Math.Abs(at - times[bracket]) <= SameTimeMs) result[k] = readings[bracket];
                else
                {
                    // The next reading exists, because samples at or past the last reading
                    // returned above. Readings of 10 at 100 ms and 20 at 200 ms give 15 at 150 ms.
                    double fraction = (at - times[bracket]) / (times[bracket + 1] - times[bracket]);
                    result[k] = readings[bracket] + (readings[bracket + 1] - readings[bracket]) * fraction;
                }
            }
            return result;
        }
    }
}
