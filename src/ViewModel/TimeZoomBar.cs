using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.CustomControls;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.SeriesXY;
using LightningChartLib.WPF.Charting.Views;
using LightningChartLib.WPF.Charting.Views.ViewXY;

namespace CyreNia.ViewModel {

   /// <summary>
   /// The chart's movable view window as drawn along the full time range.
   /// </summary>
   public sealed class TimeZoomBar : IDisposable {
      private readonly LightningChart chart;
      private ZoomBar bar;
      private LightningChart inner;
      private LineSeriesCursor cursor;
      private bool cursorPressed;

      /// <summary>
      /// Both are read on every use, so a theme change takes effect on the next Tidy without
      /// caching.
      /// </summary>
      private static Color ShadeColour => ChartPalette.Current.ZoomShade;
      private static Color EdgeColour => AppTheme.ShownPrimary;

      /// <summary>
      /// Wraps the chart.
      /// </summary>
      /// <param name="chart">The chart that owns this bar.</param>
      public TimeZoomBar(LightningChart chart) {
         if (chart == null) {
            throw new ArgumentNullException(nameof(chart));
         }
         this.chart = chart;
         // A local copy is passed by ref, so nothing the call does to the reference can reach the
         // readonly field.
         LightningChart owner = chart;
         bar = new ZoomBar(ref owner) {
            MarginToAdd = 0
         };
         inner = bar.GetInnerChart();
         cursor = new LineSeriesCursor(inner.ViewXY,
                                       inner.ViewXY.XAxes[0]) {
            Style = CursorStyle.PointTracking,
            SnapToPoints = false,
            ValueAtXAxis = 0
         };
         // The cursor takes its colour and width from the chart's first cursor when there is one,
         // or else the palette colour at width 3.
         LineSeriesCursor source = chart.ViewXY.LineSeriesCursors.Count > 0
                                   ? chart.ViewXY.LineSeriesCursors[0] : null;
         cursor.LineStyle.Color = source == null ? ChartPalette.Current.Cursor
                                                 : source.LineStyle.Color;
         cursor.LineStyle.Width = source == null ? 3 : source.LineStyle.Width;
         cursor.DraggedByUser += Cursor_DraggedByUser;
         cursor.MouseDown += Cursor_MouseDown;
         inner.ViewXY.LineSeriesCursors.Add(cursor);
         // Passing true means the handler runs even when the chart has already marked the button
         // release handled, so a release anywhere over the bar is seen.
         bar.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                        new MouseButtonEventHandler(Bar_MouseUp), true);
         bar.SizeChanged += Bar_SizeChanged;
         Tidy();
         AppTheme.Changed += AppTheme_Changed;
      }

      /// <summary>
      /// Which of the chart's series the bar is showing.
      /// </summary>
      private Func<SampleDataSeries, bool> shows = NoSeries;

      /// <summary>
      /// The chart <i>inside</i> the bar.
      /// </summary>
      internal LightningChart Inner { get { return inner; } }

      private void Bar_SizeChanged(object sender, SizeChangedEventArgs e) {
         PlaceGrips();
      }

      /// <summary>
      /// Lines the grips up with the chart's own view window.
      /// </summary>
      public void PlaceGrips() {
         if (inner == null) {
            return;
         }
         AxisX axis = chart.ViewXY.XAxes[0];
         PlaceGrips(axis.Minimum, axis.Maximum);
      }

      /// <summary>
      /// Lines the grips up with a view window.
      /// </summary>
      public void PlaceGrips(double windowStart, double windowEnd) {
         if (inner == null) {
            return;
         }
         ViewXY view = inner.ViewXY;
         List<ChartEventMarker> grips = view.ChartEventMarkers
                                          .Where(m => m.AllowUserInteraction)
                                          .ToList();
         // Exactly two interactive markers are taken as the window's grips; any other count leaves
         // every grip where it is.
         if (grips.Count != 2) {
            return;
         }
         AxisX axis = view.XAxes[0];
         Rect viewport = ((View2D)view).GetMarginsRect(true);
         double range = axis.Maximum - axis.Minimum;
         // A bar that isn't laid out yet, or an empty axis range, would make the seconds-per-pixel
         // scale zero, infinite or negative.
         if (viewport.Width <= 0 || range <= 0) {
            return;
         }
         inner.BeginUpdate();
         try {
            // The left grip measures from the range's start and the right one from its end, each
            // pushing outward on its own side.
            PlaceGrip(grips[0], windowStart - axis.Minimum, -1, range / viewport.Width);
            PlaceGrip(grips[1], axis.Maximum - windowEnd, 1, range / viewport.Width);
         } finally {
            inner.EndUpdate();
         }
      }

