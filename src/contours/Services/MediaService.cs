/*
 * Plays the selected show's media through one MediaPlayer and exposes HasMedia, IsPlaying and
 * Duration for bindings. It reopens the media whenever the selected show, or that show's media
 * location, changes. The constructor hooks the player's events, the data service's property
 * changes and run messages, then follows the current show; Cleanup removes those hooks. Play seeks
 * to the data service's StartTime only when a flag marks the start time as moved, the media as new
 * or a run as begun; otherwise it resumes where the player stands. Opening is asynchronous:
 * HasMedia stays false until MediaOpened, so play calls made before then do nothing.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using CyreNia.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using log4net;

namespace CyreNia.Services
{
    /// <summary>
    /// Plays the selected show's video or sound (its <see cref="Show.MediaLocation"/>) with WPF's
    /// <see cref="MediaPlayer"/>; the video panel and its pop-out draw it through <see cref="Video"/>.
    /// </summary>
    public class MediaService : ObservableObject, IMediaService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MediaService));

        private readonly IDataService dataService;
        private readonly MediaPlayer player = new MediaPlayer();
        private readonly VideoDrawing drawing;
        private Show show;
        private string opened;
        private bool hasMedia;
        private bool isPlaying;
        private bool isPoppedOut;
        // The next Play starts at dataService.StartTime: it has moved, the media is new, or a run starts
        private bool fromStartTime;

        public MediaService(IDataService dataService)
        {
            if (dataService == null)
                throw new ArgumentNullException("dataService");
            this.dataService = dataService;
            // The 16 by 9 rect gives the brush a shape before any video opens; MediaOpened resizes
            // it to the video's own size.
            drawing = new VideoDrawing { Player = player, Rect = new System.Windows.Rect(0, 0, 16, 9) };
            Video = new DrawingBrush(drawing) { Stretch = Stretch.Uniform };
            player.MediaOpened += Player_MediaOpened;
            player.MediaFailed += Player_MediaFailed;
            player.MediaEnded += Player_MediaEnded;
            dataService.PropertyChanged += DataService_PropertyChanged;
            // A run's music starts where the run starts, even from a cursor that has not moved
            Messenger.Default.Register<ShowRunMessage>(this, m => fromStartTime |= m.Running);
            // Following here hooks the current show and starts opening its media without waiting
            // for a SelectedShow change.
            Follow(dataService.SelectedShow);
        }

        /// <summary>The video as it plays, for the panel and the pop-out to paint with.</summary>
        public Brush Video { get; private set; }

        public bool HasMedia
        {
            get { return hasMedia; }
            private set { Set(ref hasMedia, value, "HasMedia"); }
        }

        public bool IsPlaying
        {
            get { return isPlaying; }
            private set { Set(ref isPlaying, value, "IsPlaying"); }
        }

        public bool IsPoppedOut
        {
            get { return isPoppedOut; }
            set { Set(ref isPoppedOut, value, "IsPoppedOut"); }
        }

        public TimeSpan? Duration
        {
            // Null until media has opened and the player reports a fixed length.
            get { return hasMedia && player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan : (TimeSpan?)null; }
        }

        public void Play()
        {
            if (!hasMedia)
                return;
            // For example, a StartTime of 12500 seeks to 12.5 s; clearing the flag lets a Play
            // after a Pause resume where it paused.
            if (fromStartTime)
                player.Position = TimeSpan.FromMilliseconds(dataService.StartTime);
            fromStartTime = false;
            player.Play();
            IsPlaying = true;
        }

        public void PlayFromStart()
        {
            if (!hasMedia)
                return;
            // Clearing the flag first keeps the inner Play from seeking on to StartTime.
            player.Position = TimeSpan.Zero;
            fromStartTime = false;
            Play();
        }

        public void Pause()
        {
            if (!hasMedia)
                return;
            player.Pause();
            IsPlaying = false;
        }

        public void Stop()
        {
            if (!hasMedia)
                return;
            player.Stop();
            IsPlaying = false;
        }

        public void Cleanup()
        {
            dataService.PropertyChanged -= DataService_PropertyChanged;
            Messenger.Default.Unregister(this);
            // Following null unhooks the show and, when media was open, stops and closes the
            // player and clears HasMedia and IsPlaying.
            Follow(null);
            player.MediaOpened -= Player_MediaOpened;
            player.MediaFailed -= Player_MediaFailed;
            player.MediaEnded -= Player_MediaEnded;
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names are ignored; a StartTime change only marks the next Play to
            // seek.
            if (e.PropertyName == "SelectedShow")
                Follow(dataService.SelectedShow);
            else if (e.PropertyName == "StartTime")
                fromStartTime = true;
        }

        private void Show_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MediaLocation")
                Open();
        }

        private void Follow(Show value)
        {
            if (show != null)
                show.PropertyChanged -= Show_PropertyChanged;
            show = value;
            if (show != null)
                show.PropertyChanged += Show_PropertyChanged;
            Open();
        }

        // The show's media, a path kept relative to the project's folder where it can be.
        private void Open()
        {
            string location = show == null ? null : show.MediaLocation;
            string path = string.IsNullOrEmpty(location) ? null
                : MediaPaths.Resolve(location, Utilities.GetProjectDefaultFilePath(), File.Exists);
            // A repeated notification, or a new show with the same media, leaves playback
            // untouched; two empty locations also compare equal here.
            if (path == opened)
                return;

            player.Stop();
            player.Close();
            IsPlaying = false;
            HasMedia = false;
            opened = path;
            // The first Play of newly opened media then seeks to StartTime.
            fromStartTime = true;
            if (path == null)
                return;

            Log.InfoFormat("Media: opening {0}", path);
            // The path is made absolute because the Uri constructor does not accept a relative
            // file path.
            player.Open(new Uri(Path.GetFullPath(path)));
        }

        private void Player_MediaOpened(object sender, EventArgs e)
        {
            // Opened paused at its start, as a run or a take starts it
            player.Pause();
            // The rect changes only when the media has real video dimensions, so audio-only media
            // leaves it as it was.
            if (player.HasVideo && player.NaturalVideoWidth > 0 && player.NaturalVideoHeight > 0)
                drawing.Rect = new System.Windows.Rect(0, 0, player.NaturalVideoWidth, player.NaturalVideoHeight);
            HasMedia = true;
            // Duration is read from the player, so its change is raised by hand once the length is
            // known.
            RaisePropertyChanged("Duration");
        }

        private void Player_MediaFailed(object sender, ExceptionEventArgs e)
        {
            // The failed path stays in opened, so Open does not retry that location until the
            // show's media changes.
            Log.Warn("Media: " + opened + " can't be played", e.ErrorException);
            IsPlaying = false;
            HasMedia = false;
        }

        private void Player_MediaEnded(object sender, EventArgs e)
        {
            // Only IsPlaying drops; the media stays open, so HasMedia stays true.
            IsPlaying = false;
        }
    }
}
