// Stand-in for LightningChart (LightningChartLib.WPF.Charting.SeriesXY, Arction's chart renderer); not the real
// library. Written from how Contours calls it: the series of the 2D view. Each holds the data the code gives it
// (samples at a fixed frequency, or points) and answers the questions the code asks of that data (extents, the
// sample nearest an X value). Nothing is drawn; the mouse-over events come from user interaction, which the
// stand-in does not have.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting.SeriesXY
{
    public class SeriesTitle
    {
        public string Text { get; set; } = string.Empty;

        public bool Visible { get; set; } = true;

        public Color Color { get; set; } = Colors.White;

        public bool AllowUserInteraction { get; set; } = true;

        public AlignmentHorizontal HorizontalAlign { get; set; } = AlignmentHorizontal.Right;

        public AlignmentVertical VerticalAlign { get; set; } = AlignmentVertical.Top;
    }

    /// <summary>What SolveYValueAtXValue found.</summary>
    public struct LineSeriesValueSolveResult
    {
        internal LineSeriesValueSolveResult(LineSeriesSolveStatus status, int nearestIndex)
        {
            SolveStatus = status;
            NearestDataPointIndex = nearestIndex;
        }

        public LineSeriesSolveStatus SolveStatus { get; private set; }

        public int NearestDataPointIndex { get; private set; }
    }

    public abstract class SeriesBaseXY : IChartNode, IDisposable
    {
        internal SeriesBaseXY(ViewXY owner, AxisX xAxis, AxisY yAxis)
        {
            OwnerView = owner;
            XAxis = xAxis;
            int index = owner == null || yAxis == null ? -1 : owner.YAxes.IndexOf(yAxis);
            AssignYAxisIndex = index < 0 ? 0 : index;
        }

#pragma warning disable CS0067 // raised as the mouse moves over the drawn series, which the stand-in has none of
        public event MouseEventHandler MouseOverOn;

        public event MouseEventHandler MouseOverOff;
#pragma warning restore CS0067

        public ViewXY OwnerView { get; private set; }

        internal AxisX XAxis { get; private set; }

        /// <summary>The index in the view's YAxes of the axis the series is drawn against.</summary>
        public int AssignYAxisIndex { get; set; }

        public int LegendBoxIndex { get; set; }

        public bool Visible { get; set; } = true;

        public bool AllowUserInteraction { get; set; } = true;

        public bool CursorTrackEnabled { get; set; } = true;

        public bool IncludeInAutoFit { get; set; } = true;

        public bool ShowInLegendBox { get; set; } = true;

        public object Tag { get; set; }

        public SeriesTitle Title { get; } = new SeriesTitle();

        /// <summary>The markers the series carries; disposed with it.</summary>
        public List<SeriesEventMarker> SeriesEventMarkers { get; } = new List<SeriesEventMarker>();

        /// <summary>Tells the chart the data was changed in place.</summary>
        public void InvalidateData()
        {
            Invalidate();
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
                foreach (SeriesEventMarker marker in SeriesEventMarkers.ToList())
                {
                    marker.Dispose();
                }
                SeriesEventMarkers.Clear();
            }
        }

        internal void Invalidate()
        {
            OwnerView?.Chart?.Invalidate();
        }

        /// <summary>The X values the data spans, if it has any.</summary>
        internal abstract bool XExtent(out double min, out double max);

        /// <summary>The Y values the data spans, if it has any.</summary>
        internal abstract bool YExtent(out double min, out double max);

        internal static bool Extent(IEnumerable<double> values, out double min, out double max)
        {
            min = double.MaxValue;
            max = double.MinValue;
            foreach (double v in values)
            {
                if (double.IsNaN(v))
                {
                    continue;
                }
                if (v < min)
                {
                    min = v;
                }
                if (v > max)
                {
                    max = v;
                }
            }
            return min <= max;
        }
    }

    /// <summary>The series drawn as a line through points.</summary>
    public abstract class PointLineSeriesBase : SeriesBaseXY
    {
        internal PointLineSeriesBase(ViewXY owner, AxisX xAxis, AxisY yAxis)
            : base(owner, xAxis, yAxis)
        {
        }

        public bool LineVisible { get; set; } = true;

        public bool PointsVisible { get; set; }

        public LineStyle LineStyle { get; } = new LineStyle(Colors.Yellow, 1);

        public PointShapeStyle PointStyle { get; } = new PointShapeStyle();

        public ValueRangePalette ValueRangePalette { get; set; }

        public bool LimitYToStackSegment { get; set; }
    }

    /// <summary>Samples at a fixed frequency from a first time stamp.</summary>
    public class SampleDataSeries : PointLineSeriesBase
    {
        private double[] samples = new double[0];

        public SampleDataSeries(ViewXY owner, AxisX xAxis, AxisY yAxis)
            : base(owner, xAxis, yAxis)
        {
        }

        /// <summary>The samples; setting replaces them (null leaves none).</summary>
        public double[] SamplesDouble
        {
            get { return samples; }
            set
            {
                samples = value ?? new double[0];
                Invalidate();
            }
        }

        public int PointCount
        {
            get { return samples.Length; }
        }

        public double FirstSampleTimeStamp { get; set; }

        /// <summary>Samples per X unit.</summary>
        public double SamplingFrequency { get; set; } = 1;

        public SampleFormat SampleFormat { get; set; } = SampleFormat.SingleFloat;

        public bool ScrollingStabilizing { get; set; }

        public int ScrollModePointsKeepLevel { get; set; } = 1;

        /// <summary>Appends samples.</summary>
        /// <returns>How many samples the series holds now.</returns>
        public int AddSamples(double[] values, bool invalidate)
        {
            if (values != null && values.Length > 0)
            {
                double[] joined = new double[samples.Length + values.Length];
                Array.Copy(samples, joined, samples.Length);
                Array.Copy(values, 0, joined, samples.Length, values.Length);
                samples = joined;
            }
            if (invalidate)
            {
                Invalidate();
            }
            return samples.Length;
        }

        public void Clear()
        {
            samples = new double[0];
            Invalidate();
        }

        /// <summary>The X values of the first and last samples.</summary>
        public bool GetXMinMax(out double min, out double max)
        {
            return XExtent(out min, out max);
        }

        /// <summary>The lowest and highest samples between two X values.</summary>
        public bool GetMinMaxFromXRange(out double yMin, out double yMax, double xMin, double xMax)
        {
            yMin = 0;
            yMax = 0;
            if (samples.Length == 0 || !(SamplingFrequency > 0))
            {
                return false;
            }
            int first = Math.Max(0, (int)Math.Ceiling((Math.Min(xMin, xMax) - FirstSampleTimeStamp) * SamplingFrequency - 1e-9));
            int last = Math.Min(samples.Length - 1, (int)Math.Floor((Math.Max(xMin, xMax) - FirstSampleTimeStamp) * SamplingFrequency + 1e-9));
            if (first > last)
            {
                return false;
            }
            double min, max;
            if (!Extent(samples.Skip(first).Take(last - first + 1), out min, out max))
            {
                return false;
            }
            yMin = min;
            yMax = max;
            return true;
        }

        /// <summary>The sample nearest an X value, when the value lies within the data.</summary>
        public LineSeriesValueSolveResult SolveYValueAtXValue(double x)
        {
            if (samples.Length == 0 || !(SamplingFrequency > 0))
            {
                return new LineSeriesValueSolveResult(LineSeriesSolveStatus.NoPointsFound, -1);
            }
            double at = (x - FirstSampleTimeStamp) * SamplingFrequency;
            if (double.IsNaN(at) || at < -1e-9 || at > samples.Length - 1 + 1e-9)
            {
                return new LineSeriesValueSolveResult(LineSeriesSolveStatus.OutOfXRange, -1);
            }
            int index = Math.Max(0, Math.Min(samples.Length - 1, (int)Math.Round(at)));
            return new LineSeriesValueSolveResult(LineSeriesSolveStatus.Ok, index);
        }

        internal override bool XExtent(out double min, out double max)
        {
            min = 0;
            max = 0;
            if (samples.Length == 0 || !(SamplingFrequency > 0))
            {
                return false;
            }
            min = FirstSampleTimeStamp;
            max = FirstSampleTimeStamp + (samples.Length - 1) / SamplingFrequency;
            return true;
        }

        internal override bool YExtent(out double min, out double max)
        {
            return Extent(samples, out min, out max);
        }
    }

    /// <summary>Points at their own X values.</summary>
    public class PointLineSeries : PointLineSeriesBase
    {
        private SeriesPoint[] points = new SeriesPoint[0];

        public PointLineSeries(ViewXY owner, AxisX xAxis, AxisY yAxis)
            : base(owner, xAxis, yAxis)
        {
        }

        internal SeriesPoint[] Points
        {
            get { return points; }
        }

        public PointColoringTarget IndividualPointColoring { get; set; } = PointColoringTarget.Off;

        /// <returns>How many points the series holds now.</returns>
        public int AddPoints(SeriesPoint[] newPoints, bool invalidate)
        {
            points = PointsOf.Join(points, newPoints);
            if (invalidate)
            {
                Invalidate();
            }
            return points.Length;
        }

        public void Clear()
        {
            points = new SeriesPoint[0];
            Invalidate();
        }

        internal override bool XExtent(out double min, out double max)
        {
            return Extent(points.Select(p => p.X), out min, out max);
        }

        internal override bool YExtent(out double min, out double max)
        {
            return Extent(points.Select(p => p.Y), out min, out max);
        }
    }

    public class CustomLinePointColoringAndShapingEventArgs : EventArgs
    {
        internal CustomLinePointColoringAndShapingEventArgs(int[] colors)
        {
            Colors = colors;
        }

        /// <summary>The ARGB colour of each drawn point, for the handler to change.</summary>
        public int[] Colors { get; private set; }

        public bool CanModifyColors { get; internal set; } = true;

        /// <summary>Whether DataPointIndices says which data point each drawn point is.</summary>
        public bool HasDataPointIndices { get; internal set; }

        public int[] DataPointIndices { get; internal set; }
    }

    /// <summary>Points in any order (a path), which may be coloured point by point.</summary>
    public class FreeformPointLineSeries : PointLineSeriesBase
    {
        private SeriesPoint[] points = new SeriesPoint[0];

        public FreeformPointLineSeries(ViewXY owner, AxisX xAxis, AxisY yAxis)
            : base(owner, xAxis, yAxis)
        {
        }

        /// <summary>Raised for each frame, for the handler to colour the points drawn.</summary>
        public event EventHandler<CustomLinePointColoringAndShapingEventArgs> CustomLinePointColoringAndShaping;

        public SeriesPoint[] Points
        {
            get { return points; }
            set
            {
                points = value ?? new SeriesPoint[0];
                Invalidate();
            }
        }

        /// <returns>How many points the series holds now.</returns>
        public int AddPoints(SeriesPoint[] newPoints, bool invalidate)
        {
            points = PointsOf.Join(points, newPoints);
            if (invalidate)
            {
                Invalidate();
            }
            return points.Length;
        }

        public void Clear()
        {
            points = new SeriesPoint[0];
            Invalidate();
        }

        /// <summary>Asks the handler for the colours of the points, as a drawn frame would.</summary>
        internal void ColourPoints()
        {
            EventHandler<CustomLinePointColoringAndShapingEventArgs> handler = CustomLinePointColoringAndShaping;
            if (handler == null || points.Length == 0)
            {
                return;
            }
            Color c = LineStyle.Color;
            int argb = (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
            int[] colours = Enumerable.Repeat(argb, points.Length).ToArray();
            // Colours the handler writes into Colors are dropped here, as nothing is drawn, and
            // DataPointIndices stays unset; the library draws the points with those colours.
            handler(this, new CustomLinePointColoringAndShapingEventArgs(colours));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                CustomLinePointColoringAndShaping = null;
            }
            base.Dispose(disposing);
        }

        internal override bool XExtent(out double min, out double max)
        {
            return Extent(points.Select(p => p.X), out min, out max);
        }

        internal override bool YExtent(out double min, out double max)
        {
            return Extent(points.Select(p => p.Y), out min, out max);
        }
    }

    /// <summary>Single-precision samples added in blocks at a fixed frequency.</summary>
    public class SampleDataBlockSeries : SeriesBaseXY
    {
        private readonly List<float> samples = new List<float>();

        public SampleDataBlockSeries(ViewXY owner, AxisX xAxis, AxisY yAxis)
            : base(owner, xAxis, yAxis)
        {
        }

        public Color Color { get; set; } = Colors.Yellow;

        public double Width { get; set; } = 1;

        public double FirstSampleTimeStamp { get; set; }

        /// <summary>Samples per X unit.</summary>
        public double SamplingFrequency { get; set; } = 1;

        public LimitYToSegment LimitYToStackSegment { get; set; } = LimitYToSegment.None;

        public void AddSamples(float[] values, bool invalidate)
        {
            if (values != null)
            {
                samples.AddRange(values);
            }
            if (invalidate)
            {
                Invalidate();
            }
        }

        public void Clear()
        {
            samples.Clear();
            Invalidate();
        }

        internal override bool XExtent(out double min, out double max)
        {
            min = 0;
            max = 0;
            if (samples.Count == 0 || !(SamplingFrequency > 0))
            {
                return false;
            }
            min = FirstSampleTimeStamp;
            max = FirstSampleTimeStamp + (samples.Count - 1) / SamplingFrequency;
            return true;
        }

        internal override bool YExtent(out double min, out double max)
        {
            return Extent(samples.Select(s => (double)s), out min, out max);
        }
    }

    internal static class PointsOf
    {
        internal static SeriesPoint[] Join(SeriesPoint[] points, SeriesPoint[] more)
        {
            if (more == null || more.Length == 0)
            {
                return points;
            }
            SeriesPoint[] joined = new SeriesPoint[points.Length + more.Length];
            Array.Copy(points, joined, points.Length);
            Array.Copy(more, 0, joined, points.Length, more.Length);
            return joined;
        }
    }
}
