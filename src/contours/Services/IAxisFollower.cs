using System;
using CoolMuscle.Communication;

namespace CyreNia.Services
{
    /// <summary>A motor following targets, as the follow service drives it.</summary>
    public interface IAxisFollower
    {
        /// <summary>Starts following; false, with why, when the motor will not.</summary>
        bool Start(FollowOptions options, out FollowEndedEventArgs refused);

        /// <summary>Where the motor is going, in pulses.</summary>
        int Target { get; }

        void SetTarget(int pulses);

        void Stop();

        /// <summary>Raised when the follow ends, asked to or not.</summary>
        event EventHandler<FollowEndedEventArgs> Ended;
    }
}
