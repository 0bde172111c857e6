using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CoolMuscle.Communication;
using CoolMuscle.Joysticks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using CommonServiceLocator;
using log4net;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The record pane for the selected show: one row per profile, the control that drives the
    /// take, and Play, Pause, Stop, Save, Clear and Cancel. A take goes from ready to playing to
    /// paused or stopped, and isPlaying, isPaused, isStopped and hasRecording together pick which
    /// commands are enabled.
    /// </summary>
    public class RecordViewModel : MyViewModelBase
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(RecordViewModel));

        readonly LivePathFeed feed = ServiceLocator.Current.GetInstance<LivePathFeed>();
        readonly IMotorFollowService follow = ServiceLocator.Current.GetInstance<IMotorFollowService>();

        CreateChartManager cm;
        readonly double cursorBefore;
        readonly IMediaService mediaService;
        double interval;
        bool isPaused;
        bool isPlaying;
        bool isStopped;
        bool isRunning;
        bool hasRecording;
        List<RecordProfileViewModel> profiles;
        string selectedControlType;
        FitTypes fit;
        RecordSelections selections;
        bool starting;

        public RecordViewModel(IDataService dataService, IDialogService dialogService, CreateChartManager cm,
                               IMediaService mediaService, RecordSelections selections)
            : base(dataService, dialogService)
        {
            this.cm = cm;
            // Taken before anything is recorded, so EndRecording can put the cursor back here when
            // nothing was saved.
            cursorBefore = cm.CursorSeconds;
            this.mediaService = mediaService;
            // Without selections, a fresh one is used, so choices made here are kept only for this
            // view.
            this.selections = selections ?? new RecordSelections();
            fit = cm.CreateChart.Fit;
            // A remembered window above 0 wins over the setting, and it is never under 1:
            // remembered 0 with ChartTime 30 gives 30, remembered 0.5 gives 1.
            scrollWindow = Math.Max(1, this.selections.ScrollWindow > 0 ? this.selections.ScrollWindow : Settings.Default.ChartTime);
            cm.CreateChart.ScrollWindow = scrollWindow;
            isPaused = false;
            isStopped = false;
            isPlaying = false;
            isRunning = false;
            hasRecording = false;
            // A starting value only: any profile that already has a recorded sample overrides it
            // below.
            interval = this.selections.Interval > 0 ? this.selections.Interval : Settings.Default.DefaultInterval;
            selectedControlType = this.selections.ControlType ?? UIStrings.RecordingControlTypeDefault;
            ControlTypeChangedCommand =
                new RelayCommand(ControlTypeChanged);
            // "starting" keeps Play from being pressed again while StartFollowing is still waiting
            // on the motors.
            PlayCommand =
                new RelayCommand(Play,
                    () => { return !isPlaying && !starting && ReadyToRecord; });
            PauseCommand =
                new RelayCommand(Pause,
                    () => isPlaying);
            StopCommand =
                new RelayCommand(Stop,
                    () => isPlaying);
            CancelCommand =
                new RelayCommand(Cancel,
                    () => !isPlaying && !starting);
            SaveCommand =
                new RelayCommand(Save,
                    () => !isPlaying && !starting && hasRecording);
            ClearCommand =
                new RelayCommand(Clear,
                    () => !isPlaying && !starting && hasRecording);
            Messenger.Default.Register<MotorLostMessage>(this, MotorLost);
            cm.EnsureShowLoaded();
            profiles = new List<RecordProfileViewModel>();
            foreach (Profile profile in dataService.SelectedShow.Profiles) {
                RecordProfileViewModel rp = new RecordProfileViewModel(profile, cm);
                rp.PropertyChanged += Profile_PropertyChanged;
                Profiles.Add(rp);
                // The last profile with a non-empty sample decides, and every row then gets that
                // one interval.
                if (profile.RecordedSample != null && profile.RecordedSample.Count > 0) {
                    interval = profile.RecordedSample.Interval;
                }
            }
            foreach (RecordProfileViewModel rp in Profiles) {
                rp.Interval = interval;
            }
            // Runs before the saved ticks are restored, so each row already has the control type
            // when it is ticked again. Only enabled rows get their tick back.
            ControlTypeChanged();
            foreach (RecordProfileViewModel rp in Profiles) {
                if (rp.IsEnabled && this.selections.IsProfileSelected(rp.Profile.Id)) {
                    rp.RestoreSelection();
                }
            }
        }

        public List<RecordProfileViewModel> Profiles {
            get { return profiles; }
            set { Set(ref profiles, value); }
        }

        public RelayCommand PlayCommand { get; private set; }

        public RelayCommand PauseCommand { get; private set; }

        public RelayCommand StopCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand SaveCommand { get; private set; }

        public RelayCommand ClearCommand { get; private set; }

        public RelayCommand ControlTypeChangedCommand { get; private set; }

        public double Interval {
            get { return interval; }
            set {
                // Below the minimum it snaps to the minimum. When the snapped value is already the
                // current one, the change is still raised so a bound box showing the typed value
                // goes back: minimum 10, interval 10, typed 5, the box shows 10 again.
                if (value < Settings.Default.MinimumInterval) {
                    value = Settings.Default.MinimumInterval;
                }
                if (!Equals(interval, value)) {
                    Set(ref interval, value);
                    selections.Interval = value;
                    foreach (RecordProfileViewModel rp in Profiles) {
                        rp.Interval = value;
                    }
                } else {
                    RaisePropertyChanged(nameof(Interval));
                }
            }
        }

        public string ShowName {
            get {
                return dataService.SelectedShow == null ? string.Empty : dataService.SelectedShow.Name;
            }
        }

        public bool IsPlaying { get { return isPlaying; } }

        public string StatusText {
            // Playing is checked first. Paused or stopped only counts while a take is held, so
            // after Clear the status is back to ready.
            get {
                if (isPlaying) {
                    return UIStrings.RecordingStatusRecording;
                }
                if (hasRecording && isPaused) {
                    return UIStrings.RecordingStatusPaused;
                }
                if (hasRecording && isStopped) {
                    return UIStrings.RecordingStatusStopped;
                } else {
                    return UIStrings.RecordingStatusReady;
                }
            }
        }

        public string SelectedAxesText {
            get {
                return string.Format(UIStrings.RecordingAxesSelected, Profiles.Count(x => x.IsSelected), Profiles.Count);
            }
        }

        // What's still missing, for the hint. A record is made of two things: what does the moving and
        // at least one axis of the choreography ticked, so the hint names both gaps together.
        // "On" is the axes that can be recorded: needing an axis doesn't need it on, that's Follow's.
        public bool NeedsControl {
            // The default control type stands for "no control chosen yet".
            get { return Equals(SelectedControlType, UIStrings.RecordingControlTypeDefault); }
        }

        public bool NeedsAxis {
            // The axis has to be both ticked and connected. A ticked axis whose motor is missing
            // still needs an axis.
            get { return Profiles == null || !Profiles.Any(x => x.IsSelected && x.IsConnected); }
        }

        public string RecordHint {
            get {
                if (NeedsControl && NeedsAxis) { return UIStrings.RecordHintControlAndAxis; }
                if (NeedsControl) { return UIStrings.RecordHintControl; }
                if (NeedsAxis) { return UIStrings.RecordHintAxis; }
                return null;
            }
        }

        // Shown in the pane, away from the Play button: under it, the text turned the button into a short
        // stretched bar and came out looking worse than no hint at all. "!isPlaying" because once the
        // take is running there is nothing to record with anyway, that's what Stop is for.
        public bool ShowRecordHint {
            get { return RecordHint != null && !isPlaying; }
        }

        // True once a take has led the motors ahead and below: asking to record again, hiding the
        // parameter window or switching the show who are we leaving behind just to go get it again.
        public bool HasUnsavedTake {
            get { return hasRecording || isPlaying; }
        }

        // Takes it back to the points, the way any other control leaves the window: stopping a take
        // being made, then keeping what was recorded. Brought up from the tab page rather than dragged
        // through the back ends.
        public void KeepTake() {
            if (isPlaying) { Stop(); }
            // Stop comes first, since Save does nothing while a take is playing.
            if (hasRecording) { Save(); }
        }

        // A pane repaint that doesn't come with a change, since what's ticked can change "OK" from one
        // axis to five without touching them.
        void RaiseNeedsChanged() {
            RaisePropertyChanged(nameof(NeedsControl));
            RaisePropertyChanged(nameof(NeedsAxis));
            RaisePropertyChanged(nameof(RecordHint));
            RaisePropertyChanged(nameof(ShowRecordHint));
        }

        public bool JoystickEnabled {
            get {
                return dataService.JoystickInfo.InstanceGuid != Guid.Empty;
            }
        }

        public string SelectedControlType {
            get { return selectedControlType; }
            set {
                Set(ref selectedControlType, value);
                selections.ControlType = value;
            }
        }

        public bool ReadyToRecord {
            get {
                // SelectedControlType must not be null here, or Equals throws. The constructor
                // always gives it a value.
                return cm.CreateChart != null
                       && !SelectedControlType.Equals(UIStrings.RecordingControlTypeDefault)
                       && !NeedsAxis
                       && !isPlaying;
            }
        }

        public bool IsRunning {
            get { return isRunning; }
            set { Set(ref isRunning, value); }
        }

        public FitTypes Fit {
            get { return fit; }
            set
            {
                fit = value;
                if (cm.CreateChart != null)
                {
                    cm.CreateChart.Fit = value;
                }
                // Only the scroll fit shows the window setting, so its visibility follows Fit.
                RaisePropertyChanged(nameof(ShowsScrollWindow));
            }
        }

        double scrollWindow;
        public double ScrollWindow
        {
            get { return scrollWindow; }
            set
            {
                // The same floor of 1 as the constructor, remembered for the next time the view is
                // built.
                scrollWindow = Math.Max(1, value);
                selections.ScrollWindow = scrollWindow;
                if (cm.CreateChart != null)
                {
                    cm.CreateChart.ScrollWindow = scrollWindow;
                }
                RaisePropertyChanged(nameof(ScrollWindow));
            }
        }

        public bool ShowsScrollWindow
        {
            get { return fit == FitTypes.Scroll; }
        }

        public static DoubleCollection Ticks {
            get {
                DoubleCollection d = new DoubleCollection();
                // Whole numbers from the rounded-up minimum to the maximum, kept only on multiples
                // of the tick frequency: minimum 2.5, maximum 20, frequency 5 gives 5, 10, 15, 20.
                for (int i = (int)Math.Ceiling(Settings.Default.MinimumInterval); i <= Settings.Default.MaxInterval; i++) {
                    if (i % Settings.Default.RecordTickFrequency == 0) {
                        d.Add(i);
                    }
                }

                return d;
            }
        }

        void Profile_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            RecordProfileViewModel rp = sender as RecordProfileViewModel;
            if (rp == null) { return; }
            // Only a change of tick matters here. It is remembered, shown on the chart, and
            // rechecked for Play and the hint.
            if (Equals(e.PropertyName, nameof(RecordProfileViewModel.IsSelected))) {
                selections.SetProfileSelected(rp.Profile.Id, rp.IsSelected);
                ShowTakeRange(rp);
                PlayCommand.RaiseCanExecuteChanged();
                RaisePropertyChanged(nameof(SelectedAxesText));
                RaiseNeedsChanged();
            }
        }

        void ControlTypeChanged() {
            foreach (RecordProfileViewModel rp in Profiles) {
                rp.ControlType = SelectedControlType;
                ShowTakeRange(rp);
            }
            PlayCommand.RaiseCanExecuteChanged();
            RaiseNeedsChanged();
        }

        // The axis a choreography would be, in a way time could be measured: where it would go, its
        // ruler, and its dial scale. So the chart speaks of the move asked for, against what really
        // happened at the height of each move's own ruler; and, for the controller types, how far
        // the stick goes, before a take has been recorded.
        void ShowTakeRange(RecordProfileViewModel row) {
            // While a take is playing or paused, the chart keeps the range it was started with.
            // Rows that are unticked or have no axis show nothing.
            if (isPlaying || isPaused || row == null || !row.IsSelected || row.Profile == null) { return; }
            Axis axis = row.Profile.Axis;
            if (axis == null) { return; }
            cm.CreateChart.ShowTakeRange(row.Profile, RecordTakeRange.For(selectedControlType,
                axis.UnroundedPosition, axis.AxisProperties.ControllerPositionRange,
                axis.AxisProperties.AnalogSpeedControl));
        }

        void RaiseAllCanExecuteChanged() {
            PlayCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            SaveCommand.RaiseCanExecuteChanged();
            ClearCommand.RaiseCanExecuteChanged();
            RaisePropertyChanged(nameof(IsRunning));
            RaisePropertyChanged(nameof(IsPlaying));
            RaisePropertyChanged(nameof(StatusText));
            RaisePropertyChanged(nameof(ShowRecordHint));
        }

        async void Play()
        {
            // stopped with nothing kept, the play button gives the take in hand back to record again;
            // asking first, since pressing play once more records over what was there. Clear is
            // the button for throwing what's kept away; Cancel throws it away too and goes back out.
            if (isStopped && hasRecording && !skipRecordAgainQuestion)
            {
                bool dontAskMorePlease;
                if (!dialogService.ConfirmDialog(
                        UIStrings.RecordConfirmRecordAgain,
                        UIStrings.RecordRecordAgain,
                        UIStrings.RecordKeepTake,
                        UIStrings.DialogDontAskUntilSaveOrCancel, out dontAskMorePlease, MessageKind.Warning))
                {
                    return;
                }
                if (dontAskMorePlease)
                {
                    skipRecordAgainQuestion = true;
                }
            }
            // Both joystick types need the controller ready before any motor is touched.
            if (Equals(selectedControlType, UIStrings.RecordingControlTypeJoystickPosition) ||
                Equals(selectedControlType, UIStrings.RecordingControlTypeJoystickSpeed))
            {
                if (!dataService.Joystick.Initialized)
                {
                    dialogService.MessageDialog(UIStrings.RecordControllerNotDetected,
                                    MessageKind.Information);
                    return;
                }
            }
            // A new take is one with nothing held, or a record-again after Stop. Paused with a
            // take held means resume.
            bool newTake = !hasRecording || isStopped;
            if (newTake)
            {
                // a new take leads the motors ahead, to their start points, and brakes them when it ends. An
                // axis whose ruler can't take the take asked of it (the stick position with hard brakes is
                // too much for 10 m/s2, say; the ruler says which) would have to be dragged behind or driven
                // off the ruler, so the take doesn't start with it against that wall.
                List<RecordProfileViewModel> unable = Profiles.Where(x => x.IsSelected && x.RangeError != null).ToList();
                if (unable.Count > 0)
                {
                    dialogService.MessageDialog(
                        string.Format(ErrorStrings.RecordRangeTooLarge,
                            string.Join(Environment.NewLine, unable.Select(x => x.RangeErrorLine))),
                        MessageKind.Error);
                    return;
                }

                // Following starts before the rows are prepared. When it fails, nothing here has
                // changed yet.
                if (!await StartFollowing()) { return; }
                cm.CreateChart.Fit = Fit;
                try
                {
                    // time runs by the control tick, so the motors are told which pulse the drive takes
                    // once the paths are sent
                    foreach (RecordProfileViewModel row in Profiles.Where(x => x.IsSelected))
                    {
                        row.PrepareForRecord();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("RecordViewModel: Play: a motor didn't accept its settings", e);
                    // Every ticked row is abandoned, including rows that never got to
                    // PrepareForRecord.
                    foreach (RecordProfileViewModel row in Profiles.Where(x => x.IsSelected))
                    {
                        row.AbandonPrepare();
                    }
                    dialogService.MessageDialog(
                        string.Format(ErrorStrings.RecordStartError, e.Message),
                        MessageKind.Error);
                    return;
                }
                // Set only once every row took its settings, so a take that failed to start leaves
                // no take held.
                hasRecording = true;
                feed.Clear(LiveSource.Record);
                cm.CreateChart.StartRecording();
                isStopped = false;
                isPaused = false;
                Log.InfoFormat("Record: a new take, {0} at {1} ms, on {2}", selectedControlType, Interval,
                    TickedAxes);
            }
            else if (isPaused)
            {
                isStopped = false;
                isPaused = false;
                Log.Info("Record: the take resumes");
            }
            // Done on resume as well as on a new take.
            cm.CreateChart.ResetView(Profiles.Where(x => x.IsSelected).Select(x => x.Profile));
            // Set before RaiseAllCanExecuteChanged, so Pause and Stop come on and Play goes off.
            isPlaying = true;
            IsRunning = true;
            if (newTake)
            {
                // each take plays over from the front
                mediaService.PlayFromStart();
            }
            else
            {
                mediaService.Play();
            }
            foreach (RecordProfileViewModel rp in Profiles.Where(x => x.IsSelected))
            {
                rp.Play();
            }
            RaiseAllCanExecuteChanged();
        }

        // Puts the motors into their follow mode, on the controller's points. Returns false when they
        // couldn't all take it: a motor that won't say yes is one the take can't drive.
        async Task<bool> StartFollowing()
        {
            // a stop from a previous take that's still being heard is not the one asked for now
            follow.Stop();
            // The follow service is stopped even for control types that don't follow.
            if (!RecordProfileViewModel.IsControllerType(selectedControlType)) { return true; }

            List<Axis> axes = Profiles.Where(x => x.IsSelected && x.Profile.Axis != null
                                                  && x.Profile.Axis.IsConnected)
                                      .Select(x => x.Profile.Axis).ToList();
            FollowMode mode = Equals(selectedControlType, UIStrings.RecordingControlTypeJoystickSpeed)
                ? FollowMode.Speed : FollowMode.Position;
            // Play, Cancel, Save and Clear stay off while the motors are being asked. The finally
            // turns them back on even when StartAsync throws.
            starting = true;
            RaiseAllCanExecuteChanged();
            IList<string> failures;
            try
            {
                JoystickController js = dataService.Joystick;
                failures = await follow.StartAsync(axes,
                    a => MotorFollowService.ControllerLimits(a, mode, StickOf(js, a, mode)));
            }
            catch (Exception e)
            {
                Log.Error("RecordViewModel: Play: starting the motors following", e);
                // A thrown error becomes a single failure, so it goes through the same
                // stop-and-report path below.
                failures = new List<string> { e.Message };
            }
            finally
            {
                starting = false;
                RaiseAllCanExecuteChanged();
            }
            if (failures.Count == 0) { return true; }

            // Any motor that did start following is stopped, so none is left following a take that
            // never began.
            follow.Stop();
            Log.WarnFormat("Record: the take didn't start: {0}", string.Join("; ", failures));
            dialogService.MessageDialog(
                string.Format(ErrorStrings.RecordStartError, string.Join(Environment.NewLine, failures)),
                MessageKind.Error);
            return false;
        }

        // The input the joystick has just now, normalized the way the motors are told to use it: -1..1,
        // across the span that gets the whole range of the motor's ruler.
        // ControllerTargets places where the motor really is (bounds-checked, measured from its potentiometer
        // even when the mounting direction is backwards).
        // Asked for the latest input every section, so that moving the stick while recording is tracked.
        static Func<int> StickOf(JoystickController js, Axis axis, FollowMode mode)
        {
            // The joystick axis is read once, while the stick itself is read on every call of the
            // returned source.
            int m = (int)axis.AxisProperties.JoystickAxis;
            return ControllerTargets.SourceFor(
                () => js.CurrentAxisState(m), axis.AxisProperties, mode == FollowMode.Speed);
        }

        // The ticked axes, in order, so a take in progress can be told apart from another one
        string TickedAxes {
            get { return string.Join(", ", Profiles.Where(x => x.IsSelected).Select(x => x.Name)); }
        }

        void Pause()
        {
            if (!isPlaying) { return; }
            Log.Info("Record: paused");
            mediaService.Pause();
            foreach (RecordProfileViewModel rp in Profiles.Where(x => x.IsSelected))
            {
                rp.Pause();
            }
            LogSampleCounts();
            // Lined up on Pause as well as Stop, so each piece ends on the same clock.
            LineUpTake();
            isPlaying = false;
            isPaused = true;
            // Still running while paused; only Stop, Clear and ending a paused take set this
            // false.
            IsRunning = true;
            RaiseAllCanExecuteChanged();
        }

        void Stop()
        {
            if (!isPlaying) { return; }
            Log.Info("Record: stopped");
            mediaService.Stop();
            foreach (RecordProfileViewModel rp in Profiles.Where(x => x.IsSelected))
            {
                rp.Stop();
            }
            LogSampleCounts();
            LineUpTake();
            // Only Stop ends the chart's recording. Pause leaves it open to resume.
            cm.CreateChart.StopRecording();
            isPlaying = false;
            isStopped = true;
            IsRunning = false;
            RaiseAllCanExecuteChanged();
        }

        // How many points each axis got since Record was pressed, to tell a long take from a take that
        // didn't happen at all
        void LogSampleCounts()
        {
            List<string> counts = Profiles.Where(x => x.IsSelected).Select(x => x.SampleCount())
                                          .Where(s => s != null).ToList();
            if (counts.Count > 0) { Log.Info("Record: samples since Record was pressed: " + string.Join("; ", counts)); }
        }

        // Puts this take's axes on one clock again: an axis that left later is one that started earlier,
        // as both were led ahead and brought back to where they were, so the start of each piece stays and
        // the other end is cut, the same change at both ends. Done once a take stops, because while it runs
        // through Play the motors are being led on and nothing is known yet about what comes back.
        void LineUpTake()
        {
            List<RecordProfileViewModel> rows = new List<RecordProfileViewModel>();
            List<TakePiece> pieces = new List<TakePiece>();
            foreach (RecordProfileViewModel rp in Profiles.Where(x => x.IsSelected))
            {
                TakePiece piece = rp.CurrentPiece();
                if (piece != null)
                {
                    rows.Add(rp);
                    pieces.Add(piece);
                }
            }
            // One piece or none has nothing to line up against.
            if (pieces.Count < 2) { return; }
            try
            {
                // the time ticks use to measure the time: the interval before it's written back on the axes
                IList<AlignedPiece> lined = TakeAlignment.Align(pieces, PointTiming.IntervalMs(Interval));
                List<string> notes = new List<string>();
                for (int i = 0; i < rows.Count; i++)
                {
                    rows[i].UsePiece(lined[i]);
                    notes.Add(string.Format("{0} started {1:0} ms before the last, {2} -> {3} points", rows[i].Name,
                        lined[i].EarlierMs, pieces[i].Positions.Length, lined[i].Positions.Length));
                }
                Log.Info("Record: the take lined up by time: " + string.Join("; ", notes));
            }
            catch (Exception e)
            {
                // When lining up fails, each axis keeps its piece as recorded.
                Log.Warn("Record: the take couldn't be lined up by time", e);
            }
        }

        // What to do when a motor quits while we are following it: leave its row out of the current
        // recording and keep the rest going, or, for a recording in progress, keep what was recorded
        // so far. Leaving the followed mode depends on how far the take had gone.
        void MotorLost(MotorLostMessage message)
        {
            if (Profiles == null)
            {
                return;
            }
            Axis axis = message.Content;
            // Every row whose profile uses the lost axis, ticked or not.
            List<RecordProfileViewModel> rows = Profiles.Where(p => Equals(p.Profile.Axis, axis)).ToList();
            // Playing, or paused with what was recorded so far taken, the position is followed: a drive
            // that stops there would be left with a position its own controller can't switch back from,
            // under Save, Clear or the record dialog being left for another. A take still waiting to be
            // played leaves this view, so its motors are switched back instead.
            bool endTake = RecordMotorLostRule.EndsTake(isPlaying, isPaused, rows.Any(p => p.IsSelected));
            foreach (RecordProfileViewModel row in rows)
            {
                row.MotorLost(endTake);
            }
            // When the take goes on, only the hint and the commands change, since the lost row can
            // no longer count as connected.
            if (!endTake)
            {
                RaiseNeedsChanged();
                RaiseAllCanExecuteChanged();
                return;
            }
            Log.WarnFormat("RecordViewModel: the take ends because {0} lost its motor", axis.Name);
            if (isPlaying)
            {
                Stop();
            }
            else
            {
                // A paused take is ended like Stop, except each row ends its paused take instead
                // of stopping.
                mediaService.Stop();
                foreach (RecordProfileViewModel row in Profiles.Where(x => x.IsSelected))
                {
                    row.EndPausedTake();
                }
                cm.CreateChart.StopRecording();
                isPaused = false;
                isStopped = true;
                IsRunning = false;
                RaiseAllCanExecuteChanged();
            }
            RaiseNeedsChanged();
            // Tells the sender that this loss ended the take.
            message.StoppedTake = true;
        }

        bool skipClearQuestion;
        bool skipRecordAgainQuestion;
        void Clear()
        {
            if (isPlaying || !hasRecording) { return; }
            // A false answer leaves the take as it is. The out argument sets whether later clears
            // skip the question.
            if (!skipClearQuestion && !dialogService.ConfirmDialog(
                    UIStrings.RecordConfirmClear,
                    UIStrings.RecordClearTake,
                    UIStrings.RecordKeepTake,
                    UIStrings.DialogDontAskUntilSaveOrCancel, out skipClearQuestion, MessageKind.Warning))
            {
                return;
            }
            Log.Info("Record: the take is cleared");
            mediaService.Stop();
            cm.CreateChart.StopRecording();
            foreach (RecordProfileViewModel rp in Profiles.Where(x => x.IsSelected))
            {
                // Preparation is undone before the take is dropped, on every ticked row.
                rp.CancelPrepare();
                rp.ClearTake();
            }
            feed.Clear(LiveSource.Record);
            // With nothing held, the next Play starts a new take.
            hasRecording = false;
            isStopped = false;
            isPaused = false;
            IsRunning = false;
            RaiseAllCanExecuteChanged();
        }

        void Cancel()
        {
            if (isPlaying) { return; }
            // Asks only when a take is held. Without one, Cancel leaves at once.
            if (hasRecording && !dialogService.ConfirmDialog(UIStrings.RecordConfirmDiscard, UIStrings.RecordDiscardTake, UIStrings.RecordKeepRecording, MessageKind.Warning))
            {
                return;
            }
            Log.Info("Record: cancelled");
            EndRecording(false);
        }

        void Save()
        {
            if (isPlaying) { return; }
            // The rows with a take to save, not the ticked ones. The show counts as changed only
            // when at least one of them saves.
            List<RecordProfileViewModel> taken = Profiles.Where(x => x.SavesTake).ToList();
            Log.InfoFormat("Record: Save keeps the take of {0}", taken.Count == 0 ? "no axis" : string.Join(", ", taken.Select(x => x.Name)));
            foreach (RecordProfileViewModel rp in taken)
            {
                rp.SaveRecording();
            }
            EndRecording(taken.Count > 0);
        }

        // Leaves record mode. When nothing was written back into the show, the cursor goes back to
        // where it was before recording.
        void EndRecording(bool showChanged)
        {
            mediaService.Stop();
            cm.CreateChart.StopRecording();
            foreach (RecordProfileViewModel rp in Profiles)
            {
                // Unhooked before UnLoad, so changes raised while unloading don't reach the
                // selections or the hint.
                rp.PropertyChanged -= Profile_PropertyChanged;
                rp.UnLoad();
            }
            Profiles.Clear();
            // The show is reloaded before the cursor moves, so the cursor lands on the reloaded
            // chart.
            cm.CreateChart.LoadShow(dataService.SelectedShow);
            if (!showChanged)
            {
                Log.InfoFormat("Record: the show is unchanged, so the cursor goes back to {0:0.000} s", cursorBefore);
                cm.MoveCursorTo(cursorBefore);
            }
            dataService.Mode = Modes.Create;
            dataService.CreateMode = CreateModes.Create;
            feed.Clear(LiveSource.Record);

            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send(new RecordingCompleteMessage());
        }

        public override void Cleanup() {
            // Stop does nothing unless a take is playing. After EndRecording, Profiles is empty,
            // so rows are not unloaded twice.
            Stop();
            if (Profiles != null) {
                foreach (RecordProfileViewModel rp in Profiles) {
                    rp.UnLoad();
                }
            }
            base.Cleanup();
        }
    }
}
