using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia
{
    /// <summary>
    /// Where each body of a rig ends up for a reading of every joint.
    /// </summary>
    public static class RigPose
    {
        /// <summary>
        /// The motion every body of a rig has for a reading of its joints - the identity for one that does not
        /// move. Each maps a local point to its place in the rig's axes, accumulated down the chain of joints
        /// from the body's parent.
        /// </summary>
        public static Dictionary<Guid, Matrix3D> Motions(ModelRig rig, Func<RigJoint, double> valueOf)
        {
            var done = new Dictionary<Guid, Matrix3D>();
            foreach (RigBody body in rig.Bodies)
            {
                // Every body gets an entry, so the result can be looked up for any body of the
                // rig.
                MotionOf(rig, body.Id, valueOf, done);
            }

            return done;
        }

        private static Matrix3D MotionOf(ModelRig rig, Guid body, Func<RigJoint, double> valueOf,
            Dictionary<Guid, Matrix3D> done)
        {
            if (body == Guid.Empty) return Matrix3D.Identity;
            if (done.TryGetValue(body, out Matrix3D answered)) return answered;

            // Written in first so a loop in a damaged file ends at the identity instead of recursing forever.
            done[body] = Matrix3D.Identity;

            RigJoint joint = rig.JointMoving(body);
            // A body no joint moves keeps the identity already written in for it.
            if (joint == null) return Matrix3D.Identity;

            Matrix3D parent = MotionOf(rig, joint.ParentBody, valueOf, done);
            // WPF's Matrix3D applies row vectors left to right, so the joint's own step is applied
            // first and the parent's motion after it.
            Matrix3D answer = Local(joint, valueOf(joint)) * parent;
            done[body] = answer;
            return answer;
        }

        /// <summary>
        /// The joint's step on its own - sliding along its direction, or turning about its direction through its
        /// origin. Identity when the joint's direction has no length, since there is nowhere to apply it.
        /// </summary>
        public static Matrix3D Local(RigJoint joint, double value)
        {
            var local = Matrix3D.Identity;
            var direction = new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ);
            if (direction.Length < 1e-12) return local;
            direction.Normalize();

            if (joint.Kind == RigJointKind.Slide)
            {
                local.Translate(direction * value);
            }
            else
            {
                // WPF's Quaternion takes its angle in degrees, so a turning joint's value is read
                // as degrees. The turn is about the joint's origin, not the rig's zero.
                local.RotateAt(new Quaternion(direction, value),
                    new Point3D(joint.OriginX, joint.OriginY, joint.OriginZ));
            }

            return local;
        }
    }
}
