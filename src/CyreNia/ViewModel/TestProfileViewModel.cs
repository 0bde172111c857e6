/*
 * Drives one profile's tile in the test view: it draws the profile's recording, its spline and the
 * live run on up to three chart axes (position, speed and torque), and it starts and stops a motor
 * run when the data service's test mode changes. Axis and data-service property changes arrive as
 * events, sometimes from the motor's own thread, and are sent on to the UI dispatcher before
 * bindings or chart series are touched. Assigning the segment axes creates the chart series, and
 * UnLoad or Dispose removes them. During a run, the motor's streamed reports are turned into chart
 * samples on the UI thread. Static state shared by every tile (a motion-started flag, the list of
 * motors still spline streaming and a one-second watch timer) ends the run by switching back to
 * Manage once no motor is streaming. Initialize resets that state before a run.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using System.ComponentModel;
using LightningChartLib.WPF.Charting.Axes;
using System.Windows.Media;
using LightningChartLib.WPF.Charting.SeriesXY;
using CoolMuscle;
using GalaSoft.MvvmLight.Command;
using CoolMuscle.Communication;
using CoolMuscle.Spline;
using LightningChartLib.WPF.Charting;
using System.Windows;
using LightningChartLib.WPF.Charting.Views.ViewXY;
using System.Threading;
using System.Linq;
using CyreNia.ViewModel;
using CyreNia.Model;
using CyreNia.Services;
using CommonServiceLocator;
using CyreNia.Localization;
using log4net;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// One tile per profile; the segment axes it is handed hold its chart rows, and
    /// OnSelectedChanged and OnSegmentVisibilityChanged tell subscribers when those rows need
    /// adding, removing or re-laying out.
    /// </summary>
    public class TestProfileViewModel : MyViewModelBase, IDisposable
    {
        /// <summary>
        /// Set from 0 to 1 with Interlocked by the first streamed report of any tile, so
        /// RunMotionStarted is queued once per run; Initialize puts it back to 0.
        /// </summary>
        static int _motionStarted;

        /// <summary>
        /// Matches FeedNewDataToChart, so Dispatcher.BeginInvoke can carry the report's arrays as
        /// arguments.
        /// </summary>
        delegate void ChartUpdateFromThreadHandler(float[] position, float[] speed, float[] torque, double[] time, int spIndex);
        ChartUpdateFromThreadHandler chartUpdateHandler;

        /// <summary>
        /// Every batch of chart edits in this class is wrapped in cm.Updating = true … false.
        /// </summary>
        readonly TestChartManager cm;
        bool isSelected;
        bool isExpanded;

        /// <summary>
        /// These three flags pick which live-run series are shown, and they feed the segment
        /// visibility checks.
        /// </summary>
        bool runGraph;
        bool runSpeed;
        bool runTorque;

        bool showRecord;
        bool showSpline;

        /// <summary>
        /// Each series exists only while its segment axis is assigned and is null otherwise, which
        /// is why most uses check for null first.
        /// </summary>
        PointLineSeries recordDataSeries;
        SampleDataSeries splineDataSeries;
        SampleDataBlockSeries runPositionDataSeries;
        SampleDataBlockSeries runSpeedDataSeries;
        SampleDataBlockSeries runTorqueDataSeries;

        /// <summary>
        /// Whether segmentPosition is null tells MatchChartRows whether this tile currently has
        /// chart rows.
        /// </summary>
        AxisY segmentPosition;
        AxisY segmentSpeed;
        AxisY segmentTorque;
        /// <summary>
        /// The mode seen at the end of the last TestMode notice, so the Manage-to-Run and
        /// Run-to-Manage transitions can be told apart.
        /// </summary>
        TestModes currentMode;
        TestViewModel tvm;

        /// <summary>
        /// The motor whose events Start hooked; Stop unhooks from this one even if the axis has
        /// since been given another motor.
        /// </summary>
        MotorConnection runMotor;
        /// <summary>
        /// Receives the live path samples of a run, but only when the stream interval is above
        /// zero.
        /// </summary>
        readonly LivePathFeed feed = ServiceLocator.Current.GetInstance<LivePathFeed>();
        // What the tile last reported, so a connection notice that changes nothing is not raised again.
        bool wasEnabled;
        // The connection changed during a run; the chart rows are matched again once the run is over.
        bool chartRowsStale;
        private static readonly ILog Log = LogManager.GetLogger(typeof(TestProfileViewModel));
        // The dispatcher the view model was built on. A motor reports from its own thread, so the
        // dispatcher cannot be taken where it happens to be asked for.
        readonly System.Windows.Threading.Dispatcher dispatcher;
        /// <summary>
        /// 0 or 1, swapped with Interlocked; 1 means a readiness turn is already waiting on the
        /// dispatcher.
        /// </summary>
        int startBlockQueued;
        bool disposed;
        // Whether the motor has reached the start of the recording.
        bool arrivedAtStart;
        /// <summary>
        /// The interval Start chose, in milliseconds; 0 means the motor sets the pace, and then
        /// nothing is sent to the feed.
        /// </summary>
        int runIntervalMs;
        /// <summary>
        /// Serial numbers of the motors reporting SplineStreaming, shared by every tile and guarded
        /// by _streamingLock; null means no streaming has been seen since the last reset.
        /// </summary>
        static List<string> _streaming = new List<string>();
        static readonly object _streamingLock = new object();
        /// <summary>
        /// Shared by every tile; a DispatcherTimer built this way ticks on the dispatcher of the
        /// thread that first touched the class.
        /// </summary>
        static readonly DispatcherTimer _runEndWatch = new System.Windows.Threading.DispatcherTimer
        {
            Interval = new TimeSpan(0, 0, 1)
        };

        /// <summary>
        /// settings, when given, holds six flags in this order: show record, show spline, run
        /// position, run speed, run torque, selected. When it is null, only the run position graph
        /// is on, and the record and spline follow the profile. It must be built on the UI thread,
        /// because the dispatcher is captured here.
        /// </summary>
        public TestProfileViewModel(TestViewModel tvm, Profile profile, TestChartManager cm, Boolean[] settings, IDataService dataService, IDialogService dialogService)
            : base(dataService, dialogService)
        {
            Profile = profile;
            this.cm = cm;
            this.tvm = tvm;
            dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Both handlers are removed again in Dispose(bool).
            this.dataService.PropertyChanged += dataService_PropertyChanged;
            Profile.Axis.PropertyChanged += Axis_PropertyChanged;

            chartUpdateHandler = FeedNewDataToChart;
            currentMode = this.dataService.TestMode;

            if (settings == null)
            {
                showRecord = profile.RecordedSample != null && profile.RecordedSample.Show;
                showSpline = profile.ShowSpline;

                runGraph = true;
                runSpeed = false;
                runTorque = false;

                this.isSelected = false;
            }
            else
            {
                this.showRecord = settings[0];
                this.showSpline = settings[1];
                this.runGraph = settings[2];
                this.runSpeed = settings[3];
                this.runTorque = settings[4];

                this.isSelected = settings[5];
            }

            // Seeded from the current state, so the first connection notice raises IsEnabled only
            // when something actually changed.
            wasEnabled = IsEnabled;
        }

        /// <summary>
        /// Sampling rate, in Hz, that Start gives the run series. Recorded at 50 Hz with index 0:
        /// interval = round(1000/50) = 20 ms, giving 1000/20 = 50. At 30 Hz: round(33.3) = 33 ms,
        /// giving about 30.3. Any index from 2 up uses 100 ms, giving 10 Hz.
        /// </summary>
        double frequency
        {
            get
            {
                int interval = 0;

                switch (tvm.StreamIntervalIndex)
                {
                    case 0: //Record Sample
                        interval = Convert.ToInt32(Math.Round(1000d / Profile.RecordedSample.Frequency));
                        break;

                    case 1: //Motor
                        interval = 0;
                        break;

                    default:
                        interval = 100;
                        break;
                }

                // Index 1 leaves the interval at 0, so the recording's own frequency is used.
                return interval > 0 ? 1000d / interval : Profile.RecordedSample.Frequency;
            }
        }

        /// <summary>
        /// Axis notices can come from the motor's thread; the readiness and run-settings paths send
        /// themselves to the dispatcher, while the color and connection paths run on whichever
        /// thread raised the notice.
        /// </summary>
        void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "Color":
                    UpdateColors();
                    break;
                case "IsConnected":
                    ConnectionChanged();
                    break;
                case "Position":
                case "Status":
                    StartBlockChanged();
                    break;
                case "MotorK37":
                case "HasProgram":
                case "ShowsNeedLoading":
                    RunSettingsChanged();
                    break;
            }
        }

        // Whether the motor stands at the start of the recording.
        public StartBlock StartBlock
        {
            get
            {
                Model.Axis axis = Profile.Axis;
                double start;
                // found is false when there is no recording or the first run-to position can't be
                // had; start then stays 0.
                bool found = StartOf(out start);
                return StartReadiness.Check(found, axis.Status, axis.UnroundedPosition, start,
                    axis.PositionDecimalPoints, axis.AxisProperties.PositionMultiple, arrivedAtStart);
            }
        }

        /// <summary>
        /// The &amp;&amp; keeps TryRunToPosition from being asked when there is no recorded sample.
        /// </summary>
        bool StartOf(out double start)
        {
            start = 0;
            return Profile.RecordedSample != null && Profile.TryRunToPosition(0, out start);
        }

        // The motor reports a state and a position from its own thread, and the view's bindings
        // belong to the one that made it.
        void StartBlockChanged()
        {
            // Already on the UI thread, so the check runs at once.
            if (dispatcher.CheckAccess())
            {
                ReadinessChanged();
                return;
            }
            // A turn already queued reads the motor where it is when it runs, so one is queued and
            // the rest are left to it.
            if (Interlocked.Exchange(ref startBlockQueued, 1) == 1) return;
            // Runs on the dispatcher captured by the constructor, not the motor thread's.
            dispatcher.BeginInvoke(new Action(() =>
            {
                // The flag is cleared before the check runs, so a report that arrives during the
                // check queues a fresh turn and is not lost.
                Interlocked.Exchange(ref startBlockQueued, 0);
                // The tile may have been disposed while this turn waited.
                if (!disposed) ReadinessChanged();
            }));
        }

        void ReadinessChanged()
        {
            Model.Axis axis = Profile.Axis;
            double start;
            // The earlier arrivedAtStart is passed in, so StartReadiness.Arrived decides from both
            // it and the motor's present state; without a start it drops to false.
            arrivedAtStart = StartOf(out start) && StartReadiness.Arrived(arrivedAtStart, axis.Status,
                axis.UnroundedPosition, start, axis.AxisProperties.PositionMultiple);
            RaisePropertyChanged("StartBlock");
        }

        // The connection also decides whether the profile has chart rows. During a run the rows
        // are left as they are and matched once the run is over.
        void ConnectionChanged()
        {
            // Connection notices that leave IsEnabled unchanged are ignored.
            bool enabled = IsEnabled;
            if (enabled == wasEnabled) return;
            wasEnabled = enabled;
            RaisePropertyChanged("IsEnabled");

            // Changing rows mid-run would pull series out from under the stream, so the match is
            // put off until dataService_PropertyChanged sees the run end.
            if (Equals(dataService.TestMode, TestModes.Run))
                chartRowsStale = true;
            else
                MatchChartRows();
        }

        void MatchChartRows()
        {
            // Only selected tiles have rows. A mismatch (enabled but no position axis, or an axis
            // but not enabled) raises OnSelectedChanged, so subscribers can add or remove the
            // rows. Example: a selected tile whose motor disconnects has IsEnabled false while
            // segmentPosition is set, so the event fires.
            if (isSelected && IsEnabled != (segmentPosition != null))
                SelectedChanged();
        }

        public Profile Profile { get; private set; }

        public string Name { get { return Profile.Name; } }
        public Guid Id { get { return Profile.Id; } }

        public bool IsEnabled
        {
            get
            {
                // Needs a connected axis and a recording with at least one sample; Profile.Axis
                // itself is not null-checked.
                return Profile != null
                    && Profile.Axis.IsConnected
                    && Profile.RecordedSample != null
                    && Profile.RecordedSample.Count > 0;
            }
        }
        public bool LeftOut { get { return NoProgram || WrongResolution; } }
        public bool NoProgram { get { return Profile?.Axis != null && Profile.Axis.HasProgram == false; } }

        /// <summary>
        /// Checks run in order: an unsupported resolution always leaves the tile out; with Motor
        /// run settings, ShowsNeedLoading decides; otherwise a stream refusal does.
        /// </summary>
        public bool WrongResolution
        {
            get
            {
                Model.Axis axis = Profile?.Axis;
                if (axis == null) return false;
                if (MotorResolutions.Unsupported(axis) != null) return true;
                if (tvm != null && tvm.RunSettings == TestRunSettings.Motor)
                    return axis.ShowsNeedLoading;
                return MotorResolutions.StreamRefusal(axis) != null;
            }
        }

        /// <summary>
        /// The notice may come from the motor's thread, so LeftOut is raised on the tile's
        /// dispatcher.
        /// </summary>
        internal void RunSettingsChanged()
        {
            if (dispatcher.CheckAccess())
                RaisePropertyChanged("LeftOut");
            else
                dispatcher.BeginInvoke(new Action(() => RaisePropertyChanged("LeftOut")));
        }

        /// <summary>
        /// A tile takes part in a run only when it is connected with data, selected and not left
        /// out.
        /// </summary>
        public bool Plays
        {
            get { return IsEnabled && IsSelected && !LeftOut; }
        }

        public bool ShowRecordEnabled
        {
            get
            {
                return Profile.RecordedSample != null && Profile.RecordedSample.Count > 0;
            }
        }
        /// <summary>
        /// The spline is built from the recording, so it is available exactly when the recording
        /// is.
        /// </summary>
        public bool ShowSplineEnabled
        {
            get { return ShowRecordEnabled; }
        }

        /// <summary>
        /// A new axis gets titled and filled with the spline, record and run series. Assigning null
        /// runs UnLoad, which disposes every series and all three axes.
        /// </summary>
        public AxisY SegmentPosition
        {
            get { return segmentPosition; }

            set
            {
                if (!Equals(segmentPosition, value))
                {
                    segmentPosition = value;

                    cm.Updating = true;

                    if (segmentPosition != null)
                    {
                        segmentPosition.Title.Text = AxisTitles.Position(Profile.Axis);
                        SetSegmentPositionSamples();
                        SetSegmentPositionVisible();
                    }
                    else UnLoad();

                    cm.Updating = false;
                }
            }
        }

        public AxisY SegmentSpeed
        {
            get { return segmentSpeed; }

            set
            {
                // Unlike the position axis, assigning null here only drops the reference.
                if (!Equals(segmentSpeed, value))
                {
                    segmentSpeed = value;

                    if (segmentSpeed != null)
                    {
                        cm.Updating = true;

                        segmentSpeed.Title.Text = AxisTitles.Speed(Profile.Axis);

                        SetSegmentSpeedSamples();
                        SetSegmentSpeedVisible();

                        cm.Updating = false;
                    }
                }
            }
        }

        public AxisY SegmentTorque
        {
            get { return segmentTorque; }

            set
            {
                if (!Equals(segmentTorque, value))
                {
                    segmentTorque = value;

                    if (segmentTorque != null)
                    {
                        cm.Updating = true;

                        // The torque axis is titled with the profile's name, not with an
                        // AxisTitles text.
                        segmentTorque.Title.Text = Name;

                        SetSegmentTorqueSamples();
                        SetSegmentTorqueVisible();

                        cm.Updating = false;
                    }
                }
            }
        }

        public Boolean ShowRecord
        {
            get { return showRecord; }

            set
            {
                if (!Equals(showRecord, value))
                {
                    // The last argument is false, so Set does not broadcast the change.
                    Set(ref showRecord, value, false, "ShowRecord");
                    if (recordDataSeries != null)
                        recordDataSeries.Visible = value;
                    // The position axis stays visible while any of record, spline or run graph is
                    // shown, so turning one off may hide it.
                    SetSegmentPositionVisible();
                }
            }
        }
        public Boolean ShowSpline
        {
            get { return showSpline; }

            set
            {
                if (!Equals(showSpline, value))
                {
                    Set(ref showSpline, value, false, "ShowSpline");
                    if (splineDataSeries != null)
                        splineDataSeries.Visible = value;
                    SetSegmentPositionVisible();
                }
            }
        }

        public Boolean RunGraph
        {
            get { return runGraph; }
            set
            {
                if (!Equals(runGraph, value))
                {
                    Set(ref runGraph, value, false, "RunGraph");
                    if (runPositionDataSeries != null)
                        runPositionDataSeries.Visible = value;
                    SetSegmentPositionVisible();
                }
            }
        }
        public Boolean RunSpeed
        {
            get { return runSpeed; }
            set
            {
                if (!Equals(runSpeed, value))
                {
                    Set(ref runSpeed, value, false, "RunSpeed");
                    if (runSpeedDataSeries != null)
                        runSpeedDataSeries.Visible = value;
                    SetSegmentSpeedVisible();
                }
            }
        }

        public Boolean RunTorque
        {
            get { return runTorque; }
            set
            {
                if (!Equals(runTorque, value))
                {
                    Set(ref runTorque, value, false, "RunTorque");
                    if (runTorqueDataSeries != null)
                        runTorqueDataSeries.Visible = value;
                    SetSegmentTorqueVisible();
                }
            }
        }

        public Boolean IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    Set(ref isSelected, value, false, "IsSelected");
                    // Collapsing on deselect keeps a hidden tile from staying expanded.
                    if (value == false)
                        IsExpanded = false;

                    // Subscribers use this to add or remove the tile's chart rows.
                    SelectedChanged();
                }
            }
        }

        public Boolean IsExpanded
        {
            get { return isExpanded; }
            set { Set(ref isExpanded, value, false, "IsExpanded"); }
        }

        public delegate void SelectedHandler(object sender, EventArgs e);
        public event SelectedHandler OnSelectedChanged;

        public delegate void SegmentVisibleHandler(object sender, EventArgs e);
        public event SegmentVisibleHandler OnSegmentVisibilityChanged;

        /// <summary>
        /// Exceptions from subscribers are written to the console and swallowed, so a failing
        /// handler does not stop the selection change.
        /// </summary>
        void SelectedChanged()
        {
            try
            {
                if (OnSelectedChanged != null)
                    OnSelectedChanged(this, new EventArgs());
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        void SegmentVisibilityChanged()
        {
            if (OnSegmentVisibilityChanged != null)
                OnSegmentVisibilityChanged(this, new EventArgs());
        }

        void dataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only test-mode changes matter here.
            if (e.PropertyName != "TestMode")
                return;

            // Tiles that are not selected, or have no run series, take no part in starting or
            // stopping a run.
            if (isSelected && runPositionDataSeries != null)
            {
                // Entering a run: the spline fades to alpha 20 behind the live trace, the run
                // series are cleared and thinned, and the motor is started.
                if (Equals(dataService.TestMode, TestModes.Run) && !Equals(this.currentMode, TestModes.Run) && IsEnabled && !LeftOut)
                {
                    cm.Updating = true;
                    PrepareBackgroundDataSeries(20);

                    PrepareRunDataSeries(runPositionDataSeries);
                    PrepareRunDataSeries(runSpeedDataSeries);
                    PrepareRunDataSeries(runTorqueDataSeries);

                    Start();
                    cm.Updating = false;
                }
                else if (Equals(dataService.TestMode, TestModes.Manage) && Equals(this.currentMode, TestModes.Run))
                {
                    // runMotor is checked too, so a run whose motor disconnected still has its
                    // handlers removed.
                    if (IsEnabled || runMotor != null)
                    {
                        cm.Updating = true;
                        Stop();

                        PrepareRunDataSeries(runPositionDataSeries, false);
                        PrepareRunDataSeries(runSpeedDataSeries, false);
                        PrepareRunDataSeries(runTorqueDataSeries, false);

                        PrepareBackgroundDataSeries(255);
                        cm.Updating = false;
                    }
                }
            }
            // Rows put off by ConnectionChanged during the run are matched once the mode is no
            // longer Run.
            if (chartRowsStale && !Equals(dataService.TestMode, TestModes.Run))
            {
                chartRowsStale = false;
                MatchChartRows();
            }
            // Updated last, so the checks above compared against the previous mode.
            currentMode = dataService.TestMode;
        }

        /// <summary>
        /// a is the alpha given to the spline's line color; 20 during a run, 255 after it.
        /// </summary>
        void PrepareBackgroundDataSeries(byte a)
        {
            if (ShowSplineEnabled && ShowSpline && splineDataSeries != null)
                splineDataSeries.LineStyle.Color = Utilities.SetTransparency(a, splineDataSeries.LineStyle.Color);
        }

        /// <summary>
        /// With run true, the series is emptied and set to the recording's frequency with a thin,
        /// unsmoothed line; with run false, it goes back to a width-2 anti-aliased line.
        /// </summary>
        void PrepareRunDataSeries(SampleDataSeries s, Boolean run = true)
        {
            if (s == null)
                return;

            if (run)
            {
                s.Clear();
                s.SamplingFrequency = Profile.RecordedSample.Frequency;
                s.LineStyle.Width = 1;
                s.LineStyle.AntiAliasing = LineAntialias.None;
            }
            else
            {
                s.LineStyle.Width = 2;
                s.LineStyle.AntiAliasing = LineAntialias.Normal;
            }
        }

        void PrepareRunDataSeries(SampleDataBlockSeries s, Boolean run = true)
        {
            if (s == null)
                return;

            if (run)
            {
                s.Clear();
                // Start overrides this with the frequency property once the stream interval is
                // known.
                s.SamplingFrequency = Profile.RecordedSample.Frequency;
                s.Width = 1;
            }
            else
            {
                s.Width = 2;
            }
        }

        /// <summary>
        /// Called from dataService_PropertyChanged when the mode turns to Run. Without a connected
        /// axis or spline data, it shows an error, cancels any loop restart and sets the mode back
        /// to Manage.
        /// </summary>
        void Start()
        {
            if (Profile.Axis == null || !Profile.Axis.IsConnected ||
                splineDataSeries == null || splineDataSeries.SamplesDouble.Length == 0)
            {
                string text = string.Format(Profile.Axis == null || !Profile.Axis.IsConnected
                    ? ErrorStrings.TestRunMotorNotConnected
                    : ErrorStrings.TestRunNoData, Profile.Name);
                dialogService.MessageDialog(text, MessageKind.Error);
                tvm.CancelLoopRestart();
                // If this raises PropertyChanged, dataService_PropertyChanged re-enters while
                // currentMode still holds the earlier mode, so its Run-to-Manage branch does not
                // call Stop.
                dataService.TestMode = TestModes.Manage;
                return;
            }

            cm.Start();

            runMotor = Profile.Axis.Motor;
            // Hooked before any streaming command is sent, so the first reports are not missed.
            runMotor.receivedStream += Motor_receivedStream;
            runMotor.PropertyChanged += Motor_PropertyChanged;

            // The motor is enabled, analog and joystick control are switched off, and the motor is
            // halted before any streaming command.
            Profile.Axis.Motor.CML.EnableMotor();
            Profile.Axis.Motor.CML.SwitchOffAnalogControl();
            Profile.Axis.Motor.CML.SwithOffJoystickControl();
            Profile.Axis.Motor.CML.Stop();

            int interval = 0;

            // Same choice as the frequency property: 0 follows the recording (20 ms at 50 Hz), 1
            // lets the motor set the pace (0), and anything else uses 100 ms.
            switch (tvm.StreamIntervalIndex)
            {
                case 0: //Record Sample
                    interval = Convert.ToInt32(Math.Round(1000d / Profile.RecordedSample.Frequency));
                    break;

                case 1: //Motor
                    interval = 0;
                    break;

                default:
                    interval = 100;
                    break;
            }

            runIntervalMs = interval;
            if (interval > 0)
                feed.Expect(LiveSource.Test, Profile.Id, interval);

            // The run plots from time zero, as the recorded points do (point ix sits at ix /
            // Frequency), so the live trace lines up with the recording.
            runPositionDataSeries.FirstSampleTimeStamp = 0;
            runPositionDataSeries.SamplingFrequency = frequency;

            runSpeedDataSeries.FirstSampleTimeStamp = 0;
            runSpeedDataSeries.SamplingFrequency = frequency;

            runTorqueDataSeries.FirstSampleTimeStamp = 0;
            runTorqueDataSeries.SamplingFrequency = frequency;

            // Loaded mode streams the recording itself, converted to motor units: a value of 12.5
            // with a position multiple of 100 is sent as 1250.
            if (tvm.RunSettings == TestRunSettings.Loaded)
            {
                Profile.Axis.Motor.CML.DataStreamingPeriod = (UInt16)Math.Round(Profile.RecordedSample.Interval);
                Profile.Axis.Motor.Spline.StreamSpline(
                    Profile.RecordedSample.YValues
                        .Select(x => (int)Math.Round(x * Profile.Axis.AxisProperties.PositionMultiple))
                        .ToArray(),
                    (int)Math.Round(Profile.RecordedSample.Interval), interval);
                return;
            }

            // Otherwise the show's stored splines are run; a show the data service can't find (-1)
            // stops the run instead.
            int showIndex = dataService.ShowIndex(tvm.Show);
            if (showIndex == -1)
            {
                tvm.CancelLoopRestart();
                Stop();
                return;
            }

            // The motor is given the show's index plus one: index 0 is sent as 1.
            Profile.Axis.Motor.Spline.EEPSplines_Execute((UInt16)(showIndex + 1), interval);
        }

        // Sends the motor back to the start of the recording.
        internal void GoToStart()
        {
            Model.Axis axis = Profile.Axis;
            if (axis == null || axis.Motor == null || !axis.IsConnected)
            {
                Log.WarnFormat("TestProfileViewModel: GoToStart: {0} has no connected motor, so it doesn't move", Profile.Name);
                return;
            }
            double start;
            if (!Profile.TryRunToPosition(0, out start))
            {
                Log.WarnFormat("TestProfileViewModel: GoToStart: {0} has no recorded take, so it has no start to go to", Profile.Name);
                return;
            }
            // The same preparation as Start, followed by a run-to-position move to the recording's
            // start.
            axis.Motor.CML.EnableMotor();
            axis.Motor.CML.SwitchOffAnalogControl();
            axis.Motor.CML.SwithOffJoystickControl();
            axis.Motor.CML.Stop();
            axis.TargetPosition = start;
            axis.AxisRunToPosition();
        }

        // How long the move back to the start takes from where the motor is now.
        internal TimeSpan MoveBackTime()
        {
            Model.Axis axis = Profile.Axis;
            double start;
            // Zero when the motor is not connected or there is no start to go to.
            if (axis == null || !axis.IsConnected || !StartOf(out start)) return TimeSpan.Zero;
            double factor = axis.AxisProperties.PositionMultiple;
            // Distance in motor units: a position of 3.0, a start of 1.0 and a multiple of 100
            // give 200, with speed and acceleration converted by the same factor.
            return LoopStartWait.MoveTime(Math.Abs(axis.UnroundedPosition - start) * Math.Abs(factor),
                Model.Axis.MotorRunToSpeed(axis.TargetSpeed, factor),
                Model.Axis.MotorRunToAcceleration(axis.TargetAcceleration, factor));
        }

        // Stops the motor without ending a run.
        internal void StopMove()
        {
            Model.Axis axis = Profile.Axis;
            if (axis == null || axis.Motor == null || !axis.IsConnected) return;
            // Only the motor is halted; event hooks, run series and the test mode stay as they
            // are.
            axis.Motor.CML.Stop();
        }

        /// <summary>
        /// Ends this tile's run: the chart manager stops, the motor's handlers are removed, the
        /// motor is halted, data capture stops and the mode goes back to Manage.
        /// </summary>
        void Stop()
        {
            cm.Stop();

            // Falls back to the axis's current motor when no run motor was recorded; removing
            // handlers that were never added does nothing.
            MotorConnection m = runMotor ?? Profile.Axis?.Motor;
            runMotor = null;
            if (m != null)
            {
                m.PropertyChanged -= Motor_PropertyChanged;
                m.receivedStream -= Motor_receivedStream;
                m.CML.Stop();
                m.CML.StopDataCapture();
            }
            dataService.TestMode = TestModes.Manage;
        }

        /// <summary>
        /// Passes each streamed report on to the chart on the UI thread.
        /// </summary>
        void Motor_receivedStream(int time, int position, int speed, int torque, int spIndex)
        {
            // Runs on the motor's thread. Position and speed are divided by the position multiple
            // (1250 over 100 gives 12.5); torque is passed through as is; time goes from
            // milliseconds to seconds (1500 gives 1.5).
            float[] positionF = new float[] { (float)(position / Profile.Axis.AxisProperties.PositionMultiple) };
            float[] speedF = new float[] { (float)(speed / Profile.Axis.AxisProperties.PositionMultiple) };
            float[] torqueF = new float[] { (float)torque };
            double[] timeD = new double[] { time / 1000d };

            try
            {
                // Only the first report of any tile since Initialize queues RunMotionStarted.
                if (Interlocked.CompareExchange(ref _motionStarted, 1, 0) == 0)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(tvm.RunMotionStarted));
                }
                // Uses the application's dispatcher at Render priority, so chart updates are drawn
                // promptly.
                Application.Current.Dispatcher.BeginInvoke(chartUpdateHandler, DispatcherPriority.Render,
                    positionF, speedF, torqueF, timeD, spIndex);
            }
            catch
            {
                // Failing to queue the update ends the run; this runs on the motor's thread.
                Stop();
            }
        }

        // The run's chart series only exist between load and unload.
        internal bool AcceptsSamples
        {
            get { return runPositionDataSeries != null && runSpeedDataSeries != null && runTorqueDataSeries != null; }
        }

        /// <summary>
        /// An update queued before UnLoad can arrive after the series are gone, so it is dropped.
        /// </summary>
        void FeedNewDataToChart(float[] position, float[] speed, float[] torque, double[] time, int spIndex)
        {
            if (!AcceptsSamples)
            {
                return;
            }
            cm.Updating = true;

            runPositionDataSeries.AddSamples(position, false);
            if (runIntervalMs > 0)
                feed.Add(LiveSource.Test, Profile.Id, runIntervalMs, position[0]);
            runSpeedDataSeries.AddSamples(speed, false);
            runTorqueDataSeries.AddSamples(torque, false);

            cm.Updating = false;
        }

        /// <summary>
        /// Only ever widens the axis. The series' range is padded by 10% of each end's magnitude:
        /// samples from -5 to 20 give -5.5 and 22. The series needs at least one sample, because
        /// Enumerable.Min throws on an empty array.
        /// </summary>
        public void FitSeries(SampleDataSeries s, AxisY y)
        {
            if (y == null || s == null)
                return;

            Double min = s.SamplesDouble.Min();
            min -= Math.Abs(min * .1);

            Double max = s.SamplesDouble.Max();
            max += Math.Abs(max * .1);

            if (min < y.Minimum)
                y.Minimum = min;
            if (max > y.Maximum)
                y.Maximum = max;
        }

        public Boolean SegmentPositionVisible()
        {
            // The position row shows when the tile is enabled and selected, and either a recording
            // can be shown with record or spline turned on, or the run graph is on.
            return IsEnabled && isSelected && ((ShowRecordEnabled && (showRecord || showSpline)) || runGraph);
        }
        public Boolean SegmentSpeedVisible()
        {
            return IsEnabled && isSelected && runSpeed;
        }
        public Boolean SegmentTorqueVisible()
        {
            return IsEnabled && isSelected && runTorque;
        }

        /// <summary>
        /// Counts an axis only if it is assigned and visible.
        /// </summary>
        Boolean AnySegmentVisible()
        {
            if ((segmentPosition == null || segmentPosition.Visible == false)
                && (segmentSpeed == null || segmentSpeed.Visible == false)
                && (segmentTorque == null || segmentTorque.Visible == false))
                return false;
            else
                return true;
        }

        void SetSegmentPositionVisible()
        {
            // Visibility is recomputed only when it differs, so the layout, notice and zoom happen
            // once per actual change.
            if (segmentPosition != null && segmentPosition.Visible != SegmentPositionVisible())
            {
                cm.Updating = true;

                segmentPosition.Visible = SegmentPositionVisible();
                SetSegmentIndexes();
                SegmentVisibilityChanged();

                segmentPosition.OwnerView.ZoomToFit();

                cm.Updating = false;
            }
        }

        void SetSegmentSpeedVisible()
        {
            if (segmentSpeed != null && segmentSpeed.Visible != SegmentSpeedVisible())
            {
                cm.Updating = true;

                segmentSpeed.Visible = SegmentSpeedVisible();
                SetSegmentIndexes();
                SegmentVisibilityChanged();

                segmentSpeed.OwnerView.ZoomToFit();

                cm.Updating = false;
            }
        }

        void SetSegmentTorqueVisible()
        {
            if (segmentTorque != null && segmentTorque.Visible != SegmentTorqueVisible())
            {
                cm.Updating = true;
                segmentTorque.Visible = SegmentTorqueVisible();
                SetSegmentIndexes();
                SegmentVisibilityChanged();

                segmentTorque.OwnerView.ZoomToFit();

                cm.Updating = false;
            }
        }

        /// <summary>
        /// Every assigned axis of this tile gets height 1 while any of them is visible, and 0 when
        /// none is, so the tile's rows show or collapse together.
        /// </summary>
        public void SetSegmentIndexes()
        {
            if (segmentPosition != null)
                segmentPosition.OwnerView.AxisLayout.Segments[segmentPosition.SegmentIndex].Height = AnySegmentVisible() ? 1 : 0;

            if (segmentSpeed != null)
                segmentSpeed.OwnerView.AxisLayout.Segments[segmentSpeed.SegmentIndex].Height = AnySegmentVisible() ? 1 : 0;

            if (segmentTorque != null)
                segmentTorque.OwnerView.AxisLayout.Segments[segmentTorque.SegmentIndex].Height = AnySegmentVisible() ? 1 : 0;
        }

        /// <summary>
        /// The spline series samples Utilities.CreateSplineData at 1000 Hz. The recording is drawn
        /// as colored points with no line, where point ix sits at ix / Frequency seconds: at 50 Hz,
        /// index 10 is at 0.2 s. The run series is created even when there is no recording.
        /// </summary>
        void SetSegmentPositionSamples()
        {
            if (segmentPosition == null)
                return;

            if (Profile.RecordedSample != null && Profile.RecordedSample.Count > 0)
            {
                splineDataSeries = CreateSampleDataSeries(segmentPosition, Profile.Axis.Color);

                splineDataSeries.LineStyle.Width = 4;
                splineDataSeries.PointsVisible = false;

                splineDataSeries.SamplingFrequency = 1000;
                splineDataSeries.SamplesDouble = Utilities.CreateSplineData(Profile);
                splineDataSeries.Visible = ShowSpline;
            }

            if (Profile.RecordedSample != null && Profile.RecordedSample.Count > 0)
            {
                recordDataSeries = CreatePointLineSeries(segmentPosition, Profile.Axis.Color);

                recordDataSeries.LineVisible = false;

                SeriesPoint[] sp = new SeriesPoint[Profile.RecordedSample.YValues.Count];
                for (int ix = 0; ix < Profile.RecordedSample.YValues.Count; ix++)
                {
                    sp[ix].X = ix / Profile.RecordedSample.Frequency;
                    sp[ix].Y = Profile.RecordedSample.YValues[ix];
                    sp[ix].PointColor = Profile.Axis.Color;
                }

                recordDataSeries.AddPoints(sp, false);
                // Colors come from each point's own PointColor, which is set to the axis color in
                // the loop above.
                recordDataSeries.IndividualPointColoring = PointColoringTarget.Color1;
                recordDataSeries.PointsVisible = true;
                recordDataSeries.PointStyle.Color1 = Profile.Axis.Color;

                recordDataSeries.Visible = ShowRecord;
            }

            runPositionDataSeries = CreateSampleDataBlockSeries(segmentPosition, Profile.Axis.Color);
            runPositionDataSeries.Visible = RunGraph;

            segmentPosition.OwnerView.ZoomToFit();
        }

        void SetSegmentSpeedSamples()
        {
            if (segmentSpeed == null)
                return;

            runSpeedDataSeries = CreateSampleDataBlockSeries(segmentSpeed, Profile.Axis.Color);
            runSpeedDataSeries.Visible = RunSpeed;

            segmentSpeed.OwnerView.ZoomToFit();
        }

        void SetSegmentTorqueSamples()
        {
            if (segmentTorque == null)
                return;

            runTorqueDataSeries = CreateSampleDataBlockSeries(segmentTorque, Profile.Axis.Color);
            runTorqueDataSeries.Visible = RunTorque;

            segmentTorque.OwnerView.ZoomToFit();
        }

        /// <summary>
        /// Each helper binds the series to the owner view's first X axis and this Y axis, keeps it
        /// inside its stack segment, and registers it with the view's matching series collection.
        /// </summary>
        SampleDataSeries CreateSampleDataSeries(AxisY ay, Color color)
        {
            SampleDataSeries SampleDataSeries = new SampleDataSeries(ay.OwnerView, ay.OwnerView.XAxes[0], ay);
            SampleDataSeries.AllowUserInteraction = false;
            SampleDataSeries.SampleFormat = SampleFormat.DoubleFloat;
            SampleDataSeries.FirstSampleTimeStamp = 0;
            SampleDataSeries.LimitYToStackSegment = true;
            SampleDataSeries.LineStyle.Width = 2;
            SampleDataSeries.LineStyle.AntiAliasing = LineAntialias.Normal;
            SampleDataSeries.LineStyle.Color = color;
            SampleDataSeries.IncludeInAutoFit = true;
            SampleDataSeries.PointsVisible = false;
            ay.OwnerView.SampleDataSeries.Add(SampleDataSeries);

            return SampleDataSeries;
        }

        SampleDataBlockSeries CreateSampleDataBlockSeries(AxisY ay, Color color)
        {
            SampleDataBlockSeries SampleDataSeries = new SampleDataBlockSeries(ay.OwnerView, ay.OwnerView.XAxes[0], ay);
            SampleDataSeries.AllowUserInteraction = false;
            SampleDataSeries.FirstSampleTimeStamp = 0;
            SampleDataSeries.LimitYToStackSegment = LimitYToSegment.BelowInSameXScale;
            SampleDataSeries.Width = 2;
            SampleDataSeries.Color = color;
            SampleDataSeries.IncludeInAutoFit = true;
            ay.OwnerView.SampleDataBlockSeries.Add(SampleDataSeries);

            return SampleDataSeries;
        }

        PointLineSeries CreatePointLineSeries(AxisY ay, Color color)
        {
            PointLineSeries PointlineSeries = new PointLineSeries(ay.OwnerView, ay.OwnerView.XAxes[0], ay);
            PointlineSeries.AllowUserInteraction = false;
            PointlineSeries.LimitYToStackSegment = true;
            PointlineSeries.LineStyle.Width = 2;
            PointlineSeries.LineStyle.AntiAliasing = LineAntialias.Normal;
            PointlineSeries.LineStyle.Color = color;
            PointlineSeries.IncludeInAutoFit = true;
            PointlineSeries.PointsVisible = false;

            ay.OwnerView.PointLineSeries.Add(PointlineSeries);

            return PointlineSeries;
        }

        /// <summary>
        /// Gives every existing series the axis's current color; this is called when the axis
        /// reports a Color change.
        /// </summary>
        public void UpdateColors()
        {
            cm.Updating = true;

            if (recordDataSeries != null)
                recordDataSeries.PointStyle.Color1 = Profile.Axis.Color;

            if (splineDataSeries != null)
                splineDataSeries.LineStyle.Color = Profile.Axis.Color;

            if (runPositionDataSeries != null)
                runPositionDataSeries.Color = Profile.Axis.Color;

            if (runSpeedDataSeries != null)
                runSpeedDataSeries.Color = Profile.Axis.Color;

            if (runTorqueDataSeries != null)
                runTorqueDataSeries.Color = Profile.Axis.Color;

            cm.Updating = false;
        }

        /// <summary>
        /// Also stops the shared run-end watch, detaches its handler and clears the shared
        /// streaming list, which affects every tile, not just this one. Series are removed before
        /// their axes are disposed.
        /// </summary>
        public void UnLoad()
        {
            cm.Updating = true;

            if (_runEndWatch != null)
            {
                _runEndWatch.Stop();
                _runEndWatch.Tick -= RunEndWatch_Tick;
            }

            lock (_streamingLock)
            {
                if (_streaming != null)
                {
                    _streaming.Clear();
                    _streaming = null;
                }
            }

            UnLoad(ref recordDataSeries);
            UnLoad(ref splineDataSeries);
            UnLoad(ref runPositionDataSeries);
            UnLoad(ref runSpeedDataSeries);
            UnLoad(ref runTorqueDataSeries);

            UnLoad(ref segmentPosition);
            UnLoad(ref segmentSpeed);
            UnLoad(ref segmentTorque);

            cm.Updating = false;
        }

        /// <summary>
        /// Each overload takes the field by ref, so the field itself ends up null and later null
        /// checks see the series or axis as gone.
        /// </summary>
        void UnLoad(ref AxisY s)
        {
            if (s != null)
            {
                s.Dispose();
                s = null;
            }
        }

        void UnLoad(ref SampleDataSeries s)
        {
            // The value-range palette is disposed first, then the series is cleared, taken out of
            // its view's collection and disposed.
            if (s != null)
            {
                if (s.ValueRangePalette != null)
                    s.ValueRangePalette.Dispose();

                s.Clear();
                s.OwnerView.SampleDataSeries.Remove(s);
                s.Dispose();
                s = null;
            }
        }

        void UnLoad(ref SampleDataBlockSeries s)
        {
            if (s != null)
            {
                s.Clear();
                s.OwnerView.SampleDataBlockSeries.Remove(s);
                s.Dispose();
                s = null;
            }
        }

        void UnLoad(ref PointLineSeries s)
        {
            if (s != null)
            {
                if (s.ValueRangePalette != null)
                    s.ValueRangePalette.Dispose();

                s.Clear();
                s.OwnerView.PointLineSeries.Remove(s);
                s.Dispose();
                s = null;
            }
        }

        /// <summary>
        /// After the charts are unloaded, the data-service and axis handlers are removed so neither
        /// keeps calling into the tile.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (disposing)
            {
                // A readiness check queued from the motor's thread can run after this tile and its
                // charts are gone.
                disposed = true;
                UnLoad();
                dataService.PropertyChanged -= dataService_PropertyChanged;
                Profile.Axis.PropertyChanged -= Axis_PropertyChanged;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called before a run to reset the state shared by all tiles. The timer is left stopped
        /// until a motor stops streaming. Each call adds another Tick subscription;
        /// RunEndWatch_Tick and UnLoad each remove one.
        /// </summary>
        public static void Initialize()
        {
            Interlocked.Exchange(ref _motionStarted, 0);

            lock (_streamingLock)
            {
                if (_streaming != null)
                {
                    _streaming.Clear();
                }
                _streaming = null;
            }
            if (_runEndWatch != null)
            {
                _runEndWatch.Stop();
                _runEndWatch.Tick += RunEndWatch_Tick;
            }
        }

        /// <summary>
        /// Ticks every second once started. The run is done when streaming was seen and no motor
        /// remains. Example: A and B stream; A stops, leaving [B], and the timer starts but each
        /// tick finds one left; once B stops, the next tick detaches, stops the timer and sets
        /// Manage.
        /// </summary>
        static void RunEndWatch_Tick(object sender, EventArgs e)
        {
            bool done;
            lock (_streamingLock)
                done = _streaming != null && _streaming.Count == 0;
            if (done && _runEndWatch != null)
            {
                _runEndWatch.Tick -= RunEndWatch_Tick;
                _runEndWatch.Stop();

                // The handler is static, so the data service is fetched from the service locator
                // rather than taken from a tile.
                IDataService dataService = ServiceLocator.Current.GetInstance<IDataService>();
                dataService.TestMode = TestModes.Manage;
            }
        }

        /// <summary>
        /// Handles every property notice from the run motor on whichever thread raises it, and
        /// keeps the shared list of streaming motors up to date under the lock.
        /// </summary>
        void Motor_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            MotorConnection m = sender as MotorConnection;

            if (m == null)
                return;

            lock (_streamingLock)
            {
                // With no list and the motor not streaming, either no run is being watched or it
                // has already ended, so the notice is ignored.
                if (_streaming == null && !m.SplineStreaming)
                    return;

                if (m.SplineStreaming)
                {
                    if (_streaming == null)
                        _streaming = new List<string>();

                    // Repeated streaming notices leave a single entry per serial number.
                    if (!_streaming.Contains(m.MotorSerialNo))
                    {
                        _streaming.Add(m.MotorSerialNo);
                    }
                }
                else
                {
                    // The list is non-null here, because the early return covered the null case
                    // when the motor is not streaming.
                    if (_streaming.Contains(m.MotorSerialNo))
                    {
                        _streaming.Remove(m.MotorSerialNo);
                        // Once one motor leaves, the watch checks every second whether the list
                        // has emptied.
                        _runEndWatch.Start();
                    }
                }
            }
        }
    }
}
