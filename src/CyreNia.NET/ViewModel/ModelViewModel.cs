/*
 * Drives a schematic 3-D chart of the rig's models and keeps it in at most one host at a time: its
 * own window, the path pane, or none. Host is worked out from isOpen and inPane. Setting IsOpen or
 * InPane first notes the old host, then calls MoveHost, which unbinds both chart properties, keeps
 * the camera on the rig, disposes the chart, and starts or stops the 33 ms timer. The next read of
 * ChartElement or PaneChartElement builds a fresh chart through HostedChart. Background colour
 * choices live in application settings and are written to disk only after a 500 ms quiet spell.
 * The constructor builds the commands and timers, subscribes to the data service, cursor,
 * messenger and pane, then attaches the project and show already selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Generate;
using CyreNia.Model;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    /// <summary>
    ///     Schematic 3-D view of a rig's models, shown in its own window, in the
    ///     path pane, or nowhere.
    /// </summary>
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// File-dialog filter made of description and pattern pairs split by '|': the first pair
        /// takes STEP and binary glTF extensions, the second takes any file.
        /// </summary>
        public const string ModelFileFilter =
            "3-D models (*.step;*.stp;*.glb)|*.step;*.stp;*.glb|All files (*.*)|*.*";

        /// <summary>
        /// Required: the constructor throws ArgumentNullException without it, and subscribes to its
        /// CursorMoved event.
        /// </summary>
        private readonly ITimeCursor cursor;
        private readonly LivePathFeed feed;
        /// <summary>
        /// Runs while any host is showing the chart: MoveHost starts it when leaving None and stops
        /// it when going to None.
        /// </summary>
        private readonly DispatcherTimer timer;
        /// <summary>
        /// Same 33 ms interval and the same Timer_Tick handler as timer, but at Normal dispatcher
        /// priority rather than Background.
        /// </summary>
        private readonly DispatcherTimer playTimer;
        private readonly Stopwatch playWatch = new Stopwatch();
        private readonly List<Show> watchedShows = new List<Show>();
        private readonly List<Profile> watchedProfiles = new List<Profile>();
        /// <summary>
        /// Both start true, so the first tick after a chart appears works from scratch; MoveHost
        /// sets them true again on every host change.
        /// </summary>
        private bool tracksDirty = true;
        private bool poseDirty = true;
        private double afterCursorMs = double.NaN;
        private double queuedMs = double.NaN;

        private Project project;
        private ModelRig rig;
        private ModelScene scene;
        private ModelRig sceneRig;
        private string sceneFile;
        private ModelSceneChart chart;
        private int loadGeneration;
        private bool isOpen;
        private string status;
        private string colourNote;
        private bool ownColours;
        private bool treeFolded;
        private bool cardFolded;
        private bool showsParts;
        private Show show;
        private Show windowShow;
        private RigTracks tracks;
        private Guid editProfileId;
        private double[] editMarkers;
        private int editIntervalMs;
        private double windowMs;
        private double? playFromMs;
        private bool isPlaying;
        private string shownFile;
        private bool showingScene;
        private bool cursorStepQueued;
        private double cursorQueuedAt;
        private Dictionary<string, double> lastValues;
        private string sourceText;
        private double timeSeconds;
        private HashSet<string> hiddenSet;
        private readonly Dictionary<string, RigTreeNode> nodes = new Dictionary<string, RigTreeNode>();
        private readonly Dictionary<RigTreeNode, RigTreeNode> parents = new Dictionary<RigTreeNode, RigTreeNode>();
        private readonly HashSet<string> expanded = new HashSet<string>();
        /// <summary>
        /// Ids folded in the part list; when the window opens, any id starting with "group:",
        /// "usergroup:" or "model:" is taken out of here.
        /// </summary>
        private readonly HashSet<string> collapsed = new HashSet<string>();
        private IList<PartListEntry> partEntries = new List<PartListEntry>();
        private readonly List<PartGroupNode> groupNodes = new List<PartGroupNode>();
        private string chosenIdentity = "ground";
        private readonly Dictionary<Guid, double> axisJogs = new Dictionary<Guid, double>();
        private readonly Dictionary<int, string> mateMeshes = new Dictionary<int, string>();
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so two keys that differ only in letter case
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, AddedRead> addedReads =
            new Dictionary<string, AddedRead>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, string> modelProblems = new Dictionary<int, string>();
        private readonly HashSet<int> placeOnLoad = new HashSet<int>();
        private readonly HashSet<int> guessUnits = new HashSet<int>();
        private readonly List<string> unitNotes = new List<string>();
        private readonly Dictionary<string, MateDriveInfo> movedBy =
            new Dictionary<string, MateDriveInfo>();
        private IList<MatesProblem> matesProblems = new List<MatesProblem>();
        private string poseProblem = string.Empty;
        private readonly Stopwatch solveWatch = new Stopwatch();
        private HashSet<string> showingOnly;
        private string showingOnlyName;
        private int settingShown;
        private bool refreshingShown;
        private string partsSearch = string.Empty;
        private readonly Stopwatch drawWatch = new Stopwatch();
        /// <summary>
        /// Optional; when null, InPane is never synced from a pane and stays false unless set
        /// directly.
        /// </summary>
        private readonly PathViewModel pane;
        private bool inPane;
        /// <summary>
        /// True only inside MoveHost's first pair of notifications, when HostedChart returns null
        /// so both bindings let go of the element.
        /// </summary>
        private bool releasing;
        /// <summary>
        /// Optional delegate; the constructor stores it as given, null included.
        /// </summary>
        private readonly Func<string> projectFile;
        /// <summary>
        /// Debounces settings saves: each background change restarts it, and its tick saves once
        /// and stops.
        /// </summary>
        private readonly DispatcherTimer backgroundSave;
        private int movingModel;
        private int dragModel;
        private Vector3D dragShift;
        private bool placingAsIs;
        /// <summary>
        /// Note text for a STEP file saved as AP203, a format that carries no part colours.
        /// </summary>
        private const string Ap203Note = "No colours: this STEP is AP203, which can't hold them. " +
                                         "Export it as AP214 or AP242 to keep the parts' colours; the " +
                                         "Export for Contours macro (1.01) exports AP214 itself.";

        private PathCamera camera;
        private PartsOrder partsOrder;
        private RigTreeNode selectedNode;
        private string clickedPart;
        private int batch;
        private bool treeWanted;
        private bool rebuildWanted;
        private string jogKey;
        private double jogValue;
        private MateSolver.State jogStart;
        private MateSolver jogSolver;
        private RigJoint pickingAxisFor;
        private bool pickingSecond;
        private RigBody hangFrom;
        private readonly Dictionary<string, MateNode> mateNodes = new Dictionary<string, MateNode>();
        private string matesSearch = string.Empty;
        private MateSet matesSet;
        private string matesFile;
        private string matesStatus;
        private ModelScene firstRead;
        private MateSet firstMates;
        private string firstMatesPath;
        private string firstMatesError;
        private bool loadingFirst;
        private Dictionary<int, string> joinedMeshes;
        private bool guessFirst;
        private bool unitsQuiet;
        private List<ModelPiece> lastPieces;
        private string buildText = string.Empty;
        private RigConstraints built;
        private HashSet<string> freeAtBuild = new HashSet<string>();
        private MateSolver solver;
        private int solveGeneration;
        private bool noteMatesProblems;
        private double solveMs;
        private int solves;
        private string solveText;
        private long posesSolved;
        private double posesSolvedMs;
        private Dictionary<string, Matrix3D> posedParts = new Dictionary<string, Matrix3D>();
        private readonly RigUndo undo = new RigUndo();
        /// <summary>
        /// Runs only while the window is open; closing the window calls its tick handler once by
        /// hand, then stops it.
        /// </summary>
        private readonly DispatcherTimer undoTimer;
        private ModelRigMemento undoSeen;
        private bool undoSettling;
        private bool restoring;
        private double treeDragStart;
        private double cardDragStart;
        private double treeWidth;
        private double cardWidth;

        /// <summary>
        /// Keyed by the RigModel object itself, not by any name or file.
        /// </summary>
        private readonly Dictionary<RigModel, ModelPlace> places =
            new Dictionary<RigModel, ModelPlace>();
        private const string NoRow = "none";

        private const string BusyWhy = "An AI request is running: wait for it, or stop it.";
        private const string NothingTickedWhy = "Nothing ticked: click parts in the view, or tick them in Parts.";
        private bool refillingTargets;
        /// <summary>
        /// Min, max and default for the tree panel width; the constructor passes them, with the
        /// saved width, to ClampWidth.
        /// </summary>
        internal const double TreeWidthDefault = 330;
        internal const double TreeWidthMin = 160;
        internal const double TreeWidthMax = 700;
        /// <summary>
        /// Min, max and default for the card panel width, used the same way as the tree's.
        /// </summary>
        internal const double CardWidthDefault = 450;
        internal const double CardWidthMin = 240;
        internal const double CardWidthMax = 900;
        internal const double FoldSlack = 60;
        internal const double RailOpenDrag = 40;
        private string beforeBuild;
        private bool building;
        private string checkedMates;
        private int checkGeneration;
        private bool aiBusy;

        /// <summary>
        /// Each choice pairs a length unit with the short label shown for it.
        /// </summary>
        public IList<ModelChoice<ModelLengthUnit>> UnitChoices { get; private set; } =
            new[]
            {
                new ModelChoice<ModelLengthUnit>(ModelLengthUnit.Metres, "m"),
                new ModelChoice<ModelLengthUnit>(ModelLengthUnit.Millimetres, "mm"),
                new ModelChoice<ModelLengthUnit>(ModelLengthUnit.Inches, "in"),
                new ModelChoice<ModelLengthUnit>(ModelLengthUnit.Feet, "ft")
            };

        /// <summary>
        /// Y up is labelled for glTF and Z up for CAD, so the label says which convention each axis
        /// choice matches.
        /// </summary>
        public IList<ModelChoice<ModelUp>> UpChoices { get; private set; } =
            new[]
            {
                new ModelChoice<ModelUp>(ModelUp.Y, "Y up (glTF)"),
                new ModelChoice<ModelUp>(ModelUp.Z, "Z up (CAD)")
            };

        /// <summary>
        /// Camera choices: a free 3-D view and three fixed views, each paired with its label.
        /// </summary>
        public IList<PathCameraChoice> Cameras { get; private set; } =
            new[]
            {
                new PathCameraChoice(PathCamera.ThreeD, "3-D"),
                new PathCameraChoice(PathCamera.Top, "Top"),
                new PathCameraChoice(PathCamera.Front, "Front"),
                new PathCameraChoice(PathCamera.Side, "Side")
            };

        public bool RunInBackground { get; set; } = true;

        /// <summary>
        /// Returns a new list each call, so a caller may change it without touching lastPieces;
        /// gives an empty list, never null, when nothing has been read.
        /// </summary>
        private List<ModelPiece> AddedPieces()
        {
            if (lastPieces == null) return new List<ModelPiece>();
            return new List<ModelPiece>(lastPieces);
        }

        /// <summary>
        /// cursor and feed are required; pane and projectFile may be left null.
        /// </summary>
        public ModelViewModel(IDataService dataService, IDialogService dialogService,
                              ITimeCursor cursor, LivePathFeed feed,
                              PathViewModel pane = null,
                              Func<string> projectFile = null) : base(dataService, dialogService)
        {
            if (cursor == null) throw new ArgumentNullException("cursor");
            if (feed == null) throw new ArgumentNullException("feed");

            this.cursor = cursor;
            this.feed = feed;
            this.pane = pane;
            this.projectFile = projectFile;
            ownColours = Properties.Settings.Default.ModelOwnColours;
            // The combined fold setting overrides the separate ones: with ModelPanelsFolded true
            // and ModelTreeFolded false, the tree still starts folded.
            bool wasFolded = Properties.Settings.Default.ModelPanelsFolded;
            treeFolded = wasFolded || Properties.Settings.Default.ModelTreeFolded;
            cardFolded = wasFolded || Properties.Settings.Default.ModelCardFolded;
            backgroundSave = new DispatcherTimer
            { Interval = TimeSpan.FromMilliseconds(500) };
            backgroundSave.Tick += BackgroundSave_Tick;
            DefaultBackgroundCommand = new RelayCommand(DefaultBackground);
            AppTheme.Changed += AppTheme_Changed;
            OpenCommand = new RelayCommand(Open);
            // Opening a model is refused while NotAiBusy reports an AI request running.
            OpenModelCommand = new RelayCommand(OpenModel, NotAiBusy);
            AddModelCommand = new RelayCommand(AddOrOpenModel, CanAddModel);
            ReloadCommand = new RelayCommand(Reload, CanReload);
            PlayCommand = new RelayCommand(PlayOrPause, CanPlay);
            StopCommand = new RelayCommand(Stop, CanPlay);
            FitCommand = new RelayCommand(Fit);
            FoldCommand = new RelayCommand(Fold);
            FoldTreeCommand = new RelayCommand(FoldTree);
            FoldCardCommand = new RelayCommand(FoldCard);
            NewBodyCommand = new RelayCommand(NewBody, CanNewBody);
            AddToBodyCommand = new RelayCommand(AddToChosenBody, CanAddToChosenBody);
            ClearTicksCommand = new RelayCommand(ClearTicks);
            ClearSelectionCommand = new RelayCommand(ClearSelection);
            GroupCommand = new RelayCommand(GroupTicked, CanGroupTicked);
            RemoveOverrideCommand = new RelayCommand<MateOverrideIssue>(RemoveOverride);
            BuildFromMatesCommand = new RelayCommand(BuildAll, CanBuild);
            BackToMatesCommand = new RelayCommand(BackToMates, CanGoBackToMates);
            CancelPickCommand = new RelayCommand(CancelPick);
            ClearStatusCommand = new RelayCommand(ClearStatus);
            ShowClickedInPartsCommand = new RelayCommand(ShowClickedInParts);
            ShowAllCommand = new RelayCommand(ShowAll);
            ShowTheRestCommand = new RelayCommand(ShowTheRest);
            ShowUnitsNoteModelCommand = new RelayCommand(ShowUnitsNoteModel);
            UndoCommand = new RelayCommand(Undo, CanUndo);
            RedoCommand = new RelayCommand(Redo, CanRedo);
            // Background priority, so undo ticks wait behind input and rendering work.
            undoTimer = new DispatcherTimer(DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(400) };
            undoTimer.Tick += UndoTimer_Tick;
            ExpandAllCommand = new RelayCommand(ExpandAll);
            CollapseAllCommand = new RelayCommand(CollapseAll);
            treeWidth = ClampWidth(Properties.Settings.Default.ModelTreeWidth,
                TreeWidthMin, TreeWidthMax, TreeWidthDefault);
            cardWidth = ClampWidth(Properties.Settings.Default.ModelCardWidth,
                CardWidthMin, CardWidthMax, CardWidthDefault);
            ClearClickedPartCommand = new RelayCommand(ClearClickedPart);
            AddClickedToAiCommand = new RelayCommand(AddClickedToAi);
            // Passes this view model as the AI's host; its property changes are watched through
            // Ai_PropertyChanged.
            Ai = new ModelAiViewModel(this, null, null, CostLog.DefaultPath,
                                      new FileJanitor(FileJanitor.DefaultPath), null);
            Ai.PropertyChanged += Ai_PropertyChanged;
            AxisJog = new AxisJogViewModel(this);
            Parts = new System.Collections.ObjectModel.ObservableCollection<ModelPartRow>();
            PartRows = new System.Collections.ObjectModel.ObservableCollection<PartNode>();
            PartList = new System.Collections.ObjectModel.ObservableCollection<RigTreeNode>();
            TreeRoots = new System.Collections.ObjectModel.ObservableCollection<RigTreeNode>();
            BodyChoices =
                new System.Collections.ObjectModel.ObservableCollection<ModelChoice>();
            GroupChoices =
                new System.Collections.ObjectModel.ObservableCollection<ModelChoice>();
            MateList =
                new System.Collections.ObjectModel.ObservableCollection<MateNode>();
            OverrideIssues =
                new System.Collections.ObjectModel.ObservableCollection<MateOverrideIssue>();
            AxisChoices =
                new System.Collections.ObjectModel.ObservableCollection<ModelChoice>();
            TargetChoices =
                new System.Collections.ObjectModel.ObservableCollection<BodyChoice>();
            ShowChoices =
                new System.Collections.ObjectModel.ObservableCollection<Show>();
            // Follows the data service, so a change of selected project or show reaches this view.
            dataService.PropertyChanged += DataService_PropertyChanged;
            MessengerInstance.Register<EditedTakeMessage>(this, OnEditedTake);
            MessengerInstance.Register<RecordingCompleteMessage>(this, OnRecordingComplete);

            // 33 ms gives about thirty ticks a second.
            timer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            timer.Tick += Timer_Tick;
            playTimer = new DispatcherTimer(DispatcherPriority.Normal)
            {
                Interval = TimeSpan.FromMilliseconds(33)
            };
            // Shares Timer_Tick with timer, so playback and idle refresh go through one handler.
            playTimer.Tick += Timer_Tick;
            cursor.CursorMoved += Cursor_CursorMoved;

            // Attached after all fields and timers exist, with the selections current at
            // construction.
            AttachProject(dataService.SelectedProject);
            AttachShow(dataService.SelectedShow);
            if (pane != null)
            {
                pane.PropertyChanged += Pane_PropertyChanged;
                // Set through the property rather than the field, so MoveHost runs when the pane
                // already wants the model.
                InPane = pane.ModelInPane;
            }
        }

        private void Pane_PropertyChanged(object sender,
                                          System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only ModelInPane matters here; every other pane property change is ignored.
            if (e.PropertyName == "ModelInPane") InPane = pane.ModelInPane;
        }

        #region Commands

        public RelayCommand OpenCommand { get; private set; }
        public RelayCommand OpenModelCommand { get; private set; }
        public RelayCommand AddModelCommand { get; private set; }
        public RelayCommand ReloadCommand { get; private set; }
        public RelayCommand PlayCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }
        public RelayCommand FitCommand { get; private set; }
        public RelayCommand FoldCommand { get; private set; }
        public RelayCommand FoldTreeCommand { get; private set; }
        public RelayCommand FoldCardCommand { get; private set; }
        public RelayCommand NewBodyCommand { get; private set; }
        public RelayCommand AddToBodyCommand { get; private set; }
        public RelayCommand ClearTicksCommand { get; private set; }
        public RelayCommand GroupCommand { get; private set; }
        public RelayCommand<MateOverrideIssue> RemoveOverrideCommand { get; private set; }
        public RelayCommand BuildFromMatesCommand { get; private set; }
        public RelayCommand BackToMatesCommand { get; private set; }
        public RelayCommand CancelPickCommand { get; private set; }
        public RelayCommand ClearStatusCommand { get; private set; }

        #endregion

        /// <summary>
        /// Opens or closes the model's own window. Closing stops playback, picking, jogs, axis jogs
        /// and moving, and calls ShowTheRest before the host changes.
        /// </summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value) return;
                ModelHost was = Host;
                isOpen = value;
                if (isOpen)
                {
                    // Folds of groups, user groups and models are undone on opening; for example
                    // "model:3" is removed, while an id with none of these prefixes stays folded.
                    int back = collapsed.RemoveWhere(
                        id => id.StartsWith("group:", StringComparison.Ordinal) ||
                              id.StartsWith("usergroup:", StringComparison.Ordinal) ||
                              id.StartsWith("model:", StringComparison.Ordinal));
                    // The part list is rebuilt only when some fold was actually removed.
                    if (back > 0) RebuildPartList();
                }
                if (isOpen) undoTimer.Start();
                else
                {
                    // One last tick runs by hand before the timer stops, because after Stop the
                    // timer will not tick again.
                    UndoTimer_Tick(this, EventArgs.Empty);
                    undoTimer.Stop();
                }
                if (isOpen) Ai.WindowOpened();
                if (!isOpen) { Pause(); EndPicking(); EndJog(); EndAxisJogs(); ShowTheRest(); EndMoving(); }
                // The host captured before isOpen changed lets MoveHost see the real transition.
                MoveHost(was);
                RaisePropertyChanged("IsOpen");
                RaiseTransport();
            }
        }

        private void Open()
        {
            IsOpen = true;
        }

        /// <summary>
        ///     Where the chart is drawn right now; at most one, so it is never
        ///     parented in both places.
        /// </summary>
        public bool InPane
        {
            get { return inPane; }
            set
            {
                if (inPane == value) return;
                ModelHost was = Host;
                inPane = value;
                MoveHost(was);
                RaisePropertyChanged("InPane");
            }
        }

        /// <summary>
        /// The window wins over the pane: open gives Window whatever inPane says; closed with
        /// inPane true gives Pane; closed with inPane false gives None.
        /// </summary>
        internal ModelHost Host
        {
            get { return !isOpen ? !inPane ? ModelHost.None : ModelHost.Pane : ModelHost.Window; }
        }

        private bool IsActive
        {
            get { return Host != ModelHost.None; }
        }

        /// <summary>
        /// Takes one chart from its old host to its new one. Returns at once when the host hasn't
        /// changed, so repeated sets do no work.
        /// </summary>
        private void MoveHost(ModelHost was)
        {
            ModelHost now = Host;
            if (now == was) return;
            // Both elements' bindings clear together, then the chart moves.
            releasing = true;
            RaisePropertyChanged("ChartElement");
            RaisePropertyChanged("PaneChartElement");
            releasing = false;
            // Must come before DisposeChart, because KeepView reads the camera from the live
            // chart.
            KeepView();
            DisposeChart();
            tracksDirty = true;
            poseDirty = true;
            // Dropped so the next tick has no old values to compare against.
            lastValues = null;
            // From None the model is loaded and the timer started; to None the timer stops and
            // playback pauses; moving between window and pane does neither.
            if (was == ModelHost.None)
            {
                LoadModel();
                timer.Start();
            }
            else if (now == ModelHost.None)
            {
                timer.Stop();
                Pause();
            }
            FollowPlay();
            // Logs when leaving the window or ending up with no host, so pane to window doesn't
            // log but window to pane does.
            if (was == ModelHost.Window || now == ModelHost.None) LogSolves();
            // Raised again now that releasing is false, so the new host's getter builds a fresh
            // chart.
            RaisePropertyChanged("ChartElement");
            RaisePropertyChanged("PaneChartElement");
            RaisePropertyChanged("PaneText");
            RaisePropertyChanged("PaneOffersSetUp");
        }

        /// <summary>
        /// Removes all five handlers before Dispose so the old chart can't call back, and clears
        /// shownFile so KeepView has no file to write to.
        /// </summary>
        private void DisposeChart()
        {
            if (chart == null) return;
            chart.Picked -= Chart_Picked;
            chart.RightClicked -= Chart_RightClicked;
            chart.ViewChanged -= Chart_ViewChanged;
            chart.ModelDragged -= Chart_ModelDragged;
            chart.PlanesShownChanged -= Chart_PlanesShownChanged;
            chart.Dispose();
            chart = null;
            shownFile = null;
        }

        /// <summary>
        ///     Keeps the chart's camera on the rig, so it goes with the file.
        /// </summary>
        private void KeepView()
        {
            // Without a chart, a shown file and a rig there is no view to keep.
            if (chart == null || shownFile == null || rig == null) return;
            rig.View = chart.SaveView().ToRig(camera);
        }

        /// <summary>
        ///     A camera change, kept on the rig unless a scene is being shown.
        /// </summary>
        private void Chart_ViewChanged(object sender, EventArgs e)
        {
            // While a scene is shown, its camera is not the rig's, so it isn't saved.
            if (showingScene) return;
            KeepView();
        }

        /// <summary>
        ///     Forgets that any rig is on screen, so the next view change is not
        ///     written to the file that was just swapped out.
        /// </summary>
        private void ForgetView()
        {
            // Clears both the saved view and shownFile, so KeepView returns early until a file is
            // shown again.
            if (rig != null) rig.View = null;
            shownFile = null;
        }

        /// <summary>
        ///     Matched poses since this chart was last shown, said to the log
        ///     once the chart goes; how much the matching cost is worth one line.
        /// </summary>
        private void LogSolves()
        {
            // The guard keeps the average from dividing by zero; for example 40 poses in 100 ms
            // logs "2.50 ms each". Both counters then restart at zero.
            if (posesSolved > 0)
                Log.InfoFormat(CultureInfo.InvariantCulture,
                               "Model mates: {0} poses solved, {1:F2} ms each",
                               posesSolved, posesSolvedMs / posesSolved);
            posesSolved = 0;
            posesSolvedMs = 0;
        }

        public FrameworkElement ChartElement
        {
            get { return Host == ModelHost.Window ? HostedChart() : null; }
        }

        public FrameworkElement PaneChartElement
        {
            get { return Host == ModelHost.Pane ? HostedChart() : null; }
        }

        /// <summary>
        /// Builds the chart lazily on the first read from a host binding. Only the window may drag
        /// a model: MovableModel is 0 elsewhere.
        /// </summary>
        private FrameworkElement HostedChart()
        {
            if (releasing) return null;
            if (chart == null)
            {
                chart = new ModelSceneChart();
                chart.Picked += Chart_Picked;
                chart.RightClicked += Chart_RightClicked;
                chart.HoverName = HoverText;
                chart.HoverParts = HoverChoiceAt;
                chart.ViewChanged += Chart_ViewChanged;
                chart.ModelDragged += Chart_ModelDragged;
                chart.MovableModel = InWindow ? movingModel : 0;
                chart.PlanesShown = Properties.Settings.Default.ModelPlanesShown;
                chart.PlanesShownChanged += Chart_PlanesShownChanged;
                chart.SetBackground(CustomBackground);
                ShowScene();
            }
            return chart.Element;
        }

        /// <summary>
        /// Checks run in order: open window, a model present (empty text), a missing file, any
        /// model with a status, and otherwise "No model yet".
        /// </summary>
        public string PaneText
        {
            get
            {
                if (isOpen) return "The model is open in its own window.";
                if (HasModel) return string.Empty;
                if (ModelFileMissing) return "The model file isn't there: " + Path.GetFileName(rig.ModelFile);
                if (HasAnyModel() && Status.Length > 0) return Status;
                return "No model yet";
            }
        }

        /// <summary>
        /// The pane offers setting up only when the window is closed and no model is loaded.
        /// </summary>
        public bool PaneOffersSetUp { get { return !isOpen && !HasModel; } }

        private bool InWindow { get { return Host == ModelHost.Window; } }

        /// <summary>
        ///     True: each part its own colour from the STEP.  False: by body, as set up.
        /// </summary>
        public bool OwnColours
        {
            // Saved to settings at once, then tints are applied to match.
            get { return ownColours; }
            set
            {
                if (ownColours == value) return;
                ownColours = value;
                Properties.Settings.Default.ModelOwnColours = value;
                Properties.Settings.Default.Save();
                RaisePropertyChanged("OwnColours");
                RaisePropertyChanged("BodyColours");
                ApplyTints();
            }
        }

        /// <summary>
        /// Only setting true does anything; setting false is ignored, and BackgroundCustom is the
        /// way to choose a custom colour.
        /// </summary>
        public bool BackgroundFollowsTheme
        {
            get { return !Properties.Settings.Default.ModelBackgroundCustom; }
            set { if (value) UseCustomBackground(false); }
        }

        /// <summary>
        ///     Reached without dragging the well: there is no pointer to drag
        ///     anyone who uses a keyboard, or has no pointer at all.
        /// </summary>
        public RelayCommand DefaultBackgroundCommand { get; private set; }

        private void DefaultBackground() { BackgroundFollowsTheme = true; }

        public bool BackgroundCustom
        {
            get { return Properties.Settings.Default.ModelBackgroundCustom; }
            set { if (value) UseCustomBackground(true); }
        }

        /// <summary>
        /// Falls back to the palette's page colour when the stored text does not parse. The setter
        /// drops alpha and ignores changes of at most 1 per channel: with (100,100,100) stored,
        /// (101,99,100) changes nothing.
        /// </summary>
        public Color BackgroundColour
        {
            get
            {
                Color parsed;
                return AppTheme.TryParseColour(Properties.Settings.Default.ModelBackgroundColour, out parsed)
                       ? parsed
                       : ChartPalette.Current.Page;
            }
            set
            {
                Color asGiven = Color.FromRgb(value.R, value.G, value.B);
                Color now = BackgroundColour;
                if (Math.Abs(asGiven.R - now.R) <= 1 && Math.Abs(asGiven.G - now.G) <= 1 &&
                    Math.Abs(asGiven.B - now.B) <= 1) return;
                Properties.Settings.Default.ModelBackgroundColour = AppTheme.ColourText(asGiven);
                Properties.Settings.Default.ModelBackgroundCustom = true;
                BackgroundChanged();
            }
        }

        /// <summary>
        /// Unparseable text stores nothing and raises the change, so the binding reads back the
        /// current colour's text.
        /// </summary>
        public string BackgroundText
        {
            get { return AppTheme.ColourText(BackgroundColour); }
            set
            {
                Color parsed;
                if (AppTheme.TryParseColour(value, out parsed)) BackgroundColour = parsed;
                else RaisePropertyChanged("BackgroundText");
            }
        }

        /// <summary>
        /// A new frozen brush on each read; a frozen brush can't be changed after it is handed out.
        /// </summary>
        public SolidColorBrush BackgroundBrush
        {
            get
            {
                Color? custom = CustomBackground;
                SolidColorBrush brush = new SolidColorBrush(custom ?? ChartPalette.Current.Page);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Null when following the theme; the chart then uses its own default.
        /// </summary>
        private Color? CustomBackground
        {
            get
            {
                return Properties.Settings.Default.ModelBackgroundCustom
                           ? (Color?) BackgroundColour
                           : null;
            }
        }

        /// <summary>
        /// Switching to custom with no stored colour seeds it from the palette's page colour, so
        /// the view looks the same until a colour is picked.
        /// </summary>
        private void UseCustomBackground(bool custom)
        {
            if (Properties.Settings.Default.ModelBackgroundCustom == custom) return;
            Properties.Settings.Default.ModelBackgroundCustom = custom;
            if (custom && string.IsNullOrEmpty(Properties.Settings.Default.ModelBackgroundColour))
                Properties.Settings.Default.ModelBackgroundColour =
                    AppTheme.ColourText(ChartPalette.Current.Page);
            BackgroundChanged();
        }

        /// <summary>
        /// The chart and bindings change at once; only the disk save waits for the timer.
        /// </summary>
        private void BackgroundChanged()
        {
            if (chart != null) chart.SetBackground(CustomBackground);
            RaiseBackground();
            // A wheel turn is many changes a second; the chart moves on at once.
            backgroundSave.Stop();
            backgroundSave.Start();
        }

        private void RaiseBackground()
        {
            RaisePropertyChanged("BackgroundFollowsTheme");
            RaisePropertyChanged("BackgroundCustom");
            RaisePropertyChanged("BackgroundColour");
            RaisePropertyChanged("BackgroundText");
            RaisePropertyChanged("BackgroundBrush");
        }

        /// <summary>
        /// Stops first, so a single quiet spell saves exactly once.
        /// </summary>
        private void BackgroundSave_Tick(object sender, EventArgs e)
        {
            backgroundSave.Stop();
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Re-raises the background properties so bindings re-read colours that come from the
        /// palette.
        /// </summary>
        private void AppTheme_Changed(object sender, EventArgs e)
        {
            RaiseBackground();
        }

        /// <summary>
        ///     True: the body's own colour.  False: the STEP's colours.
        ///     These two buttons are the whole choice, so they read as a pair.
        /// </summary>
        public bool BodyColours
        {
            // The inverse of OwnColours; setting false is ignored, since the other button sets
            // OwnColours true.
            get { return !ownColours; }
            set { if (value) OwnColours = false; }
        }

        /// <summary>
        ///     Both panels together.  Setting it writes both, as the button does.
        /// </summary>
        public bool PanelsFolded
        {
            // Reads true only when both panels are folded; setting passes the same value for both
            // to SetFolds.
            get { return treeFolded && cardFolded; }
            set { SetFolds(value, value); }
        }
    }
}
