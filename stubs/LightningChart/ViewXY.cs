// Stand-in for LightningChart (LightningChartLib.WPF.Charting.Views and .Views.ViewXY, Arction's chart renderer);
// not the real library. Written from how Contours calls it: the 2D view with its axes, series, cursors, lines,
// markers, annotations and bands, its stacked Y segments, its zoom and pan options and events.
// The view lays its graph area out as the chart would: fixed margins inside the chart's size (a nominal
// 1000 x 600 before the chart has been laid out), split top to bottom into the Y segments by their relative
// heights with SegmentsGap between shown ones. The axes' coordinate conversions and GetGraphSegmentInfo
// use that layout. ZoomToFit fits the axes to the series data and raises Zoomed; the user's own zooming and
// panning (and the Before... events) do not happen, as the stand-in draws nothing to zoom.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Annotations;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.SeriesXY;

namespace LightningChartLib.WPF.Charting.Views
{
    /// <summary>A flat view: its graph area inside the chart's margins.</summary>
    public abstract class View2D
    {
        private const double MarginLeft = 60;
        private const double MarginTop = 24;
        private const double MarginRight = 20;
        private const double MarginBottom = 40;
        private const double NominalWidth = 1000;
        private const double NominalHeight = 600;

        internal View2D(LightningChart chart)
        {
            Chart = chart;
        }

        /// <summary>The chart the view belongs to; null once the chart is disposed.</summary>
        internal LightningChart Chart { get; set; }

        /// <summary>The graph area inside the margins: in device-independent units when
        /// <paramref name="useDip"/>, else in pixels.</summary>
        public Rect GetMarginsRect(bool useDip)
        {
            return GraphArea(useDip);
        }

        internal Rect GraphArea(bool useDip)
        {
            double width = Chart == null ? 0 : Chart.ActualWidth;
            double height = Chart == null ? 0 : Chart.ActualHeight;
            if (width <= 0 || height <= 0)
            {
                width = NominalWidth;
                height = NominalHeight;
            }
            Rect area = new Rect(MarginLeft, MarginTop,
                                 Math.Max(0, width - MarginLeft - MarginRight),
                                 Math.Max(0, height - MarginTop - MarginBottom));
            if (!useDip)
            {
                double scale = Scale;
                area = new Rect(area.X * scale, area.Y * scale, area.Width * scale, area.Height * scale);
            }
            return area;
        }

        internal double Scale
        {
            get { return Chart == null ? 1 : Chart.DpiScale; }
        }
    }
}

namespace LightningChartLib.WPF.Charting.Views.ViewXY
{
    public class ViewXY : View2D
    {
        internal ViewXY(LightningChart chart)
            : base(chart)
        {
            XAxes.Add(new AxisX(this));
            YAxes.Add(new AxisY(this));
            LegendBoxes.Add(new LegendBoxXY());
            AxisLayout = new AxisLayout(this);
        }

#pragma warning disable CS0067 // raised by the user's zooming and panning, which the stand-in has none of
        /// <summary>Before the user pans; not raised by the stand-in, which has nothing to pan.</summary>
        public event EventHandler<BeforePanningXYEventArgs> BeforePanning;

        /// <summary>Before the user zooms; not raised by the stand-in, which has nothing to zoom.</summary>
        public event EventHandler<BeforeZoomingXYEventArgs> BeforeZooming;

        /// <summary>After the user panned; not raised by the stand-in.</summary>
        public event EventHandler<PannedXYEventArgs> Panned;
#pragma warning restore CS0067

        /// <summary>After a zoom: raised by ZoomToFit.</summary>
        public event EventHandler<ZoomedXYEventArgs> Zoomed;

        public List<AxisX> XAxes { get; } = new List<AxisX>();

        public AxisYList YAxes { get; } = new AxisYList();

        public AxisLayout AxisLayout { get; private set; }

        public ZoomPanOptions ZoomPanOptions { get; } = new ZoomPanOptions();

        public Fill GraphBackground { get; } = new Fill(Color.FromRgb(0x20, 0x20, 0x38), Color.FromRgb(0x00, 0x00, 0x00), GradientFill.Linear);

        public GraphBorder Border { get; } = new GraphBorder();

        public List<LegendBoxXY> LegendBoxes { get; } = new List<LegendBoxXY>();

        public SampleDataSeriesList SampleDataSeries { get; } = new SampleDataSeriesList();

        public List<SampleDataBlockSeries> SampleDataBlockSeries { get; } = new List<SampleDataBlockSeries>();

        public List<PointLineSeries> PointLineSeries { get; } = new List<PointLineSeries>();

        public List<FreeformPointLineSeries> FreeformPointLineSeries { get; } = new List<FreeformPointLineSeries>();

        public List<LineSeriesCursor> LineSeriesCursors { get; } = new List<LineSeriesCursor>();

        public List<ConstantLine> ConstantLines { get; } = new List<ConstantLine>();

        public List<Band> Bands { get; } = new List<Band>();

