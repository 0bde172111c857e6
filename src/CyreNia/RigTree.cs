using System;
using System.Collections.Generic;
using System.Linq;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// Which body is built on which, worked out from the joints alone. Nothing about a body stores its parent -
    /// the structure is the joints - and the movement composes down this same chain, so the tree and the
    /// motion cannot disagree about who leads. The guards here are for files that state a tree that loops.
    /// </summary>
    public static class RigTree
    {
        /// <summary>The body this one is built on - Guid.Empty for a floating body, one no joint carries.</summary>
        public static Guid ParentOf(ModelRig rig, Guid bodyId)
        {
            RigJoint incoming = rig.JointMoving(bodyId);
            // A parent that is not a body of this rig counts as no parent.
            if (incoming == null || rig.Body(incoming.ParentBody) == null) return Guid.Empty;

            // Followed rather than trusted: a body whose chain loops back on itself is treated as floating.
            var seen = new HashSet<Guid> { bodyId };
            for (Guid step = incoming.ParentBody; step != Guid.Empty;)
            {
                // Meeting a body twice means the chain loops.
                if (!seen.Add(step)) return Guid.Empty;
                RigJoint up = rig.JointMoving(step);
                // The walk stops where ParentOf itself would: at a body no joint moves, or one
                // whose parent is not a body.
                step = up != null && rig.Body(up.ParentBody) != null ? up.ParentBody : Guid.Empty;
            }

            return incoming.ParentBody;
        }

        /// <summary>Every body that has nothing between it and this one.</summary>
        public static IList<RigBody> ChildrenOf(ModelRig rig, Guid parentId)
        {
            return rig.Bodies
                .Where(b => b.Id != parentId && ParentOf(rig, b.Id) == parentId)
                .ToList();
        }

        /// <summary>
        /// Whether a body lies somewhere beneath the given ancestor. Every body lies beneath the empty root.
        /// </summary>
        public static bool IsUnder(ModelRig rig, Guid bodyId, Guid ancestorId)
        {
            if (ancestorId == Guid.Empty) return bodyId != Guid.Empty;
            // This ends because each step follows a chain ParentOf has already checked for loops,
            // and a looping chain gives Guid.Empty.
            for (Guid step = ParentOf(rig, bodyId); step != Guid.Empty; step = ParentOf(rig, step))
            {
                if (step == ancestorId) return true;
            }

            return false;
        }

        /// <summary>What a body could be laid on - everything but itself and its own tree.</summary>
        public static IList<RigBody> ParentChoices(ModelRig rig, RigBody body)
        {
            // A null body leaves every body as a choice. Bodies are compared by reference.
            return rig.Bodies.Where(b => b != body && (body == null || !IsUnder(rig, b.Id, body.Id))).ToList();
        }
    }
}
