// Stand-in for the CoolMuscle motor library (a device; not the real library), written from the callers:
// why a follow ended, or why it was refused.
using System;

namespace CoolMuscle.Communication
{
    public class FollowEndedEventArgs : EventArgs
    {
        public FollowEndedEventArgs(string reason, bool stopped)
        {
            Reason = reason;
            Stopped = stopped;
        }

        /// <summary>In words.</summary>
        public string Reason { get; private set; }

        /// <summary>True when it ended because it was asked to stop.</summary>
        public bool Stopped { get; private set; }
    }
}
