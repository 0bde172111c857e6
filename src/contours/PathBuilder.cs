using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// The path of an axis group in a show: its takes captured, an edited take put in, and the path built
    /// from the curves the motors run through them.
    /// </summary>
    public static class PathBuilder
    {
        /// <summary>
        /// The takes of the group's axes in the show, or null when there is no group or no show.
        /// </summary>
        public static PathSnapshot Capture(AxisGroup group, Show show)
        {
            if (group == null || show == null || show.Profiles == null)
            {
                return null;
            }

            Guid[] axisIds = group.AxisIds.ToArray();
            Guid[] profileIds = new Guid[axisIds.Length];
            double[][] markers = new double[axisIds.Length][];
            int[] intervals = new int[axisIds.Length];
            for (int i = 0; i < axisIds.Length; i++)
            {
                Profile profile = show.Profiles.FirstOrDefault(p => p != null && p.AxisId == axisIds[i]);
                profileIds[i] = profile != null ? profile.Id : Guid.Empty;
                markers[i] = MarkersOf(profile, out intervals[i]);
            }
            return new PathSnapshot(axisIds, profileIds, markers, intervals);
        }

        /// <summary>
        /// The same takes with the one of the given profile replaced by an edited take. The snapshot itself
        /// when no axis of it has that profile.
        /// </summary>
        public static PathSnapshot WithEdit(PathSnapshot snapshot, Guid profileId, double[] markers, int intervalMs)
        {
            if (snapshot == null || profileId == Guid.Empty || !snapshot.ProfileIds.Contains(profileId))
            {
                return snapshot;
            }

            double[][] edited = (double[][])snapshot.Markers.Clone();
            int[] intervals = (int[])snapshot.IntervalsMs.Clone();
            for (int i = 0; i < edited.Length; i++)
            {
                if (snapshot.ProfileIds[i] == profileId)
                {
                    edited[i] = markers == null ? null : (double[])markers.Clone();
                    intervals[i] = intervalMs;
                }
            }
            return new PathSnapshot(snapshot.AxisIds, snapshot.ProfileIds, edited, intervals);
        }

        /// <summary>
        /// The path through the takes, at most <paramref name="maxPoints"/> points long, or null when there is
        /// no take to draw. An axis without a take stays at nought.
        /// </summary>
        public static PathData Build(PathSnapshot snapshot, int maxPoints)
        {
            if (snapshot == null || !snapshot.AnyTake)
            {
                return null;
            }

            List<IAxisTrack> tracks = new List<IAxisTrack>();
            for (int i = 0; i < snapshot.Markers.Length; i++)
            {
                tracks.Add(TrackOf(snapshot.Markers[i], snapshot.IntervalsMs[i]) ?? new ConstantTrack(0d));
            }
            return PathSampler.Build(tracks, PathSpan.Longest, maxPoints);
        }

        /// <summary>
        /// The curve a motor runs through markers one interval apart, or null when there are none. A single
        /// marker, or markers a millisecond apart, are their own values; more are joined by the Catmull-Rom
        /// curve the motor evaluates.
        /// </summary>
        public static IAxisTrack TrackOf(IList<double> markers, int intervalMs)
        {
            if (markers == null || markers.Count == 0)
            {
                return null;
            }
            if (markers.Count == 1 || intervalMs == 1)
            {
                return new SplineTrack(markers.ToArray());
            }
            if (intervalMs < 1)
            {
                return null;
            }
            return new CatmullRomTrack(markers.ToArray(), intervalMs);
        }

        /// <summary>
        /// The markers of a profile's take and their interval, or null and nought when it has no take.
        /// </summary>
        public static double[] MarkersOf(Profile profile, out int intervalMs)
        {
            intervalMs = 0;
            if (profile == null || profile.RecordedSample == null || profile.RecordedSample.Count == 0)
            {
                return null;
            }
            intervalMs = (int)Math.Round(profile.RecordedSample.Interval);
            return profile.RecordedSample.YValues.ToArray();
        }
    }
}