        public List<ChartEventMarker> ChartEventMarkers { get; } = new List<ChartEventMarker>();

        public List<AnnotationXY> Annotations { get; } = new List<AnnotationXY>();

        /// <summary>The Y axes whose SegmentIndex is the given one.</summary>
        public List<AxisY> GetYAxesInSegment(int segmentIndex)
        {
            return YAxes.Where(y => y.SegmentIndex == segmentIndex).ToList();
        }

        /// <summary>Every series of the view drawn against the given Y axis.</summary>
        public List<SeriesBaseXY> GetSeriesOfAxisY(AxisY axis)
        {
            int index = YAxes.IndexOf(axis);
            return AllSeries().Where(s => index >= 0 && s.AssignYAxisIndex == index).ToList();
        }

        /// <summary>Where the Y segments lie, in pixels from the chart's top.</summary>
        public GraphSegmentInfo GetGraphSegmentInfo()
        {
            double[] tops, bottoms;
            Segments(false, out tops, out bottoms);
            return new GraphSegmentInfo
            {
                SegmentCount = tops.Length,
                SegmentTops = tops.Select(t => (float)t).ToArray(),
                SegmentBottoms = bottoms.Select(b => (float)b).ToArray()
            };
        }

        /// <summary>Fits every axis to the data of the series drawn against it, then raises Zoomed.</summary>
        public void ZoomToFit()
        {
            LightningChart chart = Chart;
            chart?.BeginUpdate();
            try
            {
                List<SeriesBaseXY> fitted = AllSeries().Where(s => s.Visible && s.IncludeInAutoFit).ToList();
                foreach (AxisX x in XAxes)
                {
                    double low = double.MaxValue, high = double.MinValue;
                    foreach (SeriesBaseXY series in fitted.Where(s => ReferenceEquals(s.XAxis, x)))
                    {
                        double min, max;
                        if (series.XExtent(out min, out max))
                        {
                            low = Math.Min(low, min);
                            high = Math.Max(high, max);
                        }
                    }
                    if (low <= high)
                    {
                        if (low == high)
                        {
                            low -= 0.5;
                            high += 0.5;
                        }
                        x.SetRange(low, high);
                    }
                }
                for (int i = 0; i < YAxes.Count; i++)
                {
                    AxisY y = YAxes[i];
                    double low = double.MaxValue, high = double.MinValue;
                    foreach (SeriesBaseXY series in fitted.Where(s => s.AssignYAxisIndex == i))
                    {
                        double min, max;
                        if (series.YExtent(out min, out max))
                        {
                            low = Math.Min(low, min);
                            high = Math.Max(high, max);
                        }
                    }
                    if (low > high)
                    {
                        continue;
                    }
                    double span = high - low;
                    if (span == 0)
                    {
                        span = Math.Max(1, Math.Abs(low) * 0.1);
                        low -= span / 2;
                        high += span / 2;
                    }
                    double top, bottom;
                    SpanOf(y, true, out top, out bottom);
                    double pixels = bottom - top;
                    double margin = pixels > 2 * ZoomPanOptions.ViewFitYMarginPixels
                        ? span * ZoomPanOptions.ViewFitYMarginPixels / (pixels - 2 * ZoomPanOptions.ViewFitYMarginPixels)
                        : 0;
                    y.SetRange(low - margin, high + margin);
                }
            }
            finally
            {
                chart?.EndUpdate();
            }
            Zoomed?.Invoke(this, new ZoomedXYEventArgs());
        }

        internal void Dispose()
        {
            Zoomed = null;
            Chart = null;
        }

        internal IEnumerable<SeriesBaseXY> AllSeries()
        {
            return SampleDataSeries.Cast<SeriesBaseXY>()
                .Concat(PointLineSeries)
                .Concat(FreeformPointLineSeries)
                .Concat(SampleDataBlockSeries);
        }

        /// <summary>Where a Y axis is drawn from top to bottom: its segment when the axes are segmented, else
        /// the whole graph area.</summary>
        internal void SpanOf(AxisY axis, bool useDip, out double top, out double bottom)
        {
            Rect area = GraphArea(useDip);
            top = area.Top;
            bottom = area.Bottom;
            if (AxisLayout == null || AxisLayout.YAxesLayout != YAxesLayout.Segmented || AxisLayout.Segments.Count == 0)
            {
                return;
            }
            double[] tops, bottoms;
            Segments(useDip, out tops, out bottoms);
            int index = axis.SegmentIndex;
            if (index >= 0 && index < tops.Length)
            {
                top = tops[index];
                bottom = bottoms[index];
            }
        }

