// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// MotorConnection.Spline, running a spline on the motor: given point by point, or a show from its memory room.
// While it runs, SplineStreaming is true and the motor reports receivedStream; a stream interval of 0 means
// the motor's own CML.DataStreamingPeriod.
using System;

namespace CoolMuscle.Communication
{
    public class SplineCommands
    {
        private readonly MotorConnection motor;

        internal SplineCommands(MotorConnection motor)
        {
            this.motor = motor;
        }

        /// <summary>Runs through the positions (pulses), one every <paramref name="intervalMs"/>.</summary>
        public void StreamSpline(int[] positions, int intervalMs, int streamIntervalMs)
        {
            motor.RunSpline(positions, intervalMs, streamIntervalMs);
        }

        /// <summary>Runs show <paramref name="showNumber"/> (1 is the first) from the memory room; nothing when there is no such show.</summary>
        public void EEPSplines_Execute(ushort showNumber, int streamIntervalMs)
        {
            motor.RunShow(showNumber, streamIntervalMs);
        }
    }
}
