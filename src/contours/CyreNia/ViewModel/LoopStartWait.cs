using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// The give-up deadline for waiting on the axes before starting a loop, sized to the
    /// longest move still to be made: twice its time plus a margin, never below a floor.
    /// </summary>
    public class LoopStartWait
    {
        /// <summary>The floor of the give-up.</summary>
        public static readonly TimeSpan Shortest = TimeSpan.FromSeconds(15);

        /// <summary>The margin over two times the move estimate.</summary>
        public static readonly TimeSpan Margin = TimeSpan.FromSeconds(10);

        private readonly DateTime deadline;

        /// <summary>
        /// The deadline is fixed here, so Next always measures from construction, not from its own
        /// calls.
        /// </summary>
        public LoopStartWait(DateTime now, TimeSpan timeout)
        {
            Timeout = timeout;
            deadline = now + timeout;
        }

        /// <summary>The give-up on waiting, from the start of the wait.</summary>
        public TimeSpan Timeout { get; private set; }

        public static TimeSpan TimeoutFor(IEnumerable<TimeSpan> moves)
        {
            // Null or empty moves count as zero, giving 10 s, which the 15 s floor lifts; a
            // longest move of 4 s gives 18 s.
            var longest = (moves ?? Enumerable.Empty<TimeSpan>()).DefaultIfEmpty(TimeSpan.Zero).Max();
            var wanted = TimeSpan.FromTicks(longest.Ticks * 2) + Margin;
            return wanted > Shortest ? wanted : Shortest;
        }

        /// <summary>
        /// The loop's one transition to make: keep waiting, start, give up or abandon.
        /// </summary>
        public LoopWaitStep Next(DateTime now, bool loopContinues, bool ready)
        {
            // Abandon wins over ready, and ready over the deadline, so an axis ready after the
            // deadline still starts.
            if (!loopContinues) return LoopWaitStep.Abandon;
            if (ready) return LoopWaitStep.Start;
            return now < deadline ? LoopWaitStep.Wait : LoopWaitStep.GiveUp;
        }

        /// <summary>
        /// A move's time from its pulses and the controller's speed and acceleration settings,
        /// speed scaled by 100 and acceleration by 1000 into pulses per second.
        /// </summary>
        public static TimeSpan MoveTime(double pulses, int speed, int acceleration)
        {
            // Zero or negative settings count as 1; speed 50 and acceleration 20 give 5000
            // pulses/s and 20000 pulses/s².
            return MoveTimeAt(pulses,
                Math.Max(1, Math.Abs(speed)) * 100d, Math.Max(1, Math.Abs(acceleration)) * 1000d);
        }

        /// <summary>
        /// A trapezoid's time from its pulses, maximum speed and maximum acceleration.
        /// </summary>
        public static TimeSpan MoveTimeAt(double pulses, double pulsesPerSecond, double pulsesPerSecond2)
        {
            if (double.IsNaN(pulses) || double.IsInfinity(pulses)) return TimeSpan.Zero;
            pulses = Math.Abs(pulses);
            if (pulses == 0) return TimeSpan.Zero;
            var v = Math.Max(1d, Math.Abs(pulsesPerSecond));
            var a = Math.Max(1d, Math.Abs(pulsesPerSecond2));
            // Full speed is reached only when the move covers v²/a, both ramps together; at 5000
            // and 20000 that is 1250 pulses, so 10000 pulses take 2.25 s and 500 about 0.32 s.
            var seconds = pulses >= v * v / a ? pulses / v + v / a : 2 * Math.Sqrt(pulses / a);
            return TimeSpan.FromSeconds(seconds);
        }
    }
}
