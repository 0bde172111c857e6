/*
 * EditChart extends CreateChart to edit one loaded profile's recorded or speed series against a
 * grid of points. CreateEditGraph binds editSeries to that series, fills its samples from the
 * points and adds one RecordedMarker per point. UpdateSpline then derives the other series and the
 * spline from the edited samples and sends EditedTakeMessage. Later grid changes arrive through
 * UpdateEditChart, ChangeEditValue(s) and ChangeEditSelection, each inside Updating = true. The
 * mouse handlers follow a press, release and click gesture and raise EmptyAreaClicked only when
 * ClearSelectionRule.ChartClickClears agrees. Most public methods do nothing while editSeries is
 * null, that is before CreateEditGraph or after DeleteEditGraph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using log4net;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.Markers;
using LightningChartLib.WPF.Charting.SeriesXY;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    public class EditChart : CreateChart
    {
        /// <summary>Raised when a left-click lands in the graph and nothing in it swallowed it.</summary>
        public event EventHandler EmptyAreaClicked;

        /// <summary>
        /// Null means no edit is in progress; nearly every method checks this first and returns.
        /// </summary>
        private LightningChartLib.WPF.Charting.SeriesXY.SampleDataSeries editSeries = null;
        /// <summary>
        /// Spacing between samples, taken from the points' Interval; SamplingFrequency is 1000
        /// divided by it, so 100 gives 10.
        /// </summary>
        private int interval = 100;
        /// <summary>
        /// Key into recordedSeries, speedSeries and splineSeries for the profile under edit.
        /// </summary>
        private Guid ID;
        private bool isSpeed;
        /// <summary>
        /// Numeric format passed to new markers; CreateEditGraph replaces it with "F" plus the
        /// requested decimals.
        /// </summary>
        private string valueFormat = "F4";

        /// <summary>
        /// While true the recorded markers take no part in the chart's interaction.
        /// </summary>
        public bool EditLocked { get; set; }

        // State of the current mouse gesture on the chart.
        private Point pressPosition;
        /// <summary>
        /// Modifiers at the press, compared with those at the release when deciding whether a click
        /// clears.
        /// </summary>
        private ModifierKeys pressModifiers;
        private bool pressInGraph;

        // Whether the cursor or a point took the current gesture.
        private bool cursorPressed;
        private bool pointTookClick;
        /// <summary>
        /// One gesture object shared by every marker, restarted on each press.
        /// </summary>
        private readonly MarkerGesture gesture = new MarkerGesture();

        public EditChart()
        {
            // Only the first line-series cursor is watched, and only if the view has one.
            chart.PreviewMouseDown += Chart_PreviewMouseDown;
            chart.PreviewMouseLeftButtonUp += Chart_PreviewMouseLeftButtonUp;
            chart.MouseClick += Chart_MouseClick;

            if (View.LineSeriesCursors.Count > 0)
                View.LineSeriesCursors[0].MouseDown += Cursor_MouseDown;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && chart != null)
            {
                // Unhooks exactly the handlers the constructor attached, so a disposed chart no
                // longer reaches this object.
                chart.PreviewMouseDown -= Chart_PreviewMouseDown;
                chart.PreviewMouseLeftButtonUp -= Chart_PreviewMouseLeftButtonUp;
                chart.MouseClick -= Chart_MouseClick;
                if (View.LineSeriesCursors.Count > 0)
                    View.LineSeriesCursors[0].MouseDown -= Cursor_MouseDown;
            }
            base.Dispose(disposing);
        }

        private void Chart_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // All gesture state is reset at each press so flags from an earlier gesture cannot
            // leak into this one.
            pressPosition = e.GetPosition(chart);
            pressModifiers = Keyboard.Modifiers;
            // Whether the press was in the graph is decided at the press.
            pressInGraph = View.GetMarginsRect(true).Contains(pressPosition);
            cursorPressed = false;
            pointTookClick = false;
            gesture.Begin();
        }

        private void Cursor_MouseDown(object sender, MouseEventArgs e)
        {
            // Marks the gesture as taken by the cursor, which stops the click from clearing the
            // selection.
            cursorPressed = true;
        }

        private void Chart_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every recorded marker is told to end any drag on left-button release.
            if (editSeries is null) return;
            foreach (var marker in editSeries.SeriesEventMarkers)
                if (marker is RecordedMarker recorded)
                    recorded.EndDrag();
        }

        /// <summary>
        /// Raises EmptyAreaClicked for a plain click in the graph that no marker or cursor took.
        /// </summary>
        private void Chart_MouseClick(object sender, MouseButtonEventArgs e)
        {
            // The gesture ends here either way.
            var clears = ClearSelectionRule.ChartClickClears(
                editSeries != null,
                pressInGraph, cursorPressed, pointTookClick || e.Handled, e.ChangedButton,
                pressModifiers, Keyboard.Modifiers,
                e.GetPosition(chart) - pressPosition,
                new Size(SystemParameters.MinimumHorizontalDragDistance,
                         SystemParameters.MinimumVerticalDragDistance));
            // The flags are reset before the early return, so the next gesture starts clean
            // whether or not this click clears.
            pressInGraph = cursorPressed = pointTookClick = false;

            // A handled event also counts as taken by a point, passed in through pointTookClick ||
            // e.Handled.
            if (!clears)
                return;

            // After the release has been handled.
            chart.Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)RaiseEmptyAreaClicked);
        }

        /// <summary>
        /// Runs later on the dispatcher, so the editor may have been deleted meanwhile; hence the
        /// second null check.
        /// </summary>
        private void RaiseEmptyAreaClicked()
        {
            if (chart is null || editSeries is null) return;

            EmptyAreaClicked?.Invoke(this, EventArgs.Empty);
        }

        private void AddMarker(RecordedSelectedObservableCollection dataPoints, int i, bool allowInteraction)
        {
            var point = dataPoints[i];
            // The marker reads EditLocked through a delegate, so later changes to it apply without
            // rebuilding; a drag offset is forwarded to the collection for this point.
            var marker = new RecordedMarker(editSeries, point, chart,
                                            dataPoints.Interval, () => EditLocked, valueFormat,
                                            delta => dataPoints.OffsetSelection(point, delta),
                                            gesture);
            marker.AllowUserInteraction = allowInteraction;
            marker.MouseClick += Marker_MouseClick;
            editSeries.SeriesEventMarkers.Add(marker);
        }

        /// <summary>A marker took the click.</summary>
        private void Marker_MouseClick(object sender, MouseEventArgs e)
        {
            pointTookClick = true;
        }

        public bool CreateEditGraph(RecordedSelectedObservableCollection dataPoints, bool isSpeed, Guid id, int valueDecimals)
        {
            // The speed flag picks which series is edited; the other one is rebuilt from it in
            // UpdateSpline.
            var series = isSpeed ? GetSpeedSeries(id) : GetRecordedSeries(id);
            // The editor needs the profile's series to be loaded in the chart.
            if (series is null || !HasProfile(id))
            {
                Log.ErrorFormat("EditChart: CreateEditGraph: the chart holds no {0} series for profile {1}; it has not been loaded.",
                                isSpeed ? "speed" : "recorded", id);
                return false;
            }

            Updating = true;
            ID = id;
            this.isSpeed = isSpeed;
            EditLocked = false;
            // Negative decimals are clamped: 2 gives "F2", -1 gives "F0".
            valueFormat = "F" + Math.Max(0, valueDecimals);
            editSeries = series;
            editSeries.PointsVisible = false;
            editSeries.SamplesDouble = dataPoints.Select(x => x.Y).ToArray();
            editSeries.Visible = true;
            editSeries.SamplingFrequency = 1000.0 / dataPoints.Interval;
            interval = dataPoints.Interval;

            // Markers accept user interaction only when FilterGain is not positive.
            var axIsVisible = true;
            if (dataPoints.FilterGain > 0)
                axIsVisible = false;

            // Old markers are cleared before one marker per point is added, so markers and samples
            // stay index-aligned.
            editSeries.SeriesEventMarkers.Clear();
            for (int i = 0; i < dataPoints.Count; i++)
                AddMarker(dataPoints, i, axIsVisible);
            UpdateSpline();

            ApplyPanes();
            // Updating is lowered before splitter and legend positions are recomputed.
            Updating = false;
            UpdateSplitterPositions();
            UpdateCursorLegendPositions();
            return true;
        }

        /// <summary>
        /// Null while nothing is being edited, otherwise whether the edited series is speed.
        /// </summary>
        public override bool? EditingSpeed => editSeries is null ? (bool?)null : isSpeed;

        public SampleDataSeries EditPositionSeries { get { return GetRecordedSeries(ID); } }

        /// <summary>
        /// Null when no spline exists for the edited profile.
        /// </summary>
        public SampleDataSeries SplinePositionSeries { get { return splineSeries.ContainsKey(ID) ? splineSeries[ID] : null; } }

        /// <summary>
        /// Rebuilds samples and markers from scratch, with the same FilterGain rule for interaction
        /// as CreateEditGraph.
        /// </summary>
        public void UpdateEditChart(RecordedSelectedObservableCollection dataPoints)
        {
            if (editSeries is null) return;
            Updating = true;
            interval = dataPoints.Interval;
            editSeries.SamplingFrequency = 1000.0 / dataPoints.Interval;
            editSeries.SamplesDouble = dataPoints.Select(x => x.Y).ToArray();

            editSeries.SeriesEventMarkers.Clear();
            for (int i = 0; i < dataPoints.Count; i++)
                AddMarker(dataPoints, i, !(dataPoints.FilterGain > 0));
            UpdateSpline();
            Updating = false;
        }

        public void ChangeEditValue(int index, double value)
        {
            // Out-of-range indices and an empty marker list are ignored without error.
            if (editSeries is null || editSeries.SeriesEventMarkers is null
                || editSeries.SeriesEventMarkers.Count == 0
                || index < 0 || index >= editSeries.SeriesEventMarkers.Count)
                return;

            Updating = true;

            var markers = editSeries.SeriesEventMarkers;
            // A RecordedMarker is given the value through SetValueQuietly; any other marker only
            // has YValue set.
            if (markers[index] is RecordedMarker recorded)
                recorded.SetValueQuietly(value);
            else
                markers[index].YValue = value;

            // The sample array is changed in place and the series invalidated, but only when the
            // index falls inside it.
            if (editSeries.SamplesDouble != null && index < editSeries.SamplesDouble.Length)
            {
                editSeries.SamplesDouble[index] = value;
                editSeries.InvalidateData();
            }

            UpdateSpline();
            Updating = false;
        }

        /// <summary>
        /// Applies a set of grid edits in one pass: each marker and sample is updated in place,
        /// and the spline once at the end.
        /// </summary>
        public void ChangeEditValues(RecordedSelectedObservableCollection points, IReadOnlyList<int> indices)
        {
            if (editSeries is null || editSeries.SeriesEventMarkers is null || points is null || indices is null)
                return;

            Updating = true;

            var samples = editSeries.SamplesDouble;

            foreach (var index in indices)
            {
                // Indices outside the point collection are skipped; the others update marker and
                // sample, then invalidate and recompute the spline once.
                if (index < 0 || index >= points.Count) continue;

                var point = points[index];

                // No marker found for the point leaves only the sample updated.
                MarkerFor(point, index)?.SetValueQuietly(point.Y, false);

                if (samples != null && index < samples.Length)
                    samples[index] = point.Y;
            }

            editSeries.InvalidateData();
            UpdateSpline();
            Updating = false;
        }

        /// <summary>
        /// Removes the markers only; editSeries stays bound and its samples untouched.
        /// </summary>
        public void ClearEditGraph()
        {
            if (editSeries is null) return;
            Updating = true;

            if (editSeries.SeriesEventMarkers != null)
                editSeries.SeriesEventMarkers.Clear();

            Updating = false;
        }

        public void ChangeEditSelection(List<DataGridPoint> changedList)
        {
            if (editSeries is null) return;

            Updating = true;
            foreach (var changedPoint in changedList)
            {
                // The marker index is derived from the point's X and the sample spacing; MarkerFor
                // tolerates an off-by-one result.
                int index = PointTiming.IndexAt(changedPoint.X, interval);

                if (MarkerFor(changedPoint, index) is RecordedMarker marker)
                    marker.IsSelected = changedPoint.IsSelected;
            }

            UpdateSpline();
            Updating = false;
        }

        /// <summary>
        /// The marker the chart drew for this point: at its index, or one either side.
        /// Null when none of them belongs to the point.
        /// </summary>
        private RecordedMarker MarkerFor(DataGridPoint point, int index)
        {
            // Candidates are tried in order index, index-1, index+1; index 5 checks 5, 4, 6, and
            // index 0 skips -1 and checks 0 then 1.
            foreach (var candidate in new[] { index, index - 1, index + 1 })
            {
                if (candidate < 0 || candidate >= editSeries.SeriesEventMarkers.Count)
                    continue;

                // A match requires the marker to hold this same point object, not just an equal
                // value.
                if (editSeries.SeriesEventMarkers[candidate] is RecordedMarker marker
                    && ReferenceEquals(marker.Point, point))
                    return marker;
            }

            return null;
        }

        public void DeleteEditGraph()
        {
            if (editSeries is null) return;

            Updating = true;
            // Markers go first, then the series is unbound, so ApplyPanes sees no edit in
            // progress.
            ClearEditGraph();
            editSeries = null;
            ApplyPanes();
            Updating = false;
            UpdateSplitterPositions();
            UpdateCursorLegendPositions();
        }

        private void UpdateSpline()
        {
            // An empty edit clears the recorded, speed and spline series together.
            if (editSeries.SamplesDouble.Length == 0)
            {
                recordedSeries[ID].Clear();
                speedSeries[ID].Clear();
                splineSeries[ID].Clear();
            }
            else
            {
                if (isSpeed)
                {
                    // Speed edits integrate to position starting from the first existing recorded
                    // sample, or from 0 when none exists.
                    if (recordedSeries[ID].SamplesDouble.Length != 0)
                        recordedSeries[ID].SamplesDouble = Utilities.SetPositionFromSpeed(editSeries.SamplesDouble, recordedSeries[ID].SamplesDouble[0], interval);
                    else
                        recordedSeries[ID].SamplesDouble = Utilities.SetPositionFromSpeed(editSeries.SamplesDouble, 0, interval);
                }
                else
                    speedSeries[ID].SamplesDouble = Utilities.SetSpeedFromPosition(editSeries.SamplesDouble, interval);

                // Both derived series take the edited sampling frequency so their time axes match.
                recordedSeries[ID].SamplingFrequency = editSeries.SamplingFrequency;
                speedSeries[ID].SamplingFrequency = editSeries.SamplingFrequency;

                // With fewer than two samples the spline is the recorded array itself rather than
                // a computed curve.
                if (recordedSeries[ID].SamplesDouble.Length < 2)
                    splineSeries[ID].SamplesDouble = recordedSeries[ID].SamplesDouble;
                else
                    splineSeries[ID].SamplesDouble = Utilities.CreateSplineData(recordedSeries[ID].SamplesDouble, interval);
            }

            // Tell the view model about the edited take.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(
                new EditedTakeMessage(ID, recordedSeries[ID].SamplesDouble, interval));
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(EditChart));
    }
}
