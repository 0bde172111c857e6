// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Axes, Arction's chart renderer); not the real library.
// Written from how Contours calls it: the axes of the 2D and 3D views. An axis keeps its range and raises
// RangeChanged whenever the range is changed, from code or otherwise. The 2D axes map values to coordinates
// over the graph area the view lays out (see ViewXY); the colours start at the library's factory defaults,
// which ChartPalette.LightningChart (Updates.cs) names so that theme swaps recognise them.
using System;
using System.Windows;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting.Axes
{
    public delegate void RangeChangedEventHandler(object sender, RangeChangedEventArgs e);

    public class RangeChangedEventArgs : EventArgs
    {
        internal RangeChangedEventArgs(AxisBase axis, double newMin, double newMax)
        {
            Axis = axis;
            NewMin = newMin;
            NewMax = newMax;
        }

        internal AxisBase Axis { get; private set; }

        public double NewMin { get; private set; }

        public double NewMax { get; private set; }
    }

    public class AxisTitle
    {
        public string Text { get; set; } = string.Empty;

        public bool Visible { get; set; } = true;

        public Color Color { get; set; } = Color.FromRgb(0xFF, 0xA5, 0x00);
    }

    public class AxisTickStyle
    {
        internal AxisTickStyle(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public class GridOptions
    {
        internal GridOptions(Color color, bool visible)
        {
            Color = color;
            Visible = visible;
        }

        public Color Color { get; set; }

        public bool Visible { get; set; }
    }

    /// <summary>The small marks at the ends of an axis.</summary>
    public class ScaleNibs
    {
        internal ScaleNibs(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public abstract class AxisBase : IDisposable
    {
        private double minimum;
        private double maximum;

        internal AxisBase(double minimum, double maximum, Color axisColor, Color nibsColor)
        {
            this.minimum = minimum;
            this.maximum = maximum;
            AxisColor = axisColor;
            ScaleNibs = new ScaleNibs(nibsColor);
        }

        /// <summary>Raised whenever the range changes, whoever changes it.</summary>
        public event RangeChangedEventHandler RangeChanged;

        public double Minimum
        {
            get { return minimum; }
            set { SetRange(value, maximum); }
        }

        public double Maximum
        {
            get { return maximum; }
            set { SetRange(minimum, value); }
        }

        public bool Reversed { get; set; }

        public bool Visible { get; set; } = true;

        public bool AllowUserInteraction { get; set; } = true;

        public Color AxisColor { get; set; }

        public Color LabelsColor { get; set; } = Colors.White;

        public AxisTitle Title { get; } = new AxisTitle();

        public AxisTickStyle MajorDivTickStyle { get; } = new AxisTickStyle(Color.FromArgb(0xC8, 0xFF, 0xFF, 0xFF));

        public AxisTickStyle MinorDivTickStyle { get; } = new AxisTickStyle(Color.FromArgb(0x64, 0xFF, 0xFF, 0xFF));

        public GridOptions MajorGrid { get; } = new GridOptions(Color.FromArgb(0x3F, 0xFF, 0xFF, 0xFF), true);

        public GridOptions MinorGrid { get; } = new GridOptions(Color.FromArgb(0x19, 0xFF, 0xFF, 0xFF), false);

        public ScaleNibs ScaleNibs { get; private set; }

        /// <summary>Sets both ends of the range at once; RangeChanged is raised once if it changed.</summary>
        /// <returns>Whether the range changed.</returns>
        public bool SetRange(double minimum, double maximum)
        {
            if (double.IsNaN(minimum) || double.IsNaN(maximum))
            {
                return false;
            }
            if (minimum == this.minimum && maximum == this.maximum)
            {
                return false;
            }
            this.minimum = minimum;
            this.maximum = maximum;
            RangeChanged?.Invoke(this, new RangeChangedEventArgs(this, minimum, maximum));
            Chart?.Invalidate();
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                RangeChanged = null;
            }
        }

        /// <summary>The chart the axis draws on, if it is on one.</summary>
        internal abstract LightningChart Chart { get; }
    }

    /// <summary>The 2D axes: the value-to-coordinate conversions and the range the axis reverts to.</summary>
    public abstract class AxisXYBase : AxisBase
    {
        internal AxisXYBase(ViewXY owner, Color axisColor)
            : base(0, 10, axisColor, Color.FromRgb(0xFF, 0x8C, 0x00))
        {
            OwnerView = owner;
        }

        /// <summary>The view the axis belongs to; null once it is disposed.</summary>
        public ViewXY OwnerView { get; private set; }

        public AxisValueType ValueType { get; set; } = AxisValueType.Number;

        public bool ZoomingEnabled { get; set; } = true;

        public bool RangeRevertEnabled { get; set; } = true;

        public double RangeRevertMinimum { get; set; }

        public double RangeRevertMaximum { get; set; }

        /// <summary>The coordinate of a value, in pixels from the chart's top left.</summary>
        public float ValueToCoord(double value)
        {
            return ValueToCoord(value, false);
        }

        /// <summary>The coordinate of a value from the chart's top left: in device-independent units when
        /// <paramref name="useDip"/>, else in pixels.</summary>
        public float ValueToCoord(double value, bool useDip)
        {
            double from, to;
            Span(useDip, out from, out to);
            double range = Maximum - Minimum;
            if (range == 0 || double.IsNaN(range))
            {
                return (float)from;
            }
            double fraction = (value - Minimum) / range;
            return (float)(from + fraction * (to - from));
        }

        /// <summary>The value at a coordinate in pixels from the chart's top left.</summary>
        /// <returns>False when the axis has no range to convert with.</returns>
        public bool CoordToValue(float coord, out double value)
        {
            double from, to;
            Span(false, out from, out to);
            if (to == from || OwnerView == null)
            {
                value = Minimum;
                return false;
            }
            value = Minimum + (coord - from) / (to - from) * (Maximum - Minimum);
            return true;
        }

        /// <summary>Where the axis's Minimum and Maximum lie on the screen along its direction.</summary>
        internal abstract void Span(bool useDip, out double atMinimum, out double atMaximum);

        internal override LightningChart Chart
        {
            get { return OwnerView == null ? null : OwnerView.Chart; }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                OwnerView = null;
            }
        }
    }

    public class AxisX : AxisXYBase
    {
        public AxisX(ViewXY owner)
            : base(owner, Color.FromRgb(0xA0, 0x52, 0x2D))
        {
        }

        public XAxisScrollMode ScrollMode { get; set; } = XAxisScrollMode.None;

        public double ScrollPosition { get; set; }

        internal override void Span(bool useDip, out double atMinimum, out double atMaximum)
        {
            Rect area = OwnerView == null ? new Rect(0, 0, 1, 1) : OwnerView.GraphArea(useDip);
            atMinimum = Reversed ? area.Right : area.Left;
            atMaximum = Reversed ? area.Left : area.Right;
        }
    }

    public class AxisY : AxisXYBase
    {
        public AxisY(ViewXY owner)
            : base(owner, Color.FromRgb(0xFF, 0x8C, 0x00))
        {
        }

        /// <summary>The stack segment the axis is drawn in, when the view lays its axes out in segments.</summary>
        public int SegmentIndex { get; set; }

        internal override void Span(bool useDip, out double atMinimum, out double atMaximum)
        {
            double top, bottom;
            if (OwnerView == null)
            {
                top = 0;
                bottom = 1;
            }
            else
            {
                OwnerView.SpanOf(this, useDip, out top, out bottom);
            }
            atMinimum = Reversed ? top : bottom;
            atMaximum = Reversed ? bottom : top;
        }
    }

    /// <summary>The axes of the 3D view; their ranges map series values onto the view's box (see View3D).</summary>
    public abstract class Axis3DBase : AxisBase
    {
        private readonly Views.View3D.View3D owner;

        internal Axis3DBase(Views.View3D.View3D owner)
            : base(0, 100, Color.FromRgb(0xFF, 0x8C, 0x00), Color.FromRgb(0xA0, 0x52, 0x2D))
        {
            this.owner = owner;
        }

        internal override LightningChart Chart
        {
            get { return owner.Chart; }
        }

        /// <summary>A value of this axis in the world space of the 3D view, across a box side of the given length.</summary>
        internal double ToWorld(double value, double side)
        {
            double range = Maximum - Minimum;
            double fraction = range == 0 || double.IsNaN(range) ? 0.5 : (value - Minimum) / range;
            if (Reversed)
            {
                fraction = 1 - fraction;
            }
            return (fraction - 0.5) * side;
        }
    }

    public class AxisX3D : Axis3DBase
    {
        internal AxisX3D(Views.View3D.View3D owner)
            : base(owner)
        {
        }
    }

    public class AxisY3D : Axis3DBase
    {
        internal AxisY3D(Views.View3D.View3D owner)
            : base(owner)
        {
        }
    }

    public class AxisZ3D : Axis3DBase
    {
        internal AxisZ3D(Views.View3D.View3D owner)
            : base(owner)
        {
        }
    }
}
