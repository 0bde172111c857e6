using System.Collections.Generic;

namespace CyreNia
{
    /// <summary>
    /// One drive of a <see cref="MateSolver"/>: a limit mate or a joint with a value, the parts
    /// moving it moves, the group of drives it is solved with, and the drives that fight it.
    /// </summary>
    public sealed class MateDriveInfo
    {
        public MateDriveInfo(Mate mate, int index)
        {
            Mate = mate;
            Index = index;
            Moves = new List<int>();
            Fights = new List<MateDriveInfo>();
            Group = -1;
        }

        public Mate Mate { get; private set; }

        /// <summary>Where the mate stands in the solver's set.</summary>
        public int Index { get; private set; }

        public string Key { get { return Mate.Key; } }

        public bool IsJoint { get { return Mate.IsJoint; } }

        /// <summary>The parts moving the drive moves.</summary>
        public List<int> Moves { get; private set; }

        /// <summary>The group of drives it is solved with; -1 while it moves nothing.</summary>
        public int Group { get; set; }

        /// <summary>Other drives that set the same motion, so that both can't have their way.</summary>
        public List<MateDriveInfo> Fights { get; private set; }
    }
}
