using System;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The part of the show the time chart shows.
    /// </summary>
    public interface ITimeWindow
    {
        /// <summary>The first second shown.</summary>
        double WindowStart { get; }

        /// <summary>The last second shown.</summary>
        double WindowEnd { get; }

        /// <summary>How long the whole timeline is, in seconds.</summary>
        double Length { get; }

        /// <summary>Raised when the part shown changes.</summary>
        event EventHandler WindowChanged;
    }
}
