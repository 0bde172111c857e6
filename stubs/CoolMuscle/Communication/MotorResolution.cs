// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Communication.MotorResolution, what a K37 value means. The stand-in's own table:
//   10, 30, 100    full resolution, 50000 counts per turn; speed factor 1, 10 and 100.
//   0..8           reduced: 200, 400, 500, 1000, 2000, 5000, 10000, 20000, 25000 counts per turn; speed factor 1.
//   20..28         the same counts as 0..8, speed factor 10.
// Any other value is not supported, and reads as full resolution.
using System;

namespace CoolMuscle.Communication
{
    public class MotorResolution
    {
        /// <summary>Counts per turn at full resolution.</summary>
        public const int FullCounts = 50000;

        private static readonly int[] ReducedCounts = { 200, 400, 500, 1000, 2000, 5000, 10000, 20000, 25000 };

        public MotorResolution(int k37)
        {
            K37 = k37;
            int reduced = Reduced(k37);
            CountsPerTurn = reduced >= 0 ? ReducedCounts[reduced] : FullCounts;
            FullResolution = reduced < 0;
            SpeedFactor = k37 == 100 ? 100 : k37 == 30 || (k37 >= 20 && k37 <= 28) ? 10 : 1;
        }

        public int K37 { get; private set; }

        public int CountsPerTurn { get; private set; }

        /// <summary>What a speed command is multiplied by.</summary>
        public int SpeedFactor { get; private set; }

        /// <summary>Full-resolution pulses in one count: 1 at full resolution.</summary>
        public double PulseFactor
        {
            get { return (double)FullCounts / CountsPerTurn; }
        }

        public bool FullResolution { get; private set; }

        public static bool IsSupported(int k37)
        {
            return k37 == 10 || k37 == 30 || k37 == 100 || Reduced(k37) >= 0;
        }

        public override string ToString()
        {
            return "K37=" + K37 + " (" + CountsPerTurn + " counts per turn)";
        }

        // The row of the reduced table, or -1.
        private static int Reduced(int k37)
        {
            if (k37 >= 0 && k37 <= 8)
            {
                return k37;
            }
            if (k37 >= 20 && k37 <= 28)
            {
                return k37 - 20;
            }
            return -1;
        }
    }
}
