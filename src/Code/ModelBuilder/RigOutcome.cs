using System.Collections.Generic;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>Everything that came back from a finished session, before anything is shown to the user.</summary>
    internal sealed class RigOutcome
    {
        /// <summary>
        /// Null whenever Assess returned before running the check.
        /// </summary>
        public RigCheckResult Check;

        /// <summary>What each of the poses the check ran sets, in the order the rig asked for them.</summary>
        public List<string> PoseLabels = new List<string>();

        /// <summary>Axis values the check couldn't set, and why - they mean the rig's view isn't the one it asked for.</summary>
        public List<string> PoseNotes = new List<string>();
        public ModelReply Reply;
        /// <summary>
        /// Filled by every step, separately from Failure. An outcome can carry problems with no
        /// Failure, and still hold a model.
        /// </summary>
        public List<string> Problems = new List<string>();

        public bool Fixable;

        public bool Declined;

        public bool NeedsModel;

        /// <summary>Something that had to stop short of showing a model.</summary>
        public string Failure;
        public string RigJson;
        public RigSpecResult Applied;

        /// <summary>
        /// The model the session saved, when it saved one (null when it only touched the
        /// rig.json), together with its model.glb and model.py bytes.
        /// </summary>
        public ModelScene Model;
        /// <summary>
        /// Assess sets both together with Model only. ScriptBytes can still be null when no
        /// model.py came back. ModelMm is set for a change too, to the current scale, and is used
        /// to size the check.
        /// </summary>
        public byte[] ModelBytes;
        public byte[] ScriptBytes;

        /// <summary>True when the model came back as a new model - none of the old parts' keys kept. Nothing of the old one rides along, bodies included.</summary>
        public bool IsNewModel;

        /// <summary>What the replacement's dimensions are in. Only meaningful for a new model.</summary>
        public double ModelMm;

        /// <summary>Where the replacement's up runs. Only meaningful for a new model.</summary>
        public ModelUp ModelUp;

        /// <summary>
        /// Only Failure is set. The lists stay empty and the model and rig fields stay null.
        /// </summary>
        public static RigOutcome Fatal(string failure) => new RigOutcome() { Failure = failure };
    }
}
