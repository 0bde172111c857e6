using System;
using System.Collections.Generic;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// What is needed to move a set of mates.
    /// </summary>
    public sealed class MateRigPlan
    {
        public MateRigPlan()
        {
            // Every collection starts empty, so none of them is ever null.
            Bodies = new List<RigBody>();
            Joints = new List<RigJoint>();
            MatesOff = new List<string>();
            MatesKept = new List<string>();
            Driven = new Dictionary<string, System.Tuple<Guid, int>>();
            Spinners = new HashSet<string>();
        }

        /// <summary>The rigid bodies of the rig.</summary>
        public IList<RigBody> Bodies { get; private set; }

        /// <summary>The joints between the bodies.</summary>
        public IList<RigJoint> Joints { get; private set; }

        public IList<string> MatesOff { get; private set; }

        public IList<string> MatesKept { get; private set; }

        public IDictionary<string, System.Tuple<Guid, int>> Driven { get; private set; }

        public ICollection<string> Spinners { get; private set; }

        public string Problem { get; internal set; }

        /// <summary>
        /// Only the bodies are counted, so a plan with joints, mate lists or a Problem but no
        /// bodies is still empty.
        /// </summary>
        public bool IsEmpty { get { return Bodies.Count == 0; } }
    }
}
