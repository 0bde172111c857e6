/*
 * Parses SVG text as XML and walks its elements depth-first, composing each element's transform
 * with its parent's. Each drawable element becomes path data, basic shapes being rewritten as
 * M/L/H/V/A commands first; FlattenPath turns that data into polylines in user units, and Walk
 * maps their points through the composed transform. Elements named in LeftOutKinds are counted
 * rather than drawn, and whole subtrees under them or under NotDrawn are skipped. The resulting
 * strokes can then be written as CSV or drawn to a PNG. The Number pattern is shared by attribute
 * parsing, transform parsing and the path scanner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace CyreNia.Generate
{
    /// The flattener reads an SVG document and reduces it to the polylines a device uses to
    /// draw: every basic shape, every <path> (with its full command set — absolute and
    /// relative, H/V, S/T, elliptical arcs), every group transform.
    public static class SvgFlattener
    {
        /// px — the most a curve is allowed to stray from where the device draws.
        public const double Tolerance = 0.1;

        /// These are flattened to nothing, but are still named, so that the report can say
        /// what was dropped rather than silently losing a part of the drawing.
        private static readonly HashSet<string> LeftOutKinds = new HashSet<string>
        {
            "text", "use", "image", "clipPath", "mask", "style", "foreignObject"
        };

        /// These are definitions, references to follow or paint, never shapes to draw.
        private static readonly HashSet<string> NotDrawn = new HashSet<string>
        {
            "defs", "symbol", "pattern", "marker", "metadata", "title", "desc",
            "linearGradient", "radialGradient", "filter", "script"
        };

        /// The parameter counts of the path commands, so "M 0 0 10 10" moves and then draws.
        private static readonly Dictionary<char, int> Args = new Dictionary<char, int>
        {
            { 'M', 2 }, { 'L', 2 }, { 'H', 1 }, { 'V', 1 },
            { 'C', 6 }, { 'S', 4 }, { 'Q', 4 }, { 'T', 2 }, { 'A', 7 }, { 'Z', 0 }
        };

        /// <summary>
        /// Optional sign, digits with an optional point or a leading point, optional exponent; it
        /// never takes a second point or sign, so "10-5" gives 10 and -5 and ".5.5" gives .5 and
        /// .5.
        /// </summary>
        private static readonly Regex Number = new Regex(
            @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

        // ------------------------------------------------------------------
        //  The document
        // ------------------------------------------------------------------

        public static SvgFlattening Flatten(string text, double tolerance = Tolerance)
        {
            // The DOCTYPE is ignored and no resolver is set, so nothing outside the text is
            // fetched; null text loads as an empty string.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            var document = new XmlDocument { XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(text ?? ""), settings))
                document.Load(reader);

            var strokes = new List<SvgStroke>();
            // Counts per skipped tag, kept in ordinal order.
            var leftOut = new SortedDictionary<string, int>(StringComparer.Ordinal);
            Walk(document.DocumentElement, Affine.Identity, tolerance, strokes, leftOut);
            return new SvgFlattening(strokes, leftOut);
        }

        private static void Walk(XmlElement el, Affine parent, double tolerance,
            List<SvgStroke> strokes, IDictionary<string, int> leftOut)
        {
            if (el == null)
                return;

            // LocalName drops any namespace prefix, so "svg:path" is handled like "path".
            string tag = el.LocalName;
            if (LeftOutKinds.Contains(tag))
            {
                int seen;
                // The counted element's children are never visited, so shapes inside a counted
                // element are not drawn or counted.
                leftOut[tag] = leftOut.TryGetValue(tag, out seen) ? seen + 1 : 1;
                return;
            }
            if (NotDrawn.Contains(tag))
                return;
            // Only a display attribute equal to exactly "none" hides an element, and it hides the
            // whole subtree.
            if (Attr(el, "display") == "none")
                return;

            // Times applies its argument first, so the element's own transform acts on points
            // before any ancestor's.
            var local = parent.Times(ParseTransform(Attr(el, "transform")));
            string data = PathData(el, tag);
            if (data != null)
            {
                // The tolerance is in output units and the path in user units, so it is
                // divided by the transform's scale, the square root of its determinant.
                double scale = Math.Sqrt(Math.Abs(local.Determinant));
                // A singular transform such as scale(0) has determinant 0 and would divide by
                // zero. For scale(2) the determinant is 4, the scale 2, and a 0.1 px tolerance
                // becomes 0.05 user units.
                if (scale == 0)
                    scale = 1;
                foreach (var stroke in FlattenPath(data, tolerance / scale))
                    strokes.Add(new SvgStroke(stroke.Points.Select(local.Apply).ToList(), stroke.Closed));
            }

            // Children inherit the composed transform, so nested group transforms stack; text and
            // comment nodes are skipped.
            foreach (var child in el.ChildNodes.OfType<XmlElement>())
                Walk(child, local, tolerance, strokes, leftOut);
        }

        /// <summary>
        /// Returns path data for a drawable shape or null for anything else; a path without d
        /// yields "", which draws nothing.
        /// </summary>
        private static string PathData(XmlElement el, string tag)
        {
            switch (tag)
            {
                case "path":
                    return Attr(el, "d") ?? "";
                case "line":
                    // Missing coordinates read as 0 through Num.
                    return string.Format(CultureInfo.InvariantCulture,
                        "M {0} {1} L {2} {3}", Num(el, "x1"), Num(el, "y1"), Num(el, "x2"), Num(el, "y2"));
                case "polyline":
                case "polygon":
                    var values = Number.Matches(Attr(el, "points") ?? "").Cast<Match>()
                        .Select(x => x.Value).ToList();
                    // Fewer than four numbers is less than two points. The loop below drops an odd
                    // trailing number, so "0,0 10,0 10,10 5" becomes "M 0 0 L 10 0 L 10 10".
                    if (values.Count < 4)
                        return null;
                    // The matched text is copied as it stands and is parsed again by the path
                    // scanner.
                    var d = new StringBuilder("M " + values[0] + " " + values[1]);
                    for (int i = 2; i + 1 < values.Count; i += 2)
                        d.Append(" L " + values[i] + " " + values[i + 1]);
                    if (tag == "polygon")
                        d.Append(" Z");
                    return d.ToString();
                case "circle":
                    return Ellipse(Num(el, "cx"), Num(el, "cy"), Num(el, "r"), Num(el, "r"));
                case "ellipse":
                    return Ellipse(Num(el, "cx"), Num(el, "cy"), Num(el, "rx"), Num(el, "ry"));
                case "rect":
                    return Rect(Num(el, "x"), Num(el, "y"), Num(el, "width"), Num(el, "height"),
                        Attr(el, "rx"), Attr(el, "ry"));
                default:
                    return null;
            }
        }

        /// An ellipse is two arcs, which the flattening turns into straight segments too.
        private static string Ellipse(double cx, double cy, double rx, double ry)
        {
            if (rx <= 0 || ry <= 0)
                return null;
            // Starts at the leftmost point and draws two half arcs to the rightmost point and
            // back: cx=5, cy=5, r=2 gives "M 3 5 A 2 2 0 1 0 7 5 A 2 2 0 1 0 3 5 Z".
            return string.Format(CultureInfo.InvariantCulture,
                "M {0} {1} A {2} {3} 0 1 0 {4} {1} A {2} {3} 0 1 0 {0} {1} Z", cx - rx, cy, rx, ry, cx + rx);
        }

        private static string Rect(double x, double y, double w, double h, string rxText, string ryText)
        {
            if (w <= 0 || h <= 0)
                return null;
            // Lead reads a missing radius as 0; a missing rx or ry copies the other, so with both
            // missing the corners stay sharp. Each radius is then clamped to half its side.
            double rx = Lead(rxText), ry = Lead(ryText);
            if (rxText == null) rx = ry;
            if (ryText == null) ry = rx;
            rx = Math.Min(Math.Max(rx, 0), w / 2);
            ry = Math.Min(Math.Max(ry, 0), h / 2);
            if (rx == 0 || ry == 0)
                return string.Format(CultureInfo.InvariantCulture,
                    "M {0} {1} H {2} V {3} H {0} Z", x, y, x + w, y + h);
            // Clockwise from the top edge with four quarter arcs. For x=0, y=0, w=10, h=6 and
            // radius 2 this gives M 2 0 H 8, arc to 10 2, V 4, arc to 8 6, H 2, arc to 0 4, V 2,
            // arc to 2 0.
            return string.Format(CultureInfo.InvariantCulture,
                "M {0} {1} H {2} A {4} {5} 0 0 1 {6} {7} V {8} A {4} {5} 0 0 1 {2} {9} H {0} A {4} {5} 0 0 1 {10} {8} V {7} A {4} {5} 0 0 1 {0} {1} Z",
                x + rx, y, x + w - rx, 0, rx, ry, x + w, y + ry, y + h - ry, y + h, x);
        }

        private static string Attr(XmlElement el, string name)
        {
            // Null rather than "" when absent, so Rect can tell a missing radius from a given one.
            return el.HasAttribute(name) ? el.GetAttribute(name) : null;
        }

        private static double Num(XmlElement el, string name)
        {
            return Lead(Attr(el, name));
        }

        /// SVG numbers run together ("10-5", ".5.5"), so the first one is taken.
        private static double Lead(string text)
        {
            // The match is not anchored, so the first number anywhere counts: "12px" gives 12, and
            // text with no number gives 0.
            Match m = Number.Match(text ?? "");
            return m.Success ? double.Parse(m.Value, CultureInfo.InvariantCulture) : 0;
        }

        // ------------------------------------------------------------------
        //  Transforms
        // ------------------------------------------------------------------

        internal static Affine ParseTransform(string text)
        {
            // Functions are composed left to right with Times, so the rightmost acts on points
            // first. A function without numbers, a matrix with fewer than six, and any name the
            // pattern does not list are skipped.
            var result = Affine.Identity;
            if (string.IsNullOrEmpty(text))
                return result;

            foreach (Match function in Regex.Matches(text, @"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)"))
            {
                var values = Number.Matches(function.Groups[2].Value).Cast<Match>()
                    .Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToList();
                if (values.Count == 0)
                    continue;

                Affine next;
                switch (function.Groups[1].Value)
                {
                    case "matrix":
                        if (values.Count < 6)
                            continue;
                        next = new Affine(values[0], values[1], values[2], values[3], values[4], values[5]);
                        break;
                    case "translate":
                        next = new Affine(1, 0, 0, 1, values[0], values.Count > 1 ? values[1] : 0);
                        break;
                    case "scale":
                        // One value scales both axes alike.
                        next = new Affine(values[0], 0, 0, values.Count > 1 ? values[1] : values[0], 0, 0);
                        break;
                    case "rotate":
                        double radians = values[0] * Math.PI / 180;
                        // Degrees are turned into the (cos, sin, -sin, cos) matrix, which turns
                        // positive angles clockwise on screen because y grows down.
                        var turn = new Affine(Math.Cos(radians), Math.Sin(radians),
                            -Math.Sin(radians), Math.Cos(radians), 0, 0);
                        next = turn;
                        if (values.Count == 3)
                        {
                            var beforeAnd = new Affine(1, 0, 0, 1, values[1], values[2]);
                            var afterwards = new Affine(1, 0, 0, 1, -values[1], -values[2]);
                            // With a centre, points move so the centre sits at the origin, turn,
                            // and move back.
                            next = beforeAnd.Times(turn).Times(afterwards);
                        }
                        break;
                    case "skewX":
                        next = new Affine(1, 0, Math.Tan(values[0] * Math.PI / 180), 1, 0, 0);
                        break;
                    default:
                        // Only skewY reaches here, since the pattern admits no other name.
                        next = new Affine(1, Math.Tan(values[0] * Math.PI / 180), 0, 1, 0, 0);
                        break;
                }
                result = result.Times(next);
            }
            return result;
        }

        // ------------------------------------------------------------------
        //  Path data
        // ------------------------------------------------------------------

        internal static IList<SvgStroke> FlattenPath(string d, double tolerance)
        {
            var result = new List<SvgStroke>();
            var reader = new PathScanner(d ?? "");

            // command is the letter carried over to repeated number groups; prior is the previous
            // segment's kind, which decides S and T reflection.
            char command = '\0', prior = '\0';
            double[] current = { 0, 0 }, start = { 0, 0 };
            // The last control point, which S or T mirrors about the current point.
            double[] reflect = null;
            List<double[]> points = new List<double[]>();
            bool closed = false;

            Action breakStroke = delegate()
            {
                // A subpath with a single point, such as a lone moveto, emits nothing.
                if (points.Count > 1)
                    result.Add(new SvgStroke(points, closed));
                points = new List<double[]>();
                closed = false;
            };

            while (!reader.AtEnd)
            {
                // Returns '\0' without advancing when the next token is not a command letter, so
                // the previous command repeats.
                var next = reader.Command();
                if (next != '\0')
                {
                    command = next;
                    if (command == 'Z' || command == 'z')
                    {
                        if (points.Count > 0)
                        {
                            // Closing adds the start only when the last point is not already on
                            // it, so the closed flag and the returned start mark the ring.
                            if (!Near(points[points.Count - 1], start))
                                points.Add(Copy(start));
                            closed = true;
                            breakStroke();
                        }
                        current = Copy(start);
                        // Drawing after Z continues from the subpath start; if an M follows, this
                        // one-point list is dropped by breakStroke.
                        points = new List<double[]> { Copy(start) };
                        // With prior set to Z, an S or T straight after a close does not reflect.
                        prior = 'Z';
                        continue;
                    }
                }
                if (command == '\0')
                    break;                              // numbers with no command to carry

                char kind = char.ToUpperInvariant(command);
                bool relative = char.IsLower(command);
                // Arc parameters 3 and 4 are the flags, read one character each.
                var values = new double[Args[kind]];
                bool enough = true;
                for (int i = 0; i < values.Length && enough; i++)
                    enough = (kind == 'A' && (i == 3 || i == 4)) ? reader.Flag(out values[i])
                        : reader.Number(out values[i]);
                // A short group ends the whole path; points already gathered still go out through
                // the final breakStroke.
                if (!enough || kind == 'Z')
                    break;

                // Relative commands add the current pen position, absolute ones add 0.
                double ox = relative ? current[0] : 0, oy = relative ? current[1] : 0;
                switch (kind)
                {
                    case 'M':
                        breakStroke();
                        current = new[] { ox + values[0], oy + values[1] };
                        start = Copy(current);
                        points = new List<double[]> { Copy(current) };
                        command = relative ? 'l' : 'L';     // coordinate pairs after M draw
                        break;
                    case 'L':
                        current = new[] { ox + values[0], oy + values[1] };
                        points.Add(Copy(current));
                        break;
                    case 'H':
                        // H changes only x, and V below only y; relative forms add to the current
                        // value.
                        current = new[] { (relative ? current[0] : 0) + values[0], current[1] };
                        points.Add(Copy(current));
                        break;
                    case 'V':
                        current = new[] { current[0], (relative ? current[1] : 0) + values[0] };
                        points.Add(Copy(current));
                        break;
                    case 'C':
                    case 'S':
                        double[] c1, c2, to;
                        if (kind == 'C')
                        {
                            c1 = new[] { ox + values[0], oy + values[1] };
                            c2 = new[] { ox + values[2], oy + values[3] };
                            to = new[] { ox + values[4], oy + values[5] };
                        }
                        else
                        {
                            // The first control mirrors the previous second control about the
                            // current point only after C or S, otherwise it is the current point:
                            // previous (8,2), current (10,0) gives (12,-2).
                            c1 = (prior == 'C' || prior == 'S') && reflect != null
                                ? new[] { 2 * current[0] - reflect[0], 2 * current[1] - reflect[1] } : Copy(current);
                            c2 = new[] { ox + values[0], oy + values[1] };
                            to = new[] { ox + values[2], oy + values[3] };
                        }
                        // Samples start after the current point, which the list already holds.
                        points.AddRange(Cubic(current, c1, c2, to, tolerance));
                        reflect = c2;
                        current = to;
                        break;
                    case 'Q':
                    case 'T':
                        double[] q1, qTo;
                        if (kind == 'Q')
                        {
                            q1 = new[] { ox + values[0], oy + values[1] };
                            qTo = new[] { ox + values[2], oy + values[3] };
                        }
                        else
                        {
                            q1 = (prior == 'Q' || prior == 'T') && reflect != null
                                ? new[] { 2 * current[0] - reflect[0], 2 * current[1] - reflect[1] } : Copy(current);
                            qTo = new[] { ox + values[0], oy + values[1] };
                        }
                        points.AddRange(Quad(current, q1, qTo, tolerance));
                        // The quadratic control is stored here, not the raised cubic ones, so a
                        // following T mirrors the right point.
                        reflect = q1;
                        current = qTo;
                        break;
                    case 'A':
                        double[] arcTo = { ox + values[5], oy + values[6] };
                        points.AddRange(Arc(current, values[0], values[1], values[2],
                            (int)values[3] != 0, (int)values[4] != 0, arcTo, tolerance));
                        current = arcTo;
                        break;
                }
                prior = kind;
            }
            // Emits the last subpath, which has no closing Z.
            breakStroke();
            return result;
        }

        /// A cubic sampled evenly, with more samples the longer its control polygon.
        private static IEnumerable<double[]> Cubic(double[] p0, double[] p1, double[] p2, double[] p3, double tol)
        {
            double span = Dist(p0, p1) + Dist(p1, p2) + Dist(p2, p3);
            // The point count grows with the square root of the control polygon length over the
            // tolerance: a length of 30 at 0.1 gives ceil(sqrt(300) × 1.5) = 26. The tolerance
            // floor of 1e-9 avoids dividing by zero.
            int samples = Math.Max(2, (int)Math.Ceiling(Math.Sqrt(span / Math.Max(tol, 1e-9)) * 1.5));
            for (int i = 1; i <= samples; i++)
            {
                double t = (double)i / samples, u = 1 - t;
                double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
                yield return new[]
                {
                    a * p0[0] + b * p1[0] + c * p2[0] + d * p3[0],
                    a * p0[1] + b * p1[1] + c * p2[1] + d * p3[1]
                };
            }
        }

        /// Raised to a cubic: Q1 = P0 + 2/3 (QB - P0), Q2 = P2 + 2/3 (QB - P2).
        private static IEnumerable<double[]> Quad(double[] p0, double[] q, double[] p2, double tol)
        {
            // Raising the degree is exact, so the quadratic passes through the same points as the
            // cubic sampled below.
            var c1 = new[] { p0[0] + 2.0 / 3 * (q[0] - p0[0]), p0[1] + 2.0 / 3 * (q[1] - p0[1]) };
            var c2 = new[] { p2[0] + 2.0 / 3 * (q[0] - p2[0]), p2[1] + 2.0 / 3 * (q[1] - p2[1]) };
            return Cubic(p0, c1, c2, p2, tol);
        }

        /// The endpoint parameterisation of an SVG arc, per the implementation notes.
        private static IList<double[]> Arc(double[] p0, double rx, double ry, double phiDeg,
            bool large, bool sweep, double[] p1, double tol)
        {
            // Coincident ends draw no arc.
            if (Near(p0, p1))               // same end point: nothing to draw
                return new double[0][];
            rx = Math.Abs(rx); ry = Math.Abs(ry);
            // A zero radius draws a straight line to the end point.
            if (rx == 0 || ry == 0)
                return new[] { Copy(p1) };

            double phi = phiDeg * Math.PI / 180;
            double cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (p0[0] - p1[0]) / 2, dy = (p0[1] - p1[1]) / 2;
            // The half-chord is rotated into the ellipse's own frame, removing phi.
            double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;

            double lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            // Radii too small to reach both ends are scaled up until the arc just fits: rx=ry=1
            // with ends 4 apart gives lambda 4, radii 2, a 0 and so factor 0, a half circle
            // centred on the chord midpoint.
            if (lambda > 1)
            {
                rx *= Math.Sqrt(lambda);
                ry *= Math.Sqrt(lambda);
            }
            double a = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
            double c = rx * rx * y1 * y1 + ry * ry * x1 * x1;
            double factor = c != 0 ? Math.Sqrt(Math.Max(0, a / c)) : 0;
            // The flags choose between the two possible centres by the sign of the offset.
            if (large == sweep)
                factor = -factor;
            double cx1 = factor * rx * y1 / ry, cy1 = -factor * ry * x1 / rx;
            double cx = cos * cx1 - sin * cy1 + (p0[0] + p1[0]) / 2;
            double cy = sin * cx1 + cos * cy1 + (p0[1] + p1[1]) / 2;

            Func<double, double, double, double, double> angle = delegate(double ux, double uy, double vx, double vy)
            {
                return Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            };
            double theta = angle(1, 0, (x1 - cx1) / rx, (y1 - cy1) / ry);
            double delta = angle((x1 - cx1) / rx, (y1 - cy1) / ry, (-x1 - cx1) / rx, (-y1 - cy1) / ry);
            // The sweep is forced to the sign the sweep flag asks for, so with large set it covers
            // more than half a turn.
            if (!sweep && delta > 0) delta -= 2 * Math.PI;
            else if (sweep && delta < 0) delta += 2 * Math.PI;

            double error = Math.Max(rx, ry);
            // This step angle keeps the chord within the tolerance of the larger radius: r=10,
            // tol=0.1 gives 2·acos(0.99) ≈ 0.283 rad, so half a turn takes 12 samples. When the
            // tolerance reaches the radius, a quarter of π is used.
            double step = tol < error ? 2 * Math.Acos(Math.Max(-1, Math.Min(1, 1 - tol / error))) : Math.PI / 4;
            int samples = Math.Max(2, (int)Math.Ceiling(Math.Abs(delta) / Math.Max(step, 1e-6)));

            var arc = new List<double[]>();
            for (int i = 1; i <= samples; i++)
            {
                double at = theta + delta * i / samples;
                arc.Add(new[]
                {
                    cx + rx * Math.Cos(at) * cos - ry * Math.Sin(at) * sin,
                    cy + rx * Math.Cos(at) * sin + ry * Math.Sin(at) * cos
                });
            }
            // The last sample is replaced by the exact end point so the next segment starts there
            // without rounding drift.
            arc[arc.Count - 1] = Copy(p1);
            return arc;
        }

        // ------------------------------------------------------------------
        //  Outputs
        // ------------------------------------------------------------------

        /// One row per point, the stroke number counting up in order.
        public static string ToCsv(IList<SvgStroke> strokes)
        {
            // The header comes first; strokes are numbered from 1, closed is 1 or 0, and
            // coordinates have four decimals in the invariant culture. With no strokes only the
            // header is written.
            var csv = new StringBuilder("stroke,closed,x,y\n");
            for (int s = 0; s < strokes.Count; s++)
                foreach (var p in strokes[s].Points)
                    csv.Append(s + 1).Append(',')
                        .Append(strokes[s].Closed ? 1 : 0).Append(',')
                        .Append(p[0].ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                        .Append(p[1].ToString("0.0000", CultureInfo.InvariantCulture)).Append('\n');
            return csv.ToString();
        }

        /// The drawing in black on white, at its own aspect ratio.
        public static byte[] RenderPng(IList<SvgStroke> strokes, out int width, out int height, int px = 1200)
        {
            // Needs at least one point, since Enumerable.Min throws on an empty sequence.
            var all = strokes.SelectMany(s => s.Points).ToList();
            double minX = all.Min(p => p[0]), maxX = all.Max(p => p[0]);
            double minY = all.Min(p => p[1]), maxY = all.Max(p => p[1]);
            // The floor avoids dividing by zero for a single point or a perfectly straight
            // horizontal or vertical drawing.
            double w = Math.Max(maxX - minX, 1e-9), h = Math.Max(maxY - minY, 1e-9);

            width = px;
            // Height follows the aspect ratio, each extent counting as at least 1: w=200, h=100 at
            // 1200 px gives 600, while w=0.5, h=0.2 gives a 1200 square.
            height = Math.Max(1, (int)Math.Round(px * Math.Max(h, 1) / Math.Max(w, 1)));
            // The drawing fills 94% of the tighter side and is centred by the offsets below,
            // leaving about 3% on each side.
            double scale = Math.Min(width * 0.94 / w, height * 0.94 / h);
            double ox = (width - w * scale) / 2, oy = (height - h * scale) / 2;

            using (var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                using (var pen = new Pen(Color.Black, 2.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    foreach (var stroke in strokes)
                    {
                        // Y is not flipped, since SVG and GDI+ both grow downward.
                        var points = stroke.Points.Select(p => new PointF(
                            (float)(ox + (p[0] - minX) * scale), (float)(oy + (p[1] - minY) * scale))).ToArray();
                        // DrawLines needs at least two points; closed strokes look closed because
                        // FlattenPath appended their start point.
                        if (points.Length > 1)
                            g.DrawLines(pen, points);
                    }
                }

                using (var stream = new MemoryStream())
                {
                    // The bitmap is encoded to PNG in memory before it is disposed.
                    bitmap.Save(stream, ImageFormat.Png);
                    return stream.ToArray();
                }
            }
        }

        // ------------------------------------------------------------------
        //  Small maths
        // ------------------------------------------------------------------

        private static double Dist(double[] a, double[] b)
        {
            return Math.Sqrt((a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]));
        }

        private static bool Near(double[] a, double[] b)
        {
            // Each axis may differ by 1e-8 plus 1e-5 of b's size, so near 1000 the allowed gap is
            // about 0.01.
            return Math.Abs(a[0] - b[0]) <= 1e-8 + 1e-5 * Math.Abs(b[0])
                   && Math.Abs(a[1] - b[1]) <= 1e-8 + 1e-5 * Math.Abs(b[1]);
        }

        private static double[] Copy(double[] p)
        {
            // A fresh array, so stored points never share an array with current or start.
            return new[] { p[0], p[1] };
        }

        /// <summary>
        /// A cursor over path data; every read first skips whitespace and commas.
        /// </summary>
        private sealed class PathScanner
        {
            private readonly string text;
            private int at;

            public PathScanner(string text)
            {
                this.text = text;
            }

            public bool AtEnd
            {
                get { Skip(); return at >= text.Length; }
            }

            public char Command()
            {
                Skip();
                // Only letters from Args in either case count as commands; anything else is left
                // for Number, and if that fails too the path ends.
                if (at < text.Length && Args.ContainsKey(char.ToUpperInvariant(text[at])) && char.IsLetter(text[at]))
                    return text[at++];
                return '\0';
            }

            public bool Number(out double value)
            {
                Skip();
                Match m = SvgFlattener.Number.Match(text, at);
                // The match must begin at the cursor, or the regex would skip over junk to a later
                // number.
                if (!m.Success || m.Index != at)
                {
                    value = 0;
                    return false;
                }
                at += m.Length;
                value = double.Parse(m.Value, CultureInfo.InvariantCulture);
                return true;
            }

            /// Arc flags are "0" or "1", which are sometimes run together — "00" in "A 5 5 0 00 10".
            public bool Flag(out double value)
            {
                Skip();
                value = 0;
                // Exactly one character is taken, so "00" gives two flags, 0 then 0.
                if (at >= text.Length || (text[at] != '0' && text[at] != '1'))
                    return false;
                value = text[at] - '0';
                at++;
                return true;
            }

            private void Skip()
            {
                while (at < text.Length && (char.IsWhiteSpace(text[at]) || text[at] == ','))
                    at++;
            }
        }
    }

    /// A 2D affine transform in SVG's matrix(a b c d e f) layout.
    internal struct Affine
    {
        /// <summary>
        /// In matrix(a b c d e f) order a point maps to (a·x + c·y + e, b·x + d·y + f), as Apply
        /// shows.
        /// </summary>
        public static readonly Affine Identity = new Affine(1, 0, 0, 1, 0, 0);

        public readonly double A, B, C, D, E, F;

        public Affine(double a, double b, double c, double d, double e, double f)
        {
            A = a; B = b; C = c; D = d; E = e; F = f;
        }

        public double Determinant
        {
            // The area scale of the transform; Walk takes its square root as the length scale.
            get { return A * D - B * C; }
        }

        /// o first, then this.
        public Affine Times(Affine o)
        {
            // The product this × o: translate(10,0).Times(scale(2)) maps (1,0) to (2,0) and then
            // to (12,0).
            return new Affine(
                A * o.A + C * o.B,
                B * o.A + D * o.B,
                A * o.C + C * o.D,
                B * o.C + D * o.D,
                A * o.E + C * o.F + E,
                B * o.E + D * o.F + F);
        }

        public double[] Apply(double[] p)
        {
            return new[] { A * p[0] + C * p[1] + E, B * p[0] + D * p[1] + F };
        }
    }
}
