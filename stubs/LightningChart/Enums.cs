// Stand-in for LightningChart (LightningChartLib.WPF.Charting, Arction's chart renderer); not the real library.
// Written from how Contours calls it: the enumerations of the chart's root namespace, with the members the code
// names (and, where the chart needs a starting value the code never names, that one too).
namespace LightningChartLib.WPF.Charting
{
    /// <summary>
    /// Enumerations for the chart's root namespace, each holding only the members listed here; a
    /// field or property of one of these types that is never set takes its first member, whose
    /// value is zero.
    /// </summary>
    public enum ActiveView
    {
        ViewXY,
        View3D
    }

    public enum AlignmentHorizontal
    {
        Left,
        Center,
        Right
    }

    public enum AlignmentVertical
    {
        Top,
        Center,
        Bottom
    }

    public enum Axis3DBinding
    {
        Primary
    }

    public enum AxisValueType
    {
        Number,
        Time,
        DateTime
    }

    public enum CoordinateSystem
    {
        AxisValues,
        RelativeCoordinatesToTarget
    }

    public enum Cull
    {
        None,
        Back
    }

    public enum CursorStyle
    {
        VerticalNoTracking,
        PointTracking
    }

    public enum DoubleClickAction3D
    {
        None,
        SetCameraDefaults
    }

    public enum GradientFill
    {
        Solid,
        Linear
    }

    public enum GradientFillPoint
    {
        Solid,
        Linear
    }

    public enum Highlight
    {
        None,
        Simple
    }

    public enum InvalidateSeries
    {
        Range
    }

    public enum LimitYToSegment
    {
        None,
        BelowInSameXScale
    }

    public enum LineAntialias
    {
        None,
        Normal
    }

    public enum LineOptimization
    {
        Normal,
        Hairline
    }

    public enum LineSeriesSolveStatus
    {
        Ok,
        NoPointsFound,
        OutOfXRange
    }

    public enum OrientationModes
    {
        XYZ_Mixed,
        ZXY_Extrinsic
    }

    public enum PaletteType
    {
        Uniform,
        Gradient
    }

    public enum PointColoringTarget
    {
        Off,
        Color1
    }

    public enum PointShape3D
    {
        Sphere,
        Cube,
        Torus
    }

    public enum PredefinedCamera
    {
        XYZ,
        XY,
        XZ,
        YZ,
        Front,
        Back,
        Left,
        Right,
        Top,
        Bottom
    }

    public enum ProjectionType
    {
        Orthographic,
        Perspective
    }

    public enum RectFillStyle
    {
        None,
        ColorOnly
    }

    public enum RightToLeftZoomActionXY
    {
        ZoomOut,
        RevertAxisRanges
    }

    public enum SampleFormat
    {
        SingleFloat,
        DoubleFloat
    }

    public enum SeriesMarkerPointShape
    {
        Circle,
        Cross
    }

    public enum Shape
    {
        Circle,
        Cross,
        RotatedSquare
    }

    public enum ShapeType
    {
        Point2D,
        Point3D
    }

    public enum UserInteractiveDeviceButtonAction3D
    {
        None,
        Rotate
    }

    public enum ViewAspectRatio
    {
        Off,
        Manual
    }

    public enum XAxisScrollMode
    {
        None,
        Scrolling
    }

    public enum YAxesLayout
    {
        Layered,
        Segmented
    }

    public enum YAxisAutoPlacement
    {
        Off,
        LeftThenRight
    }
}
