// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// one show as it is written into the motor's memory room: its points in pulses, one every IntervalMs. The list
// given to MotorConnection.WriteShows is the motor's shows in order: the first is show 1 (the number
// Spline.EEPSplines_Execute runs), and a show without points keeps its number but takes no room.
using System;

namespace CoolMuscle.Communication
{
    public class MotorLoadSpline
    {
        /// <summary>Words of memory a show with points takes on top of its points.</summary>
        public const int HeaderWords = 4;

        /// <summary>Words of memory one point takes.</summary>
        public const int WordsPerPoint = 2;

        public MotorLoadSpline(int[] pulses, int intervalMs)
        {
            Pulses = pulses ?? new int[0];
            IntervalMs = intervalMs;
        }

        public int[] Pulses { get; private set; }

        public int IntervalMs { get; private set; }

        /// <summary>The room it takes in the motor, in words.</summary>
        public int Words
        {
            get { return Pulses.Length == 0 ? 0 : HeaderWords + WordsPerPoint * Pulses.Length; }
        }
    }
}
