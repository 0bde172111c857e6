using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia.Import
{
    /// <summary>
    /// Draws a path from the columns now under the pickers, without reading the file again.
    /// </summary>
    public static class ImportPathPreview
    {
        /// <summary>
        /// The most points the sampler is asked for, however long the tracks are.
        /// </summary>
        public const int MaxPoints = 5000;

        /// <summary>
        /// The mapped axes as a plottable path, or null when fewer than two of them have samples.
        ///
        /// The first group that holds at least two of the axes decides the path; without one,
        /// the first three axes are used.
        /// </summary>
        public static PreviewPath For(
            IList<KeyValuePair<Axis, ImportedTrack>> mapped,
            IEnumerable<AxisGroup> groups)
        {
            // Entries with no axis, no track or no samples are dropped first, so only columns with
            // data count toward the two a path needs.
            var tracks = mapped
                .Where(m => m.Key is not null && m.Value is not null && m.Value.Values.Length > 0)
                .ToList();

            if (tracks.Count < 2)
                return null;

            // A group the user made decides which axes go together.
            foreach (var group in groups ?? Enumerable.Empty<AxisGroup>())
            {
                // FirstOrDefault on a KeyValuePair returns a default pair with a null Key when
                // nothing matches, which is what the test below relies on.
                var x = tracks.FirstOrDefault(m => m.Key.Id == group.XAxisId);
                var y = tracks.FirstOrDefault(m => m.Key.Id == group.YAxisId);
                // A group whose X or Y is unmapped, or that has one axis as both X and Y, is
                // skipped and the next group is tried.
                if (x.Key is null || y.Key is null || ReferenceEquals(x.Key, y.Key))
                    continue;

                // A ZAxisId of Guid.Empty marks a two-axis group, so no Z is looked up.
                var z = group.ZAxisId == Guid.Empty
                    ? default(KeyValuePair<Axis, ImportedTrack>)
                    : tracks.FirstOrDefault(m => m.Key.Id == group.ZAxisId);

                // A Z that is unmapped or repeats X or Y is dropped, and the group still decides
                // the path in 2D rather than being skipped.
                return Build(
                    z.Key is not null && !ReferenceEquals(z.Key, x.Key) && !ReferenceEquals(z.Key, y.Key)
                        ? new[] { x, y, z }
                        : new[] { x, y },
                    group.Name, group.XReversed, group.YReversed, group.ZReversed, group.SameScale);
            }

            // The fallback follows mapping order: two tracks give a 2D path, three or more a 3D
            // path from the first three.
            var axes = tracks.Take(3).ToArray();
            return Build(
                axes,
                groupName: null,
                xReversed: false,
                yReversed: false,
                zReversed: false,
                // One scale for all of them only when their units match.
                sameScale: AxisGroup.UnitsMatch(axes.Select(m => m.Key)));
        }

        private static PreviewPath Build(
            IList<KeyValuePair<Axis, ImportedTrack>> axes,
            string groupName, bool xReversed, bool yReversed, bool zReversed, bool sameScale)
        {
            // Only each track's values and interval reach the sampler; the axes are carried
            // separately in the same order.
            var data = PathSampler.Build(
                axes.Select<KeyValuePair<Axis, ImportedTrack>, IAxisTrack>(
                    a => new SampleTrack(a.Value.Values, a.Value.IntervalMs)).ToList(),
                PathSpan.Longest,
                MaxPoints);

            // Axes stays in the order the tracks were sampled, so Axes[i] names the i-th dimension
            // of Data.
            return new PreviewPath(
                data,
                axes.Select(a => a.Key).ToList(),
                groupName, xReversed, yReversed, zReversed, sameScale);
        }
    }

    /// <summary>
    /// One path, in the terms <see cref="PathData"/> and <see cref="AxisGroup"/> speak.
    /// </summary>
    public sealed class PreviewPath
    {
        public PreviewPath(
            PathData data, IList<Axis> axes,
            string groupName, bool xReversed, bool yReversed, bool zReversed, bool sameScale)
        {
            Data = data;
            Axes = axes;
            GroupName = groupName;
            XReversed = xReversed;
            YReversed = yReversed;
            ZReversed = zReversed;
            SameScale = sameScale;
        }

        public PathData Data { get; private set; }
        public IList<Axis> Axes { get; private set; }
        public string GroupName { get; private set; }
        public bool XReversed { get; private set; }
        public bool YReversed { get; private set; }
        public bool ZReversed { get; private set; }

        /// <summary>
        /// Whether drawing it holds all its axes to one scale.
        /// </summary>
        public bool SameScale { get; private set; }

        public bool Is3D
        {
            // 3D is decided by the count alone, so any three axes read as 3D.
            get { return Axes.Count == 3; }
        }

        /// <summary>What the preview is called: which axes, and the group's name if it has one.</summary>
        public string Caption
        {
            get
            {
                // Axes are joined in path order, the same order as X, Y, Z.
                var axes = string.Join(" / ", Axes.Select(AxisTitles.Position));
                return GroupName is null ? axes : GroupName + ": " + axes;
            }
        }
    }
}
