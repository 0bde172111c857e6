using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Annotations;
using LightningChartLib.WPF.Charting.ChartManager;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.Extensions;
using LightningChartLib.WPF.Charting.SeriesXY;
using System.Linq;

namespace CyreNia.ViewModel
{
    public class ChartBase : IDisposable
    {
        private readonly static ILog Log = LogManager.GetLogger(typeof(ChartBase));

        protected LightningChart chart;
        protected int positionSegmentIndex;
        protected int speedSegmentIndex;
        protected int torqueSegmentIndex;

        private AxisY positionAxis;
        private AxisY speedAxis;
        private AxisY torqueAxis;

        private ChartManager cm;

        private ConstantLine pressedSplitter;

        private const int CaptionInset = 10;
        private const int ReadoutGap = 25;

        // series whose cursor tracking was switched off because their segment was folded away,
        // so that the tracking resumes once the segment is shown again
        private readonly System.Collections.Generic.HashSet<SampleDataSeries> trackingFolded = new System.Collections.Generic.HashSet<SampleDataSeries>();

        // one caption per segment (annotation)
        private readonly System.Collections.Generic.Dictionary<int, AnnotationXY> captions = new System.Collections.Generic.Dictionary<int, AnnotationXY>();

        // Every axis that owns a caption has one RangeChanged handler attached, to keep the captions anchored
        // while the axes are zoomed and panned
        private readonly System.Collections.Generic.HashSet<AxisY> captionAxes = new System.Collections.Generic.HashSet<AxisY>();

        /// <summary>
        /// Series are compared against this value to recognise the tracking line, so it must stay
        /// equal to the colour that line is given.
        /// </summary>
        protected Color Transparent = Color.FromArgb(0,255,255,255); // theme independent

        protected ChartBase()
        {
            cm = new ChartManager();
            chart = new LightningChart() { ChartManager = cm };
            // the overlays are positioned relative to the plot area, which isn't known until the chart has been measured
            chart.Loaded += Chart_Loaded;
            cm.MemoryGarbageCollecting = true;

            CreateChart();

            // Subscribed after CreateChart, so that the styles of the new palette are already there to be re-applied.
            AppTheme.Changed += AppTheme_Changed;
        }

        private void AppTheme_Changed(object sender, EventArgs e)
        {
            if (chart == null) { return; }

            // every individual colour change re-measures the chart and dispatches new positioning - dozens of
            // passes when a whole series is recoloured one by one. Positions only need to be sorted once the
            // batch is over, like everywhere else in this class.
            Updating = true;
            // The finally makes sure EndUpdate always follows BeginUpdate, even if recolouring
            // throws; otherwise the chart would stay frozen.
            try { ApplyTheme(ChartPalette.Previous, ChartPalette.Current); }
            finally { Updating = false; }
        }

        /// <summary>Recolours the chart from one palette to another.</summary>
        protected virtual void ApplyTheme(ChartPalette from, ChartPalette to)
        {
            ViewXY v = chart.ViewXY;

            chart.ChartBackground.Color = to.Page;
            chart.ChartBackground.GradientColor = to.Page;
            v.GraphBackground.Color = to.Graph;
            v.GraphBackground.GradientColor = to.Graph;

            ChartPalette.Restyle(v, from, to);

            foreach (AxisX x in v.XAxes) { ChartPalette.Restyle(x, from, to); }
            foreach (AxisY y in v.YAxes) { ChartPalette.Restyle(y, from, to); }

            foreach (LineSeriesCursor cursor in v.LineSeriesCursors)
            {
                cursor.LineStyle.Color = ChartPalette.Swap(cursor.LineStyle.Color, from.Cursor, to.Cursor);
                cursor.TrackPoint.BorderColor = ChartPalette.Swap(cursor.TrackPoint.BorderColor, from.TrackPoint, to.TrackPoint);
            }

            foreach (ConstantLine splitter in v.ConstantLines)
            {
                splitter.LineStyle.Color = ChartPalette.Swap(splitter.LineStyle.Color, from.Splitter, to.Splitter);
            }

            foreach (AnnotationXY caption in captions.Values)
            {
                caption.TextStyle.Color = to.Captions;
            }

            // the labels of the read outs follow the palette
            foreach (SampleDataSeries s in v.SampleDataSeries)
            {
                if (s.Tag is SeriesEventMarker marker)
                {
                    marker.Label.Color = ChartPalette.Swap(marker.Label.Color, from.Labels, to.Labels);
                }
            }
        }

        private void Chart_Loaded(object sender, RoutedEventArgs e)
        {
            Updating = true;
            UpdateCursorLegendPositions();
            UpdateSplitterPositions();
            Updating = false;
        }

        public static Color PageColour { get { return ChartPalette.Current.Page; } }

        public static Color GraphColour { get { return ChartPalette.Current.Graph; } }

