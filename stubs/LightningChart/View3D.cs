// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Views.View3D, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the 3D view, its camera, box, walls, axes, rectangles and options.
// Nothing is drawn, but the view works out where things would be, as the code measures and picks through it:
// series values map linearly from the 3D axes' ranges onto a box of the view's Dimensions centred on the world's
// origin (X right, Y up, Z away from the viewer at the front camera); the camera stands ViewDistance from its
// Target, turned by RotationY (about Y), RotationX (down from above) and RotationZ (about the line of sight), and
// projects in perspective with FieldOfViewAngle across the chart's height (or orthographically at that scale).
// Changing the camera raises CameraViewChanged, at once or at the end of the chart's open update.
using System;
using System.Collections.Generic;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Series3D;

namespace LightningChartLib.WPF.Charting.Views.View3D
{
    public delegate void CameraViewChangedHandler(Camera3D newCameraViewPoint, View3D view, LightningChart chart);

    public enum WallGridStripXY
    {
        None,
        Both
    }

    public enum WallGridStripXZ
    {
        None,
        Both
    }

    public enum WallGridStripYZ
    {
        None,
        Both
    }

    public class View3D
    {
        private const double NominalWidth = 1000;
        private const double NominalHeight = 600;

        private readonly Camera3D camera;

        internal View3D(LightningChart chart)
        {
            Chart = chart;
            XAxisPrimary3D = new AxisX3D(this);
            YAxisPrimary3D = new AxisY3D(this);
            ZAxisPrimary3D = new AxisZ3D(this);
            camera = new Camera3D(this);
        }

        /// <summary>Raised whenever the camera changes (at the end of the chart's open update, if one is open).</summary>
        public event CameraViewChangedHandler CameraViewChanged;

        /// <summary>The chart the view belongs to; null once the chart is disposed.</summary>
        internal LightningChart Chart { get; private set; }

        public Camera3D Camera
        {
            get { return camera; }
        }

        public Dimensions3D Dimensions { get; } = new Dimensions3D();

        public AxisX3D XAxisPrimary3D { get; private set; }

        public AxisY3D YAxisPrimary3D { get; private set; }

        public AxisZ3D ZAxisPrimary3D { get; private set; }

        public LegendBox3D LegendBox { get; } = new LegendBox3D();

        public ZoomPanOptions3D ZoomPanOptions { get; } = new ZoomPanOptions3D();

        public WallXY WallOnBack { get; } = new WallXY();

        public WallXY WallOnFront { get; } = new WallXY { Visible = false };

        public WallXZ WallOnBottom { get; } = new WallXZ();

        public WallXZ WallOnTop { get; } = new WallXZ { Visible = false };

        public WallYZ WallOnLeft { get; } = new WallYZ();

        public WallYZ WallOnRight { get; } = new WallYZ { Visible = false };

        public List<MeshModel> MeshModels { get; } = new List<MeshModel>();

        public List<PointLineSeries3D> PointLineSeries3D { get; } = new List<PointLineSeries3D>();

        public List<Rectangle3D> Rectangles { get; } = new List<Rectangle3D>();

        /// <summary>Where a value of the series lies in the view's world space.</summary>
        public PointDouble3D ConvertSeriesValueTo3DWorldCoord(PointLineSeries3D series, double x, double y, double z)
        {
            return new PointDouble3D(XAxisPrimary3D.ToWorld(x, Dimensions.Width),
                                     YAxisPrimary3D.ToWorld(y, Dimensions.Height),
                                     ZAxisPrimary3D.ToWorld(z, Dimensions.Depth));
        }

        /// <summary>Where values of the series would be drawn, in pixels from the chart's top left.</summary>
        public PointInt[] ConvertSeriesPointsToScreenCoords(PointLineSeries3D series, SeriesPointCompact3D[] points)
        {
            if (points == null)
            {
                return new PointInt[0];
            }
            double width, height;
            ScreenSize(out width, out height);
            PointInt[] screen = new PointInt[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                PointDouble3D world = ConvertSeriesValueTo3DWorldCoord(series, points[i].X, points[i].Y, points[i].Z);
                double sx, sy;
                camera.Project(world, width, height, out sx, out sy);
                screen[i] = new PointInt((int)Math.Round(sx), (int)Math.Round(sy));
            }
            return screen;
        }

        internal void Dispose()
        {
            CameraViewChanged = null;
            Chart = null;
        }

        internal void CameraChanged()
        {
            Chart?.CameraChanged();
        }

        internal void RaiseCameraViewChanged()
        {
            CameraViewChanged?.Invoke(camera, this, Chart);
        }

