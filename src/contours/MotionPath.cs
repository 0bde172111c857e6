using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia
{
    /// <summary>An axis held at a single value.</summary>
    public sealed class ConstantTrack : IAxisTrack
    {
        private readonly double value;

        public ConstantTrack(double value)
        {
            this.value = value;
        }

        /// <summary>
        /// A constant has no length: under PathSpan.Longest the other axes set the duration, and
        /// under the shortest span the path is a single sample.
        /// </summary>
        public int LengthMs => 0;

        public double ValueAt(int ms)
        {
            return value;
        }
    }

    /// <summary>An axis from a list of positions, one every interval,
    /// read off as a straight line between them.
    /// </summary>
    public sealed class SampleTrack : IAxisTrack
    {
        /// <summary>
        /// Held by reference, not copied; LivePath keeps adding to the same list and this track
        /// sees each new sample.
        /// </summary>
        private readonly IList<double> samples;

        public SampleTrack(IList<double> samples, int intervalMs)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (intervalMs < 1) throw new ArgumentOutOfRangeException("intervalMs",
                "The interval must be at least 1 ms");
            this.samples = samples;
            IntervalMs = intervalMs;
        }

        public int IntervalMs { get; private set; }

        public int Count { get { return samples.Count; } }

        /// <summary>
        /// Fewer than two samples span no time.
        /// </summary>
        public int LengthMs { get { return samples.Count < 2 ? 0 :
            (samples.Count - 1) * IntervalMs; } }

        public double ValueAt(int ms)
        {
            int last = samples.Count;
            // No samples read as 0.
            if (last == 0) return 0d;
            if (ms <= 0 || last == 1) return samples[0];
            int at = ms / IntervalMs;
            // At or past the last interval the last sample is held, so the line never extrapolates
            // and ValueAt(LengthMs) is exactly the last sample.
            if (at >= last - 1) return samples[last - 1];
            // Fraction into the interval: at 10 ms steps, 25 ms is halfway between samples 2 and
            // 3.
            double f = (double)(ms - at * IntervalMs) / IntervalMs;
            return samples[at] + (samples[at + 1] - samples[at]) * f;
        }
    }

    /// <summary>
    /// Where the motion is at one instant.
    /// </summary>
    public struct PathPoint
    {
        public PathPoint(double timeMs, double x, double y, double z, double speed) : this()
        {
            TimeMs = timeMs;
            X = x;
            Y = y;
            Z = z;
            Speed = speed;
        }

        public double TimeMs { get; private set; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public double Speed { get; private set; }
    }

    /// <summary>A whole motion, sampled, with the arrays ready to draw.
    /// Z is null for a 2D motion.
    /// </summary>
    public sealed class PathData
    {
        /// <summary>
        /// Min and Max throw on an empty array, so every array needs at least one element; Build
        /// always makes at least one.
        /// </summary>
        internal PathData(int[] timeMs, double[] x, double[] y, double[] z, double[] speed, int strideMs)
        {
            TimeMs = timeMs;
            X = x;
            Y = y;
            Z = z;
            Speed = speed;
            StrideMs = strideMs;
            MinX = x.Min();
            MaxX = x.Max();
            MinY = y.Min();
            MaxY = y.Max();
            MinZ = z != null ? z.Min() : 0d;
            MaxZ = z != null ? z.Max() : 0d;
            MaxSpeed = speed.Max();
        }

        public int Count { get { return TimeMs.Length; } }
        /// <summary>How many milliseconds go by between two consecutive points.</summary>
        public int StrideMs { get; private set; }
        /// <summary>
        /// The last sample's time, which Build sets to the full duration even when that is not a
        /// whole stride.
        /// </summary>
        public int DurationMs { get { return TimeMs[TimeMs.Length - 1]; } }
        public bool Is3D { get { return Z != null; } }

        public int[] TimeMs { get; private set; }
        public double[] X { get; private set; }
        public double[] Y { get; private set; }
        public double[] Z { get; private set; }
        public double[] Speed { get; private set; }
        public double MinX { get; private set; }
        public double MaxX { get; private set; }
        public double MinY { get; private set; }
        public double MaxY { get; private set; }
        public double MinZ { get; private set; }
        public double MaxZ { get; private set; }
        public double MaxSpeed { get; private set; }

        public PathPoint this[int i]
        {
            get
            {
                return new PathPoint(TimeMs[i], X[i], Y[i], Z != null ? Z[i] : 0d, Speed[i]);
            }
        }

        /// <summary>Where the motion is at <paramref name="ms"/>, read straight off
        /// the samples.
        /// </summary>
        public PathPoint At(double ms)
        {
            // A single sample, or a time at or before the start, is the first point; this also
            // keeps the division below from running without an interval.
            if (Count == 1 || ms <= 0d) return this[0];
            if (ms >= DurationMs) return this[Count - 1];
            // Clamped because the last gap may be shorter than a stride, and f uses the real
            // timestamps for the same reason. With 1050 ms at stride 100, 1020 ms lies in the 1000
            // to 1050 gap, so f is 0.4.
            int last = Math.Min((int)(ms / StrideMs), Count - 2);
            double f = (ms - TimeMs[last]) / (TimeMs[last + 1] - TimeMs[last]);
            return new PathPoint(ms,
                Lerp(X, last, f), Lerp(Y, last, f),
                Z != null ? Lerp(Z, last, f) : 0d,
                Lerp(Speed, last, f));
        }

        /// <summary>Where the motion is at every <paramref name="intervalMs"/>.
        /// </summary>
        public PathPoint[] MarksEvery(int intervalMs)
        {
            // An interval below 1 would never advance, so there are no marks.
            if (intervalMs < 1) return new PathPoint[0];
            List<PathPoint> marks = new List<PathPoint>();
            // Strictly inside the motion - the first and last samples are the ends.
            for (long ms = intervalMs; ms < DurationMs; ms += intervalMs) marks.Add(At(ms));
            return marks.ToArray();
        }

        private static double Lerp(double[] a, int i, double f)
        {
            return a[i] + (a[i + 1] - a[i]) * f;
        }
    }

    /// <summary>Samples tracks into a path the window draws.</summary>
    public static class PathSampler
    {
        /// <summary>The most points a path is sampled at by default.
        /// </summary>
        public const int DefaultMaxPoints = 20000;

        /// <summary>The strides we will step by, in ms - each divides a second evenly.
        /// </summary>
        private static readonly int[] StepsInASecond =
        {
            1, 2, 4, 5, 8, 10,
            20, 25, 40, 50,
            100, 125, 200, 250,
            500, 1000
        };

        /// <summary>How many milliseconds to step at a time over the given duration,
        /// so that it never goes through more than <paramref name="maxPoints"/>.
        /// </summary>
        internal static int StrideFor(int durationMs, int maxPoints)
        {
            // At 2, inBetween would be 0 and the division below would be by zero.
            if (maxPoints < 3)
                throw new ArgumentOutOfRangeException("maxPoints",
                    "A path needs at least 3 points");
            // A zero or negative duration steps by 1 ms, and Build then makes a single sample.
            if (durationMs <= 0) return 1;
            // One slot is the first step and one is the last; the rest are spaced
            // over what is left between them, rounded up to the next nice stride.
            int inBetween = maxPoints - 2;
            // With 100000 ms and 20000 points, 100000 / 19998 rounds up to 6, and the first stride
            // of at least 6 is 8, giving 12501 samples.
            int wanted = (int)Math.Ceiling(durationMs / (double)inBetween);
            if (wanted <= 1) return 1;
            foreach (int steps in StepsInASecond)
                if (steps >= wanted) return steps;
            // Past a second the stride rounds up to whole seconds, so 1500 becomes 2000.
            return (int)Math.Ceiling(wanted / 1000d) * 1000;
        }

        /// <summary>Builds a <see cref="PathData"/> from two or three tracks, reading
        /// them along the same time and stopping where the <paramref name="span"/> says.
        /// </summary>
        public static PathData Build(IList<IAxisTrack> tracks,
            PathSpan span = PathSpan.Longest, int maxPoints = DefaultMaxPoints)
        {
            if (tracks == null || tracks.Count < 2 || tracks.Count > 3 ||
                tracks.Any(t => t == null))
                throw new ArgumentException("A path needs two or three axes", "tracks");

            // Under Longest the shorter tracks are read past their own length; the track types
            // here hold their end value there.
            int durationMs = span == PathSpan.Longest
                ? tracks.Max(t => t.LengthMs)
                : tracks.Min(t => t.LengthMs);
            if (durationMs < 0) durationMs = 0;
            int stride = StrideFor(durationMs, maxPoints);
            // When the duration is not a whole multiple of the stride, one more sample
            // is added for the end.
            int asked = durationMs / stride + 1;
            // 1050 ms at stride 100 gives 11 samples on the stride, from 0 to 1000, plus one at
            // 1050.
            int count = asked + (durationMs % stride != 0 ? 1 : 0);
            bool has3D = tracks.Count == 3;

            int[] timeMs = new int[count];
            double[] x = new double[count];
            double[] y = new double[count];
            double[] z = has3D ? new double[count] : null;
            for (int i = 0; i < count; i++)
            {
                // The last sample is read at the end itself rather than past it.
                int ms = i < count - 1 ? i * stride : durationMs;
                timeMs[i] = ms;
                x[i] = tracks[0].ValueAt(ms);
                y[i] = tracks[1].ValueAt(ms);
                if (has3D) z[i] = tracks[2].ValueAt(ms);
            }
            double[] speed = new double[count];
            // Speed is the straight distance between a sample's neighbours over their time, per
            // second, and each end uses itself as one neighbour. Moving 2 units between samples
            // 200 ms apart is 10 per second; a one-sample path has spanMs 0 and speed 0.
            for (int i = 0; i < count; i++)
            {
                int before = Math.Max(0, i - 1);
                int after = Math.Min(count - 1, i + 1);
                int spanMs = timeMs[after] - timeMs[before];
                speed[i] = spanMs > 0 ? Distance(x, y, z, before, after) * 1000d / spanMs : 0d;
            }
            return new PathData(timeMs, x, y, z, speed, stride);
        }

        /// <summary>The straight distance between two samples.
        /// </summary>
        internal static double Distance(double[] x, double[] y, double[] z, int a, int b)
        {
            // A 2D path has z null and counts no height.
            double dx = x[b] - x[a], dy = y[b] - y[a];
            double dz = z != null ? z[b] - z[a] : 0d;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    /// <summary>A motion being recorded: positions come in one axis at a time and are
    /// read out as points of the path once every axis has them.
    /// </summary>
    public sealed class LivePath
    {
        /// <summary>
        /// Each list is also the store of the matching SampleTrack, so Add shows up in the track
        /// without rebuilding it.
        /// </summary>
        private readonly List<double>[] samples;
        private readonly SampleTrack[] tracks;
        private int nextTimeMs;
        private PathPoint? last;

        /// <summary>One sampling interval for each of the axes which will be drawn.</summary>
        public LivePath(params int[] intervalsMs)
        {
            if (intervalsMs == null || intervalsMs.Length < 2 || intervalsMs.Length > 3)
                throw new ArgumentException("A path needs two or three axes", "intervalsMs");
            samples = new List<double>[intervalsMs.Length];
            tracks = new SampleTrack[intervalsMs.Length];
            for (int i = 0; i < intervalsMs.Length; i++)
            {
                samples[i] = new List<double>();
                // SampleTrack throws for an interval below 1 before StepMs is set, so StepMs is at
                // least 1 and TakeNew always advances.
                tracks[i] = new SampleTrack(samples[i], intervalsMs[i]);
            }
            // The sampling interval drawn along is the smallest of the series'.
            StepMs = intervalsMs.Min();
        }

        /// <summary>The smallest of the series' own steps - the time the drawn line
        /// advances by.</summary>
        public int StepMs { get; private set; }
        public bool Is3D { get { return tracks.Length == 3; } }

        /// <summary>
        /// Axis 0 is x, 1 is y and 2 is z, in the order the intervals were given.
        /// </summary>
        public void Add(int axis, double position)
        {
            samples[axis].Add(position);
        }

        public void Clear()
        {
            // Clearing the lists empties the tracks as well; last goes to null, so the next point
            // starts at speed 0.
            foreach (List<double> series in samples) series.Clear();
            nextTimeMs = 0;
            last = null;
        }

        /// <summary>The last time every one of the axes has a position for, or -1 while
        /// one of them has none.</summary>
        public int PairedLengthMs
        {
            get
            {
                // -1 keeps TakeNew from emitting anything, since nextTimeMs is never below 0. Once
                // every axis has one sample the length is 0 and the point at 0 can be read.
                if (samples.Any(x => x.Count == 0)) return -1;
                return tracks.Min(x => x.LengthMs);
            }
        }

        /// <summary>The positions which have come in since the last call, as points on the
        /// path.
        /// </summary>
        public IList<PathPoint> TakeNew()
        {
            List<PathPoint> fresh = new List<PathPoint>();
            int paired = PairedLengthMs;
            // nextTimeMs carries over between calls, so each point is emitted once; axes sampled
            // more slowly are read between their samples along a straight line.
            while (nextTimeMs <= paired)
            {
                double px = tracks[0].ValueAt(nextTimeMs);
                double py = tracks[1].ValueAt(nextTimeMs);
                // A 2D path uses z 0, so dz adds nothing to the speed.
                double pz = Is3D ? tracks[2].ValueAt(nextTimeMs) : 0d;
                double speed = 0d;
                // Speed is measured from the previously emitted point over StepMs, so the first
                // point after construction or Clear has speed 0.
                if (last.HasValue)
                {
                    PathPoint p = last.Value;
                    double dx = px - p.X, dy = py - p.Y, dz = pz - p.Z;
                    speed = Math.Sqrt(dx * dx + dy * dy + dz * dz) * 1000d /
                        (nextTimeMs - p.TimeMs);
                }
                PathPoint point = new PathPoint(nextTimeMs, px, py, pz, speed);
                fresh.Add(point);
                last = point;
                nextTimeMs += StepMs;
            }
            return fresh;
        }
    }

    /// <summary>The controller's two sticks, in the units a path point is in.</summary>
    public static class ControllerTargets
    {
        /// <summary>All of the way out on either direction - XInput's scale.</summary>
        public const double FullScale = 32767d;

        /// <summary>How far out the stick is, from -1 to 1.
        /// </summary>
        public static double Fraction(int stick)
        {
            // Clamped because -32768 / 32767 is a little under -1.
            return Math.Max(-1d, Math.Min(1d, stick / FullScale));
        }

        public static int Position(int stick, double analogPositionControl, double positionMultiple)
        {
            // A full stick moves half the position control either way: a control of 1000, a
            // multiple of 2 and a full stick give 1000.
            return (int)Math.Round(Fraction(stick) * analogPositionControl / 2d * positionMultiple);
        }

        public static int Speed(int stick, double speedRange, bool invert, double positionMultiple)
        {
            // A full stick gives the whole speed range, negated when inverted.
            return (int)Math.Round(Fraction(stick) * speedRange *
                (invert ? -1 : 1) * positionMultiple);
        }

        /// <summary>The value an axis is given now: where the stick is pointing, made into
        /// the number the axis works in. <paramref name="speed"/> is true for an axis the
        /// stick drives by speed and false for one it drives by position.
        /// </summary>
        public static Func<int> SourceFor(Func<int> stick,
            CyreNia.Model.AxisProperties axis, bool speed)
        {
            // The axis settings are read once here; a later change to them is not seen until a new
            // source is made.
            double multiple = axis.PositionMultiple;
            if (speed)
            {
                double range = axis.AnalogSpeedControl;
                bool invert = axis.ControllerInvert;
                return () => Speed(stick(), range, invert, multiple);
            }
            double positionRange = axis.AnalogPositionControl;
            return () => Position(stick(), positionRange, multiple);
        }
    }

    /// <summary>One of the values an axis's resolution can be - the number that goes on
    /// the K37 and the way it reads in the box.
    /// </summary>
    public sealed class ResolutionChoice
    {
        public ResolutionChoice(int k37, string text)
        {
            K37 = k37;
            Text = text;
        }

        public int K37 { get; private set; }

        /// <summary>What the box shows.
        /// </summary>
        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }

    /// <summary>The list that goes in the resolution box.</summary>
    public static class MotorResolutions
    {
        /// <summary>Built once and shared, so each box gets the same objects and its
        /// selection lines up.
        /// </summary>
        private static IList<ResolutionChoice> choices;

        public static IList<ResolutionChoice> Choices
        {
            get
            {
                if (choices != null) return choices;

                // 100, 30, 10, then each of 8 down to 0 followed by the same value plus 20.
                List<int> values = new List<int> { 100, 30, 10 };
                for (int k = 8; k >= 0; k--) { values.Add(k); values.Add(k + 20); }
                // The text is made with the culture current at first use and is not remade
                // afterwards.
                choices = values.Select(k => new ResolutionChoice(k, Describe(k))).ToList().AsReadOnly();
                return choices;
            }
        }

        /// <summary>How a value reads: the resolution first, then what a command is worth in it.
        /// </summary>
        public static string Describe(int k37)
        {
            CoolMuscle.Communication.MotorResolution rates =
                new CoolMuscle.Communication.MotorResolution(k37);
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                rates.SpeedFactor == 1 ? Localization.UIStrings.AxisSetupResolutionChoiceOne
                    : Localization.UIStrings.AxisSetupResolutionChoice,
                rates.CountsPerTurn, rates.SpeedFactor, k37);
        }

        /// <summary>Two values which work out to the same scale.
        /// </summary>
        public static bool SameCounts(int a, int b)
        {
            // Only counts per turn are compared, so values with different speed factors can still
            // match.
            return new CoolMuscle.Communication.MotorResolution(a).CountsPerTurn
                == new CoolMuscle.Communication.MotorResolution(b).CountsPerTurn;
        }

        /// <summary>The complaint to show, or null.</summary>
        public static string Unsupported(CyreNia.Model.Axis axis)
        {
            if (axis == null) return null;
            int? rate = axis.MotorK37;
            // No axis, no value read from the motor, or a supported value all leave nothing to
            // say.
            if (!rate.HasValue || CoolMuscle.Communication.MotorResolution.IsSupported(rate.Value)) return null;
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localization.UIStrings.ResolutionUnsupported, axis.Name, rate.Value);
        }

        /// <summary>Why streaming would be refused: an unsupported value, or a reduced
        /// resolution on firmware older than 3 - or null.
        /// </summary>
        public static string StreamRefusal(CyreNia.Model.Axis axis)
        {
            string unsupported = Unsupported(axis);
            // An unsupported value is reported first and stops further checks.
            if (unsupported != null) return unsupported;

            CoolMuscle.Communication.MotorConnection motor = axis != null ? axis.Motor : null;
            if (motor == null) return null;

            int firmware = motor.EEP.eepType;
            CoolMuscle.Communication.MotorResolution resolution = motor.Resolution;
            // A firmware number of 0 or below never refuses here; only 1 and 2 do, and only at
            // reduced resolution.
            if (resolution != null && !resolution.FullResolution && firmware > 0 && firmware < 3)
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.UIStrings.ResolutionOldFirmware,
                    axis.Name, firmware, resolution.CountsPerTurn);
            return null;
        }

        /// <summary>Why the resolution a saved motion asked for was left out, in words - or
        /// null when nothing was left out.
        /// </summary>
        /// <param name="names">The axes whose motors were already on, in the order reported.</param>
        public static string LeftOutText(IList<string> names)
        {
            if (names == null || names.Count == 0) return null;
            // One name gets its own wording; more are joined by ImportViewModel.JoinNames.
            if (names.Count == 1)
                return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.UIStrings.ResolutionLeftOutOne, names[0]);
            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localization.UIStrings.ResolutionLeftOutMany,
                CyreNia.ViewModel.Import.ImportViewModel.JoinNames(names));
        }

        /// <summary>How the motor reads against what the profile will give it, in one line,
        /// or null.
        /// </summary>
        public static string MotorNote(CyreNia.Model.Axis axis)
        {
            if (axis == null) return null;
            List<string> notes = new List<string>();

            int? onTheMotor = axis.MotorK37;
            string problem = Unsupported(axis);
            // The differs note is only added for a supported value, since an unsupported one
            // already has its complaint.
            if (problem != null) notes.Add(problem);
            else if (onTheMotor.HasValue && onTheMotor.Value != axis.AxisProperties.ResolutionK37)
                notes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.UIStrings.AxisSetupResolutionMotorDiffers, onTheMotor.Value));

            if (axis.ShowsNeedLoading)
            {
                // Both the loaded value and the motor's value fall back to 10 when not known.
                int shown = axis.ShowsLoadedAt ?? 10;
                notes.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    Localization.UIStrings.AxisSetupResolutionShowsLoaded,
                    new CoolMuscle.Communication.MotorResolution(shown).CountsPerTurn,
                    new CoolMuscle.Communication.MotorResolution(onTheMotor ?? 10).CountsPerTurn));
            }

            // Notes are joined with a space into one line; with none the result is null.
            return notes.Count == 0 ? null : string.Join(" ", notes.ToArray());
        }

        /// <summary>What a value is worth - how much of the travel one step moves, or null
        /// at full resolution.
        /// </summary>
        public static string StepNote(CyreNia.Model.AxisProperties properties)
        {
            if (properties == null) return null;

            CoolMuscle.Communication.MotorResolution rates = properties.ResolutionToWrite;
            if (rates.FullResolution) return null;

            // The sign of the multiple is dropped, and a zero multiple gives null rather than a
            // division by zero.
            double fraction = Math.Abs(properties.PositionMultiple);
            if (fraction <= 0) return null;

            double step = rates.PulseFactor / fraction;
            string unit = properties.UnitName ?? string.Empty;
            // Three significant figures: a pulse factor of 4 over a multiple of 100 reads 0.04.
            string given = step.ToString("G3", System.Globalization.CultureInfo.CurrentCulture)
                + (unit.Length > 0 ? " " + unit : string.Empty);

            return string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Localization.UIStrings.AxisSetupResolutionStep, given);
        }
    }

    /// <summary>One piece of the recording as it came in - the raw values and what time
    /// each one arrived at.
    /// </summary>
    public sealed class TakePiece
    {
        public TakePiece(double[] positions, double[] torques, double[] arrivedMs)
        {
            Positions = positions;
            Torques = torques;
            ArrivedMs = arrivedMs;
        }

        public double[] Positions { get; private set; }
        public double[] Torques { get; private set; }

        /// <summary>When each one of the values was read, measured from the same point on
        /// all of them.
        /// </summary>
        public double[] ArrivedMs { get; private set; }
    }

    /// <summary>One piece of the recording, laid next to the rest.
    /// </summary>
    public sealed class AlignedPiece
    {
        /// <summary>One sample per profile step.</summary>
        public double[] Positions { get; internal set; }
        public double[] Speeds { get; internal set; }
        public double[] Torques { get; internal set; }
        /// <summary>How long before the latest piece started this one did.</summary>
        public double EarlierMs { get; internal set; }
    }

    /// <summary>Lays the pieces of a recording next to each other.
    /// </summary>
    public static class TakeAlignment
    {
        /// <summary>What gives the ordering: when a sample was read.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch Clock
            = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>The clock now - the zero every sample is measured from.</summary>
        public static double ClockMs { get { return Clock.Elapsed.TotalMilliseconds; } }

        /// <summary>When a piece's recording started, judged by the earliest of its samples
        /// less the steps before it.
        /// </summary>
        public static double StartOf(TakePiece piece, int intervalMs)
        {
            // Each arrival less the steps before it estimates the start, and the minimum is kept,
            // so a sample that came in late never moves the start later. At 10 ms steps, arrivals
            // 5, 14 and 31 give 5, 4 and 11, so the start is 4. With no arrivals the result is
            // double.MaxValue. Arrivals must all come off ClockMs to be comparable.
            double earliest = double.MaxValue;
            for (int i = 0; i < piece.ArrivedMs.Length; i++)
                earliest = Math.Min(earliest, piece.ArrivedMs[i] - i * intervalMs);
            return earliest;
        }

        /// <summary>Lays the pieces out as points of one motion: each piece is shifted by
        /// how much earlier it started than the latest one, and all are cut to the length
        /// they share.
        /// </summary>
        /// <param name="intervalMs">How long one of the values is - one profile step.</param>
        public static IList<AlignedPiece> Align(IList<TakePiece> pieces, int intervalMs)
        {
            if (intervalMs <= 0) throw new ArgumentOutOfRangeException("intervalMs");
            // With fewer than two pieces, an empty piece or mismatched arrival counts, nothing is
            // shifted: each piece comes back as it was, with speeds added and EarlierMs 0.
            bool usable = pieces.Count >= 2 && pieces.All(p =>
                p.Positions.Length != 0 && p.ArrivedMs.Length == p.Positions.Length);

            List<double> earlier = pieces.Select(p => usable ? StartOf(p, intervalMs) : 0d)
                .ToList();
            double latest = usable ? earlier.Max() : 0d;
            // Shifts are in steps and never negative, and the latest-starting piece has 0. A piece
            // that started 25 ms earlier at 10 ms steps is shifted 2.5 steps.
            List<double> shifts = earlier.Select(s => (latest - s) / intervalMs).ToList();
            // The length is the least number of samples any piece still has after its shift; 1e-9
            // keeps a shift a hair over a whole step from losing a sample to rounding. Ten
            // positions shifted 2.5 keep floor(9 - 2.5) + 1 = 7.
            int length = usable ? pieces.Select((p, i) =>
                (int)Math.Floor(p.Positions.Length - 1 - shifts[i] + 1e-9) + 1).Min() : 0;
            // If a shift leaves no sample, alignment is given up for every piece.
            if (length < 1) usable = false;

            List<AlignedPiece> aligned = new List<AlignedPiece>();
            for (int i = 0; i < pieces.Count; i++)
            {
                TakePiece piece = pieces[i];
                double[] positions, torques;
                if (!usable) { positions = piece.Positions; torques = piece.Torques; }
                else if (shifts[i] < NoShift)
                {
                    positions = piece.Positions.Take(length).ToArray();
                    torques = piece.Torques.Take(length).ToArray();
                }
                else
                {
                    // Positions are read along a spline and torques along straight lines.
                    positions = Spline(piece.Positions, shifts[i], length, intervalMs);
                    torques = Linear(piece.Torques, shifts[i], length);
                }
                aligned.Add(new AlignedPiece
                {
                    Positions = positions,
                    Speeds = SpeedsOf(positions, intervalMs),
                    Torques = torques,
                    EarlierMs = usable ? latest - earlier[i] : 0d
                });
            }
            return aligned;
        }

        /// <summary>How small a shift, in steps, may be before it counts as none.
        /// </summary>
        internal const double NoShift = 0.005;

        /// <summary>The positions read <paramref name="shift"/> of a step later along a
        /// spline through them.
        /// </summary>
        private static double[] Spline(double[] positions, double shift, int length, int intervalMs)
        {
            IAxisTrack track = PathBuilder.TrackOf(positions, intervalMs);
            double[] corrected = new double[length];
            for (int i = 0; i < length; i++)
                corrected[i] = track.ValueAt((int)Math.Round((i + shift) * intervalMs));
            return corrected;
        }

        /// <summary>Per-sample speed of a series of positions, the first being zero.</summary>
        public static double[] SpeedsOf(double[] positions, int intervalMs)
        {
            double[] speeds = new double[positions.Length];
            for (int i = 1; i < positions.Length; i++)
                speeds[i] = (positions[i] - positions[i - 1]) * 1000d / intervalMs;
            return speeds;
        }

        private static double[] Linear(double[] values, double shift, int length)
        {
            double[] corrected = new double[length];
            // No torques give zeros of the full length.
            if (values.Length == 0) return corrected;
            for (int i = 0; i < length; i++)
            {
                double at = i + shift;
                // Past the end the last value is held.
                int low = Math.Min((int)Math.Floor(at), values.Length - 1);
                double f = at - low;
                corrected[i] = low + 1 < values.Length
                    ? values[low] + (values[low + 1] - values[low]) * f
                    : values[low];
            }
            return corrected;
        }
    }
}
