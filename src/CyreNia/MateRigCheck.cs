namespace CyreNia
{
    /// <summary>
    /// How far one build of a mate assembly is from another, over a run of poses.
    /// </summary>
    public sealed class MateRigCheck
    {
        /// <summary>The farthest any one part is between the poses, in millimetres.</summary>
        public double WorstMm { get; internal set; }

        /// <summary>The biggest any of its rotations is between the poses, in degrees.</summary>
        public double WorstDegrees { get; internal set; }

        /// <summary>Where that was worst.</summary>
        public string Where { get; internal set; }

        /// <summary>How many poses were compared.</summary>
        public int Poses { get; internal set; }

        /// <summary>Whether the two ended up in the same place, to within a tenth.</summary>
        public bool Same { get { return WorstMm <= 0.1 && WorstDegrees <= 0.1; } }
    }
}
