namespace CyreNia.Model
{
    /// <summary>
    /// The freedom a joint leaves.  Stored as its number; a rotation is the
    /// default.
    /// </summary>
    public enum RigJointKind
    {
        Rotate = 0,
        Slide = 1,
        Ball = 2
    }
}
