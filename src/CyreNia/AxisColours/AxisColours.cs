using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using log4net;
using CyreNia.Model;
using CyreNia.Services;

namespace CyreNia
{
    /// <summary>
    /// What colour an axis gets when nobody chose one for it: the Standard eight in list order,
    /// and once they're taken, the generated colour least like any axis already has.
    /// </summary>
    public static class AxisColours
    {
        /// <summary>
        /// Closer than this, in Difference's units (black against white is 100), and two colours
        /// read as the same.
        /// </summary>
        internal const double SameColour = 3.0;

        /// <summary>
        /// WCAG contrast a generated colour has to keep from both graph backgrounds.
        /// </summary>
        internal const double LeastContrast = 2.0;
        /// <summary>How far a generated colour keeps from every colour in KeepClearOf.</summary>
        internal const double KeepAway = 15.0;
        /// <summary>
        /// The most OkLab chroma a generated colour may have.
        /// </summary>
        internal const double MostChroma = 0.20;

        /// <summary>
        /// Built once by Pool under Gate and shared by every caller after that; null until first
        /// use.
        /// </summary>
        static List<Candidate> candidates;

        /// <summary>
        /// Asked before every axis in a project is given a Standard colour again.
        /// </summary>
        internal const string RecolourQuestion = "Give every axis in this project a Standard colour, in list order? Colours picked by hand are replaced. To get them back, close the project without saving.";

        /// <summary>The colour for an axis being started afresh - what a new axis gives itself.</summary>
        public static Color NextFor(IEnumerable<Color> inUse)
        {
            // Transparent colours are dropped here, so an axis with no colour never takes a
            // Standard colour from anyone.
            List<Lab> used = Labs(inUse);
            foreach (Color colour in Standard)
            {
                Lab lab = Lab.Of(colour);
                // Taken means within SameColour of a colour in use, not only equal, so a
                // hand-picked near copy of a Standard colour also takes it.
                if (!used.Any(u => lab.Difference(u) < SameColour))
                    return colour;
            }
            // The eight are taken: pick among generated colours, the ones that
            // contrast - see Pool.
            return MostDifferent(used);
        }

        /// <summary>
        /// The colour that's least like any of those in use.
        /// </summary>
        public static Color MostDifferent(IEnumerable<Color> inUse) => MostDifferent(Labs(inUse));

        /// <summary>
        /// Asks for confirmation, then gives every axis in the project the colour NextFor would have
        /// given it at its position - Standard down the list first, then generated ones.
        /// Returns whether it went ahead.
        /// </summary>
        public static bool RecolourAsked(Project project, IDialogService dialog)
        {
            // Nothing to do or no way to ask: returns false without showing the question.
            if (project == null || project.Axes.Count == 0 || dialog == null)
                return false;
            if (!dialog.ConfirmDialog(RecolourQuestion, "Recolour axes", "Cancel", MessageKind.Warning))
                return false;
            // Recolour starts from an empty list, so the colours the axes had before play no part:
            // the first axis always gets Standard[0].
            Recolour(project.Axes);
            Log.Info("Axis colours: gave all " + project.Axes.Count + " axes Standard's colours, in list order");
            return true;
        }

        /// <summary>Gives the axes colours in list order - the same rule NextFor applies one at a time.</summary>
        public static void Recolour(IEnumerable<Axis> axes)
        {
            if (axes == null)
                return;
            List<Color> used = new List<Color>();
            // Each colour handed out joins used before the next axis, so the ninth axis onward
            // gets generated colours.
            foreach (Axis axis in axes.ToList())
            {
                Color colour = NextFor(used);
                axis.Color = colour;
                used.Add(colour);
            }
        }

