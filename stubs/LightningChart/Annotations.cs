// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Annotations, Arction's chart renderer); not the real
// library. Written from how Contours calls it: a text annotation of the 2D view, placed at axis values.
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting.Annotations
{
    public enum AnnotationStyle
    {
        Rectangle,
        Text
    }

    public enum AnnotationTargetCoordinates
    {
        ScreenCoordinates,
        AxisValues
    }

    public enum AnnotationXYSizing
    {
        Manual,
        Automatic
    }

    public class AnnotationTextStyle
    {
        public Color Color { get; set; } = Colors.Black;

        public WpfFont Font { get; set; } = new WpfFont("Segoe UI", 10, "10", false);
    }

    public class Shadow
    {
        public bool Visible { get; set; } = true;
    }

    public class AnnotationXY
    {
        public AnnotationXY(ViewXY owner, AxisX xAxis, AxisY yAxis)
        {
            OwnerView = owner;
            XAxis = xAxis;
            int index = owner == null || yAxis == null ? -1 : owner.YAxes.IndexOf(yAxis);
            AssignYAxisIndex = index < 0 ? 0 : index;
        }

        internal ViewXY OwnerView { get; private set; }

        internal AxisX XAxis { get; private set; }

        public string Text { get; set; } = string.Empty;

        public AnnotationStyle Style { get; set; } = AnnotationStyle.Rectangle;

        public AnnotationTextStyle TextStyle { get; } = new AnnotationTextStyle();

        public AnnotationTargetCoordinates TargetCoordinateSystem { get; set; } = AnnotationTargetCoordinates.ScreenCoordinates;

        public CoordinateSystem LocationCoordinateSystem { get; set; } = CoordinateSystem.RelativeCoordinatesToTarget;

        public AnnotationXYSizing Sizing { get; set; } = AnnotationXYSizing.Manual;

        public int AutoSizePadding { get; set; } = 5;

        public int AssignYAxisIndex { get; set; }

        public bool Visible { get; set; } = true;

        public bool AllowUserInteraction { get; set; } = true;

        public bool BorderVisible { get; set; } = true;

        public bool ClipInsideGraph { get; set; } = true;

        public Fill Fill { get; } = new Fill(Colors.White, Colors.White, GradientFill.Solid);

        public Shadow Shadow { get; } = new Shadow();

        /// <summary>Where the annotation's box hangs from its location, as fractions of its size.</summary>
        public PointDoubleXY Anchor { get; } = new PointDoubleXY(0.5, 0.5);

        /// <summary>The box's offset from the target, in pixels.</summary>
        public PointDoubleXY LocationRelativeOffset { get; } = new PointDoubleXY();

        /// <summary>The target, in the values of the annotation's X and Y axes.</summary>
        public PointDoubleXY TargetAxisValues { get; } = new PointDoubleXY();
    }
}
