using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia
{
    /// <summary>Sent when a take is edited and not yet saved: the profile's positions, one per interval.</summary>
    public class EditedTakeMessage
    {
        public EditedTakeMessage(Guid profileId, IEnumerable<double> markers, int intervalMs)
        {
            ProfileId = profileId;
            Markers = (markers ?? Enumerable.Empty<double>()).ToList().AsReadOnly();
            IntervalMs = intervalMs;
        }

        /// <summary>The profile whose take it is.</summary>
        public Guid ProfileId { get; private set; }

        /// <summary>The positions, one per interval.</summary>
        public IList<double> Markers { get; private set; }

        public int IntervalMs { get; private set; }
    }
}
