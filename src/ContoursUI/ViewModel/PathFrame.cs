/*
 * Stateless layout helpers for a path chart: they pad data ranges, size a 3D box, map a camera
 * choice to a preset and plane, and compute a camera distance that fits that plane.
 */
using System;
using LightningChartLib.WPF.Charting;

namespace CyreNia.ViewModel
{
    public static class PathFrame
    {
        public const double Margin = 0.05;
        public const double MinimumDepth = 0.02;
        public const double ThreeDViewDistance = 180;

        /// <summary>
        /// Pads each side by Margin of the span: 0..10 gives -0.5..10.5. A near-zero span pads by
        /// at least 1, so 5..5 gives 4..6; NaN gives -1..1.
        /// </summary>
        public static void Range(double min, double max, out double from, out double to)
        {
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                from = -1; to = 1; return;
            }

            var span = max - min;

            if (span <= 1e-9)
            {
                var pad = Math.Max(1, Math.Abs(min) * Margin);
                from = min - pad; to = max + pad; return;
            }

            from = min - span * Margin;
            to = max + span * Margin;
        }

        public static void Dimensions(double spanX, double spanY, double spanZ, bool sameScale,
            out double width, out double height, out double depth)
        {
            // Without same scale the box is a 100 cube. With it, spans 10, 5 and 0 give width 100,
            // height 2 (floored by MinimumDepth) and depth 50; height follows Z, depth follows Y.
            if (!sameScale) { width = height = depth = 100; return; }

            var largest = Math.Max(spanX, Math.Max(spanY, spanZ));
            if (largest <= 0) largest = 1;

            width = Side(spanX, largest);
            height = Side(spanZ, largest);
            depth = Side(spanY, largest);
        }

        static double Side(double span, double largest)
        {
            return 100 * Math.Max(MinimumDepth, span / largest);
        }

        public static PredefinedCamera PresetFor(PathCamera camera)
        {
            switch (camera)
            {
                case PathCamera.Top: return PredefinedCamera.XZ;
                case PathCamera.Front: return PredefinedCamera.XY;
                case PathCamera.Side: return PredefinedCamera.YZ;
                default: return PredefinedCamera.XYZ;
            }
        }

        public static void PlaneFor(PathCamera camera, double width, double height, double depth,
            out double planeWidth, out double planeHeight)
        {
            switch (camera)
            {
                case PathCamera.Top: planeWidth = width; planeHeight = depth; break;
                case PathCamera.Side: planeWidth = depth; planeHeight = height; break;
                default: planeWidth = width; planeHeight = height; break;
            }
        }

        public static double FlatViewDistance(double planeWidth, double planeHeight, double aspect, double fovDegrees)
        {
            if (aspect <= 0 || double.IsNaN(aspect)) aspect = 1;

            // Because ThreeDViewDistance is 180, it serves here as the field-of-view bound and the
            // degrees-to-radians divisor.
            if (fovDegrees <= 0 || fovDegrees >= ThreeDViewDistance) fovDegrees = 45;

            var tan = 2 * Math.Tan(fovDegrees / 2 * Math.PI / ThreeDViewDistance);
            var vertical = Math.Max(planeHeight, planeWidth / aspect);
            // With a 100 by 100 plane, aspect 1 and 45 degrees, the distance is 1.35 * 100 /
            // 0.828, about 163, then clamped to 10..1000.
            var distance = 1.35 * vertical / tan;

            return Math.Max(10, Math.Min(1000, distance));
        }

        public static double SameScaleSpanY(double spanX, double spanY, double graphWidth, double graphHeight)
        {
            if (graphWidth <= 0 || graphHeight <= 0) return spanY;
            // Spans Y to at least the pixel ratio: spanX 10 on a 400 by 200 graph gives spanY at
            // least 5.
            return Math.Max(spanY, spanX * graphHeight / graphWidth);
        }
    }
}
