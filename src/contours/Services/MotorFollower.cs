using System;
using CoolMuscle.Communication;

namespace CyreNia.Services
{
    /// <summary>
    /// <see cref="PositionFollower"/> seen through the one seam this
    /// application needs: the driver's Start takes a requested mode and
    /// its refusal cannot be asserted without a motor present.
    /// </summary>
    public sealed class MotorFollower : IAxisFollower
    {
        private readonly PositionFollower follower;

        public MotorFollower( PositionFollower follower )
        {
            this.follower = follower;
        }

        public bool Start( FollowOptions options, out FollowEndedEventArgs refused ) =>
            follower.Start( options, out refused );

        /// <summary>
        /// Read through on each access; nothing is cached here.
        /// </summary>
        public int Target => follower.Target;

        public void SetTarget( int pulses ) => follower.SetTarget( pulses );

        public void Stop() => follower.Stop();

        /// <summary>
        /// Handlers are attached to the wrapped follower itself. This class keeps no list, so
        /// removing a handler needs the same delegate that was added.
        /// </summary>
        public event EventHandler<FollowEndedEventArgs> Ended
        {
            add { follower.Ended += value; }
            remove { follower.Ended -= value; }
        }
    }
}