        public LightningChart Chart
        {
            get
            {
                return chart;
            }
        }

        /// <summary>
        /// Set-only. Every true must be followed by a false, or the chart keeps its updates
        /// suspended.
        /// </summary>
        public bool Updating
        {
            set
            {
                if (value)
                    chart.BeginUpdate();
                else
                    chart.EndUpdate();
            }
        }

        protected ViewXY View
        {
            get
            {
                if (chart == null) { return null; }
                return chart.ViewXY;
            }
        }

        private void CreateChart()
        {
            Updating = true;
            chart.ChartName = "CreateChart";

            chart.ChartRenderOptions.AntiAliasLevel = 4;

            chart.Title.Visible = false;
            if (Application.Current != null)
            {
                // The "SelectedColor" resource must exist and be a Color, or the cast throws.
                chart.Title.Color = (Color)Application.Current.Resources["SelectedColor"];
            }
            chart.Title.AllowUserInteraction = false;
            chart.Title.Text = string.Empty;

            ViewXY v = chart.ViewXY;
            v.ZoomPanOptions.ViewFitYMarginPixels = 20;

            // a right-to-left drag puts the axes back onto their revert ranges
            v.ZoomPanOptions.RightToLeftZoomAction = RightToLeftZoomActionXY.RevertAxisRanges;

            chart.ChartBackground.Color = PageColour;
            chart.ChartBackground.GradientColor = PageColour;
            chart.ChartBackground.GradientFill = GradientFill.Solid;
            v.GraphBackground.Color = GraphColour;
            v.GraphBackground.GradientColor = GraphColour;
            v.GraphBackground.GradientFill = GradientFill.Solid;

            ChartPalette.Current.StyleView(v);

            // XAxes
            AxisX capAxisX = v.XAxes[0];
            ChartPalette.Current.StyleAxis(capAxisX);
            capAxisX.ValueType = AxisValueType.DateTime;
            capAxisX.Title.Visible = false;
            capAxisX.RangeRevertEnabled = false;
            capAxisX.ScrollMode = XAxisScrollMode.Scrolling;

            // YAxes
            foreach (AxisY y in v.YAxes)
                y.Dispose();
            v.YAxes.Clear();
            foreach (YAxisSegment segment in v.AxisLayout.Segments)
                segment.Dispose();
            v.AxisLayout.Segments.Clear();

            v.AxisLayout.YAxesLayout = YAxesLayout.Segmented;
            v.AxisLayout.SegmentsGap = 30;
            v.AxisLayout.YAxisAutoPlacement = YAxisAutoPlacement.LeftThenRight;
            v.AxisLayout.AutoAdjustMargins = true;
            v.AxisLayout.YAxisTitleAutoPlacement = true;

            // The indexes returned are positions in Segments, and captions, splitters and folding
            // all key on them.
            positionSegmentIndex = CreateSegment(Properties.Settings.Default.ChartCreatePositionHeight);
            speedSegmentIndex = CreateSegment(Properties.Settings.Default.ChartCreateSpeedHeight);
            torqueSegmentIndex = CreateSegment(Properties.Settings.Default.ChartCreateTorqueHeight);

            chart.ViewXY.LegendBoxes.Clear();
            // The axes must exist before CreateCaptions, because NewCaption assigns YAxes[0] and
            // PlaceCaptions looks up the first axis of every segment.
            CreateGenericYAxes();

            CreateCaptions();

            // caption follows the panned time axis
            capAxisX.RangeChanged += CaptionXAxis_RangeChanged;

            // Tracking point
            LineSeriesCursor cursor = new LineSeriesCursor(chart.ViewXY, capAxisX)
            {
                ValueAtXAxis = 0.1,
                SnapToPoints = true,
                Style = CursorStyle.VerticalNoTracking
            };
            cursor.LineStyle.Color = ChartPalette.Current.Cursor;
            cursor.TrackPoint.Shape = Shape.Cross;
            cursor.TrackPoint.Color1 = Colors.Transparent;
            cursor.TrackPoint.GradientFill = GradientFillPoint.Solid;
            cursor.TrackPoint.BorderColor = ChartPalette.Current.TrackPoint;
            cursor.TrackPoint.BorderWidth = 1f;
            cursor.TrackPoint.Width = 9;
            cursor.TrackPoint.Height = 9;
            chart.ViewXY.LineSeriesCursors.Add(cursor);

            // create a ConstantLine along the startY - as a splitter between stack segments
            for (int i = 0; i < (v.AxisLayout.Segments.Count - 1); i++)
            {
                AxisY yAxis = v.GetYAxesInSegment(i)[0];

                ConstantLine line = new ConstantLine(v, capAxisX, yAxis);
                line.MouseDown += splitter_MouseDown;
                line.MouseUp += splitter_MouseUp;
                line.Tag = i;
                line.LineStyle.Color = ChartPalette.Current.Splitter;
                line.LineStyle.Width = 5;
                line.IncludeInAutoFit = false;
                line.ShowInLegendBox = false;

                v.ConstantLines.Add(line);
            }

            // this catches the end of a splitter drag that is released outside of the splitter itself
            chart.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(Chart_MouseLeftButtonUp), true);

