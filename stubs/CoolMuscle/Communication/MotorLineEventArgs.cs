// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// one line to or from the motor, without its carriage return.
using System;

namespace CoolMuscle.Communication
{
    public class MotorLineEventArgs : EventArgs
    {
        public MotorLineEventArgs(string line, MotorLineKind kind)
        {
            Line = line;
            Kind = kind;
        }

        public string Line { get; private set; }

        public MotorLineKind Kind { get; private set; }
    }
}
