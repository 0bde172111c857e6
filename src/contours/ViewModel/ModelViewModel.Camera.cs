using System;
using System.Reflection;
using System.Windows.Media.Media3D;
using log4net;
using LightningChart = LightningChartLib.WPF.Charting;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// Holding the model turntable. The camera's drag rotates about an axis LightningChart
    /// keeps in a private field; the keep sets that axis to run the way the camera swings:
    /// up normally, flipped where the pitch has passed a pole (wy &lt; 0).
    ///
    /// Where the field can't be reached it falls back to the lock, which simply holds the
    /// turntable axis away from the poles.
    /// </summary>
    public static class Turntable
    {
        #region Constants

        private static readonly ILog Log = LogManager.GetLogger(typeof(Turntable));

        internal static readonly FieldInfo DragAxis =
            typeof(LightningChart.Views.View3D.Camera3D).GetField("emkcz",
                                                                  BindingFlags.Instance | BindingFlags.NonPublic);

        #endregion

        #region Fields

        private static bool warned;

        #endregion

        #region Methods

        /// <summary>
        /// Called with the camera; a null camera does nothing.
        /// </summary>
        public static void Keep(LightningChart.Views.View3D.Camera3D camera)
        {
            if (camera == null) return;

            // wy is the product of the cosines of RotationX and RotationZ, both in degrees. With
            // RotationX 120 and RotationZ 0, wy = cos 120° = -0.5, so the drag axis is set to (0,
            // -1, 0).
            double wy = Math.Cos(camera.RotationX * Math.PI / 180) * Math.Cos(camera.RotationZ * Math.PI / 180);

            // Any exception, or a null field, falls through to the lock below. The lock applies
            // only while |wy| ≥ √0.5 ≈ 0.707: RotationX 30 gives 0.866 and is locked, while 60
            // gives 0.5 and is not.
            try
            {
                if (DragAxis != null)
                {
                    // The field's type is built from three floats (x, y, z) through Activator. A
                    // type with no such constructor throws here and falls through to the lock.
                    DragAxis.SetValue(camera, Activator.CreateInstance(DragAxis.FieldType,
                                                                       0f, wy < 0 ? -1f : 1f, 0f));
                    return;
                }
            }
            catch (Exception exception)
            {
                // warned is static, so the warning is logged at most once per process, however
                // many cameras fail.
                if (!warned) Log.Warn("3-D view: LightningChart's drag axis couldn't be set; it is locked from " +
                                      "the view instead", exception);
                warned = true;
            }

            if (Math.Abs(wy) >= Math.Sqrt(0.5))
                camera.LockPointerDeviceHorizRotationAxis();
        }

        #endregion
    }
}
