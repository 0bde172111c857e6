using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.Model
{
    /// <summary>
    /// What goes with a set of removed bodies: the bodies themselves and the
    /// joints, cables and groups that are collected alongside them.
    /// </summary>
    public sealed class RigRemoval
    {
        private readonly HashSet<Guid> bodyIds;

        internal RigRemoval(IEnumerable<Guid> bodyIds)
        {
            // A null sequence counts as no bodies, and duplicate ids collapse. The set is a copy,
            // so later changes to the caller's sequence do not reach it.
            this.bodyIds = new HashSet<Guid>(bodyIds ?? Enumerable.Empty<Guid>());
            Bodies = new List<RigBody>();
            Joints = new List<RigJoint>();
            Cables = new List<RigCable>();
            Groups = new List<RigPartGroup>();
        }

        /// <summary>A removal that takes nothing.</summary>
        public static RigRemoval None { get { return new RigRemoval(null); } }

        public IList<RigBody> Bodies { get; private set; }
        public IList<RigJoint> Joints { get; private set; }
        public IList<RigCable> Cables { get; private set; }
        public IList<RigPartGroup> Groups { get; private set; }

        /// <summary>Whether the given body is one of those removed.</summary>
        public bool Goes(Guid body) { return bodyIds.Contains(body); }

        public bool IsEmpty
        {
            // This counts only the collected lists. A removal built with body ids but nothing
            // collected is empty, yet Goes still answers true for those ids.
            get { return Bodies.Count + Joints.Count + Cables.Count + Groups.Count == 0; }
        }
    }
}
