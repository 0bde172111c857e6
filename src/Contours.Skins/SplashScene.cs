/*
 * Draws the splash screen's picture, a tapering coloured helix standing on a fading isometric
 * floor grid. SplashHelix holds the geometry in fixed splash coordinates, the projection and an
 * orange-to-green colour ramp along the helix. SplashScene renders in layers from back to front:
 * grid, shadow, dashed axis, optional casing, helix strokes behind the axis, strokes in front,
 * then markers and an end dot. Floor, casing and ring colours come from the SplashLook it is
 * given, and every brush, pen and geometry made here is frozen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyreNia.View
{
    internal static class SplashHelix
    {
        /// <summary>
        /// Along is the 0..1 fraction up the helix, At its projected position, Shadow the
        /// projection of the same point onto the floor, and Back whether it lies on the far side of
        /// the axis.
        /// </summary>
        internal struct HelixPoint
        {
            public double Along;
            public Point At;
            public Point Shadow;
            public bool Back;
        }
        /// <summary>
        /// Screen position of the helix's foot; the scene draws at these fixed coordinates and does
        /// not scale with the element's size.
        /// </summary>
        internal const double CentreX = 448;
        internal const double CentreY = 246;
        internal const double Turns = 2.6;
        internal const double StartAngle = .6;
        internal const double BottomRadius = 84, TopRadius = 38;
        internal const double BottomHeight = 4, TopHeight = 164;
        internal const int Steps = 260;
        internal const int MarkerEvery = 20;
        internal const double GridStep = 32, FadeRadius = 230;
        internal const int GridLines = 8;
        internal const double AxisHeight = 186;
        internal const double GreenFrom = .42;

        // Isometric projection of a point onto the splash, centred on the helix's foot.
        internal static Point Project(double x, double y, double z)
        {
            // 0.866 is cos 30° and 0.5 is sin 30°, so the x and y axes run 30° below the
            // horizontal, and z lifts a point straight up; (0, 0, 0) lands on (448, 246).
            return new Point(CentreX + (x - y) * 0.866, CentreY + (x + y) * 0.5 - z);
        }

        internal static List<HelixPoint> Points()
        {
            var points = new List<HelixPoint>(Steps + 1);
            // Steps + 1 points, so both ends are included: 261 points from along 0 to along 1.
            for (int i = 0; i <= Steps; i++)
            {
                var along = (double)i / Steps;
                var theta = along * Turns * 2 * Math.PI + StartAngle;
                // The radius shrinks linearly from 84 to 38 while the height rises from 4 to 164;
                // halfway up, r = 61 and b = 84.
                var r = BottomRadius - (BottomRadius - TopRadius) * along;
                var b = BottomHeight + (TopHeight - BottomHeight) * along;
                var x = r * Math.Cos(theta);
                var y = r * Math.Sin(theta);

                // x + y equals r·√2·sin(θ + π/4), so Back is true exactly when the projected point
                // sits above the foot's screen line, that is, further from the viewer.
                points.Add(new HelixPoint { Along = along, At = Project(x, y, b), Shadow = Project(x, y, 0),
                                            Back = Math.Sin(theta + Math.PI / 4) < 0 });
            }
            return points;
        }

        // One point of the helix relative to its foot, and whether it lies behind the axis.
        internal static Point At(double along, double turns, out bool back)
        {
            // Same formulas as Points, but the number of turns is an argument and there is no
            // CentreX/CentreY offset, so callers place the result themselves.
            var theta = along * turns * 2 * Math.PI + StartAngle;
            var r = BottomRadius - (BottomRadius - TopRadius) * along;
            var b = BottomHeight + (TopHeight - BottomHeight) * along;
            var x = r * Math.Cos(theta);
            var y = r * Math.Sin(theta);
            back = Math.Sin(theta + Math.PI / 4) < 0;
            return new Point((x - y) * 0.866, (x + y) * 0.5 - b);
        }

        /// <summary>
        /// Stop positions must stay in ascending order from 0 to 1, because ColourAt scans them in
        /// order; the greens start at GreenFrom (.42).
        /// </summary>
        internal static readonly Tuple<double, System.Windows.Media.Color>[] Stops =
        {
            Stop(0,    245,127, 15), Stop(.10, 255,154, 46), Stop(.20, 255,182, 90),
            Stop(.25, 255,212,147), Stop(.29, 230,237,184), Stop(.33, 169,217,152),
            Stop(.42, 127,194,122),
            Stop(.68, 100,174, 99), Stop(1,    89,162, 89),
        };
        private static Tuple<double, System.Windows.Media.Color> Stop(double at, byte r, byte g, byte b)
        {
            return Tuple.Create(at, System.Windows.Media.Color.FromRgb(r, g, b));
        }

        internal static System.Windows.Media.Color ColourFor(double along, double turns)
        {
            // fromEnd counts turns from the foot; lastColouredTurn = .42 × 2.6 = 1.092 turns.
            var fromEnd = along * turns;
            var lastColouredTurn = GreenFrom * Turns;
            // Up to 1.092 turns, or for a helix no longer than that, a point gets the colour it
            // would have on the standard 2.6-turn helix.
            if (fromEnd <= lastColouredTurn || turns <= lastColouredTurn) return ColourAt(fromEnd / Turns);
            // Beyond that, the remaining turns are stretched over the green range .42..1. With
            // turns = 5 and along = .5, fromEnd = 2.5 and the position is .42 + .58 × 1.408 /
            // 3.908 ≈ .629; along = 1 reaches exactly 1.
            return ColourAt(GreenFrom + (1 - GreenFrom) * (fromEnd - lastColouredTurn) / (turns - lastColouredTurn));
        }
        internal static System.Windows.Media.Color ColourAt(double along)
        {
            // Finds the first stop at or above along and blends linearly from the stop before it.
            // For along .15 the pair is .10 and .20 with k = .5, giving (255, 168, 68). Below 0
            // the clamp in Mix yields the first stop, and above 1 the loop ends and the last stop
            // is returned.
            for (int i = 1; i < Stops.Length; i++)
            {
                if (!(along > Stops[i].Item1))
                {
                    var from = Stops[i - 1].Item1;
                    var to = Stops[i].Item1;
                    // Two stops at the same position give k = 0 instead of dividing by zero.
                    var k = to > from ? (along - from) / (to - from) : 0;
                    System.Windows.Media.Color a = Stops[i - 1].Item2, b = Stops[i].Item2;
                    return System.Windows.Media.Color.FromRgb(Mix(a.R, b.R, k), Mix(a.G, b.G, k), Mix(a.B, b.B, k));
                }
            }
            return Stops[Stops.Length - 1].Item2;
        }
        private static byte Mix(byte a, byte b, double k)
        {
            return (byte)Math.Round(a + (b - a) * Math.Max(0, Math.Min(1, k)));
        }

        /// <summary>
        /// The same colour as the last ramp stop.
        /// </summary>
        internal static readonly System.Windows.Media.Color EndDot
            = System.Windows.Media.Color.FromRgb(89, 162, 89);
    }

    public class SplashScene : FrameworkElement
    {
        private readonly SplashLook look;

        public SplashScene(SplashLook look)
        {
            this.look = look;
            // The scene is decoration only; clicks pass through to whatever lies beneath it.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var gridPen = Frozen(new Pen(Paint(look.Floor), 1));

            // The floor grid fades out towards the edge.
            var fade = new RadialGradientBrush
            {
                MappingMode = BrushMappingMode.Absolute,
                Center = new Point(SplashHelix.CentreX, SplashHelix.CentreY),
                GradientOrigin = new Point(SplashHelix.CentreX, SplashHelix.CentreY),
                RadiusX = SplashHelix.FadeRadius,
                RadiusY = SplashHelix.FadeRadius
            };
            // An opacity mask uses only alpha, so grid lines are at full strength at the foot, at
            // 60 % (153/255) at 55 % of the radius, and gone at 230 units.
            fade.GradientStops.Add(new GradientStop(Colors.Black, 0));
            fade.GradientStops.Add(new GradientStop(Color.FromArgb(153, 0, 0, 0), .55));
            fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            fade.Freeze();

            dc.PushOpacityMask(fade);
            double lines = SplashHelix.GridLines;
            double step = SplashHelix.GridStep;
            // Seventeen lines in each direction, from −8 to 8 grid steps, each spanning ±256 units
            // on the floor plane.
            for (double i = -lines; i <= lines; i++)
            {
                dc.DrawLine(gridPen, SplashHelix.Project(i * step, -lines * step, 0), SplashHelix.Project(i * step, lines * step, 0));
                dc.DrawLine(gridPen, SplashHelix.Project(-lines * step, i * step, 0), SplashHelix.Project(lines * step, i * step, 0));
            }
            dc.Pop();

            var points = SplashHelix.Points();

            // The helix's floor shadow, drawn at 80 % opacity.
            dc.PushOpacity(.8);
            var shadowPen = Frozen(new Pen(Paint(look.Floor), 2) { LineJoin = PenLineJoin.Round });
            dc.DrawGeometry(null, shadowPen, Line(points, p => p.Shadow));
            dc.Pop();

            var axisPen = new Pen(Paint(look.Floor), 1.5);
            axisPen.DashStyle = new DashStyle(new double[] { 2, 2.67 }, 0);
            // The axis rises 186 units from the foot, above the helix top at 164.
            dc.DrawLine(Frozen(axisPen), SplashHelix.Project(0, 0, 0), SplashHelix.Project(0, 0, SplashHelix.AxisHeight));

            // Only light looks have a casing: a wider, darker stroke drawn under the coloured
            // helix so that it shows as an outline.
            if (look.Casing.HasValue)
            {
                var casingPen = new Pen(Paint(look.Casing.Value), 4.8)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                dc.DrawGeometry(null, Frozen(casingPen), Line(points, p => p.At));
            }

            // The part behind the axis first, then the part in front of it.
            foreach (var back in new[] { true, false })
            {
                // Each segment ends at point i and takes that point's side and ramp colour, giving
                // a stepwise gradient; back segments are drawn first so front ones cover them
                // where they cross.
                for (int i = 1; i < points.Count; i++)
                {
                    if (points[i].Back != back) continue;
                    var pen = new Pen(Paint(SplashHelix.ColourAt(points[i].Along)), 3.2)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round
                    };
                    dc.DrawLine(Frozen(pen), points[i - 1].At, points[i].At);
                }
            }

            var ring = Frozen(new Pen(look.Page, 1.2));
            // Markers sit at every 20th point, skipping both ends: points 20 to 240, twelve in
            // all. The page-coloured ring separates each marker from the helix stroke.
            for (int i = SplashHelix.MarkerEvery; i < points.Count - 1; i += SplashHelix.MarkerEvery)
                dc.DrawEllipse(Paint(SplashHelix.ColourAt(points[i].Along)), ring, points[i].At, 3, 3);

            // A larger dot marks the last point, at the helix top.
            dc.DrawEllipse(Paint(SplashHelix.EndDot), Frozen(new Pen(look.Page, 1.5)), points[points.Count - 1].At, 5, 5);
        }

        /// <summary>
        /// An open, unfilled polyline through the chosen position of every point; points must hold
        /// at least one entry.
        /// </summary>
        private static Geometry Line(List<SplashHelix.HelixPoint> points, Func<SplashHelix.HelixPoint, Point> at)
        {
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(at(points[0]), false, false);
                for (int i = 1; i < points.Count; i++)
                    context.LineTo(at(points[i]), true, true);
            }
            geometry.Freeze();
            return geometry;
        }

        private static Brush Paint(Color c) { var brush = new SolidColorBrush(c); brush.Freeze(); return brush; }

        private static Pen Frozen(Pen p) { p.Freeze(); return p; }
    }
}
