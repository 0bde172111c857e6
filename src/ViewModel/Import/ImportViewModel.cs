/*
 * Runs a four-step dialog that reads tables of recorded motion from files or pasted text, matches
 * their value columns to the project's axes, resamples them and writes the result into a new show
 * or the selected one. Reads go through ReadFiles or PasteText into AddTables, which builds the
 * file entries and then calls RebuildColumns and ScheduleRebuild. ScheduleRebuild copies files and
 * columns into plain plan objects and runs Compute, off the UI thread when RunInBackground is set.
 * Only the newest rebuild, tracked by rebuildVersion, reaches Apply, which sets the tracks, the
 * checks, the preview and every summary text. StartBusy and EndBusy bracket each read or write and
 * share busyCancel, so CancelBusy and Closing can stop it, while IsBusy and IsRebuilding gate the
 * commands.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using CyreNia.Import;
using CyreNia.Model;
using CyreNia.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyreNia.ViewModel.Import
{
  /// <summary>
  /// Imports files of recorded axis data into a new show or the selected one, step by step.
  /// </summary>
  public class ImportViewModel : ViewModelBase, IPreviewCardSource
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof(ImportViewModel));

    /// <summary>
    /// One shared empty list, so Preview is never null before the first rebuild; it is an array, so
    /// nothing can be added to it.
    /// </summary>
    private static readonly IList<PreviewSeries> NoSeries = new PreviewSeries[0];

    /// <summary>The text behind each pasted entry, so it can be read again in another format.</summary>
    private readonly Dictionary<ImportFileViewModel, string> pastedText = new Dictionary<ImportFileViewModel, string>();

    /// <summary>Keys of the columns the user set to Skip, so rebuilding the columns keeps them skipped.</summary>
    private readonly HashSet<string> skippedByUser = new HashSet<string>();

    private readonly IDialogService dialogService;
    private readonly IMediaService mediaService;
    private readonly CreateChartManager chartManager;
    private readonly Project project;
    /// <summary>
    /// Resolved once by SelectedShowFor. It is null when no suitable show belongs to the selected
    /// project, and then the Target setter refuses SelectedShow.
    /// </summary>
    private readonly Show selectedShow;

    /// <summary>The one axis the import may go to, or null when every axis may take a file.</summary>
    private readonly Axis onlyAxis;

    /// <summary>
    /// The Skip entry, built with no axis and added last to AxisChoices; matching, Skip choices and
    /// unmatched columns all use this one instance.
    /// </summary>
    private readonly AxisChoice skip;

    /// <summary>
    /// Set by Closing. Import checks it after yielding to the dispatcher, so a window closed in
    /// that gap writes nothing.
    /// </summary>
    private bool closed;
    private bool sameForAll = true;
    /// <summary>
    /// Becomes true the first time SameForAll is set. Until then AddTables recomputes sameForAll
    /// from AllAlike; afterwards new files follow the user's choice.
    /// </summary>
    private bool sameForAllChosen;
    private LengthOption length = LengthOption.Leave;
    private ImportTarget target;

    private ImportFileViewModel selectedFile;
    private bool isBusy;
    private double progress;
    private bool progressKnown;
    private string status;
    private string message;
    /// <summary>
    /// The cancellation source of the read or write in progress. StartBusy replaces it, and EndBusy
    /// clears it only when it is still the same source.
    /// </summary>
    private CancellationTokenSource busyCancel;

    /// <summary>
    /// Each ScheduleRebuild cancels the previous source and increments rebuildVersion; a result
    /// whose version is no longer current is dropped, even if it finished before it saw the
    /// cancellation.
    /// </summary>
    private CancellationTokenSource rebuildCancel;
    private int rebuildVersion;
    private bool isRebuilding;
    private double previewEndMs;
    private string summary;
    private bool replacesTakes;
    private string notInFiles;
    private string lengthsText;
    private bool showLengthOptions;
    private bool showLengthsFlag;

    /// <summary>The path the imported axes trace together, when they make one.</summary>
    private PreviewPath previewPath;
    /// <summary>
    /// Null until the user picks a camera; the PreviewCamera getter then falls back to the first
    /// entry of PreviewCameras.
    /// </summary>
    private PathCameraChoice previewCamera;

    /// <summary>
    /// The order matters: the first entry, the 3D camera, is the default view.
    /// </summary>
    public IList<PathCameraChoice> PreviewCameras { get; } = new List<PathCameraChoice>
    {
      new PathCameraChoice(PathCamera.ThreeD, Localization.UIStrings.PathCamera3D),
      new PathCameraChoice(PathCamera.Top, Localization.UIStrings.PathCameraTop),
      new PathCameraChoice(PathCamera.Front, Localization.UIStrings.PathCameraFront),
      new PathCameraChoice(PathCamera.Side, Localization.UIStrings.PathCameraSide),
    };

    private IList<PreviewSeries> preview = NoSeries;
    /// <summary>
    /// Read from the settings, so the choice between time and path view carries over to the next
    /// import; ChoosePreview saves it.
    /// </summary>
    private bool previewShowsPath = Properties.Settings.Default.ImportPreviewPath;
    private IList<PointCountRow> pointCounts = new PointCountRow[0];
    private string resamplingText;
    private IList<string> warnings = new string[0];
    private string timingSummary;
    private bool isAdvanced;
    private ImportStep step = ImportStep.File;

    /// <summary>
    /// The order matters here: project, selectedShow, onlyAxis and skip must be set before
    /// BuildAxisChoices, and Files and Columns must exist before UpdateSummary reads them.
    /// </summary>
    public ImportViewModel(IDataService dataService, IDialogService dialogService, IMediaService mediaService, CreateChartManager chartManager, Profile onlyProfile)
    {
      this.dialogService = dialogService;
      this.mediaService = mediaService;
      this.chartManager = chartManager;
      project = dataService.SelectedProject;
      // The profile's own show wins over the app's selected show, and either must belong to the
      // selected project.
      selectedShow = SelectedShowFor(dataService, onlyProfile);
      // With a profile, AxisChoices holds only that axis and Skip.
      onlyAxis = onlyProfile?.Axis;
      skip = new AxisChoice(null, Localization.UIStrings.ImportSkip);
      AxisChoices = BuildAxisChoices();

      // Into the new show is the default, unless this import is fixing one axis of an open show.
      target = onlyProfile != null && selectedShow != null ? ImportTarget.SelectedShow : ImportTarget.NewShow;
      Files = new System.Collections.ObjectModel.ObservableCollection<ImportFileViewModel>();
      Columns = new System.Collections.ObjectModel.ObservableCollection<ImportColumnViewModel>();
      // On by default; tests turn it off so that reads and rebuilds finish synchronously.
      RunInBackground = true;
      // Each command's CanExecute is queried again whenever RaiseCommands runs, which happens when
      // IsBusy, IsRebuilding or Step changes and after each rebuild.
      AddFilesCommand = new RelayCommand(AddFiles, CanEdit);
      PasteCommand = new RelayCommand(Paste, CanEdit);
      RemoveFileCommand = new RelayCommand<ImportFileViewModel>(RemoveFile, CanRemoveFile);
      ImportCommand = new RelayCommand(Import, CanImportNow);
      CancelBusyCommand = new RelayCommand(CancelBusy, IsBusyNow);
      SelectFileCommand = new RelayCommand<ImportFileViewModel>(SelectFile);
      NextCommand = new RelayCommand(Next, CanNext);
      BackCommand = new RelayCommand(Back, CanBack);
      GoToStepCommand = new RelayCommand<StepItem>(GoToStep, CanGoToStep);
      // Read into the field rather than through IsAdvanced, so the setting isn't saved again at
      // startup.
      isAdvanced = Properties.Settings.Default.ImportAdvanced;
      Steps = BuildSteps();
      UpdateSteps();
      // With no files yet, this sets the no-files sentence and leaves ReplacesTakes false.
      UpdateSummary();
    }

    /// <summary>
    /// Raised with true once Import has written the tracks; no other path in this class raises it.
    /// </summary>
    public event EventHandler<bool> CloseRequested;

    /// <summary>
    /// Whether a read or a rebuild gets off the main thread. On in the app; off in tests, which need
    /// the work finished by the time they look.
    /// </summary>
    internal bool RunInBackground { get; set; }

    public RelayCommand AddFilesCommand { get; private set; }

    public RelayCommand PasteCommand { get; private set; }

    public RelayCommand<ImportFileViewModel> RemoveFileCommand { get; private set; }

    public RelayCommand ImportCommand { get; private set; }

    public RelayCommand CancelBusyCommand { get; private set; }

    public RelayCommand<ImportFileViewModel> SelectFileCommand { get; private set; }

    public RelayCommand NextCommand { get; private set; }

    public RelayCommand BackCommand { get; private set; }

    public RelayCommand<StepItem> GoToStepCommand { get; private set; }

    public System.Collections.ObjectModel.ObservableCollection<ImportFileViewModel> Files { get; private set; }

    public System.Collections.ObjectModel.ObservableCollection<ImportColumnViewModel> Columns { get; private set; }

    public IList<AxisChoice> AxisChoices { get; private set; }

    /// <summary>What was imported and where, once the import is done.</summary>
    public string ResultMessage { get; private set; }

    /// <summary>The show that was imported into; null if the import was cancelled.</summary>
    public Show ImportedShow { get; private set; }

    // ---------------------------------------------------------------- preview card

    public PreviewPath PreviewPath
    {
      get { return previewPath; }
      private set
      {
        // Set returns false when the value is unchanged, and then none of the dependent properties
        // is raised.
        if (!Set(ref previewPath, value))
          return;
        // These properties are all computed from previewPath, so they are raised along with it.
        RaisePropertyChanged(nameof(CanShowPath));
        RaisePropertyChanged(nameof(HasPreviewChoice));
        RaisePropertyChanged(nameof(PreviewPathCaption));
        RaisePreviewMode();
      }
    }

    public bool CanShowPath => previewPath != null;

    public bool PreviewTimeChosen
    {
      get { return !previewShowsPath; }
      set { if (value) ChoosePreview(false); }
    }

    public bool PreviewPathChosen
    {
      get { return previewShowsPath; }
      set { if (value) ChoosePreview(true); }
    }

    /// <summary>
    /// Both the choice and a path are needed, so a remembered path choice falls back to the time
    /// view while no path exists.
    /// </summary>
    public bool ShowsPath => previewShowsPath && previewPath != null;

    public bool ShowsTime => !ShowsPath;

    /// <summary>
    /// ShowsPath guarantees previewPath is non-null before Is3D is read.
    /// </summary>
    public bool ShowsPath3D => ShowsPath && previewPath.Is3D;

    public PathCameraChoice PreviewCamera
    {
      // Falls back to the 3D entry while nothing has been chosen.
      get { return previewCamera ?? PreviewCameras[0]; }
      set { Set(ref previewCamera, value); }
    }

    /// <summary>
    /// The import card has no title and no trace view; these members answer IPreviewCardSource with
    /// fixed values.
    /// </summary>
    public string PreviewTitle => null;

    public string PreviewCaption => Localization.UIStrings.ImportPreviewCaption;

    public bool CanShowTrace => false;

    public bool ShowsTrace => false;

    public bool PreviewTraceChosen
    {
      get { return false; }
      // The setter ignores any value, because the trace view can never be chosen.
      set { }
    }

    public ImageSource PreviewTraceImage => null;

    public string PreviewTraceCaption => null;

    /// <summary>
    /// The only choice the card offers is time against path, so it exists only while a path does.
    /// </summary>
    public bool HasPreviewChoice => CanShowPath;

    public string PreviewPathCaption => previewPath != null
      ? string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportPreviewPathCaption, previewPath.Caption)
      : null;

    /// <summary>
    /// Saves the choice right away. Both radio properties are raised because one setter flips both
    /// of them.
    /// </summary>
    private void ChoosePreview(bool path)
    {
      // Setting the current value again is a no-op, so the settings are not rewritten.
      if (previewShowsPath == path)
        return;
      previewShowsPath = path;
      Properties.Settings.Default.ImportPreviewPath = path;
      Properties.Settings.Default.Save();
      RaisePropertyChanged(nameof(PreviewTimeChosen));
      RaisePropertyChanged(nameof(PreviewPathChosen));
      RaisePreviewMode();
    }

    private void RaisePreviewMode()
    {
      RaisePropertyChanged(nameof(ShowsPath));
      RaisePropertyChanged(nameof(ShowsTime));
      RaisePropertyChanged(nameof(ShowsPath3D));
    }

    // ---------------------------------------------------------------- step 1: files

    public bool HasFiles => Files.Count > 0;

    public ImportFileViewModel SelectedFile
    {
      get { return selectedFile; }
      set
      {
        // An unchanged selection doesn't touch the entries or recompute the counts.
        if (!Set(ref selectedFile, value))
          return;
        // Exactly the chosen entry is flagged; setting null unflags every entry.
        foreach (var file in Files)
          file.IsSelected = file == value;
        // The point-count table describes only the selected file, so it follows the selection.
        UpdatePointCounts();
      }
    }

    /// <summary>
    /// Whether every file takes the first file's timing settings.
    /// </summary>
    public bool SameForAll
    {
      get { return sameForAll; }
      set
      {
        // Recorded before the equality check, so even setting the current value counts as a choice
        // that later files follow.
        sameForAllChosen = true;
        if (!Set(ref sameForAll, value))
          return;
        // Turning this on copies the first file's timing into every other file and recomputes
        // their times. Turning it off leaves the copied settings in place.
        if (value && Files.Count > 1)
        {
          var first = Files[0];
          foreach (var file in Files.Skip(1))
          {
            file.CopyTiedFrom(first, TiedField.All);
            file.RecomputeTimes();
          }
          // A copied time column can change which columns hold values, so the rows are rebuilt.
          RebuildColumns();
        }
        // Locks every file but the first while the timing is shared.
        UpdateLocks();
        ScheduleRebuild();
      }
    }

    // ---------------------------------------------------------------- step 4: length

    public LengthOption Length
    {
      get { return length; }
      set
      {
        if (!Set(ref length, value))
          return;
        RaisePropertyChanged(nameof(LengthLeave));
        RaisePropertyChanged(nameof(LengthFillStart));
        RaisePropertyChanged(nameof(LengthFillEnd));
        RaisePropertyChanged(nameof(LengthNote));
        // The length option changes where files are placed and how they are filled, so the tracks
        // are resampled.
        ScheduleRebuild();
      }
    }

    public bool LengthLeave
    {
      get { return length == LengthOption.Leave; }
      // Like the other radio pairs, setting false does nothing; only the button set to true drives
      // Length.
      set { if (value) Length = LengthOption.Leave; }
    }

    public bool LengthFillStart
    {
      get { return length == LengthOption.FillStart; }
      set { if (value) Length = LengthOption.FillStart; }
    }

    public bool LengthFillEnd
    {
      get { return length == LengthOption.FillEnd; }
      set { if (value) Length = LengthOption.FillEnd; }
    }

    public string LengthNote
    {
      get
      {
        // Any option other than the two fills, including Leave, gets the Leave note.
        switch (length)
        {
          case LengthOption.FillStart: return Localization.UIStrings.ImportLengthFillStartNote;
          case LengthOption.FillEnd: return Localization.UIStrings.ImportLengthFillEndNote;
          default: return Localization.UIStrings.ImportLengthLeaveNote;
        }
      }
    }

    /// <summary>Whether the files end at different times, so the length options apply.</summary>
    public bool ShowLengthOptions
    {
      get { return showLengthOptions; }
      private set { Set(ref showLengthOptions, value); }
    }

    /// <summary>Whether there is anything to say about the lengths.</summary>
    public bool ShowLengthsFlag
    {
      get { return showLengthsFlag; }
      private set { Set(ref showLengthsFlag, value); }
    }

    /// <summary>Everything said about lengths, joined into one line; empty when there is nothing.</summary>
    public string LengthsText
    {
      get { return lengthsText; }
      private set { Set(ref lengthsText, value); }
    }

    // ---------------------------------------------------------------- step 2: where it goes

    public ImportTarget Target
    {
      get { return target; }
      set
      {
        // SelectedShow is refused without a show, and the current target stays as it is.
        if (value == ImportTarget.SelectedShow && selectedShow == null)
          return;
        if (!Set(ref target, value))
          return;
        RaisePropertyChanged(nameof(IntoNewShow));
        RaisePropertyChanged(nameof(IntoSelectedShow));
        // The summary, the length notes and the untouched-axes text depend on the target, and
        // Apply refreshes them after the rebuild.
        ScheduleRebuild();
      }
    }

    public bool IntoNewShow
    {
      get { return target == ImportTarget.NewShow; }
      set { if (value) Target = ImportTarget.NewShow; }
    }

    public bool IntoSelectedShow
    {
      get { return target == ImportTarget.SelectedShow; }
      set { if (value) Target = ImportTarget.SelectedShow; }
    }

    public bool HasSelectedShow => selectedShow != null;

    /// <summary>
    /// Names the show when there is one; otherwise it says there is no show to import into.
    /// </summary>
    public string SelectedShowChoice => selectedShow != null
      ? string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportIntoSelectedShow, selectedShow.Name)
      : Localization.UIStrings.ImportIntoSelectedShowNone;

    /// <summary>The one sentence that says what Import will do.</summary>
    public string Summary
    {
      get { return summary; }
      private set { Set(ref summary, value); }
    }

    public bool ReplacesTakes
    {
      get { return replacesTakes; }
      private set { Set(ref replacesTakes, value); }
    }

    /// <summary>
    /// Names the axes no column goes to and what becomes of them; null when there are none.
    /// </summary>
    public string NotInFiles
    {
      get { return notInFiles; }
      private set { Set(ref notInFiles, value); }
    }

    // ---------------------------------------------------------------- preview

    /// <summary>
    /// What the import amounts to, axis by axis. Empty until a file and an axis are in hand.
    /// </summary>
    public IList<PreviewSeries> Preview
    {
      get { return preview; }
      private set { Set(ref preview, value); }
    }

    /// <summary>How long the longest of the previewed tracks is; the x axis runs to it.</summary>
    public double PreviewEndMs
    {
      get { return previewEndMs; }
      private set { Set(ref previewEndMs, value); }
    }

    public IList<PointCountRow> PointCounts
    {
      get { return pointCounts; }
      private set { Set(ref pointCounts, value); }
    }

    // ---------------------------------------------------------------- progress

    /// <summary>True while a file is being read or a show is being written.</summary>
    public bool IsBusy
    {
      get { return isBusy; }
      private set
      {
        if (!Set(ref isBusy, value))
          return;
        // Every command is greyed out or enabled again as reading or writing starts and stops.
        RaiseCommands();
      }
    }

    public double Progress
    {
      get { return progress; }
      private set { Set(ref progress, value); }
    }

    public bool ProgressKnown
    {
      get { return progressKnown; }
      private set { Set(ref progressKnown, value); }
    }

    public string Status
    {
      get { return status; }
      private set { Set(ref status, value); }
    }

    /// <summary>What went wrong; cleared when files are read or pasted again.</summary>
    public string Message
    {
      get { return message; }
      private set
      {
        if (!Set(ref message, value))
          return;
        // HasMessage is derived from message, so it is raised with it.
        RaisePropertyChanged(nameof(HasMessage));
      }
    }

    public bool HasMessage => !string.IsNullOrEmpty(message);

    public bool IsRebuilding
    {
      get { return isRebuilding; }
      private set
      {
        if (!Set(ref isRebuilding, value))
          return;
        // CanImportNow is false while a rebuild runs, so the Import button follows this flag.
        RaiseCommands();
      }
    }

    /// <summary>Called when the window closes; cancels whatever is running.</summary>
    public void Closing()
    {
      // Marks the window closed before cancelling, so an Import waiting on the dispatcher sees the
      // flag when it resumes.
      closed = true;
      busyCancel?.Cancel();
      // A running rebuild throws OperationCanceledException at its next check and shows nothing.
      rebuildCancel?.Cancel();
    }

    private bool CanEdit() => !isBusy;

    private bool IsBusyNow() => isBusy;

    private bool CanRemoveFile(ImportFileViewModel file) => !isBusy && file != null;

    private void AddFiles()
    {
      var folder = Properties.Settings.Default.ImportFolder;
      // A remembered folder that is blank or was deleted falls back to the default profile folder.
      if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        folder = Utilities.GetProfileDefaultFilePath();
      var paths = dialogService.ShowOpenFilesDialog(folder, Localization.UIStrings.ImportFileFilter);
      // A cancelled dialog gives null or no paths, and nothing is read.
      if (paths == null || paths.Length == 0)
        return;
      // Only the folder of the first chosen path is remembered; it reaches disk at the next
      // Settings.Save.
      Properties.Settings.Default.ImportFolder = Path.GetDirectoryName(paths[0]);
      ReadFiles(paths);
    }

    /// <summary>Paths dropped on the window, read just like a file chosen in the dialog.</summary>
    public void AddPaths(IList<string> paths)
    {
      if (paths == null || paths.Count == 0)
        return;
      var folder = Path.GetDirectoryName(paths[0]);
      // GetDirectoryName can give null or empty, for example for a drive root, and then the
      // remembered folder is kept.
      if (!string.IsNullOrEmpty(folder))
        Properties.Settings.Default.ImportFolder = folder;
      ReadFiles(paths);
    }

    /// <summary>
    /// Reads the files on a background thread, one after another, reporting progress as it goes. A file
    /// that fails stops the read, and the ones before it are still listed.
    /// </summary>
    private async void ReadFiles(IList<string> paths)
    {
      // Clears the previous error before the new read starts.
      Message = null;
      var cancel = StartBusy();
      var tables = new List<MotionTable>();
      // Names the file being read, for the error message and the log.
      var current = string.Empty;
      // Stays true until every file has been read. The catch then knows whether the failure came
      // from reading, when the tables read so far are still added, or from AddTables itself, when
      // they aren't added twice.
      var reading = true;

      try
      {
        // Read once, on the UI thread, before any worker starts.
        var fallback = RememberedDelimiter;
        foreach (var path in paths)
        {
          current = Path.GetFileName(path);
          Status = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportReading, current);
          Progress = 0;
          ProgressKnown = true;
          // Progress<double> is created on the UI thread, so its reports come back on that thread
          // and can set Progress safely.
          var reporter = new Progress<double>(value => ReportProgress(value));
          var file = path;

          // Without background work the file is parsed synchronously and no progress is reported.
          var table = RunInBackground
            ? await Task.Run(() => ReadFile(file, fallback, cancel.Token, reporter))
            : ReadFile(file, fallback, cancel.Token, null);

          tables.Add(table);
        }
        reading = false;
        // All tables are added in one call, so the columns and the placement are rebuilt once for
        // the whole batch.
        AddTables(tables);
      }
      catch (OperationCanceledException)
      {
        // A cancelled read adds none of the tables already read.
        Message = Localization.UIStrings.ImportCancelled;
      }
      catch (Exception ex)
      {
        Log.Error("Import: couldn't read " + current, ex);
        Message = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportReadFailed, current, ex.Message);
        // What was read before the failure is still listed.
        if (reading)
          KeepTablesRead(tables);
      }
      finally
      {
        EndBusy(cancel);
      }
    }

    /// <summary>
    /// Lists the tables read before a read failed. A failure here is only logged: nothing above an
    /// async void method would catch it.
    /// </summary>
    private void KeepTablesRead(IList<MotionTable> tables)
    {
      // AddTables rebuilds columns and schedules a rebuild, either of which could throw here.
      try
      {
        AddTables(tables);
      }
      catch (Exception ex)
      {
        Log.Error("Import: couldn't add the files read", ex);
      }
    }

    /// <summary>
    /// Static, so the worker thread touches no view-model state. The format is detected first, with
    /// the remembered delimiter passed as the fallback, and the file is then parsed in that format.
    /// </summary>
    private static MotionTable ReadFile(string path, char fallback, CancellationToken token, IProgress<double> reporter)
    {
      var format = MotionFileParser.DetectFile(path, fallback);
      return MotionFileParser.ParseFile(path, format, token, reporter);
    }

    private void ReportProgress(double value)
    {
      Progress = value;
    }

    private void Paste()
    {
      Message = null;
      string text = null;
      try
      {
        // Non-text clipboard content leaves text null, which PasteText reports as an empty
        // clipboard.
        if (Clipboard.ContainsText())
          text = Clipboard.GetText();
      }
      catch (System.Runtime.InteropServices.ExternalException ex)
      {
        // Another program has the clipboard; asking again a moment later usually works.
        Log.Warn("Import: the clipboard couldn't be read", ex);
        Message = Localization.UIStrings.ImportClipboardBusy;
        return;
      }
      // Parse errors from pasted text aren't caught here, because PasteText runs synchronously on
      // the UI thread.
      PasteText(text);
    }

    /// <summary>
    /// Reads text as if it had been pasted; the format is detected from the text.
    /// </summary>
    internal void PasteText(string text)
    {
      // Null, empty or whitespace-only text only sets the empty-clipboard message.
      if (string.IsNullOrWhiteSpace(text))
      {
        Message = Localization.UIStrings.ImportClipboardEmpty;
        return;
      }
      var format = MotionFileParser.DetectText(text, RememberedDelimiter);
      // The name is made unique among the current entries' names, so repeated pastes can be told
      // apart.
      var name = ImportWriter.Unique("Pasted data", Files.Select(f => f.Name));
      // Parsed synchronously on the UI thread, with no way to cancel.
      var table = MotionFileParser.ParseText(text, name, format, CancellationToken.None);
      var added = AddTables(new[] { table });
      // The text is kept so that Reread can parse it again in another format; removing the entry
      // drops it.
      if (added.Count == 1)
        pastedText[added[0]] = text;
    }

    /// <summary>
    /// Turns tables into entries and sets up the timing.
    /// </summary>
    internal IList<ImportFileViewModel> AddTables(IEnumerable<MotionTable> tables)
    {
      // Each table gets a default timing: column 0 holds the times only when there are at least
      // two columns (TimeColumn -1 means no time column), and the units come from column 0's
      // header, falling back to the remembered units.
      var added = new List<ImportFileViewModel>();
      foreach (var table in tables)
      {
        // The first column is taken as the times when there is more than one column; the units are
        // worked out from its header.
        var timing = new FileTiming
        {
          TimeColumn = table.ColumnCount >= 2 ? 0 : -1,
          Units = ImportTiming.UnitsFromHeader(
            ImportTiming.HeaderCells(table, 0),
            RememberedUnits),
        };
        var file = new ImportFileViewModel(this, table, timing);
        // The import interval starts at the suggestion for the file's own step, or 100 ms when its
        // times can't be read.
        file.SetImportAt(Suggestion(file));
        Files.Add(file);
        added.Add(file);
      }
      // An empty batch changes nothing and schedules no rebuild.
      if (added.Count == 0)
        return added;

      // Until the user chooses, whether all files share the first one's timing follows whether they
      // already do. Once chosen, the new files follow the choice.
      if (!sameForAllChosen)
      {
        // The field is set directly so that sameForAllChosen stays false, and the property is
        // raised by hand. AllAlike looks at every file, the earlier ones included.
        sameForAll = AllAlike();
        RaisePropertyChanged(nameof(SameForAll));
      }
      else if (sameForAll)
      {
        // Only the new entries copy from the leader. When the list was empty before, the first
        // added entry is the leader and is skipped.
        foreach (var file in added.Where(f => f != Files[0]))
        {
          file.CopyTiedFrom(Files[0], TiedField.All);
          file.RecomputeTimes();
        }
      }
      UpdateLocks();

      // An existing selection is kept; otherwise the first added entry is selected, which also
      // fills the point-count table.
      if (SelectedFile == null || !Files.Contains(SelectedFile))
        SelectedFile = added[0];
      RaisePropertyChanged(nameof(HasFiles));
      // The rows must be rebuilt before ScheduleRebuild copies Columns into its plans.
      RebuildColumns();
      ScheduleRebuild();
      return added;
    }

    private void RemoveFile(ImportFileViewModel file)
    {
      if (file == null || !Files.Remove(file))
        return;
      // Drops the stored text of a pasted entry along with it.
      pastedText.Remove(file);
      if (SelectedFile == file)
        SelectedFile = Files.FirstOrDefault();
      UpdateLocks();
      RaisePropertyChanged(nameof(HasFiles));
      RebuildColumns();
      ScheduleRebuild();
    }

    /// <summary>Reads a file or pasted text again in the given format and puts it back in the same place; the columns are re-matched.</summary>
    internal async void Reread(ImportFileViewModel file, MotionFormat format)
    {
      Message = null;
      string pasted;
      // pasted stays null for an entry read from disk, and the file is read again from its path.
      pastedText.TryGetValue(file, out pasted);
      var path = file.Table.Path;
      var name = file.Table.Name;
      var cancel = StartBusy();
      try
      {
        Status = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportReading, name);
        // Parsing text reports no progress, so the bar shows as indeterminate for pasted entries.
        ProgressKnown = pasted == null;
        Progress = 0;

        MotionTable table;
        if (pasted != null)
        {
          // Pasted text is parsed on the UI thread but still honours the cancel token.
          table = MotionFileParser.ParseText(pasted, name, format, cancel.Token);
        }
        else
        {
          var reporter = new Progress<double>(value => ReportProgress(value));
          table = RunInBackground
            ? await Task.Run(() => MotionFileParser.ParseFile(path, format, cancel.Token, reporter))
            : MotionFileParser.ParseFile(path, format, cancel.Token, null);
        }
        // The entry was removed during the read, so the new table is dropped; finally still ends
        // the busy state.
        if (!Files.Contains(file))
          return;

        file.SetTable(table);
        // A new table can have a different step, so the suggested interval is worked out again.
        file.SetImportAt(Suggestion(file));
        // A re-read leader pushes its timing to all the others; any other entry takes the leader's
        // timing again while timing is shared.
        if (sameForAll && file == Files[0])
          CopyLeader(TiedField.All);
        else if (sameForAll && Files.Count > 1)
        {
          file.CopyTiedFrom(Files[0], TiedField.All);
          file.RecomputeTimes();
        }
        RebuildColumns();
        ScheduleRebuild();
      }
      catch (OperationCanceledException)
      {
        Message = Localization.UIStrings.ImportCancelled;
      }
      catch (Exception ex)
      {
        Log.Error("Import: couldn't read " + name + " again", ex);
        Message = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportReadFailed, name, ex.Message);
      }
      finally
      {
        // Runs on success, failure and cancellation alike.
        EndBusy(cancel);
        // A file that couldn't be read again shows the table it still has.
        file.SetTable(file.Table);
      }
    }

    /// <summary>
    /// Recomputes a file's times after its timing changed and passes the change on to the files that copy this one.
    /// </summary>
    internal void FileTimingChanged(ImportFileViewModel file, TiedField field)
    {
      // Only a real time column brings units from its header; choosing no time column keeps the
      // current units.
      if (field == TiedField.TimeColumn && file.HasTimeColumn)
      {
        // A new time column brings its units from its header.
        file.UnitsFromHeader();
      }
      file.RecomputeTimes();
      // Only a new time column or new units change the file's step, so only those reset the
      // suggested interval.
      if (field == TiedField.TimeColumn || field == TiedField.Units)
        file.SetImportAt(Suggestion(file));
      // A new time column or units bring the leader new units and a new interval too: the tied files take all of them.
      if (sameForAll && Files.Count > 1 && file == Files[0] && field != TiedField.None)
        CopyLeader(field == TiedField.TimeColumn || field == TiedField.Units ? TiedField.All : field);
      // Choosing another time column changes which columns hold values, so the rows are rebuilt.
      if (field == TiedField.TimeColumn)
        RebuildColumns();
      // The point counts are shown for the selected file only.
      if (file == SelectedFile)
        UpdatePointCounts();
      ScheduleRebuild();
    }

    private void CopyLeader(TiedField field)
    {
      // Copies the given field from Files[0] to every other file and recomputes each file's times.
      var leader = Files[0];
      foreach (var file in Files.Skip(1))
      {
        file.CopyTiedFrom(leader, field);
        file.RecomputeTimes();
      }
    }

    /// <summary>
    /// The import interval suggested for the file's own step; 100 ms when its times can't be read.
    /// </summary>
    private static int Suggestion(ImportFileViewModel file)
    {
      // Null or invalid times give 100 ms; otherwise ImportTiming picks an interval from the
      // file's step in milliseconds.
      if (file.Times == null || !file.Times.IsValid)
        return 100;
      return ImportTiming.SuggestImportAt(file.Times.StepMs);
    }

    /// <summary>
    /// Whether every file has the first file's time column, units, frame rate and import interval.
    /// </summary>
    private bool AllAlike()
    {
      // Zero or one file is trivially alike.
      if (Files.Count < 2)
        return true;
      var first = Files[0];
      // The first file is compared with itself too, which is harmless. All four settings must
      // match for the files to count as alike.
      return Files.All(f =>
        f.Timing.TimeColumn == first.Timing.TimeColumn
        && f.Timing.Units == first.Timing.Units
        && f.Timing.FrameRate.Equals(first.Timing.FrameRate)
        && f.ImportAtMs == first.ImportAtMs);
    }

    private void UpdateLocks()
    {
      // The leader stays editable, and the others are locked only while timing is shared.
      for (int i = 0; i < Files.Count; i++)
        Files[i].IsLocked = sameForAll && i > 0;
    }

    // ---------------------------------------------------------------- columns

    private IList<AxisChoice> BuildAxisChoices()
    {
      // An axis alone gets only its own file: importing there is fixing this axis, not importing a show.
      var axes = onlyAxis != null ? new List<Axis> { onlyAxis } : project.Axes.ToList();
      var list = new List<AxisChoice>();
      foreach (var axis in axes)
        list.Add(new AxisChoice(axis, axis.Name));
      // Skip always comes last, after the axes.
      list.Add(skip);
      return list;
    }

    /// <summary>
    /// Turns the imported columns into rows, keeping what the user has already chosen for a column that's
    /// still there, and sorting the rest with <see cref="ColumnMatcher"/>.
    /// </summary>
    internal void RebuildColumns()
    {
      // Old rows by key, so a column still present after a re-read keeps its choice.
      var previous = Columns.ToDictionary(c => c.Key);
      var columns = new List<ImportColumnViewModel>();
      // Rows follow file order, then each file's value columns. ScheduleRebuild and Apply rely on
      // this order staying fixed between one snapshot and its result.
      foreach (var file in Files)
        foreach (var column in file.ValueColumns)
          columns.Add(new ImportColumnViewModel(this, file, column));

      // Whatever the user has decided stays decided, and its axis is taken out of what the rest are
      // matched against.
      var taken = new HashSet<AxisChoice>();
      var unsorted = new List<ImportColumnViewModel>();
      foreach (var column in columns)
      {
        ImportColumnViewModel old;
        previous.TryGetValue(column.Key, out old);
        // A Skip the user chose wins over everything else, including an earlier axis choice.
        if (skippedByUser.Contains(column.Key))
        {
          column.SetMatch(skip, MatchKind.Skip);
        }
        else if (old != null && old.Match == MatchKind.Chosen && old.IsMapped && !taken.Contains(old.Axis))
        {
          // Only a user-chosen, still-mapped axis that no earlier column holds is kept. When two
          // old rows chose the same axis, the first keeps it and the second is matched again.
          column.SetMatch(old.Axis, MatchKind.Chosen);
          taken.Add(old.Axis);
        }
        else
        {
          unsorted.Add(column);
        }
      }

      // The axes left for matching leave out Skip and every axis already kept.
      var rest = AxisChoices.Where(a => !a.IsSkip && !taken.Contains(a)).ToList();
      // One result per unsorted column: Key is an index into rest, or negative for no match, and
      // Value is the kind of match.
      var matches = ColumnMatcher.Match(unsorted.Select(c => c.Name).ToList(), rest.Select(a => a.Name).ToList());
      for (int i = 0; i < unsorted.Count; i++)
      {
        var match = matches[i];
        // No match gives Skip with MatchKind.Skip; it doesn't go into skippedByUser, so a later
        // rebuild may still match that column.
        unsorted[i].SetMatch(match.Key >= 0 ? rest[match.Key] : skip,
          match.Key >= 0 ? match.Value : MatchKind.Skip);
      }

      // The rows are replaced with new objects, not updated in place.
      Columns.Clear();
      foreach (var column in columns)
      {
        // Each row's range text is refreshed before it is shown.
        column.UpdateRangeText();
        Columns.Add(column);
      }
    }

    /// <summary>Called by a column's row; note what the user did so re-reading the files doesn't undo it.</summary>
    internal void ColumnMappingChanged(ImportColumnViewModel changed)
    {
      // Choosing an axis removes the column from the user's Skips.
      if (changed.IsMapped)
      {
        // Choosing an axis undoes a Skip, and any other column on that axis is skipped, so no axis
        // gets two columns.
        skippedByUser.Remove(changed.Key);
        // The other rows are skipped in place and recorded, so the next RebuildColumns keeps them
        // skipped instead of matching them back.
        foreach (var other in Columns.Where(c => c != changed && c.Axis == changed.Axis).ToList())
        {
          other.SetMatch(skip, MatchKind.Skip);
          skippedByUser.Add(other.Key);
        }
      }
      else
      {
        // A user's Skip is remembered by column key across rebuilds and re-reads.
        skippedByUser.Add(changed.Key);
      }
      // The rows are adjusted in place, and only the resampling runs again.
      ScheduleRebuild();
    }

    // ---------------------------------------------------------------- placement

    internal async void ScheduleRebuild()
    {
      // For example, two quick edits start version 1 and then version 2. Version 1 is cancelled,
      // and even if its Compute already finished, the version check below drops it.
      rebuildCancel?.Cancel();
      var cancel = new CancellationTokenSource();
      rebuildCancel = cancel;
      var version = ++rebuildVersion;
      IsRebuilding = true;

      // The files and columns are copied on the UI thread, so the worker reads no live collection
      // or row.
      var files = Files.ToList();
      var columns = Columns.ToList();
      var filePlans = files.Select(f => new FilePlan
      {
        Times = f.Times,
        Table = f.Table,
        StartsAtMs = f.StartsAtMs,
        StartsChosen = f.StartsAtChosen,
        HasTimeColumn = f.HasTimeColumn,
        ImportAtMs = f.ImportAtMs,
      }).ToList();
      var columnPlans = new List<ColumnPlan>();
      foreach (var column in columns)
      {
        // Unmapped rows get no plan, so columnPlans is indexed by mapped rows only; Apply counts
        // them in the same order.
        if (!column.IsMapped)
          continue;
        var fileIndex = files.IndexOf(column.File);
        // Marks the file as holding at least one mapped column, which decides whether Compute
        // places it.
        filePlans[fileIndex].Mapped = true;
        columnPlans.Add(new ColumnPlan
        {
          File = fileIndex,
          Column = column.Column,
          Limit = ImportChecks.SpeedLimit(column.Axis.Axis.AxisProperties.PositionMultiple),
        });
      }
      // Copied, so a change on the UI thread can't reach a Compute already running.
      var option = length;

      try
      {
        var outcome = RunInBackground
          ? await Task.Run(() => Compute(filePlans, columnPlans, option, cancel.Token))
          : Compute(filePlans, columnPlans, option, cancel.Token);

        // A newer rebuild was scheduled meanwhile, so this result is stale and isn't shown.
        if (version != rebuildVersion)
          return;
        Apply(files, columns, outcome, columnPlans);
      }
      catch (OperationCanceledException)
      {
        // Superseded by a later change; nothing to show.
      }
      catch (Exception ex)
      {
        Log.Error("Import: resampling failed", ex);
        Message = ex.Message;
        // Only the newest rebuild marks the rows as failed. Every mapped row loses its track, so
        // CanImportNow turns false.
        if (version == rebuildVersion)
        {
          foreach (var column in Columns.Where(c => c.IsMapped))
          {
            column.Track = null;
            column.SetCheck(CheckKind.Error, ex.Message);
          }
          RaiseCommands();
        }
      }
      finally
      {
        // An older rebuild finishing mustn't clear the flag while a newer one still runs.
        if (version == rebuildVersion)
          IsRebuilding = false;
        cancel.Dispose();
        // The field is cleared only if no newer rebuild has replaced it.
        if (rebuildCancel == cancel)
          rebuildCancel = null;
      }
    }

    /// <summary>Everything the placement works out, as plain numbers, so it can run on any thread.</summary>
    private sealed class FilePlan
    {
      public FileTimes Times;
      public MotionTable Table;
      public double StartsAtMs;
      public bool StartsChosen;
      public bool HasTimeColumn;
      public int ImportAtMs;
      /// <summary>
      /// Set while the column plans are built; a file with no mapped column keeps its raw placement
      /// and is left out of ImportTiming.Place.
      /// </summary>
      public bool Mapped;
    }

    private sealed class ColumnPlan
    {
      /// <summary>
      /// An index into the file plans, which share their order with the snapshot of Files.
      /// </summary>
      public int File;
      public int Column;
      /// <summary>
      /// Null when no limit was worked out for the axis.
      /// </summary>
      public double? Limit;
    }

    private sealed class Outcome
    {
      /// <summary>
      /// Each file's default start, in file order.
      /// </summary>
      public double[] DefaultStarts;
      /// <summary>
      /// Placement after the length option, for files that are mapped and have valid times; every
      /// other file keeps its raw span.
      /// </summary>
      public Placement[] Placements;
      /// <summary>
      /// Each file's raw span, its start plus its own duration, before any filling.
      /// </summary>
      public Placement[] Unfilled;
      /// <summary>
      /// Values and TooFast are per column plan, and a column whose file has invalid times keeps
      /// null values.
      /// </summary>
      public double[][] Values;
      public double?[] TooFast;
    }

    private static Outcome Compute(IList<FilePlan> files, IList<ColumnPlan> columns, LengthOption option, CancellationToken token)
    {
      var outcome = new Outcome();
      // Default starts are worked out over all files, with a flag for each that is mapped and has
      // a time column.
      outcome.DefaultStarts = ImportTiming.DefaultStarts(
        files.Select(f => f.Times).ToList(),
        files.Select(f => f.Mapped && f.HasTimeColumn).ToList());

      // A start the user chose wins over the default.
      var starts = files.Select((f, i) => f.StartsChosen ? f.StartsAtMs : outcome.DefaultStarts[i]).ToArray();
      var valid = Enumerable.Range(0, files.Count).Where(i => files[i].Mapped && files[i].Times.IsValid).ToList();
      outcome.Placements = new Placement[files.Count];
      outcome.Unfilled = new Placement[files.Count];
      // Each file first spans its start plus its duration; for example, start 2000 and duration
      // 8000 give 2000 to 10000. Unfilled keeps this span for good.
      for (int i = 0; i < files.Count; i++)
      {
        outcome.Placements[i] = new Placement(starts[i], starts[i] + files[i].Times.DurationMs);
        outcome.Unfilled[i] = outcome.Placements[i];
      }

      // Only the valid files are placed together under the length option, and the results go back
      // to their file indexes.
      var placements = ImportTiming.Place(
        valid.Select(i => starts[i]).ToList(),
        valid.Select(i => files[i].Times.DurationMs).ToList(),
        option);
      for (int i = 0; i < valid.Count; i++)
        outcome.Placements[valid[i]] = placements[i];

      outcome.Values = new double[columns.Count][];
      outcome.TooFast = new double?[columns.Count];
      for (int i = 0; i < columns.Count; i++)
      {
        // Checked once per column, so a superseded rebuild stops between columns as well as inside
        // Resample.
        token.ThrowIfCancellationRequested();
        var column = columns[i];
        var file = files[column.File];
        // Skipped columns keep null values, which Apply turns into a null track and Check into a
        // no-values error.
        if (!file.Times.IsValid)
          continue;
        var values = ImportTiming.Resample(file.Times.TimesMs, file.Table.Columns[column.Column],
          outcome.Placements[column.File], file.ImportAtMs, token);
        outcome.Values[i] = values;
        outcome.TooFast[i] = ImportChecks.TooFastAtMs(values, file.ImportAtMs, column.Limit);
      }
      return outcome;
    }

    private void Apply(IList<ImportFileViewModel> files, IList<ImportColumnViewModel> columns, Outcome outcome, IList<ColumnPlan> plans)
    {
      // Every file learns its default start, even a file with no mapped column.
      for (int i = 0; i < files.Count; i++)
        files[i].SetDefaultStart(outcome.DefaultStarts[i]);

      // Only files that have a mapped column and valid times count toward the length comparison.
      var mappedFiles = Enumerable.Range(0, files.Count)
        .Where(i => columns.Any(c => c.IsMapped && c.File == files[i]) && files[i].Times.IsValid)
        .ToList();
      var ends = mappedFiles.Select(i => outcome.Unfilled[i].EndMs).ToList();
      var starts = mappedFiles.Select(i => files[i].ImportAtMs).ToList();
      var differ = ImportChecks.EndAtDifferentTimes(ends, starts);
      // With no such file the longest end is 0.
      var longest = ends.Count > 0 ? ends.Max() : 0;

      for (int i = 0; i < files.Count; i++)
      {
        // Flagged when lengths are left as they are and the file ends more than a step before the longest.
        var filled = differ && length == LengthOption.Leave && mappedFiles.Contains(i)
                     && longest - outcome.Unfilled[i].EndMs > files[i].ImportAtMs;
        // For example, with the longest file ending at 12000 ms and an interval of 100 ms, a file
        // ending at 11950 isn't flagged but one ending at 11800 is.
        files[i].SetPlacement(outcome.Placements[i], filled);
      }

      var previewSeries = new List<PreviewSeries>();
      // Counts the mapped rows in the same order ScheduleRebuild built columnPlans, so run indexes
      // Values and TooFast.
      var ranIndex = 0;
      for (int i = 0; i < columns.Count; i++)
      {
        var column = columns[i];
        if (!column.IsMapped)
        {
          // An unmapped row loses its track and its too-fast point, and shows no check.
          column.Track = null;
          column.TooFastAtMs = null;
          column.SetCheck(CheckKind.None, string.Empty);
          continue;
        }

        var run = ranIndex++;
        var file = column.File;
        var values = outcome.Values[run];
        // A null result, from invalid times, gives no track; the track itself is placed at the
        // file's filled placement.
        column.Track = values == null ? null : new ImportedTrack(file.ImportAtMs, values, outcome.Placements[files.IndexOf(file)]);
        column.TooFastAtMs = outcome.TooFast[run];
        // Check reads the track and the too-fast point just set above.
        Check(column, differ, longest, outcome.Unfilled[files.IndexOf(file)]);

        if (column.Track != null)
        {
          // The series ends where the track is placed when the start is filled, else where the file ends.
          var unfilled = outcome.Unfilled[files.IndexOf(file)];
          var placedEnd = length == LengthOption.FillStart ? column.Track.Placement.EndMs : unfilled.EndMs;
          previewSeries.Add(new PreviewSeries(column.Axis.Name, column.Axis.Axis.Color, values,
            file.ImportAtMs, placedEnd, column.TooFastAtMs));
        }
      }
      Preview = previewSeries;
      // The preview's x axis runs to the latest series end, or 0 when there is no series.
      PreviewEndMs = previewSeries.Count > 0 ? previewSeries.Max(s => s.EndMs) : 0;
      // The path is built from the axes that have a track, together with the project's axis
      // groups.
      PreviewPath = ImportPathPreview.For(
        columns.Where(c => c.IsMapped && c.Track != null)
          .Select(c => new KeyValuePair<Axis, ImportedTrack>(c.Axis.Axis, c.Track))
          .ToList(),
        project.AxisGroups);

      // These updates read the tracks and checks set above. RaiseCommands comes last, so Import
      // and Next reflect the fresh checks.
      UpdateLengths(differ, mappedFiles, files, outcome, columns);
      UpdateReview(mappedFiles, files, columns);
      UpdateNotInFiles();
      UpdateSummary();
      UpdatePointCounts();
      RaiseCommands();
    }

    private void Check(ImportColumnViewModel column, bool differ, double longestMs, Placement unfilled)
    {
      var file = column.File;
      // The checks run in order: a time problem, bad cells, no values, then warnings; the first
      // error found ends the check.
      if (file.HasTimeProblem)
      {
        column.SetCheck(CheckKind.Error, Localization.UIStrings.ImportCheckTimeError);
        return;
      }

      // A count of cells that are missing or not numbers in this column; only the first is
      // described.
      var badCount = file.Table.ErrorCounts[column.Column];
      if (badCount > 0)
      {
        var error = file.Table.FirstErrors[column.Column];
        var message = string.Format(CultureInfo.CurrentCulture,
          error.Kind == ImportErrorKind.Missing ? Localization.UIStrings.ImportCheckMissing : Localization.UIStrings.ImportCheckNotANumber,
          error.Row);
        // For example, four bad cells give the first one's row plus a note of three more.
        if (badCount > 1)
          message += string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckMore, badCount - 1);
        column.SetCheck(CheckKind.Error, message);
        return;
      }

      if (column.Track == null)
      {
        column.SetCheck(CheckKind.Error, Localization.UIStrings.ImportCheckNoValues);
        return;
      }

      var notes = new List<string>();
      // A too-fast point, more points than the motor holds, and a length that differs from the
      // longest can each add a note.
      if (column.TooFastAtMs != null)
        notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckTooFast, Seconds(column.TooFastAtMs.Value)));
      if (TooLongForMotor(column))
      {
        notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckTooLong,
          MotorHolds(column), column.Track.IntervalMs));
      }
      // The same gap test as in Apply: more than one interval short of the longest file.
      if (differ && longestMs - unfilled.EndMs > file.ImportAtMs)
      {
        switch (length)
        {
          case LengthOption.FillStart:
            notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckStartFilled, Seconds(column.Track.Placement.EndMs)));
            break;
          case LengthOption.FillEnd:
            notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckEndFilled, Seconds(column.Track.Placement.EndMs)));
            break;
          default:
            notes.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportCheckEndsAt, Seconds(unfilled.EndMs)));
            break;
        }
      }
      // Any note makes the row a warning, with the notes joined by "; ".
      if (notes.Count > 0)
        column.SetCheck(CheckKind.Warning, string.Join("; ", notes));
      else
        column.SetCheck(CheckKind.Ok, Localization.UIStrings.ImportCheckOk);
    }

    /// <summary>
    /// Says what there is to say about the lengths of the files, the show's video and the axes left
    /// untouched, and whether the length options are shown.
    /// </summary>
    private void UpdateLengths(bool differ, IList<int> mappedFiles, IList<ImportFileViewModel> files, Outcome outcome, IList<ImportColumnViewModel> columns)
    {
      var lines = new List<string>();
      var longest = 0d;
      if (differ)
      {
        // Columns are grouped by where their file ends, to the nearest 100 ms.
        var groups = columns.Where(c => c.IsMapped && c.Track != null)
          .GroupBy(c => System.Math.Round(outcome.Unfilled[files.IndexOf(c.File)].EndMs / 100d))
          .OrderBy(g => g.Key)
          .Select(g => string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportLengthsGroup,
            JoinNames(g.Select(c => c.Axis.Name).ToList()), Seconds(g.Key * 100d)))
          .ToList();
        lines.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportLengthsDiffer, string.Join("; ", groups)));
      }

      // Unlike Apply, the longest end here comes from the filled placements.
      if (mappedFiles.Count > 0)
        longest = mappedFiles.Max(i => outcome.Placements[i].EndMs);

      // The show's video is mentioned when the lengths differ or it is more than a second off.
      if (target == ImportTarget.SelectedShow && selectedShow != null && mappedFiles.Count > 0)
      {
        // The video is mentioned only when the show has media and its duration is known; for
        // example, a 61000 ms video against a 59500 ms import is 1500 ms off and gets mentioned.
        if (!string.IsNullOrEmpty(selectedShow.MediaLocation) && mediaService != null && mediaService.Duration.HasValue
            && (differ || System.Math.Abs(mediaService.Duration.Value.TotalMilliseconds - longest) > 1000))
        {
          lines.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportLengthsVideo,
            Seconds(mediaService.Duration.Value.TotalMilliseconds)));
        }

        // An axis the import doesn't touch may still end somewhere else.
        var mapped = new HashSet<Guid>(columns.Where(c => c.IsMapped).Select(c => c.Axis.Axis.Id));
        // The first profile the import leaves untouched, with more than one sample, whose end
        // (MaxX times 1000) differs from the import's end by more than its Interval.
        var other = selectedShow.Profiles.FirstOrDefault(p => !mapped.Contains(p.AxisId)
          && p.RecordedSample.Count > 1
          && System.Math.Abs(p.RecordedSample.MaxX * 1000 - longest) > p.RecordedSample.Interval);
        if (other != null)
        {
          lines.Add(string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportLengthsStillDiffer,
            other.Name, Seconds(other.RecordedSample.MaxX * 1000), selectedShow.Name));
        }
      }

      // The length options appear only when the files end at different times.
      ShowLengthOptions = differ;
      ShowLengthsFlag = lines.Count > 0;
      LengthsText = string.Join(" ", lines);
    }

    private void UpdateNotInFiles()
    {
      // An axis alone has one home, so there is no "keeps its data" group to report.
      if (onlyAxis != null || Files.Count == 0)
      {
        NotInFiles = null;
        return;
      }
      // Axes that some mapped row goes to; any other axis in AxisChoices is reported as left out.
      var mapped = new HashSet<AxisChoice>(Columns.Where(c => c.IsMapped).Select(c => c.Axis));
      var left = AxisChoices.Where(a => !a.IsSkip && !mapped.Contains(a)).Select(a => a.Name).ToList();
      if (left.Count == 0)
      {
        NotInFiles = null;
        return;
      }
      // A new show leaves those axes empty, while the selected show keeps their data; the wording
      // also depends on whether there is one axis or several.
      var keep = target == ImportTarget.NewShow
        ? (left.Count == 1 ? Localization.UIStrings.ImportNotInFilesEmpty : Localization.UIStrings.ImportNotInFilesEmptyMany)
        : (left.Count == 1 ? Localization.UIStrings.ImportNotInFilesKeeps : Localization.UIStrings.ImportNotInFilesKeepsMany);
      NotInFiles = string.Format(CultureInfo.CurrentCulture, keep, JoinNames(left));
    }

    private void UpdateSummary()
    {
      var axes = Columns.Where(c => c.IsMapped).Select(c => c.Axis.Name).ToList();
      if (Files.Count == 0)
        Summary = Localization.UIStrings.ImportSummaryNoFiles;
      else if (axes.Count == 0)
        Summary = Localization.UIStrings.ImportSummaryNoAxis;
      else if (target == ImportTarget.NewShow)
      {
        // The same name WriteTracks will give the show, worked out from the file names and the
        // project's show names.
        var name = ImportWriter.ShowName(Files.Select(f => f.Name).ToList(), project.Shows.Select(s => s.Name));
        Summary = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportSummaryNewShow, name, JoinNames(axes));
      }
      else
      {
        // The Target setter refuses SelectedShow without a show, so selectedShow isn't null here.
        Summary = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportSummarySelectedShow, selectedShow.Name, JoinNames(axes));
      }
      // Only an import into the selected show can replace takes.
      ReplacesTakes = Files.Count > 0 && target == ImportTarget.SelectedShow
        && ImportWriter.ReplacesTakes(selectedShow, Columns.Where(c => c.IsMapped).Select(c => c.Axis.Axis.Id));
    }

    private void UpdatePointCounts()
    {
      var file = selectedFile;
      // Without usable times the table is emptied, and the file's problem message is shown
      // instead, or nothing when no file is selected.
      if (file == null || file.Times == null || !file.Times.IsValid)
      {
        PointCounts = new PointCountRow[0];
        ResamplingText = file?.ProblemMessage;
        return;
      }
      // The suggested interval is added to the standard list if it isn't there, then the list is
      // sorted and the suggestion flagged.
      var suggestion = ImportTiming.SuggestImportAt(file.Times.StepMs);
      var intervals = ImportTiming.Suggestions.ToList();
      if (!intervals.Contains(suggestion))
        intervals.Add(suggestion);
      PointCounts = intervals
        .OrderBy(i => i)
        .Select(i => new PointCountRow(i,
          ImportTiming.PointCount(file.Times.DurationMs, i).ToString("N0", CultureInfo.CurrentCulture),
          i == suggestion))
        .ToList();

      ResamplingFileLabel = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportResamplingInFile, file.Every);
      ResamplingImportLabel = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportResamplingImported, file.ImportAtMs);
      // The file step and the import interval count as equal within 0.001 ms, and then the text
      // says the points are kept; otherwise it describes the resampling.
      ResamplingText = System.Math.Abs(file.Times.StepMs - file.ImportAtMs) < 0.001
        ? string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportResamplingKept, file.Every)
        : string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportResamplingNew, file.Every, file.ImportAtMs, file.EndsAt);
    }

    public string ResamplingFileLabel
    {
      get { return resamplingFileLabel; }
      private set { Set(ref resamplingFileLabel, value); }
    }

    public string ResamplingImportLabel
    {
      get { return resamplingImportLabel; }
      private set { Set(ref resamplingImportLabel, value); }
    }

    private string resamplingFileLabel;
    private string resamplingImportLabel;

    public string ResamplingText
    {
      get { return resamplingText; }
      private set { Set(ref resamplingText, value); }
    }

    // ---------------------------------------------------------------- wizard

    /// <summary>Whether the whole dialog shows at once instead of the wizard.</summary>
    public bool IsAdvanced
    {
      get { return isAdvanced; }
      set
      {
        if (!Set(ref isAdvanced, value))
          return;
        // Saved at once, so the next import opens in the same mode.
        Properties.Settings.Default.ImportAdvanced = value;
        Properties.Settings.Default.Save();
        // Going back to the wizard starts again at the first step.
        if (!value)
          Step = ImportStep.File;
        RaisePropertyChanged(nameof(IsWizard));
        RaisePropertyChanged(nameof(ShowsNext));
        RaisePropertyChanged(nameof(ShowsImport));
      }
    }

    public bool IsWizard => !isAdvanced;

    public IList<StepItem> Steps { get; private set; }

    public ImportStep Step
    {
      get { return step; }
      set
      {
        if (!Set(ref step, value))
          return;
        // Marks the current and finished steps before the dependent properties are raised.
        UpdateSteps();
        RaisePropertyChanged(nameof(StepIndex));
        RaisePropertyChanged(nameof(StepText));
        RaisePropertyChanged(nameof(IsReviewStep));
        RaisePropertyChanged(nameof(ShowsNext));
        RaisePropertyChanged(nameof(ShowsImport));
        RaiseCommands();
      }
    }

    /// <summary>
    /// Step numbers come from the enum values; Next and Back move by one value, and StepText adds
    /// one for display.
    /// </summary>
    public int StepIndex => (int)step;

    public bool IsReviewStep => step == ImportStep.Review;

    public bool ShowsNext => !isAdvanced && step != ImportStep.Review;

    public bool ShowsImport => isAdvanced || step == ImportStep.Review;

    public string StepText => string.Format(CultureInfo.CurrentCulture,
      Localization.UIStrings.ImportStepOf, StepIndex + 1, Steps.Count);

    public bool CanNextStep => CanNext();

    private IList<StepItem> BuildSteps()
    {
      return new List<StepItem>
      {
        new StepItem(ImportStep.File, Localization.UIStrings.ImportStepFile),
        new StepItem(ImportStep.Time, Localization.UIStrings.ImportStepTime),
        new StepItem(ImportStep.Axes, Localization.UIStrings.ImportStepAxes),
        new StepItem(ImportStep.Review, Localization.UIStrings.ImportStepReview),
      };
    }

    private void UpdateSteps()
    {
      foreach (var item in Steps)
      {
        item.IsCurrent = item.Step == step;
        // Every step before the current one counts as done.
        item.IsDone = (int)item.Step < (int)step;
      }
    }

    /// <summary>What has to be true before the next step can be reached.</summary>
    private bool StepReady(ImportStep at)
    {
      switch (at)
      {
        case ImportStep.File:
          return Files.Count > 0;
        case ImportStep.Time:
          // Only files with a mapped column must have clean times; an unused file with a time
          // problem doesn't block the next step.
          return Files.Count > 0 && Files.Where(f => Columns.Any(c => c.IsMapped && c.File == f)).All(f => !f.HasTimeProblem);
        case ImportStep.Axes:
          var picked = Columns.Where(c => c.IsMapped).ToList();
          // At least one mapped column is needed, and none may carry an error.
          return picked.Count > 0 && picked.All(c => c.CheckKind != CheckKind.Error);
        default:
          // The review step is ready exactly when Import can run.
          return CanImportNow();
      }
    }

    /// <summary>
    /// The review step has no next step.
    /// </summary>
    private bool CanNext() => !isBusy && step != ImportStep.Review && StepReady(step);

    private void Next()
    {
      if (CanNext())
        Step = (ImportStep)((int)step + 1);
    }

    private bool CanBack() => !isBusy && step != ImportStep.File;

    private void Back()
    {
      if (CanBack())
        Step = (ImportStep)((int)step - 1);
    }

    /// <summary>
    /// Only earlier steps can be jumped to, never ahead.
    /// </summary>
    private bool CanGoToStep(StepItem item) => !isBusy && item != null && (int)item.Step < (int)step;

    private void GoToStep(StepItem item)
    {
      if (CanGoToStep(item))
        Step = item.Step;
    }

    /// <summary>Choosing a file is how the time step gets pointed at a different file.</summary>
    private void SelectFile(ImportFileViewModel file)
    {
      if (file != null)
        SelectedFile = file;
    }

    // ---------------------------------------------------------------- review

    public string TimingSummary
    {
      get { return timingSummary; }
      private set { Set(ref timingSummary, value); }
    }

    public IList<string> Warnings
    {
      get { return warnings; }
      private set
      {
        if (!Set(ref warnings, value))
          return;
        RaisePropertyChanged(nameof(HasWarnings));
      }
    }

    public bool HasWarnings => warnings.Count > 0;

    private void UpdateReview(IList<int> mappedFiles, IList<ImportFileViewModel> files, IList<ImportColumnViewModel> columns)
    {
      // Distinct intervals of the mapped files in ascending order; one value gives the same-timing
      // sentence, and several are listed through JoinNames.
      var starts = mappedFiles.Select(i => files[i].ImportAtMs).Distinct().OrderBy(i => i).ToList();
      TimingSummary = starts.Count == 0
        ? string.Empty
        : starts.Count == 1
          ? string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportTimingSame, starts[0])
          : string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportTimingMixed, JoinNames(starts.Select(i => i + " ms").ToList()));

      // One warning per mapped column that moves too fast, then one per column longer than its motor holds.
      Warnings = columns
        .Where(c => c.IsMapped && c.TooFastAtMs != null)
        .Select(c => string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportWarningTooFast, c.Axis.Name, Seconds(c.TooFastAtMs.Value)))
        .Concat(columns
          .Where(c => c.IsMapped && TooLongForMotor(c))
          .Select(c => string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportWarningTooLong,
            c.Axis.Name, MotorMemory.Minutes(c.Track.Values.Length, c.Track.IntervalMs).ToString("0.0", CultureInfo.CurrentCulture),
            MotorHolds(c), c.Track.IntervalMs)))
        .ToList();
    }

    /// <summary>
    /// Whether the track has more points than the axis's motor can hold on its own.
    /// </summary>
    private static bool TooLongForMotor(ImportColumnViewModel column)
    {
      // A row with no track or no axis is never too long.
      return column.Track != null && column.Axis != null
             && !MotorMemory.FitsAlone(column.Track.Values.Length, MotorMemory.RoomOf(column.Axis.Axis));
    }

    /// <summary>How many minutes the motor holds at the track's interval, to one decimal.</summary>
    private static string MotorHolds(ImportColumnViewModel column)
    {
      return MotorMemory.MinutesAlone(MotorMemory.RoomOf(column.Axis.Axis), column.Track.IntervalMs)
        .ToString("0.0", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Whether pressing Import would do anything. Behind <see cref="CanImport"/>, which
    /// <see cref="RaiseCommands"/> raises as a change.
    /// </summary>
    private bool CanImportNow()
    {
      // Nothing can be imported while a read, a write or a rebuild is running, or without a
      // project.
      if (isBusy || isRebuilding || project == null)
        return false;
      if (target == ImportTarget.SelectedShow && selectedShow == null)
        return false;
      var mapped = Columns.Where(c => c.IsMapped).ToList();
      // Every mapped row needs a track and a check that isn't an error.
      return mapped.Count > 0 && mapped.All(c => c.CheckKind != CheckKind.Error && c.Track != null);
    }

    public bool CanImport => CanImportNow();

    private async void Import()
    {
      if (!CanImportNow())
        return;

      // The tracks are keyed by axis Id; ColumnMappingChanged skips any other row on an axis the
      // user chooses.
      var tracks = Columns.Where(c => c.IsMapped && c.Track != null).ToDictionary(c => c.Axis.Axis.Id, c => c.Track);
      var names = JoinNames(Columns.Where(c => c.IsMapped && c.Track != null).Select(c => c.Axis.Name).ToList());
      var cancel = StartBusy();
      Status = Localization.UIStrings.ImportWriting;
      // The write reports no progress, so the bar is indeterminate.
      ProgressKnown = false;

      try
      {
        // Let the progress show before the show is written.
        if (RunInBackground)
          await Dispatcher.Yield(DispatcherPriority.Background);
        // The window closed during the yield, so nothing is written.
        if (closed)
          return;

        // The tracks are written before the settings are remembered, and the window is asked to
        // close only after both.
        WriteTracks(tracks, names);
        RememberQuietly();
        CloseRequested?.Invoke(this, true);
      }
      catch (Exception ex)
      {
        Log.Error("Import: writing the show failed", ex);
        // The dialog stays open with the error, and the rows are kept for another try.
        Message = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportWriteFailed, ex.Message);
      }
      finally
      {
        EndBusy(cancel);
      }
    }

    internal void WriteTracks(IDictionary<Guid, ImportedTrack> tracks, string names)
    {
      if (target == ImportTarget.NewShow)
      {
        // The name avoids the names of the project's existing shows, as UpdateSummary showed it.
        var show = ImportWriter.ShowName(Files.Select(f => f.Name).ToList(), project.Shows.Select(s => s.Name));
        var created = ImportWriter.NewShow(project, show, tracks);
        project.Shows.Add(created);
        ImportedShow = created;
        ResultMessage = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportDoneNewShow, names, show);
        Log.Info("Import: " + tracks.Count + " axes into the new show " + show);
      }
      else
      {
        // The chart is held in updating mode while the show's tracks are written.
        var freeze = chartManager?.CreateChart;
        // The chart manager or its chart may be absent, and then nothing is frozen.
        if (freeze != null)
          freeze.Updating = true;
        try
        {
          ImportWriter.WriteAll(selectedShow, tracks);
        }
        finally
        {
          // Runs even when WriteAll throws, so the chart always leaves updating mode.
          if (freeze != null)
            freeze.Updating = false;
        }
        ImportedShow = selectedShow;
        ResultMessage = string.Format(CultureInfo.CurrentCulture, Localization.UIStrings.ImportDoneShow, names, selectedShow.Name);
        Log.Info("Import: " + tracks.Count + " axes into " + selectedShow.Name);
      }
    }

    private static char RememberedDelimiter
    {
      get
      {
        var value = Properties.Settings.Default.ImportDelimiter;
        // An empty setting gives a comma, and only the first character of the stored text is used.
        return string.IsNullOrEmpty(value) ? ',' : value[0];
      }
    }

    private static TimeUnits RememberedUnits
    {
      get
      {
        TimeUnits units;
        // A missing or unreadable setting gives seconds.
        return Enum.TryParse(Properties.Settings.Default.ImportTimeUnits, out units) ? units : TimeUnits.Seconds;
      }
    }

    /// <summary>The first file's format and units, so a folder of files the same shape arrives with both chosen.</summary>
    private void RememberQuietly()
    {
      try
      {
        Remember();
      }
      catch (Exception ex)
      {
        // The import itself already happened.
        Log.Warn("Import: the import settings couldn't be saved", ex);
      }
    }

    private void Remember()
    {
      // Prefers the first entry whose table has a path over pasted text; with no entries nothing
      // is saved.
      var file = Files.FirstOrDefault(f => f.Table.Path != null) ?? Files.FirstOrDefault();
      if (file == null)
        return;
      Properties.Settings.Default.ImportDelimiter = file.Table.Format.Delimiter.ToString();
      // Units are remembered only from a file that has a time column.
      if (file.HasTimeColumn)
        Properties.Settings.Default.ImportTimeUnits = file.Timing.Units.ToString();
      Properties.Settings.Default.Save();
    }

    private CancellationTokenSource StartBusy()
    {
      // Replaces any earlier source; EndBusy disposes each source it is handed.
      var cancel = new CancellationTokenSource();
      busyCancel = cancel;
      IsBusy = true;
      return cancel;
    }

    private void EndBusy(CancellationTokenSource cancel)
    {
      // An older operation ending leaves a newer one's source in place, so CancelBusy still
      // reaches it.
      if (busyCancel == cancel)
        busyCancel = null;
      cancel.Dispose();
      Status = null;
      Progress = 0;
      IsBusy = false;
    }

    private void CancelBusy() => busyCancel?.Cancel();

    private void RaiseCommands()
    {
      // Every command's CanExecute is queried again, and the two bool mirrors are raised for
      // bindings that don't use the commands.
      AddFilesCommand.RaiseCanExecuteChanged();
      PasteCommand.RaiseCanExecuteChanged();
      RemoveFileCommand.RaiseCanExecuteChanged();
      ImportCommand.RaiseCanExecuteChanged();
      CancelBusyCommand.RaiseCanExecuteChanged();
      NextCommand.RaiseCanExecuteChanged();
      BackCommand.RaiseCanExecuteChanged();
      GoToStepCommand.RaiseCanExecuteChanged();
      RaisePropertyChanged(nameof(CanImport));
      RaisePropertyChanged(nameof(CanNextStep));
    }

    private static Show SelectedShowFor(IDataService dataService, Profile onlyProfile)
    {
      var project = dataService.SelectedProject;
      var show = onlyProfile?.AssociatedShow ?? dataService.SelectedShow;
      // A show outside the selected project, or no project at all, gives null.
      return show != null && project != null && project.Shows.Contains(show) ? show : null;
    }

    /// <summary>
    /// For example, 12345 ms gives "12.3" in the current culture.
    /// </summary>
    private static string Seconds(double ms) => (ms / 1000.0).ToString("0.0", CultureInfo.CurrentCulture);

    internal static string JoinNames(IList<string> names)
    {
      if (names.Count == 0)
        return string.Empty;
      if (names.Count == 1)
        return names[0];
      // For example, three names give "A, B" followed by the localized "and" text and then "C"; no
      // names give an empty string.
      return string.Join(", ", names.Take(names.Count - 1)) + Localization.UIStrings.ImportAnd + names[names.Count - 1];
    }
  }
}
