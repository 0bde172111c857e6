using System.Runtime.Serialization;

namespace CyreNia.Model
{
    /// <summary>
    /// The camera angle a rig chart was last drawn from.  It travels with the
    /// rig and is read off the camera whenever the model is written out.
    /// The terms are the camera's own numbering, which is why they are
    /// integers.
    /// </summary>
    [DataContract(Name = "CyreNiaRigViewV1", Namespace = "")]
    public sealed class RigView
    {
        /// <summary>
        /// There is no OnDeserializing hook, and no constructor runs on read, so any member missing
        /// from the stream reads as 0.
        /// </summary>
        [DataMember(Name = "c", IsRequired = false)] private int camera;
        [DataMember(Name = "pj", IsRequired = false)] private int projection;
        [DataMember(Name = "o", IsRequired = false)] private int orientation;
        [DataMember(Name = "rx", IsRequired = false)] private double rotationX;
        [DataMember(Name = "ry", IsRequired = false)] private double rotationY;
        [DataMember(Name = "rz", IsRequired = false)] private double rotationZ;
        [DataMember(Name = "d", IsRequired = false)] private double distance;
        [DataMember(Name = "tx", IsRequired = false)] private double targetX;
        [DataMember(Name = "ty", IsRequired = false)] private double targetY;
        [DataMember(Name = "tz", IsRequired = false)] private double targetZ;

        /// <summary>
        /// This constructor is the only place the fields are assigned. A view never changes
        /// afterwards, so a different camera angle needs a new view.
        /// </summary>
        public RigView(int camera, int projection, int orientation,
                       double rotationX, double rotationY, double rotationZ,
                       double distance,
                       double targetX, double targetY, double targetZ)
        {
            this.camera = camera;
            this.projection = projection;
            this.orientation = orientation;
            this.rotationX = rotationX;
            this.rotationY = rotationY;
            this.rotationZ = rotationZ;
            this.distance = distance;
            this.targetX = targetX;
            this.targetY = targetY;
            this.targetZ = targetZ;
        }

        /// <summary>
        /// These are plain integers in the camera's own numbering. No range is checked here, and 0
        /// is also what a missing member reads as.
        /// </summary>
        public int Camera { get { return camera; } }
        public int Projection { get { return projection; } }
        public int Orientation { get { return orientation; } }

        /// <summary>Rotation about X/Y/Z.</summary>
        public double RotationX { get { return rotationX; } }
        public double RotationY { get { return rotationY; } }
        public double RotationZ { get { return rotationZ; } }

        /// <summary>Zoom is the camera's distance from its target.</summary>
        public double Distance { get { return distance; } }

        /// <summary>The point the camera orbits - its pan.</summary>
        public double TargetX { get { return targetX; } }
        public double TargetY { get { return targetY; } }
        public double TargetZ { get { return targetZ; } }
    }
}