            chart.ViewXY.Panned += this.ViewXY_Panned;
            chart.ViewXY.Zoomed += this.ViewXY_Zoomed;
            chart.ViewXY.BeforePanning += ViewXY_BeforePanning;
            chart.ViewXY.BeforeZooming += ViewXY_BeforeZooming;

            Updating = false;
        }

        internal void ViewXY_BeforePanning(object sender, BeforePanningXYEventArgs e)
        {
            // When Apply returns true the library's pan is cancelled, and the overlays are placed
            // for whatever ranges the axes now have.
            if (TimeFromZero.Apply(e.XRanges, e.YRanges))
            {
                e.Cancel = true;
                PlaceOverlays();
            }
        }

        /// <summary>Something asked for the whole data to be shown again.</summary>
        public event EventHandler FitRequested;

        internal void ViewXY_BeforeZooming(object sender, BeforeZoomingXYEventArgs e)
        {
            // a deliberate zoom-out onto the revert ranges is turned into a request to fit the data,
            // raised after the zooming event is over
            if (FitRequested != null && IsRevert(e))
            {
                e.Cancel = true;
                // Deferred through the dispatcher so the handlers of FitRequested can zoom freely
                // once the cancelled zoom has finished.
                chart.Dispatcher.BeginInvoke(new Action(RaiseFitRequested));
            }
            else if (TimeFromZero.Apply(e.XRanges, e.YRanges))
            {
                // Same handling as for panning: the zoom is cancelled and the overlays are placed
                // again.
                e.Cancel = true;
                PlaceOverlays();
            }
        }

        private void RaiseFitRequested()
        {
            var raise = FitRequested;
            // The chart may have been disposed between queueing and running; then nothing is
            // raised.
            if (chart == null || raise == null) { return; }

            raise(this, EventArgs.Empty);
        }

        /// <summary>Does the zoom-out mean showing all the data again - the axes are being taken back to their revert ranges.</summary>
        internal static bool IsRevert(BeforeZoomingXYEventArgs e)
        {
            // the wheel zooms around the mouse into the revert range too - only a deliberate zoom-out is a request
            return !e.ByWheel && GoesToRevert(e.XRanges) && GoesToRevert(e.YRanges);
        }

        private static bool GoesToRevert(IEnumerable<RangeChangeInfo> changes)
        {
            // No changes in this direction do not stand in the way of a revert.
            if (changes == null) { return true; }

            foreach (RangeChangeInfo change in changes)
            {
                if (!(change.Axis is AxisXYBase axis)) { return false; }

                double lo = Math.Min(axis.RangeRevertMinimum, axis.RangeRevertMaximum);
                double hi = Math.Max(axis.RangeRevertMinimum, axis.RangeRevertMaximum);
                if (lo == hi) { continue; } // nothing to revert to on this axis

                // The comparison is exact, so a range that is only near the revert range is an
                // ordinary zoom.
                if (change.NewMin != lo || change.NewMax != hi) { return false; }
            }

            return true;
        }

        public void FitToData()
        {
            if (View == null) { return; }

            View.ZoomToFit();
            PlaceOverlays();
        }

        protected void PlaceOverlays()
        {
            UpdateSplitterPositions();
            UpdateCursorLegendPositions(); // caption picks readouts out of that pass, so it is repositioned along
        }

        internal void ViewXY_Zoomed(object sender, ZoomedXYEventArgs e)
        {
            UpdateCursorLegendPositions();
            UpdateSplitterPositions();
        }

        private void ViewXY_Panned(object sender, PannedXYEventArgs e)
        {
            UpdateCursorLegendPositions();
            UpdateSplitterPositions();
        }

        private void splitter_MouseDown(object sender, MouseEventArgs e)
        {
            pressedSplitter = sender as ConstantLine;
        }

        private void splitter_MouseUp(object sender, MouseEventArgs e)
        {
            FinishSplitterDrag(sender as ConstantLine);
        }

