using System;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// A turn in space as a 3×3 matrix acting on column vectors: <c>Apply(v) = M·v</c>, and
    /// <c>a * b</c> turns by <c>b</c> first, then by <c>a</c>. Its columns are where the part's own
    /// x, y and z axes point.
    /// </summary>
    public struct Rotation3
    {
        public double M00, M01, M02;
        public double M10, M11, M12;
        public double M20, M21, M22;

        /// <summary>No turn at all.</summary>
        public static Rotation3 Identity
        {
            get { return new Rotation3 { M00 = 1, M11 = 1, M22 = 1 }; }
        }

        public static Rotation3 operator *(Rotation3 a, Rotation3 b)
        {
            return new Rotation3
            {
                M00 = a.M00 * b.M00 + a.M01 * b.M10 + a.M02 * b.M20,
                M01 = a.M00 * b.M01 + a.M01 * b.M11 + a.M02 * b.M21,
                M02 = a.M00 * b.M02 + a.M01 * b.M12 + a.M02 * b.M22,
                M10 = a.M10 * b.M00 + a.M11 * b.M10 + a.M12 * b.M20,
                M11 = a.M10 * b.M01 + a.M11 * b.M11 + a.M12 * b.M21,
                M12 = a.M10 * b.M02 + a.M11 * b.M12 + a.M12 * b.M22,
                M20 = a.M20 * b.M00 + a.M21 * b.M10 + a.M22 * b.M20,
                M21 = a.M20 * b.M01 + a.M21 * b.M11 + a.M22 * b.M21,
                M22 = a.M20 * b.M02 + a.M21 * b.M12 + a.M22 * b.M22,
            };
        }

        /// <summary>Where the turn takes <paramref name="v"/>.</summary>
        public Vector3D Apply(Vector3D v)
        {
            return new Vector3D(M00 * v.X + M01 * v.Y + M02 * v.Z,
                                M10 * v.X + M11 * v.Y + M12 * v.Z,
                                M20 * v.X + M21 * v.Y + M22 * v.Z);
        }

        /// <summary>Where the turn back takes <paramref name="v"/>: from the world into the turned frame.</summary>
        public Vector3D ApplyTransposed(Vector3D v)
        {
            return new Vector3D(M00 * v.X + M10 * v.Y + M20 * v.Z,
                                M01 * v.X + M11 * v.Y + M21 * v.Z,
                                M02 * v.X + M12 * v.Y + M22 * v.Z);
        }

        /// <summary>The turn back.</summary>
        public Rotation3 Transposed()
        {
            return new Rotation3
            {
                M00 = M00, M01 = M10, M02 = M20,
                M10 = M01, M11 = M11, M12 = M21,
                M20 = M02, M21 = M12, M22 = M22,
            };
        }

        /// <summary>
        /// The nearest true turn, once rounding has crept in: the first column kept in its
        /// direction, the second made square to it, the third square to both.
        /// </summary>
        public Rotation3 Orthonormalized()
        {
            var x = new Vector3D(M00, M10, M20);
            var y = new Vector3D(M01, M11, M21);
            if (x.Length < 1e-12 || y.Length < 1e-12) return Identity;
            x.Normalize();
            y -= Vector3D.DotProduct(x, y) * x;
            if (y.Length < 1e-12) return Identity;
            y.Normalize();
            var z = Vector3D.CrossProduct(x, y);
            return new Rotation3
            {
                M00 = x.X, M01 = y.X, M02 = z.X,
                M10 = x.Y, M11 = y.Y, M12 = z.Y,
                M20 = x.Z, M21 = y.Z, M22 = z.Z,
            };
        }

        /// <summary>
        /// The turn about the direction of <paramref name="w"/> by its length in radians.
        /// </summary>
        public static Rotation3 Exp(Vector3D w)
        {
            double t2 = w.LengthSquared;
            double t = Math.Sqrt(t2);
            // sin(t)/t and (1 - cos(t))/t², by their series near zero.
            double a = t < 1e-4 ? 1 - t2 / 6 : Math.Sin(t) / t;
            double b = t < 1e-4 ? 0.5 - t2 / 24 : (1 - Math.Cos(t)) / t2;
            double x = w.X, y = w.Y, z = w.Z;
            return new Rotation3
            {
                M00 = 1 - b * (y * y + z * z), M01 = -a * z + b * x * y,      M02 = a * y + b * x * z,
                M10 = a * z + b * x * y,      M11 = 1 - b * (x * x + z * z), M12 = -a * x + b * y * z,
                M20 = -a * y + b * x * z,     M21 = a * x + b * y * z,      M22 = 1 - b * (x * x + y * y),
            };
        }

        /// <summary>
        /// The turn of a SolidWorks transform: its first nine numbers, taken three to a column.
        /// </summary>
        public static Rotation3 FromColumns(double[] t)
        {
            return new Rotation3
            {
                M00 = t[0], M01 = t[3], M02 = t[6],
                M10 = t[1], M11 = t[4], M12 = t[7],
                M20 = t[2], M21 = t[5], M22 = t[8],
            };
        }

        /// <summary>How far, in radians, this turn is from <paramref name="other"/>.</summary>
        public double AngleTo(Rotation3 other)
        {
            Rotation3 d = this * other.Transposed();
            double c = (d.M00 + d.M11 + d.M22 - 1) / 2;
            double s = new Vector3D(d.M21 - d.M12, d.M02 - d.M20, d.M10 - d.M01).Length / 2;
            return Math.Atan2(s, c);
        }
    }
}
