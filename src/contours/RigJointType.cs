namespace CyreNia.Model
{
    /// <summary>
    /// What a joint qualifies its kind to be.  Stored as its number, so the
    /// order is fixed: it is the order of the names a rig.json file uses.
    /// `Not` is no type: a joint that is not made at all.
    /// </summary>
    public enum RigJointType
    {
        Not = 0,
        Revolute = 1,
        Prismatic = 2,
        Ball = 3,
        PinSlot = 4,
        BallInSlot = 5,
        BallOnPlane = 6,
        Cylindrical = 7,
        Screw = 8,
        Universal = 9,
        Planar = 10,
        ArcSlot = 11,
        Fixed = 12
    }
}
