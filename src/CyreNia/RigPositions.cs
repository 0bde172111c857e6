using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// The planned value over time of every axis the show's profiles drive.
    /// </summary>
    public sealed class RigTracks
    {
        private readonly Dictionary<Guid, IAxisTrack> tracks = new Dictionary<Guid, IAxisTrack>();
        private readonly Dictionary<Guid, Guid> profiles = new Dictionary<Guid, Guid>();

        private RigTracks()
        {
        }

        /// <summary>How long the longest loaded track runs.</summary>
        public int LengthMs { get; private set; }

        /// <summary>
        /// The plan behind every axis the show's profiles drive, the profile being edited read from the given
        /// markers rather than from its still-unsaved profile.
        /// </summary>
        public static RigTracks Capture(Show show, Guid editProfileId, double[] editMarkers, int editIntervalMs)
        {
            var captured = new RigTracks();
            if (show == null || show.Profiles == null) return captured;

            foreach (Profile profile in show.Profiles)
            {
                // Only the first profile for an axis counts. Later ones on the same axis are
                // skipped.
                if (profile == null || profile.AxisId == Guid.Empty || captured.profiles.ContainsKey(profile.AxisId)) continue;
                // This is recorded before the track is built, so ProfileOf still answers for an
                // axis whose markers give no track.
                captured.profiles[profile.AxisId] = profile.Id;

                double[] markers;
                int markersMs;
                // The editor's markers replace the saved ones only for the edited profile and only
                // when some are given. A null array falls back to the saved profile.
                if (editProfileId != Guid.Empty && profile.Id == editProfileId && editMarkers != null)
                {
                    markers = editMarkers;
                    markersMs = editIntervalMs;
                }
                else
                {
                    markers = PathBuilder.MarkersOf(profile, out markersMs);
                }

                IAxisTrack track = PathBuilder.TrackOf(markers, markersMs);
                if (track == null) continue;

                captured.tracks[profile.AxisId] = track;
                // This stays 0 when no track loads.
                captured.LengthMs = Math.Max(captured.LengthMs, track.LengthMs);
            }

            return captured;
        }

        /// <summary>The profile that drives this axis - empty when none does.</summary>
        public Guid ProfileOf(Guid axisId)
        {
            return profiles.TryGetValue(axisId, out Guid id) ? id : Guid.Empty;
        }

        /// <summary>The plan's figure for an axis at a moment in its own units, null when nothing drives it.</summary>
        public double? PlannedAt(Guid axisId, double ms)
        {
            // Negative times read as 0, and fractions round to the nearest millisecond with halves
            // going to even: 2.5 reads 2 and 3.5 reads 4.
            return tracks.TryGetValue(axisId, out IAxisTrack track)
                ? (double?)track.ValueAt((int)Math.Round(Math.Max(0.0, ms)))
                : null;
        }
    }

    public static class RigPositions
    {
        /// <summary>
        /// What every axis is at, keyed by axis. The live figure where there is one; the plan's where there is
        /// not. An axis neither can answer is left out.
        /// </summary>
        public static Dictionary<Guid, double> At(IEnumerable<Guid> axisIds, RigTracks planned, double ms,
            Func<Guid, double?> live)
        {
            var positions = new Dictionary<Guid, double>();
            foreach (Guid id in axisIds)
            {
                // A repeated axis is asked only once, and the first answer stands.
                if (id == Guid.Empty || positions.ContainsKey(id)) continue;
                double? value = live == null ? null : live(id);
                // A live reading of null, or no live source at all, falls back to the plan.
                if (value == null && planned != null) value = planned.PlannedAt(id, ms);
                if (value != null) positions[id] = value.Value;
            }

            return positions;
        }

        /// <summary>
        /// One joint's reading with its axes answered from a table of positions rather than from their own
        /// motors - or the tried value itself when the joint is the one being tried.
        /// </summary>
        public static double JointValue(RigJoint joint, IDictionary<Guid, double> positions, Guid triedJoint,
            double tried)
        {
            if (joint.Id == triedJoint) return tried;
            // An axis missing from the table is passed on as null rather than as zero.
            return joint.ValueAt(id => positions.TryGetValue(id, out double position) ? (double?)position : null);
        }

        /// <summary>Every axis a rig's joints are moved by, in joint order.</summary>
        public static IEnumerable<Guid> AxesOf(IEnumerable<RigJoint> joints)
        {
            foreach (RigJoint joint in joints)
            {
                // An axis that drives several joints is yielded once per joint. At skips the
                // repeats.
                foreach (Guid axis in joint.DriveAxes()) yield return axis;
            }
        }
    }
}