        private void ScreenSize(out double width, out double height)
        {
            width = Chart == null ? 0 : Chart.ActualWidth;
            height = Chart == null ? 0 : Chart.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                width = NominalWidth;
                height = NominalHeight;
            }
            double scale = Chart == null ? 1 : Chart.DpiScale;
            width *= scale;
            height *= scale;
        }
    }

    /// <summary>The camera of the 3D view.</summary>
    public class Camera3D
    {
        private double rotationX = 30;
        private double rotationY = -30;
        private double rotationZ;
        private double viewDistance = 250;
        private double minimumViewDistance = 1;
        private double fieldOfViewAngle = 45;
        private ProjectionType projection = ProjectionType.Perspective;
        private OrientationModes orientationMode = OrientationModes.XYZ_Mixed;

        internal Camera3D(View3D owner)
        {
            Owner = owner;
            Target = new PointDoubleXYZ(0, 0, 0) { Changed = Moved };
        }

        internal View3D Owner { get; private set; }

        /// <summary>Turn down from above, in degrees (90 looks straight down).</summary>
        public double RotationX
        {
            get { return rotationX; }
            set { Set(ref rotationX, value); }
        }

        /// <summary>Turn about the vertical, in degrees (90 looks along +X).</summary>
        public double RotationY
        {
            get { return rotationY; }
            set { Set(ref rotationY, value); }
        }

        /// <summary>Turn about the line of sight, in degrees.</summary>
        public double RotationZ
        {
            get { return rotationZ; }
            set { Set(ref rotationZ, value); }
        }

        /// <summary>How far the camera stands from its target, never nearer than MinimumViewDistance.</summary>
        public double ViewDistance
        {
            get { return viewDistance; }
            set { Set(ref viewDistance, Math.Max(minimumViewDistance, value)); }
        }

        public double MinimumViewDistance
        {
            get { return minimumViewDistance; }
            set
            {
                minimumViewDistance = value;
                if (viewDistance < value)
                {
                    ViewDistance = value;
                }
            }
        }

        /// <summary>The angle the view spans across the chart's height, in degrees.</summary>
        public double FieldOfViewAngle
        {
            get { return fieldOfViewAngle; }
            set { Set(ref fieldOfViewAngle, value); }
        }

        public ProjectionType Projection
        {
            get { return projection; }
            set
            {
                if (projection != value)
                {
                    projection = value;
                    Moved();
                }
            }
        }

        public OrientationModes OrientationMode
        {
            get { return orientationMode; }
            set
            {
                if (orientationMode != value)
                {
                    orientationMode = value;
                    Moved();
                }
            }
        }

        /// <summary>The point the camera looks at, in world space; changed in place.</summary>
        public PointDoubleXYZ Target { get; private set; }

        /// <summary>Whether the user's dragging is kept from turning about the horizontal; the stand-in only keeps it.</summary>
        internal bool HorizontalRotationLocked { get; private set; }

        /// <summary>Turns the camera to one of the library's standard views.</summary>
        public void SetPredefinedCamera(PredefinedCamera camera)
        {
            double x = 0, y = 0;
            switch (camera)
            {
                case PredefinedCamera.XYZ:
                    x = 30;
                    y = -30;
                    break;
                case PredefinedCamera.Back:
                    y = 180;
                    break;
                case PredefinedCamera.Left:
                    y = 90;
                    break;
                case PredefinedCamera.Right:
                case PredefinedCamera.YZ:
                    y = -90;
                    break;
                case PredefinedCamera.Top:
                case PredefinedCamera.XZ:
                    x = 90;
                    break;
                case PredefinedCamera.Bottom:
                    x = -90;
                    break;
            }
            bool changed = rotationX != x || rotationY != y || rotationZ != 0;
            rotationX = x;
            rotationY = y;
            rotationZ = 0;
            if (changed)
            {
                Moved();
            }
        }

        /// <summary>Where the camera stands, in world space.</summary>
        public PointDouble3D GetLocationAs3DWorldCoord()
        {
            double[] right, up, forward;
            Basis(out right, out up, out forward);
            return new PointDouble3D(Target.X - forward[0] * viewDistance,
                                     Target.Y - forward[1] * viewDistance,
                                     Target.Z - forward[2] * viewDistance);
        }

        public void LockPointerDeviceHorizRotationAxis()
        {
            HorizontalRotationLocked = true;
        }

        /// <summary>Where a world point would be drawn on a screen of the given size in pixels.</summary>
        internal void Project(PointDouble3D world, double width, double height, out double x, out double y)
        {
            double[] right, up, forward;
            Basis(out right, out up, out forward);
            PointDouble3D eye = GetLocationAs3DWorldCoord();
            double dx = world.X - eye.X, dy = world.Y - eye.Y, dz = world.Z - eye.Z;
            double across = dx * right[0] + dy * right[1] + dz * right[2];
            double high = dx * up[0] + dy * up[1] + dz * up[2];
            double ahead = dx * forward[0] + dy * forward[1] + dz * forward[2];
            double halfAngle = Math.Max(1e-3, Math.Min(179, fieldOfViewAngle)) * Math.PI / 360;
            double scale;
            if (projection == ProjectionType.Perspective)
            {
                scale = height / 2 / Math.Tan(halfAngle) / Math.Max(ahead, 1e-6);
            }
            else
            {
                scale = height / 2 / (Math.Tan(halfAngle) * Math.Max(viewDistance, 1e-6));
            }
            x = width / 2 + across * scale;
            y = height / 2 - high * scale;
        }

        // The camera's right, up and forward directions in world space: roll, then turn down, then turn about Y.
        private void Basis(out double[] right, out double[] up, out double[] forward)
        {
            double roll = rotationZ * Math.PI / 180;
            double pitch = rotationX * Math.PI / 180;
            double yaw = rotationY * Math.PI / 180;
            right = Turn(new[] { Math.Cos(roll), Math.Sin(roll), 0.0 }, pitch, yaw);
            up = Turn(new[] { -Math.Sin(roll), Math.Cos(roll), 0.0 }, pitch, yaw);
            forward = Turn(new[] { 0.0, 0.0, 1.0 }, pitch, yaw);
        }

        private static double[] Turn(double[] v, double pitch, double yaw)
        {
            double y = v[1] * Math.Cos(pitch) - v[2] * Math.Sin(pitch);
            double z = v[1] * Math.Sin(pitch) + v[2] * Math.Cos(pitch);
            double x = v[0];
            return new[] { x * Math.Cos(yaw) + z * Math.Sin(yaw), y, -x * Math.Sin(yaw) + z * Math.Cos(yaw) };
        }

        private void Set(ref double field, double value)
        {
            if (field == value || double.IsNaN(value))
            {
                return;
            }
            field = value;
            Moved();
        }

        private void Moved()
        {
            Owner?.CameraChanged();
        }
    }

    /// <summary>The size of the view's box in world units.</summary>
    public class Dimensions3D
    {
        public double Width { get; set; } = 100;

        public double Height { get; set; } = 100;

        public double Depth { get; set; } = 100;
    }

    public class LegendBox3D
    {
        public bool Visible { get; set; } = true;
    }

    public class ZoomPanOptions3D
    {
        public bool AutoFit { get; set; } = true;

        public bool AllowWheelZoom { get; set; } = true;

        public UserInteractiveDeviceButtonAction3D DevicePrimaryButtonAction { get; set; } = UserInteractiveDeviceButtonAction3D.Rotate;

        public DoubleClickAction3D DevicePrimaryButtonDoubleClickAction { get; set; } = DoubleClickAction3D.SetCameraDefaults;
    }

    public abstract class WallBase
    {
        public bool Visible { get; set; } = true;

        public Material3D Material { get; } = new Material3D();
    }

    public class WallXY : WallBase
    {
        public WallGridStripXY GridStrips { get; set; } = WallGridStripXY.Both;
    }

    public class WallXZ : WallBase
    {
        public WallGridStripXZ GridStrips { get; set; } = WallGridStripXZ.Both;
    }

    public class WallYZ : WallBase
    {
        public WallGridStripYZ GridStrips { get; set; } = WallGridStripYZ.Both;
    }

    public class Fill3D
    {
        public Material3D Material { get; } = new Material3D();
    }

    /// <summary>A flat rectangle in the 3D view.</summary>
    public class Rectangle3D : IDisposable
    {
        public Rectangle3D(View3D owner, Axis3DBinding xAxisBinding, Axis3DBinding yAxisBinding, Axis3DBinding zAxisBinding)
        {
            Owner = owner;
        }

        internal View3D Owner { get; private set; }

        public PointDoubleXYZ Center { get; set; } = new PointDoubleXYZ(0, 0, 0);

        /// <summary>Turns about X, Y and Z in degrees.</summary>
        public PointDoubleXYZ Rotation { get; set; } = new PointDoubleXYZ(0, 0, 0);

        public SizeDoubleXY Size { get; set; } = new SizeDoubleXY(10, 10);

        public Fill3D Fill { get; } = new Fill3D();

        public Highlight Highlight { get; set; } = Highlight.Simple;

        public bool AllowUserInteraction { get; set; } = true;

        public void Dispose()
        {
            Owner = null;
        }
    }
}
