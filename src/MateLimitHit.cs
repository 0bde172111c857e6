using System;

namespace CyreNia
{
    /// <summary>A drive that stopped a move at one end of its range.</summary>
    public sealed class MateLimitHit
    {
        public MateLimitHit(Mate mate, bool atMaximum)
        {
            Key = mate.Key;
            AtMaximum = atMaximum;
            IsAngle = mate.IsAngle;
            double limit = atMaximum ? mate.Maximum : mate.Minimum;
            LimitShown = mate.IsAngle ? limit * 180 / Math.PI : limit;
        }

        public string Key { get; private set; }

        /// <summary>At its upper end rather than its lower.</summary>
        public bool AtMaximum { get; private set; }

        public bool IsAngle { get; private set; }

        /// <summary>The limit as a person reads it: degrees for an angle, millimetres for a length.</summary>
        public double LimitShown { get; private set; }
    }
}
