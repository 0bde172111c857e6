using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>Turns what the assembly only compares into what Contours can do.</summary>
    /// <remarks>
    /// Taking the mate out is the easy half. What stood between the parts is gone with it, and
    /// unlike a beam a mate gives nothing back about which ways it would still have let things
    /// turn, or how far one would have travelled along another. Those have to be worked out
    /// from the parts themselves.
    /// </remarks>
    public static class MateRigBuilder
    {
        /// <summary>A point 50 mm from a turn adds as much motion as a turn of one radian.</summary>
        private const double Lever = 50;
        /// <summary>
        /// A motion counts as none when it is at most a thousandth of the largest motion the same
        /// drive gives any part.
        /// </summary>
        private const double Rel = 1e-3;

        /// <summary>
        /// Works out bodies and joints from what each drive moves. Mates in overridden are neither
        /// used to find a joint nor switched off. With onlyDrive, only the bodies that drive moves
        /// are built. When nothing can be built, the plan comes back with Problem set and no
        /// joints.
        /// </summary>
        public static MateRigPlan Plan(RigConstraints units, ICollection<string> free,
            IDictionary<string, MateDrive> drives, ICollection<string> overridden,
            Func<string, string> nameOf, Func<string, double> volumeOf, ICollection<string> takenNames,
            string onlyDrive = null)
        {
            var plan = new MateRigPlan();
            var set = units.Set;
            overridden = overridden ?? new HashSet<string>();

            var solver = MateSolver.Prepare(set, free, false);
            // Each drive's motion holds six numbers per part: three of turn, then three of travel
            // (see Turn and Shift).
            var motions = solver.DriveMotions();
            int u = set.Parts.Count;
            var start = Enumerable.Range(0, u).Select(solver.PoseOf).ToArray();
            // Each part's centre where the solver has it now. Every velocity comparison below is
            // taken at these points.
            var scene = Enumerable.Range(0, u)
                .Select(i => start[i].Point(set.Parts[i].Centre)).ToArray();

            // Parts the user already put in a body are never grounded and never merged with others
            // here.
            var userBody = new HashSet<int>(units.BodyUnits.Values);

            if (onlyDrive == null && motions.Count == 0)
            {
                plan.Problem = "No drive moves anything: there is nothing to build joints for.";
                return plan;
            }
            if (onlyDrive != null && !motions.ContainsKey(onlyDrive))
            {
                var m = set.Mates.FirstOrDefault(x => x.Key == onlyDrive);
                plan.Problem = m != null && m.ParallelAsExported
                    ? "Its two planes are parallel where the assembly has them, and Contours found no line they turn about, so it can't tell what this drive moves."
                    : "Nothing moves when this drive does: the mates around its parts hold it.";
                return plan;
            }

            // Each drive's largest motion of any part: what standing still is measured against.
            var scale = motions.ToDictionary(kv => kv.Key, kv => Enumerable.Range(0, u)
                .Max(i => Size(Turn(kv.Value, i), Shift(kv.Value, i))));
            // A drive whose largest motion is zero moves nothing, so it never counts against a
            // part standing still.
            bool still(int i) => motions.All(kv => scale[kv.Key] <= 0
                || Size(Turn(kv.Value, i), Shift(kv.Value, i)) <= Rel * scale[kv.Key]);

            var root = Enumerable.Range(0, u).ToArray();
            // Union-find with path compression. A cluster's key is the part index at its root, so
            // it is always 0 or more.
            Func<int, int> find = null; find = x => root[x] == x ? x : root[x] = find(root[x]);
            var isGround = new bool[u];
            // A part counts as ground when it is marked so, or when no drive moves it.
            for (int i = 0; i < u; i++)
                isGround[i] = !userBody.Contains(i)
                    && (set.Parts[i].Ground || still(i));
            // Joints and mates with a negative type take no part in clustering or linking.
            var bonds = set.Mates.Where(m => !m.IsJoint && m.Type >= 0).ToList();
            foreach (var m in bonds)
            {
                int a = m.A.Part, b = m.B.Part;
                if (a < 0 || b < 0) continue;
                // Parts already in a body of the user's, and fixed ones, are not clustered here.
                if (userBody.Contains(a) || userBody.Contains(b)
                    || isGround[a] || isGround[b]) continue;
                // Parts that move alike under every drive are one body.
                if (!motions.All(kv => Alike(kv.Value, a, b, scene, scale[kv.Key]))) continue;
                root[find(a)] = find(b);
            }

            // The ground is -1; a part in a body of the user's is a cluster of its own.
            Func<int, int> clusterOf = p => p < 0 || isGround[p] ? -1
                : userBody.Contains(p) ? -2 - p : find(p);

            // A cluster bonded to just one other, that only spins in place against it (a nut on
            // its bolt), goes with that one: its parts are spinners.
            var spinners = new HashSet<int>();
            // Each merge or grounding changes clusterOf, so the scan starts over after every one.
            // Every pass that goes round again has removed one cluster, so the loop ends.
            bool resupported;
            do
            {
                resupported = false;
                foreach (var c in Enumerable.Range(0, u).Where(i => clusterOf(i) >= 0).GroupBy(clusterOf).ToList())
                {
                    // Touches skips mates with both ends inside the cluster. The cluster must be
                    // bonded to exactly one other cluster, or to the ground.
                    var others = bonds.Where(m => Touches(m, c.Key, clusterOf))
                        .Select(m => Other(m, c.Key, clusterOf)).Distinct().ToList();
                    if (others.Count != 1) continue;
                    int k = others[0];
                    // k > -2 leaves out user bodies: a spinner is folded only into a cluster built
                    // here, or into the ground.
                    if (k > -2
                        && c.All(p => motions.All(kv =>
                            SpinsInPlaceAgainst(kv.Value, p, k == -1 ? -1 : k, scene, scale[kv.Key]))))
                    {
                        foreach (var p in c) spinners.Add(p);

                        if (k == -1) foreach (var p in c) isGround[p] = true;
                        else root[find(c.Key)] = find(k);
                        resupported = true;
                        break;
                    }
                }
            } while (resupported);
            // Taken after the spinner loop, because merges and groundings there change the roots.
            var clusters = Enumerable.Range(0, u).Where(p => clusterOf(p) >= 0)
                .GroupBy(clusterOf).ToDictionary(g => g.Key, g => g.ToList());

            // With one drive only, only what that drive moves.
            var bodies = new HashSet<int>(clusters.Keys.Where(k => onlyDrive == null
                || clusters[k].Any(i =>
                    Size(Turn(motions[onlyDrive], i), Shift(motions[onlyDrive], i))
                    > Rel * scale[onlyDrive])));
            if (bodies.Count == 0)
            {
                plan.Problem = "Every part is fixed or in a body already: there is nothing to build.";
                return plan;
            }

            var taken = new HashSet<string>(takenNames ?? new string[0]);
            var bodyOf = new Dictionary<int, RigBody>();
            // Lowest part index first, so names come out the same on every run.
            foreach (int c in bodies.OrderBy(k => clusters[k].Min()))
            {
                var names = clusters[c].SelectMany(i => units.Meshes[i])
                    .Distinct().ToList();
                // A cluster with no meshes gets no body. Mates to it are dropped below because
                // bodyOf lacks it.
                if (names.Count == 0) continue;
                // The largest part names the body: of the five inside a bearing, the outer race.
                var named = names.OrderByDescending(m => volumeOf != null ? volumeOf(m) : 0)
                    .ThenBy(m => m, StringComparer.Ordinal).First();
                var body = new RigBody(Unique(BodyName(nameOf != null ? nameOf(named) : named), taken));
                foreach (var name in names) body.Parts.Add(name);
                bodyOf[c] = body;
                plan.Bodies.Add(body);
            }
            foreach (int i in spinners)
                foreach (var name in units.Meshes[i]) plan.Spinners.Add(name);

            // The mates between two bodies, or between a body and the ground, by the pair.
            var linking = new Dictionary<Tuple<int, int>, List<Mate>>();
            foreach (var m in bonds)
            {
                int a = clusterOf(m.A.Part), b = clusterOf(m.B.Part);
                // Keeps only mates between two different clusters. Each end must be the ground or
                // a cluster that has a body, and at least one end must have a body. Mates touching
                // a user body (key below -1) are skipped.
                if (a == b || a < -1 || b < -1 || ((a < 0 || !bodyOf.ContainsKey(a))
                    && (b < 0 || !bodyOf.ContainsKey(b)))
                    || (a >= 0 && !bodyOf.ContainsKey(a)) || (b >= 0 && !bodyOf.ContainsKey(b))) continue;
                // Ordered as (smaller, larger), so the ground (-1) is always Item1 when present.
                var key = Tuple.Create(Math.Min(a, b), Math.Max(a, b));
                if (!linking.TryGetValue(key, out var list)) linking[key] = list = new List<Mate>();
                list.Add(m);
            }

            var links = new Dictionary<Tuple<int, int>, Freedom>();
            foreach (var e in linking)
            {
                // The freedom is measured with Item2's parts moving against Item1 (null standing
                // for the ground). The joint built later flips it when Item1 turns out to be the
                // child.
                int child = e.Key.Item1, parent = e.Key.Item2;
                // Limits only bound a freedom. They don't make one, so they are left out here.
                var mates = e.Value.Where(m => !m.IsLimit && !overridden.Contains(m.Key)).ToList();
                var f = mates.Count > 0
                    ? FreedomOf(mates, clusters[parent], child == -1 ? null : clusters[child], start, scene, set)
                    : null;
                // When no joint type fits, every mate of the pair stays on, limits included.
                if (f == null || f.Type == RigJointType.Not) { foreach (var m in e.Value) plan.MatesKept.Add(m.Key); continue; }
                links[e.Key] = f;
            }

            // Links are taken breadth-first from the ground: the link a body is first reached
            // by is its own, and its parent is the body it was reached from.
            var own = new HashSet<Tuple<int, int>>();
            var parentOf = new Dictionary<int, int>();
            var seen = new HashSet<int> { -1 };
            var queue = new Queue<int>();
            queue.Enqueue(-1);
            while (queue.Count > 0)
            {
                int at = queue.Dequeue();
                // Links are ordered by key, so the tree, and which link closes a loop, is the same
                // on every run.
                foreach (var f in links.Where(kv => kv.Key.Item1 == at || kv.Key.Item2 == at)
                    .OrderBy(kv => kv.Key.Item1).ThenBy(kv => kv.Key.Item2))
                {
                    int next = f.Key.Item1 == at ? f.Key.Item2 : f.Key.Item1;
                    if (seen.Contains(next)) continue;
                    seen.Add(next);
                    parentOf[next] = at;
                    own.Add(f.Key);
                    queue.Enqueue(next);
                }
            }
            // Tree links go shallowest first, so a parent's joint is listed before its children's.
            // Links that close a loop, or that the ground never reaches, come last.
            foreach (var k in links.Keys.Where(k => own.Contains(k))
                .OrderBy(k => Depth(k, parentOf)).Concat(links.Keys.Where(k => !own.Contains(k))).ToList())
            {
                var f = links[k];
                bool ownK = own.Contains(k);
                // On a tree link, the child is the end the search reached from the other. On any
                // other link, Item2 is the child, which is never the ground.
                int child = ownK ? (parentOf.ContainsKey(k.Item2) && parentOf[k.Item2] == k.Item1
                    ? k.Item2 : k.Item1) : k.Item2;
                int parent = child == k.Item2 ? k.Item1 : k.Item2;
                if (child == -1 || !bodyOf.ContainsKey(child)) continue;
                // The freedom was measured with Item2 moving. Reversing it only flips which side
                // Second belongs to.
                if (child != k.Item2) f = f.Reversed();
                var joint = f.ToJoint(bodyOf[child], parent == -1 ? null : bodyOf[parent]);
                // A tree joint keeps the child's name. A link closing a loop is named after both
                // its ends.
                if (!ownK) joint.Name = bodyOf[child].Name + " to " + (parent == -1 ? "Ground" : bodyOf[parent].Name);
                // TakeLimit below clears Passive when the limit it takes brings a drive.
                joint.Passive = joint.HasValue;
                // A limit that runs one to one with the joint gives the joint its range, and its drive.
                foreach (var m in linking[k].Where(m => m.IsLimit && !plan.Driven.ContainsKey(m.Key)
                    && !overridden.Contains(m.Key)))
                {
                    double r = f.Ratio(m, clusters[child], start, set);
                    // Only a limit that moves one to one with the joint, either way round, within
                    // Rel. The sign keeps the direction.
                    if (double.IsNaN(r) || Math.Abs(Math.Abs(r) - 1) > Rel) continue;
                    // Where the solver has no value for the limit, the value the assembly was
                    // exported with is used.
                    double now = solver.ValueOf(m);
                    TakeLimit(joint, m, Math.Sign(r), double.IsNaN(now) ? m.Value : now, drives);
                    plan.Driven[m.Key] = Tuple.Create(joint.Id, Math.Sign(r));
                    break;
                }
                plan.Joints.Add(joint);
                // The joint takes the place of the mates it was built from, and of the limit it drives.
                foreach (var m in linking[k]
                    .Where(m => !m.IsLimit || plan.Driven.ContainsKey(m.Key))
                    .Where(m => !overridden.Contains(m.Key)))
                    plan.MatesOff.Add(m.Key);
            }

            // Bodies are cleared too, so a plan without joints never puts bodies in the rig.
            if (plan.Joints.Count == 0)
            {
                plan.Bodies.Clear();
                plan.Spinners.Clear();
                plan.Problem = "The mates between the bodies make no joint Contours has: they stay mates.";
            }
            return plan;
        }

        /// <summary>How far a body is down the chain from the ground, not where its root happens to be.</summary>
        private static int Depth(Tuple<int, int> key, Dictionary<int, int> parentOf)
        {
            // Counts steps to the ground. A body linked straight to the ground is 1. With ground
            // to A to B, the link (A, B) is 2. The cap of 1000 stops the walk should parentOf hold
            // a loop.
            int child = parentOf.ContainsKey(key.Item2) && parentOf[key.Item2] == key.Item1
                ? key.Item2 : key.Item1;
            int depth = 0;
            for (int at = child; parentOf.ContainsKey(at) && depth < 1000; depth++, at = parentOf[at]) { }
            return depth;
        }

        /// <summary>The mate as the joint it is now: its range, instead of the whole axis.</summary>
        private static void TakeLimit(RigJoint joint, Mate m, int sign, double asExported,
            IDictionary<string, MateDrive> drives)
        {
            // Angle mates are kept in radians and joints in degrees: a limit of π becomes 180.
            double measure = m.IsAngle ? 360.0 / (2 * Math.PI) : 1;
            double lo = asExported * measure;
            // The range is counted from the present value and turned by the sign. Limits 10 to 50
            // mm at 30 with sign -1 give a = 20, b = -20, so -20 to 20.
            double a = sign * (m.Minimum * measure - lo), b = sign * (m.Maximum * measure - lo);
            // Rounding to nine places drops the float noise the subtraction leaves.
            joint.Minimum = Math.Round(Math.Min(a, b), 9);
            joint.Maximum = Math.Round(Math.Max(a, b), 9);
            // Only a drive with axes makes the joint active. Otherwise the joint keeps just the
            // range.
            if (drives == null || !drives.TryGetValue(m.Key, out var drive) || !drive.DriveAxes().Any()) return;
            joint.Passive = false;
            joint.AxisId = drive.AxisId;
            joint.Scale = sign * drive.Scale;
            // The offset is counted from the present value, as the range is.
            joint.Offset = sign * (drive.Offset - lo);
            foreach (var extra in drive.Drives)
                joint.Drives.Add(new RigDrive { AxisId = extra.AxisId, Scale = sign * extra.Scale });
        }

        /// <summary>
        /// Cuts everything from the last " (" on: "Bolt (3)" becomes "Bolt". A name starting with "
        /// (" is kept whole, and a missing name becomes "Body".
        /// </summary>
        private static string BodyName(string partName)
        {
            string name = partName ?? "Body";
            int at = name.LastIndexOf(" (", StringComparison.Ordinal);
            return at > 0 ? name.Substring(0, at) : name;
        }

        /// <summary>
        /// "Arm", then "Arm 2", "Arm 3". Each result goes into taken, so later bodies in the same
        /// call avoid it.
        /// </summary>
        private static string Unique(string name, HashSet<string> taken)
        {
            string s = name;
            int n = 2;
            while (taken.Contains(s)) s = name + " " + n++;
            taken.Add(s);
            return s;
        }

        private static Vector3D Turn(double[] g, int part) => new Vector3D(g[6 * part], g[6 * part + 1], g[6 * part + 2]);
        private static Vector3D Shift(double[] g, int part) => new Vector3D(g[6 * part + 3], g[6 * part + 4], g[6 * part + 5]);

        /// <summary>A part's turn and travel weighed against each other.</summary>
        private static double Size(Vector3D turn, Vector3D shift) => turn.Length * Lever + shift.Length;

        /// <summary>
        /// How fast another part is going at a point this one is fixed to: its rotation about its
        /// own centre, and its travel.
        /// </summary>
        private static Vector3D VelocityAt(Vector3D w, Vector3D s, Vector3D c, Vector3D x)
            => s + Vector3D.CrossProduct(w, x - c);

        /// <summary>Two parts moving as one: turning and travelling the same way, by the same amounts.</summary>
        private static bool Alike(double[] g, int a, int b, Vector3D[] centre, double scale)
        {
            // A drive that moves nothing can't tell two parts apart.
            if (scale <= 0) return true;
            var wa = Turn(g, a); var wb = Turn(g, b);
            // The difference between a's own travel and what b's motion would give at a's centre.
            var gap = Shift(g, a) - VelocityAt(wb, Shift(g, b), centre[b], centre[a]);
            return (wa - wb).Length * Lever + gap.Length <= Rel * scale;
        }

        /// <summary>A part turning where it is fixed, about the same line as what fixes it.</summary>
        private static bool SpinsInPlaceAgainst(double[] g, int part, int other,
            Vector3D[] centre, double scale)
        {
            // A drive that moves nothing gives no evidence against spinning.
            if (scale <= 0) return true;
            var w = Turn(g, part);
            // Against the ground (other below 0), the reference motion is zero.
            var wo = other >= 0 ? Turn(g, other) : new Vector3D();
            var vo = other >= 0 ? VelocityAt(wo, Shift(g, other), centre[other], centre[part])
                : new Vector3D();
            var gap = Shift(g, part) - vo;
            // The part's centre must go with the other part. Only its turn may differ.
            if (gap.Length > Rel * scale) return false;

            var d = w - wo;
            // With no turn relative to the other, the part just rides along, which also counts.
            if (d.Length * Lever <= Rel * scale) return true;
            d.Normalize();
            // The part's own turn must lie along the line of its turn relative to the other.
            return Vector3D.CrossProduct(w, d).Length * Lever <= Rel * scale;
        }

        /// <summary>
        /// True only when exactly one end of the mate is in the cluster.
        /// </summary>
        private static bool Touches(Mate m, int cluster, Func<int, int> clusterOf)
            => (clusterOf(m.A.Part) == cluster) != (clusterOf(m.B.Part) == cluster);

        /// <summary>
        /// Meant for mates Touches accepts: returns the end outside the cluster.
        /// </summary>
        private static int Other(Mate m, int cluster, Func<int, int> clusterOf)
            => clusterOf(m.A.Part) != cluster ? clusterOf(m.A.Part) : clusterOf(m.B.Part);

        /// <param name="a">The parts on the other side, or null for the ground.</param>
        /// <param name="b">The parts of the body being linked: the ones that move.</param>
        private static Freedom FreedomOf(IList<Mate> mates, IList<int> b, IList<int> a,
            PartPose[] start, Vector3D[] centre, MateSet set)
        {
            Vector3D pivot = new Vector3D();
            // The pivot is the mean centre of the moving parts. Every freedom below is expressed
            // about it.
            foreach (int i in b) pivot += centre[i];
            pivot /= b.Count;

            // Only b's parts are moved: what is measured is how the mates see b move against the rest.
            var inB = new HashSet<int>(b);

            int rows = mates.Sum(m => m.Rows);
            var jac = new double[rows, 6];
            var plus = new double[8]; var minus = new double[8];
            int at = 0;
            foreach (var m in mates)
            {
                for (int k = 0; k < 6; k++)
                {
                    // Turns step 2e-8 rad and travels step 1e-6. Since 2e-8 × 50 = 1e-6, each turn
                    // column comes out per unit of turn times Lever, matching the weighting in
                    // Size.
                    var t = new Vector3D(k == 0 ? 2e-8 : 0, k == 1 ? 2e-8 : 0, k == 2 ? 2e-8 : 0);
                    var r = new Vector3D(k == 3 ? 1e-6 : 0, k == 4 ? 1e-6 : 0, k == 5 ? 1e-6 : 0);
                    Func<int, PartPose> up = p => p < 0 ? PartPose.Identity : inB.Contains(p) ? start[p].Moved(t, r, pivot) : start[p];
                    Func<int, PartPose> down = p => p < 0 ? PartPose.Identity : inB.Contains(p) ? start[p].Moved(-t, -r, pivot) : start[p];
                    m.Residuals(up, x => double.NaN, double.NaN, plus, 0);
                    m.Residuals(down, x => double.NaN, double.NaN, minus, 0);
                    // A central difference: each side moves by one step, so the gap covers 2e-6.
                    for (int r0 = 0; r0 < m.Rows; r0++) jac[at + r0, k] = (plus[r0] - minus[r0]) / 2e-6;
                }
                at += m.Rows;
            }

            var jtj = new double[6, 6];
            for (int r = 0; r < rows; r++)
                for (int i = 0; i < 6; i++)
                    for (int j = 0; j < 6; j++) jtj[i, j] += jac[r, i] * jac[r, j];
            // JᵀJ's near-zero eigenvalues belong to the motions no mate resists.
            Eigen.Symmetric(jtj, out var values, out var vectors);

            // The motions the mates leave free: those they don't resist.
            double worst = values.Max();
            var basis = new List<double[]>();
            for (int k = 0; k < 6; k++)
                if (values[k] <= 1e-8 * Math.Max(worst, 1e-12))
                    basis.Add(Enumerable.Range(0, 6).Select(r => vectors[r, k]).ToArray());

            var f = new Freedom(pivot);
            f.Classify(basis, mates, a, b, start, set);
            return f;
        }

        /// <summary>Puts the plan's bodies and joints in the rig, and switches off the mates they replace.</summary>
        public static void Apply(ModelRig rig, MateRigPlan plan, MateSet mates)
        {
            foreach (var body in plan.Bodies) rig.Bodies.Add(body);
            foreach (var joint in plan.Joints) rig.Joints.Add(joint);
            foreach (var key in plan.MatesOff)
            {
                // An existing override is switched off rather than doubled. ByBuild marks it for
                // Released.
                var existing = rig.MateOverride(key);
                if (existing != null)
                {
                    existing.Off = true;
                    existing.ByBuild = true;
                }
                else
                {
                    var m = mates != null ? mates.Find(key) : null;
                    // When the mate can't be found, the override is made with type 0 and as no
                    // limit.
                    rig.MateOverrides.Add(new MateOverride(key, m != null ? m.Type : 0, m != null && m.IsLimit)
                    {
                        Off = true,
                        ByBuild = true
                    });
                }
            }
        }

        /// <summary>
        /// The mates the build switched off that no joint stands for any more: neither inside one
        /// body nor between two bodies a joint links.
        /// </summary>
        public static IList<MateOverride> Released(ModelRig rig, MateSet mates, IDictionary<int, string> mateMeshes)
        {
            var released = new List<MateOverride>();
            if (rig == null || mates == null) return released;
            var bodyOf = new Dictionary<string, Guid>();
            foreach (var body in rig.Bodies)
                foreach (var part in body.Parts) bodyOf[part] = body.Id;
            // null means the part can't be placed, and its mate is skipped. A negative part, or a
            // mesh in no body, counts as the ground (Guid.Empty).
            Func<int, Guid?> bodyOfPart = i =>
            {
                if (i < 0) return Guid.Empty;
                if (mateMeshes == null || !mateMeshes.TryGetValue(i, out var mesh) || mesh == null) return null;
                return bodyOf.TryGetValue(mesh, out var id) ? id : Guid.Empty;
            };
            foreach (var o in rig.MateOverrides.Where(x => x.ByBuild && x.Off))
            {
                var m = mates.Find(o.MateKey);
                if (m == null) continue;
                var a = bodyOfPart(m.A.Part);
                var b = bodyOfPart(m.B.Part);
                if (!a.HasValue || !b.HasValue) continue;
                Guid ga = a.Value, gb = b.Value;
                // A mate inside one body stays off.
                if (ga == gb && ga != Guid.Empty) continue;
                // A mate between two bodies a joint links, either way round, stays off. Both ends
                // on the ground falls through and is released.
                if (ga != gb && rig.Joints.Any(j => j.ChildBody == ga && j.ParentBody == gb
                    || j.ChildBody == gb && j.ParentBody == ga)) continue;
                released.Add(o);
            }
            return released;
        }

        /// <summary>The rig's units with its mate overrides applied; limits that drive nothing are free.</summary>
        public static RigConstraints Units(ModelRig rig, ModelScene scene, double mm, MateSet mates,
            IDictionary<int, string> mateMeshes, out HashSet<string> free)
        {
            var applied = mates != null && rig.UseMates ? MateOverrides.Apply(mates, rig.MateOverrides, out var issues) : null;
            var constraints = RigConstraints.Build(rig, scene, mm, applied, mateMeshes);
            free = new HashSet<string>(constraints.Free);
            if (applied != null)
                foreach (var limit in applied.Limits)
                {
                    var drive = rig.MateDrive(limit.Key);
                    // A limit with no drive axes doesn't hold the solver: it is made free.
                    if (drive == null || !drive.DriveAxes().Any()) free.Add(limit.Key);
                }
            return constraints;
        }

        /// <summary>How far the built rig moves its parts from where the mates had them.</summary>
        public static MateRigCheck Check(ModelRig rig, ModelRig built, MateRigPlan plan, ModelScene scene,
            double mm, MateSet mates, IDictionary<int, string> mateMeshes)
        {
            var before = Units(rig, scene, mm, mates, mateMeshes, out var freeBefore);
            var after = Units(built, scene, mm, mates, mateMeshes, out var freeAfter);
            // Driven limits are looked up under their joint's key, with the sign taken at build
            // time.
            var driven = plan.Driven.ToDictionary(kv => kv.Key,
                kv => Tuple.Create(RigConstraints.JointKey(kv.Value.Item1), kv.Value.Item2));
            return Check(before, MateSolver.Prepare(before.Set, freeBefore, false),
                after, MateSolver.Prepare(after.Set, freeAfter, false),
                driven, mateMeshes.Values, plan.Spinners);
        }

        /// <summary>
        /// Each free mate at its low end, its middle and its high end, before and after: the worst
        /// distance a part's points move apart, and the worst angle between its turns. A spinner
        /// is only measured at its centre.
        /// </summary>
        public static MateRigCheck Check(RigConstraints before, MateSolver beforeSolver, RigConstraints after,
            MateSolver afterSolver, IDictionary<string, Tuple<string, int>> driven, IEnumerable<string> meshes,
            ICollection<string> spinOnly = null)
        {
            var check = new MateRigCheck { Where = string.Empty };
            var unitBefore = UnitsOf(before);
            var unitAfter = UnitsOf(after);
            var shared = meshes.Where(m => unitBefore.ContainsKey(m) && unitAfter.ContainsKey(m)).ToList();
            var mated = beforeSolver.Drives.Where(d => !d.IsJoint).Select(d => d.Mate).ToList();
            // Every mate's present value. The joints count from these.
            var rest = mated.ToDictionary(m => m.Key, m => beforeSolver.ValueOf(m));
            foreach (var m in mated)
                foreach (double t in new[] { 0.0, 0.5, 1.0 })
                {
                    // Low end, middle and high end of this mate. Every other mate stays where it
                    // is.
                    double value = m.Minimum + t * (m.Maximum - m.Minimum);
                    var values = rest.ToDictionary(kv => kv.Key, kv => kv.Key == m.Key ? value : kv.Value);
                    var mapped = new Dictionary<string, double>();
                    foreach (var kv in values)
                    {
                        if (driven != null && driven.TryGetValue(kv.Key, out var joint))
                            mapped[joint.Item1] = joint.Item2 * (kv.Value - rest[kv.Key]);
                        else
                            mapped[kv.Key] = kv.Value;
                    }
                    beforeSolver.Pose(values);
                    afterSolver.Pose(mapped);
                    check.Poses++;
                    foreach (var mesh in shared)
                    {
                        var was = beforeSolver.MotionOf(unitBefore[mesh]);
                        var now = afterSolver.MotionOf(unitAfter[mesh]);
                        var c = before.Set.Parts[unitBefore[mesh]].Exported.Point(before.Set.Parts[unitBefore[mesh]].Centre);
                        bool spins = spinOnly != null && spinOnly.Contains(mesh);
                        var points = spins ? new[] { c }
                            : new[] { c, c + new Vector3D(20, 0, 0), c + new Vector3D(0, 20, 0), c + new Vector3D(0, 0, 20) };
                        foreach (var z in points)
                        {
                            var p = new Point3D(z.X, z.Y, z.Z);
                            double off = (was.Transform(p) - now.Transform(p)).Length;
                            // Written so that a NaN distance is recorded as the worst instead of
                            // passed over.
                            if (!(off <= check.WorstMm))
                            {
                                check.WorstMm = off;
                                check.Where = mesh + " at " + m.Key + " " + value.ToString("0.###", CultureInfo.InvariantCulture);
                            }
                        }
                        double turn = spins ? 0 : Angle(was, now);
                        if (turn > check.WorstDegrees) check.WorstDegrees = turn;
                    }
                }
            // The solvers are left where they started.
            beforeSolver.Reset();
            afterSolver.Reset();
            return check;
        }

        private static Dictionary<string, int> UnitsOf(RigConstraints c)
        {
            var units = new Dictionary<string, int>();
            for (int i = 0; i < c.Meshes.Count; i++)
                foreach (var mesh in c.Meshes[i])
                    if (!units.ContainsKey(mesh)) units[mesh] = i;
            return units;
        }

        /// <summary>The angle, in degrees, between the turns of two transforms.</summary>
        private static double Angle(Matrix3D a, Matrix3D b)
        {
            double trace = 0;
            var ma = new[,] { { a.M11, a.M12, a.M13 }, { a.M21, a.M22, a.M23 }, { a.M31, a.M32, a.M33 } };
            var mb = new[,] { { b.M11, b.M12, b.M13 }, { b.M21, b.M22, b.M23 }, { b.M31, b.M32, b.M33 } };
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) trace += ma[i, j] * mb[i, j];
            return Math.Acos(Math.Max(-1, Math.Min(1, (trace - 1) / 2))) * 180 / Math.PI;
        }

        /// <summary>The freedom the mates leave between two bodies, and the joint that has it.</summary>
        private sealed class Freedom
        {
            /// <summary>Where the child's motion is measured about.</summary>
            private readonly Vector3D pivot;
            public RigJointType Type;
            public Vector3D Origin, Direction, Second;
            public double Lead;
            /// <summary>That the link was turned round, so <i>Second</i> belongs to the child.</summary>
            public bool Flipped;

            public Freedom(Vector3D pivot) { this.pivot = pivot; }

            public Freedom Reversed()
            {
                // Vector3D is a struct, so the clone holds its own copy of every vector. Only
                // Flipped changes.
                var reversed = (Freedom)MemberwiseClone();
                reversed.Flipped = !Flipped;
                return reversed;
            }

            public RigJoint ToJoint(RigBody child, RigBody parent)
            {
                var j = new RigJoint(child.Name)
                {
                    ChildBody = child.Id,
                    ParentBody = parent != null ? parent.Id : Guid.Empty,
                    Type = Type,
                };
                j.Place(Origin.X, Origin.Y, Origin.Z, Direction.X, Direction.Y, Direction.Z);
                if (Type == RigJointType.PinSlot || Type == RigJointType.BallInSlot
                    || Type == RigJointType.BallOnPlane || Type == RigJointType.Universal)
                {
                    j.PlaceSecond(Second.X, Second.Y, Second.Z);
                    // Second is on the parent unless the link was turned round.
                    j.SecondOnParent = !Flipped;
                }
                if (Type == RigJointType.Screw) j.Lead = Lead;
                return j;
            }

            /// <summary>The child's turn and travel at the pivot for one unit of the joint.</summary>
            private bool UnitMotion(out Vector3D w, out Vector3D v)
            {
                w = new Vector3D();
                v = new Vector3D();
                var d = Direction;
                switch (Type)
                {
                    case RigJointType.Revolute:
                        w = d; v = Vector3D.CrossProduct(w, pivot - Origin); return true;
                    case RigJointType.Prismatic:
                    case RigJointType.Cylindrical:
                        // A cylinder's unit is taken as one unit of travel along its line.
                        v = d; return true;
                    case RigJointType.Screw:
                        v = d;
                        // One unit of travel brings 2π / Lead rad of turn. With no lead, the screw
                        // is driven as a slide.
                        if (Lead != 0) w = d * (2 * Math.PI / Lead);
                        v = v + Vector3D.CrossProduct(w, pivot - Origin);
                        return true;
                    case RigJointType.PinSlot:
                        v = Second; return true;
                }
                // Other types have no single unit, so Ratio gives NaN for them and no limit is
                // taken.
                return false;
            }

            /// <summary>How far <i>m</i> moves for one unit of this joint.</summary>
            public double Ratio(Mate m, IList<int> child, PartPose[] start, MateSet set)
            {
                if (!UnitMotion(out var w, out var v)) return double.NaN;
                var inChild = new HashSet<int>(child);
                const double size = 1e-5; // small enough that a turn of it is as the unit says
                Func<int, PartPose> up = p => p < 0 ? PartPose.Identity
                    : inChild.Contains(p) ? start[p].Moved(w * size, v * size, pivot) : start[p];
                Func<int, PartPose> down = p => p < 0 ? PartPose.Identity
                    : inChild.Contains(p) ? start[p].Moved(-w * size, -v * size, pivot) : start[p];
                return (m.Measure(up) - m.Measure(down)) / (2 * size);
            }

            public void Classify(IList<double[]> basis, IList<Mate> mates, IList<int> a, IList<int> b, PartPose[] start, MateSet set)
            {
                // Stays Not unless a case below fits. Plan then keeps the mates.
                Type = RigJointType.Not;
                int locked = basis.Count;
                // locked is the number of free motions. None leaves the pair rigid, and six leaves
                // it unheld.
                if (locked == 0 || locked == 6) return;

                // Turns come back from Lever-weighted units to radians.
                var ws = basis.Select(x => new Vector3D(x[0], x[1], x[2]) / Lever).ToList();
                var vs = basis.Select(x => new Vector3D(x[3], x[4], x[5])).ToList();

                var slides = PureSlides(ws, vs);
                var turns = Span(ws);

                if (locked == 1)
                {
                    // One motion left: a slide, or a turn with as much travel along its line as the lead says.
                    var w = ws[0]; var v = vs[0];
                    // A turn too small to matter next to the travel makes a slide.
                    if (w.Length * Lever <= Rel * v.Length)
                    {
                        Type = RigJointType.Prismatic;
                        Origin = pivot; Direction = Unit(v);
                    }
                    else
                    {
                        // Travel per radian along the turn's line. The origin is the point of that
                        // line nearest the pivot.
                        double along = Vector3D.DotProduct(w, v) / w.LengthSquared;
                        var across = v - along * w;
                        Origin = pivot + Vector3D.CrossProduct(w, across) / w.LengthSquared;
                        Direction = Unit(w);
                        // Under 1e-4 of travel per full turn is a plain revolute. Otherwise the
                        // lead is the travel per turn: 0.159 per rad gives about 1 mm.
                        if (Math.Abs(along) * 2 * Math.PI <= 1e-4)
                        {
                            Type = RigJointType.Revolute;
                        }
                        else
                        {
                            Type = RigJointType.Screw;
                            Lead = 2 * Math.PI * along;
                        }
                    }
                    return;
                }

                // One turn and the rest slides: a cylinder, a pin in a slot, or a plane.
                if (turns.Count == 1 && slides.Count == locked - 1)
                {
                    var axis = turns[0];
                    var r = RotationElement(ws, vs, slides);
                    // The axis and slide parts come out of the travel, so only the part that
                    // places the axis remains.
                    var vAxis = r.Item2 - Vector3D.DotProduct(r.Item2, axis) * axis;
                    foreach (var s in slides) vAxis -= Vector3D.DotProduct(vAxis, s) * s;
                    var w = r.Item1;
                    var origin = pivot + Vector3D.CrossProduct(w, vAxis) / w.LengthSquared;
                    // Along the axis within 1e-6 of a unit dot product is a cylinder. Across it
                    // within 1e-6 is a pin in a slot. Anything between fits no joint.
                    if (locked == 2 && Math.Abs(Vector3D.DotProduct(slides[0], axis)) >= 0.999999)
                    {
                        Type = RigJointType.Cylindrical; Origin = origin; Direction = axis;
                    }
                    else if (locked == 2 && Math.Abs(Vector3D.DotProduct(slides[0], axis)) <= 1e-6)
                    {
                        // The slide runs across the line it turns about: a pin in a milled slot.
                        Type = RigJointType.PinSlot; Origin = origin; Direction = axis; Second = slides[0];
                    }
                    else if (locked == 3 && slides.All(s => Math.Abs(Vector3D.DotProduct(s, axis)) <= 1e-6))
                    {
                        Type = RigJointType.Planar; Origin = origin; Direction = axis;
                    }
                    return;
                }

                // Every turn about one point, and the rest slides: a ball, in a slot or on a plane.
                if (turns.Count == 3 && slides.Count == locked - 3)
                {
                    if (!CommonPoint(ws, vs, slides, out var p)) return;
                    // A ball has no axis: z only fills the place.
                    Origin = p; Direction = new Vector3D(0, 0, 1);
                    if (locked == 3) { Type = RigJointType.Ball; return; }
                    if (locked == 4) { Type = RigJointType.BallInSlot; Second = slides[0]; return; }
                    // The plane's normal, from its two slides.
                    if (locked == 5) { Type = RigJointType.BallOnPlane; Second = Unit(Vector3D.CrossProduct(slides[0], slides[1])); }
                    return;
                }

                // Two turns about one point: a universal joint, with one axis on each side.
                if (locked == 2 && turns.Count == 2 && slides.Count == 0)
                {
                    if (!CommonPoint(ws, vs, slides, out var p))
                        return;
                    // Only mate axes lying in the plane of the two turns count. The joint needs
                    // one on each side, and they must not be parallel.
                    var axes = AxesOf(mates, a, b, start, set).Where(x =>
                        Math.Abs(Vector3D.DotProduct(x.Item2, Unit(Vector3D.CrossProduct(turns[0], turns[1])))) <= Rel).ToList();
                    var fixd = axes.FirstOrDefault(x => !x.Item1);
                    var moving = axes.FirstOrDefault(x => x.Item1);
                    if (fixd == null || moving == null || Vector3D.CrossProduct(fixd.Item2, moving.Item2).Length < Rel)
                        return;
                    Type = RigJointType.Universal;
                    Origin = p; Direction = fixd.Item2; Second = moving.Item2;
                }
            }

            /// <summary>The directions the mates measure along on each side, tagged by whether that side is in the child.</summary>
            private static IEnumerable<Tuple<bool, Vector3D>> AxesOf(IList<Mate> mates, IList<int> a, IList<int> b, PartPose[] start, MateSet set)
            {
                var inB = new HashSet<int>(b);
                foreach (var m in mates)
                    foreach (var side in new[] { m.A, m.B })
                    {
                        if (!side.IsAxis) continue;
                        var d = side.Part < 0 ? side.Direction : start[side.Part].Direction(side.Direction);
                        if (d.Length < 1e-9) continue;
                        d.Normalize();
                        yield return Tuple.Create(side.Part >= 0 && inB.Contains(side.Part), d);
                    }
            }

            /// <summary>The directions a set of vectors spans, through their second moment.</summary>
            private static List<Vector3D> Span(IList<Vector3D> ws)
            {
                var m = new double[3, 3];
                foreach (var v in ws)
                {
                    var a = new[] { v.X, v.Y, v.Z };
                    for (int i = 0; i < 3; i++)
                        for (int j = 0; j < 3; j++) m[i, j] += a[i] * a[j];
                }
                // The results are unit eigenvectors, not the input vectors. Directions under 1e-6
                // of the strongest are dropped.
                Eigen.Symmetric(m, out var values, out var vectors);
                double top = values.Max();
                var span = new List<Vector3D>();
                for (int k = 0; k < 3; k++)
                    if (values[k] > 1e-6 * Math.Max(top, 1e-30))
                        span.Add(new Vector3D(vectors[0, k], vectors[1, k], vectors[2, k]));
                return span;
            }

            /// <summary>The free motions that turn nothing: the slides, as unit directions.</summary>
            private static List<Vector3D> PureSlides(IList<Vector3D> ws, IList<Vector3D> vs)
            {
                int n = ws.Count;
                var g = new double[n, n];
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n; j++)
                        g[i, j] = Vector3D.DotProduct(ws[i], ws[j]) * Lever * Lever;

                // The Gram matrix's null space gives the combinations of free motions that turn
                // nothing. The Lever² factor undoes the division in Classify.
                Eigen.Symmetric(g, out var values, out var vectors);
                var pure = new List<Vector3D>();
                for (int k = 0; k < n; k++)
                    if (values[k] <= 1e-8)
                    {
                        var d = new Vector3D();
                        for (int i = 0; i < n; i++) d += vectors[i, k] * vs[i];
                        // Each slide is made square to the ones before. What is left under 1e-6
                        // adds no new direction.
                        foreach (var s in pure) d -= Vector3D.DotProduct(d, s) * s;
                        if (d.Length > 1e-6) pure.Add(Unit(d));
                    }
                return pure;
            }

            /// <summary>The free motion that turns most, with the slides taken out of its travel.</summary>
            private static Tuple<Vector3D, Vector3D> RotationElement(IList<Vector3D> ws, IList<Vector3D> vs, IList<Vector3D> slides)
            {
                int j = 0;
                for (int i = 1; i < ws.Count; i++)
                    if (ws[i].Length > ws[j].Length) j = i;
                var v = vs[j];
                foreach (var s in slides) v -= Vector3D.DotProduct(v, s) * s;
                return Tuple.Create(ws[j], v);
            }

            /// <summary>
            /// The point every free turn leaves standing still, found by least squares; false where
            /// there is none, or the turns don't agree on one.
            /// </summary>
            private bool CommonPoint(IList<Vector3D> ws, IList<Vector3D> vs, IList<Vector3D> slides, out Vector3D point)
            {
                var a = new double[3, 3];
                var b = new double[3];
                var rows = new List<double[]>();
                var rhs = new List<double>();
                for (int i = 0; i < ws.Count; i++)
                {
                    var w = ws[i];
                    var v = vs[i];
                    foreach (var s in slides) v -= Vector3D.DotProduct(v, s) * s;
                    // At the still point p, v + w × (p − pivot) = 0, that is, w × p = w × pivot −
                    // v: three rows per turn.
                    var d = Vector3D.CrossProduct(w, pivot) - v;
                    var skew = new[,] { { 0, -w.Z, w.Y }, { w.Z, 0, -w.X }, { -w.Y, w.X, 0 } };
                    var row = new[] { d.X, d.Y, d.Z };
                    for (int k = 0; k < 3; k++)
                    {
                        rows.Add(new[] { skew[k, 0], skew[k, 1], skew[k, 2] });
                        rhs.Add(row[k]);
                    }
                }
                for (int i = 0; i < rows.Count; i++)
                    for (int r = 0; r < 3; r++)
                    {
                        b[r] += rows[i][r] * rhs[i];
                        for (int c = 0; c < 3; c++) a[r, c] += rows[i][r] * rows[i][c];
                    }
                point = new Vector3D();
                // Factoring fails when the turns leave no single point, as when they are all
                // parallel.
                if (!Cholesky.Factor(a, 3)) return false;
                Cholesky.SolveFactored(a, b, 3);
                point = new Vector3D(b[0], b[1], b[2]);
                var eq = new[] { 0.0, 0.0 };
                double tot = 0;
                for (int i = 0; i < rows.Count; i++)
                {
                    double got = rows[i][0] * point.X + rows[i][1] * point.Y + rows[i][2] * point.Z;
                    eq[0] += (got - rhs[i]) * (got - rhs[i]);
                    tot += rhs[i] * rhs[i];
                }
                // The residual must be at most 1e-6 of the right-hand side's size, or the turns
                // don't meet at one point.
                return eq[0] <= 1e-6 * Math.Max(tot, 1e-12) + 1e-12;
            }

            private static Vector3D Unit(Vector3D v) { if (v.Length > 0) v.Normalize(); return v; }
        }
    }
}
