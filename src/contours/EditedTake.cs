using System;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>An edit to a take sent over from the instrument panel: a profile's
    /// positions, one per interval, drawn as a track over the recording.
    /// </summary>
    public sealed class EditedTake
    {
        private IAxisTrack track;
        private bool trackBuilt;

        public EditedTake(Guid profileId, System.Collections.Generic.IList<double> positions,
            int intervalMs)
        {
            ProfileId = profileId;
            // Copied into an array, so later changes to the sent list do not reach the track; a
            // null list becomes empty rather than null.
            Positions = positions != null
                ? System.Linq.Enumerable.ToArray(positions) : new double[0];
            IntervalMs = intervalMs;
        }

        /// <summary>Makes one of what came over, or null for no message.</summary>
        public static EditedTake From(EditedTakeMessage message)
        {
            return message == null ? null
                : new EditedTake(message.ProfileId, message.Markers, message.IntervalMs);
        }

        /// <summary>Which profile this is for.
        /// </summary>
        public Guid ProfileId { get; private set; }

        /// <summary>The values of the motion, one per interval.</summary>
        public double[] Positions { get; private set; }

        public int IntervalMs { get; private set; }

        /// <summary>Whether this is for the given profile.
        /// </summary>
        public bool IsFor(Profile profile)
        {
            return profile != null && profile.Id == ProfileId;
        }

        /// <summary>The positions as a track (see [PathBuilder.TrackOf]).
        /// Built once.
        /// </summary>
        public IAxisTrack Track
        {
            get
            {
                // A flag rather than a null check, so a null result from TrackOf is also kept and
                // not rebuilt on every read.
                if (!trackBuilt)
                {
                    track = PathBuilder.TrackOf(Positions, IntervalMs);
                    trackBuilt = true;
                }
                return track;
            }
        }
    }

    /// <summary>What the path should be showing just now - an edited take the panel has
    /// sent, or nothing. A take that comes in while a value is being typed is held back
    /// until typing stops.
    /// </summary>
    public sealed class EditedTakeWatch
    {
        private EditedTake held;
        private bool typing;

        /// <summary>The edited take to be drawn, or null.</summary>
        public EditedTake Take { get; private set; }

        /// <summary>Whether the player is entering a position by hand.
        /// </summary>
        public bool Typing { get { return typing; } }

        /// <summary>A take the panel has edited - held while a value is being typed, and
        /// shown when the player is finished.
        /// Returns true when the path should be redrawn with it now.</summary>
        public bool Edited(EditedTakeMessage message)
        {
            EditedTake take = EditedTake.From(message);
            // While typing only the newest take is held, each replacing the last; a null message
            // drops the held one and leaves Take as it was.
            if (typing) { held = take; return false; }
            Take = take;
            return true;
        }

        /// <summary>The player started or stopped typing a position - when they stop, a
        /// held take is shown.
        /// Returns true when the path should be redrawn.</summary>
        public bool TypingChanged(bool on)
        {
            typing = on;
            // Starting to type, or stopping with nothing held, leaves Take as it is and asks for
            // no redraw.
            if (on || held == null) return false;
            Take = held;
            held = null;
            return true;
        }

        /// <summary>Forgets the take, any held one and the typing.
        /// </summary>
        public void Clear()
        {
            Take = null;
            held = null;
            typing = false;
        }
    }

    /// <summary>Where a profile puts its axis at a moment in time.
    /// </summary>
    public static class ShowPositions
    {
        /// <summary>Where the profile's axis is at <paramref name="seconds"/>, taken off a
        /// track through its markers - or nothing when there is no track.
        /// </summary>
        public static double? At(Profile profile, double seconds)
        {
            int intervalMs;
            IAxisTrack track = PathBuilder.TrackOf(
                PathBuilder.MarkersOf(profile, out intervalMs), intervalMs);
            // Negative times read as 0; seconds go to whole milliseconds, rounded to nearest, so
            // 1.2346 s is read at 1235 ms.
            return track == null ? (double?)null
                : track.ValueAt((int)Math.Round(Math.Max(0d, seconds) * 1000d));
        }

        /// <summary>As <see cref="At(Profile, double)"/>, but read off the edited take when
        /// it is for this profile (see [EditedTake]).
        /// </summary>
        public static double? At(Profile profile, double seconds, EditedTake edited)
        {
            // An edit for another profile, or none, falls back to the profile's own markers.
            if (edited == null || !edited.IsFor(profile))
                return At(profile, seconds);
            IAxisTrack track = edited.Track;
            return track == null ? (double?)null
                : track.ValueAt((int)Math.Round(Math.Max(0d, seconds) * 1000d));
        }

    }
}
