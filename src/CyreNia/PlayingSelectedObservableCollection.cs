using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace CyreNia
{
    /// <summary>
    /// Implements an collection of Observable items used in displaying
    /// Selectable items in the Data Table;
    /// 
    /// An empty collection of <see cref="Model.DataGridPoint"/>
    /// the operations on the take
    /// </summary>
    public class RecordedSelectedObservableCollection : ObservableCollection<Model.DataGridPoint>
    {
        static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(RecordedSelectedObservableCollection));

        int interval = -1;

        double positionScale = Math.Round(100.0D, 2);

        private bool suppressNotification;

        private int timeAdjust;

        private bool inverted;

        private bool asked;

        private double filterGain;

        // The extent of the selection when a time adjust begins, and the region the
        // adjustment then stretches.
        private int sIndSelection;

        private int eIndSelection;

        private int selectedCount;

        private bool partialSelection;

        // A take to adjust without having to select its points first - used by the whole-take
        // commands on the Tools menu, which must not depend on the row that happens to be selected.
        private List<int> lockedIndices;

        private bool lockedWholeTake;

        // The region a time adjust stretches, on the take a step begins from and over it. The whole
        // take if nothing was selected, otherwise the points selected.
        private int stretchRegionCount;

        private bool stretchWholeTake;

        private bool resetDuringRefresh;

        /// <summary>The fewest points a selection must span to be stretched.</summary>
        public const int MinimumStretchPoints = 2;

        /// <summary>The fewest points a selection must span to be smoothed.</summary>
        public const int MinimumSmoothingPoints = 3;

        #region Properties

        /// <summary>
        /// True while the collection should send no <see cref="ObservableCollection{T}.CollectionChanged"/> of its
        /// own.
        /// </summary>
        public bool SupressNotification
        {
            get
            {
                return this.suppressNotification;
            }

            set
            {
                this.suppressNotification = value;
            }
        }


        /// <summary>
        /// Returns whether the collection has selected items
        /// </summary>
        public bool HasSelection
        {
            get
            {

                if (this.Items != null && this.Items.Count > 0)
                {
                    var firstelement = this.Items.FirstOrDefault(x => x.IsSelected);
                    // FirstOrDefault gives null when nothing is selected, and IndexOf(null) is
                    // then −1.
                    return this.Items.IndexOf(firstelement) == -1 ? false : true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// True when an Insert would have something to insert into - an empty take, or a selection.
        /// </summary>
        public bool HasInsertTarget
        {
            get
            {
                return this.Items.Count == 0 || this.HasSelection;
            }
        }

        /// <summary>True while any whole-take adjustment is being shaped over points.</summary>
        public bool AdjustmentPending
        {
            get
            {
                // A held lock counts as pending, so an ask or smoothing in progress blocks Delete,
                // Insert and Paste.
                return this.lockedIndices != null || this.timeAdjust != 0
                    || this.positionScale != 100.0D || this.filterGain != 0 || this.inverted
                    || this.asked;
            }
        }

        /// <summary>The grid the edits are made in, if one has been registered.</summary>
        public ViewModel.IPointGrid DataGrid { get; set; }

        /// <summary>True for the selection change that began in the grid, so the change is not asked for again.</summary>
        internal bool SelectionFromGrid { get; set; }

        /// <summary>True for the selection change that began in the Model, so the change is not echoed.</summary>
        internal bool SelectionFromModel { get; set; }

        /// <summary>Brings a point into view in the chart, which the Model does not own.</summary>
        internal Action<Model.DataGridPoint> BringIntoView { get; set; }

        /// <summary>Raised when a point's value changes</summary>
        public event EventHandler<PointValueChangedEventArgs> PointValueChanged;

        /// <summary>Raised when several points' values change together, as a movement does</summary>
        public event EventHandler<PointValuesChangedEventArgs> PointValuesChanged;

        /// <summary>True while a batch edit is being applied.</summary>
        public bool IsRefreshing { get; private set; }

        /// <summary>
        /// The interval between points; setting it after a take is loaded refits the points'
        /// x-values to the new rate, so the rows mean the same moment against any interval.
        /// </summary>

        public int Interval
        {
            get { return this.interval; }
            set
            {
                if (this.interval != value)
                {
                    this.DisconnectDataGridPoints();
                    this.interval = value;
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        // For example, with an interval of 20, row 3 gets an X of 60.
                        this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                    }
                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    this.ConnectDataGridPoints();
                }
            }
        }

        /// <summary>
        /// Implements a Time Adjust property with a backing field;  This performs a refresh;
        /// </summary>

        public int TimeAdjust
        {
            get { return this.timeAdjust; }
            set
            {
                if (this.timeAdjust != value)
                {
                    // Only the first step of a stretch checks the selection: it needs a span of at
                    // least two points and no gaps. Later steps reuse the region captured below,
                    // so changing the selection mid-adjust does not move it.
                    if (this.timeAdjust == 0 && this.SelectionSpan < 2) return;
                    if (this.timeAdjust == 0 && this.IsGappedSelection) return;

                    //Identify the points selected when the adjustment begins - all of
                    //them, or, if nothing is selected, the whole take
                    if (this.timeAdjust == 0)
                    {
                        // The region is captured once. For example, with points 4 to 9 selected,
                        // sIndSelection is 4, selectedCount is 6 and eIndSelection is 9, the last
                        // selected index inclusive. With nothing selected the span is the whole
                        // take.
                        SelectionRange(out sIndSelection, out selectedCount);
                        this.eIndSelection = sIndSelection + selectedCount - 1;
                        this.partialSelection = HasSelection;
                        this.stretchWholeTake = !this.partialSelection;
                        // These are the same point objects as in Items, not copies. Each step
                        // rebuilds Items from this list, so a new TimeAdjust value stretches the
                        // take as it stood when the adjust began rather than the last stretched
                        // result.
                        this.originalItems.Clear();
                        this.originalItems.AddRange(this.Items);
                    }

                    this.DisconnectDataGridPoints();
                    this.timeAdjust = value;

                    //Preserving DataPoint order 
                    this.Items.Clear();
                    for (int i = 0; i < originalItems.Count; i++)
                    {
                        this.Items.Add(originalItems[i]);
                    }

                    if (this.timeAdjust == 0)
                    {
                        //Removing the time adjust leaves the take as it was before the adjustment began
                        for (int i = this.sIndSelection; i < this.Items.Count; i++)
                        {
                            this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                        }

                        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        this.ConnectDataGridPoints();
                        return;
                    }

                    List<double> points = new List<double>();
                    for (int i = 0; i < this.Items.Count; i++)
                    {
                        points.Add(this.Items[i].Y);
                    }

                    points.ToArray();
                    double[] spline = Utilities.CreateSplineData(points.ToArray(), this.Interval);

                    // The spline holds Interval samples per point, so a point index times Interval
                    // is its place in the spline. For example, with an interval of 20 and points 4
                    // to 9, the span runs 80 to 180, a range of 100.
                    var startInd = this.sIndSelection * this.Interval; //Identifies index at max resolution
                    var endInd = this.eIndSelection * this.Interval; //Identifies index at max resolution
                    
                    if (this.partialSelection)
                    {
                        // The spline is rebased so index 0 is the first selected point. The loop
                        // removes all but the last selected point, which stays and follows the
                        // stretched points.
                        spline = spline.Skip(startInd).Take(endInd - startInd).ToArray();

                        //Remove the  portion of the selection that needs adjustment
                        for (int i = 0; i < this.selectedCount - 1; i++)
                        {
                            this.Items.RemoveAt(this.sIndSelection);
                        }
                    }
                    else
                    {
                        this.Items.Clear();
                    }

                    var selRange = endInd - startInd;
                    // For example, a range of 100 with TimeAdjust 40 gives a new range of 140 and
                    // a ratio of about 0.714. That is 140 / 20 = 7 new points, integer division,
                    // and each reads the spline at round(i × 20 × 0.714). A negative total makes
                    // the count negative and the loop inserts nothing.
                    var newRange = selRange + this.timeAdjust;
                    var timeRatio = (double)selRange / newRange;
                    var newNumberOfPoints = newRange / this.interval;

                    for (int i = 0; i < newNumberOfPoints; i++)
                    {
                        var val = spline[Convert.ToInt32(Math.Round(i * this.interval * timeRatio))];
                        this.Items.Insert(i + this.sIndSelection, new Model.DataGridPoint((i + this.sIndSelection) * this.Interval, val, this.partialSelection));
                    }

                    if (!this.partialSelection)
                    {
                        // A whole-take stretch cleared every point, so the original last point is
                        // put back to end the take where it did.
                        this.Items.Add(originalItems[originalItems.Count - 1]);
                    }

                    // The region is the new points plus the kept end point; with the numbers
                    // above, 7 + 1 = 8. The Max keeps the count at least 1 when the new range went
                    // negative.
                    this.stretchRegionCount = Math.Max(newNumberOfPoints, 0) + 1;

                    for (int i = this.sIndSelection; i < this.Items.Count; i++)
                    {
                        this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                    }

                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    this.ConnectDataGridPoints();
                }
            }
        }

        /// <summary>
        /// Implements a position scale property with a backing field;  This performs a refresh;
        /// The scale is applied to the selected points, or to the whole take if none are selected;
        /// </summary>

        public double PositionScale
        {
            get { return this.positionScale; }
            set
            {
                if (!Utilities.AboutEqual(this.positionScale, value))
                {
                    //Identify the points selected when the adjustment begins - all of
                    //them, or, if nothing is selected, the whole take
                    if (this.positionScale == 100.0D)
                    {
                        this.selectedCount = this.Items.Count(x => x.IsSelected == true);
                        // Fewer than three selected points set the region to the whole take for
                        // the X recompute. The scaling below still goes by SelectedIndices.
                        if (this.selectedCount > 2)
                        {
                            this.sIndSelection = this.Items.IndexOf(this.Items.FirstOrDefault(x => x.IsSelected == true));
                            this.eIndSelection = this.Items.IndexOf(this.Items.LastOrDefault(x => x.IsSelected == true));
                            this.partialSelection = true;
                        }
                        else
                        {
                            this.sIndSelection = 0;
                            this.eIndSelection = this.Items.Count - 1;
                            this.partialSelection = false;
                        }

                        // The cast relies on Items being a List<T>, which Collection<T> builds
                        // when constructed without a list. This snapshot is made of new point
                        // objects, so scaling Items cannot change it.
                        CloneDataGridPointList((List<Model.DataGridPoint>)this.Items, this.originalItems);
                    }

                    this.DisconnectDataGridPoints();
                    this.positionScale = value;

                    // Every step starts again from the snapshot, so scales do not compound. For
                    // example, a Y of 10 shows 15 at 150 and then 12 at 120, not 18. Copying
                    // happens after the disconnect, so the old points are unsubscribed before they
                    // are dropped.
                    CloneDataGridPointList(this.originalItems, (List<Model.DataGridPoint>)this.Items);

                    if (this.positionScale == 100.0D)
                    {
                        for (int i = this.sIndSelection; i < this.Items.Count; i++)
                        {
                            this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                        }

                        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                        this.ConnectDataGridPoints();
                        return;
                    }

                    //Scale the selected items
                    foreach (var i in SelectedIndices())
                    {
                        this.Items[i].Y = (this.Items[i].Y) * (this.positionScale / 100.0D);
                    }

                    for (int i = this.sIndSelection; i < this.Items.Count; i++)
                    {
                        this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                    }

                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    this.ConnectDataGridPoints();
                }
            }
        }

        /// <summary>
        /// Implements an invert property with a backing field; This performs a refresh;
        /// The inversion is applied to the selected points, or to the whole take if none are selected;
        /// </summary>

        public bool Inverted
        {
            get { return this.inverted; }
            set
            {
                if (this.inverted != value)
                {

                    // The snapshot is taken only when turning inversion on; turning it off
                    // restores from it.
                    if (!this.inverted) { CloneDataGridPointList((List<Model.DataGridPoint>)this.Items, this.originalItems); }

                    this.DisconnectDataGridPoints();

                    try
                    {
                        this.inverted = value;

                        CloneDataGridPointList(this.originalItems, (List<Model.DataGridPoint>)this.Items);

                        if (this.inverted)
                        {

                            foreach (var i in SelectedIndices())
                            {
                                // Zero is kept as zero because negating 0.0 gives −0.0, which
                                // would show as a changed value.
                                this.Items[i].Y = this.Items[i].Y == 0.0D ? 0.0D : -this.Items[i].Y;
                            }
                        }

                        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    finally { this.ConnectDataGridPoints(); }
                }
            }
        }

        /// <summary>Holds the decision the checkpoint applied, so it is not applied twice.</summary>
        public void InvertApply()
        {
            // Only the flag is cleared; the inverted points shown stay as the take.
            this.inverted = false;
        }

        /// <summary>True while an ask's result is shown in the grid.</summary>
        public bool AskPending
        {
            get { return this.asked; }
        }

        /// <summary>
        /// Begins an ask: locks the selection and returns the points to send - none when the whole
        /// take is meant - together with the take as it stands.
        /// </summary>
        public IList<int> BeginAsk(out IList<double> take)
        {
            this.LockSelectionRange();
            take = this.Items.Select(p => p.Y).ToList();

            // An empty list stands for the whole take; the take is read before any ask shows
            // values.
            return this.lockedWholeTake ? new List<int>() : this.lockedIndices.ToList();
        }

        /// <summary>Ends the ask, releasing the locked selection.</summary>
        public void EndAsk()
        {
            this.UnlockSelectionRange();
        }

        /// <summary>
        /// Shows an ask's result over the take as entered; the shape is local until the decision is applied.
        /// </summary>
        public void ShowAsked(IList<int> indices, IList<double> values)
        {
            if (indices == null || values == null || indices.Count != values.Count)
            {
                throw new ArgumentException("An ask's values must match its points.", "values");
            }

            bool firstChange = !this.asked;
            if (firstChange)
            {
                CloneDataGridPointList((List<Model.DataGridPoint>)this.Items, this.originalItems);
            }

            //The next ask is taken from what is shown, so the region is no longer locked.
            this.UnlockSelectionRange();

            this.DisconnectDataGridPoints();
            try
            {
                this.asked = true;

                if (firstChange)
                {
                    CloneDataGridPointList(this.originalItems, (List<Model.DataGridPoint>)this.Items);
                }

                for (int i = 0; i < indices.Count; i++)
                {
                    var idx = indices[i];
                    // Indices outside the take are skipped and not reported.
                    if (idx >= 0 && idx < this.Items.Count)
                    {
                        this.Items[idx].Y = values[i];
                    }
                }

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            finally { this.ConnectDataGridPoints(); }
        }

        /// <summary>The take an ask starts from - the take as entered, not the shape shown.</summary>
        public IList<double> AskBase
        {
            // While an ask is shown, the snapshot is the take as entered.
            get { return (this.asked ? this.originalItems : (List<Model.DataGridPoint>)this.Items).Select(p => p.Y).ToList(); }
        }

        /// <summary>
        /// Shows a chosen version of the whole take; showing the take as entered clears the pending ask.
        /// </summary>
        public void ShowAskedTake(IList<double> take)
        {
            if (take == null || take.Count != this.Items.Count)
            {
                throw new ArgumentException("A version must have a value for every point.", "take");
            }

            if (!this.asked)
            {
                CloneDataGridPointList((List<Model.DataGridPoint>)this.Items, this.originalItems);
            }

            this.DisconnectDataGridPoints();
            try
            {
                bool unchanged = true;
                for (int i = 0; i < this.Items.Count; i++)
                {
                    this.Items[i].Y = take[i];
                    // Equals compares exactly. Only a version identical to the snapshot clears the
                    // pending ask.
                    if (!take[i].Equals(this.originalItems[i].Y))
                    {
                        unchanged = false;
                    }
                }

                //Back to the take as entered clears the decision, as before.
                this.asked = !unchanged;

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            finally { this.ConnectDataGridPoints(); }
        }

        /// <summary>Holds the decision the checkpoint applied, so it is not applied twice.</summary>
        public void AskApply()
        {
            this.asked = false;
        }

        /// <summary>Puts the take back as it was before the ask began.</summary>
        public void AskCancel()
        {
            if (!this.asked) { return; }

            this.DisconnectDataGridPoints();
            try
            {
                this.asked = false;
                CloneDataGridPointList(this.originalItems, (List<Model.DataGridPoint>)this.Items);
                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            finally { this.ConnectDataGridPoints(); }
        }

        //Helper function to clone the original collection
        private void CloneDataGridPointList(List<Model.DataGridPoint> SourceList, List<Model.DataGridPoint> DestinationList)
        {
            DestinationList.Clear();
            for (int i = 0; i < SourceList.Count; i++)
            {
                var dgp = new CyreNia.Model.DataGridPoint(SourceList[i].X, SourceList[i].Y, SourceList[i].IsSelected);
                DestinationList.Add(dgp);
            }
        }

        /// <summary>
        /// Implements a filter gain property with a backing field;  This performs a refresh;
        /// </summary>

        public double FilterGain
        {
            get { return this.filterGain; }
            set
            {
                if (!Utilities.AboutEqual(this.filterGain, value))
                {
                    if (this.Items.Count == 0) { return; }
                    if (this.filterGain == 0 && this.LongestSelectedRun < MinimumSmoothingPoints) { return; }

                    //The smoothing pools a point with the ones around it, so it can only act within an unbroken
                    //run of selected points - selecting every other point smooths nothing. A gapped selection
                    //shapes each of its runs with a window that fits in it.
                    this.DisconnectDataGridPoints();

                    if (this.filterGain == 0)
                    {
                        // The unsmoothed values are captured only when smoothing begins. Every
                        // later gain is applied to them, not to the last smoothed result. Locking
                        // the selection keeps the runs fixed while the gain is shaped.
                        this.ApplyGain();
                        this.LockSelectionRange();
                    }

                    foreach (var run in SelectedRuns())
                    {
                        // Runs under three points cannot be smoothed and are left as they stand.
                        if (run.Count < MinimumSmoothingPoints) continue;

                        var values = new double[run.Count];
                        for (int j = 0; j < run.Count; j++)
                        {
                            values[j] = this.unfilteredYVals[run[j]];
                        }

                        values = Utilities.MovingAverageFilter(values, 2, value);

                        for (int j = 0; j < run.Count; j++)
                        {
                            this.Items[run[j]].Y = values[j];
                        }
                    }

                    this.filterGain = value;

                    // A gain of zero ends the smoothing, so the lock taken when it began is
                    // released.
                    if (this.filterGain == 0) { this.UnlockSelectionRange(); }

                    this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    this.ConnectDataGridPoints();
                }
            }
        }

        /// <summary>
        /// Deselects all the items
        /// </summary>
        private void DeselectAll()
        {
            this.DisconnectDataGridPoints();

            for (int i = 0; i < this.Items.Count; i++)
            {
                this.Items[i].IsSelected = false;
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        //Selects all the items
        private void SelectAll()
        {
            for (int i = 0; i < this.Items.Count; i++)
            {
                this.Items[i].IsSelected = true;
            }
        }

        /// <summary>
        /// Helper function to assist with the unsubscribing of the data grid points before a batch update
        /// of the data grid points;
        /// </summary>
        private void DisconnectDataGridPoints()
        {
            if (this.DataGrid != null) { this.DataGrid.BeforeChange(); }

            this.IsRefreshing = true;
            foreach (var point in this.Items)
            {
                // Each point is unsubscribed so the batch's many Y and IsSelected changes raise no
                // PointValueChanged and no grid selection calls one by one. The Reset raised at
                // the end speaks for all of them. Every call here must be matched by
                // ConnectDataGridPoints, or IsRefreshing stays true and edits stop being reported.
                point.PropertyChanged -= DataGridPoint_PropertyChanged;
            }
        }

        /// <summary>
        /// Helper function to reconnect the DataGridPoint event hanlder after a batch update of the
        /// datagrid point collection
        /// </summary>
        private void ConnectDataGridPoints()
        {
            foreach (var point in Items)
            {
                point.PropertyChanged += DataGridPoint_PropertyChanged;
            }

            this.IsRefreshing = false;
            if (!this.resetDuringRefresh) { return; }
            this.resetDuringRefresh = false;
            if (this.DataGrid != null) { this.DataGrid.AfterReset(); }
        }

        //Helper function to play an Error Sound
        internal static void PlayErrorSound()
        {
            System.Media.SystemSounds.Asterisk.Play();
        }

        #endregion

        #region Methods;

        /// <summary>
        /// Applies the gain to the source unfiltered Data;
        /// </summary>
        public void ApplyGain()
        {
            unfilteredYVals.Clear();
            for (int i = 0; i < this.Items.Count; i++)
            {
                unfilteredYVals.Add(this.Items[i].Y);
            }
        }

        /// <summary>Deselects every point, returning whether there was a selection to clear.</summary>
        public bool ClearSelection()
        {
            if (!this.HasSelection) { return false; }

            this.DisconnectDataGridPoints();
            try
            {
                for (int i = 0; i < this.Items.Count; i++)
                {
                    this.Items[i].IsSelected = false;
                }

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
            finally { this.ConnectDataGridPoints(); }
            return true;
        }

        /// <summary>
        /// Impliments the permanent position scale reset;
        /// </summary>
        public void PositionScaleApply()
        {
            // Only the flag is cleared, so the scaled points shown stay as the take.
            this.positionScale = 100.0D;
        }

        /// <summary>
        /// Impliments the permanent Timeadjust
        /// </summary>
        public void TimeAdjustApply()
        {
            // Only the flag is cleared, so the stretched points shown stay as the take.
            this.timeAdjust = 0;
        }

        public void TimeAdjustCancel()
        {
            DeselectAll();
        }



        /// <summary>
        /// Loads a recorded sample into the observable collection
        /// </summary>
        /// <param name="rs"></param>
        public void AddRecordedSample(Model.RecordedSample rs, bool isSpeed)
        {
            if (isSpeed)
            {
                //A take without a speed trace has nothing to show
                if (rs.Speed.Count == 0 || rs.Speed.Interval <= 0) return;

                this.DisconnectDataGridPoints();

                // The speed trace has its own rate, so the interval is taken from it, not from the
                // take.
                this.interval = PointTiming.IntervalMs(rs.Speed.Interval);

                //Clear out the grid, if there are data
                if (this.Count > 0) { this.Items.Clear(); }

                for (int i = 0; i < rs.Speed.Count; i++)
                {
                    this.Items.Add(new Model.DataGridPoint(i * this.interval, rs.Speed.YValues[i], false));
                }

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                this.ConnectDataGridPoints();
                return;
            }

            //A take captured without a master has no rate, and cannot be placed on the time axis
            if (rs.Count == 0 || rs.Interval <= 0) return;

            this.DisconnectDataGridPoints();

            this.interval = PointTiming.IntervalMs(rs.Interval);

            //Clear out the grid, if there are data
            if (this.Count > 0) { this.Items.Clear(); }

            for (int i = 0; i < rs.Count; i++)
            {
                this.Items.Add(new Model.DataGridPoint(i * this.interval, rs.YValues[i], false));
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Loads an established take into the observable collection
        /// </summary>
        /// <param name="rs"></param>
        public void AddSample(Model.Sample rs)
        {
            //A take captured without a master has no rate, and cannot be placed on the time axis
            if (rs.Count == 0 || rs.Interval <= 0) return;

            this.DisconnectDataGridPoints();

            this.interval = PointTiming.IntervalMs(rs.Interval);

            //Clear out the grid, if there are data
            if (this.Count > 0) { this.Items.Clear(); }

            for (int i = 0; i < rs.Count; i++)
            {
                this.Items.Add(new Model.DataGridPoint(i * this.interval, rs.YValues[i], false));
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Deletes the selected items from the Observable Collection
        /// </summary>
        public void Delete()
        {
            //A pending adjustment must be applied or cancelled first
            if (AdjustmentPending)
            {
                CyreNia.RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            if (this.Items.Count == 0) { return; }

            if (!this.HasSelection) { return; }

            this.DisconnectDataGridPoints();
            try
            {

                // The first selected index is taken before removal, so the point that moves into
                // its place is the one selected afterwards. RemoveAll works on the list underneath
                // and raises no per-item events. The removed points stay unsubscribed from the
                // disconnect, and ConnectDataGridPoints only hooks up the points left. For
                // example, deleting rows 3 to 5 of 10 leaves the old row 6 at row 3, selected.
                var selectInd = ((List<Model.DataGridPoint>)this.Items).FindIndex(x => x.IsSelected == true);

                ((List<Model.DataGridPoint>)this.Items).RemoveAll(x => x.IsSelected == true);

                for (int i = 0; i < this.Items.Count; i++)
                {
                    this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                }

                //Selects the follow on point to the case where user selected one point with deselect all initialized
                if ((this.Items.Count > 0) && (selectInd > -1)) { this.Items[Math.Min(selectInd, (this.Items.Count - 1))].IsSelected = true; }

                this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            finally { this.ConnectDataGridPoints(); }
        }

        /// <summary>
        /// Inserts a copy of each selected point after it in the Observable Collection
        /// </summary>
        public void Insert()
        {
            if (AdjustmentPending)
            {
                CyreNia.RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            if (this.Items.Count == 0)
            {
                this.DisconnectDataGridPoints();
                //An empty list gets a single selected point at zero
                this.Items.Add(new Model.DataGridPoint(0.0D, 0.0D, true));
            }
            else
            {
                // This return must stay before the disconnect; otherwise IsRefreshing would be
                // left true with no matching connect.
                if (!this.HasSelection) { return; }

                //Each selected point gets a copy inserted after it, which takes over the selection
                List<int> selectedIndex = SelectedIndices();
                this.DisconnectDataGridPoints();

                //Fill blanks starting from bottom up
                for (int i = selectedIndex.Count - 1; i >= 0; i--)
                {
                    var posIndex = selectedIndex[i];

                    // The copy takes the selection and its X is placeholder 0 until the loop below
                    // renumbers the take.
                    this.Items.Insert(posIndex + 1, new Model.DataGridPoint(0.0D, this.Items[posIndex].Y, true));
                    this.Items[posIndex].IsSelected = false;

                }

                for (int i = 0; i < this.Items.Count; i++)
                {
                    this.Items[i].X = i * this.interval; //Calculates the correct x-values on the points
                }

            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Copies all the points from the selected start to the selected end position
        /// </summary>
        public void Copy()
        {
            if (!this.HasSelection) { RecordedSelectedObservableCollection.PlayErrorSound(); return; }

            var sIndSelection = this.Items.IndexOf(this.Items.FirstOrDefault(x => x.IsSelected == true));
            var eIndSelection = this.Items.IndexOf(this.Items.LastOrDefault(x => x.IsSelected == true));
            var textToCopy = "";

            for (int i = sIndSelection; i <= eIndSelection; i++)
            {
                // The values are written in the current culture, the same culture PasteText reads
                // them in. Every point from the first to the last selected is copied, unselected
                // ones in the gaps too.
                textToCopy += this.Items[i].Y.ToString() + Environment.NewLine;
            }

            if (!String.IsNullOrEmpty(textToCopy))
            {
                Clipboard.SetText(textToCopy);
            }
            else
            {
                RecordedSelectedObservableCollection.PlayErrorSound();
            }
        }

        /// <summary>
        /// Pastes all the points from the selected start to the selected end position of the pasted text
        /// </summary>
        public void Paste()
        {
            if (AdjustmentPending)
            {
                CyreNia.RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            var textToPaste = "";
            try
            {
                if (!Clipboard.ContainsText())
                {
                    RecordedSelectedObservableCollection.PlayErrorSound();
                    return;
                }

                textToPaste = Clipboard.GetText();
            }
            catch (ExternalException)
            {
                // Clipboard not available - the operation was never started
                RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            PasteText(textToPaste);
        }

        /// <summary>
        /// Inserts the points in the text before the selected position.
        /// </summary>
        ///<remarks>
        /// The step commits only when every line is a number, so a half-replaced take is never
        /// left behind. The text is read in the current culture.
        /// </remarks>
        internal void PasteText(string text)
        {
            List<double> points;
            if (!TryParsePastedValues(text, System.Globalization.CultureInfo.CurrentCulture, out points))
            {
                RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            PasteValues(points);
        }

        /// <summary>
        /// Inserts the given points before the first selected point, or into an empty take. The
        /// inserted points are left selected.
        /// </summary>
        public void PasteValues(IList<double> values)
        {
            if (AdjustmentPending)
            {
                CyreNia.RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            if (values == null || values.Count == 0) { return; }
            if (this.Items.Count > 0 && !this.HasSelection)
            {
                RecordedSelectedObservableCollection.PlayErrorSound();
                return;
            }

            List<Model.DataGridPoint> currCollection = (List<Model.DataGridPoint>)this.Items;
            // An empty take pastes at 0; otherwise the points go in before the first selected
            // point. For example, pasting three values with row 4 selected makes rows 4 to 6 new
            // and the old row 4 becomes row 7.
            var selIndex = currCollection.Count == 0 ? 0 : currCollection.FindIndex(x => x.IsSelected == true);

            this.DisconnectDataGridPoints();

            foreach (Model.DataGridPoint point in currCollection)
            {
                point.IsSelected = false;
            }

            // InsertRange on the list underneath raises no per-item events. The new points are
            // subscribed by ConnectDataGridPoints, which hooks up every point present.
            currCollection.InsertRange(selIndex, values.Select(v => new Model.DataGridPoint(0.0D, v, true)));

            for (int i = 0; i < currCollection.Count; i++)
            {
                currCollection[i].X = i * this.interval;
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Reads text into the points it holds, one per line, without committing any of it
        /// - so a half-replaced take is never left behind by a bad paste.
        /// </summary>
        internal static bool TryParsePastedValues(string text, IFormatProvider culture, out List<double> values)
        {
            values = new List<double>();
            if (String.IsNullOrEmpty(text)) { return true; }

            // Lines end in \r\n or \r. Empty lines are skipped, so the trailing line end Copy
            // writes adds no point, and empty text yields no values without an error.
            foreach (string item in text.Replace("\r\n", "\r").Split('\r'))
            {
                if (item == "") { continue; }

                try
                {
                    // Any line that fails to parse discards everything read so far, so no point is
                    // pasted.
                    values.Add(Convert.ToDouble(item, culture));
                }
                catch (FormatException) { values = null; return false; }
                catch (OverflowException) { values = null; return false; }
            }

            return true;
        }

        #endregion

        /// <summary>The span a selection covers - from its first point to its last, which is all of the
        /// take when nothing is selected.</summary>
        private void SelectionRange(out int from, out int count)
        {
            var selected = SelectedIndices();
            if (selected.Count == 0)
            {
                from = 0;
                count = 0;
                return;
            }

            from = selected[0];
            // The count spans first to last, gaps included. For example, selected points 2, 3 and
            // 7 give a start of 2 and a count of 6.
            count = selected[selected.Count - 1] - selected[0] + 1;
        }

        /// <summary>
        /// The points a step is applied to: the selection made when it was locked, otherwise
        /// the selected points, otherwise the whole take - the only way those apply without a
        /// selection being there first.
        /// </summary>
        private List<int> SelectedIndices()
        {
            // The locked list itself is returned, not a copy, so callers must not change it. An
            // empty take gives an empty list.
            if (this.lockedIndices != null) { return this.lockedIndices; }

            var indices = new List<int>();
            for (int i = 0; i < this.Items.Count; i++)
            {
                if (this.Items[i].IsSelected) { indices.Add(i); }
            }

            if (indices.Count > 0) { return indices; }

            for (int i = 0; i < this.Items.Count; i++) { indices.Add(i); }
            return indices;
        }

        /// <summary>The selected points, in take order, grouped into their unbroken runs.</summary>
        private List<List<int>> SelectedRuns()
        {
            var runs = new List<List<int>>();
            List<int> run = null;
            int last = int.MinValue;

            foreach (var index in SelectedIndices())
            {
                // For example, indices 2, 3, 4, 7 and 8 give the runs [2, 3, 4] and [7, 8].
                if (run == null || index != last + 1)
                {
                    run = new List<int>();
                    runs.Add(run);
                }

                run.Add(index);
                last = index;
            }

            return runs;
        }

        /// <summary>True when the selection does not run one point after the next - two or more runs of selected points.</summary>
        public bool IsGappedSelection
        {
            get
            {
                int from, count;
                SelectionRange(out from, out count);
                // With points 2, 3 and 7 selected, three indices against a span of six means
                // gapped. The whole take is never gapped.
                return SelectedIndices().Count != count;
            }
        }

        /// <summary>The number of points selected - the take's own when nothing is.</summary>
        public int SelectedPointCount
        {
            get { return SelectedIndices().Count; }
        }

        /// <summary>
        /// The most points any unbroken run of the selection holds - smoothing pools a point with the
        /// ones around it, so only these are shaped however the rest are selected.
        /// </summary>
        public int LongestSelectedRun
        {
            get
            {
                int longest = 0;
                foreach (var run in SelectedRuns())
                {
                    if (run.Count > longest) { longest = run.Count; }
                }

                return longest;
            }
        }

        /// <summary>How many points the selection covers, first to last - what a stretch acts on, gaps and all.</summary>
        public int SelectionSpan
        {
            get
            {
                int from, count;
                SelectionRange(out from, out count);
                return count;
            }
        }

        //Private methods

        /// <summary>
        /// Fixes the take's points to the selection as it stands, so a later change to the selection
        /// does not change what the ask or the effects act on.
        /// </summary>
        public void LockSelectionRange()
        {
            // The old lock is dropped first, because SelectedIndices returns a lock when one is
            // held, and the selection as it now stands would not be read. lockedWholeTake is set
            // before, while HasSelection still reflects the user's own selection.
            this.lockedIndices = null;
            this.lockedWholeTake = !this.HasSelection;
            this.lockedIndices = SelectedIndices();
        }

        /// <summary>Lets the commands act on the selection as it now stands.</summary>
        public void UnlockSelectionRange()
        {
            this.lockedIndices = null;
            this.lockedWholeTake = false;
        }

        /// <summary>
        /// The take a pending step changes and how much of it is asked about - what a cancel would put
        /// back, for the notification to repeat.
        /// </summary>
        public bool TryGetPendingScope(out int count, out bool wholeTake, out bool gapped)
        {
            if (this.timeAdjust != 0)
            {
                wholeTake = this.stretchWholeTake;
                count = wholeTake ? this.Items.Count : this.stretchRegionCount;
                gapped = false;
                return true;
            }

            //Scale and invert act on the selection the take had before they began
            bool rescaling = this.positionScale != 100.0D || this.inverted;
            if (rescaling)
            {
                var changing = new List<int>();
                for (int i = 0; i < this.originalItems.Count; i++)
                {
                    if (this.originalItems[i].IsSelected) { changing.Add(i); }
                }

                // Scale and invert are judged by the selection in the snapshot. No point selected
                // there means the whole take.
                return ScopeOf(changing, changing.Count == 0, out count, out wholeTake, out gapped);
            }

            if (this.lockedIndices != null)
            {
                return ScopeOf(this.lockedIndices, this.lockedWholeTake, out count, out wholeTake, out gapped);
            }

            count = 0;
            wholeTake = false;
            gapped = false;
            return false;
        }

        /// <summary>What the selection is, in the terms of a notification.</summary>
        private bool ScopeOf(List<int> indices, bool all, out int count, out bool wholeTake, out bool gapped)
        {
            wholeTake = all;
            count = all ? this.Items.Count : indices.Count;
            // For example, indices 2, 3 and 7 give 7 − 2 + 1 = 6, not 3, so they are gapped.
            gapped = !all && indices.Count > 0 && indices[indices.Count - 1] - indices[0] + 1 != indices.Count;
            return true;
        }

        /// <summary>
        /// What a step would cover, in the terms a user sees it - the whole take, or the number of
        /// points it acts on.
        /// </summary>
        public string AppliesTo(bool intervalPending)
        {
            if (intervalPending)
            {
                return string.Format("Applies to the whole take - {0} points", this.Items.Count);
            }

            int count;
            bool wholeTake, gapped;
            if (this.TryGetPendingScope(out count, out wholeTake, out gapped))
            {
                if (wholeTake)
                {
                    return string.Format("Applies to the whole take - {0} points", count);
                }

                if (gapped)
                {
                    return this.filterGain == 0
                        ? string.Format("Applies to {0} selected points, with gaps", count)
                        : string.Format("Applies to {0} selected points, with gaps - smoothing uses each run of {1} or more",
                            count, MinimumSmoothingPoints);
                }

                return count == 1
                    ? "Applies to 1 selected point"
                    : string.Format("Applies to {0} selected points", count);
            }

            if (!this.HasSelection)
            {
                // With nothing selected, the span is the whole take's count.
                return string.Format("Applies to the whole take - {0} points", this.SelectionSpan);
            }

            int selected = this.SelectedPointCount;
            if (this.IsGappedSelection)
            {
                string text = string.Format("Applies to {0} selected points, with gaps. Scale, invert, shift and delete use those {0}; smoothing uses each run of {1} or more",
                    selected, MinimumSmoothingPoints);
                if (this.LongestSelectedRun < MinimumSmoothingPoints) { text += " (no run is long enough)"; }
                return text + ". Stretch time needs a selection with no gaps";
            }

            if (selected < 2)
            {
                return string.Format("Applies to {0} selected point - select {1} or more to stretch time, {2} or more to smooth",
                    selected, MinimumStretchPoints, MinimumSmoothingPoints);
            }

            if (selected < MinimumSmoothingPoints)
            {
                return string.Format("Applies to {0} selected points - select {1} or more to smooth",
                    selected, MinimumSmoothingPoints);
            }

            return string.Format("Applies to {0} selected points", selected);
        }

        /// <summary>
        /// Adds a value to the take's points - the whole take, or its selection: shifting the take's level.
        /// </summary>
        public void Add(double value)
        {
            if (this.Items.Count == 0) { return; }

            this.DisconnectDataGridPoints();

            foreach (var i in SelectedIndices())
            {
                this.Items[i].Y = this.Items[i].Y + value;
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Subtracts a value from the take's points - the whole take, or its selection: shifting the take's level.
        /// </summary>
        public void Subtract(double value)
        {
            if (this.Items.Count == 0) { return; }

            this.DisconnectDataGridPoints();

            foreach (var i in SelectedIndices())
            {
                this.Items[i].Y = this.Items[i].Y - value;
            }

            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        /// <summary>
        /// Moves the selection by a value, as one change: the points keep the shapes they have, which
        /// they would not if each were moved alone. Returns whether the move was handled here;
        /// nothing moved is not an error.
        ///
        /// The check is made before anything moves: a selection of two or more points, the one being
        /// dragged part of it.
        /// </summary>
        public bool OffsetSelection(Model.DataGridPoint dragged, double delta)
        {
            if (dragged == null || !dragged.IsSelected) { return false; }
            if (this.AdjustmentPending) { return false; }

            var changed = new List<int>();
            for (int i = 0; i < this.Items.Count; i++)
            {
                if (this.Items[i].IsSelected) { changed.Add(i); }
            }

            // The dragged point must belong to this take and be one of at least two selected
            // points; otherwise the caller moves it alone.
            if (changed.Count < 2 || this.IndexOf(dragged) < 0) { return false; }
            // A zero move counts as handled, so the caller does not move the dragged point on its
            // own.
            if (Utilities.AboutEqual(delta, 0)) { return true; }

            // Points are unsubscribed so the move raises one PointValuesChanged rather than one
            // PointValueChanged per point. No Reset is raised, so the grid gets no AfterReset.
            this.DisconnectDataGridPoints();

            foreach (var i in changed)
            {
                this.Items[i].Y = this.Items[i].Y + delta;
            }

            this.ConnectDataGridPoints();

            var handler = this.PointValuesChanged;
            if (handler != null) { handler(this, new PointValuesChangedEventArgs(changed)); }

            return true;
        }

        /// <summary>
        /// Hooks up or removes events
        /// </summary>
        /// <param name="e"></param>
        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            // SupressNotification stops only the collection's own event. The grid is still told of
            // resets and points are still subscribed.
            if (!this.SupressNotification) { base.OnCollectionChanged(e); }

            //Tell the grid, once the collection agrees with it, that its rows were remade - a
            //reset is not a change of any one point, so nothing else speaks for it.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // A reset raised in the middle of a batch is only noted here. The grid hears
                // AfterReset once, from ConnectDataGridPoints, after every point is subscribed
                // again; telling it now would let it read rows whose events are still off.
                if (this.IsRefreshing) { this.resetDuringRefresh = true; }
                else { if (this.DataGrid != null) { this.DataGrid.AfterReset(); } }
            }

            // Points added through the collection itself are subscribed here. This class's own
            // batches add through Items and rely on ConnectDataGridPoints instead.
            if (e.NewItems != null)
            {
                foreach (Model.DataGridPoint dataGridPoint in e.NewItems)
                {
                    dataGridPoint.PropertyChanged += new PropertyChangedEventHandler(DataGridPoint_PropertyChanged);
                }
            }

            if (e.OldItems != null)
            {
                foreach (Model.DataGridPoint dataGridPoint in e.OldItems)
                {
                    dataGridPoint.PropertyChanged -= DataGridPoint_PropertyChanged;
                }
            }
        }

        private void DataGridPoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var point = sender as Model.DataGridPoint;
            if (point == null) { return; }

            // The row index is worked out from X and the interval, not from the point's place in
            // the list. So every step that moves rows recomputes X before it reconnects; a stale X
            // would report the change against the wrong row.
            if (Object.Equals(e.PropertyName, "Y")) { OnPointValueChanged(IndexOfPoint(point), point.Y); return; }

            //A selection taken from its toggle changes what the commands act on; a row doing
            //it itself - the checkbox column, so the chart shows what is selected too - is the
            //edit arriving the other way, and is not transmitted a second time.
            if (!Object.Equals(e.PropertyName, "IsSelected")) { return; }
            // Selection changes made within a batch are covered by the batch's Reset.
            if (this.IsRefreshing) { return; }
            // A change that came from the grid is not sent back to it.
            if (this.SelectionFromGrid) { return; }

            if (this.DataGrid != null) { this.DataGrid.SelectionChangedInModel(); }

            //A point selected from the chart is at a place on it by now, but a point picked from
            //the other direction - a fresh selectall - can be anywhere in the take.
            if (!point.IsSelected) { return; }

            // The chart's own bring-into-view takes precedence; the grid scrolls only when no
            // chart has registered one.
            if (this.BringIntoView != null) { this.BringIntoView(point); return; }

            if (this.DataGrid != null) { this.DataGrid.ScrollTo(point); }
        }

        protected virtual void OnPointValueChanged(int index, double value)
        {
            EventHandler<PointValueChangedEventArgs> handler = this.PointValueChanged;
            if (handler != null)
            {
                handler(this, new PointValueChangedEventArgs(index, value));
            }
        }


        private int IndexOfPoint(Model.DataGridPoint point)
        {
            return PointTiming.IndexAt(point.X, this.Interval);
        }

        /// <summary>
        /// Gets the range of the selected points in seconds
        /// </summary>
        /// <returns></returns>
        public string GetRange()
        {
            List<Model.DataGridPoint> selectedItems = this.Items.Where(x => x.IsSelected == true).ToList();
            if (selectedItems.Count == 0) { return string.Empty; }

            // Points are numbered in milliseconds, so a time shown to the thousandth of a second
            // is as fine as the take is
            return string.Format("{0:0.000} - {1:0.000} s", selectedItems[0].X / 1000.0D, selectedItems[selectedItems.Count - 1].X / 1000.0D);
        }

        /// <summary>
        /// Resets the observable collection
        /// </summary>
        public void Reset()
        {
            this.DisconnectDataGridPoints();

            // The points stay; only the pending-step state goes back to none. A scale of 100 and
            // an interval of −1 are the values the setters treat as unset.
            interval = -1;
            this.positionScale = Math.Round(100.0D, 2);
            this.inverted = false;
            this.asked = false;
            this.filterGain = 0;
            this.timeAdjust = 0;
            this.originalItems.Clear();
            this.unfilteredYVals.Clear();
            this.sIndSelection = 0;
            this.selectedCount = 0;
            this.partialSelection = false;
            this.stretchRegionCount = 0;
            this.stretchWholeTake = false;
            this.UnlockSelectionRange();
            this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            this.ConnectDataGridPoints();
        }

        //Fields for this class
        List<double> unfilteredYVals = new List<double>();
        List<Model.DataGridPoint> originalItems = new List<Model.DataGridPoint>();

    }

}
