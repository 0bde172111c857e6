using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Media3D;

namespace CyreNia;

/// <summary>
/// What a model's X, Y and Z arrows look like in the direction a view is looking — where each
/// one lies on the screen and which way it points into it. Shared by the triad the viewport
/// draws and each model's own reference, so both are true to the same camera.
/// </summary>
public static class AxisReference
{
    /// <summary>
    /// One arrow per model axis, as it appears from the current camera.
    /// </summary>
    public struct Arrow
    {
        public int Axis;            // 0 = X, 1 = Y, 2 = Z

        /// <summary>The arrow on the screen, in the drawing's own coordinates, scaled to the given length.</summary>
        public Vector Screen;

        /// <summary>Towards the viewer positive, clamped to -1..1.</summary>
        public double Depth;
    }

    /// <param name="origin">Where the three axes all begin, in the same space the arrows' tips are in.</param>
    /// <param name="length">The length all three reach, drawn by the same transform as the tips.</param>
    public static IList<Arrow> Arrows(Point origin, Point x, Point y, Point z, double length)
    {
        // Each arrow as drawn, relative to the common origin.
        var drawn = new[] { x - origin, y - origin, z - origin };

        // One scale for every arrow, so their relative lengths stay true. The squares of all
        // three sum to twice the square of the scale, so no single arrow that a transform has
        // squashed nearly flat decides it.
        var scale = Math.Sqrt((drawn[0].LengthSquared + drawn[1].LengthSquared + drawn[2].LengthSquared) / 2);
        var arrows = new List<Arrow>();
        // If every tip lands on the origin, or a transform produced NaN, there is no direction to
        // show, so an empty list is returned rather than dividing by zero.
        if (scale < 1e-9 || double.IsNaN(scale)) return arrows;

        // The screen's across and up directions in model space, taken from where the arrows
        // went; their cross product gives each arrow's depth.
        var lookRaw = new Vector3D(drawn[0].X, drawn[1].X, drawn[2].X) / scale;
        // Screen Y grows downward in WPF, so it is negated to make up positive.
        var rowRaw = new Vector3D(-drawn[0].Y, -drawn[1].Y, -drawn[2].Y) / scale;
        var depthRaw = Vector3D.CrossProduct(lookRaw, rowRaw);
        var depth = new[] { depthRaw.X, depthRaw.Y, depthRaw.Z };

        for (var a = 0; a < 3; a++)
            arrows.Add(new Arrow
            {
                Axis = a,
                Screen = drawn[a] / scale * length,
                Depth = Math.Max(-1, Math.Min(1, depth[a]))
            });
        return arrows;
    }
}
