using LightningChartLib.WPF.Charting;
using LightningChartLib.WPF.Charting.EventMarkers;
using LightningChartLib.WPF.Charting.SeriesXY;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Chart marker for a recorded point that can be selected and dragged to edit its value.
    /// </summary>
    public sealed class RecordedMarker : SeriesEventMarker
    {
        /// <summary>
        /// The model point this marker shows. X is in milliseconds and Y is the sample value; the
        /// marker's own XValue is in seconds.
        /// </summary>
        private DataGridPoint dgPoint;
        private LightningChartLib.WPF.Charting.LightningChart chart; // The chart where the markers are
        private SampleDataSeries owner;  // The series containing the markers for a single segment
        private readonly int intervalMs;                        // Sample spacing of the owner series
        private readonly Func<bool> editLocked;                 // When set AND true the marker refuses edits
        private readonly string valueFormat;                    // Value format for the label
        private bool dragging;                                  // A drag is in progress
        private readonly Func<double, bool> groupDrag;          // Dragging a selected point moves the selected group
        private readonly MarkerGesture gesture;                 // Shared press/click gesture handling
        private bool isEnabled = true;

        public RecordedMarker(SeriesBaseXY owner, DataGridPoint dgp, LightningChartLib.WPF.Charting.LightningChart chart,
                              int intervalMs, Func<bool> editLocked, string valueFormat,
                              Func<double, bool> groupDrag, MarkerGesture gesture)
            : base(owner)
        {
            this.chart = chart;
            // The owner must be a SampleDataSeries, because the click and drag handlers read its
            // SeriesEventMarkers and SamplesDouble. Any other series type, or null, throws here.
            this.owner = owner as SampleDataSeries;
            if (this.owner == null)
            {
                throw new ArgumentNullException();
            }

            this.intervalMs = intervalMs;
            this.editLocked = editLocked;
            // A null or empty format falls back to four decimals, so 1.5 shows as "1.5000".
            this.valueFormat = string.IsNullOrEmpty(valueFormat) ? "F4" : valueFormat;
            this.groupDrag = groupDrag;
            this.gesture = gesture;
            dgPoint = dgp;

            // Set marker position from the data grid point
            XValue = dgPoint.X / 1000d; // X values in graph are seconds
            YValue = dgPoint.Y;

            // Show selected status
            IsSelected = dgPoint.IsSelected;

            // Set label
            RefreshLabel();
            // The text is filled in first, but the label stays hidden until the mouse is over the
            // marker.
            Label.Visible = false;
            ClipInsideGraph = true;
            // The marker follows the series vertically and snaps to its points horizontally. The
            // drag handler still resets X from the model time.
            VerticalPosition = SeriesEventMarkerVerticalPosition.TrackSeries;
            HorizontalPosition = SeriesEventMarkerHorizontalPosition.SnapToPoints;
            Visible = true;

            // Listen for user interaction
            PositionChanged += recordedMarker_PositionChanged;
            // These five subscriptions are undone in Dispose, so any handler added here must also
            // be removed there.
            this.MouseOverOn += recordedMarker_MouseOverOn;
            this.MouseOverOff += recordedMarker_MouseOverOff;
            this.MouseClick += recordedMarker_MouseClick;
            this.MouseDown += recordedMarker_MouseDown;
        }

        /// <summary>The data grid point shown by this marker.</summary>
        internal DataGridPoint Point
        {
            get { return dgPoint; }
        }

        /// <summary>
        /// Set whether this recorded point has been selected or not
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return dgPoint.IsSelected;
            }
            set
            {
                // Selection is stored on dgPoint, so the marker always reflects the model. The
                // update block batches the colour change into one redraw.
                chart.BeginUpdate();
                dgPoint.IsSelected = value;
                // Colours are read from the settings on every change, so edited colours apply at
                // the next selection change.
                Symbol.Color1 = value ? Utilities.ConvertColour(Settings.Default.RecordedGraphPointsSelected) : Utilities.ConvertColour(Settings.Default.RecordedGraphPoints);
                chart.EndUpdate();
            }
        }

        /// <summary>Gets or sets whether the marker is enabled.</summary>
        public bool IsEnabled
        {
            get { return isEnabled; }
            set
            {
                isEnabled = value;
            }
        }

        /// <summary>
        /// Start showing the tool tip
        /// </summary>
        void recordedMarker_MouseOverOn(object sender, System.Windows.Input.MouseEventArgs e)
        {
            SeriesEventMarker recordedMarker = sender as SeriesEventMarker;
            if (recordedMarker == null)
            {
                return;
            }

            chart.BeginUpdate();
            // The text is rebuilt on every hover so it shows values set with
            // SetValueQuietly(value, false) or changed by a group drag.
            RefreshLabel();
            recordedMarker.Label.Visible = true;
            chart.EndUpdate();
        }

        /// <summary>
        /// Stop showing the tool tip
        /// </summary>
        void recordedMarker_MouseOverOff(object sender, System.Windows.Input.MouseEventArgs e)
        {
            SeriesEventMarker recordedMarker = sender as SeriesEventMarker;
            if (recordedMarker == null || recordedMarker.Label == null)
            {
                return;
            }

            chart.BeginUpdate();
            try
            {
                recordedMarker.Label.Visible = false;
            }
            catch
            {
                // May have been partially disposed of through changing view
            }
            // EndUpdate sits outside the try, so it still pairs with BeginUpdate when hiding the
            // label throws.
            chart.EndUpdate();
        }

        /// <summary>
        /// Update the 'x:{0} y:{1}' tooltip label from the current point value.
        /// </summary>
        private void RefreshLabel()
        {
            // With X = 1234 ms, Y = 0.5 and format "F4", this gives "x:1.234 s y:0.5000". Both
            // numbers use the current culture.
            Label.Text = string.Format("x:{0:0.000} s y:{1}", dgPoint.X / 1000d, dgPoint.Y.ToString(this.valueFormat));
        }

        /// <summary>
        /// Ends a drag and hides the label.
        /// </summary>
        internal void EndDrag()
        {
            // This does nothing unless PositionChanged saw the Y value actually move.
            if (!dragging)
            {
                return;
            }

            dragging = false;
            chart.BeginUpdate();
            Label.Visible = false;
            chart.EndUpdate();
        }

        /// <summary>
        /// Pass the press on to the shared gesture.
        /// </summary>
        void recordedMarker_MouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // With no gesture, every click goes on to selection handling.
            if (gesture != null)
            {
                gesture.PressedOn(this);
            }
        }

        /// <summary>
        ///  Marker has been clicked, select it (option to add to selection using control or shift keys)
        /// </summary>
        void recordedMarker_MouseClick(object sender, System.Windows.Input.MouseEventArgs e)
        {
            RecordedMarker marker = sender as RecordedMarker;
            if (marker == null)
            {
                return;
            }

            // Right click - hide the tooltip (for the bit at the end of the drag)
            MouseButtonEventArgs mbe = e as MouseButtonEventArgs;
            // A right click only hides the label; the selection is left as it was.
            if (mbe != null && mbe.ChangedButton == MouseButton.Right)
            {
                chart.BeginUpdate();
                marker.Label.Visible = false;
                chart.EndUpdate();
                e.Handled = true; // Do not pass up the chain
                return;
            }

            // Let the gesture decide whether this click counts
            if (gesture != null && !gesture.ClickCounts(marker))
            {
                // The click is consumed so nothing further acts on a click the gesture rejected.
                e.Handled = true;
                return;
            }

            chart.BeginUpdate();
            // Shift is tested first, so Shift+Control behaves as Shift.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // Select everything from top to bottom (based loosely on Excel selection)
                SeriesEventMarker lastSelected = owner.SeriesEventMarkers.Cast<SeriesEventMarker>().FirstOrDefault(x => ((RecordedMarker)x).IsSelected);
                // lastSelected holds the first selected marker in collection order and
                // firstSelected the last. Both are null when nothing is selected, and both are
                // found before the clicked marker is selected.
                SeriesEventMarker firstSelected = owner.SeriesEventMarkers.Cast<SeriesEventMarker>().LastOrDefault(x => ((RecordedMarker)x).IsSelected);
                marker.IsSelected = true;
                // If nothing was selected before, only the clicked marker ends up selected.
                if (lastSelected != null)
                {
                    foreach (SeriesEventMarker seriesMarker in owner.SeriesEventMarkers)
                    {
                        RecordedMarker eMarker = seriesMarker as RecordedMarker;
                        if (seriesMarker == null)
                        {
                            return;
                        }

                        // The first test fills from the last selected marker forward to the click,
                        // the second fills from the click to the first selected marker, and the
                        // third fills from the first selected marker up to a click between the
                        // two. All bounds are exclusive. Example: with selected markers at 1 s and
                        // 3 s, a click at 5 s also selects the markers strictly between 3 s and 5
                        // s.
                        if ((marker.XValue > firstSelected.XValue && eMarker.XValue > firstSelected.XValue && eMarker.XValue < marker.XValue)
                            || (marker.XValue < lastSelected.XValue && eMarker.XValue > marker.XValue && eMarker.XValue < lastSelected.XValue)
                            || (marker.XValue > lastSelected.XValue && marker.XValue < firstSelected.XValue && eMarker.XValue > lastSelected.XValue && eMarker.XValue < marker.XValue))
                        {
                            eMarker.IsSelected = true;
                        }

                        e.Handled = true; // Cancel further actions
                    }
                }
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Add selection
                marker.IsSelected = !marker.IsSelected;
                e.Handled = true;
            }
            else
            {
                // Show this one only
                foreach (SeriesEventMarker seriesMarker in owner.SeriesEventMarkers)
                {
                    RecordedMarker eMarker = seriesMarker as RecordedMarker;
                    if (seriesMarker != null)
                    {
                        // Every marker is cleared before the clicked one is selected.
                        eMarker.IsSelected = false;
                    }
                }
                marker.IsSelected = true;

                // Put the marker back on its time position
                marker.XValue = marker.dgPoint.X / 1000d;
                e.Handled = true; // Cancel further actions, leave just this one selected only
            }
            chart.EndUpdate();
        }

        /// <summary>
        /// Refuse a drag: keep the marker where the model says it is.
        /// </summary>
        private void RefuseDrag()
        {
            // Unsubscribing stops the reset below from re-entering this handler. The finally block
            // restores the subscription even if an exception is thrown.
            PositionChanged -= recordedMarker_PositionChanged;
            chart.BeginUpdate();
            try
            {
                XValue = dgPoint.X / 1000d;
                YValue = dgPoint.Y;
            }
            finally
            {
                chart.EndUpdate();
                PositionChanged += recordedMarker_PositionChanged;
            }
        }

        /// <summary>
        /// Set the marker value without running the position changed handling.
        /// </summary>
        public void SetValueQuietly(double value)
        {
            // By default the label text is refreshed as well.
            SetValueQuietly(value, true);
        }

        /// <summary>
        /// As above; <paramref name="refreshLabel"/> controls whether the tooltip text is refreshed.
        /// </summary>
        public void SetValueQuietly(double value, bool refreshLabel)
        {
            // Same re-entry guard as RefuseDrag. No update block is opened here.
            PositionChanged -= recordedMarker_PositionChanged;
            try
            {
                YValue = value;
                // Passing false leaves the label text stale until the next hover refreshes it.
                if (refreshLabel)
                {
                    RefreshLabel();
                }
            }
            finally
            {
                PositionChanged += recordedMarker_PositionChanged;
            }
        }

        /// <summary>
        /// Put the marker back on its data grid point without running the position changed handling.
        /// </summary>
        private void PinQuietly()
        {
            // No update block is opened here, because the only caller already holds one open.
            PositionChanged -= recordedMarker_PositionChanged;
            try
            {
                XValue = dgPoint.X / 1000d;
                YValue = dgPoint.Y;
            }
            finally
            {
                PositionChanged += recordedMarker_PositionChanged;
            }
        }

        /// <summary>
        /// Marker has been dragged, update the point and the series
        /// </summary>
        void recordedMarker_PositionChanged(object sender, PositionChangedSeriesEventMarkerEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            // Tell the gesture a drag is happening
            if (gesture != null)
            {
                // The gesture is told about every move, including moves that are refused or that
                // do not change Y.
                gesture.Drag();
            }

            // Only a Y change counts as a drag, so a horizontal snap alone does not set the flag.
            if (!Utilities.AboutEqual(e.Y, dgPoint.Y))
            {
                dragging = true;
            }

            // Edits are locked, put the marker back
            if (editLocked != null && editLocked())
            {
                // This returns before BeginUpdate, so the refused path leaves no update block
                // open.
                RefuseDrag();
                return;
            }

            e.CancelRendering = true;
            chart.BeginUpdate();

            // Let a group drag move the selected points; if it handled the drag, put this marker back on its point
            if (groupDrag != null && groupDrag(e.Y - dgPoint.Y))
            {
                // groupDrag received the offset from the unchanged model value; dragging from 2.0
                // to 2.5 passes 0.5. This path must end the update block itself before returning.
                RefreshLabel();
                PinQuietly();
                chart.EndUpdate();
                return;
            }

            // Always show just this one when dragging one point
            foreach (SeriesEventMarker seriesMarker in owner.SeriesEventMarkers)
            {
                ((RecordedMarker)seriesMarker).IsSelected = false;
            }
            ((RecordedMarker)e.Marker).IsSelected = true;

            // Refresh display of marker
            dgPoint.Y = e.Y; // Update model
            // The model is updated before the label and the marker, so both show the new value.
            RefreshLabel();
            // X is reset from the model, so a drag can only change the value, never the time.
            e.Marker.XValue = dgPoint.X / 1000d;
            e.Marker.YValue = dgPoint.Y;

            // Update the sample at this point's index, then redraw
            int index = PointTiming.IndexAt(dgPoint.X, this.intervalMs);
            // If there are no samples or the index is out of range, the model and marker still
            // change but the series data does not. The series is still invalidated.
            if (owner.SamplesDouble != null && index >= 0 && index < owner.SamplesDouble.Length)
            {
                owner.SamplesDouble[index] = dgPoint.Y;
            }
            owner.InvalidateData();

            chart.EndUpdate();
        }

        /// <summary>
        /// This removes exactly the five subscriptions made in the constructor.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                PositionChanged -= recordedMarker_PositionChanged;
                this.MouseOverOn -= recordedMarker_MouseOverOn;
                this.MouseOverOff -= recordedMarker_MouseOverOff;
                this.MouseClick -= recordedMarker_MouseClick;
                this.MouseDown -= recordedMarker_MouseDown;
            }
            base.Dispose(disposing);
        }
    }
}
