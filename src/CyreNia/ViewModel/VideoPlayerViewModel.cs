/*
 * Backs a media panel whose four commands hand their work to the shared IMediaService and whose
 * enabled state is worked out again from that service and the data service. Property changes on
 * either service, and the base class's mode, show and test-mode hooks, all lead to
 * RaiseAllCanExecuteChanged, so the buttons follow the current state. TransportAllowed blocks
 * Play, Pause and choosing a file while Record is armed or a test run is on. Cleanup has to be
 * called to drop the two event subscriptions made in the constructor.
 */
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using System;
using System.ComponentModel;
using CyreNia.Localization;
using CyreNia.Services;

namespace CyreNia.ViewModel {
    /// <summary>
    /// Backs the video panel: the show's video or sound, pop-out, and Play / Pause buttons.
    /// </summary>
    /// <remarks>
    ///     The transport moves only the music (see IMediaService).
    /// </remarks>
    public class VideoPlayerViewModel : MyViewModelBase {

        private readonly IMediaService media;

        public VideoPlayerViewModel(
            IDataService dataService,
            IDialogService dialogService,
            IMediaService media
        ) : base(dataService, dialogService) {
            // The constructor subscribes to media straight away, so a null service is refused here
            // instead of failing on that subscription.
            if (media == null) {
                throw new ArgumentNullException("media");
            }

            this.media = media;
            // Both subscriptions are removed in Cleanup; until then the services hold a reference
            // to this view model through the handlers.
            media.PropertyChanged += Media_PropertyChanged;
            dataService.PropertyChanged += DataService_PropertyChanged;

            PlayCommand = new RelayCommand(Play, CanPlay);
            PauseCommand = new RelayCommand(Pause, CanPause);
            TogglePopoutCommand = new RelayCommand(TogglePopout, CanTogglePopout);
            ChooseMediaCommand = new RelayCommand(ChooseMedia, CanChooseMedia);
        }

        public IMediaService Media { get { return media; } }

        public RelayCommand PlayCommand { get; private set; }
        public RelayCommand PauseCommand { get; private set; }
        public RelayCommand TogglePopoutCommand { get; private set; }
        public RelayCommand ChooseMediaCommand { get; private set; }

        /// <summary>
        /// True when the transport may be used: not while Record is armed,
        /// and not during a test run.
        /// </summary>
        public bool TransportAllowed {
            get {
                return !Equals(dataService.CreateMode, CreateModes.Record)
                    && !dataService.InTestRun;
            }
        }

        private void Play() { media.Play(); }
        /// <summary>
        /// IsPlaying decides between this and CanPause, so at most one of Play and Pause is enabled
        /// at a time.
        /// </summary>
        private bool CanPlay() { return media.HasMedia && !media.IsPlaying && TransportAllowed; }

        private void Pause() { media.Pause(); }
        private bool CanPause() { return media.IsPlaying && TransportAllowed; }

        private void TogglePopout() { media.IsPoppedOut = !media.IsPoppedOut; }
        /// <summary>
        /// A panel that is popped out can still be closed after its media has gone.
        /// </summary>
        private bool CanTogglePopout() { return media.HasMedia || media.IsPoppedOut; }

        /// <summary>
        /// The selected show's video or sound, kept relative to the project's folder where it can be.
        /// </summary>
        private void ChooseMedia() {
            string folder = Utilities.GetProjectDefaultFilePath();
            string file = dialogService.ShowOpenFileDialog(folder, UIStrings.VideoFileFilter);
            // A cancelled dialog gives nothing back, and the show's media is left as it was.
            if (string.IsNullOrEmpty(file)) {
                return;
            }
            // Relies on CanChooseMedia having found a selected show.
            dataService.SelectedShow.MediaLocation = MediaPaths.MakeRelative(file, folder);
        }
        private bool CanChooseMedia() { return dataService.SelectedShow != null && TransportAllowed; }

        protected override void ModeChanged() { RaiseAllCanExecuteChanged(); }
        protected override void SelectedShowChanged() { RaiseAllCanExecuteChanged(); }
        protected override void TestModeChanged() { RaiseAllCanExecuteChanged(); }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // These are the two properties TransportAllowed reads, so only they can change which
            // commands are enabled.
            if (e.PropertyName == "CreateMode" || e.PropertyName == "InTestRun") {
                RaiseAllCanExecuteChanged();
            }
        }

        private void Media_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // These are the three media properties the Can methods read.
            if (e.PropertyName == "HasMedia" || e.PropertyName == "IsPlaying"
                || e.PropertyName == "IsPoppedOut") {
                RaiseAllCanExecuteChanged();
            }
        }

        private void RaiseAllCanExecuteChanged() {
            PlayCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            TogglePopoutCommand.RaiseCanExecuteChanged();
            ChooseMediaCommand.RaiseCanExecuteChanged();
        }

        public override void Cleanup() {
            media.PropertyChanged -= Media_PropertyChanged;
            dataService.PropertyChanged -= DataService_PropertyChanged;
            base.Cleanup();
        }
    }
}
