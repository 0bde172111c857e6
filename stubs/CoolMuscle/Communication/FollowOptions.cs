// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// how a PositionFollower drives the motor.
using System;

namespace CoolMuscle.Communication
{
    public class FollowOptions
    {
        public FollowOptions()
        {
            Mode = FollowMode.Position;
            PeriodMs = 20;
        }

        /// <summary>Whether the targets are positions or speeds.</summary>
        public FollowMode Mode { get; set; }

        /// <summary>The fastest the motor is let go, in pulses per second; 0 for no cap.</summary>
        public int SpeedCap { get; set; }

        /// <summary>How quickly its speed may change, in pulses per second per second; 0 for no limit.</summary>
        public int Acceleration { get; set; }

        /// <summary>
        /// Where the targets come from, asked every period (a position in pulses, or a speed in pulses per
        /// second); null when they are given through PositionFollower.SetTarget.
        /// </summary>
        public Func<int> Source { get; set; }

        /// <summary>How often the target is taken up, in ms.</summary>
        public int PeriodMs { get; set; }

        /// <summary>How long the motor may take to reach its first target before the follow ends, in ms; 0 for no limit.</summary>
        public int StartWaitMs { get; set; }
    }
}
