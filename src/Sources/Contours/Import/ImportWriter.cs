using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia.Import
{
    /// <summary>
    /// Turns imported columns into takes.
    ///
    /// An imported column is written as a <see cref="RecordedSample"/>, the same as a
    /// recorded move, so a take behaves the same wherever it came from. Torque is
    /// cleared, because the file never carried it.
    /// </summary>
    public static class ImportWriter
    {
        /// <summary>Writes one mapped column as a take on its axis's track.</summary>
        public static void Write(Profile profile, ImportedTrack track)
        {
            var recorded = profile.RecordedSample;

            // One notification, not five. Writing also draws the spline, so doing this
            // one at a time redraws the plot five times over the same take.
            recorded.BeginUpdate();
            recorded.Interval = track.IntervalMs;
            // ToList makes a new list, so the take does not hold the imported array itself.
            recorded.YValues = track.Values.ToList();
            // Speed is derived from the positions, so it has to follow the YValues assignment.
            recorded.SetSpeedFromPosition();
            recorded.Torque.Clear();
            recorded.EndUpdate();

            profile.ShowSpline = true;
        }

        /// <summary>Adds a show built from the tracks, each onto the axis it names.</summary>
        public static Show NewShow(Project project, string name,
            IDictionary<Guid, ImportedTrack> tracksByAxis)
        {
            var show = new Show(project, name);
            // WriteAll goes by the show's own profiles, so a track for an axis the show has no
            // profile for is not written.
            WriteAll(show, tracksByAxis);

            return show;
        }

        /// <summary>
        /// True when writing these tracks would replace a take already recorded on this show.
        /// </summary>
        public static bool ReplacesTakes(Show show, IEnumerable<Guid> axisIds)
        {
            if (show is null || axisIds is null)
                return false;

            var ids = new HashSet<Guid>(axisIds);
            // Only a profile with recorded samples counts; writing onto an empty take replaces
            // nothing.
            return show.Profiles.Any(p => ids.Contains(p.AxisId) && p.RecordedSample.Count > 0);
        }

        public static void WriteAll(Show show, IDictionary<Guid, ImportedTrack> tracksByAxis)
        {
            // A profile with no track, or a null one, keeps its take as it was.
            foreach (var profile in show.Profiles)
                if (tracksByAxis.TryGetValue(profile.AxisId, out var track) && track is not null)
                    Write(profile, track);
        }

        /// <summary>
        /// A sensible name for a new show made from these files.
        ///
        /// One file keeps its own name; several are named for the prefix they share.
        /// Nameless input returns "Import" rather than an empty string. The result is
        /// made unique among the existing names.
        /// </summary>
        public static string ShowName(IList<string> fileNames, IEnumerable<string> existingNames)
        {
            // Blank file names are dropped first, so they affect neither the single-file name nor
            // the shared prefix.
            var names = fileNames.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

            var name = names.Count == 0 ? "Import" : names[0];
            if (names.Count > 1)
            {
                // Example: "take-a.csv" and "take-b.csv" share "take-", and the trailing separator
                // is trimmed to leave "take".
                var prefix = CommonPrefix(names).TrimEnd(' ', '_', '-', '.');
                // With no shared prefix, the first file's name is kept.
                if (prefix.Length > 0)
                    name = prefix;
            }

            // Trimmed before the uniqueness check, so the name checked is the name returned.
            return Unique(name.Trim(), existingNames);
        }

        public static string Unique(string name, IEnumerable<string> existingNames)
        {
            // Compared ignoring case, so "import" already taken blocks "Import" too.
            var taken = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains(name))
                return name;

            // Example: with "Import" and "Import 2" taken this returns "Import 3". The set is
            // finite, so the loop always ends.
            for (var n = 2; ; n++)
            {
                var candidate = name + " " + n;
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }

        private static string CommonPrefix(IList<string> names)
        {
            var prefix = names[0];
            foreach (var other in names.Skip(1))
            {
                var i = 0;
                // Letters compare case-insensitively, but the prefix keeps the casing of the first
                // name.
                while (i < prefix.Length && i < other.Length
                    && char.ToLowerInvariant(prefix[i]) == char.ToLowerInvariant(other[i]))
                    i++;

                prefix = prefix.Substring(0, i);
            }

            return prefix;
        }
    }
}
