/*
 * Keeps the motors of the selected Show following a time cursor while the create tab is shown, one
 * row per axis with its own on/off switch. Reconcile is the central step, run after switches,
 * mode, connections, recordings, Show or run state change: it stops unwanted motors at once and
 * queues a start through later. That start runs Ask, which may show a move speed dialog for motors
 * away from their cursor positions; StartFollowing then awaits the follow service, and Started
 * settles the outcome. Slowed motors sit in approaching until approachWatch finds them arrived and
 * FullSpeed restarts them. During a Show run following is suspended, and runWatch and settleWatch
 * decide when it resumes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Runs on the dispatcher that constructs it: the three DispatcherTimers and the default later
    /// delegate all use that thread's dispatcher.
    /// </summary>
    public class LiveUpdateViewModel : MyViewModelBase
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(LiveUpdateViewModel));

        /// <summary>
        /// Delay after a run that moved motors before following resumes; it is settleWatch's
        /// interval.
        /// </summary>
        internal static readonly TimeSpan RunSettle = TimeSpan.FromMilliseconds(1250);

        private readonly ITimeCursor cursor;
        private readonly IMotorFollowService follow;
        /// <summary>
        /// Tells whether an axis is connected; it decides which rows can follow and whether Run To
        /// Cursor is enabled.
        /// </summary>
        private readonly Func<Axis, bool> connected;
        /// <summary>
        /// Queues an action for a later turn of the message loop; used only by Start.
        /// </summary>
        private readonly Action<Action> later;

        /// <summary>
        /// Polls every 250 ms during a Show run for motors still streaming.
        /// </summary>
        private readonly DispatcherTimer runWatch;

        private readonly DispatcherTimer settleWatch;
        /// <summary>
        /// The continuation settleWatch runs when it ticks; each WaitForPositions replaces it, so
        /// only the latest one runs.
        /// </summary>
        private Action settled;

        /// <summary>
        /// The Show the rows were built from; replaced only through AttachShow.
        /// </summary>
        private Show show;
        private bool showRunning;
        /// <summary>
        /// Set once a streaming motor has been seen during this run, so runWatch's next idle tick
        /// ends the run.
        /// </summary>
        private bool runSeen;
        private bool runMovesMotors;

        /// <summary>
        /// True from EndRun's wait until Resume; a second EndRun in that time is ignored.
        /// </summary>
        private bool settling;
        /// <summary>
        /// Counts run starts, so a continuation left over from an earlier run does nothing.
        /// </summary>
        private int runCount;

        /// <summary>
        /// Receives the continuation that resumes following after a motor-moving run;
        /// WaitForPositions by default.
        /// </summary>
        internal Action<Action> AfterRun;
        /// <summary>
        /// True from Start until Started, and through FullSpeed; it blocks a second start,
        /// ApproachTick and switching off in Follow_FollowingChanged.
        /// </summary>
        private bool starting;

        /// <summary>
        /// The user's choice per axis id; an id with no entry counts as off.
        /// </summary>
        private readonly Dictionary<Guid, bool> switches = new Dictionary<Guid, bool>();
        /// <summary>
        /// Axis ids this view model put into following; only these get targets from it or are
        /// stopped by it.
        /// </summary>
        private readonly HashSet<Guid> ours = new HashSet<Guid>();

        /* The motors that are still moving towards their positions at the cursor at a reduced speed. */
        private readonly HashSet<Guid> approaching = new HashSet<Guid>();

        /* Polls the approaching motors and puts them on the full Run To speed once they have arrived. */
        private readonly DispatcherTimer approachWatch;

        /// <summary>
        /// Holds the point editor's take, which PositionAt prefers over the recorded one where it
        /// applies.
        /// </summary>
        private readonly EditedTakeWatch editedTake = new EditedTakeWatch();

        private string note = string.Empty;
        /// <summary>
        /// Last chosen move speed percent, read from and saved to the application settings; both
        /// delegates can be replaced.
        /// </summary>
        internal Func<int> LoadMoveSpeed = () => Properties.Settings.Default.LiveMoveSpeed;
        internal Action<int> SaveMoveSpeed = v =>
        {
            Properties.Settings.Default.LiveMoveSpeed = v;
            Properties.Settings.Default.Save();
        };

        /// <summary>
        /// The point editor's current take, or null when there is none.
        /// </summary>
        private EditedTake edited
        {
            get { return editedTake.Take; }
        }

        public LiveUpdateViewModel(IDataService dataService, IDialogService dialogService, ITimeCursor cursor, IMotorFollowService follow)
            : this(dataService, dialogService, cursor, follow, a => a.IsConnected) { }

        /// <summary>
        /// The connected predicate and later default to the real checks and the dispatcher, but can
        /// be given.
        /// </summary>
        internal LiveUpdateViewModel(IDataService dataService, IDialogService dialogService, ITimeCursor cursor, IMotorFollowService follow, Func<Axis, bool> connected, Action<Action> later = null)
            : base(dataService, dialogService)
        {
            this.cursor = cursor;
            this.follow = follow;
            this.connected = connected;
            var dispatcher = Dispatcher.CurrentDispatcher;
            this.later = later ?? (a => dispatcher.BeginInvoke(a, DispatcherPriority.Background));
            Rows = new ObservableCollection<LiveAxisRow>();
            RunToCursorCommand = new RelayCommand(RunToCursor, CanRunToCursor);
            runWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            runWatch.Tick += RunWatch_Tick;
            approachWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            approachWatch.Tick += (s, e) => ApproachTick();
            settleWatch = new DispatcherTimer { Interval = RunSettle };
            settleWatch.Tick += SettleWatch_Tick;
            AfterRun = WaitForPositions;

            cursor.CursorMoved += Cursor_CursorMoved;
            follow.FollowingChanged += Follow_FollowingChanged;
            dataService.PropertyChanged += DataService_PropertyChanged;
            MessengerInstance.Register<ShowRunMessage>(this, OnShowRun);
            MessengerInstance.Register<ConnectionsChangedMessage>(this, OnConnectionsChanged);
            MessengerInstance.Register<RecordingCompleteMessage>(this, OnRecordingComplete);
            MessengerInstance.Register<EditedTakeMessage>(this, OnEditedTake);
            MessengerInstance.Register<PointTypingMessage>(this, OnPointTyping);

            // Done last, after every handler is registered, so the first rows and reconcile see a
            // complete object.
            AttachShow(dataService.SelectedShow);
        }

        public ObservableCollection<LiveAxisRow> Rows { get; private set; }

        public RelayCommand RunToCursorCommand { get; private set; }

        public bool IsShown
        {
            get { return Equals(dataService.Mode, Modes.Create) && Equals(dataService.CreateMode, CreateModes.Create); }
        }

        /// <summary>
        /// False when no row can follow or none is on, true when every followable row is on, null
        /// when mixed. With three followable rows and two on it is null; setting null does nothing,
        /// and setting true or false writes the switch only of followable rows.
        /// </summary>
        public bool? AllOn
        {
            get
            {
                var live = Rows.Where(r => r.CanFollow).ToList();
                if (live.Count == 0 || live.All(r => !r.IsOn))
                    return false;
                if (live.All(r => r.IsOn))
                    return true;
                return null;
            }
            set
            {
                if (value == null)
                    return;
                foreach (var row in Rows.Where(r => r.CanFollow))
                    switches[row.Axis.Id] = value.Value;
                RefreshRows();
                Reconcile();
            }
        }

        public string Note
        {
            get { return note; }
            // A null note is stored as an empty string.
            private set { Set(ref note, value ?? string.Empty); }
        }

        /// <summary>
        /// Following is wanted only with a Show attached, the create tab shown and no Show run in
        /// progress.
        /// </summary>
        private bool IsActive
        {
            get { return show != null && IsShown && !showRunning; }
        }

        private bool AnyOn
        {
            get { return Rows.Any(r => r.IsOn && r.CanFollow); }
        }

        /// <summary>
        /// Empty when inactive, which makes Reconcile stop every motor in ours.
        /// </summary>
        private List<Axis> Wanted()
        {
            if (!IsActive)
                return new List<Axis>();
            return Rows.Where(r => r.IsOn && r.CanFollow).Select(r => r.Axis).ToList();
        }

        /// <summary>
        /// Called by a row when its switch flips; the command's state depends on AnyOn, so it is
        /// refreshed too.
        /// </summary>
        internal void Switched(LiveAxisRow row, bool on)
        {
            switches[row.Axis.Id] = on;
            RaisePropertyChanged("AllOn");
            RunToCursorCommand.RaiseCanExecuteChanged();
            Reconcile();
        }

        /* Makes the motors that are being followed match the switches. Stopping them is immediate ;
         * starting them is not. */
        private void Reconcile()
        {
            var wanted = Wanted();
            // ToList copies first because StopOurs removes from ours during the loop.
            foreach (var lost in ours.Where(id => wanted.All(a => a.Id != id)).ToList())
                StopOurs(lost);
            // Only queues a start; no motor is started from this call stack.
            if (ToStart().Count > 0)
                Start();
        }

        private List<Axis> ToStart()
        {
            // Uses the follow service's state rather than ours, so an axis already following is
            // not started again.
            return Wanted().Where(a => !follow.IsFollowing(a.Id)).ToList();
        }

        private void StopOurs(Guid id)
        {
            ours.Remove(id);
            approaching.Remove(id);
            follow.Stop(id);
        }

        /* Asks, then goes, one turn of the message loop later rather than from the handler itself. */
        private void Start()
        {
            // A start already queued or under way picks up the new axes itself, since Started
            // reconciles again.
            if (starting)
                return;
            starting = true;
            later(Ask);
        }

        private void Ask()
        {
            // Recomputed when it runs, as the switches may have changed while it was queued.
            var toStart = ToStart();
            if (toStart.Count == 0)
            {
                starting = false;
                RefreshRows();
                return;
            }
            var away = Away(toStart);
            // Stays at 100 when every motor is near its cursor position, and no dialog is shown.
            int percent = 100;
            if (away.Count > 0)
            {
                Log.Info("Live update: away from their positions at the cursor: "
                    + string.Join(", ", away.Select(x => x.Key.Name + " " + DistanceText(x.Key, x.Value))));
                // The dialog opens on the last saved speed clamped to 1 to 100.
                var speed = dialogService.MoveSpeedDialog(
                    MoveMessage(cursor.CursorSeconds, away),
                    MoveSpeed(LoadMoveSpeed()));
                // Cancel switches off every axis that was to start, not only the ones that were
                // away.
                if (speed == null)
                {
                    foreach (var a in toStart)
                        switches[a.Id] = false;
                    Log.Info("Live update: Cancel, so off for " + string.Join(", ", toStart.Select(a => a.Name)));
                    starting = false;
                    Note = string.Empty;
                    RefreshRows();
                    return;
                }
                // Saved as clamped, so 150 is stored as 100.
                percent = MoveSpeed(speed.Value);
                SaveMoveSpeed(percent);
                Log.Info("Live update: OK, moving " + string.Join(", ", away.Select(x => x.Key.Name)) + " at " + percent + "% of the Run To speed");
            }
            // Only the away motors are slowed; the others start at the full Run To speed.
            StartFollowing(toStart, new HashSet<Guid>(away.Select(x => x.Key.Id)), percent);
        }

        /// <summary>
        /// Async void: any exception from StartAsync is caught and becomes a problem line, so none
        /// escapes.
        /// </summary>
        private async void StartFollowing(List<Axis> axes, HashSet<Guid> slow, int percent)
        {
            // Kept to tell whether the Show changed during the await.
            var forShow = show;
            // Added before the await, so a Show change or switch-off during the start already
            // stops them.
            foreach (var a in axes)
                ours.Add(a.Id);
            IList<string> problems;
            try
            {
                /* A motor that starts away from its position at the cursor is moved there at the chosen
                 * share of the Run To speed; the others go at the Run To speed. */
                problems = await follow.StartAsync(axes, a => MotorFollowService.WithStartWait(
                    slow.Contains(a.Id) ? Slowed(MotorFollowService.RunToLimits(a), percent) : MotorFollowService.RunToLimits(a),
                    PulsesToGo(a)));
            }
            catch (Exception ex)
            {
                Log.Warn("Live update: starting", ex);
                problems = new List<string> { ex.Message };
            }
            // Approach state is rebuilt for these axes: only slowed motors that are actually
            // following are watched.
            foreach (var a in axes)
                approaching.Remove(a.Id);
            foreach (var id in slow.Where(id => follow.IsFollowing(id)))
                approaching.Add(id);
            Started(axes, forShow, problems);
            if (approaching.Count > 0)
                approachWatch.Start();
        }

        private void Started(List<Axis> axes, Show forShow, IList<string> problems)
        {
            // Clears the flag before Reconcile at the end, so that call can queue another start.
            starting = false;
            // Axes that failed to start are switched off, so Reconcile does not retry them
            // endlessly.
            foreach (var a in axes.Where(a => !follow.IsFollowing(a.Id)))
            {
                ours.Remove(a.Id);
                approaching.Remove(a.Id);
                switches[a.Id] = false;
            }
            /* The switches may have changed while the dialog was up or while the motors were being
             * started, so one that is following but no longer wanted stops. */
            var wanted = Wanted();
            foreach (var a in axes.Where(a => follow.IsFollowing(a.Id) && wanted.All(w => w.Id != a.Id)))
            {
                Log.Info("Live update: " + a.Name + " was turned off or paused while it started, so it stops");
                ours.Remove(a.Id);
                approaching.Remove(a.Id);
                follow.Stop(a.Id);
            }
            /* And if the Show changed while they were starting, nothing of theirs is wanted any more. */
            if (!ReferenceEquals(forShow, show))
            {
                foreach (var a in axes.Where(a => follow.IsFollowing(a.Id)))
                    StopOurs(a.Id);
            }
            // Empty when nothing failed, which clears an earlier note.
            Note = string.Join(Environment.NewLine, problems);
            RefreshRows();
            // Targets go out at once, then Reconcile picks up switches turned on while this start
            // ran.
            SendTargets();
            Reconcile();
        }

        /// <summary>
        /// Signed distance to the cursor position in pulses, 0 without a row or position. Target
        /// 12.5, position 10 and multiple 1000 give 2500.
        /// </summary>
        private double PulsesToGo(Axis a)
        {
            var row = Rows.FirstOrDefault(r => r.Axis.Id == a.Id);
            if (row == null)
                return 0;
            var to = PositionAt(row.Profile, cursor.CursorSeconds);
            if (to == null)
                return 0;
            return (to.Value - a.UnroundedPosition) * a.AxisProperties.PositionMultiple;
        }

        /* For each of the axes that is not near its position at the cursor, how far it has to go. */
        private List<KeyValuePair<Axis, double>> Away(List<Axis> axes)
        {
            var at = cursor.CursorSeconds;
            var away = new List<KeyValuePair<Axis, double>>();
            foreach (var a in axes)
            {
                var row = Rows.FirstOrDefault(r => r.Axis.Id == a.Id);
                // A zero multiple cannot be judged near or far, so that axis is treated as not
                // away.
                if (row == null || Math.Abs(a.AxisProperties.PositionMultiple) < 1e-12)
                    continue;
                var position = PositionAt(row.Profile, at);
                if (position == null)
                    continue;
                var home = a.UnroundedPosition;
                if (StartReadiness.IsNearStart(home, position.Value, a.AxisProperties.PositionMultiple))
                    continue;
                // Signed, target minus current; DistanceText shows only its size.
                away.Add(new KeyValuePair<Axis, double>(a, position.Value - home));
            }
            return away;
        }

        /* What the dialog says : the cursor's time, and how far each motor is from where it is being moved to. */
        internal static string MoveMessage(double cursorSeconds, IEnumerable<KeyValuePair<Axis, double>> away)
        {
            // A negative cursor shows as 0; 0.0## gives one to three decimals, so 2.5 shows 2.5
            // and 2.34567 shows 2.346.
            var message = new System.Text.StringBuilder("Live update will move these motors on their own, to their positions at the cursor: ")
                .Append(Math.Max(0, cursorSeconds).ToString("0.0##", System.Globalization.CultureInfo.CurrentCulture))
                .Append(" s");
            // Together with each entry's AppendLine, leaves a blank line before the list.
            message.AppendLine();
            foreach (var x in away)
                message.AppendLine().Append(x.Key.Name).Append(": ").Append(DistanceText(x.Key, x.Value)).Append(" away");
            return message.ToString();
        }

        /* The distance in the axis's own units, rounded to its own count of decimals, with enough
         * extra decimals (up to six) that a small distance does not show as zero. */
        internal static string DistanceText(Axis axis, double distance)
        {
            // With two decimals, 0.004 rounds to zero, so a third decimal is added and it shows as
            // 0.004; a sign is dropped.
            var used = Math.Abs(distance);
            var decimals = Math.Max(0, axis.PositionDecimalPoints);
            while (decimals < 6 && used > 0.0 && Math.Round(used, decimals) == 0.0)
                decimals++;
            // A blank or null unit name leaves the number alone.
            var unit = (axis.AxisProperties.UnitName ?? string.Empty).Trim();
            return used.ToString("F" + decimals, System.Globalization.CultureInfo.CurrentCulture)
                + (unit.Length > 0 ? " " + unit : string.Empty);
        }

        /// <summary>
        /// Clamps to 1 through 100: 0 becomes 1 and 150 becomes 100.
        /// </summary>
        internal static int MoveSpeed(int percent)
        {
            return Math.Max(1, Math.Min(100, percent));
        }

        /* The speed cap is scaled only where there is a cap to scale. */
        internal static FollowOptions Slowed(FollowOptions options, int percent)
        {
            // A cap of 400 at 25 percent becomes 100; a cap of 3 at 10 percent rounds to 0 and is
            // raised to 1.
            if (options.SpeedCap > 0)
                options.SpeedCap = Math.Max(1, (int)Math.Round(options.SpeedCap * MoveSpeed(percent) / 100.0));
            return options;
        }

        /* Puts the approaching motors that have reached their targets on the full Run To speed, and
         * forgets those that are no longer following. */
        internal void ApproachTick()
        {
            // Waits while a start or restart is under way, so the same motor is not restarted
            // twice.
            if (starting)
                return;
            var reached = new List<Axis>();
            foreach (var id in approaching.ToList())
            {
                var row = Rows.FirstOrDefault(r => r.Axis.Id == id);
                var target = follow.TargetOf(id);
                // Motors no longer ours, no longer following or with no target are dropped from
                // the watch.
                if (row == null || !ours.Contains(id) || !follow.IsFollowing(id) || target == null)
                {
                    approaching.Remove(id);
                    continue;
                }
                // Still far from its target, so it stays watched.
                if (!StartReadiness.IsNearStart(row.Axis.UnroundedPosition, target.Value, row.Axis.AxisProperties.PositionMultiple))
                    continue;
                approaching.Remove(id);
                reached.Add(row.Axis);
            }
            // The timer runs only while something is approaching.
            if (approaching.Count == 0)
                approachWatch.Stop();
            if (reached.Count > 0)
                FullSpeed(reached);
        }

        /* Restarts the following at the whole Run To speed, stopping the slowed follow first. */
        private async void FullSpeed(List<Axis> axes)
        {
            // Set before the stops, so Follow_FollowingChanged does not switch these motors off
            // while they restart.
            starting = true;
            var forShow = show;
            Log.Info("Live update: " + string.Join(", ", axes.Select(a => a.Name)) + " at the cursor's position, so following at the Run To speed");
            foreach (var a in axes)
                follow.Stop(a.Id);
            IList<string> problems;
            try
            {
                problems = await follow.StartAsync(axes, a => MotorFollowService.WithStartWait(MotorFollowService.RunToLimits(a), PulsesToGo(a)));
            }
            catch (Exception ex)
            {
                Log.Warn("Live update: following at the Run To speed", ex);
                problems = new List<string> { ex.Message };
            }
            // Started clears starting and handles failures and changes made meanwhile, as for a
            // first start.
            Started(axes, forShow, problems);
        }

        /* The value at the position, or none where the take can say nothing. */
        private double? PositionAt(Profile profile, double seconds)
        {
            // Passes the edited take so the point editor's take is used for its profile.
            return ShowPositions.At(profile, seconds, edited);
        }

        /* Sends the positions at the cursor to every motor being followed, or only to the given profile's. */
        private void SendTargets(Guid? only = null)
        {
            if (!IsActive || show == null)
                return;
            var at = cursor.CursorSeconds;
            foreach (var profile in show.Profiles)
            {
                // With a profile id given, only that profile's motor gets a new target.
                if (only != null && profile.Id != only.Value)
                    continue;
                // Axes that are not ours or stopped following get nothing.
                if (profile.Axis == null || !ours.Contains(profile.Axis.Id) || !follow.IsFollowing(profile.Axis.Id))
                    continue;
                var position = PositionAt(profile, at);
                if (position != null)
                    follow.Target(profile.Axis.Id, position.Value);
            }
        }

        /// <summary>
        /// Every cursor move sends new targets to all followed motors.
        /// </summary>
        private void Cursor_CursorMoved(object sender, EventArgs e)
        {
            SendTargets();
        }

        private void OnEditedTake(EditedTakeMessage m)
        {
            // Worked out before Edited replaces the take, so it compares the old profile with the
            // message's.
            var changed = edited == null || edited.ProfileId != m.ProfileId;
            // Nothing to send when Edited reports no change.
            if (!editedTake.Edited(m))
                return;
            // Logs only when the edited profile changes and its motor is followed.
            if (changed && show != null)
            {
                var profile = show.Profiles.FirstOrDefault(edited.IsFor);
                if (profile != null && profile.Axis != null && ours.Contains(profile.Axis.Id))
                    Log.Info("Live update: following the point editor's take for " + profile.Axis.Name);
            }
            SendTargets(m.ProfileId);
        }

        private void OnPointTyping(PointTypingMessage m)
        {
            // Re-sends only the edited profile's target when the typing state changes.
            if (editedTake.TypingChanged(m.Typing))
                SendTargets(edited.ProfileId);
        }

        /* A motor of ours that stopped following by some other route is switched off, unless a start
         * of ours is under way. */
        private void Follow_FollowingChanged(object sender, EventArgs e)
        {
            // Copies first since the loop removes from ours; while a start is under way none are
            // switched off, yet the rows still refresh.
            foreach (var id in ours.Where(id => !follow.IsFollowing(id)).ToList())
            {
                if (starting)
                    break;
                ours.Remove(id);
                switches[id] = false;
            }
            RefreshRows();
        }

        private void RunToCursor()
        {
            if (show == null)
                return;
            // A negative cursor is clamped to 0; 3.2 s becomes a start time of 3200 ms.
            var value = Math.Max(0, cursor.CursorSeconds);
            dataService.StartTime = (int)Math.Round(value * 1000);
            // Sets the target of every axis in the Show, followed or not.
            foreach (var profile in show.Profiles)
            {
                if (profile.Axis == null)
                    continue;
                var position = PositionAt(profile, value);
                if (position != null)
                    profile.Axis.TargetPosition = position.Value;
            }
            try
            {
                // A failure is logged and not passed on.
                show.ShowRunToPosition();
            }
            catch (Exception exception)
            {
                Log.Warn("Run to cursor", exception);
            }
        }

        protected override void SelectedShowChanged()
        {
            AttachShow(dataService.SelectedShow);
        }

        /// <summary>
        /// A new project forgets switches, note and edited take before the Show is attached again.
        /// </summary>
        protected override void SelectedProjectChanged()
        {
            switches.Clear();
            Note = string.Empty;
            editedTake.Clear();
            AttachShow(dataService.SelectedShow);
        }

        protected override void ModeChanged()
        {
            TabChanged();
        }

        private bool CanRunToCursor()
        {
            // Disabled while any followable switch is on or a run is in progress, and needs at
            // least one connected axis.
            return show != null
                && IsShown
                && !showRunning
                && !AnyOn
                && show.Profiles.Any(p => p.Axis != null && connected(p.Axis));
        }

        private void AttachShow(Show value)
        {
            // Attaching the same Show keeps following and only rebuilds the rows.
            if (!ReferenceEquals(value, show))
            {
                /* The motors were put on for that Show, so a different one taking its place stops them. */
                foreach (var id in ours.ToList())
                    StopOurs(id);
            }
            show = value;
            // Old rows are detached before they are dropped.
            foreach (var row in Rows)
                row.Detach();
            Rows.Clear();
            if (show != null)
            {
                // Profiles without an axis get no row.
                foreach (var profile in show.Profiles.Where(p => p.Axis != null))
                    Rows.Add(new LiveAxisRow(this, profile.Axis, profile));
            }
            RefreshRows();
            Reconcile();
        }

        private void RefreshRows()
        {
            foreach (var row in Rows)
            {
                bool off;
                // When there is no entry the out value is false, so the row shows off.
                switches.TryGetValue(row.Axis.Id, out off);
                var recorded = row.Profile.RecordedSample != null && row.Profile.RecordedSample.Count > 0;
                // A row can follow only when connected and its recorded take has samples; not
                // connected takes precedence as the reason.
                row.Refresh(off, connected(row.Axis) && recorded,
                    !connected(row.Axis) ? "not connected" : !recorded ? "no take" : string.Empty);
            }
            RaisePropertyChanged("AllOn");
            RunToCursorCommand.RaiseCanExecuteChanged();
        }

        private void OnShowRun(ShowRunMessage m)
        {
            if (m.Running)
            {
                runCount++;
                settling = false;
                // With showRunning set, Wanted is empty and Reconcile stops every motor of ours.
                showRunning = true;
                runSeen = false;
                runMovesMotors = m.Motors;
                Reconcile();
                runWatch.Start();
                return;
            }
            EndRun();
        }

        /* Notices the end of the run once no motor is streaming any more. */
        private void RunWatch_Tick(object sender, EventArgs e)
        {
            // Ends the run only after streaming was seen and then stopped; a run that never
            // streams ends only on its message.
            if (show != null && show.Profiles.Any(p => p.Axis != null && p.Axis.Motor != null && p.Axis.Motor.SplineStreaming))
            {
                runSeen = true;
                return;
            }
            if (runSeen)
                EndRun();
        }

        private void EndRun()
        {
            runWatch.Stop();
            // The watch always stops, but a second end, or one outside a run, does nothing more.
            if (!showRunning || settling)
                return;
            // A run that moves no motors resumes following at once.
            if (!runMovesMotors)
            {
                Resume();
                return;
            }
            settling = true;
            // The captured count makes a continuation from an older run, or one after Resume, do
            // nothing.
            var run = runCount;
            AfterRun(() =>
            {
                if (run != runCount || !settling)
                    return;
                Resume();
            });
        }

        /// <summary>
        /// Reconcile now sees an active state and queues starts for the switched-on rows.
        /// </summary>
        private void Resume()
        {
            settling = false;
            showRunning = false;
            RunToCursorCommand.RaiseCanExecuteChanged();
            Reconcile();
        }

        private void WaitForPositions(Action then)
        {
            settled = then;
            // Stopping first restarts the interval, so a second call waits the full time again.
            settleWatch.Stop();
            settleWatch.Start();
        }

        private void SettleWatch_Tick(object sender, EventArgs e)
        {
            settleWatch.Stop();
            // Cleared before it runs, so each continuation runs at most once.
            var continuation = settled;
            settled = null;
            if (continuation != null)
                continuation();
        }

        public override void Cleanup()
        {
            runWatch.Stop();
            approachWatch.Stop();
            settleWatch.Stop();
            // Timers and handlers are let go before the base cleanup runs.
            settled = null;
            foreach (var row in Rows)
                row.Detach();
            cursor.CursorMoved -= Cursor_CursorMoved;
            follow.FollowingChanged -= Follow_FollowingChanged;
            dataService.PropertyChanged -= DataService_PropertyChanged;
            base.Cleanup();
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CreateMode")
            {
                TabChanged();
                return;
            }
            // When editing ends, the edited take is dropped and all targets are sent again from
            // the recorded takes.
            if (e.PropertyName == "InEdit" && !dataService.InEdit)
            {
                if (edited != null || editedTake.Typing)
                {
                    editedTake.Clear();
                    SendTargets();
                }
            }
        }

        /// <summary>
        /// Showing or leaving the create tab changes IsActive, so rows and following are brought in
        /// line.
        /// </summary>
        private void TabChanged()
        {
            RaisePropertyChanged("IsShown");
            RefreshRows();
            Reconcile();
        }

        private void OnConnectionsChanged(ConnectionsChangedMessage m)
        {
            // A change in connections can enable or disable rows and the following.
            RefreshRows();
            Reconcile();
        }

        private void OnRecordingComplete(RecordingCompleteMessage m)
        {
            // A new recording can give a row its first take, so rows and following are brought in
            // line.
            RefreshRows();
            Reconcile();
        }
    }
}
