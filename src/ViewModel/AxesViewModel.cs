/*
 * Drives the Axes page. It keeps the project's axes as grid rows and tree items, follows the
 * selected axis held by the data service, and links each axis to a motor connection by serial
 * number. The connection service, the messenger and each axis's PropertyChanged and homing
 * ErrorsChanged events feed back into change notifications and command re-checks, so fields and
 * buttons follow connects, searches and edits. Load subscribes to the project's axes, and UnLoad
 * must undo that before a project switch or cleanup. Homing values and stepping resolution are
 * edited here, checked against the motor's units, and written to or read back from the motor's K
 * values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using CoolMuscle.Communication;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using CyreNia.Generate;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;

namespace CyreNia.ViewModel {
    public class AxesViewModel : MyViewModelBase {

        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Requires dataService.SelectedProject to be set already: Load, called last, dereferences
        /// its Axes with no null check. The command predicates read SelectedItem only when queried,
        /// so button states only change when one of the RaiseCanExecuteChanged calls in this class
        /// runs.
        /// </summary>
        public AxesViewModel(IDataService dataService, IDialogService dialogService, IConnectionService connectionService)
            : base(dataService, dialogService) {

            cService = connectionService;

            ConnectCommand = new RelayCommand(Connect,
                () => { return (SelectedItem != null && SelectedItem.HasConnectionInfo && !SelectedItem.IsConnected); });
            DisconnectCommand = new RelayCommand(Disconnect,
                () => { return (SelectedItem != null && SelectedItem.HasConnectionInfo && SelectedItem.IsConnected); });
            NewCommand = new RelayCommand(dataService.AxisNew);
            DuplicateCommand = new RelayCommand(dataService.AxisDuplicate,
                () => { return (SelectedItem != null); });
            DeleteCommand = new RelayCommand(dataService.AxisDelete,
                () => { return (SelectedItem != null); });
            LoadMotorCommand = new RelayCommand(LoadSelectedMotor,
                () => { return (SelectedItem != null && SelectedItem.IsConnected); });
            LoadMotorAllCommand = new RelayCommand(LoadAllMotors, CanLoadAllMotors);

            GoHomeAxisCommand = new RelayCommand(GoHomeAxis, () => { return (SelectedItem != null && SelectedItem.IsConnected); });
            HomeAxisCommand = new RelayCommand(HomeAxis, CanHomeAxis);
            WriteHomeParametersCommand = new RelayCommand(WriteHomeParameters, CanHomeAxis);
            ReadAxisHomeParameters = new RelayCommand(ReadHomeParameters, () => { return (SelectedItem != null && SelectedItem.IsConnected); });
            ResetResponsivenessCommand = new RelayCommand(ResetResponsiveness);
            FindMotorsCommand = new RelayCommand(FindMotors, CanFindMotors);

            // Search status and the searching flag are only relayed when the connection service
            // also implements INotifyPropertyChanged. Otherwise SearchStatus and
            // SearchingForMotors are never re-raised from here.
            var notifier = cService as INotifyPropertyChanged;
            if (notifier != null) notifier.PropertyChanged += ConnectionService_PropertyChanged;
            // Connection list changes arrive as a message rather than an event. The handler
            // refreshes this page's motor fields and passes the change on to MotorTab.
            Messenger.Default.Register<ConnectionsChangedMessage>(this, ConnectionsChanged);

            // MotorTab uses the same data and dialog services and is handed to every load dialog
            // opened by OpenLoad.
            MotorTab = new AxisMotorViewModel(dataService, dialogService);

            Load();
        }

        public AxisMotorViewModel MotorTab { get; private set; }

        #region AxisCommands
        public RelayCommand ConnectCommand { get; private set; }
        public RelayCommand DisconnectCommand { get; private set; }
        public RelayCommand NewCommand { get; private set; }
        public RelayCommand DuplicateCommand { get; private set; }
        public RelayCommand DeleteCommand { get; private set; }
        public RelayCommand LoadMotorCommand { get; private set; }
        public RelayCommand LoadMotorAllCommand { get; private set; }
        public RelayCommand GoHomeAxisCommand { get; private set; }
        public RelayCommand HomeAxisCommand { get; private set; }
        public RelayCommand WriteHomeParametersCommand { get; private set; }
        public RelayCommand ReadAxisHomeParameters { get; private set; }
        public RelayCommand ResetResponsivenessCommand { get; private set; }
        public RelayCommand FindMotorsCommand { get; private set; }
        #endregion

        /// <summary>
        /// Returns the connection service's own collection each time, so the motor choices follow
        /// whatever the service adds or removes.
        /// </summary>
        public ObservableCollection<Connection> Motors { get { return cService.Connections; } }

        public string MotorSerial {
            get { return SelectedItem?.SerialNo; }
            set {
                var axis = SelectedItem;
                if (axis == null) return;

                // RT3D-53 (§5.24): never commit a motor change while the refill is
                // moving the serial link between windows (see RefillConnectionToSetup).
                if (cService.IsRefilling) return;
                
                // Blank or whitespace input means no motor, and surrounding spaces are dropped.
                // For example, "  S12 " becomes "S12" and "   " becomes null. A result equal to
                // the axis's current serial (ordinal comparison) ends here without touching any
                // connection.
                string serial = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                if (Equals(serial, axis.SerialNo)) return;

                // The log line records "(none)" for a missing old or new serial.
                Log.InfoFormat("Axis Setup: {0} motor {1} -> {2}", axis.Name, axis.SerialNo ?? "(none)", serial ?? "(none)");

                // The axis's current connection info is dropped first. So clearing the motor
                // (serial null) only detaches it, and nothing further is assigned in that case.
                if (axis.HasConnectionInfo) cService.RemoveConnectionInfo(axis);

                if (serial != null) {
                    // The match is an exact, case-sensitive comparison against the known
                    // connections, and the first match is used.
                    var existing = cService.Connections.FirstOrDefault(c => Equals(c.SerialNo, serial));
                    if (existing != null) {
                        // The selected motor is taken by another axis — take it over.
                        if (existing.HasAxis) cService.RemoveConnectionInfo(existing);
                        // A connection held by another axis is detached from that axis before it
                        // is linked to this one.
                        cService.AddConnectionInfo(axis, serial);
                    }
                    else {
                        // A serial not found among the connections is only stored on the axis; no
                        // connection info is added for it.
                        axis.SerialNo = serial;
                    }
                }

                // Re-raises the serial and address fields and re-queries connect, disconnect and
                // load-all, whose predicates depend on the link just changed.
                RaiseMotorInfo();
            }
        }

        public string MotorAddress {
            get {
                // Goes through MotorSerial, so the lookup follows the selected axis. It returns
                // "-" when there is no serial, no connection with that serial, or a blank address.
                var c = MotorSerial == null ? null : cService.Connections.FirstOrDefault(x => Equals(x.SerialNo, MotorSerial));
                return (c != null && !string.IsNullOrWhiteSpace(c.Address)) ? c.Address : "-";
            }
        }

        public bool SearchingForMotors { get { return cService.IsSearching; } }
        /// <summary>
        /// Disabled while a search runs. The service's IsSearching change re-queries this through
        /// ConnectionService_PropertyChanged.
        /// </summary>
        private bool CanFindMotors() { return !cService.IsSearching; }
        private void FindMotors() { cService.Refresh(); RaiseMotorInfo(); }

        /// <summary>
        /// Results of the motor search, shown in this window.
        /// </summary>
        public string SearchStatus { get { return cService.SearchStatus; } }

        private void ConnectionService_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // The two property names differ, so a SearchStatus change is relayed and then returns
            // at the next check. Only IsSearching goes on to refresh the flag, the find command
            // and the motor fields.
            if (e.PropertyName == "SearchStatus") this.RaisePropertyChanged("SearchStatus");

            if (e.PropertyName != "IsSearching") return;
            this.RaisePropertyChanged("SearchingForMotors");
            FindMotorsCommand.RaiseCanExecuteChanged();
            RaiseMotorInfo();
        }

        private void ConnectionsChanged(ConnectionsChangedMessage message) {
            RaiseMotorInfo();
            MotorTab.ConnectionsChanged();
        }

        private void RaiseMotorInfo() {
            this.RaisePropertyChanged("MotorSerial");
            this.RaisePropertyChanged("MotorAddress");
            ConnectCommand.RaiseCanExecuteChanged();
            DisconnectCommand.RaiseCanExecuteChanged();
            LoadMotorAllCommand.RaiseCanExecuteChanged();
        }

        private bool CanLoadAllMotors() {
            // Load All is offered as soon as any axis of the project is connected, even when the
            // selected axis is not.
            return dataService.SelectedProject != null && dataService.SelectedProject.Axes.Any(x => x.IsConnected);
        }

        private void LoadSelectedMotor() {
            var axis = SelectedItem;
            if (axis == null) return;

            // The single-axis path passes a one-item list with the all flag false.
            OpenLoad(new List<Axis> { axis }, false);
        }

        private void LoadAllMotors() {
            var project = dataService.SelectedProject;
            if (project == null) return;

            // Every axis of the project is passed, connected or not, and the true flag tells the
            // dialog this is the all-axes case.
            OpenLoad(project.Axes.ToList(), true);
        }

        /// <summary>
        /// One launch point for loading motors.
        /// </summary>
        private void OpenLoad(List<Axis> axes, bool all) {
            var project = dataService.SelectedProject;
            // Nothing opens with no project or an empty list, for example LoadAllMotors on a
            // project with zero axes.
            if (project == null || axes.Count == 0) return;

            dialogService.LoadMotorDialog(new MotorLoadViewModel(project, axes, all, MotorTab));
        }

        #region Axis sidebar
        public Axis SelectedItem {
            get { return dataService.SelectedAxis; }
            set {
                if (dataService.SelectedAxis != value) {
                    // The data service is updated before the tree items are touched. A nested set
                    // with the same axis, arriving while the items change, therefore finds the two
                    // equal and stops at the check above.
                    dataService.SelectedAxis = value;
                    // The grid picks an axis, not its tree item: the items follow, as a tree's did.
                    if (axisTreeItems != null)
                        foreach (AxisTreeItem item in axisTreeItems) item.IsSelected = item.Axis == value;
                    this.RaisePropertyChanged("SelectedItem");
                    // Refreshes the model note and moves the resolution watcher to the new axis's
                    // properties before the fields and commands are re-queried.
                    RaiseModelMeaning();
                    WatchResolution();
                    this.RaisePropertyChanged("MotorSerial");
                    this.RaisePropertyChanged("MotorAddress");
                    DuplicateCommand.RaiseCanExecuteChanged();
                    DeleteCommand.RaiseCanExecuteChanged();
                    this.LoadMotorAllCommand.RaiseCanExecuteChanged();
                    this.LoadMotorCommand.RaiseCanExecuteChanged();
                    this.ConnectCommand.RaiseCanExecuteChanged();
                    this.DisconnectCommand.RaiseCanExecuteChanged();
                    this.GoHomeAxisCommand.RaiseCanExecuteChanged();
                    this.HomeAxisCommand.RaiseCanExecuteChanged();
                    this.WriteHomeParametersCommand.RaiseCanExecuteChanged();
                    this.ReadAxisHomeParameters.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Null between UnLoad and the next Load, which is why the SelectedItem setter checks it.
        /// </summary>
        private ObservableCollection<AxisTreeItem> axisTreeItems;

        public ObservableCollection<AxisTreeItem> AxisTreeItems {
            get { return axisTreeItems; }
            private set { Set(ref axisTreeItems, value); }
        }

        /// <summary>The project's axes: the rows of the Axes page's grid.</summary>
        public ObservableCollection<Axis> Axes {
            // Null when no project is loaded, as right after UnLoad.
            get { return selectedProject?.Axes; }
        }

        private Project selectedProject;
        #endregion

        private void Load() {
            // The project is cached so UnLoad can detach from the same Axes collection even after
            // the data service has moved on to another project.
            selectedProject = dataService.SelectedProject;

            selectedProject.Axes.CollectionChanged += Axes_CollectionChanged;

            axisTreeItems = new ObservableCollection<AxisTreeItem>();

            // Each axis gets two subscriptions and one tree item. UnLoad and the Remove branch of
            // Axes_CollectionChanged undo both per axis.
            foreach (Axis axis in selectedProject.Axes) {
                axis.PropertyChanged += Axis_PropertyChanged;
                axis.AxisHomingParameters.ErrorsChanged += Homing_ErrorsChanged;
                axisTreeItems.Add(new AxisTreeItem(axis, this));
            }

            // With zero axes nothing is selected here.
            if (axisTreeItems.Count > 0)
                axisTreeItems[0].IsSelected = true;
        }

        /// <summary>
        /// Must run before Load takes up a new project. Otherwise the old project's axes keep
        /// calling this view model's handlers.
        /// </summary>
        private void UnLoad() {
            if (selectedProject != null) {
                selectedProject.Axes.CollectionChanged -= Axes_CollectionChanged;
                selectedProject = null;
            }

            if (axisTreeItems != null) {
                foreach (AxisTreeItem item in axisTreeItems) {
                    item.Axis.PropertyChanged -= Axis_PropertyChanged;
                    item.Axis.AxisHomingParameters.ErrorsChanged -= Homing_ErrorsChanged;
                }

                axisTreeItems.Clear();
                axisTreeItems = null;
            }
        }

        /// <summary>
        /// Teardown runs in this order: project handlers, resolution watcher, MotorTab, then the
        /// base. A throw stops the remaining steps, and the empty catch keeps it from leaving
        /// Cleanup.
        /// </summary>
        public override void Cleanup() {
            try {
                UnLoad();
                if (watchedProperties != null) watchedProperties.PropertyChanged -= WatchedProperties_PropertyChanged;
                watchedProperties = null;
                MotorTab.Cleanup();
                base.Cleanup();
            }
            catch (Exception) { } // do nothing
        }

        protected override void ModeChanged() {
            // Entering Axes mode asks the data service to refresh controllers. The model note is
            // re-raised on every mode change.
            if (dataService.Mode == Modes.Axes) dataService.RefreshControllers();
            RaiseModelMeaning();
        }

        /// <summary>
        /// RT3D-10: the Model's note for the selected axis ("Inner Right" ...) — shown
        /// in the tree row's tooltip (UX walk-through §7.21 Part 1).
        /// </summary>
        public string ModelMeaning {
            get {
                var project = dataService.SelectedProject;
                var axis = SelectedItem;
                // Returns an empty string rather than null, so HasModelMeaning can read Length
                // directly.
                if (project == null || axis == null) return string.Empty;
                return ShowModelInfo.ModelMeaningOf(project.ModelRig, axis.Id);
            }
        }

        public bool HasModelMeaning { get { return ModelMeaning.Length > 0; } }

        private void RaiseModelMeaning() {
            this.RaisePropertyChanged("ModelMeaning");
            this.RaisePropertyChanged("HasModelMeaning");
        }

        protected override void SelectedProjectChanged() {
            // UnLoad comes before Load so handlers leave the old project's axes before the new
            // project's axes are subscribed and the tree items rebuilt. Every dependent field is
            // then re-raised.
            UnLoad();
            Load();
            this.RaisePropertyChanged("AxisTreeItems");
            this.RaisePropertyChanged("Axes");
            this.RaisePropertyChanged("SelectedItem");
            RaiseModelMeaning();
            WatchResolution();
            this.RaisePropertyChanged("MotorSerial");
            this.RaisePropertyChanged("MotorAddress");
        }

        // Resolution now lives in both places ctp2 used (RT3D-153): on the Properties of
        // the motor, and below as a sidebar reciprocal of Calibration Units.
        private AxisProperties watchedProperties;

        /// <summary>
        /// Moves the single PropertyChanged subscription from the previously watched AxisProperties
        /// to the selected axis's, or to none. The resolution fields are raised even when the
        /// object did not change.
        /// </summary>
        private void WatchResolution() {
            var ap = SelectedItem?.AxisProperties;
            if (ap != watchedProperties) {
                if (watchedProperties != null) watchedProperties.PropertyChanged -= WatchedProperties_PropertyChanged;
                watchedProperties = ap;
                if (watchedProperties != null) watchedProperties.PropertyChanged += WatchedProperties_PropertyChanged;
            }
            RaiseResolution();
        }

        private void WatchedProperties_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only these three property names change what the resolution fields show.
            if (e.PropertyName == "Resolution" || e.PropertyName == "PositionMultiple" || e.PropertyName == "UnitName")
                RaiseResolution();
        }

        private void RaiseResolution() {
            this.RaisePropertyChanged("ResolutionIsDefault");
            this.RaisePropertyChanged("ResolutionK37");
            this.RaisePropertyChanged("ResolutionNote");
            this.RaisePropertyChanged("HasResolutionNote");
        }

        /// <summary>Always the four fixed choices (RT3D-153).</summary>
        public IList<ResolutionChoice> ResolutionChoices { get { return MotorResolutions.Choices; } }

        /// <summary>
        /// The axis's actual stepping against the Calibration's value — the variance
        /// check, gone from the screen everywhere else.
        /// </summary>
        public string ResolutionNote {
            get {
                var axis = SelectedItem;
                if (axis == null) return null;

                // Either helper may return null. The remaining notes are joined with one space, so
                // "A." and "B." give "A. B.". With no notes the result is null, which makes
                // HasResolutionNote false.
                var notes = new[] {
                    MotorResolutions.StepNote(axis.AxisProperties),
                    MotorResolutions.MotorNote(axis)
                }.Where(n => n != null).ToList();

                return notes.Count == 0 ? null : string.Join(" ", notes);
            }
        }

        public bool HasResolutionNote { get { return ResolutionNote != null; } }

        /// <summary>
        /// Changing stepping means reloading the motor before any position is right
        /// (RT3D-24), so an actual change asks first — default Cancel — and a cancel
        /// puts the combo back (RT3D-27).
        /// </summary>
        private bool AskResolutionChange(Axis axis, int k37) {
            int from = axis.AxisProperties.ResolutionK37;
            // A target with the same counts as the current value goes through with no dialog.
            if (MotorResolutions.SameCounts(from, k37)) return true;

            string question = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                UIStrings.AxisSetupResolutionQuestion,
                axis.Name, new MotorResolution(k37).CountsPerTurn);

            // The dialog's result decides the change, the cancel option is passed in, and the
            // outcome is logged either way.
            bool changed = dialogService.ConfirmDialog(question, UIStrings.AxisSetupResolutionChange,
                UIStrings.OptionsCancel, MessageKind.Warning);

            Log.InfoFormat("Axis Setup: {0} resolution K37={1} -> K37={2}: {3}",
                axis.Name, from, k37, changed ? "changed" : "cancelled");
            return changed;
        }

        private void RaiseResolutionLater() {
            // Posted through the dispatcher so the notification is raised after the current
            // binding write finishes. The control then reads back the value still stored on the
            // axis.
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(RaiseResolution));
        }

        public bool ResolutionIsDefault {
            // With no axis selected the checkbox reads as default (true).
            get { return SelectedItem?.AxisProperties.ResolutionIsDefault ?? true; }
            set {
                var axis = SelectedItem;
                if (axis == null || value == axis.AxisProperties.ResolutionIsDefault) return;

                // Only switching to default asks, with 100 as the target; switching default off is
                // stored without a question. A refused change is re-raised later so the control
                // goes back to the stored value.
                if (value && !AskResolutionChange(axis, 100)) {
                    RaiseResolutionLater();
                    return;
                }
                axis.AxisProperties.ResolutionIsDefault = value;
            }
        }

        public int ResolutionK37 {
            // With no axis selected the combo shows 100.
            get { return SelectedItem?.AxisProperties.ResolutionK37 ?? 100; }
            set {
                var axis = SelectedItem;
                if (axis == null || value == axis.AxisProperties.ResolutionK37) return;

                // Example: the stored value is 100 and the choice has different counts. The dialog
                // opens, and Cancel leaves 100 stored while the deferred raise resets the combo.
                if (!AskResolutionChange(axis, value)) {
                    RaiseResolutionLater();
                    return;
                }
                axis.AxisProperties.ResolutionK37 = value;
            }
        }

        /// <summary>RT3D-109 (§5.24): follow a Properties edit onto the screen immediately.</summary>
        private void Axis_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only the listed names act. MotorK37, ShowsNeedLoading, ShowsLoadedAt and Motor
            // refresh the resolution fields for the selected axis and return; IsConnected falls
            // through to the full refresh below.
            switch (e.PropertyName) {
                case "MotorK37":
                case "ShowsNeedLoading":
                case "ShowsLoadedAt":
                case "Motor":
                    if (sender != SelectedItem) return;            // another axis's motor: not this screen's business
                    RaiseResolution();
                    return;
                case "IsConnected":
                    // The motor says it on its own thread: the commands are the UI thread's.
                    if (!dispatcher.CheckAccess()) {
                        // Re-posts the same call to the dispatcher captured at construction. There
                        // CheckAccess passes and the break is reached.
                        dispatcher.BeginInvoke(new Action(() => Axis_PropertyChanged(sender, e)));
                        return;
                    }
                    break;
                default:
                    return;
            }

            // Runs for the IsConnected change of any axis, selected or not, since CanLoadAllMotors
            // depends on every axis's connection.
            this.RaisePropertyChanged("SelectedItem");
            RaiseModelMeaning();
            this.LoadMotorAllCommand.RaiseCanExecuteChanged();
            this.LoadMotorCommand.RaiseCanExecuteChanged();
            this.ConnectCommand.RaiseCanExecuteChanged();
            this.DisconnectCommand.RaiseCanExecuteChanged();
            this.GoHomeAxisCommand.RaiseCanExecuteChanged();
            this.HomeAxisCommand.RaiseCanExecuteChanged();
            this.WriteHomeParametersCommand.RaiseCanExecuteChanged();
            this.ReadAxisHomeParameters.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Update the TreeView collection if axes are added to the project
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Axes_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) {
            // Only Add and Remove are handled. Replace, Move and Reset change nothing here.
            switch (e.Action) {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add: {
                        // NewStartingIndex can be -1. A valid index inserts in place, and index++
                        // keeps several new axes in order, so two added at 2 land at 2 and 3. Any
                        // other index appends.
                        int index = e.NewStartingIndex;
                        AxisTreeItem added = null;

                        foreach (Axis axis in e.NewItems) {
                            axis.PropertyChanged += Axis_PropertyChanged;
                            axis.AxisHomingParameters.ErrorsChanged += Homing_ErrorsChanged;

                            added = new AxisTreeItem(axis, this);

                            if (index >= 0 && index <= axisTreeItems.Count)
                                axisTreeItems.Insert(index++, added);
                            else
                                axisTreeItems.Add(added);
                        }

                        // The last added item is selected. If NewItems was empty, the last item in
                        // the list is selected instead.
                        if (added != null) {
                            added.IsSelected = true;
                        }
                        else if (axisTreeItems.Count > 0) {
                            axisTreeItems[axisTreeItems.Count - 1].IsSelected = true;
                        }
                    }
                    break;
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove: {
                        foreach (Axis axis in e.OldItems) {
                            int selectedAxisIndex = -1;

                            // Remove ALL AxisTreeItems that contain this current project 
                            // (should be only one based on the implementation logic, but more can be removed if necessary)
                            var axisToRemove = axisTreeItems.Where(x => x.Axis.Id.Equals(axis.Id)).ToList();
                            foreach (AxisTreeItem item in axisToRemove) {
                                // Mark index of
                                if (item.IsSelected) {
                                    // The item before the removed one is remembered, clamped to 0.
                                    // Removing B (index 1) from A,B,C reselects A. Removing A
                                    // (index 0) reselects B, which is index 0 after the removal.
                                    selectedAxisIndex = Math.Max(0, axisTreeItems.IndexOf(item) - 1);
                                }

                                item.IsSelected = false;
                                
                                // Remove events
                                axis.PropertyChanged -= Axis_PropertyChanged;
                                axis.AxisHomingParameters.ErrorsChanged -= Homing_ErrorsChanged;
                                
                                // Remove from collection
                                axisTreeItems.Remove(item);
                            }

                            // With no items left the selection is cleared and the whole handler
                            // returns.
                            if (axisTreeItems.Count == 0) {
                                SelectedItem = null;
                                return;
                            }
                            else if (selectedAxisIndex >= 0 && selectedAxisIndex < axisTreeItems.Count) {
                                axisTreeItems[selectedAxisIndex].IsSelected = true;
                            }
                            
                            // If the data service still holds the removed axis, the selection is
                            // cleared.
                            if (SelectedItem?.Equals(axis) ?? false)
                                SelectedItem = null; // this will force what to do with associated GUI elements
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// The command predicate ensures SelectedItem is non-null and not yet connected before this
        /// runs. The await leaves progress reporting to the connection service.
        /// </summary>
        private async void Connect() {
            if (SelectedItem.IsConnected)
                return;
            
            await this.cService.ConnectWithProgressAsync(SelectedItem);
        }

        private void Disconnect()
        {
            if (!SelectedItem.IsConnected)
                return;

            // The true argument is passed through unchanged to the service's Disconnect.
            cService.Disconnect(SelectedItem, true);
        }
        private readonly IConnectionService cService;
        /// <summary>
        /// Captured on the thread that constructs the view model. Axis_PropertyChanged marshals
        /// IsConnected changes back to it.
        /// </summary>
        private readonly Dispatcher dispatcher = Dispatcher.CurrentDispatcher;

        private void GoHomeAxis() {
            // Writes a fixed raw string to the motor with no homing checks. It is reachable only
            // when the selected axis is connected.
            SelectedItem.Motor.Write("|1\r");
        }

        /// <summary>
        /// The Homing section's commands are greyed while the page has unresolved
        /// errors (RT3D-30, RT3D-73).
        /// </summary>
        private bool CanHomeAxis() {
            // Also disabled while the homing parameters have errors. Homing_ErrorsChanged
            // re-queries both homing commands when validation changes.
            return SelectedItem != null && SelectedItem.IsConnected
                && !SelectedItem.AxisHomingParameters.HasErrors;
        }

        /// <summary>
        /// A step count goes to the controller exactly as typed, so a value that does not
        /// fit the motor must not be sent at all.
        /// </summary>
        private bool HomingFitsMotor(Axis axis) {
            // Checks the homing values against the axis's motor units. On failure an error dialog
            // is shown and false stops the caller before anything reaches the motor.
            if (axis.AxisHomingParameters.FitsMotorAt(axis.MotorUnits)) return true;

            dialogService.MessageDialog(ErrorStrings.HomingOutOfRange, MessageKind.Error);
            return false;
        }

        private void Homing_ErrorsChanged(object sender, DataErrorsChangedEventArgs e) {
            HomeAxisCommand.RaiseCanExecuteChanged();
            WriteHomeParametersCommand.RaiseCanExecuteChanged();
        }

        private void WriteHomeParameters() {
            var mc = SelectedItem.Motor;
            var ahp = SelectedItem.AxisHomingParameters;

            // The range check runs before the cached K values are assigned, so a rejected set
            // leaves them as they were.
            if (!HomingFitsMotor(SelectedItem)) return;

            var units = SelectedItem.MotorUnits;

            // RT3D-172: K42 is converted for the firmware in the motor before it is sent.
            mc.CML.HomeSensor = (short)ahp.K27HomingInput;
            // The motor's cached values are set first, and the command text is then built from
            // them.
            mc.K[45] = (short)ahp.K45HomingDirection;
            mc.K[46] = (short)ahp.K46HomingMethod;   
            mc.K[47] = (short)ahp.K47HomingTorque;
            // K48 and K42 are derived for the axis's motor units, and K42 is further converted for
            // the motor's firmware by K42ToSend.
            mc.K[48] = (short)ahp.K48For(units);
            mc.K[42] = (short)K42ToSend(SelectedItem, ahp);

            // Six assignments, each ending in a carriage return; a direction of 1 starts the text
            // with K45.1=1. K27 is read from mc.K after HomeSensor was set above.
            string cmd = "K45.1=" + mc.K[45].ToString() + "\r" +
                            "K46.1=" + mc.K[46].ToString() + "\r" +
                            "K47.1=" + mc.K[47].ToString() + "\r" +
                            "K48.1=" + mc.K[48].ToString() + "\r" +
                            "K42.1=" + mc.K[42].ToString() + "\r" +
                            "K27.1=" + mc.K[27].ToString() + "\r";

            // All six assignments go out in a single Write.
            mc.Write(cmd);
        }

        private void HomeAxis() {
            var axis = SelectedItem;
            var ahp = axis.AxisHomingParameters;

            if (!HomingFitsMotor(axis)) return;

            // Passes the same values as WriteHomeParameters, including the unit and firmware
            // conversions, as arguments to Home in this order.
            axis.Motor.CML.Home(
                (short)ahp.K45HomingDirection,
                (short)ahp.K46HomingMethod,
                (short)ahp.K27HomingInput,
                (short)ahp.K47HomingTorque,
                (short)ahp.K48For(axis.MotorUnits),
                (short)K42ToSend(axis, ahp)
            );
        }

        /// <summary>
        /// RT3D-172: the K42 sent down the wire is converted to the value the motor's
        /// firmware version uses to read K42.
        /// </summary>
        private static int K42ToSend(Axis axis, AxisHomingParameters ahp) {
            // The firmware type comes from the motor's EEP data. A shown value that converts to
            // itself is sent without a log line.
            int eepType = axis.Motor.EEP.eepType;

            int shown = ahp.K42For(axis.MotorUnits);
            int sent = AxisHomingParameters.K42ToSend(shown, eepType);

            if (sent != shown)
                Log.InfoFormat("Homing: {0}'s motor has version {1} firmware: K42 {2} sent as {3} (RT3D-172)",
                    axis.Name, eepType, shown, sent);

            return sent;
        }

        private void ResetResponsiveness() {
            var axis = SelectedItem;
            if (axis == null) return;
            // Restores the filter time from the application settings. Nothing is written to the
            // motor here.
            axis.AxisProperties.ControllerFilterMs = Settings.Default.AxisControllerFilterMs;
        }

        /// <summary>
        /// RT3D-172: K42 is read with the meaning of its motor (RT3D-69).
        /// </summary>
        private void ReadHomeParameters() {
            var axis = SelectedItem;

            // The reverse of WriteHomeParameters: it copies the motor's cached K values into the
            // homing parameters. K48 and K42 go through setters that take the motor units, so they
            // are interpreted in this axis's units.
            axis.AxisHomingParameters.K45HomingDirection = axis.Motor.K[45];
            axis.AxisHomingParameters.K46HomingMethod = axis.Motor.K[46];
            axis.AxisHomingParameters.K47HomingTorque = axis.Motor.K[47];
            axis.AxisHomingParameters.SetK48(axis.Motor.K[48], axis.MotorUnits);
            axis.AxisHomingParameters.K27HomingInput = axis.Motor.CML.HomeSensor;
            axis.AxisHomingParameters.SetK42(axis.Motor.K[42], axis.MotorUnits);
        }
    }
}
