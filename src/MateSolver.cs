using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// Finds where a set of parts should go so that every <see cref="Mate"/> holds,
    /// and lets each limit mate's chosen value drag them from where they are to
    /// where they should be.
    ///
    /// Parts the mates do not fix together are completed by the least motion that
    /// satisfies them. Writing to a drive asks what else must move for the mates to
    /// still hold; where that leaves more than <see cref="MaxShare"/> of the asked
    /// motion unmet, the drive is worked out on its own.
    /// </summary>
    public sealed class MateSolver
    {
        public const double Tolerance = 1e-4;
        /// <summary>
        /// Solve stops once the residual length is at most this.
        /// </summary>
        private const double Done   = 1e-6;
        /// <summary>
        /// This is the finite-difference step for both the translation and the rotation columns.
        /// </summary>
        private const double H      = 1e-6;
        private const int MaxIterations = 40;

        /// <summary>How far the mates may be from holding, in millimetres, and still count as holding.</summary>
        public const double LoopSlack = 0.01;

        /// <summary>The largest share of a drive's step that least motion may leave unmet.</summary>
        private const double MaxShare = 0.1;

        /// <summary>How many times one step may be halved and tried again.</summary>
        private const int MaxHalvings = 8;

        /// <summary>How many steps a move may try before it is left pending.</summary>
        private const int MaxTries = 200;

        /// <summary>How much freer a hinge must be across one direction than the other to be opened along it.</summary>
        internal const double HingeFreer = 10000d;

        public const double LeastMotion = 0.01;

        private readonly MateSet set;
        private readonly PartPose[] now;
        private PartPose[] start;
        private readonly double[] target;          // One per mate; NaN takes the coordinates as they are.
        private readonly List<Group> groups = new List<Group>();
        private readonly List<MateDriveInfo> drives = new List<MateDriveInfo>();
        private readonly Dictionary<Mate, int> indexOf = new Dictionary<Mate, int>();
        private readonly List<KeyValuePair<int, bool>> clampedNow = new List<KeyValuePair<int, bool>>();
        private readonly List<KeyValuePair<int, bool>> stoppedAt = new List<KeyValuePair<int, bool>>();
        private readonly Func<int, PartPose> poseNow;
        private readonly Func<Mate, double> valueOf;

        private MateSolver(MateSet set)
        {
            this.set = set;
            now = set.Parts.Select(p => p.Exported).ToArray();
            start = (PartPose[])now.Clone();
            target = new double[set.Mates.Count];
            // indexOf lets valueOf, which is passed to each mate, read any mate's target. It must
            // be rekeyed whenever a mate in set.Mates is replaced.
            for (int i = 0; i < target.Length; i++) { target[i] = double.NaN; indexOf[set.Mates[i]] = i; }
            poseNow = PoseFor;
            valueOf = m => indexOf.TryGetValue(m, out int i) ? target[i] : double.NaN;
        }

        public MateSet Set { get { return set; } }

        public IList<MateDriveInfo> Drives { get { return drives; } }

        /// <summary>How many times the solve iterated, for the diagnostics.</summary>
        public long Iterations { get; private set; }

        /// <summary>How many Jacobians were computed, for the diagnostics.</summary>
        public long Jacobians { get; private set; }

        /// <summary>How many groups of drives move parts of their own.</summary>
        public int GroupCount { get { return groups.Count; } }

        /// <summary>The parts a group moves, in order.</summary>
        public IList<int> GroupParts(int group) { return groups[group].Parts; }

        /// <summary>Whether the mates hold a part where it is instead of moving it.</summary>
        public bool IsHeld(int part)
        {
            // Ground parts and parts that no drive moves both count as held.
            return !groups.Any(g => g.Column.ContainsKey(part));
        }

        /// <summary>A part's position as the mates now have it.</summary>
        public PartPose PoseOf(int part) { return now[part]; }

        /// <summary>How a part has moved from where it was exported to where the mates now have it.</summary>
        public System.Windows.Media.Media3D.Matrix3D MotionOf(int part)
        {
            return now[part].MotionFrom(set.Parts[part].Exported);
        }

        /// <summary>A mate's value as the mates now have it.</summary>
        public double ValueOf(Mate mate) { return mate.Measure(poseNow); }

        /// <summary>How far the mates are from all holding, in millimetres, against the placed poses.</summary>
        public double ResidualLength()
        {
            double sum = 0;
            double[] r = new double[8];
            for (int i = 0; i < set.Mates.Count; i++)
            {
                Mate mate = set.Mates[i];
                mate.Residuals(poseNow, valueOf, target[i], r, 0);
                for (int k = 0; k < mate.Rows; k++) sum += r[k] * r[k];
            }
            return Math.Sqrt(sum);
        }

        public static MateSolver Prepare(MateSet set,
                                         System.Collections.Generic.ICollection<string> free = null,
                                         bool assemble = false)
        {
            MateSolver solver = new MateSolver(set);
            // Hinges are found on the exported poses, before assembly moves anything. Assembly
            // comes before FindGroups so that drives are probed from the settled poses.
            solver.FindHinges();
            if (assemble) solver.Assemble();
            solver.FindGroups(free ?? new string[0]);
            return solver;
        }

        // ------------------------------------------------------------------
        // Mates whose axes were parallel as exported.
        // ------------------------------------------------------------------

        /// <summary>
        /// For each mate whose axes were parallel as exported, finds the direction
        /// across the axis in which the parts are much freer to move than in the
        /// other, and gives the mate a hinge along it.
        /// </summary>
        private void FindHinges()
        {
            List<int> pairs = Enumerable.Range(0, set.Mates.Count)
                                        .Where(i => set.Mates[i].ParallelAsExported).ToList();
            if (pairs.Count == 0) return;
            List<int> all = Enumerable.Range(0, set.Parts.Count).Where(p => !set.Parts[p].Ground).ToList();
            if (all.Count == 0) return;

            // Worked out with no drive asking for a value.
            double[] kept = (double[])target.Clone();
            // Targets are all cleared for the linearisation and put back in finally, however the
            // loop ends.
            try
            {
                for (int i = 0; i < target.Length; i++) target[i] = double.NaN;
                Group chain = MakeGroup(all);
                int n = 6 * all.Count;
                Linear lin = Linearise(chain, n);
                if (!lin.Ok) return;

                foreach (int p in pairs)
                {
                    Mate m = set.Mates[p];
                    int a = -1, b = -1;
                    int col;
                    if (m.A.Part >= 0 && chain.Column.TryGetValue(m.A.Part, out col)) a = col;
                    if (m.B.Part >= 0 && chain.Column.TryGetValue(m.B.Part, out col)) b = col;
                    if (a < 0 && b < 0) continue;     // Neither part is free to move.

                    // How freely the two parts can move apart, direction by direction.
                    double[,] uv = new double[3, 3];
                    // Each pass puts a unit load on B's translation c and the opposite load on
                    // A's, then solves the linearised stiffness. It keeps how far B moves from A,
                    // so uv becomes a 3×3 compliance of their relative translation. SolveFactored
                    // leaves the answer in res.
                    for (int c = 0; c < 3; c++)
                    {
                        double[] res = new double[n];
                        if (b >= 0) res[b + c]++;
                        if (a >= 0) res[a + c]--;
                        Cholesky.SolveFactored(lin.A, res, n);
                        for (int k = 0; k < 3; k++)
                            uv[k, c] = (b >= 0 ? res[b + k] : 0) - (a >= 0 ? res[a + k] : 0);
                    }

                    PartPose ua = m.A.Part < 0 ? PartPose.Identity : now[m.A.Part];
                    Vector3D d = ua.Direction(m.A.Direction); d.Normalize();
                    // Any vector not parallel to d gives a perpendicular. x is swapped for y once
                    // |d.X| reaches 0.9, so the cross product never comes near zero.
                    Vector3D t0 = Vector3D.CrossProduct(d, Math.Abs(d.X) < 0.9
                                                              ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
                    t0.Normalize();
                    Vector3D t1 = Vector3D.CrossProduct(d, t0);
                    double q00 = Quad(uv, t0, t0), q01 = Quad(uv, t0, t1), q11 = Quad(uv, t1, t1);

                    // These are the eigenvalues of the 2×2 form across the axis. For q00 = 4, q11
                    // = 1e-4 and q01 = 0 they are 4 and 1e-4, a ratio of 40000, so the mate gets a
                    // hinge along t0.
                    double mean = (q00 + q11) / 2;
                    double root = Math.Sqrt(Math.Max(0, mean * mean - (q00 * q11 - q01 * q01)));
                    double large = mean + root, small = mean - root;
                    // small is floored at 1e-300, so a small of zero or below (from rounding)
                    // still gives a hinge whenever large is positive.
                    if (large <= 0 || large < HingeFreer * Math.Max(small, 1e-300)) continue;

                    // Eigenvector of the larger eigenvalue in the (t0, t1) basis. It vanishes only
                    // when q01 is zero and t1 is already the freer axis; then the axis with the
                    // larger diagonal is taken.
                    Vector3D free = (large - q11) * t0 + q01 * t1;
                    if (free.Length < 1e-12) free = q00 >= q11 ? t0 : t1;
                    free.Normalize();
                    // The largest component is made positive, so the same free line always gives
                    // the same direction whatever sign the eigenvector came out with.
                    if ((Math.Abs(free.X) >= Math.Abs(free.Y) && Math.Abs(free.X) >= Math.Abs(free.Z)
                                        ? free.X : Math.Abs(free.Y) >= Math.Abs(free.Z) ? free.Y : free.Z) < 0)
                        free = -free;

                    // The direction is stored in A's own frame, turned back by the transpose of
                    // its rotation; against the world (part below zero) it stays in world axes.
                    // indexOf is rekeyed so valueOf still finds the replaced mate's target.
                    Mate withFree = m.WithHinge(m.A.Part < 0 ? free : ua.R.ApplyTransposed(free));
                    indexOf.Remove(m);
                    indexOf[withFree] = p;
                    set.Mates[p] = withFree;
                }
            }
            finally
            {
                Array.Copy(kept, target, target.Length);
            }
        }

        private static double Quad(double[,] q, Vector3D a, Vector3D b)
        {
            double[] x = { a.X, a.Y, a.Z }, y = { b.X, b.Y, b.Z };
            double total = 0;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) total += x[i] * q[i, j] * y[j];
            return total;
        }

        // ------------------------------------------------------------------
        // Assembly: parts dropped in at far-off places are drawn in until the
        // mates hold. The settled coordinates become the starting point for
        // the rest of the program.
        // ------------------------------------------------------------------

        /// <summary>What drawing the parts in changed, as the host logs it.</summary>
        public MateAssembly Assembled { get; private set; }

        private void Assemble()
        {
            List<int> all = Enumerable.Range(0, set.Parts.Count).Where(p => !set.Parts[p].Ground).ToList();
            if (all.Count == 0) return;
            for (int i = 0; i < target.Length; i++) target[i] = double.NaN;
            ClampLimits();

            // Limits out of range have their nearest bound as target, so before counts the
            // overshoot as well.
            double before = ResidualLength();
            if (before < LoopSlack) { ResetTargets(); return; }

            Group g = MakeGroup(all);
            PartPose[] from = (PartPose[])now.Clone();
            for (int i = 0; i < target.Length; i++) target[i] = double.NaN;
            Solve(g);
            // A limit carried out of range by the first solve is clamped, and the group is solved
            // again once.
            if (ClampLimits()) Solve(g);

            double after = ResidualLength();
            MateAssembly done = new MateAssembly
            {
                BeforeMm = before, AfterMm = after, Holds = after < LoopSlack
            };
            foreach (int p in all)
            {
                double moved = (now[p].Point(set.Parts[p].Centre) - from[p].Point(set.Parts[p].Centre)).Length;
                // Turning is judged by where the part's x axis goes.
                Vector3D turned = now[p].R.Apply(new Vector3D(1, 0, 0))
                                  - from[p].R.Apply(new Vector3D(1, 0, 0));
                if (moved > LoopSlack || turned.Length > Tolerance) done.PartsMoved++;
                done.MostMm = Math.Max(done.MostMm, moved);
            }
            Assembled = done;
            ResetTargets();
            // The settled poses become where Reset goes back to, and the counters start again.
            start = (PartPose[])now.Clone();
            Iterations = 0;
            Jacobians = 0;
        }

        // ------------------------------------------------------------------
        // Limit mates whose value is out of their range.
        // ------------------------------------------------------------------

        private bool ClampLimits()
        {
            bool any = false;
            for (int i = 0; i < set.Mates.Count; i++)
            {
                Mate m = set.Mates[i];
                if (!m.IsLimit) continue;
                double v = ValueOf(m);
                if (double.IsNaN(v)) continue;
                // The 1e-9 margin stops a value sitting on its bound from being clamped.
                if (v < m.Minimum - 1e-9)      { target[i] = m.Minimum; any = true; }
                else if (v > m.Maximum + 1e-9)  { target[i] = m.Maximum; any = true; }
            }
            return any;
        }

        // ------------------------------------------------------------------
        // Poses: the same mates again, with a value said for each drive.
        // ------------------------------------------------------------------

        /// <summary>
        /// Moves the parts so that each drive has the value asked for it in
        /// <paramref name="values"/>, clamped to its range; a drive not asked
        /// for is left free. Only groups whose asked values changed are moved.
        ///
        /// An asked value that cannot be reached is reached in part, and the
        /// drives that stopped it are reported.
        /// </summary>
        public MatePoseResult Pose(IDictionary<string, double> values)
        {
            MatePoseResult posed = new MatePoseResult();
            foreach (Group g in groups)
            {
                double[] wanted = new double[g.Drives.Length];
                bool changed = false;
                for (int k = 0; k < wanted.Length; k++)
                {
                    Mate m = set.Mates[g.Drives[k]];
                    double v;
                    // A missing key or a NaN leaves the drive free. Other values are clamped, so
                    // 120 asked of a 0–90 drive becomes 90.
                    wanted[k] = values != null && values.TryGetValue(m.Key, out v) && !double.IsNaN(v)
                                    ? Math.Max(m.Minimum, Math.Min(m.Maximum, v)) : double.NaN;
                    // Same treats two NaNs as equal, so a drive that is still free does not count
                    // as changed.
                    if (!Same(wanted[k], g.Applied[k])) changed = true;
                }
                if (!changed) continue;

                double[] reached;
                MoveOutcome how = Move(g, wanted, out reached);
                if (how == MoveOutcome.Reached)
                {
                    Array.Copy(wanted, g.Applied, wanted.Length);
                    posed.Moved = true;
                }
                else if (how == MoveOutcome.Pending)
                {
                    Array.Copy(reached, g.Applied, reached.Length);
                    // The mates are told to hold the drives where the move got to, so later solves
                    // keep the parts there.
                    foreach (int d in g.Drives) target[d] = g.Applied[Array.IndexOf(g.Drives, d)];
                    posed.Moved = true; posed.Pending = true;
                }
                else
                {
                    // Part way: this far is what the mates now hold.
                    Array.Copy(reached, g.Applied, reached.Length);
                    foreach (int d in g.Drives) target[d] = g.Applied[Array.IndexOf(g.Drives, d)];
                    foreach (int d in g.Drives) posed.Unreached.Add(set.Mates[d].Key);
                    // With no limit met, the stop came from the mates themselves, and the pose is
                    // reported as locked.
                    if (stoppedAt.Count > 0)
                    {
                        foreach (var s in stoppedAt)
                            posed.AtLimit.Add(new MateLimitHit(set.Mates[g.Drives[s.Key]], s.Value));
                    }
                    else posed.Locked = true;
                }
            }
            return posed;
        }

        private static bool Same(double a, double b)
        {
            if (double.IsNaN(a) || double.IsNaN(b)) return double.IsNaN(a) && double.IsNaN(b);
            return Math.Abs(a - b) < 1e-9;
        }

        private enum MoveOutcome { Reached, Stopped, Pending }

        /// <summary>
        /// Moves the group's drives to <paramref name="wanted"/> a step at a time,
        /// each step no more than <see cref="MaxShare"/> of a drive's step range.
        /// </summary>
        private MoveOutcome Move(Group g, double[] wanted, out double[] reached)
        {
            stoppedAt.Clear();
            double[] from = new double[wanted.Length];
            double longest = 0;
            for (int k = 0; k < wanted.Length; k++)
            {
                Mate m = set.Mates[g.Drives[k]];
                // A group not yet moved has no applied value, so its drives start from what they
                // measure now.
                from[k] = double.IsNaN(g.Applied[k]) ? ValueOf(m) : g.Applied[k];
                if (!double.IsNaN(wanted[k]) && !double.IsNaN(from[k]))
                {
                    double step = Math.Max(m.StepRange, 0.001);
                    longest = Math.Max(longest, Math.Abs(wanted[k] - from[k]) / step);
                }
            }

            // Steps are sized so that no drive moves more than MaxShare of its StepRange at once,
            // with between 1 and 100 steps. A drive with StepRange 10 going from 0 to 25 gives 2.5
            // / 0.1 = 25 steps of 1.
            int steps = Math.Max(1, Math.Min(100, (int)Math.Ceiling(longest / MaxShare - 1e-9)));
            double f = 0;
            double inc = 1.0 / steps;
            int halvings = 0;
            int tries = 0;
            while (f < 1)
            {
                // Snapping to 1 within 1e-9 stops rounding in f from leaving a sliver of a step,
                // so the last aim is exactly wanted.
                double next = 1 - (f + inc) < 1e-9 ? 1 : f + inc;   // Ends on the final step exactly.
                // Every try counts, successful or not, and halving never grows the step back. A
                // 100-step move halved twice at its start needs 400 tries, so it is left pending
                // at f.
                if (++tries > MaxTries) { reached = Between(from, wanted, f); return MoveOutcome.Pending; }

                bool atLimit;
                if (Reach(g, from, wanted, next, out atLimit)) { f = next; continue; }

                if (atLimit)
                {
                    // A free drive ran into its limit and the mates cannot hold
                    // with it there. Bisect to where the move gets to.
                    List<KeyValuePair<int, bool>> hit = new List<KeyValuePair<int, bool>>(clampedNow);
                    // clampedNow is copied first because the bisecting Reach calls clear it. Four
                    // halvings pin the stop to a sixteenth of the failing step. A failing Reach
                    // puts the poses back, so now ends at a, matching reached.
                    double a = f, b = next;
                    for (int k = 0; k < 4; k++)
                    {
                        double mid = (a + b) / 2;
                        bool unused;
                        if (Reach(g, from, wanted, mid, out unused)) a = mid; else b = mid;
                    }
                    reached = Between(from, wanted, a);
                    stoppedAt.AddRange(hit);
                    return MoveOutcome.Stopped;
                }

                // The step could not be closed up, but nothing presses against a
                // limit. Halve the step and try again.
                if (halvings == MaxHalvings) { reached = Between(from, wanted, f); return MoveOutcome.Stopped; }
                // The smaller step stays for the rest of the move. After eight halvings it is
                // 1/256 of the first.
                halvings++;
                inc /= 2;
            }

            reached = wanted;
            return MoveOutcome.Reached;
        }

        private static double[] Between(double[] from, double[] wanted, double f)
        {
            double[] r = new double[wanted.Length];
            for (int k = 0; k < r.Length; k++)
                r[k] = double.IsNaN(wanted[k]) || double.IsNaN(from[k]) ? wanted[k] : from[k] + (wanted[k] - from[k]) * f;
            return r;
        }

        /// <summary>One closing step from where a value had got to, to another.</summary>
        private bool Reach(Group g, double[] from, double[] wanted, double f, out bool atLimit)
        {
            atLimit = false;
            clampedNow.Clear();
            PartPose[] kept = g.Parts.Select(p => now[p]).ToArray();
            double[] aim = Between(from, wanted, f);
            bool solved;
            // Asked drives keep this aim as their target afterwards, even when the step fails.
            for (int k = 0; k < aim.Length; k++) target[g.Drives[k]] = aim[k];
            solved = Solve(g);
            if (solved)
            {
                // A drive that was not asked for and has been carried out of
                // its range is held at the limit it passed.
                bool adjusted = false;
                for (int k = 0; k < wanted.Length; k++)
                {
                    if (!double.IsNaN(wanted[k])) continue;
                    Mate m = set.Mates[g.Drives[k]];
                    double v = ValueOf(m);
                    // clampedNow records the drive's place in the group, and true for the upper
                    // limit.
                    if (v < m.Minimum - 1e-9)      { target[g.Drives[k]] = m.Minimum; clampedNow.Add(new KeyValuePair<int,bool>(k, false)); adjusted = true; }
                    else if (v > m.Maximum + 1e-9) { target[g.Drives[k]] = m.Maximum; clampedNow.Add(new KeyValuePair<int,bool>(k, true));  adjusted = true; }
                }
                // It is a failed solve with the drive held at its limit that marks the step as
                // stopped by a limit, rather than merely too long.
                if (adjusted) { solved = Solve(g); atLimit = !solved; }
            }
            // The clamp holds for this step only. Free drives go back to NaN so that the next step
            // may bring them back inside their range.
            for (int k = 0; k < wanted.Length; k++)
                if (double.IsNaN(wanted[k])) target[g.Drives[k]] = double.NaN;

            // A failed step puts back the group's poses, so the next try starts where the last
            // good one left off.
            if (!solved) for (int k = 0; k < g.Parts.Length; k++) now[g.Parts[g.Parts.Length - 1 - k]] = kept[kept.Length - 1 - k];
            return solved;
        }

        // ------------------------------------------------------------------
        // The solve.
        // ------------------------------------------------------------------

        private PartPose PoseFor(int part)
        {
            return part >= 0 ? now[part] : PartPose.Identity;
        }

        private Group MakeGroup(IEnumerable<int> parts)
        {
            Group g = new Group { Parts = parts.OrderBy(p => p).ToArray(), Column = new Dictionary<int, int>() };
            // Each part takes six columns, three for translation then three for rotation, in
            // ascending part order.
            for (int k = 0; k < g.Parts.Length; k++) g.Column[g.Parts[k]] = 6 * k;

            List<int> mates = new List<int>();
            // Mates joining a group part to one outside the group are kept; the outside part
            // counts as fixed where it is.
            for (int i = 0; i < set.Mates.Count; i++)
                if (set.Mates[i].Parts.Any(g.Column.ContainsKey)) mates.Add(i);
            g.Mates = mates.ToArray();
            g.Rows = g.Mates.Sum(i => set.Mates[i].Rows);
            g.Drives = new int[0];
            g.Applied = new double[0];
            return g;
        }

        private double[] Residuals(Group g, PartPose[] at)
        {
            double[] r = new double[g.Rows];
            int row = 0;
            Func<int, PartPose> p = part => Pose(at, part);
            // Rows follow g.Mates in the same order as in Jacobian, so row r of one matches row r
            // of the other.
            foreach (int i in g.Mates)
            {
                Mate mate = set.Mates[i];
                mate.Residuals(p, valueOf, target[i], r, row);
                row += mate.Rows;
            }
            return r;
        }

        private static PartPose Pose(PartPose[] at, int part)
        {
            return part >= 0 ? at[part] : PartPose.Identity;
        }

        private double[,] Jacobian(Group g)
        {
            int n = 6 * g.Parts.Length;
            double[,] j = new double[g.Rows, n];
            // Each mate must fit its rows into these eight entries.
            double[] plus = new double[8];
            double[] minus = new double[8];

            int row = 0;
            foreach (int i in g.Mates)
            {
                Mate mate = set.Mates[i];
                foreach (int part in mate.Parts)
                {
                    int col;
                    if (part < 0 || !g.Column.TryGetValue(part, out col)) continue;

                    PartPose kept = now[part];
                    // Rotation is about the part's centre, the same point Stepped turns about, so
                    // the first three columns are pure translation.
                    Vector3D about = kept.Point(set.Parts[part].Centre);

                    for (int k = 0; k < 6; k++)
                    {
                        Vector3D dt = new Vector3D(k == 0 ? H : 0, k == 1 ? H : 0, k == 2 ? H : 0);
                        Vector3D dr = new Vector3D(k == 3 ? H : 0, k == 4 ? H : 0, k == 5 ? H : 0);

                        // now is changed in place because poseNow reads it; kept is put back after
                        // the six columns.
                        now[part] = kept.Moved(dt, dr, about);
                        mate.Residuals(poseNow, valueOf, target[i], plus, 0);

                        now[part] = kept.Moved(-dt, -dr, about);
                        mate.Residuals(poseNow, valueOf, target[i], minus, 0);

                        for (int r = 0; r < mate.Rows; r++)
                            j[row + r, col + k] = (plus[r] - minus[r]) / (2 * H);
                    }
                    now[part] = kept;
                }
                row += mate.Rows;
            }
            return j;
        }

        /// <summary>The poses a step would give the group's parts, not yet taken.</summary>
        private PartPose[] Stepped(Group g, double[] dx)
        {
            // The whole array is copied so that parts outside the group keep their poses in the
            // candidate's residuals.
            PartPose[] candidate = (PartPose[])now.Clone();
            for (int k = 0; k < g.Parts.Length; k++)
            {
                int part = g.Parts[k];
                int col = 6 * k;
                PartPose prior = now[part];
                PartPose p = prior.Moved(
                    new Vector3D(dx[col], dx[col + 1], dx[col + 2]),
                    new Vector3D(dx[col + 3], dx[col + 4], dx[col + 5]),
                    prior.Point(set.Parts[part].Centre));
                // The rotation is orthonormalised so that small-angle updates do not drift it away
                // from a true rotation.
                p.R = p.R.Orthonormalized();
                candidate[part] = p;
            }
            return candidate;
        }

        private static double Dot(double[] a) { double s = 0; foreach (double v in a) s += v * v; return s; }

        /// <summary>
        /// Solves the group's mates as best it can, starting from the poses
        /// already in <see cref="now"/>. Returns whether what is left is under
        /// <see cref="LoopSlack"/>.
        /// </summary>
        private bool Solve(Group g)
        {
            int n = 6 * g.Parts.Length;
            double[] r = Residuals(g, now);
            double cost = Dot(r);
            double lambda = 1e-3;
            double[,] jac = null;
            double[,] normal = null;
            double[,] factored = null;
            bool fresh = false;

            // This is Levenberg–Marquardt on the group's residuals. cost is a sum of squares, so
            // the loop ends once the residual length is at most Done, that is when cost is at most
            // 1e-12.
            for (int iter = 0; iter < MaxIterations && cost > Done * Done; iter++)
            {
                Iterations++;
                // The Jacobian is kept across steps and rebuilt only when a step fails or gains
                // little. fresh marks one built for this step, so a failure with a fresh Jacobian
                // raises lambda instead of rebuilding again.
                if (jac == null) { Jacobians++; jac = Jacobian(g); normal = Normal(jac, g.Rows, n); factored = null; fresh = true; }
                if (factored == null)
                {
                    factored = new double[n, n];
                    for (int a = 0; a < n; a++)
                    {
                        for (int b = 0; b <= a; b++) factored[a, b] = normal[a, b];
                        // Damping is scaled by each diagonal plus one, so a column with no entries
                        // still gets lambda. For lambda 1e-3 and a diagonal of 400, the diagonal
                        // grows by 0.401.
                        factored[a, a] += lambda * (1 + normal[a, a]);
                    }
                    // A factor that fails is retried with ten times the damping; past 1e10 the
                    // solve gives up with what it has.
                    if (!Cholesky.Factor(factored, n)) { factored = null; lambda *= 10; if (lambda > 1e10) break; continue; }
                }

                double[] grad = new double[n];
                for (int row = 0; row < g.Rows; row++)
                {
                    double rr = r[row];
                    if (rr == 0) continue;
                    // grad ends as −Jᵀr, so the solved step moves against the residuals.
                    for (int a = 0; a < n; a++) grad[a] -= jac[row, a] * rr;
                }
                Cholesky.SolveFactored(factored, grad, n);

                PartPose[] candidate = Stepped(g, grad);
                double[] moved = Residuals(g, candidate);
                double more = Dot(moved);
                if (more < cost)
                {
                    foreach (int part in g.Parts) now[part] = candidate[part];
                    // An accepted step that cut cost by less than three quarters, made with a
                    // reused Jacobian, has the Jacobian rebuilt before the next step.
                    if (!fresh && more > 0.25 * cost) jac = null;
                    if (more > 0.25 * cost && lambda > 1e-12)
                    {
                        lambda = Math.Max(lambda / 10, 1e-12);
                        factored = null;
                    }
                    r = moved; cost = more; fresh = false;
                }
                else if (!fresh) { jac = null; }
                else
                {
                    // cost is a sum of squares, so 1e-4 here is a residual length of 0.01, the
                    // same as LoopSlack. A stalled solve that already holds stops here.
                    if (cost < Tolerance) break;
                    lambda *= 10; factored = null;
                    if (lambda > 1e10) break;
                }
            }
            // Holding is judged against LoopSlack, not Done, so a solve that stops short of Done
            // can still report success.
            return Math.Sqrt(cost) < LoopSlack;
        }

        private static double[,] Normal(double[,] j, int rows, int n)
        {
            double[,] m = new double[n, n];
            for (int r = 0; r < rows; r++)
            {
                for (int a = 0; a < n; a++)
                {
                    double x = j[r, a]; if (x == 0) continue;
                    for (int b = 0; b <= a; b++) m[a, b] += x * j[r, b];
                }
            }
            return m;
        }

        // ------------------------------------------------------------------
        // The least motion that answers for writing to a drive.
        // ------------------------------------------------------------------

        /// <summary>A group's Jacobian, its factored normal equations and its residuals.</summary>
        private class Linear
        {
            public double[,] J, A;
            public double[] R0;
            public bool Ok;
        }

        private Linear Linearise(Group all, int n)
        {
            Linear res = new Linear { J = Jacobian(all) };
            double[,] m = new double[n, n];
            // The lower triangle of the normal equations.
            for (int row = 0; row < all.Rows; row++)
            {
                for (int a = 0; a < n; a++)
                {
                    double x = res.J[row, a]; if (x == 0) continue;
                    for (int b = 0; b <= a; b++) m[a, b] += x * res.J[row, b];
                }
            }
            for (int a = 0; a < n; a++)
            {
                // A little is added to the diagonal so that a column no mate
                // depends on can still be factored.
                for (int b = 0; b < a; b++) m[b, a] = m[a, b];
                // After this, a column no mate depends on has a diagonal of 1e-12.
                m[a, a] += 1e-10 * m[a, a] + 1e-12;
            }
            res.Ok = Cholesky.Factor(m, n);
            res.A = m;
            res.R0 = Residuals(all, now);
            return res;
        }

        /// <summary>
        /// The least motion of the group's parts that answers for a small step
        /// of drive <paramref name="d"/>. <paramref name="unmet"/> is the share
        /// of the step's residuals that motion does not answer for, and
        /// <paramref name="asked"/> the size of those residuals.
        /// </summary>
        private double[] Response(Group all, Linear lin, MateDriveInfo d, int n,
                                  out double unmet, out double asked)
        {
            double hold = target[d.Index];
            // The drive's target is nudged by 1e-3 for angles and 1e-2 otherwise. MotionPerUnit
            // and DriveMotions divide by the same amounts and must change with them. The target is
            // put back before returning.
            target[d.Index] = hold + (d.Mate.IsAngle ? 1e-3 : 1e-2);
            double[] r1 = Residuals(all, now);
            target[d.Index] = hold;

            double[] total = new double[all.Rows];
            for (int k = 0; k < all.Rows; k++) total[k] = r1[k] - lin.R0[k];

            double[] applied = new double[n];
            // applied solves the least-squares fit J·x = change in residuals. That is the motion
            // that would produce the nudge's residuals; DriveMotions turns its sign.
            for (int k = 0; k < all.Rows; k++)
            {
                double t = total[k];
                if (t == 0) continue;
                for (int a = 0; a < n; a++) applied[a] += lin.J[k, a] * t;
            }
            Cholesky.SolveFactored(lin.A, applied, n);

            double leftover = 0, size = 0;
            for (int k = 0; k < all.Rows; k++)
            {
                double met = 0;
                for (int a = 0; a < n; a++) met += lin.J[k, a] * applied[a];
                leftover += (total[k] - met) * (total[k] - met);
                size += total[k] * total[k];
            }
            asked = Math.Sqrt(size);
            // This is the share of the change the fit leaves unexplained, and 0 when the nudge
            // changes no residual.
            unmet = size > 0 ? Math.Sqrt(leftover / size) : 0;
            return applied;
        }

        /// <summary>
        /// How far the most moved part of a group moves, for one unit of the
        /// drive, so that one can be judged against another.
        /// </summary>
        private static double MotionPerUnit(double[] g, int parts, Mate mate)
        {
            double longest = 0;
            for (int k = 0; k < parts; k++)
            {
                int col = 6 * k;
                double m = Math.Sqrt(g[col] * g[col] + g[col + 1] * g[col + 1] + g[col + 2] * g[col + 2]);
                // Moving a part counts fifty times as much as turning it.
                double a = Math.Sqrt(g[col + 3] * g[col + 3] + g[col + 4] * g[col + 4] + g[col + 5] * g[col + 5]);
                longest = Math.Max(longest, m * 50 + a);
            }
            // The score is per unit of drive. A part moved by 1e-4 for a 1e-2 step, with no turn,
            // scores 50 × 1e-4 / 1e-2 = 0.5.
            return longest / (mate.IsAngle ? 1e-3 : 1e-2);
        }

        /// <summary>
        /// The largest motion of any of the group's parts, with each part's own
        /// written to <paramref name="size"/>.
        /// </summary>
        private static double Largest(double[] g, int parts, double[] size)
        {
            double longest = 0;
            for (int k = 0; k < parts; k++)
            {
                double m = 0;
                // Translation and rotation are added here unweighted.
                for (int a = 0; a < 6; a++) m += g[6 * k + a] * g[6 * k + a];
                size[k] = Math.Sqrt(m);
                longest = Math.Max(longest, size[k]);
            }
            return longest;
        }

        /// <summary>
        /// Works out which parts each drive moves, and joins drives that move
        /// the same parts into groups.
        /// </summary>
        private void FindGroups(ICollection<string> free)
        {
            List<int> all = Enumerable.Range(0, set.Parts.Count).Where(p => !set.Parts[p].Ground).ToList();
            for (int i = 0; i < set.Mates.Count; i++)
                if (set.Mates[i].IsLimit) drives.Add(new MateDriveInfo(set.Mates[i], i));
            if (all.Count == 0 || drives.Count == 0) return;

            Func<MateDriveInfo, bool> takeCoordinates = d => free.Contains(d.Key);
            // Every drive not named free is held at its present value, so each probe asks only
            // what its own drive moves.
            foreach (MateDriveInfo d in drives)
                target[d.Index] = takeCoordinates(d) ? double.NaN : ValueOf(d.Mate);

            Group chain = MakeGroup(all);
            int n = 6 * all.Count;
            Linear lin = Linearise(chain, n);

            // Which drive first took each part, and the drives found sharing one.
            Dictionary<int, int> heldBy = new Dictionary<int, int>();
            List<Tuple<int, int>> suspect = new List<Tuple<int, int>>();
            double[] size = new double[all.Count];

            foreach (MateDriveInfo d in drives)
            {
                // A drive whose mate touches no free part is not in the chain and takes no parts.
                if (!chain.Mates.Contains(d.Index)) continue;
                double unmet = 0, asked;
                bool alone = takeCoordinates(d);
                double[] g = alone ? Alone(chain, d, n, out asked)
                                   : lin.Ok ? Response(chain, lin, d, n, out unmet, out asked) : null;
                if (g == null) continue;

                // Where the other drives hold the parts too tightly for this one
                // to move them, it is worked out on its own, and the drives that
                // stand in its way are noted.
                if (!takeCoordinates(d) && (Largest(g, all.Count, size) < 1e-9 || unmet > MaxShare))
                {
                    double why;
                    double[] on = Alone(chain, d, n, out why);
                    if (on != null && Largest(on, all.Count, size) >= 1e-9 &&
                        FindFights(chain, lin, d, on, why, n))
                    {
                        g = on; alone = true;
                    }
                    else if (unmet > MaxShare) continue;
                }

                if (Largest(g, all.Count, size) < 1e-9) continue;

                // A drive that moves nothing by much takes no parts.
                if (MotionPerUnit(g, all.Count, d.Mate) < LoopSlack) continue;

                double best = size.Max();
                List<int> moved = new List<int>();
                for (int k = 0; k < all.Count; k++)
                    if (size[k] > 1e-3 * best) moved.Add(all[k]);
                moved.AddRange(SecondOrder(d, moved, alone));

                foreach (int part in moved)
                {
                    d.Moves.Add(part);
                    int other;
                    // The first drive to take a part owns it in heldBy; any later drive taking it
                    // is paired with the owner so the two are joined.
                    if (heldBy.TryGetValue(part, out other)) suspect.Add(Tuple.Create(other, drives.IndexOf(d)));
                    else heldBy[part] = drives.IndexOf(d);
                }
            }

            // Drives that move the same part are joined into one group.
            int[] root = Enumerable.Range(0, drives.Count).ToArray();
            // find compresses paths as it goes.
            Func<int, int> find = null; find = x => root[x] == x ? x : (root[x] = find(root[x]));
            // Joining is transitive: drives that share nothing still end up in one group if each
            // shares parts with a third.
            foreach (var s in suspect) root[find(s.Item1)] = find(s.Item2);

            foreach (IGrouping<int, int> joined in Enumerable.Range(0, drives.Count)
                                                         .Where(i => drives[i].Moves.Count > 0).GroupBy(find))
            {
                // A group's parts are the union of its drives' parts, sorted by MakeGroup. Applied
                // starts at NaN, meaning never moved.
                Group by = MakeGroup(joined.SelectMany(i => drives[i].Moves).Distinct());
                by.Drives = joined.Select(i => drives[i].Index).ToArray();
                by.Applied = by.Drives.Select(i => double.NaN).ToArray();
                foreach (int i in joined) drives[i].Group = groups.Count;
                groups.Add(by);
            }

            // Probing left targets set, so they are cleared and the counters zeroed; only posing
            // is counted from here.
            ResetTargets();
            Iterations = 0; Jacobians = 0;
        }

        /// <summary>
        /// The parts beyond <paramref name="moved"/> that a small step of the
        /// drive really sends somewhere, found by taking in one ring of mated
        /// parts at a time until the mates hold. Poses and targets are put back
        /// afterwards.
        /// </summary>
        private List<int> SecondOrder(MateDriveInfo d, List<int> moved, bool alone)
        {
            List<int> more = new List<int>();
            PartPose[] startPoses = (PartPose[])now.Clone();
            double[] held = (double[])target.Clone();
            try
            {
                // An alone drive is probed with every other drive free, as in Alone.
                if (alone) foreach (MateDriveInfo other in drives) target[other.Index] = double.NaN;

                Mate m = d.Mate;
                double at = ValueOf(m);
                double small = 0.025 * Math.Max(m.StepRange, 0.001);
                // The step is 2.5% of the step range, upwards unless that would pass the maximum.
                // A StepRange of 20 gives a step of 0.5.
                target[d.Index] = at + small <= m.Maximum ? at + small : at - small;

                HashSet<int> parts = new HashSet<int>(moved);
                for (int wider = 0; wider < 8; wider++)
                {
                    // Each ring starts from the same poses, so one ring's solve does not feed into
                    // the next.
                    Array.Copy(startPoses, now, now.Length);
                    Group g = MakeGroup(parts);
                    Solve(g);

                    // The mates hold within Tolerance with the parts found so far, so no more are
                    // needed.
                    if (Math.Sqrt(Dot(Residuals(g, now))) < Tolerance) break;  // Held with nothing more.

                    List<int> added = Neighbours(parts);
                    if (added.Count == 0) break;
                    Array.Copy(startPoses, now, now.Length);
                    List<int> wideParts = parts.Concat(added).ToList();
                    if (!Solve(MakeGroup(wideParts))) break;                   // Cannot be held at all.

                    double large = wideParts.Max(p => Shift(p, startPoses));
                    // Only neighbours that really moved are kept: those shifted by more than a
                    // thousandth of the largest shift. Shift counts turning fifty times.
                    List<int> kept = added.Where(p => Shift(p, startPoses) > 1e-3 * large).ToList();
                    if (kept.Count == 0) break;

                    foreach (int part in kept) { parts.Add(part); more.Add(part); }
                }
            }
            finally
            {
                Array.Copy(startPoses, now, now.Length);
                Array.Copy(held, target, target.Length);
            }
            return more;
        }

        /// <summary>
        /// The unheld parts the mates join to <paramref name="parts"/>
        /// directly, in order, without repeats.
        /// </summary>
        private List<int> Neighbours(HashSet<int> parts)
        {
            // A sorted set gives the ring in ascending part order whatever the order of the mates.
            // World parts (below zero) and ground parts are never added.
            SortedSet<int> reached = new SortedSet<int>();
            foreach (Mate mate in set.Mates)
            {
                int[] p = mate.Parts;
                if (!p.Any(parts.Contains)) continue;
                foreach (int part in p)
                    if (part >= 0 && !parts.Contains(part) && !set.Parts[part].Ground) reached.Add(part);
            }
            return reached.ToList();
        }

        private double Shift(int p, PartPose[] from)
        {
            Vector3D c = set.Parts[p].Centre;
            return (now[p].Point(c) - from[p].Point(c)).Length + 50 * now[p].R.AngleTo(from[p].R);
        }

        /// <summary>
        /// The motion the mates give a group when only <paramref name="d"/>
        /// asks for a value and every other drive is free: a response like any
        /// other, with <paramref name="asked"/> as <see cref="Response"/> gives it.
        /// </summary>
        private double[] Alone(Group all, MateDriveInfo d, int n, out double asked)
        {
            double[] held = (double[])target.Clone();
            foreach (MateDriveInfo other in drives) target[other.Index] = double.NaN;
            target[d.Index] = ValueOf(d.Mate);
            Linear lin = Linearise(all, n);
            double unreached;
            asked = 0;
            double[] g = lin.Ok ? Response(all, lin, d, n, out unreached, out asked) : null;
            Array.Copy(held, target, target.Length);
            return g;
        }

        /// <summary>
        /// The motion of every part for one unit of each drive, taken the way
        /// least motion would answer for it, one drive at a time, without
        /// moving anything.
        /// </summary>
        internal Dictionary<string, double[]> DriveMotions()
        {
            var found = new Dictionary<string, double[]>();
            List<int> all = Enumerable.Range(0, set.Parts.Count).Where(p => !set.Parts[p].Ground).ToList();
            if (all.Count == 0 || drives.Count == 0) return found;

            double[] held = (double[])target.Clone();
            try
            {
                // Here every drive is held and none is free, unlike in FindGroups.
                foreach (MateDriveInfo d in drives) target[d.Index] = ValueOf(d.Mate);
                Group chain = MakeGroup(all);
                int n = 6 * all.Count;
                Linear lin = Linearise(chain, n);

                foreach (MateDriveInfo d in drives)
                {
                    if (!chain.Mates.Contains(d.Index)) continue;
                    double unmet = 0;
                    double asked;
                    double[] g = lin.Ok ? Response(chain, lin, d, n, out unmet, out asked) : null;
                    // This falls back to Alone when the held response leaves too much unmet. If
                    // Alone also fails, the held response stays.
                    if (g == null || unmet > MaxShare) g = Alone(chain, d, n, out asked) ?? g;
                    if (g == null || MotionPerUnit(g, all.Count, d.Mate) < LoopSlack) continue;

                    double step = d.Mate.IsAngle ? 1e-3 : 1e-2;
                    double[] motion = new double[6 * set.Parts.Count];
                    for (int k = 0; k < all.Count; k++)
                        for (int a = 0; a < 6; a++) motion[6 * all[k] + a] = -g[6 * k + a] / step;
                    found[d.Key] = motion;
                }
            }
            finally
            {
                Array.Copy(held, target, target.Length);
            }
            return found;
        }

        /// <summary>
        /// Marks as fighting <paramref name="d"/> every other held drive whose
        /// own row the motion <paramref name="alone"/> disturbs by more than
        /// <see cref="MaxShare"/> of <paramref name="asked"/>. Returns whether
        /// any did.
        /// </summary>
        private bool FindFights(Group all, Linear held, MateDriveInfo d, double[] alone, double asked, int n)
        {
            Dictionary<int, int> row = new Dictionary<int, int>();
            int at = 0;
            foreach (int m in all.Mates) { row[m] = at; at += set.Mates[m].Rows; }

            bool found = false;
            foreach (MateDriveInfo held_ in drives)
            {
                // Only drives with a target count as held; free drives and those outside the group
                // are passed over.
                if (held_ == d || double.IsNaN(target[held_.Index]) || !row.ContainsKey(held_.Index)) continue;
                int r = row[held_.Index] + held_.Mate.Rows - 1;   // Its drive's own row.
                double metBySelf = 0;
                // This is the held drive's row as changed by the alone motion, linearised. A
                // change of more than MaxShare of asked marks a fight.
                for (int a = 0; a < n; a++) metBySelf += held.J[r, a] * alone[a];
                if (Math.Abs(metBySelf) <= MaxShare * asked) continue;

                Fight(d, held_);
                found = true;
            }
            return found;
        }

        private static void Fight(MateDriveInfo a, MateDriveInfo b)
        {
            if (a == b) return;
            // Fights are kept both ways and without repeats.
            if (!a.Fights.Contains(b)) a.Fights.Add(b);
            if (!b.Fights.Contains(a)) b.Fights.Add(a);
        }

        private void ResetTargets()
        {
            for (int i = 0; i < target.Length; i++) target[i] = double.NaN;
        }

        /// <summary>The poses, applied values and targets, set aside to be set back.</summary>
        public sealed class State
        {
            internal State(PartPose[] now, double[][] applied, double[] target)
            { Now = now; Applied = applied; Target = target; }
            internal PartPose[] Now { get; private set; }
            internal double[][] Applied { get; private set; }
            internal double[] Target { get; private set; }
        }

        /// <summary>Sets aside the poses, applied values and targets as they are.</summary>
        public MateSolver.State Keep()
        {
            return new State((PartPose[])now.Clone(), groups.Select(x => (double[])x.Applied.Clone()).ToArray(), (double[])target.Clone());
        }

        /// <summary>Puts back what <see cref="Keep"/> set aside.</summary>
        public void Restore(State state)
        {
            // A state whose sizes do not match this solver is ignored without any notice.
            if (state == null || state.Now.Length != now.Length || state.Applied.Length != groups.Count || state.Target.Length != target.Length) return;
            Array.Copy(state.Now, now, now.Length);
            for (int i = 0; i < groups.Count; i++) Array.Copy(state.Applied[i], groups[i].Applied, groups[i].Applied.Length);
            Array.Copy(state.Target, target, target.Length);
        }

        /// <summary>Back to the starting coordinates, asking for no value anywhere.</summary>
        public void Reset()
        {
            // start holds the exported poses, or the assembled ones once Assemble has run.
            for (int p = 0; p < now.Length; p++) now[p] = start[p];
            for (int i = 0; i < target.Length; i++) target[i] = double.NaN;
            foreach (Group g in groups) for (int j = 0; j < g.Applied.Length; j++) g.Applied[j] = double.NaN;
        }

        private sealed class Group
        {
            public int[] Parts;
            public Dictionary<int, int> Column;
            public int[] Mates;
            public int[] Drives;
            public double[] Applied;
            public int Rows;
        }
    }
}
