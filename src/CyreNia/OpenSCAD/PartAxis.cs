using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// Turns a click on the compiled model into the millimetre origin and unit direction of a
    /// rotation axis, read off the faces of the part: the clicked surface when it is a cylinder,
    /// else the part's largest cylindrical surface, else the part's own shape.
    /// </summary>
    public static class PartAxis
    {
        /// <summary>
        /// Cosine of the smallest fold angle still treated as one surface, not a seam between two.
        /// </summary>
        const double SameSurfaceCos = 0.8;

        /// <summary>
        /// How far, in degrees, the faces of a flat run may tilt from the clicked face.
        /// </summary>
        public const double FlatDegrees = 2.0;

        /// <summary>
        /// The clicked surface's cylinder comes first, then the part's largest cylinder, then the
        /// axis of the part's own shape. The origin is in world millimetres, the direction is a
        /// unit vector made canonical by Positive, and false leaves both outputs at their defaults.
        /// </summary>
        public static bool TryPick
        (
            ModelPart part,
            int triangle,
            double mm,
            out Point3D origin,
            out Vector3D direction
        )
        {
            // The outputs are set first so every false return leaves them at their defaults.
            origin = default;
            direction = default;
            // The surfaces are built once and shared with MainCylinder.
            List<HashSet<int>> surfaces = Surfaces(part);

            CylinderFace core = null;

            // An index out of range, such as -1, skips the clicked surface and falls straight to
            // the part's largest cylinder.
            if (triangle >= 0 && triangle < part.TriangleCount)
            {
                // Surfaces puts every face in exactly one surface, so First always finds one once
                // the index is in range.
                core = FitCylinder(part, surfaces.First(p => p.Contains(triangle)));
            }

            if (core == null)
            {
                core = MainCylinder(part, surfaces);
            }

            Point3D axisOrigin;
            Vector3D axisDirection;

            if (core != null)
            {
                axisOrigin = core.Origin;
                axisDirection = core.Axis;
            }
            else if (FromShape(part, out axisOrigin, out axisDirection) == false)
            {
                return false;
            }

            // Brought to the world and to millimetres: the origin through the part's world
            // matrix, the direction by its linear part alone.
            Point3D worldOrigin = part.World.Transform(axisOrigin);

            // Only the origin is scaled by mm. The direction is normalised below.
            origin = new Point3D(worldOrigin.X * mm, worldOrigin.Y * mm, worldOrigin.Z * mm);

            // Matrix3D is a value type, so clearing the offsets changes only this copy and leaves
            // part.World as it was.
            Matrix3D rotation = part.World;

            rotation.OffsetX = 0;
            rotation.OffsetY = 0;
            rotation.OffsetZ = 0;
            direction = rotation.Transform(axisDirection);

            if (direction.Length < 1e-12)
            {
                return false;
            }

            direction.Normalize();

            // Opposite eigenvector signs for the same axis come out as one direction. (-0.8, 0.6,
            // 0) becomes (0.8, -0.6, 0).
            direction = Positive(direction);

            return true;
        }

        /// <summary>
        /// The axis of the cylinder the clicked surface fits, and no other.
        /// </summary>
        public static bool TryPickCylinder
        (
            ModelPart part,
            int triangle,
            double mm,
            out Point3D origin,
            out Vector3D direction
        )
        {
            origin = default;
            direction = default;

            if (triangle < 0 || triangle >= part.TriangleCount)
            {
                return false;
            }

            CylinderFace cylinder =
                FitCylinder(part, Surfaces(part).First(p => p.Contains(triangle)));

            if (cylinder == null)
            {
                return false;
            }

            Point3D worldOrigin = part.World.Transform(cylinder.Origin);

            origin = new Point3D(
                worldOrigin.X * mm,
                worldOrigin.Y * mm,
                worldOrigin.Z * mm);
            // WorldDirection already normalises. A near-zero length here means the world matrix
            // collapses the axis.
            direction = WorldDirection(part, cylinder.Axis);

            if (direction.Length < 1e-12)
            {
                return false;
            }

            direction = Positive(direction);

            return true;
        }

        /// <summary>
        /// The cylinder the clicked surface fits; failing that, the largest cylindrical surface
        /// of the part whose world axis lies within the given angle of the given direction.
        /// </summary>
        public static bool TryPickCylinderAbout
        (
            ModelPart part,
            int triangle,
            double mm,
            Vector3D about,
            double degrees,
            out Point3D origin,
            out Vector3D direction
        )
        {
            origin = default;
            direction = default;

            if (triangle < 0 || triangle >= part.TriangleCount || about.Length < 1e-12)
            {
                return false;
            }

            about.Normalize();

            List<HashSet<int>> surfaces = Surfaces(part);
            CylinderFace cylinder = FitCylinder(
                part,
                surfaces.First(p => p.Contains(triangle)));

            if (cylinder == null)
            {
                double widest = 0;

                foreach (HashSet<int> surface in surfaces)
                {
                    // Area is tested before fitting, so only surfaces larger than the best
                    // accepted one are fitted. A larger surface that fails the fit or the angle
                    // does not raise widest and so does not shut out smaller ones.
                    double area = surface.Sum(t => Area(part, t));

                    if (area <= widest)
                    {
                        continue;
                    }

                    CylinderFace candidate = FitCylinder(part, surface);

                    if (candidate == null)
                    {
                        continue;
                    }

                    // The absolute value accepts an axis pointing either way. 10 degrees means a
                    // dot of at least about 0.985.
                    if (Math.Abs(Vector3D.DotProduct(
                        WorldDirection(part, candidate.Axis), about)) < Math.Cos(
                        degrees * Math.PI / 180))
                    {
                        continue;
                    }

                    cylinder = candidate;
                    widest = area;
                }

                if (cylinder == null)
                {
                    return false;
                }
            }

            Point3D worldOrigin = part.World.Transform(cylinder.Origin);

            origin = new Point3D(
                worldOrigin.X * mm,
                worldOrigin.Y * mm,
                worldOrigin.Z * mm);
            direction = WorldDirection(part, cylinder.Axis);

            if (direction.Length < 1e-12)
            {
                return false;
            }

            direction = Positive(direction);

            return true;
        }

        /// <summary>
        /// Whether the surface holding the given face fits a cylinder.
        /// </summary>
        public static bool IsRound(ModelPart part, int triangle)
        {
            if (triangle < 0 || triangle >= part.TriangleCount)
            {
                return false;
            }

            return FitCylinder(part, Surfaces(part).First(p => p.Contains(triangle))) != null;
        }

        /// <summary>
        /// A flat by a click: its normal, and the run's own long direction within the plane,
        /// read off the second moment of the run's vertices. A run is the part of the clicked
        /// surface whose faces lie within FlatDegrees of the clicked face.
        /// </summary>
        public static bool TryPickFlat
        (
            ModelPart part,
            int triangle,
            out Vector3D normal,
            out Vector3D along
        )
        {
            normal = default;
            along = default;

            if (triangle < 0 || triangle >= part.TriangleCount)
            {
                return false;
            }

            Vector3D n0 = FaceNormal(part, triangle);

            // FaceNormal returns the zero vector for a degenerate face, and this test tells that
            // apart from a unit normal.
            if (n0.LengthSquared < 0.25)
            {
                return false;
            }

            // 2 degrees is a dot of about 0.99939. The absolute value keeps faces that point
            // either way.
            double near = Math.Cos(FlatDegrees * Math.PI / 180);
            List<int> run = Surfaces(part).First(p => p.Contains(triangle)).Where(
                t => Math.Abs(Vector3D.DotProduct(FaceNormal(part, t), n0)) >= near).ToList();

            // The run's own normal: its faces' area-weighted normals, each turned to agree in
            // sign with the clicked one's.
            Vector3D runNormal = new Vector3D();

            foreach (int t in run)
            {
                // The cross product is not normalised, and its length is twice the face's area, so
                // larger faces weigh more.
                Vector3D n = Cross(part, t);

                runNormal += Vector3D.DotProduct(n, n0) < 0 ? -n : n;
            }

            if (runNormal.Length < 1e-20)
            {
                return false;
            }

            runNormal.Normalize();

            // The run's vertices, each counted once.
            List<Point3D> outline = run.SelectMany(
                t => new[] { part.Indices[t * 3], part.Indices[t * 3 + 1], part.Indices[t * 3 + 2] })
                .Distinct().Select(i => Corner(part, i)).ToList();

            Vector3D centroid = new Vector3D(
                outline.Average(p => p.X),
                outline.Average(p => p.Y),
                outline.Average(p => p.Z));

            double[,] covariance = new double[3, 3];

            // Each vertex about the mean, projected into the run's plane before it is summed.
            foreach (Point3D p in outline)
            {
                Vector3D d = (Vector3D)p - centroid;

                // Only the in-plane spread counts, so a slightly tilted run does not lean the long
                // direction out of the plane.
                d -= Vector3D.DotProduct(d, runNormal) * runNormal;

                double[] w = new[] { d.X, d.Y, d.Z };

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        covariance[i, j] += w[i] * w[j];
                    }
                }
            }

            Eigen(covariance, out _, out Vector3D[] axes);

            normal = WorldDirection(part, runNormal);
            // Eigen sorts ascending, so axes[2] is the direction of greatest in-plane spread. On a
            // square or round run the two larger eigenvalues tie and this choice is arbitrary.
            along = WorldDirection(part, axes[2]);

            if (normal.Length < 1e-12 || along.Length < 1e-12)
            {
                return false;
            }

            normal.Normalize();
            along.Normalize();

            return true;
        }

        /// <summary>
        /// A direction out of the part's frame and into the world: turned by the part's world
        /// matrix without its translation, and normalised.
        /// </summary>
        static Vector3D WorldDirection(ModelPart part, Vector3D d)
        {
            Matrix3D rotation = part.World;

            rotation.OffsetX = 0;
            rotation.OffsetY = 0;
            rotation.OffsetZ = 0;

            Vector3D world = rotation.Transform(d);

            if (world.Length > 1e-12)
            {
                world.Normalize();
            }

            return world;
        }

        /// <summary>
        /// The direction turned so that its component greatest in magnitude is positive, a tie
        /// taken of X, then Y, then Z.
        /// </summary>
        public static Vector3D Positive(Vector3D d)
        {
            double ax = Math.Abs(d.X);
            double ay = Math.Abs(d.Y);
            double az = Math.Abs(d.Z);

            double extreme = ax >= ay && ax >= az ? d.X : ay >= az ? d.Y : d.Z;

            return extreme < 0 ? -d : d;
        }

        /// <summary>
        /// The compiled model's faces grouped into surfaces: faces connected across the edges
        /// they share, where their normals agree to within SameSurfaceCos.
        /// </summary>
        public static List<HashSet<int>> Surfaces(ModelPart part)
        {
            int triangles = part.TriangleCount;
            Vector3D[] normals = new Vector3D[triangles];

            for (int t = 0; t < triangles; t++)
            {
                normals[t] = FaceNormal(part, t);
            }

            int[] root = new int[triangles];

            for (int t = 0; t < triangles; t++)
            {
                root[t] = t;
            }

            Dictionary<long, int> edges = new Dictionary<long, int>(new EdgeKeys());

            for (int t = 0; t < triangles; t++)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = part.Indices[t * 3 + k];
                    int b = part.Indices[t * 3 + (k + 1) % 3];
                    // The smaller index goes in the high half and the larger in the low half, so
                    // both faces sharing an edge build the same key whichever way they wind. The
                    // cast to uint keeps a sign bit from spilling into the high half. Vertices 5
                    // and 2 give (2 << 32) | 5.
                    long key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;

                    // Only the first face to reach an edge is stored. Every later face on that
                    // edge is compared with that first face.
                    if (edges.TryGetValue(key, out int other) == false)
                    {
                        edges[key] = t;
                    }
                    else if (Vector3D.DotProduct(normals[t], normals[other]) >= SameSurfaceCos)
                    {
                        Join(root, t, other);
                    }
                }
            }

            Dictionary<int, HashSet<int>> surfaces = new Dictionary<int, HashSet<int>>();

            for (int t = 0; t < triangles; t++)
            {
                int r = Find(root, t);

                if (surfaces.TryGetValue(r, out HashSet<int> members) == false)
                {
                    surfaces[r] = members = new HashSet<int>();
                }
                members.Add(t);
            }

            return surfaces.Values.ToList();
        }

        /// <summary>
        /// Path halving: each step points a face at its grandparent and keeps later finds short.
        /// </summary>
        static int Find(int[] root, int t)
        {
            while (root[t] != t)
            {
                root[t] = root[root[t]];
                t = root[t];
            }

            return t;
        }

        static void Join(int[] root, int a, int b)
        {
            int ra = Find(root, a);
            int rb = Find(root, b);

            if (ra != rb)
            {
                root[ra] = rb;
            }
        }

        /// <summary>
        /// The cylinder fitted to the part's surface of largest area that fits one.
        /// </summary>
        public static CylinderFace MainCylinder(
            ModelPart part, List<HashSet<int>> surfaces = null)
        {
            CylinderFace best = null;
            double bestArea = 0;

            foreach (HashSet<int> surface in surfaces ?? Surfaces(part))
            {
                double area = surface.Sum(t => Area(part, t));

                // Area is tested before fitting, and bestArea rises only on a fit, so a failed
                // larger surface does not hide smaller ones.
                if (area <= bestArea)
                {
                    continue;
                }

                CylinderFace face = FitCylinder(part, surface);

                if (face != null)
                {
                    best = face;
                    bestArea = area;
                }
            }

            return best;
        }

        public static CylinderFace FitCylinder(ModelPart part, ICollection<int> triangles)
        {
            return FitCylinder(part, triangles, out _);
        }

        /// <summary>
        /// The triangles' area-weighted normals checked for one free axis, then the axis line
        /// fitted by least squares and the radius checked against every vertex. wrap is the
        /// ratio of the two larger eigenvalues of the normals' second moment.
        /// </summary>
        public static CylinderFace FitCylinder(
            ModelPart part, ICollection<int> triangles, out double wrap)
        {
            wrap = 0;

            // Fewer than three faces cannot show a spread of normals.
            if (triangles == null || triangles.Count < 3)
            {
                return null;
            }

            double[,] covariance = new double[3, 3];
            double total = 0;

            foreach (int t in triangles)
            {
                Vector3D n = FaceNormal(part, t);
                double area = Area(part, t);
                double[] w = { n.X, n.Y, n.Z };

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        covariance[i, j] += area * w[i] * w[j];
                    }
                }

                total += area;
            }

            if (total <= 0)
            {
                return null;
            }

            Eigen(covariance, out double[] values, out Vector3D[] vectors);

            // A cylinder's normals leave the axis free and spread over the other two directions.
            if (values[0] > 0.02 * total || values[1] < 0.05 * total)
            {
                return null;
            }

            // This is 1 for a full round, where normals spread evenly and the two larger
            // eigenvalues are each total / 2, and near 0 for a shallow arc.
            wrap = values[2] > 0 ? values[1] / values[2] : 0;

            Vector3D axis = vectors[0];

            // The helper is X unless the axis lies close to X, so the cross product never nears
            // zero. e1 and e2 with axis then form an orthonormal frame.
            Vector3D e1 = Vector3D.CrossProduct(axis,
                Math.Abs(axis.X) < 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));

            e1.Normalize();

            Vector3D e2 = Vector3D.CrossProduct(axis, e1);

            // The axis line by area-weighted least squares: each face's centroid, projected on
            // the plane across the axis, constrains the axis point along the face's tangent
            // there; the position along the axis is the weighted mean of the centroids.
            double s00 = 0, s01 = 0, s02 = 0, s11 = 0, s12 = 0, s22 = 0, sw = 0;

            foreach (int t in triangles)
            {
                Vector3D n = FaceNormal(part, t);
                double area = Area(part, t);
                Vector3D c = (Vector3D)Centroid(part, t);
                double u = Vector3D.DotProduct(c, e1);
                double v = Vector3D.DotProduct(c, e2);
                double nu = Vector3D.DotProduct(n, e1);
                double nv = Vector3D.DotProduct(n, e2);
                double lenSq = nu * nu + nv * nv;

                // Faces whose normal lies along the axis, such as flat end caps, give no tangent
                // and so no constraint.
                if (lenSq < 1e-18)
                {
                    continue;
                }

                double len = Math.Sqrt(lenSq);

                nu /= len;
                nv /= len;

                // These three terms are the entries of I - n n^T in the (u, v) plane for the
                // face's unit in-plane normal n. They project out the normal, so a centroid fixes
                // the axis point only along the tangent, where the circle runs. For n = (1, 0): pu
                // = 0, pv = 0, qv = 1.
                double pu = 1 - nu * nu;
                double pv = -nu * nv;
                double qv = 1 - nv * nv;

                s00 += area * pu;
                s01 += area * pv;
                s02 += area * qv;
                s11 += area * (pu * u + pv * v);
                s12 += area * (pv * u + qv * v);
                // Unlike the other sums, s22 is not a matrix entry. It is the area-weighted
                // position of the centroids along the axis, divided by sw below.
                s22 += area * Vector3D.DotProduct(c, axis);
                sw += area;
            }

            double det = s00 * s02 - s01 * s01;

            // A determinant that is small relative to the matrix's size means every tangent runs
            // the same way. The axis point is then free along one line, and no axis is returned.
            if (sw <= 0 || Math.Abs(det) < 1e-18 * (s00 + s02) * (s00 + s02))
            {
                return null;
            }

            // The 2x2 normal equations (sum w P) a = sum w P c solved by Cramer's rule. s00, s01
            // and s02 are the matrix, and s11 and s12 the right-hand side.
            double a0 = (s02 * s11 - s01 * s12) / det;
            double a1 = (s00 * s12 - s01 * s11) / det;
            double a2 = s22 / sw;

            Point3D origin = (Point3D)(a0 * e1 + a1 * e2 + a2 * axis);

            // The radius is the mean distance of the vertices from the axis, and every vertex
            // must lie within 15% of it.
            List<double> distances = new List<double>();

            foreach (int t in triangles)
            {
                for (int k = 0; k < 3; k++)
                {
                    Vector3D rel = Corner(part, part.Indices[t * 3 + k]) - origin;

                    distances.Add((rel - Vector3D.DotProduct(rel, axis) * axis).Length);
                }
            }

            double radius = distances.Average();

            // For a radius of 10, every vertex must lie between 8.5 and 11.5 from the axis.
            if (radius <= 0 || distances.Any(d => Math.Abs(d - radius) > 0.15 * radius))
            {
                return null;
            }

            return new CylinderFace(origin, axis, radius);
        }

        /// <summary>
        /// The centre and radius of a sphere, in millimetres in the world: the sphere the
        /// clicked surface fits, else the largest surface of the part that fits one.
        /// </summary>
        public static bool TryPickCentre
        (
            ModelPart part,
            int triangle,
            double mm,
            out Point3D centre,
            out double radius
        )
        {
            centre = default;
            radius = 0;

            List<HashSet<int>> surfaces = Surfaces(part);

            bool found =
                triangle >= 0 &&
                triangle < part.TriangleCount &&
                FitSphere(part, surfaces.First(p => p.Contains(triangle)), out centre, out radius);

            if (found == false)
            {
                double widest = 0;

                foreach (HashSet<int> surface in surfaces)
                {
                    double area = surface.Sum(t => Area(part, t));

                    if (area <= widest)
                    {
                        continue;
                    }

                    if (FitSphere(part, surface, out Point3D surfaceCentre, out double surfaceRadius))
                    {
                        centre = surfaceCentre;
                        radius = surfaceRadius;
                        widest = area;
                        found = true;
                    }
                }
            }

            if (found == false)
            {
                return false;
            }

            Point3D worldCentre = part.World.Transform(centre);

            centre = new Point3D(worldCentre.X * mm, worldCentre.Y * mm, worldCentre.Z * mm);

            Matrix3D magnitude = part.World;

            magnitude.OffsetX = 0;
            magnitude.OffsetY = 0;
            magnitude.OffsetZ = 0;

            // The radius is scaled by the length of the world image of the X unit vector. With a
            // different scale on each axis, only the X scale is applied.
            radius = radius * magnitude.Transform(new Vector3D(1, 0, 0)).Length * mm;
            return true;
        }

        /// <summary>
        /// A sphere fitted to the triangles: their normals must spread in all three directions,
        /// the centre and radius come from an algebraic least-squares fit of the vertices, every
        /// vertex must lie within 10% of the radius, and every face's normal must point along
        /// the direction from the centre.
        /// </summary>
        internal static bool FitSphere(
            ModelPart part, ICollection<int> triangles, out Point3D centre, out double radius)
        {
            centre = default;
            radius = 0;

            // Fewer than four faces cannot fix a sphere.
            if (triangles == null || triangles.Count < 4)
            {
                return false;
            }

            double[,] covariance = new double[3, 3];
            double total = 0;

            foreach (int t in triangles)
            {
                Vector3D n = FaceNormal(part, t);
                double area = Area(part, t);
                double[] w = { n.X, n.Y, n.Z };

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        covariance[i, j] += area * w[i] * w[j];
                    }
                }

                total += area;
            }

            if (total <= 0)
            {
                return false;
            }

            Eigen(covariance, out double[] values, out Vector3D[] vectors);

            // A sphere's normals spread in every direction.
            if (values[0] < 0.01 * total)
            {
                return false;
            }

            List<Point3D> points = triangles.SelectMany(
                t => new[] { part.Indices[t * 3], part.Indices[t * 3 + 1], part.Indices[t * 3 + 2] })
                .Distinct().Select(i => Corner(part, i)).ToList();

            Vector3D fitCentre = new Vector3D(
                points.Average(p => p.X),
                points.Average(p => p.Y),
                points.Average(p => p.Z));

            // Least squares of x^2 + y^2 + z^2 + Dx + Ey + Fz + G = 0 about the points' mean.
            double[,] least = new double[4, 4];
            double[] rhs = new double[4];

            foreach (Point3D p in points)
            {
                Point3D q = p - fitCentre;
                double[] row = { q.X, q.Y, q.Z, 1 };
                double distance = -(q.X * q.X + q.Y * q.Y + q.Z * q.Z);

                for (int i = 0; i < 4; i++)
                {
                    rhs[i] += row[i] * distance;

                    for (int j = 0; j <= i; j++)
                    {
                        least[i, j] += row[i] * row[j];
                    }
                }
            }

            if (Cholesky.Solve(least, rhs, 4) == false)
            {
                return false;
            }

            // The solution is read back out of rhs.
            Vector3D fitted = new Vector3D(-rhs[0] / 2, -rhs[1] / 2, -rhs[2] / 2);
            double measure = fitted.LengthSquared - rhs[3];

            // Written this way so that a NaN is rejected too.
            if ((measure > 0) == false)
            {
                return false;
            }

            double fitRadius = Math.Sqrt(measure);
            Point3D fitPick = (Point3D)(fitted + fitCentre);

            if (points.Any(p => Math.Abs((p - fitPick).Length - fitRadius) > 0.1 * fitRadius))
            {
                return false;
            }

            // Every face's normal must point along the direction out of the centre.
            foreach (int t in triangles)
            {
                Vector3D normal = FaceNormal(part, t);

                // Skips degenerate faces, whose normal is the zero vector.
                if (normal.LengthSquared < 0.25)
                {
                    continue;
                }

                Vector3D around = Centroid(part, t) - fitPick;

                if (around.Length < 1e-12)
                {
                    return false;
                }

                around.Normalize();

                // The absolute value lets inward-facing normals pass, as on a hollow.
                if (Math.Abs(Vector3D.DotProduct(normal, around)) < SameSurfaceCos)
                {
                    return false;
                }
            }

            centre = fitPick;
            radius = fitRadius;
            return true;
        }

        /// <summary>
        /// The rotation axis a part's own shape carries when no surface does: its area-weighted
        /// centroid, and an eigenvector of its normals' second moment - the one whose eigenvalue
        /// stands furthest apart from the other two.
        /// </summary>
        public static bool FromShape(ModelPart part, out Point3D centre, out Vector3D axis)
        {
            centre = default;
            axis = default;

            double[,] covariance = new double[3, 3];
            double total = 0;
            double cx = 0, cy = 0, cz = 0;

            for (int t = 0; t < part.TriangleCount; t++)
            {
                Vector3D n = FaceNormal(part, t);
                double area = Area(part, t);

                // Degenerate faces have no usable normal and are left out of both sums.
                if (area < 1e-20)
                {
                    continue;
                }

                double[] w = { n.X, n.Y, n.Z };

                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        covariance[i, j] += area * w[i] * w[j];
                    }
                }

                Point3D c = Centroid(part, t);

                total += area;
                cx += area * c.X;
                cy += area * c.Y;
                cz += area * c.Z;
            }

            if (total <= 0)
            {
                return false;
            }

            centre = new Point3D(cx / total, cy / total, cz / total);

            Eigen(covariance, out double[] values, out Vector3D[] vectors);

            // This takes the eigenvalue that stands alone. Values 0, 0.5 and 0.5, as on a
            // cylinder, give vectors[0]. Values 0.1, 0.1 and 0.8, as on a plate, give vectors[2].
            axis = values[1] - values[0] > values[2] - values[1] ? vectors[0] : vectors[2];
            return true;
        }

        static Point3D Corner(ModelPart part, int vertex)
        {
            float[] p = part.Positions;

            return new Point3D(p[vertex * 3], p[vertex * 3 + 1], p[vertex * 3 + 2]);
        }

        static Point3D Centroid(ModelPart part, int t)
        {
            Point3D a = Corner(part, part.Indices[t * 3]);
            Point3D b = Corner(part, part.Indices[t * 3 + 1]);
            Point3D c = Corner(part, part.Indices[t * 3 + 2]);

            return new Point3D((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
        }

        static Vector3D Cross(ModelPart part, int t)
        {
            Point3D a = Corner(part, part.Indices[t * 3]);
            Point3D b = Corner(part, part.Indices[t * 3 + 1]);
            Point3D c = Corner(part, part.Indices[t * 3 + 2]);

            return Vector3D.CrossProduct(b - a, c - a);
        }

        static Vector3D FaceNormal(ModelPart part, int t)
        {
            Vector3D cross = Cross(part, t);

            if (cross.Length > 0)
            {
                cross.Normalize();
            }

            return cross;
        }

        static double Area(ModelPart part, int t)
        {
            return Cross(part, t).Length / 2;
        }

        /// <summary>
        /// Eigenvalues and their eigenvectors of a 3x3 symmetric matrix, Jacobi
        /// rotations, smallest eigenvalue first.
        /// </summary>
        internal static void Eigen(double[,] matrix, out double[] values, out Vector3D[] vectors)
        {
            double[,] a = (double[,])matrix.Clone();
            double[,] v = { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };

            // At most 50 sweeps, so a matrix that never converges still returns.
            for (int sweep = 0; sweep < 50; sweep++)
            {
                // The test is relative to the diagonal. The 1e-300 lets an all-zero matrix stop at
                // once.
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) <
                    1e-15 * (Math.Abs(a[0, 0]) + Math.Abs(a[1, 1]) + Math.Abs(a[2, 2]) + 1e-300))
                {
                    break;
                }

                for (int p = 0; p < 2; p++)
                {
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300)
                        {
                            continue;
                        }

                        double d = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        // This is the smaller root of t^2 + 2dt - 1 = 0, written to avoid
                        // cancellation. d = 0 gives t = 1, a 45-degree turn.
                        double t = Math.Sign(d == 0 ? 1 : d) / (Math.Abs(d) + Math.Sqrt(d * d + 1));
                        double c = 1 / Math.Sqrt(t * t + 1);
                        double s = t * c;

                        for (int k = 0; k < 3; k++)
                        {
                            double x = a[k, p], y = a[k, q];
                            a[k, p] = c * x - s * y;
                            a[k, q] = s * x + c * y;
                        }

                        for (int k = 0; k < 3; k++)
                        {
                            double x = a[p, k], y = a[q, k];
                            a[p, k] = c * x - s * y;
                            a[q, k] = s * x + c * y;
                        }

                        // The columns of v gather the rotations and end up as the eigenvectors.
                        for (int k = 0; k < 3; k++)
                        {
                            double x = v[k, p], y = v[k, q];
                            v[k, p] = c * x - s * y;
                            v[k, q] = s * x + c * y;
                        }
                    }
                }
            }

            // Smallest eigenvalue first, which every caller relies on.
            int[] order = new[] { 0, 1, 2 }.OrderBy(i => a[i, i]).ToArray();

            values = order.Select(i => a[i, i]).ToArray();
            vectors = order.Select(i =>
            {
                Vector3D e = new Vector3D(v[0, i], v[1, i], v[2, i]);

                e.Normalize();
                return e;
            }).ToArray();
        }

        /// <summary>
        /// Hashing for edge keys made of two packed vertex indices.
        /// </summary>
        internal sealed class EdgeKeys : IEqualityComparer<long>
        {
            public static readonly EdgeKeys Instance = new EdgeKeys();

            public bool Equals(long a, long b)
            {
                return a == b;
            }

            public int GetHashCode(long key)
            {
                ulong h = (ulong)(key * unchecked((long)0x9E3779B97F4A7C15));

                // Both halves of the product are folded in, so bits from either packed index reach
                // the 32-bit hash.
                return (int)(h >> 32) ^ (int)h;
            }
        }
    }
}
