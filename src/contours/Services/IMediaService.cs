using System;
using System.ComponentModel;

namespace CyreNia.Services
{
    /// <summary>The video or sound a show plays to, kept in step with runs and recordings.</summary>
    public interface IMediaService : INotifyPropertyChanged
    {
        /// <summary>Whether there is media to play.</summary>
        bool HasMedia { get; }

        bool IsPlaying { get; }

        /// <summary>Whether the video is shown in a window of its own.</summary>
        bool IsPoppedOut { get; set; }

        /// <summary>How long the media lasts, when it is known.</summary>
        TimeSpan? Duration { get; }

        void Play();

        void PlayFromStart();

        void Pause();

        void Stop();

        void Cleanup();
    }
}
