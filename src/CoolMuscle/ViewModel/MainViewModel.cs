/*
 * Coordinates recording and editing of takes on the Create page, holding at most one recording
 * view model and one edit view model at a time. The Record and RecordEdit commands create these
 * child models and switch the data service's create mode. Messenger notifications for a finished
 * recording or edit then drop the child model and reset the chart manager. RecordEnabled and
 * RecordEditEnabled are derived from the data service's selection, axis connection state and these
 * children, and they gate the commands. The selected tab and the data service's Mode are kept in
 * step in both directions, through the TabIndex setter and the ModeChanged hook from the base
 * class.
 */
using System;
using CommonServiceLocator;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using System.Linq;
using CyreNia.Generate;
using CyreNia.Model;
using CyreNia.Services;
using CyreNia.ViewModel.Generate;

namespace CyreNia.ViewModel
{
    public sealed class MainViewModel : MyViewModelBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MainViewModel));

        #region Private fields

        private CreateChartManager createChartManager;
        private IConnectionService connectionService;
        private readonly IMediaService mediaService;
        private bool isRecording;
        private RecordEditViewModel recordEditViewModel;
        private RecordViewModel recordViewModel;
        private int tabIndex;

        /// <summary>
        /// One selection set shared by every RecordViewModel this model creates; it is emptied when
        /// the project changes.
        /// </summary>
        private readonly RecordSelections recordSelections = new RecordSelections();

        #endregion

        #region Constructor

        public MainViewModel(IConnectionService connectionService, IDataService dataService, IDialogService dialogService, CreateChartManager createChartManager, IMediaService mediaService) : base(dataService, dialogService)
        {
            // Only these two services are checked here; dataService and dialogService are checked
            // by the base constructor, and mediaService is passed on unchecked.
            if (connectionService == null || createChartManager == null)
            {
                throw new ArgumentNullException("connectionService", "Connection Service or CreateChart Manger is null");
            }
            this.connectionService = connectionService;
            this.createChartManager = createChartManager;
            this.mediaService = mediaService;

            this.isRecording = false;

            this.recordEditViewModel = null;
            this.recordViewModel = null;

            // The CanExecute lambdas read the enabled properties each time they are evaluated, so
            // the commands follow recording state and selection.
            this.RecordCommand = new RelayCommand(Record, () => RecordEnabled);
            this.RecordEditCommand = new RelayCommand(RecordEdit, () => RecordEditEnabled);

            // A change in connections can change whether any profile's axis is connected, so
            // RecordEnabled is re-raised for bindings.
            Messenger.Default.Register<ConnectionsChangedMessage>(this, m => RaisePropertyChanged("RecordEnabled"));
            Messenger.Default.Register<RecordingCompleteMessage>(this, m => RecordComplete());
            Messenger.Default.Register<RecordEditCompleteMessage>(this, m => RecordEditComplete());
            // Runs once at construction so the tab and create mode match whatever mode the data
            // service already holds.
            ModeChanged();
        }

        #endregion

        #region Commands

        public RelayCommand RecordCommand { get; private set; }

        public RelayCommand RecordEditCommand { get; private set; }

        #endregion

        #region Public properties

        public CyreNia.Model.Project Project
        {
            get
            {
                return dataService.SelectedProject;
            }
        }

        public CreateChartManager CreateChartManager
        {
            get { return createChartManager; }
        }

        public RecordEditViewModel RecordEditViewModel
        {
            get
            {
                return recordEditViewModel;
            }

            private set
            {
                // Setting null cleans up the current edit model before it is replaced.
                if (value == null && recordEditViewModel != null)
                {
                    recordEditViewModel.Cleanup();
                }

                Set(ref recordEditViewModel, value);
            }
        }

        public bool IsRecording
        {
            get
            {
                return isRecording;
            }
            set
            {
                Set(ref isRecording, value);
            }
        }

        public RecordViewModel RecordViewModel
        {
            get
            {
                return recordViewModel;
            }
            private set
            {
                Set(ref recordViewModel, value);
            }
        }

        public Boolean RecordEnabled
        {
            get
            {
                // The show must have at least one profile whose axis is connected, and no
                // recording may be running.
                return (dataService.SelectedShow != null && dataService.SelectedShow.Profiles.FirstOrDefault(x => x.Axis.IsConnected) != null) && !isRecording;
            }
        }

        // The points of the selected profile's take can be edited from the Create page, with nothing
        // recorded or edited already.
        public bool RecordEditEnabled
        {
            get
            {
                Profile profile = dataService.SelectedProfile;
                // The recordEditViewModel check keeps a second edit from starting while one is
                // open.
                return profile != null && profile.Axis != null && profile.RecordedSample != null && profile.RecordedSample.Count > 0
                    && !isRecording && recordEditViewModel == null;
            }
        }

        public int TabIndex
        {
            get
            {
                return tabIndex;
            }
            set
            {
                Set(ref tabIndex, value);

                // Index 3 leaves the mode unchanged; any other index is cast straight to Modes, so
                // tab order must match the enum's numeric values, e.g. index 1 becomes (Modes)1.
                if (tabIndex != 3)
                    dataService.Mode = (Modes)TabIndex;
            }
        }

        #endregion

        #region Private methods

        private void Record()
        {
            if (isRecording == false)
            {
                // Setting IsRecording raises only its own change, so RecordEnabled is raised
                // separately below.
                IsRecording = true;

                RecordViewModel = new RecordViewModel(dataService, dialogService, createChartManager, mediaService, recordSelections);

                RaisePropertyChanged("RecordEnabled");

                dataService.CreateMode = CreateModes.Record;
            }
        }

        // Edits the selected profile's take: its speeds where the chart shows only the speed pane, else
        // its positions, which its axis's point Ask can change too.
        private void RecordEdit()
        {
            // Re-checks the guard so a direct call with no take to edit does nothing.
            if (!RecordEditEnabled)
                return;

            Profile profile = dataService.SelectedProfile;
            // Speeds are edited when the position pane is hidden; with it shown, positions are
            // edited.
            bool isSpeed = !createChartManager.PositionPane;
            AiModelChooser chooser = new AiModelChooser(AiWindow.Ask);
            // The client factory is a lambda, so the API key is loaded and the chooser's current
            // choice is read only when the factory is invoked, not here; the same chooser is
            // handed to the edit model.
            PointAsk ask = new PointAsk(AskAxis.Of(profile.Axis, EditScope.OptionsChartRange()), dataService.SelectedShow.Name,
                () => new ShowModelClient(ApiKeyStore.Load(), () => ModelTask.Show.With(chooser.Choice)),
                CostLog.DefaultPath, new FileJanitor(FileJanitor.DefaultPath),
                token => ServiceLocator.Current.GetInstance<ModelViewModel>().ForShowAi());

            // The mode is switched before Initialize; on failure it goes back to Create and the
            // edit model is cleaned up without being stored, so RecordEditEnabled stays true.
            dataService.CreateMode = CreateModes.Edit;
            RecordEditViewModel edit = new RecordEditViewModel(profile, dataService, dialogService, createChartManager, isSpeed, ask, chooser);
            if (!edit.Initialize())
            {
                Log.WarnFormat("Edit: the points of {0} can't be edited", profile.Name);
                edit.Cleanup();
                dataService.CreateMode = CreateModes.Create;
                return;
            }
            Log.InfoFormat("Edit: the {0} of {1}", isSpeed ? "speeds" : "positions", profile.Name);
            RecordEditViewModel = edit;
        }

        // The Create page opens on the show, as recording and editing leave it; the tabs follow a mode set in code.
        protected override void ModeChanged()
        {
            if (Equals(dataService.Mode, Modes.Create) && Equals(dataService.CreateMode, CreateModes.Normal))
                dataService.CreateMode = CreateModes.Create;
            if (dataService.Mode != Modes.Normal && tabIndex != (int)dataService.Mode)
            {
                // The field is set directly and the change raised by hand so the TabIndex setter
                // does not write the mode back to the data service; Normal mode leaves the tab
                // where it is.
                tabIndex = (int)dataService.Mode;
                RaisePropertyChanged("TabIndex");
            }
        }

        protected override void SelectedProjectChanged()
        {
            // Selections from the previous project are not carried into recordings of the new one.
            recordSelections.Clear();
        }

        private void RecordComplete()
        {
            IsRecording = false;

            RecordViewModel = null;
            // The chart manager is reset after the recording view model is dropped, and
            // RecordEnabled is raised because isRecording is false again.
            CreateChartManager.Reset();

            RaisePropertyChanged("RecordEnabled");
        }

        private void RecordEditComplete()
        {
            // Mode is set back to Create before the create mode, and the field is cleared
            // directly, so the property setter's Cleanup call is not made here.
            dataService.Mode = Modes.Create;
            dataService.CreateMode = CreateModes.Create;

            this.recordEditViewModel = null;
            RaisePropertyChanged("RecordEditViewModel");
            CreateChartManager.Reset();
        }

        #endregion

        #region Cleanup

        public override void Cleanup()
        {
            try
            {
                // Child models are cleaned up before base.Cleanup removes the data service
                // subscription.
                if (recordEditViewModel != null)
                    recordEditViewModel.Cleanup();
                if (recordViewModel != null)
                    recordViewModel.Cleanup();

                // Any exception is swallowed; one thrown by a child's Cleanup means base.Cleanup
                // is not reached.
                base.Cleanup();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
