using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using log4net;

namespace CyreNia
{
    /// <summary>
    /// Work that mustn't be cut off, and a bound on waiting for it - together, not either/or.
    /// Background work is registered here; a close waits for it, bounded, then logs and
    /// continues, leaving whatever is still running to run.
    /// </summary>
    public static class ExitWork
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ExitWork));
        private static readonly object Gate = new object();
        private static readonly List<KeyValuePair<string, Task>> Work = new List<KeyValuePair<string, Task>>();

        /// <summary>How long a close waits for registered work.</summary>
        public static readonly TimeSpan Limit = TimeSpan.FromSeconds(3);

        /// <summary>Files another bit of post-close work; completed ones are dropped first, and a
        /// task that has already completed isn't filed.</summary>
        public static void Add(string what, Task task)
        {
            if (task == null)
                return;
            lock (Gate)
            {
                // Finished work is pruned on every Add, so the list doesn't keep growing over a
                // long session.
                Work.RemoveAll(w => w.Value.IsCompleted);
                if (!task.IsCompleted)
                    Work.Add(new KeyValuePair<string, Task>(what, task));
            }
        }

        /// <summary>
        /// Counts only unfinished work, since finished entries stay listed until the next Add or
        /// Finish.
        /// </summary>
        public static int Pending { get { lock (Gate) { return Work.Count(w => !w.Value.IsCompleted); } } }

        /// <summary>Waits at most limit for everything registered; false means the deadline passed,
        /// and what's still running is left running - logged either way.</summary>
        public static bool Finish(TimeSpan limit)
        {
            List<KeyValuePair<string, Task>> all;
            lock (Gate)
            {
                // Taken and cleared under the lock, but waited on outside it, so Add isn't blocked
                // during the wait. Work added meanwhile isn't waited for by this call.
                all = Work.ToList();
                Work.Clear();
            }
            if (all.Count == 0)
                return true;
            Stopwatch clock = Stopwatch.StartNew();
            // A faulted or cancelled task makes WaitAll throw; it is swallowed, and such a task
            // counts as completed below, so it isn't reported as still running.
            try { Task.WaitAll(all.Select(w => w.Value).ToArray(), limit); }
            catch (AggregateException) { }
            // The same name may have been registered more than once; each is listed once.
            string never = string.Join(", ", all.Select(w => w.Key).Distinct());
            List<string> stillRunning = all.Where(w => !w.Value.IsCompleted).Select(w => w.Key).Distinct().ToList();
            if (stillRunning.Count == 0)
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Close: waited {0} ms, after the window had gone, for {1}", clock.ElapsedMilliseconds, never));
            else
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Close: stopped waiting after {0} ms, after the window had gone, for {1}: left for the next run",
                    clock.ElapsedMilliseconds, string.Join(", ", stillRunning)));
            return stillRunning.Count == 0;
        }
    }
}
