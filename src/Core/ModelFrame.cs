using System;
using System.Windows.Media.Media3D;

namespace CyreNia;

/// <summary>
/// Carries a model's coordinates into the frame the charts draw in: a z-up model has its Y and
/// Z swapped, any other has its Z mirrored.
/// </summary>
public static class ModelFrame
{
    /// <summary>
    /// Mirrors Z. Like SwapYZ it is its own inverse, which the conjugation in ToChart relies on.
    /// </summary>
    private static readonly Matrix3D FlipZ = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, -1, 0, 0, 0, 0, 1);

    /// <summary>Carries a z-up model into the frame it is drawn in.</summary>
    private static readonly Matrix3D SwapYZ = new(1, 0, 0, 0, 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 1);

    public static Point3D ToChart(Point3D p, ModelUp up = ModelUp.Y) =>
        up == ModelUp.Z ? new Point3D(p.X, p.Z, p.Y) : new Point3D(p.X, p.Y, -p.Z);

    public static Vector3D ToChart(Vector3D v, ModelUp up = ModelUp.Y) =>
        up == ModelUp.Z ? new Vector3D(v.X, v.Z, v.Y) : new Vector3D(v.X, v.Y, -v.Z);

    /// <summary>Converts a rigid motion — including its translation — between the two frames.</summary>
    public static Matrix3D ToChart(Matrix3D motion, ModelUp up = ModelUp.Y)
    {
        // Both matrices undo themselves, so m * motion * m is the same motion seen from the other
        // frame, translation included. Applying it twice gives the motion back.
        var m = up == ModelUp.Z ? SwapYZ : FlipZ;
        return m * motion * m;
    }

    /// <summary>The yaw, pitch and roll a model's orientation is shown as, in degrees.</summary>
    /// <remarks>
    /// Pitch is read from the third row's middle element; near pitch ±90° yaw and roll cannot
    /// be told apart.
    /// </remarks>
    public static void YawPitchRoll(Matrix3D m, out double pitch, out double yaw, out double roll)
    {
        // Rounding can leave |M32| just above 1, where Asin would return NaN.
        var sinP = Math.Max(-1, Math.Min(1, -m.M32));
        pitch = Math.Asin(sinP);

        // 0.9999999 puts the switch within about 0.026° of ±90°, where the other two atan2
        // arguments all shrink toward zero.
        if (Math.Abs(sinP) < 0.9999999)
        {
            yaw = Math.Atan2(m.M31, m.M33);
            roll = Math.Atan2(m.M12, m.M22);
        }
        else
        {
            // Gimbal lock: pitch is ±90°, so yaw and roll share a direction and only their
            // difference is a real reading. Roll is taken as zero.
            yaw = Math.Atan2(-m.M13, m.M11);
            roll = 0;
        }

        // Computed in radians, reported in degrees.
        pitch = pitch * (180 / Math.PI);
        yaw = yaw * (180 / Math.PI);
        roll = roll * (180 / Math.PI);
    }
}
