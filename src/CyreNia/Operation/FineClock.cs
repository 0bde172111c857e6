using System;
using System.Collections.Generic;
using log4net;

namespace CyreNia
{
    /// <summary>
    /// Asks Windows for its finest timer tick (1 ms) for exactly as long as the session has
    /// something using it, and hands that back again as soon as it no longer does - the call
    /// lives here and in nothing else, so the balance can't be wrong in two places.
    /// </summary>
    public static class FineClock
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FineClock));
        private static readonly object Gate = new object();
        private static readonly HashSet<object> Holders = new HashSet<object>();
        private static bool fine;

        /// <summary>The call that raises Windows' timer tick: 0 on success. Replaceable so a
        /// test can stand in for the native call.</summary>
        internal static Func<uint, uint> BeginPeriod = ms => timeBeginPeriod(ms);

        /// <summary>The call that gives the raised timer tick back; replaceable like BeginPeriod.</summary>
        internal static Func<uint, uint> EndPeriod = ms => timeEndPeriod(ms);

        /// <summary>
        /// Both native calls are always given 1 ms, as each end call has to match its begin call.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint ms);

        [System.Runtime.InteropServices.DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint ms);

        /// <summary>The session wants the finer clock: asks Windows for 1 ms the first time
        /// anything does and keeps it until the last thing lets go. Safe to ask for any number
        /// of times. null does nothing.</summary>
        public static void Hold(object holder)
        {
            if (holder == null) return;
            lock (Gate)
            {
                // Only the first holder asks Windows. A holder already held, compared by its
                // Equals, changes nothing.
                if (!Holders.Add(holder) || Holders.Count > 1)
                    return;
                try
                {
                    // Records whether Windows accepted, 0 meaning success; a later Release only
                    // ends a period that actually began.
                    fine = BeginPeriod(1) == 0;
                }
                catch (Exception e)
                {
                    fine = false;
                    Log.Warn("Fine clock: Windows' 1 ms clock couldn't be asked for: " + e.Message);
                }
            }
        }

        /// <summary>The holder is finished: once no holder is left, hands the timer
        /// resolution back to Windows. null or a holder not held changes nothing.</summary>
        public static void Release(object holder)
        {
            if (holder == null) return;
            lock (Gate)
            {
                // If the begin call failed, the end call is never made, so the two stay paired.
                if (!Holders.Remove(holder) || Holders.Count > 0 || !fine)
                    return;
                // Cleared before the call, so an EndPeriod that throws isn't tried again.
                fine = false;
                try
                {
                    EndPeriod(1);
                }
                catch (Exception e)
                {
                    Log.Warn("Fine clock: Windows' clock couldn't be given back: " + e.Message);
                }
            }
        }

        /// <summary>Whether holder has asked for the clock; for tests.</summary>
        internal static bool IsHeldBy(object holder)
        {
            lock (Gate)
                return holder != null && Holders.Contains(holder);
        }

        /// <summary>Whether Windows is running the clock at its finest tick; for tests.</summary>
        internal static bool IsFine { get { lock (Gate) return fine; } }

        /// <summary>Gives the clock back, forgets every holder and restores the two native calls;
        /// for tests.</summary>
        internal static void Reset()
        {
            lock (Gate)
            {
                if (fine)
                    EndPeriod(1);
                fine = false;
                Holders.Clear();
                BeginPeriod = ms => timeBeginPeriod(ms);
                EndPeriod = ms => timeEndPeriod(ms);
            }
        }
    }
}
