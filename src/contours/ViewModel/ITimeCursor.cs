using System;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The time cursor of the Create page, which the other views follow and move.
    /// </summary>
    public interface ITimeCursor
    {
        /// <summary>Where the cursor is, in seconds from the start of the show.</summary>
        double CursorSeconds { get; }

        /// <summary>Puts the cursor at a time, within the show.</summary>
        void MoveCursorTo(double seconds);

        /// <summary>Raised whenever the cursor has moved, however it was moved.</summary>
        event EventHandler CursorMoved;
    }
}