      /// <summary>
      /// Lines one grip up, offset by half its width to whichever side suits how close
      /// it is to the edge of the range.
      /// </summary>
      /// <param name="grip">The grip to move.</param>
      /// <param name="toTheEdge">How far the window's edge is from the range's edge, in
      /// axis units.</param>
      /// <param name="outward">The direction outward of the viewport's edge the grip is on.</param>
      /// <param name="secondsPerPixel">Axis units per graphics pixel of the viewport.</param>
      private static void PlaceGrip(ChartEventMarker grip, double toTheEdge, int outward,
                                    double secondsPerPixel) {
         double wide = grip.Symbol.Width;
         // Example: a 15 px grip over a 500 px viewport of a 100 s range spans 3 s. Half its width
         // floors to 7. The left grip (outward -1) sits at -7 when its window edge is 3 s or more
         // from the range start. It flips inward to +7 when the edge is closer, so it stays inside
         // the viewport.
         int offset = (int)Math.Floor(wide / 2) *
                      (toTheEdge < wide * secondsPerPixel ? -outward : outward);
         if (grip.Offset.X != offset) {
            grip.Offset.X = offset;
         }
      }

      /// <summary>
      /// The default <see cref="shows"/>.
      /// </summary>
      private static bool NoSeries(SampleDataSeries series) { return false; }

      /// <summary>The chart that owns the bar.</summary>
      public LightningChart Chart { get { return chart; } }

      /// <summary>
      /// The bar, as a single piece of graphics, for the chart that owns it to lay out.
      /// </summary>
      public FrameworkElement Element { get { return bar; } }

      /// <summary>
      /// Raised while the cursor is dragged along the bar, at the new position.
      /// </summary>
      /// <seealso cref="CursorReleased"/>
      public event EventHandler<double> CursorDragged;
      /// <summary>
      /// Raised once the cursor is let go, wherever the mouse is released over the bar.
      /// </summary>
      public event EventHandler CursorReleased;

      /// <summary>The cursor's position on the bar's X axis.</summary>
      public double CursorSeconds { get { return cursor.ValueAtXAxis; } }

      /// <summary>
      /// Tidies the bar again, unless it or the chart's view is gone.
      /// </summary>
      internal void Repaint() {
         // Tidy dereferences the inner view and the chart's first X axis, so a disposed bar or a
         // cleared chart view must stop here.
         if (bar == null || inner == null || chart.ViewXY == null) {
            return;
         }
         Tidy();
      }

      /// <summary>Whether the chart's view has been cleared.</summary>
      internal bool ChartGone { get { return chart.ViewXY == null; } }

