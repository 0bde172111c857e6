// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// MotorConnection.EEP, what the motor's memory says of it. eepType is its spline (firmware) version: 3 here,
// which takes every resolution; a test may set an older one.
namespace CoolMuscle.Communication
{
    public class EepInfo
    {
        internal EepInfo()
        {
            eepType = 3;
        }

        public int eepType { get; set; }
    }
}