        private void Chart_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // a handled event never reaches the splitter itself - without this a drag everywhere but high on the line went unnoticed
            if (pressedSplitter != null) { FinishSplitterDrag(pressedSplitter); }
        }

        private void FinishSplitterDrag(ConstantLine splitter)
        {
            // This is cleared before anything else, so when the splitter's own MouseUp has already
            // finished the drag, the chart-wide handler finds nothing and does not resize a second
            // time.
            pressedSplitter = null;
            if (splitter == null) { return; }

            UpdateSplitterSegments(splitter);
            UpdateSplitterPositions();
            UpdateCursorLegendPositions();
        }

        protected void UpdateSplitterSegments(ConstantLine splitter) // aka yAxes resize
        {     
            ViewXY v = chart.ViewXY;
            // Splitter handling expects the three axes from CreateGenericYAxes; with fewer there
            // is nothing to resize.
            if (v.YAxes.Count < 3) { return ; }

            Updating = true;
            // The Tag is the boxed int index set in CreateChart; the cast throws for any other
            // tag. Segment splitterIndex lies above the splitter and splitterIndex + 1 below it.
            int splitterIndex = (int)splitter.Tag;
            int upperSegment = splitterIndex + 1;

            // how the splitter was dragged gives us new segments heights - within the mutual height of the two segments
            double oldUpperHeight = v.AxisLayout.Segments[splitterIndex].Height;
            double oldLowerHeight = v.AxisLayout.Segments[upperSegment].Height;

            // A ConstantLine holds a value of its assigned axis, so it is converted back to a
            // coordinate to compare with the segment pixels.
            float splitterCoordinate = v.YAxes[splitter.AssignYAxisIndex].ValueToCoord(splitter.Value);

            GraphSegmentInfo gsi = v.GetGraphSegmentInfo();
            float pairSpan = gsi.SegmentBottoms[upperSegment] - gsi.SegmentTops[splitterIndex];

            // The dragged splitter's pixel position is turned into a share of the two segments'
            // combined height, so the sum stays the same and the other segments keep their
            // heights. For example, with heights 2 and 1, a pair running from 100 to 400 px and
            // the splitter dropped at 250, the upper height is 150 / 300 * 3 = 1.5 and the lower
            // is 3 - 1.5 = 1.5.
            double upperHeight = (splitterCoordinate - gsi.SegmentTops[splitterIndex]) / pairSpan * (oldUpperHeight + oldLowerHeight);
            double lowerHeight = oldUpperHeight + oldLowerHeight - upperHeight;

            v.AxisLayout.Segments[splitterIndex].Height = upperHeight;
            v.AxisLayout.Segments[upperSegment].Height = lowerHeight;

            Updating = false;
        }

        protected void UpdateSplitterPositions()
        {
            ViewXY v = chart.ViewXY;
            // With fewer than three Y axes the splitters are left where they are.
            if (v.YAxes.Count < 3) { return; }

            Updating = true;
            GraphSegmentInfo gsi = v.GetGraphSegmentInfo();          

            foreach (ConstantLine splitter in v.ConstantLines)
            {
                // This relies on the tagged splitters coming first in ConstantLines, in index
                // order as CreateChart adds them. Any untagged line ends the pass, and tagged
                // lines after it are never placed.
                if (splitter.Tag == null) { break; } // indexes are accending - to end and break

                int index = (int)splitter.Tag;
                // only a splitter between two shown segments is drawn
                if (!IsSegmentShown(index) || !IsSegmentShown(index + 1)) { splitter.Visible = false; continue; }

                splitter.Visible = true;
                AxisY assignYAxis = v.YAxes[splitter.AssignYAxisIndex];
                // The midpoint of the gap between segment index and index + 1. A constant line is
                // stored in axis values, so this has to be redone after every zoom, pan, resize or
                // fold, or the splitter drifts off the gap.
                float stackCoordinate = (gsi.SegmentBottoms[index] + gsi.SegmentTops[index + 1]) / 2; // between the segments

                double axisValue = 0;
                assignYAxis.CoordToValue(stackCoordinate, out axisValue);

                splitter.Value = axisValue;
            }

            Updating = false;
        }

        /// <summary>Recolours a curve and whatever carries its colour with it - the curve itself and, if it has one, its read out</summary>
        public void UpdateColors(SampleDataSeries s, Color c)
        {
            int sIndex = chart.ViewXY.SampleDataSeries.IndexOf(s);
            if (sIndex != -1)
            {
                chart.ViewXY.SampleDataSeries[sIndex].LineStyle.Color = c;
                chart.ViewXY.SampleDataSeries[sIndex].Title.Color = c;
            }

            if (s.Tag is SeriesEventMarker legendBox)
            {
                legendBox.Symbol.Color1 = s.LineStyle.Color; // take it from series
            }
        }

        protected void CreateCursorLegends()
        {
            foreach (SampleDataSeries s in chart.ViewXY.SampleDataSeries)
            {
                // Same rule as in UpdateCursor: a series in the Transparent colour gets no read
                // out.
                if (s.LineStyle.Color == Transparent) { continue; } // Tracking line skipped

                AddReadOut(s);
            }
        }

        private SeriesEventMarker AddReadOut(SampleDataSeries s)
        {
            // a read out per series, carried by the series itself: it belongs to the axis its values are drawn with, so it always
            // folds together with the segment it shows, and the caption of a segment picks them out of the series of its axes
            SeriesEventMarker legendBox = new SeriesEventMarker(s)
            {
                Symbol =
                {
                    Shape = SeriesMarkerPointShape.Cross,
                    GradientFill = GradientFillPoint.Solid,
                    Color1 = s.LineStyle.Color,
                    Width = 10,
                    Height = 10,
                    Antialiasing = false
                },
                Label =
                {
                    Text = s.Title.Text,
                    VerticalAlign = AlignmentVertical.Bottom,
                    Distance = 5
                },
                VerticalPosition = SeriesEventMarkerVerticalPosition.Top,
                HorizontalPosition = SeriesEventMarkerHorizontalPosition.Left,
                Offset = { Y = CaptionInset },
                AllowUserInteraction = false,
                ClipInsideGraph = false
            };
            legendBox.Label.Font = new WpfFont("Serif", 12, "12", true);
            legendBox.Label.Color = ChartPalette.Current.Labels;
            s.SeriesEventMarkers.Add(legendBox);
            // Tag doubles as the link from a series to its read out. Code elsewhere finds read
            // outs only through it, so a series' Tag must hold nothing else.
            s.Tag = legendBox; // legend box pairing
            return legendBox;
        }

        /// <summary>The read out handed over to another series.</summary>
        protected void ReadOutInstead(SampleDataSeries from, SampleDataSeries to)
        {
            // A read out is handed over only from a series that has one to a series that has none;
            // otherwise nothing changes.
            if (!(from.Tag is SeriesEventMarker old)) { return; }
            if (to.Tag is SeriesEventMarker) { return; }

            // The old read out is taken off the old series before the new one is made, so the two
            // never show at the same time.
            from.SeriesEventMarkers.Remove(old);
            from.Tag = null;

            SeriesEventMarker shown = AddReadOut(to);
            shown.Label.Text = old.Label.Text; // until the next position pass writes this one's own text
            shown.Label.Color = old.Label.Color;
            shown.Visible = old.Visible;
            shown.XValue = old.XValue;
            shown.Offset.X = old.Offset.X;

            // nothing else holds the old read out - the series doesn't own it, so it must be let go before the reference goes
            old.Dispose();
        }

        protected void UpdateCursorLegendPositions()
        {
            Updating = true;

            ViewXY v = chart.ViewXY;
            AxisX xAxis = v.XAxes[0];
            GraphSegmentInfo gsi = v.GetGraphSegmentInfo();

            PlaceCaptions();

            // Read outs are collected per segment through the axes of that segment, so a folded
            // segment hides exactly its own read outs.
            for (int i = 0; i < gsi.SegmentCount; i++) // for caption in sub views
            {
                bool iShown = IsSegmentShown(i);

                List<SeriesBaseXY> seriesInSegment = new List<SeriesBaseXY>();
                foreach (AxisY yAxis in v.GetYAxesInSegment(i))
                {
                    seriesInSegment.AddRange(v.GetSeriesOfAxisY(yAxis));
                }

                // free is counted in DIPs and only converted to pixels when it is assigned. For
                // example, with a caption 60 wide the first read out sits at 10 + 60 + 25 = 95,
                // and the next one at 95 + that label's width + 25.
                int free = CaptionInset; // the read outs start right of the caption, if it is shown
                if (captions.TryGetValue(i, out AnnotationXY caption) && caption.Visible)
                {
                    free += chart.MeasureText(caption.Text, caption.TextStyle.Font).X + ReadoutGap;
                }

                for (int j = 0; j < seriesInSegment.Count; j++) // for cursor legend(s) in sub views
                {
                    if (seriesInSegment[j].Tag is SeriesEventMarker legendBox)
                    {
                        legendBox.Visible = iShown;
                        // Read outs are pinned to the left edge of the time axis;
                        // CaptionXAxis_RangeChanged keeps them there while the axis moves.
                        legendBox.XValue = xAxis.Minimum;
                        // the gap is measured in the text and put in pixels, so that it won't grow along percent offsets
                        // distance of labels is already in pixels, checked to be enough
                        legendBox.Offset.X = ReadoutOffsetPx(free);
                        free += chart.MeasureText(legendBox.Label.Text, legendBox.Label.Font).X + ReadoutGap;
                    }
                }
            }

            Updating = false;
        }

        private static int ReadoutOffsetPx(int dips)
        {
            // The conversion is rounded to whole pixels, because the marker offset takes pixels.
            return (int)Math.Round(((float)dips).DipToPx(true));
        }

        public void UpdateCursor(double x)
        {
            bool layoutChanged = false;

            Updating = true;
            foreach (SampleDataSeries s in chart.ViewXY.SampleDataSeries)
            {
                // A series drawn in the Transparent colour is the tracking line and gets no read
                // out text.
                if (s.LineStyle.Color == Transparent) { continue; } // Tracking line skipped

                bool found = false;
                string series = "";
                string value = "";

                SampleDataSeries container = s;
                LineSeriesValueSolveResult result = container.SolveYValueAtXValue(x);

                if (result.SolveStatus == LineSeriesSolveStatus.Ok)
                {
                    found = true;
                    // The read out shows the nearest stored sample, not an interpolated value,
                    // with four decimals.
                    value = container.SamplesDouble[result.NearestDataPointIndex].ToString("0.0000");
                }

                series = container.Title.Text;

                if (s.Tag is SeriesEventMarker legendBox)
                {
                    string text = (found) ? series + " " + value : series + " - - -";
                    // Only a change in the text's length triggers the extra layout pass, so a text
                    // of the same length keeps the positions it already has.
                    if (text.Length != (legendBox.Label.Text ?? "").Length) { layoutChanged = true; } // the gap between the readouts measures the text
                    legendBox.Label.Text = text;
                }
            }
            Updating = false;

            if (layoutChanged) { UpdateCursorLegendPositions(); }
        }

        // Segments

        private int CreateSegment(int height)
        {
            chart.ViewXY.AxisLayout.Segments.Add(new CreateSegment(chart.ViewXY.AxisLayout, height)
            {
                Height = height,
            });

            return chart.ViewXY.AxisLayout.Segments.Count - 1;
        }

        /// <summary>Folds a stack segment away</summary>
        protected void HideSegment(int index)
        {
            SetSegmentShown(index, false);
        }

        protected void ShowSegment(int index)
        {
            SetSegmentShown(index, true);
        }

        private void SetSegmentShown(int index, bool shown)
        {
            YAxisSegmentList segments = chart.ViewXY.AxisLayout.Segments;
            if (index < 0 || index >= segments.Count) { return; }  // just to be sure

            // Only segments of type CreateSegment can be folded; any other segment, or an index
            // out of range, is ignored.
            if (!(segments[index] is CreateSegment segment)) { return; }

            segment.ShowSegment = shown;

            // the axes of the segment follow it
            foreach (AxisY yAxis in chart.ViewXY.YAxes)
            {
                if (yAxis.SegmentIndex != index) { continue; }

                yAxis.Visible = shown;

                // series on the axis follow the axis
                foreach (SampleDataSeries curve in chart.ViewXY.GetSeriesOfAxisY(yAxis).OfType<SampleDataSeries>())
                {
                    SetTracked(curve, shown);
                }
            }

            // the gap is only kept while more than one segment is shown
            chart.ViewXY.AxisLayout.SegmentsGap = segments.Count(IsShown) > 1 ? 30 : 0;

            // series that were removed from the chart are forgotten
            trackingFolded.RemoveWhere(s => !chart.ViewXY.SampleDataSeries.Contains(s));
            PlaceCaptions();
        }

        #region Captions

        // One caption per segment, anchored to the first Y axis of its segment

        private void CreateCaptions()
        {
            captions[positionSegmentIndex] = NewCaption(Localization.UIStrings.ChartCaptionPosition);
            captions[speedSegmentIndex] = NewCaption(Localization.UIStrings.ChartCaptionSpeed);
            captions[torqueSegmentIndex] = NewCaption(Localization.UIStrings.ChartCaptionTorque);

            PlaceCaptions();
        }

        private AnnotationXY NewCaption(string text)
        {
            ViewXY v = chart.ViewXY;
            AnnotationXY caption = new AnnotationXY(v, v.XAxes[0], v.YAxes[0])
            {
                Style = AnnotationStyle.Text,
                Text = text,
                TargetCoordinateSystem = AnnotationTargetCoordinates.AxisValues,
                LocationCoordinateSystem = CoordinateSystem.RelativeCoordinatesToTarget,
                Sizing = AnnotationXYSizing.Automatic,
                AutoSizePadding = 0,
                AllowUserInteraction = false,
                BorderVisible = false,
                ClipInsideGraph = false
            };

            caption.Anchor.SetValues(0, 0.5);
            caption.LocationRelativeOffset.SetValues(10, 10); // pixels
            caption.Fill.Style = RectFillStyle.None;
            caption.Shadow.Visible = false;
            caption.TextStyle.Font = new WpfFont("Segoe UI", 12, "12", true);
            caption.TextStyle.Color = ChartPalette.Current.Captions;

            v.Annotations.Add(caption);
            return caption;
        }

        /// <summary>Keeps the captions on the axes of the segments they name - a caption follows its axis when the range changes and is hidden along with its segment</summary>

        protected void PlaceCaptions()
        {
            // chart is null after Dispose, and the captions cannot be reached then.
            if (chart == null || captions.Count == 0) { return; } // also while disposing - the captions live on the annotations of the view

            ViewXY v = chart.ViewXY;
            AxisX time = v.XAxes[0];

            // Axes that left the view are forgotten, so a new axis can get its handler.
            captionAxes.RemoveWhere(y => !v.YAxes.Contains(y));

            foreach (KeyValuePair<int, AnnotationXY> entry in captions)
            {
                AnnotationXY caption = entry.Value;
                // A segment with no Y axis hides its caption.
                AxisY axis = v.GetYAxesInSegment(entry.Key).Count > 0 ? v.GetYAxesInSegment(entry.Key)[0] : null;

                caption.Visible = axis != null && IsSegmentShown(entry.Key);
                if (axis is null) { continue; }

                caption.AssignYAxisIndex = v.YAxes.IndexOf(axis);
                // The caption targets the left end of the time axis and the top of its axis; the
                // anchor and offset in NewCaption move the text inside from there.
                caption.TargetAxisValues.SetValues(time.Minimum, axis.Maximum);

                if (captionAxes.Add(axis)) // add every axis once, as the coming and going axes add up
                {
                    axis.RangeChanged += CaptionAxis_RangeChanged;
                }
            }
        }

        private void CaptionXAxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            foreach (AnnotationXY caption in captions.Values)
            {
                caption.TargetAxisValues.X = e.NewMin;
            }

            if (chart == null) { return; }

            // the read outs stay at the left edge of the time axis too
            foreach (SampleDataSeries s in chart.ViewXY.SampleDataSeries)
            {
                if (s.Tag is SeriesEventMarker legendBox)
                {
                    legendBox.XValue = e.NewMin;
                }
            }
        }

        private void CaptionAxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            if (!(sender is AxisY axis) || chart == null) { return; }
            int axisIndex = chart.ViewXY.YAxes.IndexOf(axis);
            if (axisIndex < 0) { return; }

            foreach (AnnotationXY caption in captions.Values)
            {
                // Captions are matched to the axis by index; only Y is followed here, and X is
                // handled by CaptionXAxis_RangeChanged.
                if (caption.AssignYAxisIndex == axisIndex) { caption.TargetAxisValues.Y = e.NewMax; }
            }
        }

        /// <summary>The caption of a segment, if there is one</summary>
        internal AnnotationXY CaptionOf(int segmentIndex)
        {
            return captions.TryGetValue(segmentIndex, out AnnotationXY caption) ? caption : null;
        }

        #endregion Captions

        #region Tracking of folded series

        /// <summary>The tracking goes along with the drawing - a series that isn't drawn is not followed by the cursor</summary>
        private void SetTracked(SampleDataSeries series, bool shown)
        {
            // Only series that were tracking when folded are remembered, so a series whose
            // tracking was off by choice stays off when its segment is shown again. Folding twice
            // changes nothing the second time.
            if (!shown && series.CursorTrackEnabled)
            {
                series.CursorTrackEnabled = false;
                trackingFolded.Add(series);
            }
            else if (shown && trackingFolded.Remove(series))
            {
                series.CursorTrackEnabled = true;
            }
        }

        /// <summary>The tracking ends up with the series the tracked one is handed over to</summary>
        protected void TrackInstead(SampleDataSeries from, SampleDataSeries to)
        {
            // If from was folded, to takes its place folded and untracked. Otherwise to is
            // tracked, whatever from's setting was.
            bool wasTracked = trackingFolded.Remove(from);

            from.CursorTrackEnabled = false;
            to.CursorTrackEnabled = !wasTracked;
            if (wasTracked) { trackingFolded.Add(to); }
        }

        /// <summary>Is a stack segment actually drawn - shown and non-zero height</summary>
        protected bool IsSegmentShown(int index)
        {
            YAxisSegmentList segments = chart.ViewXY.AxisLayout.Segments;
            return index >= 0 && index < segments.Count && IsShown(segments[index]);
        }

        private static bool IsShown(YAxisSegment segment)
        {
            // Segments that are not a CreateSegment count as shown while their height is above
            // zero.
            return !(segment is CreateSegment own) ? segment.Height > 0 : own.ShowSegment;
        }

        #endregion Tracking of folded series

        // partition Y axes

        protected void CreateGenericYAxes()
        {
            positionAxis = CreateYAxis(positionSegmentIndex);
            positionAxis.Title.Text = "Position";
            positionAxis.ZoomingEnabled = true;

            speedAxis = CreateYAxis(speedSegmentIndex);
            speedAxis.Title.Text = "Speed";

            torqueAxis = CreateYAxis(torqueSegmentIndex);
            torqueAxis.Title.Text = "Torque";

            ToDefaultRange(positionAxis, Properties.Settings.Default.ChartMinPosition, Properties.Settings.Default.ChartMaxPosition);
            ToDefaultRange(speedAxis, Properties.Settings.Default.ChartMinSpeed, Properties.Settings.Default.ChartMaxSpeed);
            ToDefaultRange(torqueAxis, Properties.Settings.Default.ChartMinTorque, Properties.Settings.Default.ChartMaxTorque);
        }

        private static void ToDefaultRange(AxisY y, double min, double max)
        {
            // The resulting lo and hi become both the current range and the revert range that
            // IsRevert compares against.
            ChartRanges.For(0, 0, 0, min, max, out double lo, out double hi);

            y.RangeRevertMinimum = lo;
            y.RangeRevertMaximum = hi;
            y.SetRange(lo, hi);
        }

        private AxisY CreateYAxis(int segmentIndex)
        {
            AxisY y = new AxisY(chart.ViewXY) { SegmentIndex = segmentIndex };
            y.AllowUserInteraction = true;
            y.ZoomingEnabled = true;

            ChartPalette.Current.StyleAxis(y);

            chart.ViewXY.YAxes.Add(y);
            return y;
        }

        protected SampleDataSeries CreateSampleDataSeries(AxisY y, Color c)
        {
            SampleDataSeries s = new SampleDataSeries(chart.ViewXY, chart.ViewXY.XAxes[0], y)
            {
                AllowUserInteraction = false,
                LineStyle = 
                    {
                        Color = c,
                        Width = 2,
                        AntiAliasing = LineAntialias.Normal, 
                    },
                Title = 
                    {
                        Visible = false,
                        Color = c,
                        HorizontalAlign = AlignmentHorizontal.Left,
                        VerticalAlign = AlignmentVertical.Center,
                        AllowUserInteraction = false
                    },
                PointsVisible = false,
                Visible = true,
                LimitYToStackSegment = true,
                SampleFormat = SampleFormat.DoubleFloat,
                FirstSampleTimeStamp = 0,
                ScrollModePointsKeepLevel = 20, 
                ScrollingStabilizing = true
            };
            chart.ViewXY.SampleDataSeries.Add(s);

            return s;
        }

        protected void RemoveSampleDataSeries(SampleDataSeries s)
        {
            int sIndex = chart.ViewXY.SampleDataSeries.IndexOf(s);
            if (sIndex != -1)
            {
                chart.ViewXY.SampleDataSeries.RemoveAt(sIndex);
            }

            // The series is disposed even when it was not in the view.
            s.Dispose(); // the title and the marker are owned by the series, done by disposing of the series
        }

        // fit functions

        public void FitSeries(SampleDataSeries s, AxisY y) // specific for time-line
        {
            if (y == null || s == null) { return; }
            Updating = true;

            // Min and Max throw on an empty sample array, so the series must hold samples. The
            // margin is 10% of each end's magnitude. For example, min -50 becomes -55 and max 200
            // becomes 220, while an end at 0 gets no margin.
            double actualMin = s.SamplesDouble.Min();
            actualMin = actualMin - Math.Abs(actualMin * 0.1);
            double actualMax = s.SamplesDouble.Max();
            actualMax = actualMax + Math.Abs(actualMax * 0.1);

            // The axis is only ever widened here, never narrowed.
            if (actualMin < y.Minimum)
                y.Minimum = actualMin;
            if (actualMax > y.Maximum)
                y.Maximum = actualMax;

            Updating = false;
        }

        public void FitValue(double value, AxisY y)
        {
            if (y == null) { return; }

            Updating = true;
            // Only a value outside the range moves it, with a 10% margin. For example, 120 over a
            // maximum of 100 gives a maximum of 132.
            if (value < y.Minimum)
                y.Minimum = value - Math.Abs(value * 0.1);
            if (value > y.Maximum)
                y.Maximum = value + Math.Abs(value * 0.1);
            Updating = false;
        }

        // events

        private void Chart_ChartMessage(ChartMessageInfo info)
        {
            Log.Warn($"{info.Description} [{info.Details}] ({info.Source.GetType()})");
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                AppTheme.Changed -= AppTheme_Changed;

                if (chart != null)
                {
                    // the axes and the segments are disposed of by hand
                    foreach (AxisY yAxis in chart.ViewXY.YAxes) { yAxis.Dispose(); }
                    chart.ViewXY.YAxes.Clear();

                    foreach (YAxisSegment segment in chart.ViewXY.AxisLayout.Segments) { segment.Dispose(); }
                    chart.ViewXY.AxisLayout.Segments.Clear();

                    // The manager is detached from the chart before either of them is disposed.
                    chart.ChartManager = null; // http://www.arction.com/lightningchart/memory-garbage-collecting/

                    cm.Dispose();
                    cm = null;

                    chart.Dispose();
                    chart = null;
                }
            }
        }

        #endregion IDisposable
    }
}
