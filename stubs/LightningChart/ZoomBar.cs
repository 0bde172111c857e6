// Stand-in for LightningChart (LightningChartLib.WPF.Charting.CustomControls.ZoomBar, Arction's chart renderer); not
// the real library. Written from how Contours calls it (TimeZoomBar): a strip with a chart of its own that shows
// the owner chart's sample series over the owner's whole X range, shades what lies outside the owner's X window
// with two bands, marks the window with a movable band and two grips, and follows the owner's X range as it
// changes. Invalidate copies the owner's Y axes, segments and sample series into the inner chart again.
using System;
using System.Windows.Controls;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.SeriesXY;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace LightningChartLib.WPF.Charting.CustomControls
{
    public class ZoomBar : Decorator, IDisposable
    {
        private static readonly Color GripTint = Color.FromRgb(0xC7, 0x79, 0x08);

        private readonly LightningChart owner;
        private LightningChart inner;
        private AxisX followed;
        private Band before;
        private Band after;
        private Band window;
        private ChartEventMarker startGrip;
        private ChartEventMarker endGrip;

        /// <summary>A bar for the owner chart; the owner is left as it is.</summary>
        public ZoomBar(ref LightningChart owner)
        {
            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }
            this.owner = owner;
            inner = new LightningChart { ChartName = "ZoomBar" };
            Child = inner;

            ViewXY view = inner.ViewXY;
            AxisX x = view.XAxes[0];
            AxisY y = view.YAxes[0];
            before = new Band(view, x, y) { AllowUserInteraction = false };
            after = new Band(view, x, y) { AllowUserInteraction = false };
            window = new Band(view, x, y) { AllowUserInteraction = true };
            view.Bands.Add(before);
            view.Bands.Add(after);
            view.Bands.Add(window);
            startGrip = Grip(view);
            endGrip = Grip(view);

            if (owner.ViewXY != null && owner.ViewXY.XAxes.Count > 0)
            {
                followed = owner.ViewXY.XAxes[0];
                followed.RangeChanged += Followed_RangeChanged;
            }
            Mirror();
        }

        /// <summary>Extra margin around the inner chart's graph, in pixels; the stand-in only keeps it.</summary>
        public int MarginToAdd { get; set; }

        /// <summary>The chart inside the bar.</summary>
        public LightningChart GetInnerChart()
        {
            return inner;
        }

        /// <summary>Copies the owner's axes and series into the bar again and lines the window up.</summary>
        public void Invalidate(InvalidateSeries what)
        {
            Mirror();
        }

        public void Dispose()
        {
            if (inner == null)
            {
                return;
            }
            if (followed != null)
            {
                followed.RangeChanged -= Followed_RangeChanged;
                followed = null;
            }
            Child = null;
            inner.Dispose();
            inner = null;
        }

        private static ChartEventMarker Grip(ViewXY view)
        {
            ChartEventMarker grip = new ChartEventMarker(view) { AllowUserInteraction = true };
            grip.Symbol.Width = 9;
            grip.Symbol.Height = 24;
            grip.Symbol.BitmapImageTintColor = GripTint;
            grip.Label.Visible = false;
            view.ChartEventMarkers.Add(grip);
            return grip;
        }

        private void Followed_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            PlaceWindow();
        }

        private void Mirror()
        {
            ViewXY source = owner.ViewXY;
            if (inner == null || source == null)
            {
                return;
            }
            ViewXY view = inner.ViewXY;
            inner.BeginUpdate();
            try
            {
                view.AxisLayout.YAxesLayout = source.AxisLayout.YAxesLayout;
                view.AxisLayout.SegmentsGap = source.AxisLayout.SegmentsGap;
                while (view.AxisLayout.Segments.Count > source.AxisLayout.Segments.Count)
                {
                    view.AxisLayout.Segments.RemoveAt(view.AxisLayout.Segments.Count - 1);
                }
                for (int i = 0; i < source.AxisLayout.Segments.Count; i++)
                {
                    if (i == view.AxisLayout.Segments.Count)
                    {
                        view.AxisLayout.Segments.Add(new YAxisSegment(view.AxisLayout));
                    }
                    view.AxisLayout.Segments[i].Height = source.AxisLayout.Segments[i].Height;
                }

                while (view.YAxes.Count > Math.Max(1, source.YAxes.Count))
                {
                    view.YAxes.RemoveAt(view.YAxes.Count - 1);
                }
                for (int i = 0; i < source.YAxes.Count; i++)
                {
                    if (i == view.YAxes.Count)
                    {
                        view.YAxes.Add(new AxisY(view));
                    }
                    view.YAxes[i].SegmentIndex = source.YAxes[i].SegmentIndex;
                    view.YAxes[i].SetRange(source.YAxes[i].Minimum, source.YAxes[i].Maximum);
                }

                AxisX x = view.XAxes[0];
                while (view.SampleDataSeries.Count > source.SampleDataSeries.Count)
                {
                    view.SampleDataSeries.RemoveAt(view.SampleDataSeries.Count - 1);
                }
                for (int i = 0; i < source.SampleDataSeries.Count; i++)
                {
                    SampleDataSeries from = source.SampleDataSeries[i];
                    int axis = Math.Max(0, Math.Min(view.YAxes.Count - 1, from.AssignYAxisIndex));
                    if (i == view.SampleDataSeries.Count)
                    {
                        view.SampleDataSeries.Add(new SampleDataSeries(view, x, view.YAxes[axis]));
                    }
                    SampleDataSeries to = view.SampleDataSeries[i];
                    to.AssignYAxisIndex = axis;
                    to.FirstSampleTimeStamp = from.FirstSampleTimeStamp;
                    to.SamplingFrequency = from.SamplingFrequency;
                    to.SamplesDouble = from.SamplesDouble;
                    to.LineStyle.Color = from.LineStyle.Color;
                    to.Title.Text = from.Title.Text;
                    to.Visible = from.Visible;
                }

                AxisX range = source.XAxes.Count > 0 ? source.XAxes[0] : null;
                if (range != null)
                {
                    if (range.RangeRevertMaximum > range.RangeRevertMinimum)
                    {
                        x.SetRange(range.RangeRevertMinimum, range.RangeRevertMaximum);
                    }
                    else
                    {
                        x.SetRange(range.Minimum, range.Maximum);
                    }
                }
                PlaceWindow();
            }
            finally
            {
                inner.EndUpdate();
            }
        }

        private void PlaceWindow()
        {
            ViewXY source = owner.ViewXY;
            if (inner == null || source == null || source.XAxes.Count == 0)
            {
                return;
            }
            AxisX axis = source.XAxes[0];
            inner.BeginUpdate();
            try
            {
                window.ValueBegin = axis.Minimum;
                window.ValueEnd = axis.Maximum;
                before.ValueBegin = axis.RangeRevertMinimum;
                before.ValueEnd = axis.Minimum;
                after.ValueBegin = axis.Maximum;
                after.ValueEnd = axis.RangeRevertMaximum;
                startGrip.XValue = axis.Minimum;
                endGrip.XValue = axis.Maximum;
            }
            finally
            {
                inner.EndUpdate();
            }
        }
    }
}
