using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    internal static class Eigen
    {
        /// <summary>
        /// Classical Jacobi iteration for a small symmetric matrix.
        /// </summary>
        public static void Symmetric(double[,] m, out double[] values, out double[,] vectors)
        {
            // Expects a square, symmetric matrix. Only the upper triangle is checked for
            // convergence, so an asymmetric input gives values that mean nothing.
            var n = m.GetLength(0);
            // Works on a copy, so the caller's matrix is left as it was.
            var a = (double[,])m.Clone();
            vectors = new double[n, n];
            // Starts from the identity and takes on every rotation, so each column i ends up as
            // the eigenvector for values[i]. The values are not sorted.
            for (var i = 0; i < n; i++) vectors[i, i] = 1;

            // Stops after at most 100 sweeps. If it has not converged by then, the diagonal is
            // returned as it stands.
            for (var sweep = 0; sweep < 100; sweep++)
            {
                var off = 0.0;
                for (var p = 0; p < n; p++)
                    for (var q = p + 1; q < n; q++) off += a[p, q] * a[p, q];
                // Converged once the squares of the upper off-diagonal entries sum below 1e-30.
                if (off < 1e-30) break;
                for (var p = 0; p < n; p++)
                    for (var q = p + 1; q < n; q++)
                    {
                        // An entry that is already zero needs no rotation, and dividing by it to
                        // get theta would overflow.
                        if (Math.Abs(a[p, q]) < 1e-300) continue;
                        var theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // t is the smaller root of t² + 2θt − 1 = 0. That keeps the turn within
                        // 45°, which is the stable choice.
                        var t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        // Math.Sign(0) is 0, which would make t zero. Equal diagonal entries need
                        // a 45° turn: t = 1, so c = s = 1/√2.
                        if (theta == 0) t = 1;
                        var c = 1 / Math.Sqrt(t * t + 1);
                        var s = t * c;
                        // The column pass followed by the row pass applies Jᵀ·A·J. Both are needed
                        // to keep a symmetric and to zero a[p,q].
                        for (var k = 0; k < n; k++)
                        {
                            var akp = a[k, p];
                            var akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (var k = 0; k < n; k++)
                        {
                            var apk = a[p, k];
                            var aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        // Accumulates V·J, so the columns of vectors stay orthonormal.
                        for (var k = 0; k < n; k++)
                        {
                            var vkp = vectors[k, p];
                            var vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq;
                            vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            values = new double[n];
            for (var i = 0; i < n; i++) values[i] = a[i, i];
        }
    }
    /// <summary>
    /// Working out which part of the model belongs to each exported component,
    /// by the pose each one has.
    /// </summary>
    public static class MatePartMatch
    {
        private const double PlaceMm = 0.001;   // 1 micrometre
        private const double Turn = 1e-6;

        public static System.Collections.Generic.Dictionary<int, string> Match(MateSet set, ModelScene scene,
            double unitsToMm, out System.Collections.Generic.List<string> unmatched)
        {
            var matched = new System.Collections.Generic.Dictionary<int, string>();
            unmatched = new System.Collections.Generic.List<string>();

            foreach (var occurrence in scene.Parts)
            {
                // Only the offset is scaled. For example, an offset of 0.25 units with unitsToMm =
                // 1000 gives 250 mm.
                var pose = PoseOf(occurrence.World, unitsToMm);
                var hits = new System.Collections.Generic.List<int>();
                // Greedy matching in scene order. A set part that is already taken, or is a frame
                // stub, is never offered again, so each set part gets at most one occurrence.
                for (var i = 0; i < set.Parts.Count; i++)
                    if (!matched.ContainsKey(i) && !set.Parts[i].IsFrame &&
                        Same(pose, set.Parts[i].Exported)) hits.Add(i);

                var pick = -1;
                if (hits.Count == 1) pick = hits[0];
                else if (hits.Count > 1)
                {
                    // Two copies can be in the same place. Prefer the one whose
                    // file name matches the occurrence's.
                    var named = hits.Where(i => (occurrence.Name ?? "")
                        .StartsWith(MateSet.Stem(set.Parts[i]), StringComparison.OrdinalIgnoreCase)).ToList();
                    // With no name match, the lowest-indexed hit wins.
                    pick = named.Count > 0 ? named[0] : hits[0];
                }

                // Keys of the result are indices into set.Parts, and values are occurrence keys.
                if (pick < 0) unmatched.Add(occurrence.Key);
                else matched[pick] = occurrence.Key;
            }
            return matched;
        }

        /// <summary>A world transform as a pose, with its offset scaled to millimetres.</summary>
        public static PartPose PoseOf(Matrix3D world, double unitsToMm) => new PartPose
        {
            R = new Rotation3
            {
                M00 = world.M11, M01 = world.M21, M02 = world.M31,
                M10 = world.M12, M11 = world.M22, M12 = world.M32,
                M20 = world.M13, M21 = world.M23, M22 = world.M33
            },
            T = new Vector3D(world.OffsetX, world.OffsetY, world.OffsetZ) * unitsToMm
        };

        private static bool Same(PartPose a, PartPose b)
        {
            // The offset must lie within 0.001 mm by straight-line distance. Each rotation entry
            // must then differ by less than 1e-6.
            if ((a.T - b.T).Length > PlaceMm) return false;
            var ra = a.R;
            var rb = b.R;
            return Math.Abs(ra.M00 - rb.M00) < Turn && Math.Abs(ra.M01 - rb.M01) < Turn &&
                   Math.Abs(ra.M02 - rb.M02) < Turn && Math.Abs(ra.M10 - rb.M10) < Turn &&
                   Math.Abs(ra.M11 - rb.M11) < Turn && Math.Abs(ra.M12 - rb.M12) < Turn &&
                   Math.Abs(ra.M20 - rb.M20) < Turn && Math.Abs(ra.M21 - rb.M21) < Turn &&
                   Math.Abs(ra.M22 - rb.M22) < Turn;
        }
    }
    /// <summary>
    /// One thing wrong with a linkage, in plain words, with the mates to point at it.
    /// </summary>
    public sealed class MatesProblem
    {
        public MatesProblem(string title, string text, IEnumerable<string> mateKeys, IEnumerable<string> parts)
        {
            Title = title;
            Text = text;
            // Null key or part lists become empty lists, so the properties are never null.
            MateKeys = (mateKeys ?? Enumerable.Empty<string>()).ToList();
            Parts = (parts ?? Enumerable.Empty<string>()).ToList();
        }

        public string Title { get; private set; }
        public string Text { get; private set; }
        public IList<string> MateKeys { get; private set; }
        public IList<string> Parts { get; private set; }

        public override string ToString() => Title + ": " + Text;
    }

    public static class MatesCheck
    {
        private const int PoseTries = 20;

        /// <summary>Noise below this, next to the travel being asked for, is not a part that stopped short.</summary>
        private const double Travel = 1e-6;

        /// <summary>
        /// Everything in <paramref name="built"/> that will behave differently in
        /// Contours from as it does in SolidWorks, in plain words, with the mates to
        /// point at. The linkage is put back as it was afterwards.
        ///
        /// <paramref name="driveName"/> turns a mate key into the name the drive is
        /// given. When it is not given, the mate's own name is used.
        /// </summary>
        public static IList<MatesProblem> Run(RigConstraints built, MateSolver solver, MateSet mates,
            Func<string, string> driveName = null, Func<double, bool, string> valueText = null)
        {
            var problems = new List<MatesProblem>();
            // A missing input gives an empty list rather than throwing.
            if (built == null || solver == null || mates == null) return problems;
            // A key the set cannot find is shown as the key itself.
            driveName = driveName ?? (k => { var m = mates.Find(k); return m == null ? k : m.Name; });
            valueText = valueText ?? DefaultValueText;

            // Each drive is tried from the linkage's starting state, which is put
            // back afterwards.
            var kept = solver.Keep();
            // The finally block puts the linkage back even if a drive or pose throws.
            try
            {
                foreach (var d in solver.Drives)
                {
                    var m = d.Mate;
                    // Only limit mates that are not joints are checked.
                    if (m.IsJoint || !m.IsLimit) continue;
                    var name = driveName(m.Key);
                    var range = valueText(m.Minimum, m.IsAngle) + " to " + valueText(m.Maximum, m.IsAngle);

                    // Restored before each drive, so one drive's trial never leaves the next
                    // starting from a moved linkage.
                    solver.Restore(kept);
                    var now = solver.ValueOf(m);

                    // A mate that can't be driven gets that one problem and no stop test.
                    if (m.ParallelAsExported || d.Moves.Count == 0)
                    {
                        problems.Add(CantBeDriven(m, name, range, valueText(now, m.IsAngle)));
                        continue;
                    }

                    // This only warns. The drive still goes on to the stop test, so it can be
                    // reported twice.
                    if (m.HingeGuessed) problems.Add(new MatesProblem(name + " may open the wrong way",
                        "Its two planes are parallel as exported (" + valueText(now, m.IsAngle) + " of its " + range +
                        "), so Contours chose which way it turns. If it turns the wrong way, use Build this linkage and give the " +
                        "joint its limits on the other side, or export again with it part way through its range.", new[] { m.Key }, null));

                    var short1 = StopsShort(solver, kept, m, now, name, range, driveName, valueText);
                    if (short1 != null) problems.Add(short1);
                }
            }
            finally { solver.Restore(kept); }

            // Mates inside a rigid subassembly cannot be driven.
            foreach (var left in mates.LeftOut.Where(l => l.Kind == LeftOutKind.InsideRigid))
            {
                // One problem per mate inside a rigid subassembly, named by the set's own reason.
                problems.Add(new MatesProblem(MateName(left.Key) + " can't be driven", left.Reason,
                    new[] { left.Key }, left.Parts));
            }

            // The rest: mates the set did not handle, said once per reason, naming
            // the parts that are not fixed, or their rigid subassembly.
            foreach (var why in mates.LeftOut.Where(l => l.Kind == LeftOutKind.NotHandled)
                .GroupBy(l => l.Reason))
            {
                // Unknown and fixed parts are dropped. A reason left with none of its parts is not
                // reported at all.
                var underlying = why.SelectMany(l => l.Parts).Distinct().Where(p =>
                {
                    var i = mates.PartIndex(p);
                    return i >= 0 && !mates.Parts[i].Ground;
                }).ToList();
                if (underlying.Count == 0) continue;
                var count = why.Count();
                // PartIndex is known to be found here because the filter above kept only parts
                // with an index of 0 or more. Parts in a rigid subassembly are named by that
                // subassembly.
                var parts = underlying.Select(p => mates.Parts[mates.PartIndex(p)].Rigid ?? p).Select(Short).Distinct().ToList();
                var list = Names(parts);
                var one = parts.Count == 1;
                // The reason text is put straight ahead of " So ", so it should read as a finished
                // sentence. The problem points at the full part names, not the shortened ones.
                problems.Add(new MatesProblem(count == 1 ? MateName(why.First().Key) + " is left out" : count + " mates are left out",
                    why.Key + " So " + list + (one ? " is" : " are") + " held by fewer mates than in SolidWorks: if " +
                    (one ? "it doesn't" : "they don't") + " move as " + (one ? "it" : "they") + " should, rig " + (one ? "it" : "them") +
                    " yourself." + (count > 1 ? " (" + Names(why.Select(l => MateName(l.Key)).ToList(), 6) + ")" : ""),
                    why.Select(l => l.Key), underlying));
            }
            return problems;
        }

        /// <summary>
        /// A mate that is driven but cannot be: its two faces are parallel as
        /// exported, or nothing moves when it does.
        /// </summary>
        private static MatesProblem CantBeDriven(Mate m, string name, string range, string now)
        {
            if (m.ParallelAsExported)
            {
                // "planes" only when both sides are planes. Any other pairing is called axes.
                var planes = m.A.Shape == MateShape.Plane && m.B.Shape == MateShape.Plane ? "planes" : "axes";
                return new MatesProblem(name + " can't be driven", "Its two " + planes + " are parallel as exported (" + now + " of its " + range +
                    "), and the mates around them leave no one line they turn about, so Contours can't tell which way it turns. Export again with " +
                    "it part way through its range, or switch it off and rig this part yourself.", new[] { m.Key }, null);
            }
            return new MatesProblem(name + " can't be driven", "Nothing moves when it does: the mates around its parts hold it. Switch it off and rig " +
                "this part yourself, or switch off the mates holding it.", new[] { m.Key }, null);
        }

        /// <summary>
        /// The drive moves, so is it going as far as it can? It is driven to each
        /// end of its range in turn and the drive that stops it is named.
        ///
        /// A pose that does not settle is tried again, up to a fixed number of times.
        /// </summary>
        private static MatesProblem StopsShort(MateSolver solver, MateSolver.State kept, Mate m, double now,
            string name, string range, Func<string, string> driveName, Func<double, bool, string> valueText)
        {
            // Both ends are tried, but only the first end that stops short is reported.
            foreach (var end in new[] { m.Minimum, m.Maximum })
            {
                // Skips an open end, and an end the mate already sits at within 1e-6.
                if (double.IsInfinity(end) || double.IsNaN(end) || Math.Abs(end - now) < Travel) continue;

                // Each end starts from the kept state, not from where the other end left the
                // linkage.
                solver.Restore(kept);
                MatePoseResult pose = null;
                for (var i = 0; i < PoseTries; i++)
                {
                    pose = solver.Pose(new Dictionary<string, double> { { m.Key, end } });
                    if (!pose.Pending) break;
                }
                if (pose == null) continue;
                var reachedName = m.Key;
                // The end counts as reached only when it is not listed as unreached and the pose
                // has settled.
                if (!pose.Unreached.Contains(reachedName) && !pose.Pending) continue;

                // Read after posing, so it is where the mate actually got to.
                var value = solver.ValueOf(m);
                // The first other drive found at a limit is named as the cause.
                var cause = pose.AtLimit.FirstOrDefault(h => h.Key != reachedName);
                string text;
                if (cause != null) text = driveName(cause.Key) + " stops it at its " + (cause.AtMaximum ? "upper" : "lower") + " limit.";
                else if (pose.Pending) text = "it hadn't got there after " + PoseTries + " tries.";
                else text = "the linkage locks there.";

                return new MatesProblem(name + " stops short", "It reaches " + valueText(value, m.IsAngle) +
                    " of its " + range + ": " + text, new[] { reachedName }.Concat(cause != null ? new[] { cause.Key } : new string[0]), null);
            }
            return null;
        }

        private static string DefaultValueText(double v, bool angle)
            => angle ? Number(v * 180 / Math.PI, "0.#") + "°" : Number(v, "0.##") + " mm";
        public static string Number(double v, string format)
        {
            var s = v.ToString(format, CultureInfo.CurrentCulture);
            // A small negative that rounds to zero can format as "-0". It is shown as "0".
            return s == "-0" ? "0" : s;
        }

        /// <summary>The mate's name alone: the Mate1 out of FillLid-1@Satchel-1/Mate1.</summary>
        private static string MateName(string key)
        {
            // For example, "FillLid-1@Satchel-1/Mate1" gives "Mate1". With no slash, the key is
            // returned whole.
            var slash = key.LastIndexOf('/');
            return slash < 0 ? key : key.Substring(slash + 1);
        }

        /// <summary>The part's name alone: what follows the last slash.</summary>
        private static string Short(string name)
        {
            var slash = name.LastIndexOf('/');
            return slash < 0 ? name : name.Substring(slash + 1);
        }

        /// <summary>Up to <paramref name="most"/> names, then how many are left over.</summary>
        private static string Names(IList<string> names, int most = 8)
            => names.Count == 0 ? "" : names.Count == 1 ? names[0]
             : names.Count > most ? string.Join(", ", names.Take(most)) + " and " + (names.Count - most) + " more"
             : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
    }

    /// <summary>One part in an exported assembly.</summary>
    public sealed class MatePart
    {
        /// <summary>The part's name within the export, which is what the mates say.</summary>
        public string Name { get; internal set; }
        /// <summary>The part file the export says it is.</summary>
        public string File { get; internal set; }
        /// <summary>Fixed in the export.</summary>
        public bool Ground { get; internal set; }
        /// <summary>Whether it was shown.</summary>
        public bool Visible { get; internal set; }
        /// <summary>The pose it is given in the export.</summary>
        public PartPose Exported { get; internal set; }
        /// <summary>Its centre.</summary>
        public Vector3D Centre { get; internal set; }
        /// <summary>
        /// The rigid subassembly it belongs to, or null when it is in none.
        /// </summary>
        public string Rigid { get; internal set; }
        /// <summary>A frame stub, which is not a part at all.</summary>
        public bool IsFrame { get; internal set; }
    }

    /// <summary>A subassembly whose parts move as one.</summary>
    public sealed class RigidSubassembly
    {
        internal RigidSubassembly(string name, bool isFixed)
        {
            Name = name;
            Fixed = isFixed;
        }

        public string Name { get; internal set; }
        /// <summary>How many parts it holds.</summary>
        public int Parts { get; internal set; }
        /// <summary>How many mates lie inside it.</summary>
        public int MatesInside { get; internal set; }
        public bool Fixed { get; private set; }
    }

    /// <summary>
    /// A mate that welds two bits of geometry together.
    /// </summary>
    public sealed class MateWeld
    {
        internal MateWeld(string key, string feature, int a, int b)
        {
            Key = key;
            Feature = feature;
            A = a;
            B = b;
        }
        public string Key { get; private set; }
        public string Feature { get; private set; }
        /// <summary>The two bits of geometry that are welded.</summary>
        public int A { get; private set; }
        public int B { get; private set; }
    }

    /// <summary>One reference off a mate, on one part.</summary>
    public sealed class MateSide
    {
        public int Part { get; internal set; }
        public MateShape Shape { get; internal set; }
        /// <summary>The reference's own origin: the one point of a plane, axis, circle, cylinder or cone, the centre of a sphere.</summary>
        public Vector3D Point { get; internal set; }
        /// <summary>Where a plane faces, which way an axis or cone goes.</summary>
        public Vector3D Direction { get; internal set; }
        /// <summary>Radius of a cylinder, a cone, a circle or a sphere.</summary>
        public double Radius { get; internal set; }

        /// <summary>Whether the shape has a direction at all. A point or a sphere does not.</summary>
        internal bool HasDirection => Shape != MateShape.V && Shape != MateShape.Sphere;
        /// <summary>Whether it is a line: an axis, a cylinder, a cone, a circle.</summary>
        internal bool IsAxis => Shape == MateShape.Line || Shape == MateShape.Circle ||
                                Shape == MateShape.Cylinder || Shape == MateShape.Cone;
        /// <summary>Whether it is a single point: a vertex, a sphere.</summary>
        internal bool IsCentre => Shape == MateShape.V || Shape == MateShape.Sphere;
    }

    /// <summary>
    /// A mate that did not come across, with the reason the set gives for it.
    /// </summary>
    public sealed class LeftOutMate
    {
        /// <summary>
        /// Kind is NotHandled with no parts. Run drops such a mate, because it has no unfixed part
        /// to name.
        /// </summary>
        public LeftOutMate(string key, string feature, string reason)
            : this(key, feature, reason, LeftOutKind.NotHandled, null)
        { }

        public LeftOutMate(string key, string feature, string reason, LeftOutKind kind, IEnumerable<string> parts)
        {
            Key = key;
            Feature = feature;
            Reason = reason;
            Kind = kind;
            Parts = (parts ?? Enumerable.Empty<string>()).ToList();
        }

        public string Key { get; private set; }
        public string Feature { get; private set; }   // what the mate stood for, in SolidWorks terms
        public string Reason { get; private set; }
        /// <summary>
        /// Why it was left out: inside a rigid subassembly, or a mate the set did
        /// not handle.
        /// </summary>
        public LeftOutKind Kind { get; private set; }
        /// <summary>
        /// The exported parts the mate joins, as the file names them.
        /// </summary>
        public IList<string> Parts { get; private set; }
    }

    /// <summary>
    /// The path a sweep follows: a chain of points in the part's own frame, with
    /// the radius of the tube it sweeps.
    /// </summary>
    public sealed class MatePath
    {
        internal MatePath(string component, string feature, double radius, bool closed, IList<Point3D> points)
        {
            Component = component;
            Feature = feature;
            Radius = radius;
            Closed = closed;
            Points = points;
        }

        public string Component { get; private set; }
        public string Feature { get; private set; }
        public double Radius { get; private set; }
        /// <summary>The last point joins back to the first.</summary>
        public bool Closed { get; private set; }
        /// <summary>In the part's own frame.</summary>
        public IList<Point3D> Points { get; private set; }

        /// <summary>
        /// The path as it appears in the model, once the part is turned and moved
        /// into it.
        /// </summary>
        internal MatePath Placed(string component, Rotation3 turn, Vector3D shift)
        {
            // Each point is turned first and then shifted, so the shift is in model axes. The
            // radius is kept unscaled.
            var points = Points.Select(p => (Point3D)(turn.Apply((Vector3D)p) + shift)).ToList();
            return new MatePath(component, Feature, Radius, Closed, points);
        }
    }
}
