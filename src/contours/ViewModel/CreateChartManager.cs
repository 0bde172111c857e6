/*
 * Binds one RecordChart to the data service's selected project, show and profile, and keeps the
 * chart, user settings and event listeners in step. Load builds a fresh chart, applies the pane
 * and scale settings, and wires the cursor and X-axis handlers. Unload detaches those handlers and
 * disposes the chart, so every Load starts with Unload, and a project change reruns both. Show and
 * profile selection changes unsubscribe the old objects, subscribe the new ones and reload the
 * chart. Cursor moves flow one way: an explicit put or a drag raises CursorPut and writes
 * StartTime in milliseconds, and every chart position change raises CursorMoved.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using GalaSoft.MvvmLight.Messaging;
using LightningChartLib.WPF.Charting.Axes;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using System;
using System.Windows.Input;
using TimeSpan = System.TimeSpan;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The chart handlers are attached per chart in Load and removed in Unload, while the
    /// data-service and messenger subscriptions are made once in the constructor.
    /// </summary>
    public class CreateChartManager : MyViewModelBase, ITimeCursor, IShowCursor, ITimeWindow
    {
        /// <summary>
        /// Null between Unload and the next Load and after Cleanup, so several members return early
        /// when it is null.
        /// </summary>
        private RecordChart createChart;
        private Axis selectedProfileAxis;
        private Profile selectedProfile;
        /// <summary>
        /// Set from the data service in Load and cleared in Unload; SelectedShowChanged does
        /// nothing while it is null.
        /// </summary>
        private Project selectedProject;
        private Show selectedShow;
        
        // Which panes (graphs) the chart draws. Defaults from Settings.
        private bool positionPane = Settings.Default.ChartShowPosition;
        /// <summary>
        /// Both pane fields are read once when the manager is built. After that only SetPanes
        /// changes them, writing Settings at the same time, so each new chart in Load gets the
        /// current values.
        /// </summary>
        private bool speedPane = Settings.Default.ChartShowSpeed;

        // Whether the Speed and Torque panes share one scale. Settings-backed only, like the panes above.
        private bool sameScale = Settings.Default.ChartSameScale;

        public CreateChartManager(IDataService dataService, IDialogService dialogService)
            : base(dataService, dialogService)
        {
            // Load runs before the data-service subscriptions, so a chart exists before any
            // recorded-point event arrives.
            Load();
            dataService.RecordedPoints.CollectionChanged += RecordedPoints_CollectionChanged;
            dataService.RecordedPoints.PointValueChanged += RecordedPoints_PointValueChanged;
            dataService.RecordedPoints.PointValuesChanged += RecordedPoints_PointValuesChanged;
            // These handlers copy the message value into the selected profile's axis properties,
            // the same object AxisPropertyChanged listens on for MaxSpeed and MaxTorque.
            Messenger.Default.Register<AxisMaxSpeedChangedMessage>(this, AxisMaxSpeedChanged);
            Messenger.Default.Register<AxisMaxTorqueChangedMessage>(this, AxisMaxTorqueChanged);

        }

        public RecordChart CreateChart
        {
            get => createChart;
            private set
            {
                Set<RecordChart>(ref createChart, value);
            }
        }

        public Axis SelectedProfileAxis
        {
            get => selectedProfileAxis;
            private set
            {
                Set<Axis>(ref selectedProfileAxis, value);
            }
        }

        public Profile SelectedProfile
        {
            get => selectedProfile;
            private set
            {
                Set<Profile>(ref selectedProfile, value);
            }
        }

        public Show SelectedShow
        {
            get => selectedShow;
            private set
            {
                Set<Show>(ref selectedShow, value);
            }
        }

        /// <summary>
        /// Write-only: Modes.Create sets the chart's inCreate flag, and every other mode clears it.
        /// </summary>
        public Modes Mode
        {
            set
            {
                if (value == Modes.Create)
                {
                    (CreateChart).inCreate = true;
                }
                else
                {
                    (createChart).inCreate = false;
                }
            }


        }

        /// <summary>
        /// Teardown runs in reverse of construction: Unload detaches the chart handlers and
        /// disposes the chart, then the constructor's data-service subscriptions are removed before
        /// the base cleanup. Any exception raised during teardown is caught and discarded.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                Unload();
                if (CreateChart != null)
                {
                    createChart.Dispose();
                    createChart = null;
                }

                dataService.RecordedPoints.CollectionChanged -= RecordedPoints_CollectionChanged;
                dataService.RecordedPoints.PointValueChanged -= RecordedPoints_PointValueChanged;
                dataService.RecordedPoints.PointValuesChanged -= RecordedPoints_PointValuesChanged;
                base.Cleanup();
            }
            catch (Exception)
            {
            }
        }

        protected override void SelectedProjectChanged()
        {
            Unload();
            Load();
        }

        #region main body of program

        /// <summary>
        /// Order matters here. Unload first detaches and disposes any previous chart. The panes and
        /// scale are applied before the ranges are set, and both events are raised last so
        /// listeners read the new chart. The show itself is not loaded here, because Unload clears
        /// selectedShow and SelectedShowChanged later loads it.
        /// </summary>
        public void Load()
        {
            Unload();

            selectedProject = dataService.SelectedProject;
            CreateChart = new RecordChart();

            // Panes come only from Properties.Settings, here and in the setters.
            createChart.SetPanes(positionPane, speedPane);
            createChart.SameScale = sameScale;
            createChart.FitRequested += Chart_FitRequested;
            // The cast selects the Show overload and passes null for the no-show range.
            CreateChart.SetRanges((Show)null);

            // Cursor 0 is the single time cursor. With snapping off it can rest between samples.
            CreateChart.Chart.ViewXY.LineSeriesCursors[0].SnapToPoints = false;
            CreateChart.Chart.ViewXY.LineSeriesCursors[0].PositionChanged += cursor_PositionChanged;
            CreateChart.Chart.ViewXY.LineSeriesCursors[0].DraggedByUser += Cursor_DraggedByUser;
            CreateChart.Chart.ViewXY.XAxes[0].RangeChanged += XAxis_RangeChanged;

            // RangeChanged was attached only after SetRanges ran, so the window bounds are copied
            // from the axis here rather than arriving through XAxis_RangeChanged.
            windowStart = CreateChart.Chart.ViewXY.XAxes[0].Minimum;
            windowEnd = CreateChart.Chart.ViewXY.XAxes[0].Maximum;

            RaiseCursorMoved();
            RaiseWindowChanged();
        }

        public bool PositionPane
        {
            get => positionPane;
        }

        public bool SpeedPane
        {
            get => speedPane;
        }

        /// <summary>
        /// Example: SetPanes(false, false) stores and saves (true, false). There is no equality
        /// check, so every call saves Settings. Without a chart, only the fields change, and the
        /// next Load applies them.
        /// </summary>
        public void SetPanes(bool position, bool speed)
        {
            // With neither pane wanted, position is forced back on.
            if (!position && !speed)
            {
                position = true;
            }

            positionPane = position;
            speedPane = speed;

            Settings.Default.ChartShowPosition = position;
            Settings.Default.ChartShowSpeed = speed;
            Settings.Default.Save();

            if (createChart != null)
            {
                createChart.SetPanes(position, speed);
            }
        }

        public bool SameScale
        {
            get => sameScale;
            // An unchanged value returns before any save. Otherwise the new value is persisted and
            // pushed to the chart if one exists.
            set
            {
                if (sameScale == value)
                {
                    return;
                }

                sameScale = value;

                // Settings-backed only.
                Settings.Default.ChartSameScale = value;
                Settings.Default.Save();

                if (createChart != null)
                {
                    createChart.SameScale = value;
                }
            }
        }

        #endregion

        #region time window

        // The visible window's time bounds, tracked from the chart's X axis.
        public event EventHandler WindowChanged;
        /// <summary>
        /// These hold the same X-axis units as the cursor's seconds. They are updated only by Load
        /// and XAxis_RangeChanged.
        /// </summary>
        private double windowStart;
        private double windowEnd;
        
        public double WindowStart => windowStart;

        public double WindowEnd => windowEnd;

        /// <summary>
        /// RangeRevertMaximum is the maximum the X axis reverts to, so this is the end of the full
        /// timeline rather than of the visible window, and 0 without a chart.
        /// </summary>
        public double Length
        {
            get { return createChart == null ? 0 : createChart.Chart.ViewXY.XAxes[0].RangeRevertMaximum; }
        }

        /// <summary>
        /// Resets the axis ranges to the data service's current show, which may be null, as in
        /// Load.
        /// </summary>
        public void FitAll()
        {
            if (createChart == null) return;
            createChart.SetRanges(dataService.SelectedShow);
        }

        /// <summary>
        /// Events from any object other than the current chart are ignored.
        /// </summary>
        void Chart_FitRequested(object sender, EventArgs e)
        {
            if (!ReferenceEquals(sender, createChart)) return;
            if (dataService.CreateMode == CreateModes.Record)
            {
                // Record fits the recorded data.
                createChart.FitToData();
                return;
            }

            // Other modes fit the show.
            FitAll();
        }

        /// <summary>
        /// The window always follows the axis. The 1E-9 tolerance keeps rounding noise from moving
        /// a cursor that sits at the end. Example: Length 30 and cursor 42 give PutCursor(30),
        /// which does not raise CursorPut.
        /// </summary>
        void XAxis_RangeChanged(object sender, RangeChangedEventArgs e)
        {
            windowStart = e.NewMin;
            windowEnd = e.NewMax;
            RaiseWindowChanged();

            // A shorter timeline clamps the cursor.
            if (CursorSeconds > Length + 1E-9)
            {
                PutCursor(Length);
            }
        }

        private void RaiseWindowChanged()
        {
            WindowChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region time cursor

        // The cursor is the VM's state; the chart and the video both follow it.
        public event EventHandler CursorMoved;

        /// <summary>
        /// Read from the chart on each access; 0 when there is no chart.
        /// </summary>
        public double CursorSeconds
        {
            get { return createChart == null ? 0 : createChart.CursorPosition; }
        }

        /// <summary>
        /// Unlike PlayCursorTo, this path raises CursorPut and, through PutCursor, writes
        /// StartTime.
        /// </summary>
        public void MoveCursorTo(double seconds)
        {
            RaiseCursorPut(); // written explicitly, so the video view must follow

            PutCursor(seconds);
        }

        /// <summary>
        /// Clamping example: a show MaxX of 12.5 and seconds of 20 give 12.5, and seconds of -1
        /// give 0. With no show, Length is the upper limit instead.
        /// </summary>
        private void PutCursor(double seconds)
        {
            if (createChart == null) return;

            // An open session bounds the cursor; otherwise it is the whole timeline.
            double limit = selectedShow != null ? selectedShow.MaxX : Length;
            double clamped = Math.Max(0, Math.Min(seconds, limit));

            createChart.MoveCursor(clamped);

            if (selectedShow != null)
            {
                // Measures how long the StartTime write takes and adds the elapsed milliseconds to
                // the cursor timing record. Example: a clamped value of 12.5 s becomes StartTime
                // 12500.
                double startBurst = TimingBurst.NowMs();
                // Start time is in whole milliseconds.
                dataService.StartTime = Convert.ToInt32(Math.Round(clamped * 1000.0));
                TimingBurst.TimeCursor.Add("start time and video", TimingBurst.NowMs() - startBurst);
            }
        }

        private void RaiseCursorMoved()
        {
            CursorMoved?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler CursorPut;

        private void RaiseCursorPut()
        {
            CursorPut?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// This uses the same clamp as PutCursor but raises no CursorPut and leaves StartTime
        /// unchanged, so only the chart moves.
        /// </summary>
        public void PlayCursorTo(double seconds)
        {
            if (createChart == null) return;

            double limit = selectedShow != null ? selectedShow.MaxX : Length;
            createChart.MoveCursor(Math.Max(0, Math.Min(seconds, limit)));
        }

        /// <summary>
        /// Write-only and forwarded to the chart; ignored when there is no chart.
        /// </summary>
        public bool GlideCursor
        {
            set
            {
                if (createChart != null) createChart.GlideCursor = value;
            }
        }



        
        #endregion
        #region cursor
        /// <summary>
        /// A drag is clamped to 0 and the X axis's current Maximum, not to the show's MaxX. When a
        /// show is selected, the result is written to StartTime in milliseconds, as in PutCursor.
        /// </summary>
        void Cursor_DraggedByUser(object sender, MouseEventArgs e)
        {
            RaiseCursorPut(); // a direct chart interaction: the video view must follow the new value

            ViewXY viewXy = CreateChart.Chart.ViewXY;
            if (viewXy.LineSeriesCursors[0].ValueAtXAxis < 0)
                viewXy.LineSeriesCursors[0].ValueAtXAxis = 0;
            if (viewXy.LineSeriesCursors[0].ValueAtXAxis > viewXy.XAxes[0].Maximum)
                viewXy.LineSeriesCursors[0].ValueAtXAxis = viewXy.XAxes[0].Maximum;

            if (selectedShow != null)
            {
                int startTime = Convert.ToInt32(Math.Round(CreateChart.Chart.ViewXY.LineSeriesCursors[0].ValueAtXAxis * 1000.0));
                double startBurst = TimingBurst.NowMs();
                dataService.StartTime = startTime;
                TimingBurst.TimeCursor.Add("start time and video", TimingBurst.NowMs() - startBurst);
            }
        }

        /// <summary>
        /// Every cursor position change, whether from code or a drag, ends in CursorMoved. Only the
        /// upper bound is enforced here. Example: a MaxX of 10 and NewValue of 10.3 pull both start
        /// and the cursor back to 10. CancelRendering suppresses the chart's render for this
        /// change.
        /// </summary>
        private void cursor_PositionChanged(object sender, PositionChangedEventArgs e)
        {
            double t0 = TimingBurst.NowMs();
            TimingBurst.CursorMovedAt = t0;
            TimingBurst.TimeCursor.Beat();

            e.CancelRendering = true;

            double start = e.NewValue;
            double limit = selectedShow != null ? selectedShow.MaxX : CreateChart.Chart.ViewXY.XAxes[0].Maximum;
            if (start > limit)
            {
                start = limit;
                e.Cursor.ValueAtXAxis = limit;
            }

            createChart.UpdateCursor(start);
            TimingBurst.TimeCursor.Add("time chart read-outs", TimingBurst.NowMs() - t0);
            RaiseCursorMoved();
        }
        /// <summary>
        /// Detaches the handlers Load attached before disposing the chart, then clears the project,
        /// show and profile references along with the selected profile's subscriptions. The
        /// constructor's data-service subscriptions stay in place; Cleanup removes them.
        /// </summary>
        public void Unload()
        {
            if (createChart != null)
            {
                createChart.Chart.ViewXY.LineSeriesCursors[0].PositionChanged -= cursor_PositionChanged;
                createChart.Chart.ViewXY.LineSeriesCursors[0].DraggedByUser -= Cursor_DraggedByUser;
                createChart.Chart.ViewXY.XAxes[0].RangeChanged -= XAxis_RangeChanged;
                createChart.FitRequested -= Chart_FitRequested;

                createChart.Dispose();
                createChart = null;
            }

            selectedProject = null;
            if (selectedShow != null)
            {
                selectedShow.Profiles.CollectionChanged -= Profiles_CollectionChanged;
            }

            selectedShow = null;
            if (SelectedProfile != null)
            {
                SelectedProfile.PropertyChanged -= ProfilePropertyChanged;
                SelectedProfile.RecordedSample.PropertyChanged -= ProfilePropertyChanged;
                SelectedProfile.Axis.AxisProperties.PropertyChanged -= AxisPropertyChanged;
                SelectedProfile = null;
            }
        }

        // Reloads the selected show into the chart unless the chart already holds exactly
        // the show's profiles.
        public void EnsureShowLoaded()
        {
            Show show = dataService.SelectedShow;
            if (show == null || CreateChart == null) return;

            // Example: a show holding {A, B} against a chart holding {A}, or a chart holding {A,
            // B, C}, forces a reload. An empty show against an empty chart counts as complete.
            bool scopeComplete = show.Profiles.All(p => CreateChart.HasProfile(p.Id))
                && CreateChart.LoadedProfileIds.All(
                    id => show.Profiles.Any(p => p.Id.Equals(id)));
            if (scopeComplete) return;

            CreateChart.UnLoad();
            CreateChart.LoadShow(show);
        }

        /// <summary>
        /// Resets the axis ranges to the data service's current show.
        /// </summary>
        public void Reset()
        {
            createChart.SetRanges(dataService.SelectedShow);
        }

        #endregion

        #region notifications

        public void AxisMaxSpeedChanged(AxisMaxSpeedChangedMessage msg)
        {
            if (selectedProfile == null) return;
            // A message carrying a value about equal to the current one causes no write.
            if (Utilities.AboutEqual(SelectedProfile.Axis.AxisProperties.MaxSpeed, msg.Content)) return;
            SelectedProfile.Axis.AxisProperties.MaxSpeed = msg.Content;
        }

        public void AxisMaxTorqueChanged(AxisMaxTorqueChangedMessage msg)
        {
            if (selectedProfile == null) return;
            if (Utilities.AboutEqual(SelectedProfile.Axis.AxisProperties.MaxTorque, msg.Content)) return;
            SelectedProfile.Axis.AxisProperties.MaxTorque = msg.Content;
        }
        /// <summary>
        /// Skipped before Load or with no project. The old show loses its collection handler and
        /// profile subscriptions and is unloaded. The new show's profiles are subscribed and
        /// loaded, or, with no show, the chart is told there is none.
        /// </summary>
        protected override void SelectedShowChanged()
        {
            if (selectedProject == null || createChart == null) return;
            if (SelectedShow != null)
            {
                SelectedShow.Profiles.CollectionChanged -= Profiles_CollectionChanged;
                foreach (Profile p in SelectedShow.Profiles)
                {
                    UnsubscribeProfile(p);
                }

                CreateChart.UnLoad();
            }

            SelectedShow = dataService.SelectedShow;
            if (SelectedShow != null)
            {
                foreach (Profile p in SelectedShow.Profiles)
                {
                    SubscribeProfile(p);
                }

                // Removing before adding keeps the handler attached at most once, even when the
                // same show is selected again.
                SelectedShow.Profiles.CollectionChanged -= Profiles_CollectionChanged;
                SelectedShow.Profiles.CollectionChanged += Profiles_CollectionChanged;

                CreateChart.LoadShow(SelectedShow);
            }
            else
            {
                CreateChart.LoadNoShow();
            }
        }

        /// <summary>
        /// Removing before adding makes repeated calls harmless. Changes on the profile and on its
        /// recorded sample both go to ProfilePropertyChanged.
        /// </summary>
        private void SubscribeProfile(Profile p)
        {
            p.PropertyChanged -= ProfilePropertyChanged;
            p.PropertyChanged += ProfilePropertyChanged;
            p.RecordedSample.PropertyChanged -= ProfilePropertyChanged;
            p.RecordedSample.PropertyChanged += ProfilePropertyChanged;
        }

        private void UnsubscribeProfile(Profile p)
        {
            p.PropertyChanged -= ProfilePropertyChanged;
            p.RecordedSample.PropertyChanged -= ProfilePropertyChanged;
        }

        // Reloads the selected show into the chart.
        private void ReloadShow()
        {
            // The chart is always unloaded first, so with no show it is left empty.
            CreateChart.UnLoad();
            if (SelectedShow != null)
            {
                CreateChart.LoadShow(SelectedShow);
            }
        }

        // changeReachesTheChart is false when a profile the chart never held changes.
        private void ReloadWhatTheChartShows(bool changeReachesTheChart)
        {
            // Profiles count as recording in Record mode or while an edit is open.
            bool recordingProfiles = Equals(dataService.CreateMode, CreateModes.Record) || dataService.InEdit;

            // The held profile is read before the switch so the SingleProfile branch can reload
            // that same profile after UnLoad.
            Profile singleHeld = CreateChart.SingleProfile;
            IEnumerable<Guid> showIds = SelectedShow == null
                ? Enumerable.Empty<Guid>()
                : SelectedShow.Profiles.Select(p => p.Id);

            // SingleProfile reloads just the held profile and resets ranges, Show reloads the
            // whole show, and any other result leaves the chart as it is.
            switch (ChartReloadRule.Decide(recordingProfiles, changeReachesTheChart, singleHeld?.Id, showIds))
            {
                case ChartReload.SingleProfile:
                    CreateChart.UnLoad();
                    CreateChart.LoadProfile(singleHeld);
                    CreateChart.SetRanges(SelectedShow);
                    break;
                case ChartReload.Show:
                    ReloadShow();
                    break;
            }
        }

        private void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (CreateChart == null)
                return;
            // Remove checks what the chart held before unloading each removed profile. Add
            // subscribes the new profiles. Reset carries no items, so it only re-decides. Move and
            // Replace are ignored.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    // Ask before unloading: afterwards the chart no longer holds the removed profile.
                    bool removedTheShownProfile = e.OldItems.Cast<Profile>()
                        .Any(p => CreateChart.HasProfile(p.Id));
                    foreach (Profile p in e.OldItems)
                    {
                        UnsubscribeProfile(p);
                        CreateChart.UnLoad(p);
                    }
                    ReloadWhatTheChartShows(removedTheShownProfile);
                    break;
                case NotifyCollectionChangedAction.Add:
                    foreach (Profile p in e.NewItems)
                    {
                        SubscribeProfile(p);
                    }
                    ReloadWhatTheChartShows(true);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    ReloadWhatTheChartShows(true);
                    break;
            }
        }

        /// <summary>
        /// The chart is unloaded first. The old profile's three subscriptions are swapped for the
        /// new one's, and the new profile is loaded alone with ranges from the show. With no
        /// profile but a show, the whole show loads; with neither, the chart stays empty.
        /// </summary>
        protected override void SelectedProfileChanged()
        {
            CreateChart.UnLoad();
            if (SelectedProfile != null)
            {
                SelectedProfile.PropertyChanged -= ProfilePropertyChanged;
                SelectedProfile.RecordedSample.PropertyChanged -= ProfilePropertyChanged;
                SelectedProfile.Axis.AxisProperties.PropertyChanged -= AxisPropertyChanged;
            }

            SelectedProfile = dataService.SelectedProfile;
            if (dataService.SelectedProfile != null)
            {
                SelectedProfile.PropertyChanged += ProfilePropertyChanged;
                SelectedProfile.RecordedSample.PropertyChanged += ProfilePropertyChanged;
                SelectedProfile.Axis.AxisProperties.PropertyChanged += AxisPropertyChanged;

                CreateChart.LoadProfile(dataService.SelectedProfile);
                CreateChart.SetRanges(selectedShow);
            }
            else if (SelectedShow != null)
            {
                CreateChart.LoadShow(SelectedShow);
            }
        }

        /// <summary>
        /// Only MaxSpeed and MaxTorque matter. Each reloads that pane's threshold line and then its
        /// range; all other properties are ignored.
        /// </summary>
        private void AxisPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (selectedProfile == null) { return; }

            switch (args.PropertyName)
            {
                case "MaxSpeed":
                    createChart.LoadSpeedThreshold(selectedProfile);
                    createChart.SetSpeedRange();
                    break;
                case "MaxTorque":
                    createChart.LoadTorqueThreshold(selectedProfile);
                    createChart.SetTorqueRange();
                    break;
            }
        }

        /// <summary>
        /// The profile comes from the sender: a Profile itself, a RecordedSample's Parent, or
        /// otherwise the data service's selected profile. A recorded-sample change reloads the data
        /// and ranges, the four visibility flags refresh visibility, and all other properties are
        /// ignored.
        /// </summary>
        private void ProfilePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            Profile profile;
            if (sender is Profile)
            {
                profile = sender as Profile;
            }
            else if (sender is RecordedSample)
            {
                profile = (sender as RecordedSample).Parent;
            }
            else
            {
                profile = dataService.SelectedProfile;
            }

            if (args == null || profile == null || SelectedShow == null) return;
            switch (args.PropertyName)
            {
                case "RecordedSample":
                    createChart.LoadAllRecordedData(profile);
                    createChart.SetRanges(SelectedShow);
                    break;
                case "Show":
                case "ShowSpline":
                case "ShowSpeed":
                case "ShowTorque":
                    createChart.UpdateVisibililty(profile);
                    break;
            }
        }

        /// <summary>
        /// Only a Reset rebuilds the edit chart from the full RecordedPoints list; every other
        /// action leaves it untouched.
        /// </summary>
        private void RecordedPoints_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    {
                        break;
                    }
                case NotifyCollectionChangedAction.Reset:
                    {
                        this.CreateChart.UpdateEditChart(dataService.RecordedPoints);
                        break;
                    }
            }
        }

        /// <summary>
        /// A single point edit is forwarded by index; the batch handler below passes the full list
        /// with the changed indices.
        /// </summary>
        private void RecordedPoints_PointValueChanged(object sender, PointValueChangedEventArgs e)
        {
            if (createChart == null) return;
            createChart.ChangeEditValue(e.Index, e.Value);
        }

        private void RecordedPoints_PointValuesChanged(object sender, PointValuesChangedEventArgs e)
        {
            if (createChart == null) return;
            createChart.ChangeEditValues(dataService.RecordedPoints, e.Indices);
        }
        /// <summary>
        /// Updating is set for the call and cleared afterwards, as in the record-editing methods.
        /// </summary>
        public void ChangeRecordedSelection(List<DataGridPoint> changedList)
        {
            CreateChart.Updating = true;
            CreateChart.ChangeEditSelection(changedList);
            CreateChart.Updating = false;
        }

        /// <summary>
        /// Without a selected profile nothing changes.
        /// </summary>
        public void StartRecordEditing()
        {
            if (SelectedProfile == null)
                return;
            CreateChart.Updating = true;
            CreateChart.ShowSpeedAxis = false; //leaving axes up masks the point that needs moving
            CreateChart.ShowTorqueAxis = false;
            CreateChart.Updating = false;
        }

        /// <summary>
        /// Removes the edit graph, restores both axes, reloads the profile's recorded data, and
        /// resets ranges only when a show is selected.
        /// </summary>
        public void StopRecordEditing()
        {
            if (SelectedProfile == null)
                return;
            CreateChart.Updating = true;
            CreateChart.ClearEditGraph();
            CreateChart.DeleteEditGraph();
            CreateChart.ShowSpeedAxis = true;
            CreateChart.ShowTorqueAxis = true;
            if (selectedProfile != null)
            {
                CreateChart.LoadAllRecordedData(selectedProfile);
            }

            if (selectedShow != null)
                CreateChart.SetRanges(SelectedShow);
            CreateChart.Updating = false;
        }

        /// <summary>
        /// Returns CreateEditGraph's result, with the point decimals taken from the profile's axis.
        /// The profile is dereferenced, so it must not be null.
        /// </summary>
        public bool StartEditing(Profile p, bool isSpeed)
        {
            // Make sure every profile of the show is loaded before the edit graph is created.
            EnsureShowLoaded();
            return CreateChart.CreateEditGraph(dataService.RecordedPoints, isSpeed, p.Id,
                PointFormat.DecimalsFor(p.Axis));
        }

        /// <summary>
        /// Rerunning SelectedShowChanged unloads and reloads the current show, when a project and
        /// chart exist, and refreshes the profile subscriptions.
        /// </summary>
        public void StopEditing()
        {
            CreateChart.DeleteEditGraph();
            SelectedShowChanged();
        }
        #endregion
    }
}
