/*
 * Backs the main window: it exposes commands for project new, open, save, save-as and backup,
 * theme, user settings, connections and updates, and keeps their enabled state in step with the
 * data service. The project commands compare the caretaker's stored memento with a fresh one to
 * detect unsaved work, and ask before it is replaced. ProjectSave falls back to ProjectSaveAs when
 * no file name is known, and ProjectSaveAs calls ProjectSave again with the chosen path. An update
 * goes from OpenUpdate into pendingUpdate, then through InstallPending to InstallUpdate, which
 * checks blockers and the installed copy, confirms closing, starts the elevated helper and closes
 * the main window with closeConfirmed set. Connection properties are raised again on connection
 * messages and on project changes.
 */
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using LightningChartLib.WPF.Charting;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;
using CyreNia.Updates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The dataService and dialogService used throughout come from the base class, which also calls
    /// the SelectedProjectChanged and SelectedProfileChanged overrides below.
    /// </summary>
    public class ApplicationViewModel : MyViewModelBase
    {
        /// <summary>
        /// These are the commands whose CanExecute is re-read by ResetCanEvaluate. The Weldeto,
        /// About, Recent and CheckUpdates commands have no predicate, so they are not in this list.
        /// </summary>
        private readonly List<RelayCommand> commands;
        private readonly IConnectionService connectionService;
        private string fileName;
        private bool showConnections;
        private string status;
        // The update waiting to be installed when the main window closes.
        private UpdateViewModel pendingUpdate;
        // Set once the user has said yes, so the close that follows and the
        // sequence's own Close call aren't asked a second time.
        private bool closeConfirmed;

        /// <summary>
        /// Throws ArgumentNullException when connectionService is null. The commands must exist
        /// before the commands list is built from them, and ConnectionsContextChanged runs last so
        /// the panel starts with its computed visibility.
        /// </summary>
        public ApplicationViewModel(IDataService dataService, IDialogService dialogService, IConnectionService connectionService) : base(dataService, dialogService)
        {
            LightningChart.SetDeploymentKey("YOUR_LIGHTNINGCHART_DEPLOYMENT_KEY");
            if (connectionService == null)
            {
                Log.Fatal("connectionService is null");
                throw new ArgumentNullException(nameof(connectionService), "Connection service is null");
            }
            this.connectionService = connectionService;
            // Any ConnectionsChangedMessage raises ConnectAllAxes, ConnectionSummary and
            // ConnectionLevel, so bindings count the axes again.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ConnectionsChangedMessage>(this, m => RaiseConnectionState());
            // Removed again in Cleanup.
            this.dataService.PropertyChanged += DataService_PropertyChanged;

            fileName = string.Empty;
            showConnections = false;
            status = string.Empty;

            try
            {
                // Any exception from the controller lookup is swallowed so construction still
                // finishes; JoystickInfo then keeps whatever value it had.
                dataService.JoystickInfo = Utilities.FindJoystick(dataService);
            }
            catch (Exception) { }

            WeldetoCommand = new RelayCommand(Weldeto);
            AboutCommand = new RelayCommand(dialogService.AboutDialog);
            // New and Open are disabled while editing, while recording and during a test run. The
            // save, settings, theme and update commands below only block recording and test runs,
            // so saving stays possible while editing.
            ProjectNewCommand = new RelayCommand(ProjectNew, () => !Equals(this.dataService.CreateMode, CreateModes.Edit) && !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ProjectOpenCommand = new RelayCommand(() => ProjectOpen(), () => !Equals(this.dataService.CreateMode, CreateModes.Edit) && !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ProjectRecentCommand = new RelayCommand<string>(s => ProjectOpen(s));
            ProjectSaveCommand = new RelayCommand(() => ProjectSave(), () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ProjectSaveAsCommand = new RelayCommand(() => ProjectSaveAs(), () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ProjectSaveBackupCommand = new RelayCommand(() => ProjectSaveBackup(), () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ShowUserSettingsCommand = new RelayCommand(ShowUserSettings, () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            ThemeToggleCommand = new RelayCommand(ToggleTheme, () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            AppTheme.Changed += AppTheme_Changed;
            UpdateCommand = new RelayCommand(ShowUpdate, () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !this.dataService.InTestRun);
            CheckUpdatesCommand = new RelayCommand(async () => await Updates.CheckNowAsync());
            // The connection commands test Mode against Test rather than InTestRun. The refresh
            // command is also disabled while the connection service is searching.
            ConnectionCommand = new RelayCommand(() => ToggleConnections(), () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !Equals(this.dataService.Mode, Modes.Test));
            ConnectionRefreshCommand = new RelayCommand(() => this.connectionService.Refresh(), () => !Equals(this.dataService.CreateMode, CreateModes.Record) && !Equals(this.dataService.Mode, Modes.Test) && !this.connectionService.IsSearching);
            commands = new List<RelayCommand>
            {
                ProjectNewCommand, ProjectOpenCommand, ProjectSaveCommand, ProjectSaveAsCommand, ProjectSaveBackupCommand, ShowUserSettingsCommand, ThemeToggleCommand, UpdateCommand, ConnectionCommand, ConnectionRefreshCommand
            };
            // A ShowConnectionsMessage reaches ToggleConnections with a non-null message, and that
            // path only ever opens the panel.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Register<ShowConnectionsMessage>(this, ToggleConnections);
            ConnectionsContextChanged();
        }

        public RelayCommand<string> ProjectRecentCommand { get; private set; }
        public RelayCommand WeldetoCommand { get; private set; }
        public RelayCommand AboutCommand { get; private set; }
        public RelayCommand ProjectNewCommand { get; private set; }
        public RelayCommand ProjectOpenCommand { get; private set; }
        public RelayCommand ProjectSaveCommand { get; private set; }
        public RelayCommand ProjectSaveAsCommand { get; private set; }
        public RelayCommand ProjectSaveBackupCommand { get; private set; }
        public RelayCommand ConnectionCommand { get; private set; }
        public RelayCommand ConnectionRefreshCommand { get; private set; }
        public RelayCommand ShowUserSettingsCommand { get; private set; }
        public RelayCommand ThemeToggleCommand { get; private set; }
        public bool IsLightTheme { get { return AppTheme.IsLight; } }

        public RelayCommand UpdateCommand { get; private set; }
        // The About window's "Check for updates"; the window and the download icon read what it found from Updates.
        public RelayCommand CheckUpdatesCommand { get; private set; }
        /// <summary>
        /// Resolved from the service locator on every access; nothing is cached in this class.
        /// </summary>
        public UpdateService Updates { get { return CommonServiceLocator.ServiceLocator.Current.GetInstance<UpdateService>(); } }

        // Runs once the window is actually on screen: the startup check must
        // never delay the window appearing, and a failure in it may not stop
        // Contours launching.
        public async void WindowShown()
        {
            try
            {
                Updates.ReportLastUpdate();
                // The method is async void, so an exception escaping it could not reach a caller;
                // the catch keeps a failed check down to a log line.
                await Updates.CheckAtStartAsync();
            }
            catch (Exception e)
            {
                Log.Warn("Updates: the start-up check failed", e);
            }
        }

        // The button in the title bar. Reaching an installer needs closing
        // Contours, so it is asked first; declining leaves all of the work in
        // place and the download still available.
        private void ShowUpdate()
        {
            // Only an accepted dialog with a downloaded installer leads on to installing.
            if (OpenUpdate())
            {
                InstallPending();
            }
        }

        // Shows the dialog for the current manifest. OK records the download
        // and the installer is left for InstallPending, so the dialog leaves
        // before Contours does.
        public bool OpenUpdate(Window owner = null)
        {
            var manifest = Updates.Manifest;
            // With no manifest, or nothing available, no dialog is shown and nothing becomes
            // pending.
            if (manifest == null || !Updates.IsAvailable)
            {
                return false;
            }
            var item = new UpdateViewModel(Updates, manifest);
            // A cancelled dialog or an empty installer path both return false, and any earlier
            // pendingUpdate is left as it was.
            if (!dialogService.ShowUpdateDialog(item, owner) || string.IsNullOrEmpty(item.InstallerPath))
            {
                return false;
            }
            pendingUpdate = item;
            return true;
        }

        public void InstallPending()
        {
            // The field is cleared before installing, so each pending update is handed to
            // InstallUpdate at most once, even when this is called again later, for example after
            // the settings dialog.
            var item = pendingUpdate;
            pendingUpdate = null;
            if (item != null)
            {
                InstallUpdate(item.Manifest, item.InstallerPath);
            }
        }

        // Asks first, then checks the work, then the install mode and the
        // installer, and only then closes Contours. A blocked install is
        // explained rather than silently dropped, since the download is
        // already complete.
        public void InstallUpdate(UpdateManifest manifest, string installer)
        {
            // Why returns null when nothing blocks the install. Otherwise it returns text that is
            // shown to the user. It is given the data service, the flash-writing flag, whether the
            // model's AI is asking, and the count of other instances of this executable.
            string blocker = UpdateBlockers.Why(dataService, AxisMotorViewModel.FlashBeingWritten, ModelAiAsking(), OtherContours());
            if (blocker != null)
            {
                dialogService.MessageDialog(blocker + " The update is downloaded, so installing it later starts at once.", MessageKind.Information);
                return;
            }
            InstalledCopy install = InstalledCopy.Find();
            string running = InstalledCopy.RunningExe;
            // The install only goes ahead when this process runs from the installed copy's
            // executable. Otherwise the user is told why, and the installer is selected in
            // Explorer so it can be run by hand.
            if (install == null || !install.IsRunningFrom(running))
            {
                Log.InfoFormat("Updates: this Contours ({0}) isn't the installed one ({1}), so it can't update itself", running, install == null ? "none" : install.Exe);
                dialogService.MessageDialog(UpdateBlockers.NotInstalledText(running, installer), MessageKind.Information);
                ShowInExplorer(installer);
                return;
            }
            // The close is confirmed only after every check has passed, so the user is never asked
            // to close for an install that could not start.
            if (!ConfirmClose())
            {
                return;
            }
            string helper = Path.Combine(install.Folder, "ContoursUpdater.exe");
            Process me = Process.GetCurrentProcess();
            // The process id together with its start time in UTC ticks identifies this exact
            // instance, because an id alone can be reused once the process ends. Project is passed
            // only when the current file exists on disk, and is otherwise empty.
            UpdaterRequest request = new UpdaterRequest
            {
                ProcessId = me.Id,
                ProcessStarted = me.StartTime.ToUniversalTime().Ticks,
                Installer = installer,
                Sha256 = manifest.Installer.Sha256,
                Version = manifest.VersionText,
                TargetFolder = install.Folder,
                ContoursExe = install.Exe,
                Project = !string.IsNullOrWhiteSpace(FileName) && File.Exists(FileName) ? FileName : "",
                InstallerLog = UpdateDownload.LogFor(Updates.Folder, manifest),
                ResultFile = Path.Combine(Updates.Folder, Path.GetFileName(UpdateDownload.ResultFile))
            };
            try
            {
                Log.InfoFormat("Updates: starting {0} for {1}", helper, manifest.Version);
                // With UseShellExecute, the runas verb asks Windows to start the helper elevated,
                // which brings up the elevation prompt.
                Process.Start(new ProcessStartInfo(helper, UpdaterProtocol.Arguments(request)) { UseShellExecute = true, Verb = "runas" });
            }
            catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
            {
                Log.Info("Updates: administrator rights weren't given, so nothing was installed");
                dialogService.Notify("The update needs administrator rights, so it wasn't installed. Contours is unchanged.");
                return;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is IOException)
            {
                Log.Error("Updates: the updater couldn't be started", e);
                dialogService.MessageDialog("The updater couldn't be started (" + e.Message + "), so the update wasn't installed.", MessageKind.Warning);
                return;
            }
            // Set before Close, so the ConfirmClose reached through the window's closing returns
            // true at once instead of asking again.
            closeConfirmed = true;
            // With no application or no main window, nothing is closed here.
            var window = Application.Current == null ? null : Application.Current.MainWindow;
            if (window != null)
            {
                window.Close();
            }
        }

        private static bool ModelAiAsking()
        {
            // ContainsCreated is checked first, so this probe never creates a ModelViewModel just
            // to ask about it.
            return GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.ContainsCreated<ModelViewModel>()
                && GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ModelViewModel>().Ai != null
                && GalaSoft.MvvmLight.Ioc.SimpleIoc.Default.GetInstance<ModelViewModel>().Ai.IsAsking;
        }

        /// <summary>
        /// Counts the processes that share this process's name, excluding this one, whose
        /// executable path matches per SameExe. If this process's own module path cannot be read,
        /// the count is 0.
        /// </summary>
        private static int OtherContours()
        {
            try
            {
                string exe;
                // The current process object is disposed once its path, name and id have been
                // read.
                using (Process me = Process.GetCurrentProcess())
                {
                    exe = me.MainModule.FileName;
                    return Process.GetProcessesByName(me.ProcessName).Count(p => p.Id != me.Id && SameExe(p, exe));
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
            {
                return 0;
            }
        }

        // Can't read a path when another account owns the process, and one
        // that has gone since the list was taken must not count either.
        internal static bool SameExe(Process process, string exe)
        {
            try
            {
                return string.Equals(process.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // An unreadable path is counted as a match, so an instance owned by another
                // account is treated as running.
                return true;
            }
            catch (InvalidOperationException)
            {
                // A process that has exited has no module, and is not counted.
                return false;
            }
        }

        private static void ShowInExplorer(string path)
        {
            try
            {
                // The /select switch opens the folder with the quoted installer highlighted. A
                // failure is only logged.
                Process.Start("explorer.exe", "/select," + UpdaterProtocol.Quote(path));
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                Log.Warn("Updates: couldn't show the installer in Explorer", e);
            }
        }

        private void ToggleTheme()
        {
            AppTheme.Toggle();
            // The new choice is saved at once, so it survives a restart. IsLightTheme is raised
            // through the AppTheme.Changed handler, not here.
            Settings.Default.AppTheme = AppTheme.Choice.ToString();
            Settings.Default.Save();
        }

        private void AppTheme_Changed(object sender, EventArgs e)
        {
            RaisePropertyChanged("IsLightTheme");
        }

        public bool ShowConnections
        {
            get { return showConnections; }
            // Set raises PropertyChanged only when the value actually changes.
            set { Set(ref showConnections, value); }
        }

        // Whether the Connections panel is pinned: read from the settings rather
        // than a field.
        public bool ConnectionsPinned
        {
            get { return Settings.Default.ConnectionsPinned; }
            set
            {
                // Returning early on an unchanged value avoids both a settings save and a needless
                // change notification.
                if (Settings.Default.ConnectionsPinned == value)
                {
                    return;
                }
                Settings.Default.ConnectionsPinned = value;
                Settings.Default.Save();
                RaisePropertyChanged("ConnectionsPinned");
            }
        }

        public void ConnectionsContextChanged()
        {
            // Visibility comes from the pinned setting, whether a recording is under way, and
            // whether the mode is Test.
            ShowConnections = ConnectionsPanelRule.Visible(ConnectionsPinned, dataService.InRecord, Equals(dataService.Mode, Modes.Test));
        }
        public string FileName
        {
            get { return fileName; }
            set { Set(ref fileName, value); }
        }
        private Project Project { get { return dataService.SelectedProject; } }

        /// <summary>
        /// Three states: false when there is no project or it has no axes, true when every axis is
        /// connected, and null when only some are. For example, 3 axes with 1 connected gives null.
        /// </summary>
        public bool? ConnectAllAxes
        {
            get
            {
                if (Project == null || Project.Axes.Count == 0)
                    return false;
                if (Project.Axes.All(x => x.IsConnected))
                    return true;
                return Project.Axes.Any(x => x.IsConnected) ? (bool?)null : false;
            }
            set
            {
                Log.Info($"ConnectAllAxes set to {(value.HasValue ? value.ToString() : "null (some connected)")}");
                // Null usually comes from a three-state checkbox cycling into indeterminate. It
                // triggers no action, but the change is raised so the binding reads the real state
                // back.
                if (!value.HasValue)
                {
                    RaisePropertyChanged("ConnectAllAxes");
                    return;
                }
                
                // True starts an asynchronous connect of every axis; false disconnects them all
                // synchronously. The raise below happens before an asynchronous connect has
                // finished.
                if (value.Value)
                    ConnectAll();
                else connectionService.DisconnectAll();
                
                RaisePropertyChanged("ConnectAllAxes");
            }
        }
        /// <summary>
        /// Async void, so the setter does not wait. The second raise after completion lets the
        /// checkbox show the final result.
        /// </summary>
        private async void ConnectAll()
        {
            await connectionService.ConnectAllWithProgressAsync();
            RaisePropertyChanged("ConnectAllAxes");
        }

        /// <summary>
        /// The rule is given the connected and total counts, for example 2 and 5.
        /// </summary>
        public string ConnectionSummary { get { return ConnectionSummaryRule.Text(ConnectedAxisCount, AxisCount); } }

        // Coloured by how many are connected, not just on/off — a project mid-connect is neither.
        public ConnectionLevel ConnectionLevel { get { return ConnectionSummaryRule.Level(ConnectedAxisCount, AxisCount); } }

        private int AxisCount { get { return Project == null ? 0 : Project.Axes.Count; } }
        /// <summary>
        /// Both counts are recomputed from the project's axes on every read.
        /// </summary>
        private int ConnectedAxisCount { get { return Project == null ? 0 : Project.Axes.Count(x => x.IsConnected); } }

        private void RaiseConnectionState()
        {
            RaisePropertyChanged("ConnectAllAxes");
            RaisePropertyChanged("ConnectionSummary");
            RaisePropertyChanged("ConnectionLevel");
        }
        public string ControllerText
        {
            get
            {
                // Without a controller a fixed status text is shown; otherwise the controller's
                // name is formatted into the template.
                if (!dataService.HasController)
                    return UIStrings.StatusBarNoController;
                return string.Format(UIStrings.StatusBarController, dataService.JoystickName);
            }
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only controller name and presence changes affect ControllerText. A change in
            // InTestRun has to re-evaluate the enabled state of every listed command.
            if (e.PropertyName == "JoystickName" || e.PropertyName == "HasController")
            {
                RaisePropertyChanged("ControllerText");
            }
            if (e.PropertyName == "InTestRun")
            {
                ResetCanEvaluate();
            }
        }

        private void ResetCanEvaluate()
        {
            // RaiseCanExecuteChanged makes WPF call each command's predicate again.
            foreach (RelayCommand relayCommand in commands)
            {
                relayCommand.RaiseCanExecuteChanged();
            }
        }

        protected override void SelectedProjectChanged()
        {
            // A different project has different axes, so the connection properties are raised as
            // well as the command states.
            ResetCanEvaluate();
            RaiseConnectionState();
        }

        protected override void SelectedProfileChanged()
        {
            ResetCanEvaluate();
        }

        private void ProjectNew()
        {
            // Unsaved work means the caretaker holds a memento for this project id and it differs
            // from a fresh one. Choosing Save and then failing or cancelling aborts the new
            // project, and any choice other than Save or DontSave aborts too.
            if (Caretaker.Instance.HasKey(dataService.SelectedProject.Id) && !Equals((ProjectMemento)Caretaker.Instance.GetMemento(dataService.SelectedProject.Id), dataService.SelectedProject.CreateMemento()))
            {
                switch (dialogService.SaveChangesDialog(UIStrings.ConfirmationProjectNew))
                {
                    case SaveChangesResult.Save:
                        if (!ProjectSave())
                            return;
                        break;
                    case SaveChangesResult.DontSave:
                        break;
                    default:
                        return;
                }
            }
            dataService.ProjectNew();
            FileName = string.Empty;
        }

        public void ProjectOpenFile(string filename)
        {
            // Blank names are ignored here, because null would make ProjectOpen show the open
            // dialog.
            if (string.IsNullOrWhiteSpace(filename))
                return;
            ProjectOpen(filename);
        }

        private void ProjectOpen(string filename = null)
        {
            // The same unsaved-work check as in ProjectNew. Without a stored memento, the project
            // opens without asking.
            if (Caretaker.Instance.HasKey(dataService.SelectedProject.Id))
            {
                if (!((ProjectMemento)Caretaker.Instance.GetMemento(dataService.SelectedProject.Id)).Equals(new ProjectMemento(dataService.SelectedProject)))
                {
                    switch (dialogService.SaveChangesDialog(UIStrings.ConfirmationProjectOpen))
                    {
                        case SaveChangesResult.Save:
                            if (!ProjectSave())
                                return;
                            break;
                        case SaveChangesResult.DontSave:
                            break;
                        default:
                            return;
                    }
                }
            }
            string file = filename;
            // With no name given, the open dialog starts in the current file's folder, or in the
            // default project path when there is no current file.
            if (file == null)
            {
                string initialDir = string.IsNullOrWhiteSpace(FileName) ? Utilities.GetProjectDefaultFilePath() : System.IO.Path.GetDirectoryName(FileName);
                file = dialogService.ShowOpenFileDialog(initialDir, Properties.Resources.ProjectFileDialog_Ext_Filter);
            }
            // The current file name, the default folder and the recent list change only after a
            // successful load.
            if (!string.IsNullOrWhiteSpace(file) && dataService.ProjectLoad(file))
            {
                FileName = file;
                Utilities.SetProjectDefaultFilePath(System.IO.Path.GetDirectoryName(FileName));
                dataService.AddRecentProject(FileName);
            }
        }

        private bool ProjectSave(string filename = null)
        {
            // With no name given and no current file, this goes through the save-as dialog. That
            // dialog calls back here with a name, so the recursion stops after one round.
            if (string.IsNullOrWhiteSpace(filename) && string.IsNullOrWhiteSpace(FileName))
            {
                return ProjectSaveAs();
            }
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = FileName;
            }
            if (string.IsNullOrWhiteSpace(filename))
            {
                return false;
            }
            // A failed save leaves FileName and the recent list untouched, and returns false so
            // callers can abort.
            if (!dataService.ProjectSave(filename))
            {
                return false;
            }
            FileName = filename;
            Utilities.SetProjectDefaultFilePath(System.IO.Path.GetDirectoryName(FileName));
            dataService.AddRecentProject(FileName);
            return true;
        }

        // Same project, an unmistakably separate file.
        private void ProjectSaveBackup(string filename = null)
        {
            if (string.IsNullOrWhiteSpace(filename) && string.IsNullOrWhiteSpace(FileName))
            {
                ProjectSaveAs();
                return;
            }
            if (string.IsNullOrWhiteSpace(filename))
            {
                filename = FileName;
            }
            if (string.IsNullOrWhiteSpace(filename))
            {
                return;
            }
            // The data service returns the path it wrote, or null on failure. FileName takes the
            // given name rather than the backup path, and the recent list is not updated.
            string wrote = dataService.ProjectSaveBackup(filename);
            if (wrote != null)
            {
                FileName = filename;
                Utilities.SetProjectDefaultFilePath(System.IO.Path.GetDirectoryName(FileName));
                // Only the backup's file name is shown in the notice, not its folder.
                dialogService.Notify(string.Format(Localization.UIStrings.BackupSaved, System.IO.Path.GetFileName(wrote)));
            }
        }

        private bool ProjectSaveAs()
        {
            // The dialog proposes the current full path when there is one, otherwise the default
            // folder. Cancelling returns false, which callers treat as an abort.
            string initial = string.IsNullOrWhiteSpace(FileName) ? Utilities.GetProjectDefaultFilePath() : FileName;
            string filename = dialogService.ShowSaveFileDialog(initial, Properties.Resources.ProjectFileDialog_Ext_Filter);
            if (string.IsNullOrWhiteSpace(filename))
                return false;
            return ProjectSave(filename);
        }

        // ----------------------------------------------------------------------
        //  UI-free project I/O
        //  (unlike ProjectOpen/ProjectNew/ProjectSave, these never open a file
        //   dialog nor ask about unsaved changes — the caller supplies everything)
        // ----------------------------------------------------------------------

        /// <summary>Discard the current project for a blank one. No file dialogs, no confirmation.</summary>
        internal void NewProjectUnasked()
        {
            dataService.ProjectNew();
            FileName = string.Empty;
        }

        /// <summary>Load a project from disk without any dialogs. Returns success and reports the error.</summary>
        internal bool OpenProjectUnasked(string filename, out string error)
        {
            // On failure, error comes from the data service and FileName is left untouched; the
            // save version below follows the same rule.
            if (!dataService.ProjectLoad(filename, out error))
                return false;
            FileName = filename;
            Utilities.SetProjectDefaultFilePath(System.IO.Path.GetDirectoryName(FileName));
            dataService.AddRecentProject(FileName);
            return true;
        }

        /// <summary>Save the current project to a path without dialogs.</summary>
        internal bool SaveProjectUnasked(string filename, out string error)
        {
            if (!dataService.ProjectSave(filename, out error))
                return false;
            FileName = filename;
            Utilities.SetProjectDefaultFilePath(System.IO.Path.GetDirectoryName(FileName));
            dataService.AddRecentProject(FileName);
            return true;
        }

        private bool HasUnsavedChanges()
        {
            // No project, or no stored memento for it, counts as having no unsaved changes.
            if (dataService.SelectedProject is null || !Caretaker.Instance.HasKey(dataService.SelectedProject.Id))
            {
                return false;
            }
            return !((ProjectMemento)Caretaker.Instance.GetMemento(dataService.SelectedProject.Id)).Equals(new ProjectMemento(dataService.SelectedProject));
        }


        // Whether the application may close just now: first whether a motor is mid-flash
        // (pulling the plug then can brick the board), then whether there is
        // unsaved recording or project work. Both offer a way out; the Cleanup when
        // the close goes through stops whatever has to stop.
        public bool ConfirmClose()
        {
            if (closeConfirmed)
            {
                return true; // this very close already passed both, asked once
            }
            // Declining the firmware question keeps the application open, whatever the state of
            // the project.
            if (AxisMotorViewModel.FlashBeingWritten
                && !dialogService.ConfirmDialog(UIStrings.FirmwareCloseQuestion,
                    UIStrings.FirmwareCloseAnyway, UIStrings.FirmwareKeepOpen,
                    MessageKind.Warning))
            {
                return false;
            }

            // An unsaved take is asked about rather than lost.
            var record = CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>().RecordViewModel;
            // The record view model may not exist yet, which counts as having no unsaved take.
            bool unsavedTake = record != null && record.HasUnsavedTake;
            if (!unsavedTake && !HasUnsavedChanges())
            {
                return true;
            }

            // When both a take and project changes are unsaved, the recording question is the one
            // asked.
            string question = unsavedTake ? UIStrings.ConfirmationRecordingClose : UIStrings.ConfirmationProjectClose;
            switch (dialogService.SaveChangesDialog(question))
            {
                // Save keeps the take and then saves the project. ProjectSave may open the save-as
                // dialog, and cancelling it returns false, so the application stays open.
                case SaveChangesResult.Save:
                    if (unsavedTake)
                    {
                        record.KeepTake();
                    }
                    return ProjectSave();
                case SaveChangesResult.DontSave:
                    return true;
                default:
                    return false;
            }
        }

        private void ToggleConnections(ShowConnectionsMessage msg = null)
        {
            // A message only ever opens the panel and never closes it or changes pinning.
            if (msg != null)
            {
                if (!ShowConnections)
                {
                    ShowConnections = true;
                }
                return;
            }
            // The rule works out both the new open state and the new pinned state from the current
            // ones.
            ConnectionsPanelRule.Toggle(ShowConnections, ConnectionsPinned, out var open, out var pinned);
            ConnectionsPinned = pinned;
            ShowConnections = open;
        }

        private void Weldeto()
        {
            // UseShellExecute is needed for the system to open the address in the default browser.
            Process.Start(new ProcessStartInfo("http://www.motion-maker.example") { UseShellExecute = true });
        }
        public void ShowUserSettings()
        {
            var result = dialogService.ShowUserSettings();
            // ShowUserSettings returns a nullable bool; only an explicit true applies the changes.
            if (result.HasValue && result.Value)
            {
                // Color settings may have changed, so re-apply this user's saved colors
                // to all existing profiles.
                var testViewModel = CommonServiceLocator.ServiceLocator.Current.GetInstance<TestViewModel>();
                if (testViewModel?.Profiles != null)
                {
                    foreach (var profile in testViewModel.Profiles)
                    {
                        // The chart manager's Updating flag is set around each profile's
                        // recolouring and cleared after it.
                        testViewModel.ChartManager.Updating = true;
                        profile.UpdateColors();
                        testViewModel.ChartManager.Updating = false;
                    }
                }
                
                try
                {
                    // The controller is looked up again after the settings are accepted, and
                    // failures are swallowed as in the constructor.
                    dataService.JoystickInfo = Utilities.FindJoystick(dataService);
                }
                catch (Exception) { }
            }
            // Runs whatever the dialog returned, handing over any update that became pending.
            InstallPending();
        }
        public override void Cleanup()
        {
            // The singleton outlives the window, so a long session would otherwise pile
            // up dead handlers.
            dataService.PropertyChanged -= DataService_PropertyChanged;
            // Unhooks the handler added in the constructor, matching the PropertyChanged removal
            // above.
            AppTheme.Changed -= AppTheme_Changed;
            // Releases the controller.
            dataService.Joystick.ReleaseJoystick();

            // stop listening for motor replies
            CoolMuscle.Communication.UDPListener.Disconnect();
        }


        /// <summary>
        /// One logger is shared by the instance and static methods of this class.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ApplicationViewModel));
    }
}
