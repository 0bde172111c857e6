using System;
using System.Linq;

namespace CyreNia
{
    /// <summary>
    /// The takes of an axis group's axes in a show, copied out so that the path can be built from them away
    /// from the project: for each axis of the group, in the order X, Y, Z, its profile in the show and the
    /// markers and interval of its take.
    /// </summary>
    public sealed class PathSnapshot
    {
        internal PathSnapshot(Guid[] axisIds, Guid[] profileIds, double[][] markers, int[] intervalsMs)
        {
            AxisIds = axisIds;
            ProfileIds = profileIds;
            Markers = markers;
            IntervalsMs = intervalsMs;
        }

        /// <summary>The group's axes, in the order X, Y, Z.</summary>
        public Guid[] AxisIds { get; private set; }

        /// <summary>The profile of each axis in the show, or <see cref="Guid.Empty"/> where it has none.</summary>
        public Guid[] ProfileIds { get; private set; }

        /// <summary>The markers of each axis's take, or null where it has none.</summary>
        internal double[][] Markers { get; private set; }

        /// <summary>The interval of each axis's take, in milliseconds.</summary>
        internal int[] IntervalsMs { get; private set; }

        /// <summary>Whether any of the axes has a take to draw.</summary>
        public bool AnyTake
        {
            get { return Enumerable.Range(0, Markers.Length).Any(i => PathBuilder.TrackOf(Markers[i], IntervalsMs[i]) != null); }
        }
    }
}
