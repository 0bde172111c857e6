using System;
using System.Windows.Media;

namespace CyreNia
{
    /// <summary>The colour ramps a path is drawn with.
    /// </summary>
    public static class PathColors
    {
        public const double FadeAmount = 0.7;

        public const double FadeAmount3D = 0.5;

        /// <summary>The time ramp for the current palette, light or dark.
        /// </summary>
        private static int[] TimeStops
        {
            // Read on every call, so a palette change shows in the next colours asked for.
            get { return ChartPalette.Current.IsLight ? LightTimeStops : DarkTimeStops; }
        }

        /// <summary>Pale blue to blue, for a dark palette.
        /// </summary>
        private static readonly int[] DarkTimeStops =
        {
            Argb(0xBF, 0xE3, 0xFF, 0xFF),
            Argb(0x1E, 0x5B, 0xD8, 0xFF)
        };

        /// <summary>Light blue to dark blue, for a light palette.
        /// </summary>
        private static readonly int[] LightTimeStops =
        {
            Argb(0x64, 0xB5, 0xF6, 0xFF),
            Argb(0x0D, 0x47, 0xA1, 0xFF)
        };

        /// <summary>Green through amber to red.
        /// </summary>
        private static readonly int[] SpeedStops =
        {
            Argb(0x3F, 0xB9, 0x50, 0xFF),
            Argb(0xE3, 0xB3, 0x41, 0xFF),
            Argb(0xF8, 0x51, 0x49, 0xFF)
        };

        // --- channel access ------------------------------------------------

        /// <summary>The chart's background, fully opaque.
        /// </summary>
        public static int Background
        {
            get
            {
                Color g = ChartPalette.Current.Graph;
                // Alpha is forced to 255 whatever the palette's graph colour carries.
                return Argb(g.R, g.G, g.B, 255);
            }
        }
        public static int Argb(byte r, byte g, byte b, byte a = 255)
        {
            // With an alpha of 128 or more the int is negative; only the bit pattern matters.
            return (a << 24) | (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Masked after the shift, because shifting a negative int right fills with ones.
        /// </summary>
        public static byte Alpha(int argb) { return (byte)((argb >> 24) & 0xFF); }
        public static byte Red(int argb) { return (byte)((argb >> 16) & 0xFF); }
        public static byte Green(int argb) { return (byte)((argb >> 8) & 0xFF); }
        public static byte Blue(int argb) { return (byte)(argb & 0xFF); }

        /// <summary>The colour with its alpha replaced.
        /// </summary>
        public static int WithAlpha(int argb, byte a)
        {
            return (argb & 0x00FFFFFF) | (a << 24);
        }

        /// <summary>Fades a colour towards another - 0 being all of it and 1 being
        /// all of the other - over red, green and blue, fully opaque.
        /// </summary>
        public static int Blend(int a, int b, double t)
        {
            // The ends return the colour itself made opaque; between them the alpha of both
            // colours is ignored.
            if (t <= 0) return WithAlpha(a, 255);
            if (t >= 1) return WithAlpha(b, 255);
            return Argb(
                Mix(Red(a), Red(b), t),
                Mix(Green(a), Green(b), t),
                Mix(Blue(a), Blue(b), t), 255);
        }

        /// <summary>The colour <paramref name="f"/> of the way along the ramp <paramref
        /// name="stops"/>. Past either end of it is that end's own colour. The alpha is
        /// interpolated along with the colour.
        /// </summary>
        public static int Ramp(int[] stops, double f)
        {
            if (stops == null || stops.Length == 0)
                throw new ArgumentException("A ramp needs a colour", "stops");
            // NaN reads as the first stop.
            if (stops.Length == 1 || double.IsNaN(f) || f <= 0)
                return stops[0];
            if (f >= 1) return stops[stops.Length - 1];

            // The stops are evenly spaced: with three stops, 0.75 lands halfway between the second
            // and third.
            double at = f * (stops.Length - 1);
            int low = Math.Min((int)at, stops.Length - 2);
            double blend = at - low;

            int a = stops[low], b = stops[low + 1];
            return Argb(
                Mix(Red(a), Red(b), blend),
                Mix(Green(a), Green(b), blend),
                Mix(Blue(a), Blue(b), blend),
                Mix(Alpha(a), Alpha(b), blend));
        }

        /// <summary>The ramp the time coordinate is drawn with, which depends on whether
        /// the palette is light.
        /// </summary>
        public static int TimeColour(double f)
        {
            return Ramp(TimeStops, f);
        }
        public static int SpeedColour(double f)
        {
            return Ramp(SpeedStops, f);
        }

        /// <summary>Every point of the path's colour, by how far along the motion it is or
        /// by its share of the fastest speed.
        ///
        /// <paramref name="fade"/> blends the colours towards the background, and
        /// <paramref name="windowStartMs"/> / <paramref name="windowEndMs"/> bound a window
        /// outside of which <paramref name="outsideFade"/> is used instead.
        /// </summary>
        public static int[] For(PathData path, PathColourBy by,
            double fade = 0d, double windowStartMs = double.NaN, double windowEndMs = double.NaN,
            double outsideFade = 0d)
        {
            if (path == null) return new int[0];

            // A window counts only when both ends are given and it fades more outside.
            bool windowed = !double.IsNaN(windowStartMs) && !double.IsNaN(windowEndMs) &&
                outsideFade > fade;
            int[] colours = new int[path.Count];
            for (int i = 0; i < path.Count; i++)
            {
                // Time is a share of the duration and speed a share of MaxSpeed; a zero duration
                // or a still path colours every point as the start of the ramp.
                int coloured = by == PathColourBy.Time
                    ? TimeColour(path.DurationMs > 0
                        ? (double)path.TimeMs[i] / path.DurationMs : 0d)
                    : SpeedColour(path.MaxSpeed > 0 ? path.Speed[i] / path.MaxSpeed : 0d);
                // The window bounds are inclusive, so a point exactly at either end gets fade.
                double amount = windowed && (path.TimeMs[i] < windowStartMs ||
                    path.TimeMs[i] > windowEndMs) ? outsideFade : fade;
                // A fade of 0 or less leaves the ramp colour as it is, alpha included.
                colours[i] = amount > 0 ? Blend(coloured, Background, amount) : coloured;
            }
            return colours;
        }

        /// <summary>Evenly spaced colours along a ramp, for a legend - <paramref name="steps"/>
        /// of them, and at least two.
        /// </summary>
        public static int[] Scale(PathColourBy by, int steps)
        {
            // At least two, so the divisor below is never zero and the colours run from exactly 0
            // to 1.
            int[] values = new int[Math.Max(2, steps)];
            for (int i = 0; i < values.Length; i++)
            {
                double f = i / (double)(values.Length - 1);
                values[i] = by == PathColourBy.Time ? TimeColour(f) : SpeedColour(f);
            }
            return values;
        }

        private static byte Mix(byte a, byte b, double t)
        {
            // With t between 0 and 1 the result lies between a and b, so it always fits a byte.
            return (byte)Math.Round(a + (b - a) * t);
        }
    }
}