        /// <summary>The segments of the graph area, top to bottom, in their relative heights.</summary>
        internal void Segments(bool useDip, out double[] tops, out double[] bottoms)
        {
            Rect area = GraphArea(useDip);
            YAxisSegmentList segments = AxisLayout == null ? null : AxisLayout.Segments;
            if (segments == null || segments.Count == 0 || AxisLayout.YAxesLayout != YAxesLayout.Segmented)
            {
                tops = new[] { area.Top };
                bottoms = new[] { area.Bottom };
                return;
            }
            int count = segments.Count;
            tops = new double[count];
            bottoms = new double[count];
            double total = segments.Sum(s => Math.Max(0, s.Height));
            int shown = segments.Count(s => s.Height > 0);
            double gap = Math.Max(0, AxisLayout.SegmentsGap) * (useDip ? 1 : Scale);
            double free = Math.Max(0, area.Height - gap * Math.Max(0, shown - 1));
            double y = area.Top;
            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                double height = total > 0 ? free * Math.Max(0, segments[i].Height) / total : 0;
                tops[i] = y;
                bottoms[i] = y + height;
                y += height;
                if (height > 0 && ++placed < shown)
                {
                    y += gap;
                }
            }
        }

        /// <summary>Gives the series that colour their own points the chance to, as a drawn frame would.</summary>
        internal void ColourPoints()
        {
            foreach (FreeformPointLineSeries series in FreeformPointLineSeries.ToList())
            {
                if (series.Visible)
                {
                    series.ColourPoints();
                }
            }
        }
    }

    public class AxisYList : List<AxisY>
    {
    }

    public class SampleDataSeriesList : List<SampleDataSeries>
    {
    }

    public class YAxisSegmentList : List<YAxisSegment>
    {
    }

    /// <summary>How the Y axes share the graph area.</summary>
    public class AxisLayout
    {
        internal AxisLayout(ViewXY owner)
        {
            Owner = owner;
        }

        internal ViewXY Owner { get; private set; }

        public YAxesLayout YAxesLayout { get; set; } = YAxesLayout.Layered;

        public YAxisAutoPlacement YAxisAutoPlacement { get; set; } = YAxisAutoPlacement.LeftThenRight;

        public bool AutoAdjustMargins { get; set; } = true;

        public bool YAxisTitleAutoPlacement { get; set; } = true;

        /// <summary>The space between shown segments, in device-independent units.</summary>
        public double SegmentsGap { get; set; } = 10;

        public YAxisSegmentList Segments { get; } = new YAxisSegmentList();
    }

    /// <summary>A stack segment of the graph area; its Height is relative to the other segments'.</summary>
    public class YAxisSegment : IDisposable
    {
        public YAxisSegment(AxisLayout owner)
        {
            Owner = owner;
        }

        internal AxisLayout Owner { get; private set; }

        public double Height { get; set; } = 1;

        public void Dispose()
        {
            Owner = null;
        }
    }

    /// <summary>Where the segments of the graph area lie, in pixels from the chart's top.</summary>
    public class GraphSegmentInfo
    {
        public int SegmentCount { get; internal set; }

        public float[] SegmentTops { get; internal set; }

        public float[] SegmentBottoms { get; internal set; }
    }

    public class GraphBorder
    {
        public Color Color { get; set; } = Color.FromRgb(0x80, 0x40, 0x00);
    }

    public class LegendBoxXY
    {
        public bool Visible { get; set; } = true;
    }

    public class ZoomPanOptions
    {
        public AspectRatioOptions AspectRatioOptions { get; } = new AspectRatioOptions();

        public AutoYFitOptions AutoYFit { get; } = new AutoYFitOptions();

        /// <summary>The space left above and below the data when fitting, in device-independent units.</summary>
        public int ViewFitYMarginPixels { get; set; } = 10;

        public RightToLeftZoomActionXY RightToLeftZoomAction { get; set; } = RightToLeftZoomActionXY.ZoomOut;
    }

    public class AspectRatioOptions
    {
        public ViewAspectRatio AspectRatio { get; set; } = ViewAspectRatio.Off;

        public double ManualAspectRatioWH { get; set; } = 1;
    }

    public class AutoYFitOptions
    {
        public double MarginPercents { get; set; } = 5;
    }

    public class BeforePanningXYEventArgs : EventArgs
    {
        internal BeforePanningXYEventArgs(IList<RangeChangeInfo> xRanges, IList<RangeChangeInfo> yRanges)
        {
            XRanges = xRanges;
            YRanges = yRanges;
        }

        public bool Cancel { get; set; }

        public IList<RangeChangeInfo> XRanges { get; private set; }

        public IList<RangeChangeInfo> YRanges { get; private set; }
    }

    public class BeforeZoomingXYEventArgs : EventArgs
    {
        internal BeforeZoomingXYEventArgs(IList<RangeChangeInfo> xRanges, IList<RangeChangeInfo> yRanges, bool byWheel)
        {
            XRanges = xRanges;
            YRanges = yRanges;
            ByWheel = byWheel;
        }

        public bool Cancel { get; set; }

        public bool ByWheel { get; private set; }

        public IList<RangeChangeInfo> XRanges { get; private set; }

        public IList<RangeChangeInfo> YRanges { get; private set; }
    }

    public class PannedXYEventArgs : EventArgs
    {
    }

    public class ZoomedXYEventArgs : EventArgs
    {
    }
}
