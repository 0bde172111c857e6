// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// CoolMuscle.Communication.PositionFollower, which keeps a motor following targets (positions, or speeds)
// given through SetTarget or asked of FollowOptions.Source every period. It moves the stand-in motor toward
// its target on a System.Threading timer, within the options' speed cap and acceleration. A motor has one
// follower at a time; a new one takes over, and the old one ends.
using System;
using System.Diagnostics;
using System.Threading;

namespace CoolMuscle.Communication
{
    public class PositionFollower
    {
        private readonly MotorConnection motor;
        private readonly object gate = new object();
        private readonly Stopwatch clock = new Stopwatch();

        private FollowOptions options;
        private Timer timer;
        private bool running;
        private bool reached;
        private int target;
        private double speed;
        private double exact;
        private long lastTickAt;
        private int ticking;

        public PositionFollower(MotorConnection motor)
        {
            if (motor == null)
            {
                throw new ArgumentNullException("motor");
            }
            this.motor = motor;
        }

        /// <summary>The follow ended: stopped, taken over, or the motor went.</summary>
        public event EventHandler<FollowEndedEventArgs> Ended;

        /// <summary>The position it is going to, in pulses (in speed mode, where the speed has it now).</summary>
        public int Target
        {
            get { lock (gate) return target; }
        }

        public bool IsFollowing
        {
            get { lock (gate) return running; }
        }

        /// <summary>Starts following; false, with why in <paramref name="refused"/>, when the motor cannot.</summary>
        public bool Start(FollowOptions options, out FollowEndedEventArgs refused)
        {
            refused = null;
            if (options == null)
            {
                refused = new FollowEndedEventArgs("No follow options were given", false);
                return false;
            }

            PositionFollower previous;
            string refusal = motor.TakeFollower(this, out previous);
            if (refusal != null)
            {
                refused = new FollowEndedEventArgs(refusal, false);
                return false;
            }
            if (previous != null)
            {
                previous.End("Another follow took the motor", false);
            }

            int period = Math.Max(1, options.PeriodMs);
            lock (gate)
            {
                this.options = options;
                target = motor.Position;
                exact = target;
                speed = 0;
                reached = false;
                clock.Restart();
                lastTickAt = 0;
                if (timer != null)
                {
                    timer.Dispose();
                }
                running = true;
                timer = new Timer(Tick, null, period, period);
            }
            return true;
        }

        public void SetTarget(int pulses)
        {
            lock (gate)
            {
                target = pulses;
            }
        }

        public void Stop()
        {
            End("Stopped", true);
        }

        // Ends the follow once, raising Ended.
        internal void End(string reason, bool stopped)
        {
            lock (gate)
            {
                if (!running)
                {
                    return;
                }
                running = false;
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
            }
            motor.ReleaseFollower(this);
            EventHandler<FollowEndedEventArgs> handler = Ended;
            if (handler != null)
            {
                handler(this, new FollowEndedEventArgs(reason, stopped));
            }
        }

        private void Tick(object state)
        {
            if (Interlocked.Exchange(ref ticking, 1) == 1)
            {
                return;
            }
            try
            {
                FollowOptions taken;
                lock (gate)
                {
                    if (!running)
                    {
                        return;
                    }
                    taken = options;
                }

                int? given = null;
                if (taken.Source != null)
                {
                    try
                    {
                        given = taken.Source();
                    }
                    catch (Exception e)
                    {
                        End("Its target could not be read: " + e.Message, false);
                        return;
                    }
                }

                int now;
                bool moving;
                string late = null;
                lock (gate)
                {
                    if (!running)
                    {
                        return;
                    }
                    long at = clock.ElapsedMilliseconds;
                    double seconds = Math.Max(1, at - lastTickAt) / 1000.0;
                    lastTickAt = at;

                    double want;
                    if (taken.Mode == FollowMode.Speed)
                    {
                        want = given ?? 0;
                    }
                    else
                    {
                        if (given.HasValue)
                        {
                            target = given.Value;
                        }
                        want = (target - exact) / seconds;
                    }
                    if (taken.SpeedCap > 0)
                    {
                        want = Math.Max(-taken.SpeedCap, Math.Min(taken.SpeedCap, want));
                    }
                    if (taken.Acceleration > 0)
                    {
                        double change = taken.Acceleration * seconds;
                        want = Math.Max(speed - change, Math.Min(speed + change, want));
                    }

                    double next = exact + want * seconds;
                    if (taken.Mode == FollowMode.Position
                        && Math.Sign(target - exact) != Math.Sign(target - next))
                    {
                        next = target;
                        want = 0;
                    }
                    speed = want;
                    exact = next;
                    now = (int)Math.Round(exact);
                    if (taken.Mode == FollowMode.Speed)
                    {
                        target = now;
                    }
                    moving = taken.Mode == FollowMode.Speed ? want != 0 : now != target;
                    if (!moving)
                    {
                        reached = true;
                    }
                    if (!reached && taken.StartWaitMs > 0 && at > taken.StartWaitMs)
                    {
                        late = "The motor did not reach its target within " + taken.StartWaitMs + " ms";
                    }
                }

                if (late != null)
                {
                    End(late, false);
                }
                else if (!motor.FollowMove(this, now, moving))
                {
                    End(motor.IsConnected ? "The motor was taken for something else" : "The motor is not connected", false);
                }
            }
            finally
            {
                Interlocked.Exchange(ref ticking, 0);
            }
        }
    }
}
