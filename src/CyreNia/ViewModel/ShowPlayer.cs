using GalaSoft.MvvmLight.CommandWpf;
using System;
using System.ComponentModel;
using CyreNia.Localization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using log4net;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Import;

namespace CyreNia.ViewModel {
    /// <summary>
    /// Plays the graph through the same way a healthy system would play it,
    /// without touching the motors.
    /// </summary>
    /// <remarks>
    ///     It shares the cursor with Start through <see cref="IShowCursor"/>.
    /// </remarks>
    public class ShowPlayer : MyViewModelBase {

        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowPlayer));

        private readonly IShowCursor cursor;
        private readonly IMediaService media;
        private readonly Func<Axis, bool> connected;
        private readonly Func<Axis, bool> hasNoProgram;
        private readonly Func<double> nowMs;
        private readonly DispatcherTimer ticker;
        private readonly DispatcherTimer runWatch;

        private Show playing;
        private double startSeconds;
        private double startedMs;
        private bool running;
        private bool runSeen;

        /// <summary>The unsaved edit the point editor is offering to the show run.</summary>
        private readonly EditedTakeWatch edited = new EditedTakeWatch();

        public ShowPlayer(
            IDataService dataService,
            IDialogService dialogService,
            IShowCursor cursor,
            IMediaService media
        ) : this(
            dataService,
            dialogService,
            cursor,
            media,
            connected: axis => axis.IsConnected,
            nowMs: TimingBurst.NowMs,
            useTimers: true
        ) { }

        /// <summary>
        /// With useTimers false, ticker and runWatch stay null, so every use of them checks for
        /// null and Tick and RunEnded have to be called directly.
        /// </summary>
        internal ShowPlayer(
            IDataService dataService,
            IDialogService dialogService,
            IShowCursor cursor,
            IMediaService media,
            Func<Axis, bool> connected,
            Func<double> nowMs,
            bool useTimers,
            Func<Axis, bool> hasNoProgram = null
        ) : base(dataService, dialogService) {
            this.cursor = cursor;
            this.media = media;
            this.connected = connected;
            // An axis whose HasProgram is still unknown (null) counts as having a program; only a
            // known false leaves it out of a run.
            this.hasNoProgram = hasNoProgram ?? NoProgram;
            this.nowMs = nowMs;

            SimulateCommand = new RelayCommand(Simulate, CanSimulate);
            RunShowCommand = new RelayCommand(RunShow, CanRunShow);
            StopCommand = new RelayCommand(Stop, CanStop);

            // 33 ms is about 30 frames a second; runWatch below checks four times a second.
            if (useTimers) {
                // Normal, and not faster: the dispatcher is also what has to
                // draw.
                ticker = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(33) };
                ticker.Tick += Ticker_Tick;

                runWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                runWatch.Tick += RunWatch_Tick;
            }

            cursor.CursorPut += Cursor_CursorPut;
            dataService.PropertyChanged += DataService_PropertyChanged;
            MessengerInstance.Register<ConnectionsChangedMessage>(this, OnConnectionsChanged);
            MessengerInstance.Register<EditedTakeMessage>(this, OnEditedTake);
            MessengerInstance.Register<PointTypingMessage>(this, OnPointTyping);
            // A run's music starts when the motors' first report says the show has started.
            MessengerInstance.Register<ShowStartedMessage>(this, m => { if (running) media.Play(); });
        }

        // ---------------------------------------------------------------
        // Commands
        // ---------------------------------------------------------------

        public RelayCommand SimulateCommand { get; private set; }
        public RelayCommand RunShowCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }

        /// <summary>Live positions are drawn while this is on.</summary>
        public bool IsSimulating { get { return playing != null; } }

        private Show Show { get { return dataService.SelectedShow; } }

        /// <summary>
        /// Both have to hold: the Create tab, and its chart rather than Record.
        /// </summary>
        private bool OnShowsChart {
            get {
                return Equals(dataService.Mode, Modes.Create)
                    && Equals(dataService.CreateMode, CreateModes.Create);
            }
        }

        /// <summary>
        /// Whether there is anything to run the system from: a profile of the
        /// show on a connected axis.
        /// </summary>
        private bool AnyConnected(Show show) {
            return show != null
                && show.Profiles.Any(p => p.Axis != null && connected(p.Axis));
        }

        /// <summary>
        /// A profile of <paramref name="show"/> is already streaming.
        /// </summary>
        private static bool Streaming(Show show) {
            return show != null && show.Profiles.Any(
                p => p.Axis != null && p.Axis.Motor != null && p.Axis.Motor.SplineStreaming);
        }

        private bool CanSimulate() {
            // Not while the system is live: the live positions would land on
            // top of the simulated ones.  And not while Run show is streaming.
            return Show != null && OnShowsChart && !IsSimulating && !running
                && !Streaming(Show);
        }
        private bool CanRunShow() {
            return Show != null && OnShowsChart && !IsSimulating && AnyConnected(Show);
        }
        /// <summary>
        /// A null show gives false from AnyConnected, so Stop is then enabled only during a replay.
        /// </summary>
        private bool CanStop() { return IsSimulating || AnyConnected(Show); }

        private void Simulate() {
            if (!CanSimulate()) {
                return;
            }

            Show show = Show;
            double duration = show.MaxX;
            // A cursor at the show's end starts the replay from the beginning.
            double start = Math.Max(0, cursor.CursorSeconds);
            // Within a microsecond of the end counts as the end. Example: MaxX 12.0 and cursor
            // 12.0 gives start 0.
            if (start >= duration - 1e-6) {
                start = 0;
            }

            playing = show;
            startSeconds = start;
            // Tick measures elapsed time from this moment, so it is taken once, just before the
            // replay begins.
            startedMs = nowMs();

            // The glide animates the cursor's Value, which fires CursorPut at
            // every step and would end the simulation at once.
            cursor.GlideCursor = false;
            MessengerInstance.Send(new ShowRunMessage(running: true));

            // The cursor is moved before the music is started.
            if (Math.Abs(start - cursor.CursorSeconds) > 1e-9) {
                cursor.PlayCursorTo(start);
            }
            // StartTime is milliseconds.
            dataService.StartTime = (int)Math.Round(start * 1000);
            media.Play();
            // The fast poll for as long as the replay runs.
            FineClock.Hold(this);
            if (ticker != null) {
                ticker.Start();
            }
            Log.Info(string.Format(
                "Simulate: {0} from {1:0.000} s of {2:0.000} s",
                show.Name, start, duration));
            RaiseState();
        }

        private void Ticker_Tick(object sender, EventArgs e) { Tick(); }

        /// <summary>
        /// One display frame of the replay.  Reads its own clock, never the
        /// cursor, so the one it moves cannot drag the material around.
        /// </summary>
        internal void Tick() {
            if (playing == null) {
                return;
            }
            // MaxX is read on every frame, so a change to the show's length moves the end of a
            // running replay.
            double duration = playing.MaxX;
            // The show's own clock (see ShowClock).
            double t = ShowClock.Simulated(
                startSeconds, nowMs() - startedMs, duration);
            cursor.PlayCursorTo(t);
            // Ending here sets StartTime to the cursor, which now stands at the show's end.
            if (t >= duration - 1e-9) {
                EndSimulation(startHere: true, why: "the show's end");
            }
        }

        /// <summary>
        /// Stops the simulation and, if asked, starts the show where the
        /// playhead is.
        /// </summary>
        /// <remarks>
        ///     Without that last step the next Start ran whatever StartTime
        ///     still said, and not where the simulation had stopped.
        /// </remarks>
        private void EndSimulation(bool startHere, string why) {
            if (playing == null) {
                return;
            }
            // playing is cleared before anything else, so any further call from the handlers that
            // end a replay returns at the guard above.
            Show ended = playing;
            playing = null;
            if (ticker != null) {
                ticker.Stop();
            }
            // The fast poll is one hold, and this replay's share of it ends
            // here.
            FineClock.Release(this);
            media.Pause();

            if (startHere) {
                dataService.StartTime = (int)Math.Round(Math.Max(0, cursor.CursorSeconds) * 1000);
            }
            MessengerInstance.Send(new ShowRunMessage(running: false));
            Log.Info(string.Format(
                "Simulate: {0} stopped at {1:0.000} s ({2})", ended.Name, cursor.CursorSeconds, why));
            RaiseState();
        }

        /// <summary>
        /// While no replay is on, EndSimulation returns at once, so only a move during a replay has
        /// any effect.
        /// </summary>
        private void Cursor_CursorPut(object sender, EventArgs e) {
            // A drag while simulating ends it; the next start is where the
            // cursor now points.
            EndSimulation(startHere: true, why: "the cursor was moved");
        }

        // ---------------------------------------------------------------
        // Run the show itself
        // ---------------------------------------------------------------

        /// <summary>
        /// Runs the show itself, from where the cursor is.
        /// </summary>
        /// <remarks>
        ///     Axes without a program, and axes the stream refuses, are left
        ///     out and reported; the run is refused only when nothing is left
        ///     to start.
        /// </remarks>
        private void RunShow() {
            if (!CanRunShow()) {
                return;
            }
            Show show = Show;
            // Before anything moves, so that an axis this cannot take is
            // refused rather than left behind pretending.
            System.Collections.Generic.List<string> noProgram = LeftOut(show);
            // Axes with no program are left out of this list, so each axis is reported for one
            // reason only.
            System.Collections.Generic.List<string> resolution = show.Profiles
                .Where(p => p.Axis != null && connected(p.Axis) && !hasNoProgram(p.Axis)
                    && MotorResolutions.StreamRefusal(p.Axis) != null)
                .Select(p => p.Axis.Name).Distinct().ToList();
            string leftOut = LeftOutText(noProgram, resolution);
            // The run is refused only when no profile has a connected axis that has a program and
            // is accepted by the stream.
            if (leftOut != null
                && show.Profiles.All(p => p.Axis == null || !connected(p.Axis)
                    || hasNoProgram(p.Axis)
                    || MotorResolutions.StreamRefusal(p.Axis) != null)) {
                Log.Info(string.Format("Run show: {0} not started: {1}", show.Name, leftOut));
                dialogService.MessageDialog(
                    string.Format(UIStrings.NoProgramNothingStarted, leftOut),
                    MessageKind.Warning);
                return;
            }

            // A cursor before zero starts at 0. Example: -0.2 s gives -200, which becomes 0.
            int start = (int)Math.Round(cursor.CursorSeconds * 1000);
            if (start < 0) {
                start = 0;
            }
            dataService.StartTime = start;

            // Before anything moves, and over the glide as well.
            MessengerInstance.Send(new ShowRunMessage(running: true, streaming: true));

            // A point edit's unsaved take is streamed in place of its profile.
            // Nothing is saved, because nothing here saved it.
            EditedTake take = TakeToStream(show);
            // The glide stays on for the run. Stop, RunEnded, a project change and leaving the
            // chart turn it off.
            cursor.GlideCursor = true;
            if (take != null) {
                // First cannot come up empty here: TakeToStream returns a take only if some
                // profile is for it.
                Profile substituted = show.Profiles.First(take.IsFor);
                Log.Info(string.Format(
                    "Run show: {0} streams the point editor's unsaved take "
                    + "({1} points at {2} ms)",
                    substituted.Axis != null ? substituted.Axis.Name : substituted.Name,
                    take.Positions.Length, take.IntervalMs));
            }
            // What was reported left out stays still.
            show.StartShow(start, take, show.Profiles.Select(p => p.Axis)
                .Where(a => a != null && connected(a)
                    && (hasNoProgram(a) || MotorResolutions.StreamRefusal(a) != null))
                .ToList());

            if (leftOut != null) {
                Log.Info(string.Format("Run show: left out: {0}", leftOut));
                dialogService.Notify(leftOut);
            }

            // The ShowStartedMessage handler starts the music only while this is true.
            running = true;
            // The watch ends the run only after it has seen streaming, so a tick before streaming
            // begins does not end it.
            runSeen = false;
            if (runWatch != null) {
                runWatch.Start();
            }
            RaiseState();
        }

        /// <summary>
        /// Stops the run — or, while the replay is on, the replay.
        /// </summary>
        private void Stop() {
            if (IsSimulating) {
                EndSimulation(startHere: true, why: "Stop");
                return;
            }

            Show show = Show;
            // StartTime follows the cursor only if a run was on. A Stop with no run still stops
            // the show and pauses the music.
            bool wasRunning = running;
            if (show != null) {
                show.StopShow();
            }
            media.Pause();

            // Last, so that nothing above can move it on after the fact.
            cursor.GlideCursor = false;
            if (wasRunning) {
                StartWhereTheCursorIs();
            }
            MessengerInstance.Send(new ShowRunMessage(running: false, streaming: true));
            EndRun();
        }

        /// <summary>
        /// The edit that should ride in this run, or null for the graph.
        /// </summary>
        internal EditedTake TakeToStream(Show show) {
            EditedTake take = edited.Take;
            // A take is offered only while the point editor is editing. Leaving the editor clears
            // it.
            if (take == null || !dataService.InEdit || show == null) {
                return null;
            }
            if (!show.Profiles.Any(take.IsFor)) {
                return null;
            }
            return take;
        }

        private void OnEditedTake(EditedTakeMessage m) { edited.Edited(m); }
        private void OnPointTyping(PointTypingMessage m) { edited.TypingChanged(m.Typing); }

        /// <summary>True for an axis known to have no program.</summary>
        private static bool NoProgram(Axis axis) {
            bool? hasProgram = axis.HasProgram;
            // A null HasProgram is not treated as having no program.
            return hasProgram.HasValue && hasProgram.Value == false;
        }

        /// <summary>
        /// The two reasons an axis of a show is left out of one run, in one
        /// text, or null when none is left out.
        /// </summary>
        private static string LeftOutText(
            System.Collections.Generic.IList<string> noProgram,
            System.Collections.Generic.IList<string> resolution) {
            var parts = new System.Collections.Generic.List<string>();
            if (noProgram.Count > 0) {
                parts.Add(NoProgramText(noProgram));
            }
            if (resolution.Count > 0) {
                parts.Add(MotorResolutions.LeftOutText(resolution));
            }
            // Null means that nothing was left out. RunShow tests for null, not for an empty
            // string.
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        private System.Collections.Generic.List<string> LeftOut(Show show) {
            return show.Profiles
                .Where(p => p.Axis != null && connected(p.Axis) && hasNoProgram(p.Axis))
                .Select(p => p.Axis.Name)
                .Distinct()
                .ToList();
        }

        /// <summary>The one sentence the run reports what it left out with.</summary>
        internal static string NoProgramText(System.Collections.Generic.IList<string> names) {
            return names.Count == 1
                ? string.Format(UIStrings.NoProgramOne, names[0])
                : string.Format(UIStrings.NoProgramMany, ImportViewModel.JoinNames(names));
        }

        /// Watches on a timer whether the run is still streaming: once it has
        /// been seen streaming and no longer is, the run has ended.
        private void RunWatch_Tick(object sender, EventArgs e) {
            // This reads the show that is selected now, not necessarily the one the run started.
            if (Streaming(Show)) {
                runSeen = true;
                return;
            }
            if (runSeen) {
                RunEnded();
            }
        }

        /// <summary>The run is no longer streaming: it has reached its end.</summary>
        internal void RunEnded() {
            // A second call, or a call with no run on, does nothing.
            if (!running) {
                return;
            }
            cursor.GlideCursor = false;
            // The music stops with the motors, as it does with Stop.
            media.Pause();

            // The cursor goes where the run did.  Recorded here because this
            // is the one way a run stops that the user did not ask for.
            Show ended = Show;
            if (ended != null) {
                cursor.PlayCursorTo(ended.MaxX);
            }
            StartWhereTheCursorIs();
            Log.Info(string.Format(
                "Run show: {0} ran to its end, {1:0.000} s",
                ended != null ? ended.Name : "?", cursor.CursorSeconds));
            MessengerInstance.Send(new ShowRunMessage(running: false, streaming: true));
            EndRun();
        }

        /// <summary>
        /// Clamped to 0 and rounded to milliseconds. Example: 1.2344 s gives 1234.
        /// </summary>
        private void StartWhereTheCursorIs() {
            dataService.StartTime = (int)Math.Round(Math.Max(0, cursor.CursorSeconds) * 1000);
        }

        private void EndRun() {
            if (runWatch != null) {
                runWatch.Stop();
            }
            running = false;
            RaiseState();
        }

        // ---------------------------------------------------------------
        // State changes
        // ---------------------------------------------------------------

        protected override void ModeChanged() {
            // Leaving the chart ends the simulation, and the glide leaves with it.
            EndSimulation(startHere: true, why: "another tab");
            // Turned off only when leaving Create; other changes within Create keep the glide.
            if (!Equals(dataService.Mode, Modes.Create)) {
                cursor.GlideCursor = false;
            }
            RaiseState();
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "InEdit") {
                if (dataService.InEdit) {
                    EndSimulation(startHere: true, why: "the point editor");
                }
                else {
                    // An unsaved edit left behind may not be streamed.
                    edited.Clear();
                }
                RaiseState();
            }
            else if (e.PropertyName == "CreateMode") {
                EndSimulation(startHere: true, why: "Record");
                if (!Equals(dataService.CreateMode, CreateModes.Create)) {
                    cursor.GlideCursor = false;
                }
                RaiseState();
            }
        }

        protected override void SelectedShowChanged() {
            // Selecting the same show again keeps the replay. StartTime is not touched when the
            // show changes.
            if (playing != null && !ReferenceEquals(playing, dataService.SelectedShow)) {
                EndSimulation(startHere: false, why: "another show");
            }
            RaiseState();
        }

        /// <summary>
        /// Ends a replay and the run's bookkeeping alike. EndRun also stops the watch.
        /// </summary>
        protected override void SelectedProjectChanged() {
            EndSimulation(startHere: false, why: "another project");
            cursor.GlideCursor = false;
            EndRun();
        }

        private void OnConnectionsChanged(ConnectionsChangedMessage m) { RaiseState(); }

        private void RaiseState() {
            RaisePropertyChanged("IsSimulating");
            SimulateCommand.RaiseCanExecuteChanged();
            RunShowCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
        }

        public override void Cleanup() {
            if (ticker != null) {
                ticker.Stop();
            }
            FineClock.Release(this);
            if (runWatch != null) {
                runWatch.Stop();
            }
            // Removing these handlers stops events from reaching this instance after cleanup, and
            // the cursor and data service stop holding a reference to it.
            cursor.CursorPut -= Cursor_CursorPut;
            dataService.PropertyChanged -= DataService_PropertyChanged;
            base.Cleanup();
        }
    }
}
