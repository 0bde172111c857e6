/*
 * Carries out PushService's questions and requests on the running Contours, fetching each service
 * from the service locator at the moment of use rather than holding on to it. The only state kept
 * here is a run that is moving motors to a show's start, its ticker, and the lazily made Model
 * window wrapper. StartRun builds a PushRun with this class's motor steps and RunFrom as
 * callbacks. A 250 ms dispatcher timer then ticks it until its motors stop moving, and EndRun
 * drops it. Stop, Playing and BusyReason read that run alongside the data service, the Shows tab's
 * player and the open windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using CommonServiceLocator;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using CyreNia.ViewModel;
using CyreNia.ViewModel.Generate;
using log4net;

namespace CyreNia.Push {
    /// <summary>
    /// The running Contours, as PushService sees it: the project through the data service and the application's
    /// view model, the Shows tab's player and chart, the motors, the dialogs, and the Model window.
    /// </summary>
    public sealed class AppPushHost : IPushHost {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AppPushHost));

        private IPushModelHost models;
        /// <summary>
        /// The run whose motors are on their way to a show's start. It is set only once Begin
        /// leaves it moving, and set back to null by EndRun.
        /// </summary>
        private PushRun run;
        /// <summary>
        /// Made on the first StartRun and reused by every later one. Its handler reads the run
        /// field, so it always ticks whichever run is current.
        /// </summary>
        private DispatcherTimer runTicker;

        /// <summary>
        /// Resolved on each call, so Data and the other lookups give whatever the locator holds at
        /// that moment.
        /// </summary>
        private static T Get<T>() {
            return ServiceLocator.Current.GetInstance<T>();
        }

        private static IDataService Data { get { return Get<IDataService>(); } }

        /// <summary>Writes where this Contours is, for the Contours extension's start_contours.</summary>
        public static void NoteExe() {
            string note = PushProtocol.ExeNotePath();
            // The note's folder may not exist yet, and WriteAllText would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(note));
            // An empty note is written when the process path is unknown.
            File.WriteAllText(note, Environment.ProcessPath ?? "");
            Log.InfoFormat("Push: noted {0} in {1}", Environment.ProcessPath, note);
        }

        public T OnUi<T>(Func<T> work) {
            Application application = Application.Current;
            if (application == null) {
                throw new InvalidOperationException("Contours is closing.");
            }
            // Invoke blocks the calling thread until the work has run on the UI thread, then hands
            // back its result or rethrows its exception.
            return application.Dispatcher.Invoke(work);
        }

        public string ContoursVersion {
            get { return typeof(AppPushHost).Assembly.GetName().Version.ToString(); }
        }

        public bool Accepting { get { return Settings.Default.PushAccepting; } }

        public bool AcceptingRuns { get { return Settings.Default.PushAcceptingRuns; } }

        public Project Project { get { return Data.SelectedProject; } }

        public string ProjectFile { get { return Get<ApplicationViewModel>().FileName; } }

        public bool HasUnsavedChanges {
            get {
                Project project = Data.SelectedProject;
                // With no snapshot kept for the project, there are no unsaved changes. Otherwise
                // the snapshot is compared, with Equals, to a fresh snapshot of the project as it
                // stands now.
                return project != null && Caretaker.Instance.HasKey(project.Id)
                    && !((ProjectMemento)Caretaker.Instance.GetMemento(project.Id)).Equals(new ProjectMemento(project));
            }
        }

        public string BusyReason {
            // Returns the first reason in this order, or null when nothing is busy.
            get {
                IDataService data = Data;
                if (data.InRecord) {
                    return "the Record page is open";
                }
                if (data.InTestRun) {
                    return "a test run is going on";
                }
                if (data.InEdit) {
                    return "points are being edited";
                }
                if (Open<MotorLoadViewModel>().Any(m => m.IsLoading)) {
                    return "motors are being loaded";
                }
                if (Open<GenerateViewModel>().Any(g => g.IsBusy)) {
                    return "the show AI is working";
                }
                return null;
            }
        }

        /// <summary>The view models of Contours' open windows of a kind.</summary>
        private static IEnumerable<T> Open<T>() {
            // Windows whose DataContext is of another type are skipped.
            return Application.Current.Windows.OfType<Window>().Select(w => w.DataContext).OfType<T>();
        }

        public bool Simulating { get { return Get<ShowPlayer>().IsSimulating; } }

        public string Playing {
            // A run moving to the start comes before a simulation, which comes before a show
            // streaming on the motors. With none of them, the result is null.
            get {
                if (run != null && run.Moving) {
                    return "\"" + run.ShowName + "\", its motors moving to the start";
                }
                if (Simulating) {
                    return "\"" + Data.SelectedShow.Name + "\" in Simulate";
                }
                Show streaming = Streaming();
                return streaming != null ? "\"" + streaming.Name + "\" on the motors" : null;
            }
        }

        /// <summary>The show running on the motors, or null.</summary>
        private Show Streaming() {
            Project project = Project;
            // Takes the first show with any profile whose axis's motor is streaming a spline.
            return project == null ? null : project.Shows.FirstOrDefault(s => s.Profiles.Any(
                p => p.Axis != null && p.Axis.Motor != null && p.Axis.Motor.SplineStreaming));
        }

        public Tuple<double, double> ChartRange { get { return EditScope.OptionsChartRange(); } }

        public int RoomOf(Axis axis) {
            return MotorMemory.RoomOf(axis);
        }

        public Task<ShowModelInfo> ModelInfo() {
            return Get<ModelViewModel>().ForShowAi();
        }

        public void InChartUpdate(Action write) {
            RecordChart chart = Get<CreateChartManager>().CreateChart;
            if (chart == null) {
                write();
                return;
            }
            // Updating is put back to false in finally, so the chart is not left marked as
            // updating when write throws.
            chart.Updating = true;
            try {
                write();
            } finally {
                chart.Updating = false;
            }
        }

        public void Added(Show show, string note) {
            Data.SelectedShow = show;
            Notify(note);
        }

        public string Simulate(Show show, double fromSeconds) {
            ShowPlayer player = Get<ShowPlayer>();
            // The mode, the selected show and the cursor are changed before CanExecute is asked,
            // so they stay changed even when the simulation is refused.
            Data.Mode = Modes.Create;
            Data.SelectedShow = show;
            Get<CreateChartManager>().MoveCursorTo(fromSeconds);
            if (!player.SimulateCommand.CanExecute(null)) {
                return "the Shows tab can't simulate it now (a show is running on the motors, or the Create page is busy)";
            }
            player.SimulateCommand.Execute(null);
            return null;
        }

        public string Stop() {
            // Read before stopping, so the caller learns what was stopped. A null result means
            // nothing was playing.
            string stopped = Playing;
            if (run != null && run.Moving) {
                run.Stop();
                EndRun();
            } else if (Simulating) {
                Get<ShowPlayer>().StopCommand.Execute(null);
            } else if (stopped != null) {
                // Getting here means Playing found a show streaming. The player's Stop is used
                // when that show is the selected one and Stop is allowed; otherwise the show is
                // stopped directly.
                Show streaming = Streaming();
                ShowPlayer player = Get<ShowPlayer>();
                if (ReferenceEquals(streaming, Data.SelectedShow) && player.StopCommand.CanExecute(null)) {
                    player.StopCommand.Execute(null);
                } else {
                    streaming.StopShow();
                }
            }
            return stopped;
        }

        public PushMotor MotorOf(Axis axis) {
            return PushMotor.Of(axis);
        }

        public Task<bool?> AskToRun(string question, TimeSpan bound) {
            IDialogService dialogs = Get<IDialogService>();
            // The confirmation runs on a thread-pool thread, so the caller gets a task and is not
            // blocked while the question is open for up to bound.
            return Task.Run(() => dialogs.ConfirmWithin(question, UIStrings.PushRun, UIStrings.OptionsCancel, bound));
        }

        public string StartRun(Show show, int fromMs, IList<RunAxis> playing) {
            if (run != null && run.Moving) {
                return "the motors are still moving to the start of \"" + run.ShowName + "\"";
            }
            // The run's stop step halts each axis's motor through CML, and its start step is
            // RunFrom for this show and start time.
            var next = new PushRun(show.Name, playing, MoveToStart, Arrived, a => a.Axis.Motor.CML.Stop(),
                                   () => RunFrom(show, fromMs), Notify);
            string failure = next.Begin(DateTime.UtcNow);
            // When Begin gives no failure but leaves nothing moving, null is returned and the run
            // is not kept, so no timer is started.
            if (failure != null || !next.Moving) {
                return failure;
            }
            run = next;
            if (runTicker == null) {
                runTicker = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                runTicker.Tick += (sender, e) => {
                    if (run == null) {
                        return;
                    }
                    // Every 250 ms the run is advanced with the current UTC time. Once it stops
                    // moving, the timer stops and the run is dropped.
                    run.Tick(DateTime.UtcNow);
                    if (!run.Moving) {
                        EndRun();
                    }
                };
            }
            runTicker.Start();
            return null;
        }

        private void EndRun() {
            // runTicker is never null here, because run is only set after StartRun has made the
            // timer.
            runTicker.Stop();
            run = null;
        }

        /// <summary>The axis's motor on its way to the take's start, at its Run To speed, as the Test page's Go to start.</summary>
        private static void MoveToStart(RunAxis axis) {
            Axis a = axis.Axis;
            // Other kinds of control are switched off and any motion is stopped before the target
            // is set, so the run to the start is the only move the motor makes.
            a.Motor.CML.EnableMotor();
            a.Motor.CML.SwitchOffAnalogControl();
            a.Motor.CML.SwithOffJoystickControl();
            a.Motor.CML.Stop();
            a.TargetPosition = axis.Start;
            a.AxisRunToPosition();
        }

        private static bool Arrived(RunAxis axis) {
            Axis a = axis.Axis;
            // Compares the unrounded position with the start, passing the axis's position multiple
            // along to StartReadiness.
            return StartReadiness.Arrived(false, a.Status, a.UnroundedPosition, axis.Start, a.AxisProperties.PositionMultiple);
        }

        /// <summary>The show run from fromMs by the Shows tab's Run show; null when it started.</summary>
        private string RunFrom(Show show, int fromMs) {
            ShowPlayer player = Get<ShowPlayer>();
            Data.Mode = Modes.Create;
            Data.SelectedShow = show;
            // The cursor takes seconds: a fromMs of 2500 puts it at 2.5.
            Get<CreateChartManager>().MoveCursorTo(fromMs / 1000.0);
            if (!player.RunShowCommand.CanExecute(null)) {
                return "the Shows tab can't run it now";
            }
            player.RunShowCommand.Execute(null);
            return null;
        }

        public void NewProject() {
            Get<ApplicationViewModel>().NewProjectUnasked();
        }

        public bool OpenProject(string file, out string why) {
            return Get<ApplicationViewModel>().OpenProjectUnasked(file, out why);
        }

        public bool SaveProject(string file, out string why) {
            return Get<ApplicationViewModel>().SaveProjectUnasked(file, out why);
        }

        /// <summary>As the Axes tab's New axis: a colour of its own and a profile in every show.</summary>
        public void AddAxis(Axis axis) {
            Project project = Project;
            // The colour is picked from those of axes whose colour is not missing. The project
            // must be open, since a null Project would throw here.
            axis.Color = AxisColours.NextFor(project.Axes.Where(a => !a.ColourMissing).Select(a => a.Color));
            project.Axes.Add(axis);
            foreach (Show show in project.Shows) {
                // Every show gets a profile for the new axis, so each show keeps one profile per
                // axis.
                show.AddProfile(axis);
            }
            Data.SelectedAxis = axis;
            Log.InfoFormat("Push: added the axis {0}", axis.Name);
        }

        public void Notify(string text) {
            Get<IDialogService>().Notify(text);
        }

        public IPushModelHost Models {
            // Made on first use and kept. The wrapper holds no state of its own and reads the
            // Model window's view model afresh on each access.
            get { return models ?? (models = new ModelWindow()); }
        }

        /// <summary>The Model window's view model, as Claude's model tools use it.</summary>
        private sealed class ModelWindow : IPushModelHost {
            private static ModelViewModel Window { get { return Get<ModelViewModel>(); } }

            public bool HasModel { get { return Window.HasModelForClaude; } }

            public bool ModelLoaded { get { return Window.ModelLoadedForClaude; } }

            public string ModelProblem { get { return Window.ModelProblemForClaude; } }

            public void OpenModelWindow() {
                Window.IsOpen = true;
            }

            public bool AiBusy { get { return Window.AiBusyForClaude; } }

            public void NoteUndoStep() {
                Window.NoteUndoStep();
            }

            public Task<IList<byte[]>> Pictures(IDictionary<string, int> idOf, CancellationToken token) {
                return Window.PicturesForClaude(idOf, token);
            }

            public IModelAiHost Model { get { return Window; } }
        }
    }
}