        /// <summary>
        /// Gives every axis whose colour is missing the colour NextFor picks, away from the colours
        /// the other axes already have and from those handed out before it.
        /// </summary>
        public static void FillMissing(IEnumerable<Axis> axes)
        {
            if (axes == null)
                return;
            // Every axis that already has a colour goes into used before any is filled, wherever
            // it sits in the list, so a filled colour avoids axes both before and after it.
            List<Axis> all = axes.Where(a => a != null).ToList();
            List<Color> used = all.Where(a => !a.ColourMissing).Select(a => a.Color).ToList();
            foreach (Axis axis in all.Where(a => a.ColourMissing))
            {
                Color colour = NextFor(used);
                axis.Color = colour;
                axis.ColourMissing = false;
                // Without this, two missing axes in a row would both get the same first free
                // Standard colour.
                used.Add(colour);
            }
        }

        /// <summary>
        /// A fully transparent colour stands for none chosen; black is a colour like any other.
        /// </summary>
        public static bool IsMissing(Color c) => c.A == 0;

        /// <summary>Whether two would be read as the same axis (closer than SameColour).</summary>
        public static bool Same(Color a, Color b) => Lab.Of(a).Difference(Lab.Of(b)) < SameColour;

        /// <summary>The difference between two colours, on the scale the constants in this class are set in; for tests.</summary>
        internal static double Difference(Color a, Color b) => Lab.Of(a).Difference(Lab.Of(b));

        /// <summary>WCAG contrast between two colours, 1 to 21; for tests.</summary>
        internal static double Contrast(Color a, Color b)
        {
            // Argument order doesn't matter. White (luminance 1) against black (0) gives 1.05 /
            // 0.05 = 21, the top of the scale.
            double x = Luminance(a), y = Luminance(b);
            return (Math.Max(x, y) + 0.05) / (Math.Min(x, y) + 0.05);
        }

        /// <summary>The colours Pool picks from; for tests.</summary>
        internal static IList<Color> Candidates => Pool().Select(x => x.Colour).ToList();

        /// <summary>
        /// Max-min choice: each candidate is scored by its distance to the nearest colour in use,
        /// and the highest score wins.
        /// </summary>
        static Color MostDifferent(List<Lab> used)
        {
            Candidate furthest = null;
            double best = double.MinValue;
            foreach (Candidate c in Pool())
            {
                // With nothing in use this stays MaxValue for every candidate, so the first in
                // Pool's order is returned.
                double nearest = double.MaxValue;
                foreach (Lab u in used)
                {
                    double d = c.Lab.Difference(u);
                    if (d < nearest)
                        nearest = d;
                }
                // Strictly greater keeps the earliest of equal scores, so ties go to the lowest
                // RGB value and the result repeats from run to run.
                if (nearest > best)
                {
                    best = nearest;
                    furthest = c;
                }
            }
            // Only reached when every grid point was filtered out and the pool is empty.
            return furthest != null ? furthest.Colour : Standard[0];
        }

        /// <summary>
        /// null gives an empty list rather than throwing; transparent (missing) colours are left
        /// out.
        /// </summary>
        static List<Lab> Labs(IEnumerable<Color> colours) => colours?
            .Where(c => !IsMissing(c))
            .Select(Lab.Of)
            .ToList() ?? new List<Lab>();

