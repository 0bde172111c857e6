// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Joysticks.JoystickController. There is no game controller behind it, so it never initializes
// and every axis of it reads the middle (0).
using System;

namespace CoolMuscle.Joysticks
{
    public class JoystickController
    {
        /// <summary>False: the stand-in has no controller to take.</summary>
        public bool Initialized
        {
            get { return false; }
        }

        /// <summary>Where the stick is on one of its axes; the middle, as there is no stick.</summary>
        public int CurrentAxisState(int axis)
        {
            return 0;
        }

        /// <summary>Lets the controller go; there is nothing held.</summary>
        public void ReleaseJoystick()
        {
        }
    }
}
