using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace CyreNia
{
    /// <summary>
    /// Points an imported axis along the model's own X, Y or Z, because an axis created beside the model by
    /// three points has no reason to be exactly along one: three points off a physical line are rarely collinear,
    /// so the fitted direction comes out slightly off even when the axis was deliberately placed straight.
    /// An axis within <see cref="SnapDegrees"/> of a world axis is taken as being along it; an axis at a real
    /// angle to all three is left where the points put it.
    /// </summary>
    public static class AxisSnap
    {
        /// <summary>
        /// Cos of 0.5° is about 0.999962. A unit direction whose dot with an axis reaches that lies
        /// within half a degree of it.
        /// </summary>
        public const double SnapDegrees = 0.5;

        private static readonly Vector3D[] Axes = { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) };
        private static readonly string[] AxisNames = { "X", "Y", "Z" };

        /// <summary>
        /// The direction the fitted one is taken as, and what it was taken as - empty when it was not. Pointing
        /// along X, Y or Z is tried first; failing that, parallel to one of the other axes given. When neither
        /// is close enough the fitted direction is returned normalized.
        /// </summary>
        public static Vector3D Snap(Vector3D fitted, IEnumerable<KeyValuePair<string, Vector3D>> others, out string what)
        {
            what = string.Empty;
            // A zero-length fit has no direction to compare, so it comes back as given,
            // unnormalized, and what stays empty.
            if (fitted.Length < 1e-12) return fitted;

            Vector3D along = fitted;
            along.Normalize();
            double tolerance = Math.Cos(SnapDegrees * Math.PI / 180.0);

            for (int i = 0; i < Axes.Length; i++)
            {
                double dot = Vector3D.DotProduct(along, Axes[i]);
                // Abs lets a direction pointing the opposite way snap too, and the sign then picks
                // +axis or -axis. The world axes are 90° apart, so at most one can pass.
                if (Math.Abs(dot) < tolerance) continue;

                what = (dot > 0 ? "+" : "-") + AxisNames[i] + ", " + Off(dot) + " off";
                return dot > 0 ? Axes[i] : -Axes[i];
            }

            if (others == null) return along;

            // These are tried in the order given. The first within tolerance wins, even when a
            // later one is closer.
            foreach (KeyValuePair<string, Vector3D> other in others)
            {
                Vector3D direction = other.Value;
                if (direction.Length < 1e-12) continue;
                direction.Normalize();

                double dot = Vector3D.DotProduct(along, direction);
                if (Math.Abs(dot) < tolerance) continue;

                what = "parallel to " + other.Key + "'s axis, " + Off(dot) + " off";
                return dot > 0 ? direction : -direction;
            }

            return along;
        }

        private static string Off(double dot)
        {
            // Min(1, ...) keeps rounding just above 1 from making Acos return NaN. A dot of
            // 0.99999 gives about 0.2562°.
            double degrees = Math.Acos(Math.Min(1, Math.Abs(dot))) * 180.0 / Math.PI;
            return degrees.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + "°";
        }
    }
}
