using System;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The time cursor as a show being played moves it.
    /// </summary>
    public interface IShowCursor
    {
        /// <summary>Where the cursor is, in seconds from the start of the show.</summary>
        double CursorSeconds { get; }

        /// <summary>Whether the cursor glides between the motor's reports rather than jumping to each.</summary>
        bool GlideCursor { set; }

        /// <summary>Moves the cursor along with a playing show, without it counting as put there.</summary>
        void PlayCursorTo(double seconds);

        /// <summary>Raised when the cursor is put somewhere by hand or by a view, not by a playing show.</summary>
        event EventHandler CursorPut;
    }
}
