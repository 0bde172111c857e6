using System;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using log4net;
using System.Linq;
using CyreNia.Services;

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

        private readonly RecordSelections recordSelections = new RecordSelections();

        #endregion

        #region Constructor

        public MainViewModel(IConnectionService connectionService, IDataService dataService, IDialogService dialogService, CreateChartManager createChartManager, IMediaService mediaService) : base(dataService, dialogService)
        {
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

            this.RecordCommand = new RelayCommand(Record, () => RecordEnabled);

            Messenger.Default.Register<ConnectionsChangedMessage>(this, m => RaisePropertyChanged("RecordEnabled"));
            Messenger.Default.Register<RecordingCompleteMessage>(this, m => RecordComplete());
            Messenger.Default.Register<RecordEditCompleteMessage>(this, m => RecordEditComplete());
        }

        #endregion

        #region Commands

        public RelayCommand RecordCommand { get; private set; }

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
                return (dataService.SelectedShow != null && dataService.SelectedShow.Profiles.FirstOrDefault(x => x.Axis.IsConnected) != null) && !isRecording;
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
                IsRecording = true;

                RecordViewModel = new RecordViewModel(dataService, dialogService, createChartManager, mediaService, recordSelections);

                RaisePropertyChanged("RecordEnabled");

                dataService.CreateMode = CreateModes.Record;
            }
        }

        protected override void SelectedProjectChanged()
        {
            recordSelections.Clear();
        }

        private void RecordComplete()
        {
            IsRecording = false;

            RecordViewModel = null;
            CreateChartManager.Reset();

            RaisePropertyChanged("RecordEnabled");
        }

        private void RecordEditComplete()
        {
            dataService.Mode = Modes.Create;
            dataService.CreateMode = CreateModes.Create;

            this.recordEditViewModel = null;
            CreateChartManager.Reset();
        }

        #endregion

        #region Cleanup

        public override void Cleanup()
        {
            try
            {
                if (recordEditViewModel != null)
                    recordEditViewModel.Cleanup();
                if (recordViewModel != null)
                    recordViewModel.Cleanup();

                base.Cleanup();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
