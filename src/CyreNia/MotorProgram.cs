using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using CoolMuscle.Communication;

namespace CyreNia
{
    /// <summary>
    /// A motor program: the stand-alone program that lives in the controller. It touches the
    /// serial port only through an <see cref="IMotorLink"/>.
    /// </summary>
    public static class MotorProgram
    {
        /// <summary>The file name the program is kept under beside the application.</summary>
        public const string DefaultFileName = "basecml.txt";

        /// <summary>The gap between lines while sending.</summary>
        public const int LineDelayMs = 50;

        /// <summary>How long the controller gets to answer Saved. after a $ specifier.</summary>
        public const int SaveWaitMs = 15000;

        /// <summary>
        /// On top of the inter-line gaps, for the echo of the last line.
        /// </summary>
        internal const int SendSlackMs = 5000;

        public static string DefaultPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DefaultFileName);

        /// <summary>
        /// What is sent of a program: its lines, without the blank ones and the comments.
        /// </summary>
        public static IList<string> Prepare(string text)
        {
            if (string.IsNullOrEmpty(text)) return new List<string>();
            // "\r\n" is listed first so it counts as one break, and blank pieces are dropped
            // either way.
            return text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Where(l => !string.IsNullOrWhiteSpace(l) && !IsComment(l)).ToList();
        }

        /// <summary>A line starting with "//".</summary>
        public static bool IsComment(string line) => line != null && line.TrimStart().StartsWith("//", StringComparison.Ordinal);

        /// <summary>
        /// A save specifier; the controller answers Saved. after carrying it out.
        /// </summary>
        public static bool IsSave(string line) => line != null && line.Trim().StartsWith("$", StringComparison.Ordinal);

        public static bool IsSavedReply(string line) => line != null && line.Trim().StartsWith("Saved.", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Sends the lines and waits for what the controller makes of them.
        ///
        /// Progress follows the echo of each line. When the text carries a save specifier, a
        /// Saved. reply after it means the program was saved, and its absence over the wait means
        /// it was not.
        /// </summary>
        public static async Task<MotorProgramOutcome> LoadAsync(IMotorLink link, IList<string> lines,
            IProgress<int> progress = null, int lineDelayMs = LineDelayMs, int saveWaitMs = SaveWaitMs)
        {
            if (link == null || !link.IsConnected) return MotorProgramOutcome.NotConnected;
            // Nothing is written for an empty program.
            if (lines == null || lines.Count == 0) return MotorProgramOutcome.Sent;

            var state = new LoadState(lines);
            EventHandler<MotorLineEventArgs> sent = (s, e) =>
            {
                var c = state.Sent(e);
                if (c.HasValue) progress?.Report(c.Value);
            };
            EventHandler<MotorLineEventArgs> received = (s, e) => state.Received(e);
            EventHandler lost = (s, e) => state.MarkLost();
            // The handlers are subscribed before the write so no early echo or reply is missed,
            // and they are removed in finally whatever the outcome.
            link.LineSent += sent;
            link.LineReceived += received;
            link.Lost += lost;

            try
            {
                // Every line ends in a carriage return, the last one included.
                link.WriteDelay(string.Join("\r", lines) + "\r", lineDelayMs);

                var clock = Stopwatch.StartNew();
                // This is the deadline for all echoes, so 20 lines at 50 ms give 1000 + 5000 =
                // 6000 ms.
                long sendBy = (long)lines.Count * lineDelayMs + SendSlackMs;
                while (true)
                {
                    // This is checked first, so a lost link wins over every other outcome.
                    if (state.IsLost || !link.IsConnected) return MotorProgramOutcome.Lost;

                    if (state.AllSent(clock, out long allSentAt))
                    {
                        if (!state.Saves) return MotorProgramOutcome.Sent;
                        if (state.IsSaved) return MotorProgramOutcome.Saved;
                        // The save wait runs from the last echo, not from the start of sending.
                        if (clock.ElapsedMilliseconds - allSentAt > saveWaitMs) return MotorProgramOutcome.NoAnswer;
                    }
                    else if (clock.ElapsedMilliseconds > sendBy) return MotorProgramOutcome.NotSent;

                    // The loop polls every 20 ms, since echoes and replies arrive through the
                    // handlers.
                    await Task.Delay(20);
                }
            }
            finally
            {
                link.LineSent -= sent;
                link.LineReceived -= received;
                link.Lost -= lost;
            }
        }

        private sealed class LoadState
        {
            private readonly IList<string> lines;
            private readonly int saveAt;
            private int sent;
            private bool saved;
            private bool lost;
            private readonly object gate = new object();
            /// <summary>
            /// This stays at -1 until every line has been echoed.
            /// </summary>
            private long allSentAt = -1;

            internal LoadState(IList<string> lines)
            {
                this.lines = lines;
                saveAt = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    // When there are several save specifiers, the last one is kept.
                    if (IsSave(lines[i])) saveAt = i;
                }
            }

            internal bool Saves => saveAt >= 0;
            internal bool IsSaved { get { lock (gate) return saved; } }
            internal bool IsLost { get { lock (gate) return lost; } }
            internal void MarkLost() { lock (gate) lost = true; }

            /// <summary>The progress for one echo, if it is the next line of the program.</summary>
            internal int? Sent(MotorLineEventArgs e)
            {
                if (e.Kind != MotorLineKind.Sent) return null;
                lock (gate)
                {
                    // An echo that is not exactly the next expected line, or that comes after the
                    // last one, moves nothing and reports no progress.
                    if (sent >= lines.Count || !string.Equals(e.Line, lines[sent], StringComparison.Ordinal)) return null;
                    sent++;
                    // The percentage is rounded, so 1 of 3 echoed reports 33 and 3 of 3 reports
                    // 100.
                    return (int)Math.Round(100.0 * sent / lines.Count);
                }
            }

            internal void Received(MotorLineEventArgs e)
            {
                if (!IsSavedReply(e.Line)) return;
                lock (gate)
                {
                    // Only a reply after the save specifier was sent counts.
                    if (saveAt >= 0 && sent > saveAt) saved = true;
                }
            }

            /// <summary>True once the last line has been echoed; <paramref name="at"/> is when, on <paramref name="clock"/>.</summary>
            internal bool AllSent(Stopwatch clock, out long at)
            {
                lock (gate)
                {
                    // The time is stamped on the first call that sees every line echoed, and later
                    // calls return that same time.
                    if (sent >= lines.Count && allSentAt < 0) allSentAt = clock.ElapsedMilliseconds;
                    at = allSentAt;
                    return sent >= lines.Count;
                }
            }
        }
    }
}