      /// <summary>
      /// Lets go of the bar and its handlers.
      /// </summary>
      public void Dispose() {
         if (bar == null) {
            return;
         }
         // The theme event is reached through the type, so an unremoved handler would keep this
         // instance reachable after disposal.
         AppTheme.Changed -= AppTheme_Changed;
         cursor.DraggedByUser -= Cursor_DraggedByUser;
         cursor.MouseDown -= Cursor_MouseDown;
         bar.SizeChanged -= Bar_SizeChanged;
         // A new delegate for the same method and target compares equal, so this removes the
         // handler added in the constructor.
         bar.RemoveHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                           new MouseButtonEventHandler(Bar_MouseUp));
         // The fields are cleared even if disposing throws. A second Dispose then returns early,
         // and Repaint does nothing.
         try {
            bar.Dispose();
         } finally {
            bar = null;
            inner = null;
            cursor = null;
         }
      }

      /// <summary>
      /// Chooses which series the bar shows.
      /// </summary>
      /// <param name="which">Which of the chart's series to show; <c>null</c> for none of
      /// them.</param>
      public void Show(Func<SampleDataSeries, bool> which) {
         // A null choice falls back to NoSeries, so shows is never null when Tidy calls it.
         shows = which ?? NoSeries;
         Tidy();
      }

      /// <summary>
      /// Whether the bar has at least as many Y axes as the chart.
      /// </summary>
      public bool CanRefresh {
         get { return inner.ViewXY.YAxes.Count >= chart.ViewXY.YAxes.Count; }
      }

      /// <summary>
      /// Invalidates the bar's series and tidies it again.
      /// </summary>
      /// <seealso cref="Show"/>
      public void Refresh() {
         bar.Invalidate(InvalidateSeries.Range);
         Tidy();
      }

      /// <summary>
      /// Whether the bands the bar shades match the chart's current window and its
      /// full range.
      /// </summary>
      public bool WindowInStep {
         get {
            AxisX axis = chart.ViewXY.XAxes[0];
            int i = 0;
            foreach (Band band in inner.ViewXY.Bands) {
               if (band.AllowUserInteraction) {
                  // The interactive band is the window and must span the chart's current X range.
                  if (!Near(band.ValueBegin, axis.Minimum)
                      || !Near(band.ValueEnd, axis.Maximum)) {
                     return false;
                  }
                  continue;
               }
               // The first non-interactive band must shade from the full range's start to the
               // window. The second must shade from the window to the range's end; any later ones
               // are not checked.
               double begin = i == 0 ? axis.RangeRevertMinimum : axis.Maximum;
               double end = i == 0 ? axis.Minimum : axis.RangeRevertMaximum;
               if (i < 2 && (!Near(band.ValueBegin, begin) || !Near(band.ValueEnd, end))) {
                  return false;
               }
               i++;
            }
            return true;
         }
      }

      /// <summary>Within floating point, at the window's own scale.</summary>
      private static bool Near(double a, double b) {
         // The tolerance is relative above magnitude 1 and absolute below it. Against 3600 it
         // allows 0.0036, against 0.5 it allows 1E-6.
         return Math.Abs(a - b) <= 1E-6 * Math.Max(1, Math.Abs(b));
      }

      /// <summary>
      /// Moves the cursor to the given seconds, clamped to the bar's range; nothing is raised.
      /// </summary>
      public void MoveCursor(double seconds) {
         double clamped = OnTheBar(seconds);
         if (Math.Abs(cursor.ValueAtXAxis - clamped) > 1E-9) {
            cursor.ValueAtXAxis = clamped;
         }
      }

      /// <summary>
      /// The given seconds, limited to the bar's X range and never negative.
      /// </summary>
      private double OnTheBar(double seconds) {
         AxisX axis = inner.ViewXY.XAxes[0];
         // The low end is never negative, and the high end never falls below it. Example: an axis
         // of -5..120 clamps 130 to 120 and -3 to 0.
         double low = Math.Max(0, axis.Minimum), high = Math.Max(low, axis.Maximum);
         return Math.Max(low, Math.Min(high, seconds));
      }

      /// <summary>
      /// Keeps the dragged cursor on the bar and raises <see cref="CursorDragged"/>.
      /// </summary>
      private void Cursor_DraggedByUser(object sender, MouseEventArgs e) {
         // Clamped after the drag, so the cursor can't rest off the bar, and listeners always get
         // the clamped value.
         double seconds = OnTheBar(cursor.ValueAtXAxis);
         if (Math.Abs(cursor.ValueAtXAxis - seconds) > 1E-9) {
            cursor.ValueAtXAxis = seconds;
         }
         // The handler is copied first so an unsubscribe between the check and the call can't
         // leave it null.
         var handler = CursorDragged;
         if (handler != null) {
            handler(this, seconds);
         }
      }

      private void Cursor_MouseDown(object sender,
                                    MouseEventArgs e) {
         cursorPressed = true;
      }

      private void Bar_MouseUp(object sender, MouseButtonEventArgs e) {
         // Release is reported only for a press that began on the cursor; presses elsewhere on the
         // bar raise nothing.
         if (!cursorPressed) {
            return;
         }
         cursorPressed = false;
         var handler = CursorReleased;
         if (handler != null) {
            handler(this, EventArgs.Empty);
         }
      }

      /// <summary>
      /// Whether the visible samples on a Y axis stay within a range that
      /// <see cref="ChartRanges.Moves"/> does not flag.
      /// </summary>
      /// <remarks>False when there are no such samples.</remarks>
      private static bool ValuesStill(ViewXY view, int index) {
         bool found = false;
         double lo = double.MaxValue, hi = double.MinValue;
         foreach (SampleDataSeries series in view.SampleDataSeries) {
            if (!series.Visible || series.AssignYAxisIndex != index || series.SamplesDouble == null) {
               continue;
            }
            // Only the first PointCount samples count, bounded by the array's length.
            int count = Math.Min(series.PointCount, series.SamplesDouble.Length);
            for (int i = 0; i < count; i++) {
               double y = series.SamplesDouble[i];
               found = true;
               if (y < lo) {
                  lo = y;
               }
               if (y > hi) {
                  hi = y;
               }
               // This stops at the first point where the running range is flagged.
               if (ChartRanges.Moves(lo, hi)) {
                  return false;
               }
            }
         }
         return found;
      }

      /// <summary>
      /// Strips the bar down to bare panes styled from the current theme, shows the chosen
      /// series against the chart's full range, and lines the grips up.
      /// </summary>
      private void Tidy() {
         ViewXY view = inner.ViewXY;
         SampleDataSeriesList series = chart.ViewXY.SampleDataSeries;
         inner.BeginUpdate();
         try {
            inner.Title.Visible = false;
            inner.ChartBackground.Color = ChartBase.PageColour;
            inner.ChartBackground.GradientColor = ChartBase.PageColour;
            inner.ChartBackground.GradientFill = GradientFill.Solid;
            view.GraphBackground.Color = ChartBase.GraphColour;
            view.GraphBackground.GradientColor = ChartBase.GraphColour;
            view.GraphBackground.GradientFill = GradientFill.Solid;
            foreach (AxisX x in view.XAxes) {
               // Axes are restyled both from the library's defaults and from the previous palette.
               // This covers a fresh bar and a theme change alike.
               ChartPalette.Restyle(x, ChartPalette.LightningChart, ChartPalette.Current);
               ChartPalette.Restyle(x, ChartPalette.Previous, ChartPalette.Current);
            }
            ChartPalette.Restyle(view, ChartPalette.LightningChart, ChartPalette.Current);
            ChartPalette.Restyle(view, ChartPalette.Previous, ChartPalette.Current);
            foreach (ChartEventMarker grip in view.ChartEventMarkers
                                                  .Where(m => m.AllowUserInteraction)) {
               grip.Symbol.BitmapImageTintColor = ChartPalette.Current.GripTint;
            }
            cursor.LineStyle.Color = ChartPalette.Swap(cursor.LineStyle.Color,
                                                       ChartPalette.Previous.Cursor,
                                                       ChartPalette.Current.Cursor);
            foreach (LegendBoxXY legend in view.LegendBoxes) {
               legend.Visible = false;
            }
            foreach (AxisY y in view.YAxes) {
               y.Visible = false;
            }
            AxisX axis = chart.ViewXY.XAxes[0];
            // The bar spans the chart's full range only when that range is non-empty; otherwise
            // its X range is left as it is.
            if (axis.RangeRevertMaximum > axis.RangeRevertMinimum) {
               view.XAxes[0].SetRange(axis.RangeRevertMinimum,
                                      axis.RangeRevertMaximum);
            }
            YAxisSegmentList segments = view.AxisLayout.Segments;
            // This collapses the bar to a single pane: the first segment keeps a height of at
            // least 1, and all others get 0 with no gap.
            if (segments.Count > 0 && segments[0].Height <= 0) {
               segments[0].Height = 1;
            }
            for (int segment = 1; segment < segments.Count; segment++) {
               segments[segment].Height = 0;
            }
            view.AxisLayout.SegmentsGap = 0;
            for (int i = 0; i < view.SampleDataSeries.Count; i++) {
               SampleDataSeries drawn = view.SampleDataSeries[i];
               // Bar series pair with chart series by index; bar series past the chart's count
               // stay hidden.
               drawn.Visible = i < series.Count && shows(series[i]);
               drawn.LineStyle.Width = 1;
            }
            AxisYList yaxes = chart.ViewXY.YAxes;
            for (int i = 0; i < view.YAxes.Count && i < yaxes.Count; i++) {
               AxisY source = view.YAxes[i];
               // The chart's Y range is copied only when Moves flags it, and then only when the
               // bar's own range isn't flagged or its visible samples keep still.
               if ((!ChartRanges.Moves(source.Minimum, source.Maximum)
                    || ValuesStill(view, i))
                   && ChartRanges.Moves(yaxes[i].Minimum, yaxes[i].Maximum)) {
                  source.SetRange(yaxes[i].Minimum, yaxes[i].Maximum);
               }
            }
            foreach (PointLineSeries line in view.PointLineSeries) {
               line.Visible = false;
            }
            foreach (FreeformPointLineSeries line in view.FreeformPointLineSeries) {
               line.Visible = false;
            }
            foreach (ChartEventMarker marker in view.ChartEventMarkers) {
               marker.Label.Visible = false;
            }
            // The interactive band is the window and gets an edge. The others are the shading
            // outside the window.
            foreach (Band band in view.Bands) {
               if (band.AllowUserInteraction) {
                  band.BorderColor = EdgeColour;
                  band.BorderWidth = 1.5;
               } else {
                  band.Fill.Color = ShadeColour;
                  band.Fill.GradientColor = ShadeColour;
                  band.Fill.GradientFill = GradientFill.Solid;
               }
            }
         } finally {
            inner.EndUpdate();
         }
         // This runs after the update batch closes; PlaceGrips opens its own batch.
         PlaceGrips();
      }

      /// <summary>
      /// Redraws along the app's new theme.
      /// </summary>
      private void AppTheme_Changed(object sender, EventArgs e) {
         Repaint();
      }
   }

   /// <summary>
   /// A <see cref="ValueRangePalette"/> driven by a threshold line: values beyond the
   /// threshold either way are drawn in the flag colour, values within it in the line's
   /// own colour.
   /// </summary>
   public class ThresholdPalette : ValueRangePalette, IDisposable {

      /// <summary>The chart this belongs to, needed for batching updates.</summary>
      private LightningChart chart;
      /// <summary>The threshold line whose value this follows.</summary>
      private ThresholdLine trigger;
      /// <summary>The series this palette colours.</summary>
      private IChartNode owner;

      /// <summary>
      /// Hooks up to the threshold line and sets up the steps.
      /// </summary>
      public ThresholdPalette(LightningChart chart, ThresholdLine trigger,
                              IChartNode owner) : base(owner) {
         this.chart = chart;
         this.trigger = trigger;
         this.owner = owner;
         // The subscription comes before Initialize, so a value change during setup still reaches
         // Update.
         this.trigger.Trigger.ValueChanged += trigger_ValueChanged;
         Initialize();
      }

      /// <summary>Unhooks from the threshold line and disposes the steps.</summary>
      protected override void Dispose(bool disposing) {
         base.Dispose(disposing);
         if (disposing) {
            // The trigger may have let go of its value object, so removal is skipped then.
            if (trigger.Trigger != null) {
               trigger.Trigger.ValueChanged -= trigger_ValueChanged;
            }
            if (Steps != null) {
               Steps.ForEach(v => v.Dispose());
               Steps.Clear();
            }
         }
      }

      /// <summary>
      /// Follows the trigger's new value.
      /// </summary>
      private void trigger_ValueChanged(object sender,
                                        ValueChangedEventArgs e) {
         Update(e.NewValue);
      }

      /// <summary>
      /// Initialises the palette's three steps.
      /// </summary>
      private void Initialize() {
         chart.BeginUpdate();
         foreach (PaletteStep step in Steps) {
            step.Dispose();
         }
         Steps.Clear();
         // The steps run flag, line colour, flag. The owner must be a SampleDataSeries, or the
         // cast on the middle step throws.
         Steps.Add(new PaletteStep(this, Utilities.ConvertColour(Properties.Settings.Default.OverThreshold), 0));
         Steps.Add(new PaletteStep(this, ((PointLineSeriesBase) (SampleDataSeries) owner).LineStyle.Color, 0));
         Steps.Add(new PaletteStep(this, Utilities.ConvertColour(Properties.Settings.Default.OverThreshold), 0));
         Type = PaletteType.Uniform;
         chart.EndUpdate();
      }

      /// <summary>
      /// Updates the steps from the threshold's value.
      /// </summary>
      /// <param name="threshold">The threshold's value.</param>
      public void Update(double threshold) {
         chart.BeginUpdate();
         // Example: a threshold of 5 gives MinValue -15 and step maxima -5, 5 and 15. Values up to
         // -5 are flagged, -5..5 take the line's colour, and 5..15 are flagged.
         MinValue = -1 * threshold - 10;
         Steps[0].MaxValue = MinValue + 10;         //flag below
         Steps[1].MaxValue = threshold;             //line's own
         Steps[2].MaxValue = threshold + 10;        //flag above
         chart.EndUpdate();
      }
   }
}
