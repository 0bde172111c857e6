using System.Collections.Generic;

namespace CyreNia
{
    /// <summary>What asking the solver for a pose came to.</summary>
    public sealed class MatePoseResult
    {
        public MatePoseResult()
        {
            Unreached = new List<string>();
            AtLimit = new List<MateLimitHit>();
        }

        /// <summary>Some part moved.</summary>
        public bool Moved { get; set; }

        /// <summary>A move ran out of tries before it got there: asking again carries it on.</summary>
        public bool Pending { get; set; }

        /// <summary>A move stopped short with no limit to blame: the linkage locks.</summary>
        public bool Locked { get; set; }

        /// <summary>The drives, by key, that did not get to the value asked of them.</summary>
        public List<string> Unreached { get; private set; }

        /// <summary>The limits that stopped them.</summary>
        public List<MateLimitHit> AtLimit { get; private set; }
    }
}
