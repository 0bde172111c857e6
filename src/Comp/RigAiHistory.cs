using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CyreNia.Model
{
    /// <summary>
    /// The assistant's history, carried in the rig's document: the last turns, oldest first, kept to the last ten.
    /// </summary>
    [DataContract(Name = "CyreNiaRigAiHistoryV1", Namespace = "")]
    public sealed class RigAiHistory
    {
        /// <summary>How many turns the document keeps: the last ten, the oldest dropped when another is added</summary>
        public const Int32 VersionsKept = 10;
        /// <summary>The turns, oldest first</summary>
        [DataMember(Name = "v", IsRequired = false, EmitDefaultValue = false)]
        private List<RigAiVersion> versions;

        public RigAiHistory()
        {
        }

        /// <summary>The document's turns, oldest first</summary>
        public IList<RigAiVersion> Versions
        {
            get
            {
                // The list can be null, because DataContract deserialization runs no constructor
                // and a null list is not written. The read-only wrapper keeps callers from
                // changing the turns.
                return (this.versions ?? new List<RigAiVersion>()).AsReadOnly();
            }
        }

        /// <summary>The history with another turn added -- the oldest turns dropped beyond the ten kept</summary>
        public RigAiHistory With(RigAiVersion version)
        {
            // Builds a new history and leaves this one unchanged. With ten turns, adding one gives
            // eleven, and the oldest is dropped to leave ten. A loaded history of more than ten is
            // cut to ten as well.
            List<RigAiVersion> kept = this.Versions.ToList();
            kept.Add(version);
            while (kept.Count > RigAiHistory.VersionsKept)
            {
                kept.RemoveAt(0);
            }

            return new RigAiHistory { versions = kept };
        }

        /// <summary>The same history with each turn's paths mapped, for a copy saved elsewhere</summary>
        public RigAiHistory MapPaths(Func<String, String> map)
        {
            return new RigAiHistory { versions = this.Versions.Select(v => v.MapPaths(map)).ToList() };
        }

        /// <summary>A fingerprint of the history -- each turn's request, summary and number</summary>
        public String Fingerprint
        {
            get
            {
                // Fields are joined by \x1 and turns by \x2. A history with no turns gives "".
                return String.Join("\x2", this.Versions.Select(v => v.Request + "\x1" + v.Summary + "\x1" + v.Number));
            }
        }
    }
}
