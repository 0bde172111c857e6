// Stand-in for LightningChart (LightningChartLib.WPF.Charting.EventMarkers, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the markers of the 2D view, on a series or on the chart. A series
// marker raises PositionChanged whenever its X or Y value changes, from code or otherwise (the code unhooks the
// handler where it moves a marker quietly). The mouse events come from user interaction, which the stand-in,
// drawing nothing, does not have.
using System;
using System.Windows.Input;
using LightningChartLib.WPF.Charting.Markers;
using LightningChartLib.WPF.Charting.SeriesXY;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting.EventMarkers
{
    public enum SeriesEventMarkerHorizontalPosition
    {
        AtXValue,
        Left,
        SnapToPoints
    }

    public enum SeriesEventMarkerVerticalPosition
    {
        AtYValue,
        Top,
        TrackSeries
    }

    public abstract class EventMarkerBase : IDisposable
    {
        private double xValue;

        internal EventMarkerBase()
        {
        }

#pragma warning disable CS0067 // raised by the user's pointing and pressing, which the stand-in has none of
        public event MouseEventHandler MouseClick;

        public event MouseEventHandler MouseDown;

        public event MouseEventHandler MouseOverOn;

        public event MouseEventHandler MouseOverOff;
#pragma warning restore CS0067

        public double XValue
        {
            get { return xValue; }
            set
            {
                if (value == xValue || double.IsNaN(value))
                {
                    return;
                }
                xValue = value;
                Moved();
            }
        }

        public bool Visible { get; set; } = true;

        public bool AllowUserInteraction { get; set; } = true;

        public MarkerLabel Label { get; } = new MarkerLabel();

        public MarkerSymbol Symbol { get; } = new MarkerSymbol();

        /// <summary>How far the marker is drawn from its position, in pixels.</summary>
        public PointIntXY Offset { get; } = new PointIntXY();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>Lets go of what the marker holds; the series markers drop their handlers.</summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>The marker's position changed.</summary>
        internal virtual void Moved()
        {
        }
    }

    public class PositionChangedSeriesEventMarkerEventArgs : EventArgs
    {
        internal PositionChangedSeriesEventMarkerEventArgs(SeriesEventMarker marker, double x, double y)
        {
            Marker = marker;
            X = x;
            Y = y;
        }

        public SeriesEventMarker Marker { get; private set; }

        internal double X { get; private set; }

        public double Y { get; private set; }

        public bool CancelRendering { get; set; }
    }

    /// <summary>A marker carried by a series, at an X and Y value.</summary>
    public class SeriesEventMarker : EventMarkerBase
    {
        private double yValue;

        public SeriesEventMarker(SeriesBaseXY owner)
        {
            Owner = owner;
        }

        /// <summary>Raised whenever XValue or YValue changes.</summary>
        public event EventHandler<PositionChangedSeriesEventMarkerEventArgs> PositionChanged;

        internal SeriesBaseXY Owner { get; private set; }

        public double YValue
        {
            get { return yValue; }
            set
            {
                if (value == yValue || double.IsNaN(value))
                {
                    return;
                }
                yValue = value;
                Moved();
            }
        }

        public bool ClipInsideGraph { get; set; } = true;

        public SeriesEventMarkerHorizontalPosition HorizontalPosition { get; set; } = SeriesEventMarkerHorizontalPosition.AtXValue;

        public SeriesEventMarkerVerticalPosition VerticalPosition { get; set; } = SeriesEventMarkerVerticalPosition.AtYValue;

        internal override void Moved()
        {
            // A handler's CancelRendering is not read here, so the owner is invalidated anyway;
            // the library skips that redraw when it is set.
            PositionChanged?.Invoke(this, new PositionChangedSeriesEventMarkerEventArgs(this, XValue, YValue));
            Owner?.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PositionChanged = null;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>A marker of the chart, at an X value.</summary>
    public class ChartEventMarker : EventMarkerBase
    {
        public ChartEventMarker(ViewXY owner)
        {
            OwnerView = owner;
        }

        internal ViewXY OwnerView { get; private set; }

        internal override void Moved()
        {
            OwnerView?.Chart?.Invalidate();
        }
    }
}
