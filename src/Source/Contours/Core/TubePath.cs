using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// The centre line of a round tube given only its triangles: the wall's
    /// vertices are moved in along their normals by the wall's radius, put on
    /// a grid, and averaged along the longest path through that grid.
    /// </summary>
    public static class TubePath
    {
        // The angles two vertices' normals may turn between along their shared
        // edge and still be taken as lying on a round wall.
        private const double MinTurn = 2.0 * Math.PI / 180.0;
        private const double MaxTurn = 60.0 * Math.PI / 180.0;

        // The most grid cells along the tube's length; a cell is never smaller
        // than the radius.
        internal const int MaxCells = 1500;

        // The most points sampled on the wall.
        private const int MaxPoints = 200000;

        // The median distance of the wall's centre points from the line, as a
        // share of the radius, above which the part is not a round tube.
        internal const double MaxSpread = 0.25;

        /// <summary>
        /// The centre line in millimetres from one end to the other, and the wall's radius; null,
        /// with why set to a reason, when the part is not taken as one round tube.
        /// </summary>
        public static IList<Point3D> Trace(ModelPart part, double mm, out double radius, out string why)
        {
            radius = 0;
            why = null;

            // Normals are read at the same indices as positions, so there must be at least as
            // many.
            if (part == null || part.Positions == null || part.Normals == null
                || part.Indices == null || part.Normals.Length < part.Positions.Length)
            {
                why = "it has no mesh to trace.";
                return null;
            }

            var vertices = part.Positions.Length / 3;
            if (vertices < 12 || part.Indices.Length < 36)
            {
                why = "it has too few vertices to be a tube.";
                return null;
            }

            var world = part.World;
            var corner = new Point3D[vertices];
            var normal = new Vector3D[vertices];
            for (var v = 0; v < vertices; v++)
            {
                var p = world.Transform(new Point3D(
                    part.Positions[3 * v], part.Positions[3 * v + 1], part.Positions[3 * v + 2]));
                corner[v] = new Point3D(p.X * mm, p.Y * mm, p.Z * mm);

                // Transforming a Vector3D leaves out the translation, which a normal must not
                // take.
                var n = world.Transform(new Vector3D(
                    part.Normals[3 * v], part.Normals[3 * v + 1], part.Normals[3 * v + 2]));
                // A zero normal stays zero, and then its edges turn by 90° and WallRadius drops
                // them.
                if (n.Length > 1e-12)
                    n.Normalize();
                normal[v] = n;
            }

            // Every edge whose two vertices' normals turn as on a round wall,
            // with the radius the two of them imply.
            var samples = new List<KeyValuePair<long, double>>();
            // An edge shared by two triangles is met from both, so its radius is listed twice.
            for (var t = 0; t + 2 < part.Indices.Length; t += 3)
                for (var c = 0; c < 3; c++)
                {
                    var v = part.Indices[t + c];
                    var w = part.Indices[t + (c + 1) % 3];
                    if (v < 0 || w < 0 || v >= vertices || w >= vertices || v == w)
                        continue;
                    var r = WallRadius(corner[v], normal[v], corner[w], normal[w]);
                    if (r > 0)
                        samples.Add(new KeyValuePair<long, double>(
                            ((long)Math.Min(v, w) << 32) | (uint)Math.Max(v, w), r));
                }

            if (samples.Count < 8)
            {
                why = "it has no round wall to trace, so it isn't a tube.";
                return null;
            }

            // The radius is the mean of those near the lower quartile of the
            // radii found.
            var radii = samples.Select(e => e.Value).OrderBy(r => r).ToList();
            // With 40 radii, r0 is the eleventh smallest. r0 always lies in the band, so kept is
            // never empty and Average cannot throw.
            var r0 = radii[radii.Count / 4];
            var kept = radii.Where(r => r >= 0.8 * r0 && r <= 1.25 * r0).ToList();
            radius = kept.Average();

            // The vertices on the wall: those of an edge close to that radius.
            var wall = new bool[vertices];
            foreach (var e in samples)
                if (e.Value >= 0.75 * radius && e.Value <= 1.33 * radius)
                {
                    wall[e.Key >> 32] = true;
                    wall[e.Key & 0xFFFFFFFFL] = true;
                }

            // Each wall vertex moved in by the radius along its normal, which
            // puts it on the tube's centre line.
            var point = new Point3D[vertices];
            for (var v = 0; v < vertices; v++)
                if (wall[v])
                    point[v] = corner[v] - radius * normal[v];

            var area = 0.0;
            for (var t = 0; t + 2 < part.Indices.Length; t += 3)
            {
                var a = part.Indices[t];
                var b = part.Indices[t + 1];
                var c = part.Indices[t + 2];
                if (a < 0 || b < 0 || c < 0 || a >= vertices || b >= vertices || c >= vertices)
                    continue;
                area += Vector3D.CrossProduct(
                    corner[b] - corner[a], corner[c] - corner[a]).Length / 2;
            }

            // The grid's cell: the radius, or larger so that the tube's length,
            // its area over its circumference, is at most MaxCells cells.
            var stride = Math.Max(radius, area / (2 * Math.PI * radius) / MaxCells);
            var samples2 = new List<Point3D>();
            for (var v = 0; v < vertices; v++)
                if (wall[v])
                    samples2.Add(point[v]);

            // Points along every wall edge, once per edge, at half a cell apart,
            // so the centre points have no gaps between them.
            var walked = new HashSet<long>();
            // Once MaxPoints is reached no further edges are walked, so a large wall is sampled
            // only along its first triangles.
            for (var t = 0; t + 2 < part.Indices.Length && samples2.Count < MaxPoints; t += 3)
                for (var c = 0; c < 3; c++)
                {
                    var v = part.Indices[t + c];
                    var w = part.Indices[t + (c + 1) % 3];
                    if (v < 0 || w < 0 || v >= vertices || w >= vertices || !wall[v] || !wall[w]
                        || !walked.Add(((long)Math.Min(v, w) << 32) | (uint)Math.Max(v, w)))
                        continue;
                    // An edge of 3 with a cell of 2 takes 3 steps, adding points at a third and
                    // two thirds; its ends are already in. A zero-length edge adds nothing.
                    var steps = (int)Math.Ceiling((point[w] - point[v]).Length / (stride / 2));
                    for (var k = 1; k < steps && samples2.Count < MaxPoints; k++)
                        samples2.Add(point[v] + (point[w] - point[v]) * ((double)k / steps));
                }

            if (samples2.Count < 4)
            {
                why = "it has too few points on its round wall to be a tube.";
                return null;
            }

            // The centre points on a square grid: each cell's mean and how many
            // points it holds.
            var cell = stride;
            var cells = new Dictionary<Cell, CellSum>();
            foreach (var p in samples2)
            {
                var key = new Cell(p, cell);
                CellSum face;
                if (!cells.TryGetValue(key, out face))
                    cells[key] = face = new CellSum();
                face.Add(p);
            }

            var keys = cells.Keys.ToList();
            var index = new Dictionary<Cell, int>();
            for (var i = 0; i < keys.Count; i++)
                index[keys[i]] = i;
            var mid = keys.Select(k => cells[k].Mean).ToArray();
            var weight = keys.Select(k => (double)cells[k].Count).ToArray();

            // Links between cells up to two apart whose means are close enough.
            var around = new List<KeyValuePair<int, double>>[keys.Count];
            // Searching two cells out lets a link cross an empty cell, but the means must still be
            // within 1.9 cells.
            var bridge = 1.9 * cell;
            for (var i = 0; i < keys.Count; i++)
            {
                around[i] = new List<KeyValuePair<int, double>>();
                var k = keys[i];
                for (var dx = -2; dx <= 2; dx++)
                    for (var dy = -2; dy <= 2; dy++)
                        for (var dz = -2; dz <= 2; dz++)
                        {
                            if (dx == 0 && dy == 0 && dz == 0)
                                continue;
                            int j;
                            if (!index.TryGetValue(new Cell(k.X + dx, k.Y + dy, k.Z + dz), out j))
                                continue;
                            var d = (mid[j] - mid[i]).Length;
                            if (d <= bridge)
                                around[i].Add(new KeyValuePair<int, double>(j, d));
                        }
            }

            // One end of the tube is the cell farthest along the links from the
            // heaviest cell; every cell's distance from that end is its place
            // along the tube.
            var start = Enumerable.Range(0, keys.Count).OrderByDescending(i => weight[i]).First();
            var far = Farthest(Distances(around, start));
            var dist = Distances(around, far);

            // The tube has to be one piece: most of its weight must be
            // reachable from that end.
            var total = weight.Sum();
            // Unreached cells have infinite distance and add no weight.
            if (Enumerable.Range(0, keys.Count)
                .Where(i => !double.IsInfinity(dist[i]))
                .Sum(i => weight[i]) < 0.85 * total)
            {
                why = "it is in pieces, or isn't one tube.";
                return null;
            }

            var end = dist.Where(d => !double.IsInfinity(d)).Max();
            if (end < 2 * radius)
            {
                why = "it is too short to be a cable.";
                return null;
            }

            // An end at 10.5 with a cell of 2 gives 6 slots. The Min keeps every slot index below
            // that.
            var slots = (int)Math.Floor(end / cell) + 1;
            var sum = new Vector3D[slots];
            var counted = new double[slots];
            var members = new List<int>[slots];
            for (var i = 0; i < keys.Count; i++)
            {
                if (double.IsInfinity(dist[i]))
                    continue;
                var slot = Math.Min(slots - 1, (int)(dist[i] / cell));
                sum[slot] += (Vector3D)mid[i] * weight[i];
                counted[slot] += weight[i];
                (members[slot] ?? (members[slot] = new List<int>())).Add(i);
            }

            // The line is the weighted mean of each cell-long slot along the
            // tube; a slot whose cells lie far from that mean is a branch.
            var line = new List<Point3D>();
            var branched = 0.0;
            var all = 0.0;
            for (var slot = 0; slot < slots; slot++)
            {
                // Any other slot has a member, since every cell weighs at least 1.
                if (counted[slot] <= 0)
                    continue;
                var m = (Point3D)(sum[slot] / counted[slot]);
                line.Add(m);
                // More than a tenth of the weight in such slots refuses the part below.
                if (members[slot].Max(i => (mid[i] - m).Length) > 3 * cell)
                    branched += counted[slot];
                all += counted[slot];
            }

            if (branched > 0.1 * all)
            {
                why = "it branches or closes on itself: make a cable of each run by hand.";
                return null;
            }

            if (line.Count < 2)
            {
                why = "it is too short to be a cable.";
                return null;
            }

            // Both ends are carried out as far as the wall's centre points reach.
            line[0] = EndOf(line[0], line[1], samples2, stride);
            line[line.Count - 1] = EndOf(line[line.Count - 1], line[line.Count - 2], samples2, stride);

            // The wall must keep to one radius round the line.
            var at = Math.Max(1, vertices / 4000);
            var spread = new List<double>();
            for (var v = 0; v < vertices; v += at)
                if (wall[v])
                    spread.Add(DistanceTo(line, point[v]));
            spread.Sort();
            // The median is taken; no wall vertex sampled also refuses the part.
            if (spread.Count == 0 || spread[spread.Count / 2] > MaxSpread * radius)
            {
                why = "its wall doesn't keep one radius round one line, so it isn't a round tube.";
                return null;
            }

            return line;
        }

        /// <summary>
        /// The radius of the round wall two vertices lie on, from the turn
        /// between their normals and the chord between them; 0 when they do
        /// not look like two points on one round wall.
        /// </summary>
        internal static double WallRadius(
            Point3D a, Vector3D na, Point3D b, Vector3D nb)
        {
            // Rounding can push the dot product past ±1, where Acos gives NaN.
            var turn = Math.Acos(Math.Max(
                -1.0, Math.Min(1.0, Vector3D.DotProduct(na, nb))));
            // Near zero turn the implied radius grows without bound, so flat stretches are
            // dropped, and so are sharp creases.
            if (turn < MinTurn || turn > MaxTurn)
                return 0;

            var chord = b - a;
            var radius = chord.Length;
            if (radius < 1e-9)
                return 0;

            // The normals must open apart along the chord, as on the outside
            // of a convex wall.
            if (Vector3D.DotProduct(nb - na, chord) <= 0)
                return 0;

            // The chord must lie mostly across the turn, not along its axis.
            var across = Vector3D.CrossProduct(na, nb);
            if (across.Length < 1e-12)
                return 0;
            across.Normalize();
            // The chord's part along the axis of the turn may be at most a fifth of its length.
            if (Math.Abs(Vector3D.DotProduct(across, chord)) > 0.2 * radius)
                return 0;

            // Two points on a circle of radius R whose normals turn by θ lie a chord 2R·sin(θ/2)
            // apart. A chord of 5 with a turn of 60° gives a radius of 5.
            return radius / (2 * Math.Sin(turn / 2));
        }

        /// <summary>
        /// The end of the line moved along its last direction as far as any
        /// of the points within two cells of it reach.
        /// </summary>
        private static Point3D EndOf(
            Point3D end, Point3D next, IList<Point3D> points, double cell)
        {
            // When the last two points coincide the axis is zero and the end moves onto next.
            var axis = Unit(end - next);
            // Starting at the end's own place means the end can only move outward.
            var reach = Vector3D.DotProduct(end - next, axis);
            var width = 4 * cell * cell;
            foreach (var p in points)
                if ((p - end).LengthSquared <= width)
                    reach = Math.Max(reach, Vector3D.DotProduct(p - next, axis));
            return next + axis * reach;
        }

        /// <summary>How far a point is from the nearest segment of a line.</summary>
        internal static double DistanceTo(IList<Point3D> line, Point3D p)
        {
            var least = double.MaxValue;
            for (var i = 0; i + 1 < line.Count; i++)
                least = Math.Min(least, SegmentDistance(p, line[i], line[i + 1]));
            // A one-point line has no segments; an empty line gives double.MaxValue.
            if (line.Count == 1)
                least = (p - line[0]).Length;
            return least;
        }

        internal static double SegmentDistance(Point3D p, Point3D a, Point3D b)
        {
            var d = b - a;
            var length = d.LengthSquared;
            // t is clamped to [0,1] so the nearest point stays on the segment; a segment of no
            // length measures from a.
            var t = length < 1e-18 ? 0 : Math.Max(0, Math.Min(1, Vector3D.DotProduct(p - a, d) / length));
            return (p - (a + d * t)).Length;
        }

        /// <summary>
        /// A near-zero vector gives a zero vector rather than the NaNs normalizing it would give.
        /// </summary>
        private static Vector3D Unit(Vector3D v)
        {
            if (v.Length < 1e-12)
                return new Vector3D();
            v.Normalize();
            return v;
        }

        /// <summary>A grid cell's integer coordinates.</summary>
        private struct Cell : IEquatable<Cell>
        {
            public readonly int X, Y, Z;

            public Cell(int x, int y, int z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public Cell(Point3D p, double size)
                : this((int)Math.Floor(p.X / size), (int)Math.Floor(p.Y / size), (int)Math.Floor(p.Z / size))
            {
            }

            public bool Equals(Cell other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object obj)
            {
                return obj is Cell && Equals((Cell)obj);
            }

            public override int GetHashCode()
            {
                // Equals compares all three coordinates, so colliding hashes only slow lookups.
                return X * 73856093 ^ Y * 19349663 ^ Z * 83492791;
            }
        }

        private sealed class CellSum
        {
            private Vector3D sum;

            public int Count { get; private set; }

            public void Add(Point3D p)
            {
                sum += (Vector3D)p;
                Count++;
            }

            /// <summary>
            /// Made only through Add, so Count is at least 1 when Mean is read.
            /// </summary>
            public Point3D Mean { get { return (Point3D)(sum / Count); } }
        }

        /// <summary>
        /// Every cell's shortest distance along the links from one cell.
        /// </summary>
        private static double[] Distances(List<KeyValuePair<int, double>>[] links, int from)
        {
            var dist = Enumerable.Repeat(double.PositiveInfinity, links.Length).ToArray();
            dist[from] = 0;

            // Equal distances are ordered by cell index, since the set would keep only one of two
            // entries that compare equal.
            var box = new SortedSet<KeyValuePair<double, int>>(Comparer<KeyValuePair<double, int>>.Create(
                (x, y) =>
                {
                    var c = x.Key.CompareTo(y.Key);
                    if (c == 0)
                        return x.Value.CompareTo(y.Value);
                    return c;
                }));
            box.Add(new KeyValuePair<double, int>(0, from));

            while (box.Count > 0)
            {
                var next = box.Min;
                box.Remove(next);
                var i = next.Value;
                // An entry left behind when a shorter distance was found is skipped.
                if (next.Key > dist[i])
                    continue;

                foreach (var link in links[i])
                {
                    var alt = dist[i] + link.Value;
                    if (alt >= dist[link.Key])
                        continue;
                    // The old entry goes before the new one is added, so each cell is in the set
                    // at most once.
                    if (!double.IsInfinity(dist[link.Key]))
                        box.Remove(new KeyValuePair<double, int>(dist[link.Key], link.Key));
                    dist[link.Key] = alt;
                    box.Add(new KeyValuePair<double, int>(alt, link.Key));
                }
            }

            return dist;
        }

        private static int Farthest(double[] dist)
        {
            // Unreached cells are passed over; if cell 0 is unreached, the first reached cell
            // replaces it.
            var far = 0;
            for (var i = 0; i < dist.Length; i++)
                if (!double.IsInfinity(dist[i]) && (double.IsInfinity(dist[far]) || dist[i] > dist[far]))
                    far = i;
            return far;
        }
    }
}
