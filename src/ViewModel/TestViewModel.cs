/*
 * View model for testing a show's axes. It builds a TestProfileViewModel for each profile of the
 * current show, feeds them to a TestChartManager, and drives Run, Go to start and Stop. Show
 * changes go through UnLoad and Load, which save and restore each axis's display and selection
 * flags by axis id. Axis property changes fan out to command state, the wait text and the moving
 * watch; with Global on, chart toggles are copied to every axis. Leaving Run for Manage counts a
 * pass and, for Loop Show, queues LoopRestart. A Motor Run then sends the axes to their start and
 * polls LoopStartWait until the next pass starts, is given up, or stops.
 */
using GalaSoft.MvvmLight.Command;
using log4net;
using CommonServiceLocator;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Import;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CyreNia.Localization;

namespace CyreNia.ViewModel
{
    public class TestViewModel : MyViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TestViewModel));

        private Show show;
        private Show selectedShow;

        private ObservableCollection<TestProfileViewModel> profiles;
        private bool selectAll;
        private bool global;

        /// <summary>
        /// True while Profile_PropertyChanged copies one axis's value to the others, so the changes
        /// that copy causes are not handled again.
        /// </summary>
        private bool doingGlobalUpdate;

        private TestRunSettings runSetting;

        private TestChartManager chartManager;

        /// <summary>
        /// Per axis id, the flags saved by UnLoad in the order ShowRecord, ShowSpline, RunGraph,
        /// RunSpeed, RunTorque, IsSelected. They are handed back to the axis view model by the next
        /// Load.
        /// </summary>
        private Dictionary<Guid, bool[]> settings;

        private RelayCommand runStartCommand;
        private RelayCommand goToStartCommand;
        private RelayCommand runStopCommand;

        /// <summary>
        /// The last mode seen, so ModeChanged can tell entering Test apart from leaving it.
        /// </summary>
        private Modes currentMode;

        public IDataService DataService
        {
            get
            {
                return dataService;
            }
        }

        private bool loopShow;
        private int loopCount;
        private int loopsExecuted;

        // True while RunStart is re-running a pass that Loop Show started, so that a loop
        // does not reset the pass counter.
        private bool isLoopRestart;

        // Set by CancelLoopRestart, which must stop a loop now but not strand the next run.
        private bool suppressLoopRestart;

        /// <summary>
        /// The last test mode seen, so TestModeChanged can spot the Run-to-Manage change that ends
        /// a pass.
        /// </summary>
        private TestModes currentTestMode;

        private readonly IMediaService mediaService;

        // A Loop Show pass restarting waits for the motors to come back to their start (see
        // LoopStartWait). Null when no pass is waiting.
        private LoopStartWait startWait;
        private DispatcherTimer startWaitTimer;

        // The Run page's watch on the motors while any of them is travelling.
        private DispatcherTimer movingTimer;

        // The stream-interval index meaning "don't capture a video".
        private const int StreamIntervalOff = 1;

        /// <summary>
        /// Compared with StreamIntervalOff when a run starts. It decides whether live capture is
        /// turned off and whether the video plays at once.
        /// </summary>
        private int streamIntervalIndex;

        public TestViewModel(IDataService dataService, IDialogService dialogService, IMediaService mediaService) : base(dataService, dialogService)
        {
            this.mediaService = mediaService;

            selectAll = false;
            global = false;
            doingGlobalUpdate = false;

            chartManager = new TestChartManager(dataService, dialogService);

            settings = new Dictionary<Guid, bool[]>();

            runSetting = TestRunSettings.Stream;

            currentMode = dataService.Mode;

            loopShow = false;
            loopCount = 0;
            loopsExecuted = 0;
            isLoopRestart = false;
            suppressLoopRestart = false;
            currentTestMode = dataService.TestMode;
        }

        public TestRunSettings RunSettings
        {
            get
            {
                return runSetting;
            }
            set
            {
                Set(ref runSetting, value);
                // Each axis is told of the change.
                if (profiles != null)
                {
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.RunSettingsChanged();
                    }
                }
                RaiseRunState();
            }
        }

        /// <summary>
        /// This and IsRunSettingMotorEnabled use the same rule: at least one axis is both enabled
        /// and selected.
        /// </summary>
        public bool IsRunSettingStreamEnabled
        {
            get
            {
                if (profiles != null)
                {
                    return profiles.FirstOrDefault(x => x.IsEnabled && x.IsSelected) != null;
                }
                return false;
            }
        }

        public bool IsRunSettingMotorEnabled
        {
            get
            {
                if (profiles != null)
                {
                    return profiles.FirstOrDefault(x => x.IsEnabled && x.IsSelected) != null;
                }
                return false;
            }
        }

        public bool ControlsEnabled
        {
            get
            {
                return !DataService.InTestRun;
            }
        }

        public int StreamIntervalIndex
        {
            get
            {
                return streamIntervalIndex;
            }
            set
            {
                Set(ref streamIntervalIndex, value);
            }
        }

        protected override void SelectedProjectChanged()
        {
            // Drops the current axes and both remembered shows. In Test mode the first show of the
            // new project is loaded; otherwise nothing is loaded until Test mode is entered.
            UnLoad();

            show = null;
            selectedShow = null;
            RaisePropertyChanged("Show");

            if (Equals(dataService.Mode, Modes.Test))
            {
                if (dataService.SelectedProject.Shows.Count > 0)
                {
                    Show = dataService.SelectedProject.Shows[0];
                }
            }
        }

        private void Load()
        {
            // Updating brackets the rebuild and is cleared at the end even when there is no show.
            chartManager.Updating = true;
            if (show != null)
            {
                Profiles = new ObservableCollection<TestProfileViewModel>();
                foreach (Profile p in show.Profiles)
                {
                    // An axis seen on an earlier load gets its saved flags back; a new axis gets
                    // null.
                    TestProfileViewModel vm = new TestProfileViewModel(this, p,
                        chartManager,
                        settings.ContainsKey(p.AxisId) ? settings[p.AxisId] : null,
                        dataService,
                        dialogService);
                    vm.PropertyChanged += Profile_PropertyChanged;
                    profiles.Add(vm);
                    // With Select all on, enabled axes are selected as they are created.
                    if (selectAll && vm.IsEnabled)
                    {
                        vm.IsSelected = true;
                    }
                }
                dataService.SelectedShow = show;
                chartManager.Load(Profiles.ToList(), show);
                RaisePropertyChanged("CanSelectAll");
            }
            chartManager.Updating = false;
        }

        private void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Changes made by the global copy below are ignored here; otherwise each copied value
            // would start another round of copying.
            if (doingGlobalUpdate)
            {
                return;
            }
            TestProfileViewModel senderProfile = sender as TestProfileViewModel;
            if (senderProfile == null)
            {
                return;
            }

            if (Equals(e.PropertyName, nameof(TestProfileViewModel.IsSelected)) ||
                Equals(e.PropertyName, nameof(TestProfileViewModel.IsEnabled)) ||
                Equals(e.PropertyName, nameof(TestProfileViewModel.LeftOut)))
            {
                // An axis that becomes enabled while Select all is on gets selected, unless a
                // sweep is running.
                if (Equals(e.PropertyName, nameof(TestProfileViewModel.IsEnabled)))
                {
                    RaisePropertyChanged("CanSelectAll");
                    if (selectAll && senderProfile.IsEnabled && !senderProfile.IsSelected && !dataService.InTestRun)
                    {
                        senderProfile.IsSelected = true;
                    }
                }

                RunStartCommand.RaiseCanExecuteChanged();
                GoToStartCommand.RaiseCanExecuteChanged();
                RunStopCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(IsRunSettingStreamEnabled));
                RaisePropertyChanged(nameof(IsRunSettingMotorEnabled));
                RaisePropertyChanged(nameof(StartWaitsText));
                WatchMoving();
                return;
            }

            // Which axes start on this Show changes what the Run button waits for, and is
            // what a Loop Show start wait is waiting for.
            if (Equals(e.PropertyName, nameof(TestProfileViewModel.StartBlock)))
            {
                RunStartCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(StartWaitsText));
                WatchMoving();
                if (startWait != null)
                {
                    StartWaitStep();
                }
                return;
            }

            // The remaining properties are chart toggles, copied to every axis only when Global is
            // on.
            if (!global)
            {
                return;
            }
            chartManager.Updating = true;
            doingGlobalUpdate = true;
            // The sender is included in the loop and simply gets its own value again.
            switch (e.PropertyName)
            {
                case nameof(TestProfileViewModel.ShowRecord):
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.ShowRecord = senderProfile.ShowRecord;
                    }
                    break;
                case nameof(TestProfileViewModel.ShowSpline):
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.ShowSpline = senderProfile.ShowSpline;
                    }
                    break;
                case nameof(TestProfileViewModel.RunGraph):
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.RunGraph = senderProfile.RunGraph;
                    }
                    break;
                case nameof(TestProfileViewModel.RunSpeed):
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.RunSpeed = senderProfile.RunSpeed;
                    }
                    break;
                case nameof(TestProfileViewModel.RunTorque):
                    foreach (TestProfileViewModel p in profiles)
                    {
                        p.RunTorque = senderProfile.RunTorque;
                    }
                    break;
                default:
                    break;
            }
            doingGlobalUpdate = false;
            chartManager.Updating = false;
        }

        private void UnLoad()
        {
            // One watch for the whole show, not one per axis, so stop it here rather
            // than in the per-axis Dispose.
            if (movingTimer != null)
            {
                movingTimer.Stop();
            }

            chartManager.Updating = true;
            chartManager.UnLoad();
            if (profiles != null)
            {
                // Clearing first means only the axes of the show being unloaded are remembered;
                // axes of earlier shows lose their saved flags.
                settings.Clear();
                foreach (TestProfileViewModel p in Profiles)
                {
                    settings[p.Profile.AxisId] = new bool[] { p.ShowRecord, p.ShowSpline, p.RunGraph, p.RunSpeed, p.RunTorque, p.IsSelected };
                    p.Dispose();
                    p.PropertyChanged -= Profile_PropertyChanged;
                }
                Profiles.Clear();
                // A null Profiles is what the guards elsewhere treat as no show loaded.
                Profiles = null;
            }
            chartManager.Updating = false;
        }

        public Show Show
        {
            get
            {
                return show;
            }

            set
            {
                // Setting the same show again returns here, so it is not reloaded.
                if (Equals(show, value))
                {
                    return;
                }

                if (show != null)
                {
                    // UnLoad runs before the field changes, so the old axes are saved under their
                    // own ids.
                    UnLoad();
                }

                show = value;

                if (show != null)
                {
                    Load();
                }
                RaisePropertyChanged("Show");
            }
        }

        public bool SelectAll
        {
            get
            {
                return selectAll;
            }

            set
            {
                // Turning Select all on selects only enabled axes, while turning it off clears
                // every axis. The flag is stored even with no show loaded, and Load applies it
                // later.
                if (profiles != null)
                {
                    chartManager.Updating = true;
                    foreach (TestProfileViewModel p in profiles.ToList())
                    {
                        if (p.IsSelected != value)
                        {
                            if (!value || p.IsEnabled)
                            {
                                p.IsSelected = value;
                            }
                        }
                    }
                    chartManager.Updating = false;
                }
                Set(ref selectAll, value);
            }
        }

        public bool CanSelectAll
        {
            get
            {
                if (profiles != null)
                {
                    return profiles.Any(x => x.IsEnabled);
                }
                return false;
            }
        }

        public bool Global
        {
            get
            {
                return global;
            }
            set
            {
                Set(ref global, value);
            }
        }

        public bool LoopShow
        {
            get
            {
                return loopShow;
            }
            set
            {
                Set(ref loopShow, value);
            }
        }

        // 0 repeats until Stop is pressed; otherwise the number of passes to play.
        public int LoopCount
        {
            get
            {
                return loopCount;
            }
            set
            {
                // Negative values are stored as 0, which means endless looping.
                Set(ref loopCount, Math.Max(0, value));
            }
        }

        public int LoopsExecuted
        {
            get
            {
                return loopsExecuted;
            }
            private set
            {
                Set(ref loopsExecuted, value);
            }
        }

        // Keeps the next return to Manage from starting another loop pass.
        public void CancelLoopRestart()
        {
            suppressLoopRestart = true;
        }

        public ObservableCollection<TestProfileViewModel> Profiles
        {
            get
            {
                return profiles;
            }
            private set
            {
                Set(ref profiles, value);
                RaisePropertyChanged("CanSelectAll");
            }
        }

        public TestChartManager ChartManager
        {
            get
            {
                return chartManager;
            }
        }

        protected override void ModeChanged()
        {
            // Entering Test loads the show remembered from the last visit, or the data service's
            // selected show if none was remembered. Leaving Test remembers the current show and
            // unloads it. Both paths put the test mode back to Manage.
            if (Equals(dataService.Mode, Modes.Test) && !Equals(currentMode, Modes.Test))
            {
                if (dataService.SelectedShow != null && selectedShow == null)
                {
                    selectedShow = dataService.SelectedShow;
                }
                Show = selectedShow;
                dataService.TestMode = TestModes.Manage;
            }
            else if (Equals(currentMode, Modes.Test))
            {
                dataService.TestMode = TestModes.Manage;
                UnLoad();
                selectedShow = show;
                // The setter calls UnLoad again, and that second call finds Profiles null, so the
                // flags saved just above are kept.
                Show = null;
            }
            currentMode = dataService.Mode;
        }

        protected override void TestModeChanged()
        {
            if (Equals(currentTestMode, TestModes.Run) && Equals(dataService.TestMode, TestModes.Manage))
            {
                // The pass has ended: pause the video, and start the next loop pass if
                // one is due.
                mediaService.Pause();

                // A pass ended through CancelLoopRestart, as Stop does, is not counted and starts
                // nothing; the flag is then reset so it covers only this one pass. With LoopCount
                // 3, passes 1 and 2 leave the count below 3 and queue a restart, while pass 3 does
                // not.
                if (!suppressLoopRestart)
                {
                    LoopsExecuted = loopsExecuted + 1;
                    if (loopShow && (loopCount == 0 || loopsExecuted < loopCount))
                    {
                        // TestLoopPending covers the gap until LoopRestart runs. LoopRestart is
                        // queued at Background priority, so it runs after this handler returns.
                        dataService.TestLoopPending = true;
                        Application.Current.Dispatcher.BeginInvoke(
                            new System.Action(LoopRestart), DispatcherPriority.Background);
                    }
                }
                suppressLoopRestart = false;
            }
            currentTestMode = dataService.TestMode;
            RaiseRunState();
        }

        private void RaiseRunState()
        {
            RunStartCommand.RaiseCanExecuteChanged();
            GoToStartCommand.RaiseCanExecuteChanged();
            RunStopCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(ControlsEnabled));
            // InTestRun is part of the wait text's condition, so its going idle has to
            // raise it too.
            RaisePropertyChanged(nameof(StartWaitsText));
            WatchMoving();
        }

        // The axes that would run but are blocked from starting, with the kind of block
        // each has. Only for a Motor Run.
        private List<KeyValuePair<string, StartBlock>> Unready()
        {
            List<KeyValuePair<string, StartBlock>> unready = new List<KeyValuePair<string, StartBlock>>();
            if (runSetting != TestRunSettings.Motor || profiles == null)
            {
                return unready;
            }
            foreach (TestProfileViewModel p in profiles)
            {
                if (!p.Plays)
                {
                    continue;
                }
                StartBlock block = p.StartBlock;
                // Blank means the axis is free to start; any other value is the kind of block
                // reported for it.
                if (block != StartBlock.Blank)
                {
                    unready.Add(new KeyValuePair<string, StartBlock>(p.Name, block));
                }
            }
            return unready;
        }

        // The axes that would run and are already travelling. Only for a Motor Run.
        private List<TestProfileViewModel> Moving()
        {
            if (runSetting != TestRunSettings.Motor || profiles == null)
            {
                return new List<TestProfileViewModel>();
            }
            return profiles.Where(p => p.Plays && StartReadiness.IsMoving(p.Profile.Axis.Status)).ToList();
        }

        // While anything is travelling and no run is on, keep asking for its state once a
        // second, so Run comes back when it lands rather than when the next thing in the
        // view happens to refresh.
        private void WatchMoving()
        {
            if (DataService.InTestRun || Moving().Count == 0)
            {
                if (movingTimer != null)
                {
                    movingTimer.Stop();
                }
                return;
            }
            if (movingTimer == null)
            {
                // The timer is created on first need and then reused; starting it again while it
                // is running is skipped.
                movingTimer = new DispatcherTimer();
                movingTimer.Interval = TimeSpan.FromSeconds(1);
                movingTimer.Tick += MovingTimer_Tick;
            }
            if (!movingTimer.IsEnabled)
            {
                movingTimer.Start();
            }
        }

        private void MovingTimer_Tick(object sender, EventArgs e)
        {
            // The watch ends on the first tick after a run starts or after every playing axis has
            // landed.
            List<TestProfileViewModel> moving = DataService.InTestRun
                ? new List<TestProfileViewModel>()
                : Moving();
            if (moving.Count == 0)
            {
                movingTimer.Stop();
                return;
            }

            // Ask the motor of each travelling axis that is connected for its status.
            foreach (Axis axis in moving.Select(p => p.Profile.Axis).Where(
                a => a.Motor != null && a.IsConnected))
            {
                // The tick only sends the query. The next tick decides again from each axis's
                // Status whether to keep going.
                axis.Motor.Write("?99.1\r");
            }
        }

        // Why Run is not available or which axes are left out, or null when there is
        // nothing to say. Blank while a sweep is running.
        public string StartWaitsText
        {
            get
            {
                if (DataService.InTestRun)
                {
                    return null;
                }
                string waits;
                List<TestProfileViewModel> moving = Moving();
                // Travelling axes take precedence, so blocked axes are not listed while anything
                // moves. When both texts exist, the left-out text comes first, then the wait,
                // joined by a space.
                if (moving.Count > 0)
                {
                    waits = string.Format(
                        UIStrings.TestStartWaitsMoving,
                        ImportViewModel.JoinNames(moving.Select(p => p.Name).ToList()));
                }
                else
                {
                    string unready = StartReadiness.Describe(Unready());
                    waits = unready == null ? null : string.Format(UIStrings.TestStartWaits, unready);
                }
                string leftOut = LeftOutText();
                if (leftOut == null)
                {
                    return waits;
                }
                if (waits != null)
                {
                    return leftOut + " " + waits;
                }
                return leftOut;
            }
        }

        // The selected axes that will not play, because they have no program or the
        // wrong resolution, or null when there are none.
        private string LeftOutText()
        {
            if (profiles == null)
            {
                return null;
            }
            List<string> noProgram = profiles
                .Where(p => p.IsEnabled && p.IsSelected && p.NoProgram)
                .Select(p => p.Name)
                .ToList();
            // An axis with no program is listed only under no program, not also under wrong
            // resolution.
            List<string> wrongResolution = profiles
                .Where(p => p.IsEnabled && p.IsSelected && !p.NoProgram && p.WrongResolution)
                .Select(p => p.Name)
                .ToList();
            List<string> parts = new List<string>();
            if (noProgram.Count > 0)
            {
                parts.Add(ShowPlayer.NoProgramText(noProgram));
            }
            if (wrongResolution.Count > 0)
            {
                parts.Add(MotorResolutions.LeftOutText(wrongResolution));
            }
            if (parts.Count != 0)
            {
                return string.Join(" ", parts);
            }
            return null;
        }

        private bool LoopContinues()
        {
            // Every condition must hold for another pass: looping is on and not cancelled, passes
            // are left (0 means endless), the mode is back in Manage, and at least one axis plays.
            return loopShow && !suppressLoopRestart && (loopCount == 0 || loopsExecuted < loopCount)
                && Equals(dataService.TestMode, TestModes.Manage) && profiles != null
                && profiles.Any(x => x.Plays);
        }

        // Runs after a pass ends. For a Motor Run the axes are first sent to their start,
        // and the next pass waits until every running axis is ready. See LoopStartWait.
        private void LoopRestart()
        {
            // Motor Run only: with Stream Motion the motors have not moved.
            if (runSetting == TestRunSettings.Motor && LoopContinues())
            {
                // The wait's limit is derived from the move-back times of the axes that play.
                TimeSpan timeout = LoopStartWait.TimeoutFor(
                    profiles.Where(x => x.Plays).Select(x => x.MoveBackTime()));
                Log.InfoFormat(
                    "Loop Show: pass {0} done; Go to start, waiting up to {1:0} s for the motors",
                    loopsExecuted, timeout.TotalSeconds);
                GoToStart();
                BeginStartWait(timeout);
                return;
            }
            // Stream runs, and Motor runs whose loop no longer continues, go straight to
            // StartPass. StartPass rechecks the conditions and may start nothing.
            StartPass();
        }

        private void BeginStartWait(TimeSpan timeout)
        {
            // This replaces any earlier wait. The timer then calls StartWaitStep every 250 ms, and
            // a StartBlock change on any axis also calls it at once.
            startWait = new LoopStartWait(DateTime.UtcNow, timeout);
            // One timer, made once and reused for every wait.
            if (startWaitTimer == null)
            {
                startWaitTimer = new DispatcherTimer();
                startWaitTimer.Interval = TimeSpan.FromMilliseconds(250);
                startWaitTimer.Tick += StartWaitTimer_Tick;
            }
            startWaitTimer.Start();
        }

        private void StartWaitTimer_Tick(object sender, EventArgs e)
        {
            StartWaitStep();
        }

        private void StartWaitStep()
        {
            if (startWait == null)
            {
                return;
            }
            List<KeyValuePair<string, StartBlock>> unready = Unready();
            // The wait gets the time, whether the loop still continues, and whether every playing
            // axis is unblocked. Wait keeps polling, Start runs the pass, GiveUp warns with the
            // blocked axes, and any other answer ends the wait quietly.
            switch (startWait.Next(DateTime.UtcNow, LoopContinues(), unready.Count == 0))
            {
                case LoopWaitStep.Wait:
                    break;
                case LoopWaitStep.Start:
                    EndStartWait();
                    StartPass();
                    break;
                case LoopWaitStep.GiveUp:
                {
                    // Timeout is read before EndStartWait clears startWait.
                    TimeSpan waited = startWait.Timeout;
                    EndStartWait();
                    dataService.TestLoopPending = false;
                    RaiseRunState();
                    string what = StartReadiness.Describe(unready);
                    Log.WarnFormat(
                        "Loop Show: stopped after {0:0} s waiting for the motors: {1}",
                        waited.TotalSeconds, what);
                    dialogService.MessageDialog(
                        string.Format(ErrorStrings.TestLoopStartTimeout, what,
                            (int)Math.Round(waited.TotalSeconds)),
                        MessageKind.Warning);
                    break;
                }
                default:
                    EndStartWait();
                    dataService.TestLoopPending = false;
                    RaiseRunState();
                    break;
            }
        }

        private void EndStartWait()
        {
            startWait = null;
            if (startWaitTimer != null)
            {
                startWaitTimer.Stop();
            }
        }

        private void StartPass()
        {
            // Pending is cleared both before and after. The finally also refreshes the command
            // state when RunStart throws or nothing starts.
            dataService.TestLoopPending = false;
            try
            {
                // Rechecked: Run or Stop can be used while the wait is on.
                if (LoopContinues() && CanStartPass())
                {
                    // isLoopRestart keeps RunStart from resetting LoopsExecuted, and the inner
                    // finally clears it even if RunStart throws.
                    isLoopRestart = true;
                    try
                    {
                        RunStart();
                    }
                    finally
                    {
                        isLoopRestart = false;
                    }
                }
            }
            finally
            {
                dataService.TestLoopPending = false;
                RaiseRunState();
            }
        }

        public RelayCommand RunStartCommand
        {
            get
            {
                return runStartCommand ?? (runStartCommand = new RelayCommand(RunStart, CanRunStart));
            }
        }

        private bool CanRunStart()
        {
            // A manual Run also waits for the axes to stop travelling. The loop path uses
            // CanStartPass alone, because LoopStartWait waits out travel itself.
            return CanStartPass() && Moving().Count == 0;
        }

        // A pass can start: one or more axes play, a sweep is not in progress, and no axis
        // is blocked from starting. Whether an axis is still travelling is left to
        // CanRunStart, since a Loop Show waits for that itself.
        private bool CanStartPass()
        {
            return profiles != null
                && profiles.Any(x => x.Plays)
                && !dataService.InTestRun
                && Unready().Count == 0;
        }

        public RelayCommand GoToStartCommand
        {
            get
            {
                return goToStartCommand ?? (goToStartCommand = new RelayCommand(
                    GoToStart,
                    () => profiles != null && profiles.FirstOrDefault(x => x.IsEnabled && x.IsSelected) != null && !dataService.InTestRun));
            }
        }

        private void GoToStart()
        {
            if (profiles == null)
            {
                return;
            }

            // Go to start acts on every enabled and selected axis.
            foreach (TestProfileViewModel p in profiles.Where(x => x.IsEnabled && x.IsSelected))
            {
                p.GoToStart();
            }
        }

        public RelayCommand RunStopCommand
        {
            get
            {
                return runStopCommand ?? (runStopCommand = new RelayCommand(
                    RunStop,
                    () => dataService.InTestRun));
            }
        }


        private void RunStart()
        {
            // A manual Run clears any pending cancel and restarts the pass count at 0, while a
            // loop pass keeps the count.
            suppressLoopRestart = false;
            if (!isLoopRestart)
            {
                LoopsExecuted = 0;
            }

            TestProfileViewModel.Initialize();

            LivePathFeed livePath = ServiceLocator.Current.GetInstance<LivePathFeed>();
            livePath.Clear(LiveSource.Test);
            // With the off index, live capture is turned off and the video starts right here.
            // Otherwise the video waits for RunMotionStarted.
            livePath.TestCaptureOff = (streamIntervalIndex == StreamIntervalOff);

            DataService.TestMode = TestModes.Run;

            // The video is played only if the data service is actually in Run after the
            // assignment.
            if (Equals(dataService.TestMode, TestModes.Run))
            {
                if (streamIntervalIndex == StreamIntervalOff)
                {
                    mediaService.PlayFromStart();
                }
            }
        }

        // Starts the video from the beginning once the motion of the run has started.
        internal void RunMotionStarted()
        {
            if (Equals(dataService.TestMode, TestModes.Run))
            {
                mediaService.PlayFromStart();
            }
        }

        private void RunStop()
        {
            // Stop must not start the next pass.
            CancelLoopRestart();

            // Stop during the wait is what cancels a Loop Show's start.
            if (startWait != null)
            {
                EndStartWait();
                if (profiles != null)
                {
                    foreach (TestProfileViewModel p in profiles.Where(x => x.IsEnabled && x.IsSelected))
                    {
                        p.StopMove();
                    }
                }
                dataService.TestLoopPending = false;
                RaiseRunState();
            }

            // Stop always asks for Manage. If a run was on, TestModeChanged then sees
            // suppressLoopRestart, so it neither counts the pass nor queues another.
            DataService.TestMode = TestModes.Manage;
        }

        public override void Cleanup()
        {
            // The wait is ended first, so a queued tick finds no wait; UnLoad then stops the
            // moving watch and saves the axis flags.
            EndStartWait();
            UnLoad();

            if (show != null)
            {
                // The setter's own UnLoad finds Profiles already null, so the flags saved just
                // above survive.
                Show = null;
            }
            selectedShow = null;

            if (chartManager != null)
            {
                chartManager.Cleanup();
                chartManager = null;
            }
            base.Cleanup();
        }
    }
}
