// Stand-in for LightningChart (LightningChartLib.WPF.Charting, Arction's chart renderer); not the real library.
// Written from how Contours calls it: the points, sizes and range records the chart's members take and give.
// The library's value types (SeriesPoint, SeriesPoint3D, PointDouble3D ...) are structs here too; the ones the code
// changes in place through a property (camera target, mesh position, marker offset, annotation anchor) are classes.
using System;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;

namespace LightningChartLib.WPF.Charting
{
    /// <summary>A point of an XY point-line series.</summary>
    public struct SeriesPoint
    {
        public double X;
        public double Y;
        public Color PointColor;

        public SeriesPoint(double x, double y)
        {
            X = x;
            Y = y;
            PointColor = Colors.White;
        }
    }

    /// <summary>A point of a 3D point-line series, with its own colour.</summary>
    public struct SeriesPoint3D
    {
        public double X;
        public double Y;
        public double Z;
        internal Color Color;

        public SeriesPoint3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            Color = Colors.White;
        }

        public SeriesPoint3D(double x, double y, double z, Color color)
        {
            X = x;
            Y = y;
            Z = z;
            Color = color;
        }
    }

    /// <summary>A series value in single precision, as the 3D conversions take it.</summary>
    public struct SeriesPointCompact3D
    {
        public float X;
        public float Y;
        public float Z;

        public SeriesPointCompact3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>A point of the 3D view's world space.</summary>
    public struct PointDouble3D
    {
        public double X;
        public double Y;
        public double Z;

        internal PointDouble3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>A mesh vertex or normal.</summary>
    public struct PointFloat3D
    {
        internal float X;
        internal float Y;
        internal float Z;

        public PointFloat3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>A point on the screen, in pixels.</summary>
    public struct PointInt
    {
        public int X;
        public int Y;

        internal PointInt(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A 3D point or angle triple that its owner follows when it changes.</summary>
    public class PointDoubleXYZ
    {
        private double x;
        private double y;
        private double z;

        public PointDoubleXYZ(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X
        {
            get { return x; }
            set { Set(value, y, z); }
        }

        public double Y
        {
            get { return y; }
            set { Set(x, value, z); }
        }

        public double Z
        {
            get { return z; }
            set { Set(x, y, value); }
        }

        public void SetValues(double x, double y, double z)
        {
            Set(x, y, z);
        }

        /// <summary>Called after a value changed; set by the object that owns the point.</summary>
        internal Action Changed { get; set; }

        private void Set(double newX, double newY, double newZ)
        {
            if (newX == x && newY == y && newZ == z)
            {
                return;
            }
            x = newX;
            y = newY;
            z = newZ;
            Changed?.Invoke();
        }
    }

    /// <summary>A 2D point of doubles (annotation anchors and targets).</summary>
    public class PointDoubleXY
    {
        internal PointDoubleXY()
        {
        }

        internal PointDoubleXY(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }

        public double Y { get; set; }

        public void SetValues(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    /// <summary>A pixel offset that is changed in place (marker offsets).</summary>
    public class PointIntXY
    {
        public int X { get; set; }

        public int Y { get; set; }
    }

    /// <summary>A width and height (3D rectangles).</summary>
    public class SizeDoubleXY
    {
        public SizeDoubleXY(double width, double height)
        {
            Width = width;
            Height = height;
        }

        internal double Width { get; private set; }

        internal double Height { get; private set; }
    }

    /// <summary>One axis's part in a zoom or pan about to happen.</summary>
    public class RangeChangeInfo
    {
        internal RangeChangeInfo(AxisBase axis, double newMin, double newMax)
        {
            Axis = axis;
            NewMin = newMin;
            NewMax = newMax;
        }

        public AxisBase Axis { get; private set; }

        public double NewMin { get; private set; }

        public double NewMax { get; private set; }
    }
}
