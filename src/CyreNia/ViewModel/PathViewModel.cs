/*
 * Draws the selected axis group's recorded path for the selected show in a lazily created chart,
 * and adds a live trail from the feed while the mode has a live source. Events from the data
 * service, shared cursor, time window, theme, project, axes, profiles and group do not redraw
 * directly. They set the flags rebuildPending, styleDirty and cursorDirty, and a 100 ms background
 * DispatcherTimer drains those flags in Flush, but only while the chart is shown. A rebuild
 * captures a snapshot on the UI thread, builds the points on the thread pool and applies them back
 * on the UI thread. The generation counter drops stale results. With RunInBackground false every
 * request flushes inline. Layout, swap, split ratios, pane choice, markers and the mark interval
 * are saved to application settings as soon as they change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Command;
using log4net;
using CyreNia.Behaviour;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Import;

namespace CyreNia.ViewModel
{
    /// <summary>The three-dimensional view: every position the rig has touched,
    /// over its whole length, drawn so time is part of the shape.</summary>
    public class PathViewModel : MyViewModelBase
    {
        /// <summary>
        /// Receives failures from timer ticks and from background builds, which would otherwise
        /// surface nowhere.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PathViewModel));

        /// <summary>
        /// The shared time cursor; its moves only record a time and mark the cursor for the next
        /// flush.
        /// </summary>
        private readonly ITimeCursor cursor;
        /// <summary>
        /// Optional; when null there is no WindowChanged hook and WindowShown is always false, so
        /// nothing is faded.
        /// </summary>
        private readonly ITimeWindow window;
        /// <summary>
        /// Polled on each flush; its Version lets FlushLive skip a tick when nothing has arrived.
        /// </summary>
        private readonly LivePathFeed feed;
        /// <summary>
        /// Called only from the Chart getter, so no chart exists until something first asks for it.
        /// </summary>
        private readonly Func<IPathChart> chartFactory;
        /// <summary>
        /// Created and started in the constructor, stopped and unhooked in Cleanup.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// The exact axes that were hooked, kept so unhooking reaches them even after they have
        /// left project.Axes.
        /// </summary>
        private readonly List<Axis> subscribedAxes = new List<Axis>();
        /// <summary>
        /// The exact profiles that were hooked, for the same reason as subscribedAxes.
        /// </summary>
        private readonly List<Profile> subscribedProfiles = new List<Profile>();

        /// <summary>
        /// Null until first use; every caller except the Chart getter checks for null, so state can
        /// change before any chart exists.
        /// </summary>
        private IPathChart chart;
        private Project project;
        private Show show;
        private AxisGroup selectedGroup;
        private ChartLayout layout = ChartLayout.SideBySide;
        private bool swapped;
        /// <summary>
        /// Replaced in the constructor by the saved value after ClampRatio.
        /// </summary>
        private double splitRatio = 0.6;
        private double stackedSplitRatio = 0.5;
        /// <summary>
        /// Not saved; starts at the enum's zero value on each run.
        /// </summary>
        private PathColourBy colourBy;
        /// <summary>
        /// Not saved, per its property; starts at the enum's zero value.
        /// </summary>
        private PathCamera camera;
        /// <summary>
        /// The four looks offered for a 3D group, each paired with its localized label.
        /// </summary>
        IList<PathCameraChoice> cameras = new PathCameraChoice[]
        {
            new PathCameraChoice(PathCamera.ThreeD, UIStrings.PathCamera3D),
            new PathCameraChoice(PathCamera.Top, UIStrings.PathCameraTop),
            new PathCameraChoice(PathCamera.Front, UIStrings.PathCameraFront),
            new PathCameraChoice(PathCamera.Side, UIStrings.PathCameraSide),
        };
        public IList<PathCameraChoice> Cameras
        {
            get { return cameras; }
            private set { cameras = value; }
        }
        /// <summary>
        /// Read only by UpdateStateText, and there only in Test mode.
        /// </summary>
        private bool actualUnavailable;
        private bool showStartMarker;
        private bool showEndMarker;

        private bool showTimeMarkers;
        /// <summary>
        /// The last accepted interval; timeMarkerIntervalText may hold text that did not parse or
        /// fit.
        /// </summary>
        private double timeMarkerSeconds;
        private string timeMarkerIntervalText;
        /// <summary>
        /// Used when the saved interval does not fit the range below.
        /// </summary>
        public const double DefaultTimeMarkerSeconds = 1;
        public const double MinTimeMarkerSeconds = 0.1;
        public const double MaxTimeMarkerSeconds = 3600;
        /// <summary>
        /// Captured inputs of the current path. It is null before the first rebuild and whenever
        /// Problem or a missing take stopped the rebuild. FlushLive needs it for the profile and
        /// axis ids it follows.
        /// </summary>
        private PathSnapshot snapshot;
        /// <summary>
        /// Built geometry. It is null when there is a problem, and then the chart is shown with
        /// null.
        /// </summary>
        private PathData path;
        /// <summary>
        /// Bumped by every Rebuild; a background build applies its result only if the number it
        /// took is still current.
        /// </summary>
        private int generation;
        /// <summary>
        /// Set by RequestRebuild and cleared by Flush before Rebuild runs.
        /// </summary>
        private bool rebuildPending;
        /// <summary>
        /// Set when the cursor point may have changed; Flush redraws it last, after path and live
        /// trail are up to date.
        /// </summary>
        private bool cursorDirty;
        /// <summary>
        /// Restyle owed without rebuilding; cleared by a rebuild, since Apply already draws with
        /// the current style.
        /// </summary>
        private bool styleDirty;
        /// <summary>
        /// The time in seconds the cursor is drawn at: from the shared cursor, or from a click on
        /// this chart outside Create at rest.
        /// </summary>
        private double cursorSeconds;
        private string stateText;

        private string liveNote;

        private string readOut;

        private bool isSetupOpen;
        private AxisGroupsViewModel setup;

        /// <summary>The path as it is being taken, and nothing else yet.</summary>
        private LivePath live;

        /// <summary>What the plot is following, how much each of it has seen, and where it stood it there.</summary>
        private LiveSource? liveSource;
        /// <summary>
        /// Profile ids the trail was built for, compared with the snapshot's ids on each flush.
        /// </summary>
        private Guid[] liveProfiles;
        /// <summary>
        /// Sample intervals the current LivePath was made with; a change in any of them restarts
        /// the trail.
        /// </summary>
        private int[] liveIntervals;
        /// <summary>
        /// Per profile index, how many feed samples have already been handed to the trail.
        /// </summary>
        private int[] consumed;
        /// <summary>
        /// Newest live point; while live, the cursor sits here instead of on the recorded path.
        /// </summary>
        private PathPoint? lastLive;
        /// <summary>
        /// -1 never matches a feed version, so the first FlushLive after a reset always does its
        /// checks.
        /// </summary>
        private int feedVersion = -1;
        /// <summary>
        /// Feed generation for the source when the trail started; a different generation restarts
        /// the trail.
        /// </summary>
        private int liveGeneration = -1;

        private Guid editProfileId;
        /// <summary>
        /// Null means Rebuild draws the take as recorded; when set, WithEdit applies these markers,
        /// the profile id and the interval.
        /// </summary>
        private double[] editMarkers;
        private int editIntervalMs;

        /// <summary>
        /// Upper bound handed to PathBuilder.Build on each rebuild.
        /// </summary>
        public const int DefaultMaxPoints = 5000;

        /// <summary>
        /// The cursor and the feed are required and throw when null; the chart factory and window
        /// are optional. Settings are read before the commands are made. Commands exist before
        /// AttachProject runs, because it raises their CanExecuteChanged. RunInBackground is
        /// already true during construction, so the attach calls only mark a rebuild and nothing is
        /// built until the first tick.
        /// </summary>
        public PathViewModel(IDataService dataService, IDialogService dialogService,
                             ITimeCursor cursor, LivePathFeed feed,
                             Func<IPathChart> chartFactory = null, ITimeWindow window = null)
            : base(dataService, dialogService)
        {
            if (cursor == null)
            {
                throw new ArgumentNullException("cursor");
            }
            if (feed == null)
            {
                throw new ArgumentNullException("feed");
            }
            this.cursor = cursor;
            this.window = window;
            this.feed = feed;
            // Without a factory each chart is a new PathChart.
            this.chartFactory = chartFactory != null ? chartFactory : new Func<IPathChart>(NewPathChart);

            // Tests set this false after construction; from then on every request flushes inline.
            RunInBackground = true;
            MaxPoints = DefaultMaxPoints;

            layout = ChartLayoutAssist.ParseLayout(CyreNia.Properties.Settings.Default.PathLayout);
            swapped = CyreNia.Properties.Settings.Default.PathSwapped;
            splitRatio = ChartLayoutAssist.ClampRatio(CyreNia.Properties.Settings.Default.PathSplitRatio);
            stackedSplitRatio = ChartLayoutAssist.ClampRatio(CyreNia.Properties.Settings.Default.PathStackedSplitRatio);
            // Only the exact text "Model" puts the model in the pane; any other saved value shows
            // this path.
            paneHoldsModel = CyreNia.Properties.Settings.Default.ChartPaneShows == "Model";
            showStartMarker = CyreNia.Properties.Settings.Default.PathShowStart;
            showEndMarker = CyreNia.Properties.Settings.Default.PathShowEnd;
            showTimeMarkers = CyreNia.Properties.Settings.Default.PathShowTimeMarks;
            timeMarkerSeconds = CyreNia.Properties.Settings.Default.PathTimeMarkInterval;
            // A saved interval that is NaN, too small or over an hour falls back to one second.
            if (!IntervalFits(timeMarkerSeconds))
            {
                timeMarkerSeconds = DefaultTimeMarkerSeconds;
            }
            // The box starts with the accepted value spelled by FormatInterval, so the text and
            // the value agree.
            timeMarkerIntervalText = FormatInterval(timeMarkerSeconds, CultureInfo.CurrentCulture);

            OpenSetupCommand = new RelayCommand(OpenSetup, CanOpenSetup);
            NewGroupCommand = new RelayCommand(NewGroup, CanOpenSetup);
            CloseSetupCommand = new RelayCommand(CloseSetup);
            SwapCommand = new RelayCommand(Swap, CanSwap);

            cursor.CursorMoved += Cursor_CursorMoved;
            // Seeded so the first cursor drawn is at the shared cursor's current time rather than
            // zero.
            cursorSeconds = cursor.CursorSeconds;
            if (window != null)
            {
                window.WindowChanged += Window_WindowChanged;
            }
            dataService.PropertyChanged += DataService_PropertyChanged;
            AppTheme.Changed += AppTheme_Changed;

            MessengerInstance.Register<EditedTakeMessage>(this, OnEditedTake);
            MessengerInstance.Register<RecordingCompleteMessage>(this, OnRecordingComplete);

            // Background priority with a 100 ms interval: any number of requests between ticks
            // collapse into one flush, at most about ten a second.
            timer = new DispatcherTimer(DispatcherPriority.Background);
            timer.Interval = TimeSpan.FromMilliseconds(100);
            timer.Tick += Timer_Tick;
            timer.Start();

            AttachProject(dataService.SelectedProject);
            AttachShow(dataService.SelectedShow);
        }

        private static IPathChart NewPathChart()
        {
            return new PathChart();
        }

        /// <summary>False in tests, where the work should run inline.</summary>
        public bool RunInBackground { get; set; }
        /// <summary>
        /// Read once per rebuild, so a change takes effect at the next rebuild only.
        /// </summary>
        public int MaxPoints { get; set; }

        public RelayCommand OpenSetupCommand { get; private set; }
        public RelayCommand NewGroupCommand { get; private set; }
        public RelayCommand CloseSetupCommand { get; private set; }
        public RelayCommand SwapCommand { get; private set; }

        /// <summary>
        /// Reading this creates the chart through Chart if it does not exist yet.
        /// </summary>
        public FrameworkElement ChartElement
        {
            get { return Chart == null ? null : Chart.Element; }
        }

        /// <summary>
        /// Creates the chart on first access. It hooks the path click and shows any path already
        /// built with the current style. It marks the cursor so the next flush draws it on the new
        /// chart.
        /// </summary>
        private IPathChart Chart
        {
            get
            {
                if (chart == null)
                {
                    chart = chartFactory();
                    chart.PathClicked += Chart_PathClicked;
                    if (path != null)
                    {
                        chart.Show(path, StyleFor());
                    }
                    cursorDirty = true;
                }
                return chart;
            }
        }

        /// <summary>
        /// Null with no project, which leaves the group chooser with no items.
        /// </summary>
        public ObservableCollection<AxisGroup> Groups
        {
            get { return project == null ? null : project.AxisGroups; }
        }

        /// <summary>True when there are groups to choose from -- which is what puts the chooser on the bar.</summary>
        public bool HasGroups
        {
            // Both this and HasNoGroups are false with no project, so neither the chooser nor the
            // empty-state section shows.
            get { return project != null && project.AxisGroups.Count > 0; }
        }

        public bool HasNoGroups
        {
            get { return project != null && project.AxisGroups.Count == 0; }
        }

        /// <summary>The chooser and the camera belong to the chart on it, not to the bar.</summary>
        public bool ShowsGroupSections
        {
            get { return IsShown && HasGroups; }
        }

        public bool ShowsCamera
        {
            get { return IsShown && Is3D; }
        }

        /// <summary>
        /// A changed reference moves the PropertyChanged hook from the old group to the new one. It
        /// then refreshes the shape-derived properties. The live trail is dropped because its
        /// points were built from the old group's axes, and a rebuild is requested. Setting the
        /// same group does nothing.
        /// </summary>
        public AxisGroup SelectedGroup
        {
            get { return selectedGroup; }
            set
            {
                if (ReferenceEquals(selectedGroup, value))
                {
                    return;
                }
                if (selectedGroup != null)
                {
                    selectedGroup.PropertyChanged -= Group_PropertyChanged;
                }
                selectedGroup = value;
                if (selectedGroup != null)
                {
                    selectedGroup.PropertyChanged += Group_PropertyChanged;
                }
                RaisePropertyChanged("SelectedGroup");
                RaiseGroupShape();
                ResetLive();
                RequestRebuild();
            }
        }

        /// <summary>Beside, one above the other; or not at all, in the chart pane.</summary>
        public ChartLayout Layout
        {
            // Set returns false when the value is unchanged, and then nothing is saved or raised.
            // Otherwise the layout is saved at once and every property that derives from it is
            // raised. A rebuild is requested only while this chart is shown, since Flush does
            // nothing while it is hidden.
            get { return layout; }
            set
            {
                if (!Set(ref layout, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathLayout = value.ToString();
                CyreNia.Properties.Settings.Default.Save();
                RaisePropertyChanged("EffectiveLayout");
                RaisePropertyChanged("LayoutTime");
                RaisePropertyChanged("LayoutPath");
                RaisePropertyChanged("LayoutSideBySide");
                RaisePropertyChanged("LayoutStacked");
                RaisePaneState();
                RaisePropertyChanged("HasViewOptions");
                RaiseBarSections();
                SwapCommand.RaiseCanExecuteChanged();
                if (IsShown)
                {
                    RequestRebuild();
                }
            }
        }

        /// <summary>
        /// Only saved and raised; the geometry is unchanged, so nothing is rebuilt or restyled.
        /// </summary>
        public bool Swapped
        {
            get { return swapped; }
            set
            {
                if (!Set(ref swapped, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathSwapped = value;
                CyreNia.Properties.Settings.Default.Save();
            }
        }

        /// <summary>Each chart's share of the width beside, and of the height stacked -- kept apart.</summary>
        public double SplitRatio
        {
            get { return splitRatio; }
            set
            {
                if (!Set(ref splitRatio, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathSplitRatio = value;
                CyreNia.Properties.Settings.Default.Save();
            }
        }

        public double StackedSplitRatio
        {
            get { return stackedSplitRatio; }
            set
            {
                if (!Set(ref stackedSplitRatio, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathStackedSplitRatio = value;
                CyreNia.Properties.Settings.Default.Save();
            }
        }

        /// <summary>The layout the charts are drawn in.  While a take is being edited the path-only
        /// layout is shown side by side; the chosen layout is kept and comes back by itself.</summary>
        public ChartLayout EffectiveLayout
        {
            // Example: layout Path with InEdit true gives SideBySide; when InEdit turns false the
            // handler raises this and Path is drawn again.
            get { return layout == ChartLayout.Path && dataService.InEdit ? ChartLayout.SideBySide : layout; }
        }

        public bool LayoutTime
        {
            get { return layout == ChartLayout.Time; }
            // Radio-style: setting false is ignored, so only the button that becomes checked
            // changes the layout.
            set { if (value) Layout = ChartLayout.Time; }
        }

        public bool LayoutPath
        {
            get { return layout == ChartLayout.Path; }
            set { if (value) Layout = ChartLayout.Path; }
        }

        public bool LayoutSideBySide
        {
            get { return layout == ChartLayout.SideBySide; }
            set { if (value) Layout = ChartLayout.SideBySide; }
        }

        public bool LayoutStacked
        {
            get { return layout == ChartLayout.Stacked; }
            set { if (value) Layout = ChartLayout.Stacked; }
        }

        /// <summary>Which of the two charts alongside holds the machine's path.
        /// It holds one at a time; the rest is told where this puts it.</summary>
        private bool paneHoldsModel;

        /// <summary>
        /// Saved as "Model" or "Path", the same text the constructor tests for.
        /// </summary>
        private bool PaneHoldsModel
        {
            get { return paneHoldsModel; }
            set
            {
                if (paneHoldsModel == value)
                {
                    return;
                }
                paneHoldsModel = value;
                // Must stay the text the constructor compares against, or the choice is not
                // restored.
                CyreNia.Properties.Settings.Default.ChartPaneShows = value ? "Model" : "Path";
                CyreNia.Properties.Settings.Default.Save();
                RaisePropertyChanged("PaneShowsPath");
                RaisePropertyChanged("PaneShowsModel");
                RaisePaneState();
                RaisePropertyChanged("HasViewOptions");
                RaiseBarSections();
                if (IsShown)
                {
                    RequestRebuild();
                }
            }
        }

        public bool PaneShowsPath
        {
            get { return !paneHoldsModel; }
            set { if (value) PaneHoldsModel = false; }
        }

        public bool PaneShowsModel
        {
            get { return paneHoldsModel; }
            set { if (value) PaneHoldsModel = true; }
        }

        /// <summary>The chart's own name, said where the options for it are.</summary>
        public string PaneName
        {
            get { return paneHoldsModel ? "Model" : UIStrings.PathLayoutPath; }
        }

        /// <summary>
        /// Raises every property derived from the layout, the mode or the pane choice.
        /// </summary>
        private void RaisePaneState()
        {
            foreach (var l in new[] { "IsPaneShown", "IsShown", "ModelInPane", "PaneName" })
            {
                RaisePropertyChanged(l);
            }
        }

        /// <summary>The position of the two charts exchanged, and no value at all of either changed.</summary>
        private void Swap()
        {
            Swapped = !Swapped;
        }

        /// <summary>
        /// Uses the effective layout, so a Path layout drawn side by side during an edit can be
        /// swapped.
        /// </summary>
        private bool CanSwap()
        {
            ChartLayout l = EffectiveLayout;
            return l == ChartLayout.SideBySide || l == ChartLayout.Stacked;
        }

        /// <summary>What the colour of the line stands for.</summary>
        public PathColourBy ColourBy
        {
            // Not saved; RedrawStyle redraws at once rather than at the next flush.
            get { return colourBy; }
            set
            {
                if (!Set(ref colourBy, value))
                {
                    return;
                }
                RaiseColour();
                RedrawStyle();
            }
        }

        /// <summary>
        /// Reflects the effective choice, so while speed is not allowed this reads true even if
        /// Speed was picked.
        /// </summary>
        public bool ColourByTime
        {
            get { return EffectiveColourBy == PathColourBy.Time; }
            set { if (value) ColourBy = PathColourBy.Time; }
        }

        public bool ColourBySpeed
        {
            get { return EffectiveColourBy == PathColourBy.Speed; }
            set { if (value) ColourBy = PathColourBy.Speed; }
        }

        /// <summary>Speed is a length over a time, and a length has a unit.
        /// Across three different ones a gradient along it is a number with none.</summary>
        public bool CanColourBySpeed
        {
            get { return AxisGroup.UnitsMatch(GroupAxes()); }
        }

        /// <summary>
        /// Falls back to time without losing the choice: colourBy keeps Speed and takes effect
        /// again once the units match.
        /// </summary>
        private PathColourBy EffectiveColourBy
        {
            get { return CanColourBySpeed ? colourBy : PathColourBy.Time; }
        }

        public string ScaleStartText
        {
            get { return EffectiveColourBy == PathColourBy.Time ? UIStrings.PathScaleStart : UIStrings.PathScaleSlow; }
        }

        public string ScaleEndText
        {
            get { return EffectiveColourBy == PathColourBy.Time ? UIStrings.PathScaleEnd : UIStrings.PathScaleFast; }
        }

        /// <summary>The gradient over the eight bands its legend is drawn with.</summary>
        public Brush ScaleBrush
        {
            get
            {
                // Eight colours give stops at offsets i/7: 0, about 0.143, and so on up to 1. The
                // brush runs at angle 0, left to right. Freezing makes it unmodifiable, so the
                // view can use it as it is.
                var colours = PathColors.Scale(EffectiveColourBy, 8);
                var stops = new GradientStopCollection();
                for (int i = 0; i < colours.Length; i++)
                {
                    var c = colours[i];
                    stops.Add(new GradientStop(Color.FromArgb(PathColors.Alpha(c),
                                                             PathColors.Red(c),
                                                             PathColors.Green(c),
                                                             PathColors.Blue(c)),
                                               (double)i / (colours.Length - 1)));
                }
                var brush = new LinearGradientBrush(stops, 0);
                brush.Freeze();
                return brush;
            }
        }

        public bool Is3D
        {
            get { return selectedGroup != null && selectedGroup.Is3D; }
        }
        /// <summary>Which way the selected group is looked at.  Not saved.</summary>
        public PathCamera Camera
        {
            // Pushed only to an existing chart; ResetCamera reapplies the stored look later.
            get { return camera; }
            set
            {
                if (!Set(ref camera, value))
                {
                    return;
                }
                if (chart != null)
                {
                    chart.SetCamera(value);
                }
            }
        }
        /// <summary>Puts the chart back to the chosen look, without changing which one that is.</summary>
        public void ResetCamera()
        {
            if (chart != null)
            {
                chart.SetCamera(camera);
            }
        }

        /// <summary>A marker where the record starts and one where it ends.</summary>
        public bool ShowStartMarker
        {
            // Saved, then restyled at the next flush; the geometry does not change.
            get { return showStartMarker; }
            set
            {
                if (!Set(ref showStartMarker, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathShowStart = value;
                CyreNia.Properties.Settings.Default.Save();
                RestyleSoon();
            }
        }

        public bool ShowEndMarker
        {
            get { return showEndMarker; }
            set
            {
                if (!Set(ref showEndMarker, value))
                {
                    return;
                }
                CyreNia.Properties.Settings.Default.PathShowEnd = value;
                CyreNia.Properties.Settings.Default.Save();
                RestyleSoon();
            }
        }

        /// <summary>A dot every so many seconds along the path.</summary>
        public bool ShowTimeMarkers
        {
            get { return showTimeMarkers; }
            set
            {
                if (!Set(ref showTimeMarkers, value))
                {
                    return;
                }
                // Raised first, so the note appears or empties together with the toggle.
                RaisePropertyChanged("TimeMarkersNote");
                CyreNia.Properties.Settings.Default.PathShowTimeMarks = value;
                CyreNia.Properties.Settings.Default.Save();
                RestyleSoon();
            }
        }
        /// <summary>The interval as it was typed, in the current culture.</summary>
        public string TimeMarkerIntervalText
        {
            // Changes are compared in whole milliseconds, the unit the chart uses for marks.
            // Example: with 0.25 s accepted, "0.2504" rounds to 250 ms, the same as before, so
            // only the text changes. "0.5" becomes 500 ms and is saved and restyled. "abc" or
            // "0.05" clears TimeMarkerIntervalValid and keeps the old value.
            get { return timeMarkerIntervalText; }
            set
            {
                if (!Set(ref timeMarkerIntervalText, value))
                {
                    return;
                }
                double seconds;
                TimeMarkerIntervalValid = TryParseInterval(value, CultureInfo.CurrentCulture, out seconds);
                if (!TimeMarkerIntervalValid || IntervalMsFor(seconds) == IntervalMsFor(timeMarkerSeconds))
                {
                    return;
                }
                timeMarkerSeconds = seconds;
                RaisePropertyChanged("TimeMarkersNote");
                CyreNia.Properties.Settings.Default.PathTimeMarkInterval = seconds;
                CyreNia.Properties.Settings.Default.Save();
                RestyleSoon();
            }
        }
        /// <summary>Whether the text right now is an interval.</summary>
        public bool TimeMarkerIntervalValid
        {
            get { return timeMarkerIntervalValid; }
            // Only set from the text setter; starts true, since the constructor's text comes from
            // an accepted value.
            private set { Set(ref timeMarkerIntervalValid, value); }
        }
        private bool timeMarkerIntervalValid = true;
        public double TimeMarkerSeconds
        {
            get { return timeMarkerSeconds; }
        }
        /// <summary>
        /// Empty rather than null while markers are off, so the binding shows nothing.
        /// </summary>
        public string TimeMarkersNote
        {
            get
            {
                return showTimeMarkers
                    ? string.Format(CultureInfo.CurrentCulture, UIStrings.PathDotsNote, FormatInterval(timeMarkerSeconds, CultureInfo.CurrentCulture))
                    : string.Empty;
            }
        }

        /// <summary>Whether an interval lies between a tenth of a second and an hour.</summary>
        internal static bool IntervalFits(double seconds)
        {
            // The tiny allowance below the minimum accepts a value such as 0.0999999999 as a tenth
            // of a second; infinity fails the upper bound.
            return !double.IsNaN(seconds) && seconds >= MinTimeMarkerSeconds - 0.000000001 && seconds <= MaxTimeMarkerSeconds;
        }

        /// <summary>The number as it was typed, in the given culture; only an interval that fits is accepted.</summary>
        internal static bool TryParseInterval(string text, CultureInfo culture, out double seconds)
        {
            // Only surrounding whitespace and a decimal point are allowed. Signs, group separators
            // and exponents fail to parse, so "-1" and "1e2" are refused. The culture decides the
            // decimal separator: in one that uses a comma, "0,5" is half a second.
            if (!double.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                    | NumberStyles.AllowDecimalPoint, culture, out seconds))
            {
                return false;
            }
            return IntervalFits(seconds);
        }

        /// <summary>
        /// Examples: 1 gives "1", 0.25 gives "0.25", and 0.12345 gives "0.123".
        /// </summary>
        internal static string FormatInterval(double seconds, CultureInfo culture)
        {
            // The shortest spelling the interval has, rather than the same number of places always.
            return seconds.ToString("0.###", culture);
        }

        /// <summary>The interval in whole milliseconds.</summary>
        internal static int IntervalMsFor(double seconds)
        {
            // Example: 0.2504 s gives 250.4, rounded to 250 ms.
            return (int)Math.Round(seconds * 1000d);
        }

        /// <summary>
        /// AppTheme.Changed is static, so this hook must come off in Cleanup or it keeps the view
        /// model reachable.
        /// </summary>
        private void AppTheme_Changed(object sender, EventArgs e)
        {
            RaisePropertyChanged("ScaleBrush");
            RestyleSoon();
        }

        /// <summary>The same points, restyled, with no rebuilding of them.  Coalesced into the next flush.</summary>
        private void RestyleSoon()
        {
            // Inline mode flushes at once; otherwise the next tick applies any number of restyles
            // as one.
            styleDirty = true;
            if (!RunInBackground)
            {
                Flush();
            }
        }

        #region Status

        /// <summary>
        /// Null means no message; HasState follows it.
        /// </summary>
        public string StateText
        {
            get { return stateText; }
            private set
            {
                if (!Set(ref stateText, value))
                {
                    return;
                }
                RaisePropertyChanged("HasState");
            }
        }

        public bool HasState
        {
            get { return stateText != null; }
        }

        /// <summary>
        /// Null when every axis of the group is running or nothing is live.
        /// </summary>
        public string LiveNote
        {
            get { return liveNote; }
            private set
            {
                if (!Set(ref liveNote, value))
                {
                    return;
                }
                RaisePropertyChanged("HasLiveNote");
            }
        }

        public bool HasLiveNote
        {
            get { return liveNote != null; }
        }

        /// <summary>Where the cursor is on the path, as text.</summary>
        public string ReadOut
        {
            get { return readOut; }
            private set { Set(ref readOut, value); }
        }

        /// <summary>Test mode: nothing is being captured, so there is nothing to put on it.
        /// The recorded take is still there to look at.</summary>
        public bool ActualUnavailable
        {
            // Changing it only reruns UpdateStateText; a problem from the last rebuild still takes
            // precedence.
            get { return actualUnavailable; }
            set
            {
                if (!Set(ref actualUnavailable, value))
                {
                    return;
                }
                UpdateStateText();
            }
        }

        #endregion

        #region Setup

        public bool IsSetupOpen
        {
            get { return isSetupOpen; }
            private set { Set(ref isSetupOpen, value); }
        }

        public AxisGroupsViewModel Setup
        {
            get { return setup; }
            private set { Set(ref setup, value); }
        }

        #endregion

        #region Visibility

        /// <summary>False when the chart pane is hidden -- in Axes mode, or when only the time chart is shown.</summary>
        public bool IsPaneShown
        {
            // Hidden in Time layout and in Axes mode, whatever the pane is set to show.
            get { return layout != ChartLayout.Time && dataService.Mode != Modes.Axes; }
        }

        /// <summary>True only while this chart is on the screen at all.</summary>
        public bool IsShown
        {
            // False also when the pane shows the model. Flush then does nothing, and its flags
            // wait until this chart is shown again.
            get { return IsPaneShown && !paneHoldsModel; }
        }

        /// <summary>True when the chart pane is on and holds the machine's path.</summary>
        public bool ModelInPane
        {
            get { return IsPaneShown && paneHoldsModel; }
        }

        /// <summary>True while this chart is shown, or in Create mode.</summary>
        public bool HasViewOptions
        {
            get { return IsShown || dataService.Mode == Modes.Create; }
        }

        #endregion

        #region Change Handlers

        protected override void SelectedProjectChanged()
        {
            AttachProject(dataService.SelectedProject);
        }

        protected override void SelectedShowChanged()
        {
            AttachShow(dataService.SelectedShow);
        }

        /// <summary>
        /// The live source, the window and what is shown all depend on the mode, so the trail is
        /// dropped and the path rebuilt.
        /// </summary>
        protected override void ModeChanged()
        {
            ResetLive();
            RaisePaneState();
            RaisePropertyChanged("HasViewOptions");
            RaiseBarSections();
            RequestRebuild();
        }

        protected override void TestModeChanged()
        {
            RequestRebuild();
        }

        /// <summary>
        /// Leaving an edit drops the edited take and returns to the recording. A change of create
        /// mode changes the live source, so the trail is restarted.
        /// </summary>
        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "InEdit":
                    if (!dataService.InEdit)
                    {
                        ClearEditedTake();
                    }
                    RaisePropertyChanged("EffectiveLayout");
                    SwapCommand.RaiseCanExecuteChanged();
                    break;

                case "CreateMode":
                    ResetLive();
                    RequestRebuild();
                    break;
            }
        }

        /// <summary>The take being edited, drawn with its markers and interval instead of as recorded.</summary>
        public void SetEditedTake(Guid profileId, IList<double> markers, int intervalMs)
        {
            // The markers are copied, so later changes to the caller's list do not reach the next
            // rebuild; null markers mean the edit is not applied.
            editProfileId = profileId;
            editMarkers = markers == null ? null : markers.ToArray();
            editIntervalMs = intervalMs;
            RequestRebuild();
        }

        private void OnEditedTake(EditedTakeMessage m)
        {
            SetEditedTake(m.ProfileId, m.Markers, m.IntervalMs);
        }

        private void OnRecordingComplete(RecordingCompleteMessage m)
        {
            ResetLive();
            RequestRebuild();
        }

        /// <summary>Editing has ended: back to the take as recorded.</summary>
        public void ClearEditedTake()
        {
            // Returns early when no edit is set, so ending an edit that was never drawn costs no
            // rebuild.
            if (editProfileId == Guid.Empty)
            {
                return;
            }
            editProfileId = Guid.Empty;
            editMarkers = null;
            RequestRebuild();
        }

        /// <summary>
        /// The old project is unhooked before it is replaced. The setup is closed and dropped
        /// because it was built for the old project. The selection moves to the first group, or to
        /// null. The final RequestRebuild covers the case where the selection does not change
        /// reference, such as null to null, when the setter requests nothing.
        /// </summary>
        private void AttachProject(Project value)
        {
            if (project != null)
            {
                project.AxisGroups.CollectionChanged -= Groups_CollectionChanged;
                project.Axes.CollectionChanged -= Axes_CollectionChanged;
            }
            UnsubscribeAxes();

            project = value;

            if (project != null)
            {
                project.AxisGroups.CollectionChanged += Groups_CollectionChanged;
                project.Axes.CollectionChanged += Axes_CollectionChanged;
                SubscribeAxes();
            }

            IsSetupOpen = false;
            Setup = null;
            RaisePropertyChanged("Groups");
            RaiseBarSections();
            OpenSetupCommand.RaiseCanExecuteChanged();
            NewGroupCommand.RaiseCanExecuteChanged();
            SelectedGroup = project == null ? null : project.AxisGroups.FirstOrDefault();
            RequestRebuild();
        }

        /// <summary>
        /// Re-selecting the same show returns early and keeps the live trail; a show without a
        /// profiles collection is held but nothing is hooked.
        /// </summary>
        private void AttachShow(Show value)
        {
            if (ReferenceEquals(show, value))
            {
                return;
            }
            if (show != null && show.Profiles != null)
            {
                show.Profiles.CollectionChanged -= Profiles_CollectionChanged;
            }
            UnsubscribeProfiles();

            show = value;

            if (show != null && show.Profiles != null)
            {
                show.Profiles.CollectionChanged += Profiles_CollectionChanged;
                SubscribeProfiles();
            }

            ResetLive();
            RequestRebuild();
        }

        /// <summary>
        /// Removing before adding leaves at most one handler on an axis that was already hooked;
        /// each axis is recorded for UnsubscribeAxes.
        /// </summary>
        private void SubscribeAxes()
        {
            foreach (var a in project.Axes)
            {
                a.PropertyChanged -= Axis_PropertyChanged;
                a.PropertyChanged += Axis_PropertyChanged;
                if (a.AxisProperties != null)
                {
                    a.AxisProperties.PropertyChanged -= AxisProperties_PropertyChanged;
                    a.AxisProperties.PropertyChanged += AxisProperties_PropertyChanged;
                }
                subscribedAxes.Add(a);
            }
        }

        /// <summary>
        /// Works from the recorded list, not project.Axes, so axes already removed from the project
        /// are unhooked too.
        /// </summary>
        private void UnsubscribeAxes()
        {
            foreach (var a in subscribedAxes)
            {
                a.PropertyChanged -= Axis_PropertyChanged;
                if (a.AxisProperties != null)
                {
                    a.AxisProperties.PropertyChanged -= AxisProperties_PropertyChanged;
                }
            }
            subscribedAxes.Clear();
        }

        private void SubscribeProfiles()
        {
            foreach (var p in show.Profiles)
            {
                p.PropertyChanged -= Profile_PropertyChanged;
                p.PropertyChanged += Profile_PropertyChanged;
                subscribedProfiles.Add(p);
            }
        }

        private void UnsubscribeProfiles()
        {
            foreach (var p in subscribedProfiles)
            {
                p.PropertyChanged -= Profile_PropertyChanged;
            }
            subscribedProfiles.Clear();
        }

        /// <summary>
        /// If the selected group left the collection, the selection falls to the first group left,
        /// or to null when none are.
        /// </summary>
        private void Groups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaiseBarSections();
            if (selectedGroup == null || !project.AxisGroups.Contains(selectedGroup))
            {
                SelectedGroup = project.AxisGroups.FirstOrDefault();
            }
            RequestRebuild();
        }

        /// <summary>
        /// Rehooks every axis rather than working from the event's item lists, and refreshes an
        /// existing setup so it lists the current axes.
        /// </summary>
        private void Axes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UnsubscribeAxes();
            SubscribeAxes();
            if (setup != null)
            {
                setup.RefreshAxes();
            }
            RequestRebuild();
        }

        private void Profiles_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UnsubscribeProfiles();
            SubscribeProfiles();
            RequestRebuild();
        }

        /// <summary>
        /// Only recorded-sample changes matter, and only for a profile whose axis is in the
        /// selected group.
        /// </summary>
        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "RecordedSample")
            {
                return;
            }
            var p = sender as Profile;
            if (p != null && selectedGroup != null && selectedGroup.Uses(p.AxisId))
            {
                RequestRebuild();
            }
        }

        /// <summary>
        /// A name or decimal-places change alters only titles and the read-out, so the style is
        /// redrawn and the points are kept.
        /// </summary>
        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Name":
                case "PositionDecimalPoints":
                    var a = sender as Axis;
                    if (a != null && selectedGroup != null && selectedGroup.Uses(a.Id))
                    {
                        RedrawStyle();
                    }
                    break;
            }
        }

        /// <summary>
        /// Reacts to a unit change on any axis, whether in the group or not, and only restyles.
        /// </summary>
        private void AxisProperties_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "UnitName")
            {
                return;
            }
            RedrawStyle();
        }

        /// <summary>
        /// Any group change refreshes Is3D, the camera section and the colour options; only a name
        /// change stops there.
        /// </summary>
        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            RaiseGroupShape();
            if (e.PropertyName == "Name")
            {
                return;
            }
            // Which axes make the shape changed: the old run's points fit the old shape.
            ResetLive();
            RequestRebuild();
        }

        /// <summary>
        /// Only records the time; the point is looked up and drawn at the next flush.
        /// </summary>
        private void Cursor_CursorMoved(object sender, EventArgs e)
        {
            cursorSeconds = cursor.CursorSeconds;
            cursorDirty = true;
        }

        /// <summary>Where you are looking changed: the geometry is the same, only the window moved.</summary>
        private void Window_WindowChanged(object sender, EventArgs e)
        {
            RestyleSoon();
        }

        /// <summary>On the Create page at rest a click on the path moves the time cursor;
        /// otherwise it moves only this chart's cursor.</summary>
        private void Chart_PathClicked(object sender, double ms)
        {
            if (dataService.Mode == Modes.Create && dataService.CreateMode == CreateModes.Create)
            {
                cursor.MoveCursorTo(ms / 1000.0);
                return;
            }
            cursorSeconds = ms / 1000.0;
            cursorDirty = true;
        }

        #endregion

        #region Setup window

        private bool CanOpenSetup()
        {
            return project != null;
        }

        /// <summary>
        /// A new setup view model each time, given CloseSetup as its way to close, and opened on
        /// the group now selected.
        /// </summary>
        private void OpenSetup()
        {
            if (project == null)
            {
                return;
            }
            Setup = new AxisGroupsViewModel(project, CloseSetup);
            if (selectedGroup != null)
            {
                Setup.Selected = selectedGroup;
            }
            IsSetupOpen = true;
        }

        /// <summary>
        /// Runs the add command at once, so the setup opens on a new group.
        /// </summary>
        private void NewGroup()
        {
            if (project == null)
            {
                return;
            }
            Setup = new AxisGroupsViewModel(project, CloseSetup);
            Setup.AddCommand.Execute(null);
            IsSetupOpen = true;
        }

        /// <summary>
        /// Adopts the group chosen in the setup, if any. It rebuilds even when the choice is
        /// unchanged, because the groups may have been edited. The setup object is kept, so axis
        /// changes still refresh it.
        /// </summary>
        private void CloseSetup()
        {
            if (setup != null && setup.Selected != null)
            {
                SelectedGroup = setup.Selected;
            }
            IsSetupOpen = false;
            RequestRebuild();
        }

        #endregion

        #region The worker

        /// <summary>
        /// Exceptions are logged and not rethrown, so the timer keeps ticking. Flush clears each
        /// flag before its step, so a step that threw is not retried until something asks again.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                Log.Error("PathViewModel: Flush", ex);
            }
        }

        /// <summary>Does whatever is owed.  The timer calls this; a test calls it instead of waiting.</summary>
        internal void Flush()
        {
            // Caught up for nothing: nobody is looking at it until the chart is shown again.
            if (!IsShown)
            {
                return;
            }

            if (rebuildPending)
            {
                rebuildPending = false;
                styleDirty = false;
                Rebuild();
            }

            if (styleDirty)
            {
                // Same geometry, new colours: no snapshot to rebuild the points from.
                styleDirty = false;
                if (chart != null && path != null)
                {
                    chart.Show(path, StyleFor());
                    cursorDirty = true;
                }
            }

            FlushLive();

            if (cursorDirty)
            {
                cursorDirty = false;
                DrawCursor();
            }
        }

        /// <summary>
        /// Inline mode flushes at once; otherwise the flag waits for the next tick, or for the
        /// chart to be shown.
        /// </summary>
        internal void RequestRebuild()
        {
            rebuildPending = true;
            if (!RunInBackground)
            {
                Flush();
            }
        }

        /// <summary>
        /// The snapshot is taken on the UI thread from the model objects; only Build runs on the
        /// thread pool. A problem also bumps generation, so an older build still running cannot
        /// overwrite the problem state. Example: build 4 is running when another rebuild makes
        /// generation 5; build 4's continuation sees 4 ≠ 5 and returns.
        /// </summary>
        private void Rebuild()
        {
            snapshot = null;
            string problem = Problem();
            if (problem == null)
            {
                snapshot = PathBuilder.Capture(selectedGroup, show);
                if (snapshot != null && editMarkers != null)
                {
                    snapshot = PathBuilder.WithEdit(snapshot, editProfileId, editMarkers, editIntervalMs);
                }
                // A snapshot with no take at all is shown as a problem, not as an empty chart.
                if (snapshot == null || !snapshot.AnyTake)
                {
                    problem = UIStrings.PathNoTake;
                }
            }

            if (problem != null)
            {
                generation++;
                Apply(null, problem);
                return;
            }

            int gen = ++generation;
            var snap = snapshot;
            int max = MaxPoints;

            if (!RunInBackground)
            {
                Apply(PathBuilder.Build(snap, max), null);
                return;
            }

            // The continuation runs on the synchronization context of the calling thread. Flush
            // runs on the dispatcher, so Apply and the generation check happen on the UI thread.
            System.Threading.Tasks.Task.Run(() => PathBuilder.Build(snap, max))
                .ContinueWith(t =>
                {
                    if (gen != generation)
                    {
                        return;
                    }
                    // On failure the previous path and state text stay as they were.
                    if (t.IsFaulted)
                    {
                        Log.Error("PathViewModel: building the path", t.Exception);
                        return;
                    }
                    Apply(t.Result, null);
                }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>Why there is nothing to show yet, or null when there is.</summary>
        private string Problem()
        {
            if (project == null)
            {
                return UIStrings.PathNoProject;
            }
            if (project.AxisGroups.Count == 0 || selectedGroup == null)
            {
                return UIStrings.PathNoGroups;
            }
            string stateText = AxisGroupsViewModel.StateTextFor(selectedGroup);
            if (stateText != null)
            {
                return stateText;
            }
            if (show == null)
            {
                return UIStrings.PathNoShow;
            }
            return null;
        }

        /// <summary>
        /// A null value clears the chart's path. The problem is kept in StateTextOverride so
        /// UpdateStateText can run again later without losing it.
        /// </summary>
        private void Apply(PathData value, string problem)
        {
            path = value;
            if (chart != null)
            {
                chart.Show(path, StyleFor());
            }
            StateTextOverride = problem;
            UpdateStateText();
            cursorDirty = true;
            RaiseColour();
        }

        private string StateTextOverride { get; set; }

        /// <summary>
        /// A problem wins. Otherwise, in Test mode with no capture, the no-actual note shows.
        /// Otherwise there is no text.
        /// </summary>
        private void UpdateStateText()
        {
            if (StateTextOverride != null)
            {
                StateText = StateTextOverride;
                return;
            }
            if ((actualUnavailable || feed.TestCaptureOff) && dataService.Mode == Modes.Test)
            {
                StateText = UIStrings.PathNoActual;
                return;
            }
            StateText = null;
        }

        /// <summary>
        /// Redraws at once, not through Flush, and even while the chart is hidden.
        /// </summary>
        private void RedrawStyle()
        {
            RaiseColour();
            if (chart != null && path != null)
            {
                chart.Show(path, StyleFor());
            }
            cursorDirty = true;
        }

        /// <summary>
        /// Axes map by position: the group's first axis titles X, the second Y, the third Z. A
        /// missing axis reaches TitleOf as null. The window is given in milliseconds, or NaN when
        /// WindowShown is false. An interval of 0 means no time marks.
        /// </summary>
        private PathStyle StyleFor()
        {
            var axes = GroupAxes().ToList();
            return new PathStyle
            {
                Is3D = selectedGroup != null && selectedGroup.Is3D,
                XTitle = TitleOf(axes.ElementAtOrDefault(0)),
                YTitle = TitleOf(axes.ElementAtOrDefault(1)),
                ZTitle = TitleOf(axes.ElementAtOrDefault(2)),
                XReversed = selectedGroup != null && selectedGroup.XReversed,
                YReversed = selectedGroup != null && selectedGroup.YReversed,
                ZReversed = selectedGroup != null && selectedGroup.ZReversed,
                SameScale = selectedGroup != null && selectedGroup.SameScale,
                ColourBy = EffectiveColourBy,
                Faded = IsLive,
                // NaN means no window.
                WindowStartMs = WindowShown ? window.WindowStart * 1000.0 : double.NaN,
                WindowEndMs = WindowShown ? window.WindowEnd * 1000.0 : double.NaN,
                ShowStart = showStartMarker,
                ShowEnd = showEndMarker,
                MarkIntervalMs = showTimeMarkers ? IntervalMsFor(timeMarkerSeconds) : 0,
            };
        }

        /// <summary>True when there is a window to make, and is worth making.  A window covering the whole
        /// record fades nothing.</summary>
        private bool WindowShown
        {
            // Example: length 10 s with a window of 0 to 10 gives false, since nothing would fade;
            // 2 to 10 gives true. The 1e-6 allowance keeps rounding at the ends from counting as a
            // window.
            get
            {
                if (window == null || dataService.Mode != Modes.Create || window.Length <= 0)
                {
                    return false;
                }
                return window.WindowStart > 1e-6 || window.WindowEnd < window.Length - 1e-6;
            }
        }

        private static string TitleOf(Axis a)
        {
            return AxisTitles.Position(a);
        }

        /// <summary>
        /// Keeps the order of AxisIds and a null for any id with no axis, so index i still lines up
        /// with X, Y and Z.
        /// </summary>
        private IEnumerable<Axis> GroupAxes()
        {
            if (selectedGroup == null || project == null)
            {
                return Enumerable.Empty<Axis>();
            }
            return selectedGroup.AxisIds.Select(id => project.Axes.FirstOrDefault(a => a.Id == id)).ToList();
        }

        /// <summary>
        /// While live with a live point, the cursor is the newest point and cursorSeconds is
        /// ignored. Otherwise the point comes from the path at the cursor's time. With neither, the
        /// chart gets null and the read-out clears.
        /// </summary>
        private void DrawCursor()
        {
            PathPoint? point = null;
            if (IsLive && lastLive.HasValue)
            {
                // Ahead of the record: there is no interpolating to where it has not happened yet.
                point = lastLive;
            }
            else if (path != null)
            {
                point = path.At(cursorSeconds * 1000d);
            }
            if (chart != null)
            {
                chart.ShowCursor(point);
            }
            ReadOut = point.HasValue ? FormatReadOut(point.Value) : null;
        }

        /// <summary>The cursor's time, each axis's position in its own unit and, where the units match,
        /// the speed.</summary>
        internal string FormatReadOut(PathPoint p)
        {
            var axes = GroupAxes().ToList();
            var parts = new List<string> { string.Format(CultureInfo.CurrentCulture, UIStrings.PathReadOutTime, p.TimeMs / 1000d) };
            double[] positions = { p.X, p.Y, p.Z };
            for (int i = 0; i < axes.Count; i++)
            {
                var a = axes[i];
                if (a == null)
                {
                    continue;
                }
                int decimals = Math.Max(0, Math.Min(10, a.PositionDecimalPoints));
                string unit = a.AxisProperties != null ? a.AxisProperties.UnitName : string.Empty;
                parts.Add(string.Format(CultureInfo.CurrentCulture, UIStrings.PathReadOutAxis,
                                        a.Name, positions[i].ToString("F" + decimals, CultureInfo.CurrentCulture), unit)
                              .TrimEnd());
            }
            if (CanColourBySpeed && axes.Count > 0 && axes[0] != null)
            {
                string unit = axes[0].AxisProperties != null ? axes[0].AxisProperties.UnitName : string.Empty;
                parts.Add(string.Format(CultureInfo.CurrentCulture, UIStrings.PathReadOutSpeed, p.Speed, unit));
            }
            return string.Join("   ", parts);
        }

        #endregion

        #region Live

        private bool IsLive
        {
            // Live whenever the current mode and create mode map to a source.
            get { return CurrentSource != null; }
        }

        private LiveSource? CurrentSource
        {
            get { return LiveSources.For(dataService.Mode, dataService.CreateMode); }
        }

        /// <summary>
        /// Drops the trail and its bookkeeping and clears the chart's live layer. feedVersion
        /// returns to -1, so the next FlushLive cannot skip.
        /// </summary>
        private void ResetLive()
        {
            live = null;
            liveSource = null;
            liveProfiles = null;
            consumed = null;
            lastLive = null;
            feedVersion = -1;
            if (chart != null)
            {
                chart.ClearLive();
            }
        }

        /// <summary>
        /// With no source or no snapshot, any trail is dropped. An unchanged feed version with a
        /// trail already running skips the tick. An interval under 1 ms means that profile is not
        /// running. If none run, there is nothing to say. If only some run, the trail is dropped
        /// and the note names the silent axes.
        /// </summary>
        private void FlushLive()
        {
            LiveSource? source = CurrentSource;
            if (source == null || snapshot == null)
            {
                if (live != null)
                {
                    ResetLive();
                }
                LiveNote = null;
                return;
            }
            if (feed.Version == feedVersion && live != null)
            {
                return;
            }
            feedVersion = feed.Version;

            Guid[] ids = snapshot.ProfileIds;
            var intervals = ids.Select(id => id == Guid.Empty ? 0 : feed.IntervalMs(source.Value, id)).ToArray();
            if (intervals.All(i => i < 1))
            {
                LiveNote = null;
                return;
            }
            var notRunning = Enumerable.Range(0, ids.Length).Where(a => intervals[a] < 1).ToList();
            if (notRunning.Count > 0)
            {
                if (live != null)
                {
                    ResetLive();
                }
                LiveNote = NotRunningNote(notRunning.Select(a => AxisName(snapshot.AxisIds[a])).ToList());
                return;
            }
            LiveNote = null;

            // The trail restarts if the source, the ids, the feed generation or any interval
            // changed. It also restarts if a feed list shrank below what was consumed: with
            // consumed 120 and a list now of 5, the samples began again.
            if (live == null || liveSource != source || !SameIds(liveProfiles, ids)
                || feed.Generation(source.Value) != liveGeneration
                || !intervals.SequenceEqual(liveIntervals) || ids.Where((id, a) => feed.Samples(source.Value, id).Count < consumed[a]).Any())
            {
                ResetLive();
                live = new LivePath(intervals);
                liveSource = source;
                liveProfiles = ids;
                liveIntervals = intervals;
                liveGeneration = feed.Generation(source.Value);
                consumed = new int[ids.Length];
                feedVersion = feed.Version;
            }

            // Hands each profile only the samples after its consumed count, by profile index, then
            // records the new count.
            for (int a = 0; a < ids.Length; a++)
            {
                var samples = feed.Samples(source.Value, ids[a]);
                for (int i = consumed[a]; i < samples.Count; i++)
                {
                    live.Add(a, samples[i]);
                }
                consumed[a] = samples.Count;
            }

            // TakeNew returns only the points made since the last call; the chart appends those,
            // and the cursor moves to the last of them.
            var added = live.TakeNew();
            if (added.Count == 0)
            {
                return;
            }
            if (chart != null)
            {
                chart.AppendLive(added);
            }
            lastLive = added[added.Count - 1];
            cursorDirty = true;
        }

        /// <summary>
        /// Null on either side counts as different, so a trail that has not started yet always
        /// starts.
        /// </summary>
        private static bool SameIds(Guid[] a, Guid[] b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        /// <summary>What a group with an axis silent says until every one of them speaks;
        /// null when there is nothing of the sort to say.</summary>
        internal static string NotRunningNote(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return null;
            }
            return names.Count == 1
                ? string.Format(UIStrings.PathNotRunning, names[0])
                : string.Format(UIStrings.PathNotRunningMany, ImportViewModel.JoinNames(names));
        }

        /// <summary>
        /// Shows "?" for an id that matches no axis, or when there is no project.
        /// </summary>
        private string AxisName(Guid axisId)
        {
            Axis axis = project == null ? null : project.Axes.FirstOrDefault(a => a.Id == axisId);
            return axis == null ? "?" : axis.Name;
        }

        #endregion

        #region Change Notifications

        /// <summary>
        /// Everything that depends on which group is selected or how it is shaped.
        /// </summary>
        private void RaiseGroupShape()
        {
            RaisePropertyChanged("Is3D");
            RaisePropertyChanged("ShowsCamera");
            RaiseColour();
        }

        /// <summary>
        /// Everything that depends on whether there are groups and whether this chart is shown.
        /// </summary>
        private void RaiseBarSections()
        {
            RaisePropertyChanged("HasGroups");
            RaisePropertyChanged("HasNoGroups");
            RaisePropertyChanged("ShowsGroupSections");
            RaisePropertyChanged("ShowsCamera");
        }

        /// <summary>
        /// Everything that depends on the colour choice and on whether the group's units match.
        /// </summary>
        private void RaiseColour()
        {
            RaisePropertyChanged("CanColourBySpeed");
            RaisePropertyChanged("ColourByTime");
            RaisePropertyChanged("ColourBySpeed");
            RaisePropertyChanged("ScaleStartText");
            RaisePropertyChanged("ScaleEndText");
            RaisePropertyChanged("ScaleBrush");
        }

        #endregion

        /// <summary>
        /// Stops the timer and unhooks everything the constructor and the attach methods hooked.
        /// AttachShow(null) unhooks the show and its profiles and drops the live trail. The chart,
        /// if one was made, is unhooked, disposed and dropped last.
        /// </summary>
        public override void Cleanup()
        {
            timer.Stop();
            timer.Tick -= Timer_Tick;
            cursor.CursorMoved -= Cursor_CursorMoved;
            AppTheme.Changed -= AppTheme_Changed;
            if (window != null)
            {
                window.WindowChanged -= Window_WindowChanged;
            }
            dataService.PropertyChanged -= DataService_PropertyChanged;
            AttachShow(null);
            if (project != null)
            {
                project.AxisGroups.CollectionChanged -= Groups_CollectionChanged;
                project.Axes.CollectionChanged -= Axes_CollectionChanged;
            }
            UnsubscribeAxes();
            if (selectedGroup != null)
            {
                selectedGroup.PropertyChanged -= Group_PropertyChanged;
            }
            if (chart != null)
            {
                chart.PathClicked -= Chart_PathClicked;
                chart.Dispose();
                chart = null;
            }
            base.Cleanup();
        }
    }
}