        static List<Candidate> Pool()
        {
            // One thread builds the pool and the rest wait, then all get the same cached list,
            // which nobody must change.
            lock (Gate)
            {
                if (candidates != null)
                    return candidates;

                List<Lab> avoided = KeepClearOf.Select(Lab.Of).ToList();
                Dictionary<uint, Candidate> byColour = new Dictionary<uint, Candidate>();
                // The grid is 22 lightnesses (0.55-0.76) by 11 chromas (0.10-0.30) by 90 hues,
                // 21780 points before filtering. Repeated += drifts in binary floating point, so
                // the bounds carry a tiny allowance to keep the last step.
                for (double l = 0.55; l <= 0.760000001; l += 0.01)
                    for (double chroma = 0.10; chroma <= 0.300000001; chroma += 0.02)
                        for (int hue = 0; hue < 360; hue += 4)
                        {
                            if (!FromOkLch(l, chroma, hue, out Color colour))
                                continue;
                            // Packs the three bytes into one key, e.g. (0x31, 0x86, 0xE9) gives
                            // 0x3186E9. Grid points that round to the same bytes are kept once,
                            // the first reached.
                            uint key = (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;
                            if (byColour.ContainsKey(key))
                                continue;
                            // The weaker of the two contrasts decides, so the colour has to show
                            // against both backgrounds.
                            if (Math.Min(Contrast(colour, DarkGraph), Contrast(colour, LightGraph)) < LeastContrast)
                                continue;
                            Lab lab = Lab.Of(colour);
                            // Chroma is measured again on the rounded colour, so only colours at
                            // most MostChroma after rounding pass, whatever grid chroma they
                            // started from.
                            if (lab.Chroma > MostChroma)
                                continue;
                            if (avoided.Any(k => lab.Difference(k) < KeepAway))
                                continue;
                            byColour[key] = new Candidate(colour, lab);
                        }

                // Sorting by the packed RGB key fixes the order, and so MostDifferent's
                // tie-breaks, independently of the grid walk and of dictionary order.
                candidates = byColour.OrderBy(x => x.Key).Select(x => x.Value).ToList();
                return candidates;
            }
        }

        // The two graph backgrounds a generated colour has to stand out against.
        internal static readonly Color DarkGraph = Rgb(0x45, 0x45, 0x45);
        internal static readonly Color LightGraph = Rgb(0xFF, 0xFF, 0xFF);

        /// <summary>
        /// The eight colours new axes are given first, in this order.
        /// </summary>
        public static readonly IList<Color> Standard = Array.AsReadOnly(new[]
        {
            Rgb(0x31, 0x86, 0xE9), // blue
            Rgb(0xF1, 0x84, 0x0B), // orange
            Rgb(0xDD, 0x4F, 0x98), // pink
            Rgb(0x5B, 0xBF, 0xE8), // sky
            Rgb(0xA9, 0x68, 0x41), // brown
            Rgb(0x98, 0x50, 0xD5), // violet
            Rgb(0xD2, 0xA3, 0xE1), // lilac
            Rgb(0x1B, 0x93, 0x88), // teal
        });

        /// <summary>
        /// The colours' own names, in the same order as Standard.
        /// </summary>
        public static readonly IList<string> StandardNames = Array.AsReadOnly(new[]
        {
            "Blue",
            "Orange",
            "Pink",
            "Sky",
            "Brown",
            "Violet",
            "Lilac",
            "Teal",
        });

        /// <summary>Colours a generated colour keeps at least KeepAway from.</summary>
        internal static readonly IList<Color> KeepClearOf = Array.AsReadOnly(new[]
        {
            Rgb(0x59, 0xA2, 0x59),
            Rgb(0x5F, 0xA8, 0x5F),
            Rgb(0x35, 0x7E, 0x38),
            Rgb(0xEF, 0x53, 0x50),
            Rgb(0xFF, 0x00, 0x00),
            Rgb(0xE5, 0x39, 0x35),
            Rgb(0xD3, 0x2F, 0x2F),
        });

        /// <summary>
        /// Keeps each colour's OkLab value with it so MostDifferent doesn't convert again on every
        /// comparison.
        /// </summary>
        sealed class Candidate
        {
            public Candidate(Color colour, Lab lab)
            {
                Colour = colour;
                Lab = lab;
            }

            public Color Colour { get; private set; }

            public Lab Lab { get; private set; }
        }

        /// <summary>
        /// A colour in OkLab.
        /// </summary>
        private struct Lab
        {
            private readonly double l, a, b;

            private Lab(double l, double a, double b)
            {
                this.l = l;
                this.a = a;
                this.b = b;
            }

            /// <summary>Chroma - distance from the grey line.</summary>
            public double Chroma => Math.Sqrt(a * a + b * b);

            /// <summary>
            /// sRGB bytes to linear light, to cube-rooted cone responses, to OkLab. White comes out
            /// with L near 1 and black with 0, which is what makes Difference's black against white
            /// about 100.
            /// </summary>
            public static Lab Of(Color c)
            {
                double r = Linear(c.R), g = Linear(c.G), b = Linear(c.B);
                double longCone = Math.Pow(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b, 1.0 / 3.0);
                double mediumCone = Math.Pow(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b, 1.0 / 3.0);
                double shortCone = Math.Pow(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b, 1.0 / 3.0);
                return new Lab(
                    0.2104542553 * longCone + 0.7936177850 * mediumCone - 0.0040720468 * shortCone,
                    1.9779984951 * longCone - 2.4285922050 * mediumCone + 0.4505937099 * shortCone,
                    0.0259040371 * longCone + 0.7827717662 * mediumCone - 0.8086757660 * shortCone);
            }

            /// <summary>Euclidean distance scaled by 100, so black against white is 100.</summary>
            public double Difference(Lab o)
            {
                double dl = l - o.l, da = a - o.a, db = b - o.b;
                // On this scale SameColour 3 is 0.03 and KeepAway 15 is 0.15 in plain OkLab units.
                return 100.0 * Math.Sqrt(dl * dl + da * da + db * db);
            }
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(AxisColours));
        private static readonly object Gate = new object();

        /// <summary>
        /// WCAG relative luminance from linearised channels: 0 for black, 1 for white.
        /// </summary>
        static double Luminance(Color c) => 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

        /// <summary>One OkLCH point to an sRGB Color; false when it lies outside the sRGB gamut.</summary>
        private static bool FromOkLch(double l, double chroma, double hueDegrees, out Color colour)
        {
            // Callers must ignore colour whenever this returns false.
            colour = default(Color);
            double a = chroma * Math.Cos(hueDegrees * (Math.PI / 180));
            double b = chroma * Math.Sin(hueDegrees * (Math.PI / 180));
            double l_ = l + 0.3963377774 * a + 0.2158037573 * b;
            double m_ = l - 0.1055613458 * a - 0.0638541728 * b;
            double s_ = l - 0.0894841775 * a - 1.2914855480 * b;
            double cubedL = Math.Pow(l_, 3), cubedM = Math.Pow(m_, 3), cubedS = Math.Pow(s_, 3);
            double[] linear =
            {
                +4.0767416621 * cubedL - 3.3077115913 * cubedM + 0.2309699292 * cubedS,
                -1.2684380046 * cubedL + 2.6097574011 * cubedM - 0.3413193965 * cubedS,
                -0.0041960863 * cubedL - 0.7034186147 * cubedM + 1.7076147010 * cubedS,
            };
            byte[] srgb = new byte[3];
            for (int i = 0; i < 3; i++)
            {
                double x = linear[i];
                // A 0.0001 allowance in linear light lets points on the gamut's edge through;
                // they're clamped just below.
                if (x < -0.0001 || x > 1.0001)
                    return false;
                x = Math.Min(1.0, Math.Max(0.0, x));
                // sRGB encoding, the inverse of Linear.
                x = x <= 0.0031308 ? 12.92 * x : 1.055 * Math.Pow(x, 1.0 / 2.4) - 0.055;
                // Round to even: 127.5 becomes 128 and 128.5 stays 128.
                srgb[i] = (byte)Math.Round(x * 255, MidpointRounding.ToEven);
            }
            colour = Color.FromRgb(srgb[0], srgb[1], srgb[2]);
            return true;
        }

        static double Linear(byte channel)
        {
            double c = channel / 255.0;
            // sRGB decoding to linear light: 0 gives 0 and 255 gives 1.
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);
    }
}
