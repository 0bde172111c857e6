// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Views.ViewXY, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the line cursor, constant lines and bands of the 2D view.
// The cursor raises PositionChanged and a constant line ValueChanged whenever their value changes, from code or
// otherwise; the mouse events (dragging, pressing) come from user interaction, which the stand-in, drawing
// nothing, does not have.
using System;
using System.Windows.Input;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.SeriesXY;

namespace LightningChartLib.WPF.Charting.Views.ViewXY
{
    public class PositionChangedEventArgs : EventArgs
    {
        internal PositionChangedEventArgs(LineSeriesCursor cursor, double newValue)
        {
            Cursor = cursor;
            NewValue = newValue;
        }

        public LineSeriesCursor Cursor { get; private set; }

        public double NewValue { get; private set; }

        public bool CancelRendering { get; set; }
    }

    public class ValueChangedEventArgs : EventArgs
    {
        internal ValueChangedEventArgs(double newValue)
        {
            NewValue = newValue;
        }

        public double NewValue { get; private set; }

        public bool CancelRendering { get; set; }
    }

    /// <summary>A vertical cursor line along an X axis.</summary>
    public class LineSeriesCursor
    {
        public delegate void PositionChangedEventHandler(object sender, PositionChangedEventArgs e);

        private double valueAtXAxis;

        public LineSeriesCursor(ViewXY owner, AxisX xAxis)
        {
            OwnerView = owner;
            XAxis = xAxis;
        }

        /// <summary>Raised whenever ValueAtXAxis changes.</summary>
        public event PositionChangedEventHandler PositionChanged;

#pragma warning disable CS0067 // raised by the user's dragging and pressing, which the stand-in has none of
        public event MouseEventHandler DraggedByUser;

        public event MouseEventHandler MouseDown;
#pragma warning restore CS0067

        internal ViewXY OwnerView { get; private set; }

        internal AxisX XAxis { get; private set; }

        public double ValueAtXAxis
        {
            get { return valueAtXAxis; }
            set
            {
                if (value == valueAtXAxis || double.IsNaN(value))
                {
                    return;
                }
                valueAtXAxis = value;
                PositionChanged?.Invoke(this, new PositionChangedEventArgs(this, value));
                // The chart is invalidated even when a PositionChanged handler set
                // CancelRendering, since this stub never reads that flag; in LightningChart,
                // setting it to true skips the redraw that the change would cause.
                OwnerView?.Chart?.Invalidate();
            }
        }

        public bool SnapToPoints { get; set; } = true;

        public bool Visible { get; set; } = true;

        public CursorStyle Style { get; set; } = CursorStyle.PointTracking;

        public LineStyle LineStyle { get; } = new LineStyle(Colors.Red, 1);

        public PointShapeStyle TrackPoint { get; } = new PointShapeStyle();
    }

    /// <summary>A horizontal line at a value of a Y axis.</summary>
    public class ConstantLine : IDisposable
    {
        public delegate void ValueChangedEventHandler(object sender, ValueChangedEventArgs e);

        private double value;

        public ConstantLine(ViewXY owner, AxisX xAxis, AxisY yAxis)
        {
            OwnerView = owner;
            XAxis = xAxis;
            int index = owner == null ? -1 : owner.YAxes.IndexOf(yAxis);
            AssignYAxisIndex = index < 0 ? 0 : index;
        }

        /// <summary>Raised whenever Value changes.</summary>
        public event ValueChangedEventHandler ValueChanged;

#pragma warning disable CS0067 // raised by the user's pressing, which the stand-in has none of
        public event MouseEventHandler MouseDown;

        public event MouseEventHandler MouseUp;
#pragma warning restore CS0067

        internal ViewXY OwnerView { get; private set; }

        internal AxisX XAxis { get; private set; }

        public double Value
        {
            get { return value; }
            set
            {
                if (value == this.value || double.IsNaN(value))
                {
                    return;
                }
                this.value = value;
                ValueChanged?.Invoke(this, new ValueChangedEventArgs(value));
                // As with the cursor, CancelRendering set by a ValueChanged handler is ignored
                // here, and the chart is invalidated anyway.
                OwnerView?.Chart?.Invalidate();
            }
        }

        public int AssignYAxisIndex { get; set; }

        public SeriesTitle Title { get; } = new SeriesTitle();

        public LineStyle LineStyle { get; } = new LineStyle(Colors.Red, 1);

        public bool Visible { get; set; } = true;

        public bool AllowUserInteraction { get; set; } = true;

        public bool IncludeInAutoFit { get; set; } = true;

        public bool LimitYToStackSegment { get; set; }

        public bool ShowInLegendBox { get; set; } = true;

        public object Tag { get; set; }

        public void Dispose()
        {
            ValueChanged = null;
            OwnerView = null;
        }
    }

    /// <summary>A vertical band between two values of an X axis.</summary>
    public class Band
    {
        public Band(ViewXY owner, AxisX xAxis, AxisY yAxis)
        {
            OwnerView = owner;
            XAxis = xAxis;
        }

        internal ViewXY OwnerView { get; private set; }

        internal AxisX XAxis { get; private set; }

        public double ValueBegin { get; set; }

        public double ValueEnd { get; set; }

        public bool AllowUserInteraction { get; set; } = true;

        public Color BorderColor { get; set; } = Colors.White;

        public double BorderWidth { get; set; } = 1;

        public Fill Fill { get; } = new Fill(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF), GradientFill.Solid);
    }
}
