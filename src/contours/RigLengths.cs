namespace CyreNia.Model
{
    /// <summary>
    /// The units a rig's lengths are read back in: the model's own, or a
    /// fixed one.  Stored as its number.
    /// </summary>
    public enum RigLengths
    {
        FollowModel = 0,
        Millimetres = 1,
        Inches = 2
    }
}
