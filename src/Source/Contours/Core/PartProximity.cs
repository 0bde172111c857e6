/*
 * Builds a uniform grid of world-space triangles, in millimetres, from model parts, so the part
 * nearest a point can be found without testing every triangle. The constructor transforms each
 * part's vertices by its World matrix and scales them by mm. It keeps only triangles whose boxes
 * meet the region grown by the reach, and lists each in every cell its box covers, or in a
 * separate list when it spans too many cells. Nearest looks at the 27 cells around the point plus
 * that separate list, shrinking its search limit each time a nearer triangle turns up. The grid is
 * filled once and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// Finds the model part whose surface is nearest a point, within a fixed
    /// reach, from a grid of the parts' triangles in millimetres.
    /// </summary>
    public sealed class PartProximity
    {
        /// <summary>
        /// Also the cell edge length; the constructor clamps it above zero so Index never divides
        /// by zero.
        /// </summary>
        private readonly double reach;
        private readonly List<Tri> tris = new List<Tri>();
        /// <summary>
        /// Maps a packed cell key (see Key) to the indices in tris of every triangle whose box
        /// covers that cell.
        /// </summary>
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        // a triangle bigger than this many cells (a large flat panel among
        // the rest) is tested in full every time, instead of listed in all
        // of them and walked past one at a time
        private readonly List<int> big = new List<int>();

        /// <summary>
        /// Puts every triangle of the parts that touches the region, grown by
        /// the reach, into a grid whose cells are the reach in size.
        /// </summary>
        public PartProximity(IEnumerable<ModelPart> parts, double mm, Rect3D region, double reach)
        {
            this.reach = Math.Max(reach, 1e-6);
            // A triangle just outside the region can still be the nearest to a point on its edge,
            // so the filter uses the region grown by one reach on every side.
            var area = Grow(region, this.reach);

            foreach (var part in parts)
            {
                if (part == null || part.Positions == null || part.Indices == null)
                    continue;

                // A quick skip of whole parts, using their Bounds scaled to millimetres as they
                // stand; a part with empty Bounds is never skipped here.
                var bounds = part.Bounds;
                if (!bounds.IsEmpty && !area.IntersectsWith(new Rect3D(
                    bounds.X * mm, bounds.Y * mm, bounds.Z * mm,
                    bounds.SizeX * mm, bounds.SizeY * mm, bounds.SizeZ * mm)))
                    continue;

                var vertices = part.Positions.Length / 3;
                var world = part.World;
                var corners = new Point3D[vertices];
                for (var v = 0; v < vertices; v++)
                {
                    var p = world.Transform(new Point3D(
                        part.Positions[3 * v], part.Positions[3 * v + 1], part.Positions[3 * v + 2]));
                    corners[v] = new Point3D(p.X * mm, p.Y * mm, p.Z * mm);
                }

                // Indices are read in threes, and one or two left over at the end are ignored; a
                // triangle with any index outside the vertex range is dropped.
                for (var i = 0; i + 2 < part.Indices.Length; i += 3)
                {
                    var a = part.Indices[i];
                    var b = part.Indices[i + 1];
                    var c = part.Indices[i + 2];
                    if (a < 0 || b < 0 || c < 0 || a >= vertices || b >= vertices || c >= vertices)
                        continue;

                    var tri = new Tri(part.Key, corners[a], corners[b], corners[c]);
                    if (!area.IntersectsWith(tri.Box))
                        continue;

                    var id = tris.Count;
                    tris.Add(tri);

                    // Cell ranges are inclusive: with a reach of 5, a box from x = 3 to x = 12
                    // covers cells 0 to 2.
                    var x0 = Index(tri.Box.X);
                    var x1 = Index(tri.Box.X + tri.Box.SizeX);
                    var y0 = Index(tri.Box.Y);
                    var y1 = Index(tri.Box.Y + tri.Box.SizeY);
                    var z0 = Index(tri.Box.Z);
                    var z1 = Index(tri.Box.Z + tri.Box.SizeZ);
                    // The product is taken in long so a huge box cannot overflow int; a box of 17
                    // by 17 by 15 cells (4335) goes to big.
                    if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > 4096L)
                    {
                        big.Add(id);
                        continue;
                    }

                    for (var x = x0; x <= x1; x++)
                        for (var y = y0; y <= y1; y++)
                            for (var z = z0; z <= z1; z++)
                            {
                                var key = Key(x, y, z);
                                List<int> list;
                                if (!cells.TryGetValue(key, out list))
                                    cells[key] = list = new List<int>();
                                list.Add(id);
                            }
                }
            }
        }

        /// <summary>How many triangles were put in; 0 says there is nothing here to search.</summary>
        public int TriangleCount { get { return tris.Count; } }

        /// <summary>
        /// Which part has the triangle nearest this point, and how far that
        /// triangle is (null and infinity when no triangle is within the reach,
        /// and when there is nothing to search at all).
        /// </summary>
        public string Nearest(Point3D p, out double distance)
        {
            distance = double.PositiveInfinity;
            string part = null;

            // The limit starts at the reach and only shrinks, so nothing farther than the reach is
            // reported and each later triangle must beat the best so far.
            var limit = reach;
            var x = Index(p.X);
            var y = Index(p.Y);
            var z = Index(p.Z);
            var tested = new HashSet<int>();

            // Cells are one reach wide, so the nearest point of any triangle within the reach of p
            // lies in p's cell or a neighbour, and the triangle is listed there.
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    for (var dz = -1; dz <= 1; dz++)
                    {
                        List<int> list;
                        if (!cells.TryGetValue(Key(x + dx, y + dy, z + dz), out list))
                            continue;

                        // A triangle spanning several of these cells is listed in each, and the
                        // set makes sure it is measured only once per call.
                        foreach (var id in list)
                            if (tested.Add(id))
                                Try(id, p, ref limit, ref part, ref distance);
                    }

            // These triangles are in no cell, so each is tested on every call.
            foreach (var id in big)
                Try(id, p, ref limit, ref part, ref distance);

            return part;
        }

        private void Try(int id, Point3D p, ref double limit, ref string part, ref double distance)
        {
            var tri = tris[id];
            // The distance to a triangle's box is never more than the distance to the triangle
            // itself, so this skips the exact test cheaply.
            if (BoxDistance(tri.Box, p) > limit)
                return;

            var d = (p - Closest(p, tri.A, tri.B, tri.C)).Length;
            // A distance equal to the limit is accepted, so among equally near triangles the last
            // one tried wins.
            if (d > limit)
                return;

            limit = d;
            distance = d;
            part = tri.Part;
        }

        private int Index(double v)
        {
            // Floors, so negative coordinates go to negative cells: with a reach of 5, -0.5 gives
            // -1 and 4.9 gives 0.
            return (int)Math.Floor(v / reach);
        }

        private static long Key(int x, int y, int z)
        {
            // Keeps the low 21 bits of each index, negatives in two's complement, with x in the
            // top bits, y in the middle and z at the bottom.
            return ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | ((long)(z & 0x1FFFFF));
        }

        private static Rect3D Grow(Rect3D r, double by)
        {
            if (r.IsEmpty)
                return r;
            return new Rect3D(r.X - by, r.Y - by, r.Z - by, r.SizeX + 2 * by, r.SizeY + 2 * by, r.SizeZ + 2 * by);
        }

        private static double BoxDistance(Rect3D b, Point3D p)
        {
            // Each axis gap is zero when p lies within the box's span on that axis: a box from x =
            // 0 to 10 and p.X = 13 give dx = 3.
            var dx = Math.Max(0, Math.Max(b.X - p.X, p.X - (b.X + b.SizeX)));
            var dy = Math.Max(0, Math.Max(b.Y - p.Y, p.Y - (b.Y + b.SizeY)));
            var dz = Math.Max(0, Math.Max(b.Z - p.Z, p.Z - (b.Z + b.SizeZ)));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>The nearest point of a triangle to p (Ericson, Real-Time Collision Detection).</summary>
        internal static Point3D Closest(Point3D p, Point3D a, Point3D b, Point3D c)
        {
            // Tests p against the region beyond each corner and each edge in turn, using dot
            // products of the edges with p's offset from a corner, and returns that corner or the
            // projection onto that edge as soon as one holds.
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            var d1 = Vector3D.DotProduct(ab, ap);
            var d2 = Vector3D.DotProduct(ac, ap);
            if (d1 <= 0 && d2 <= 0)
                return a;

            var bp = p - b;
            var d3 = Vector3D.DotProduct(ab, bp);
            var d4 = Vector3D.DotProduct(ac, bp);
            if (d3 >= 0 && d4 <= d3)
                return b;

            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
                return a + ab * (d1 / (d1 - d3));

            var cp = p - c;
            var d5 = Vector3D.DotProduct(ab, cp);
            var d6 = Vector3D.DotProduct(ac, cp);
            if (d6 >= 0 && d5 <= d6)
                return c;

            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
                return a + ac * (d2 / (d2 - d6));

            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
                return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));

            // Otherwise p projects inside the triangle, and v and w are its barycentric weights
            // along ab and ac; a degenerate triangle whose weights sum to nearly zero falls back
            // to corner a.
            var denom = va + vb + vc;
            if (Math.Abs(denom) < 1e-30)
                return a;
            var v = vb / denom;
            var w = vc / denom;
            return a + ab * v + ac * w;
        }

        private sealed class Tri
        {
            public Tri(string part, Point3D a, Point3D b, Point3D c)
            {
                Part = part;
                A = a;
                B = b;
                C = c;
                // The axis-aligned box of the three corners, used for grid placement, the region
                // filter and the cheap reject in Try.
                var minx = Math.Min(a.X, Math.Min(b.X, c.X));
                var miny = Math.Min(a.Y, Math.Min(b.Y, c.Y));
                var minz = Math.Min(a.Z, Math.Min(b.Z, c.Z));
                var maxx = Math.Max(a.X, Math.Max(b.X, c.X));
                var maxy = Math.Max(a.Y, Math.Max(b.Y, c.Y));
                var maxz = Math.Max(a.Z, Math.Max(b.Z, c.Z));
                Box = new Rect3D(minx, miny, minz, maxx - minx, maxy - miny, maxz - minz);
            }

            public string Part { get; private set; }
            public Point3D A { get; private set; }
            public Point3D B { get; private set; }
            public Point3D C { get; private set; }
            public Rect3D Box { get; private set; }
        }
    }
}
