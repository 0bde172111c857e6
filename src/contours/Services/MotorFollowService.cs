using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoolMuscle.Communication;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.ViewModel;
using log4net;

namespace CyreNia.Services
{
    /// <summary>
    /// Keeps axes' motors following targets through the driver's follower, one follower an axis.
    /// Targets are in the axis's units here and in pulses on the motor. FollowingChanged is raised on
    /// the thread the service was made on.
    /// </summary>
    public class MotorFollowService : IMotorFollowService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MotorFollowService));

        private readonly object gate = new object();
        private readonly Dictionary<Guid, Following> following = new Dictionary<Guid, Following>();
        private readonly SynchronizationContext context;

        public MotorFollowService()
        {
            context = SynchronizationContext.Current;
        }

        public event EventHandler FollowingChanged;

        /// <summary>Following at the axis's run-to speed and acceleration, in pulses.</summary>
        public static FollowOptions RunToLimits(Axis axis)
        {
            double multiple = Math.Abs(axis.AxisProperties.PositionMultiple);
            return new FollowOptions
            {
                Mode = FollowMode.Position,
                SpeedCap = Rate(axis.TargetSpeed * multiple),
                Acceleration = Rate(axis.TargetAcceleration * multiple)
            };
        }

        /// <summary>
        /// The options, given the time the motor may take to reach its first target so many pulses
        /// away: as a looped test waits on its axes, twice the move and a margin. Without a speed cap
        /// there is no telling, and no limit.
        /// </summary>
        public static FollowOptions WithStartWait(FollowOptions options, double pulsesToGo)
        {
            if (options.SpeedCap <= 0)
            {
                return options;
            }
            TimeSpan move = LoopStartWait.MoveTimeAt(pulsesToGo, options.SpeedCap,
                options.Acceleration > 0 ? options.Acceleration : double.MaxValue);
            options.StartWaitMs = (int)Math.Min(int.MaxValue, LoopStartWait.TimeoutFor(new[] { move }).TotalMilliseconds);
            return options;
        }

        /// <summary>Following a controller's stick, by position or by speed, within the run-to limits.</summary>
        public static FollowOptions ControllerLimits(Axis axis, FollowMode mode, Func<int> stick)
        {
            FollowOptions options = RunToLimits(axis);
            options.Mode = mode;
            options.Source = stick;
            return options;
        }

        /// <summary>The options are asked for on the caller's thread; the motors are started on another.</summary>
        public Task<IList<string>> StartAsync(List<Axis> axes, Func<Axis, FollowOptions> options)
        {
            var wanted = (axes ?? new List<Axis>()).Select(a => new KeyValuePair<Axis, FollowOptions>(a, options(a))).ToList();
            return Task.Run(() =>
            {
                IList<string> problems = new List<string>();
                foreach (KeyValuePair<Axis, FollowOptions> one in wanted)
                {
                    Axis axis = one.Key;
                    string problem = Start(axis, one.Value);
                    if (problem != null)
                    {
                        Log.WarnFormat("Follow: {0} doesn't follow: {1}", axis.Name, problem);
                        problems.Add(axis.Name + ": " + problem);
                    }
                }
                Changed();
                return problems;
            });
        }

        public bool IsFollowing(Guid axisId)
        {
            lock (gate)
            {
                return following.ContainsKey(axisId);
            }
        }

        public void Target(Guid axisId, double position)
        {
            Following one = Of(axisId);
            if (one != null)
            {
                one.Follower.SetTarget((int)Math.Round(position * one.Multiple));
            }
        }

        public double? TargetOf(Guid axisId)
        {
            Following one = Of(axisId);
            if (one == null || one.Multiple == 0d)
            {
                return null;
            }
            return one.Follower.Target / one.Multiple;
        }

        public void Stop()
        {
            List<Following> all;
            lock (gate)
            {
                all = following.Values.ToList();
                following.Clear();
            }
            foreach (Following one in all)
            {
                End(one);
            }
            if (all.Count > 0)
            {
                Changed();
            }
        }

        public void Stop(Guid axisId)
        {
            Following one;
            lock (gate)
            {
                if (!following.TryGetValue(axisId, out one))
                {
                    return;
                }
                following.Remove(axisId);
            }
            End(one);
            Changed();
        }

        // Starts one axis following, in place of a follow it had; the problem, or null.
        private string Start(Axis axis, FollowOptions options)
        {
            Stop(axis.Id);
            if (!axis.IsConnected)
            {
                return UIStrings.FollowNotConnected;
            }
            var one = new Following(axis.Id, axis.AxisProperties.PositionMultiple,
                new MotorFollower(new PositionFollower(axis.Motor)), Ended);
            one.Follower.Ended += one.Ended;
            lock (gate)
            {
                following[axis.Id] = one;
            }
            FollowEndedEventArgs refused;
            if (!one.Follower.Start(options, out refused))
            {
                lock (gate)
                {
                    following.Remove(axis.Id);
                }
                one.Follower.Ended -= one.Ended;
                return refused != null ? refused.Reason : string.Empty;
            }
            Log.InfoFormat("Follow: {0} follows ({1}, cap {2}, start wait {3} ms)", axis.Name, options.Mode, options.SpeedCap, options.StartWaitMs);
            return null;
        }

        // A follow ended by itself: the motor went, or would not reach its target in time.
        private void Ended(Following one, FollowEndedEventArgs e)
        {
            lock (gate)
            {
                Following now;
                if (!following.TryGetValue(one.AxisId, out now) || now != one)
                {
                    return;
                }
                following.Remove(one.AxisId);
            }
            one.Follower.Ended -= one.Ended;
            Log.InfoFormat("Follow: an axis stopped following: {0}", e != null ? e.Reason : "?");
            Changed();
        }

        private void End(Following one)
        {
            one.Follower.Ended -= one.Ended;
            one.Follower.Stop();
        }

        private Following Of(Guid axisId)
        {
            lock (gate)
            {
                Following one;
                return following.TryGetValue(axisId, out one) ? one : null;
            }
        }

        private void Changed()
        {
            EventHandler handler = FollowingChanged;
            if (handler == null)
            {
                return;
            }
            if (context == null)
            {
                handler(this, EventArgs.Empty);
            }
            else
            {
                context.Post(s => handler(this, EventArgs.Empty), null);
            }
        }

        // A rate in pulses: at least 1 where there is any, 0 for none.
        private static int Rate(double value)
        {
            double rate = Math.Abs(value);
            if (double.IsNaN(rate) || rate == 0d)
            {
                return 0;
            }
            return rate >= int.MaxValue ? int.MaxValue : Math.Max(1, (int)Math.Round(rate));
        }

        private sealed class Following
        {
            private readonly Action<Following, FollowEndedEventArgs> ended;

            internal Following(Guid axisId, double multiple, IAxisFollower follower, Action<Following, FollowEndedEventArgs> ended)
            {
                AxisId = axisId;
                Multiple = multiple;
                Follower = follower;
                this.ended = ended;
            }

            internal Guid AxisId { get; private set; }

            internal double Multiple { get; private set; }

            internal IAxisFollower Follower { get; private set; }

            internal void Ended(object sender, FollowEndedEventArgs e)
            {
                ended(this, e);
            }
        }
    }
}
