namespace CyreNia
{
    /// <summary>
    /// Where one part will be: a rotation and a shift, with nothing else in it.
    /// </summary>
    public struct PartPose
    {
        /// <summary>The part as it was made: nothing moved, nothing turned.</summary>
        public static PartPose Identity
        {
            // A default struct holds a zero R, which turns nothing, so R has to be set here. T
            // stays at zero.
            get { return new PartPose() { R = Rotation3.Identity }; }
        }

        /// <summary>Where the point <paramref name="p"/> of the part is.</summary>
        public System.Windows.Media.Media3D.Vector3D Point(System.Windows.Media.Media3D.Vector3D p) { return R.Apply(p) + T; }

        /// <summary>Which way a direction on the part is looking.</summary>
        public System.Windows.Media.Media3D.Vector3D Direction(System.Windows.Media.Media3D.Vector3D d) { return R.Apply(d); }

        /// <summary>
        /// Where this part is now if it is swung by <paramref name="w"/> around
        /// <paramref name="pivot"/>, and then shifted by <paramref name="shift"/>.
        /// </summary>
        public PartPose Moved(System.Windows.Media.Media3D.Vector3D w, System.Windows.Media.Media3D.Vector3D shift, System.Windows.Media.Media3D.Vector3D pivot)
        {
            Rotation3 e = Rotation3.Exp(w);
            // The swing is applied on the left, in world axes, and T is turned about the pivot
            // rather than the origin. When T equals pivot, T becomes just pivot + shift.
            return new PartPose()
            {
                R = e * R,
                T = e.Apply(T - pivot) + pivot + shift,
            };
        }

        /// <summary>
        /// The Matrix3D that carries what is drawn of the part from where it was at
        /// <paramref name="from"/> to where it is now.
        /// </summary>
        public System.Windows.Media.Media3D.Matrix3D MotionFrom(PartPose from)
        {
            // The transpose stands in for the inverse, which holds only while from.R stays a pure
            // rotation.
            Rotation3 e = R * from.R.Transposed();
            System.Windows.Media.Media3D.Vector3D t = T - e.Apply(from.T);
            // Matrix3D multiplies row vectors and keeps the shift in its last row, so e goes in
            // transposed.
            return new System.Windows.Media.Media3D.Matrix3D(
                e.M00, e.M10, e.M20, 0,
                e.M01, e.M11, e.M21, 0,
                e.M02, e.M12, e.M22, 0,
                t.X, t.Y, t.Z, 1);
        }

        /// <summary>The rotation and the shift.</summary>
        public Rotation3 R;
        public System.Windows.Media.Media3D.Vector3D T;
    }
}
