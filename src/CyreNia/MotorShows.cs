using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using CoolMuscle.Communication;
using log4net;

namespace CyreNia
{
    /// <summary>
    /// Loads shows into a motor's memory room through an <see cref="IMotorLink"/>: the motor writes
    /// them itself, and its progress is followed until it is done, stops moving, goes, or is stopped.
    /// </summary>
    public static class MotorShows
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(MotorShows));

        /// <summary>How long the write may stand still before it counts as not sent.</summary>
        public const int StallMs = 10000;

        /// <summary>
        /// Writes the shows over what the motor held, reporting the percent written, looked at every
        /// <paramref name="periodMs"/>. Shows that do not fit the motor's room are refused unsent.
        /// </summary>
        public static async Task<MotorShowsOutcome> LoadAsync(IMotorLink link, List<MotorLoadSpline> splines,
            IProgress<int> progress, CancellationToken cancel, int periodMs)
        {
            if (link == null || !link.IsConnected)
            {
                return MotorShowsOutcome.NotConnected;
            }
            if (cancel.IsCancellationRequested)
            {
                return MotorShowsOutcome.Cancelled;
            }
            if (splines == null || !MotorMemory.Fits(splines, link.ShowRoom))
            {
                Log.WarnFormat("Shows: {0} words don't fit the motor's {1}", MotorMemory.WordsNeeded(splines), link.ShowRoom);
                return MotorShowsOutcome.Refused;
            }

            bool lost = false;
            EventHandler onLost = (s, e) => lost = true;
            link.Lost += onLost;
            try
            {
                if (!link.WriteShows(splines))
                {
                    return MotorShowsOutcome.Refused;
                }

                int last = -1;
                var still = Stopwatch.StartNew();
                while (true)
                {
                    if (lost || !link.IsConnected)
                    {
                        return MotorShowsOutcome.Lost;
                    }
                    int percent = link.TransmitPercent;
                    if (percent != last)
                    {
                        last = percent;
                        still.Restart();
                        if (progress != null)
                        {
                            progress.Report(percent);
                        }
                    }
                    if (percent >= 100)
                    {
                        return MotorShowsOutcome.Sent;
                    }
                    if (cancel.IsCancellationRequested)
                    {
                        link.CancelWrite();
                        return MotorShowsOutcome.Cancelled;
                    }
                    if (still.ElapsedMilliseconds > StallMs)
                    {
                        link.CancelWrite();
                        return MotorShowsOutcome.NotSent;
                    }
                    await Task.Delay(Math.Max(1, periodMs));
                }
            }
            finally
            {
                link.Lost -= onLost;
            }
        }
    }
}
