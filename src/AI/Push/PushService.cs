/*
 * Serves Claude desktop's tool calls for one running Contours: PushListener hands each request to
 * Handle, which times and logs it and turns any exception into an error reply. Answer lets
 * contours_status and stop_show through at once, then has Refusal check settings, the open project
 * and the busy state on the window thread before switching to the tool's own method or to
 * PushModels. Reads and changes of the project go through OnUi so they run on Contours' window,
 * while waits (the rigged model, the person's run answer) happen off it. Run questions are tracked
 * under runLock, so at most one is open at a time and its outcome is left for contours_status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CyreNia.Generate;
using CyreNia.Model;

namespace CyreNia.Push
{
    /// <summary>
    /// The bridge's tools, inside Contours. It listens on a named pipe that the Contours extension
    /// for Claude desktop talks to.
    ///
    /// The one rule: no motor moves unless the person at Contours agrees, and unsaved work is never
    /// replaced. Every tool says what happened or why it refused.
    /// </summary>
    public sealed class PushService
    {
        /// <summary>
        /// One logger for the class; Handle writes one Info line per request, and failures and run
        /// outcomes are logged too.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(PushService));

        /// <summary>
        /// How long a tool waits for the rigged model's description before going on without it.
        /// </summary>
        public static TimeSpan ModelWait = TimeSpan.FromSeconds(60);

        /// <summary>A Contours message is at most this many characters.</summary>
        public const int MaxTextChars = 120000;

        /// <summary>A file larger than this is refused here, before it is read.</summary>
        public const long MaxFileBytes = 32L * 1024 * 1024;

        /// <summary>
        /// Everything about Contours (project, settings, motors, window thread) is reached through
        /// this host; it is never null after construction.
        /// </summary>
        private readonly IPushHost host;
        /// <summary>
        /// Answers the model and rig tools; it is built with this service, so it can share OnUi and
        /// its closing check.
        /// </summary>
        private readonly PushModels models;
        /// <summary>
        /// Null until Start; Start does nothing when a listener already exists, so a second call
        /// doesn't open a second pipe.
        /// </summary>
        private PushListener listener;
        /// <summary>
        /// Set by Stop on whatever thread stops the service and read inside OnUi on the window
        /// thread, hence volatile.
        /// </summary>
        private volatile bool closed;

        // The question behind a run: who is being asked, and how the last one ended. Claude can
        // ask again (a reply going missing looks like a dead pipe to it), and contours_status says
        // what the person at Contours did.
        private string runAsking;
        /// <summary>
        /// When runAsking was set, in UTC; a question counts as open only for RunQuestionLifetime
        /// after this.
        /// </summary>
        private DateTime runAskedAt;
        /// <summary>
        /// The time and Claude-facing first line of the last answered question, kept after
        /// runAsking is cleared so contours_status can still report it.
        /// </summary>
        private string runLast;
        /// <summary>
        /// Guards runAsking, runAskedAt and runLast together, since RunShow, Answered (on a pool
        /// thread) and contours_status all touch them.
        /// </summary>
        private readonly object runLock = new object();

        // How long a run's push waits for an answer before the tool result says the question is
        // still open. The question itself is bounded a little longer, so Cancel always arrives.
        internal TimeSpan RunReplyWithin = TimeSpan.FromSeconds(40);
        // How long a run question counts as open: past Contours' own 150 s bound, after which it
        // has closed as Cancel and Claude may ask again.
        private static readonly TimeSpan RunQuestionLifetime = TimeSpan.FromSeconds(165); // > the 150 s bound

        // Tools that work on a project without axes.
        private static readonly string[] NeedNoAxes = { "get_project", "new_project", "open_project",
                                                        "save_project", "set_axis",
                                                        "get_model", "get_model_picture",
                                                        "get_rig_format", "check_rig", "push_rig", "push_model" };
        /// <summary>
        /// Tools that change the project or move something; only these are refused while
        /// host.BusyReason is set.
        /// </summary>
        private static readonly string[] Changes = { "push_show", "simulate_show", "run_show", "new_project",
                                                     "open_project", "save_project", "set_axis",
                                                     "push_rig", "push_model" };
        /// <summary>
        /// Tools that are also refused while Simulate plays, although Contours is otherwise not
        /// busy.
        /// </summary>
        private static readonly string[] StoppedBySimulate = { "push_show", "new_project", "open_project" };

        // Appended to every refusal made because a project is open with unsaved changes: nothing
        // happens and the user's work stays open, so Claude may not replace it without asking
        // about saving first.
        private const string SaveFirst = " Ask the user whether to save it (save_project) first:"
                                       + " Contours never throws work away for Claude.";

        /// <summary>
        /// Builds the service but opens no pipe; Start must be called for requests to arrive.
        /// </summary>
        public PushService(IPushHost host)
        {
            if (host == null) throw new ArgumentNullException(nameof(host));
            this.host = host;
            // PushModels gets this service as well as the host, so its own window work can go
            // through OnUi.
            this.models = new PushModels(host, this);
        }

        public void Start()
        {
            if (listener != null) return;
            // The pipe name is derived from this process's id, so each running Contours listens on
            // its own pipe.
            listener = new PushListener(PushProtocol.PipeName(Process.GetCurrentProcess().Id), Handle);
            listener.Start();
        }

        public void Stop()
        {
            // Closed is set before the listener stops, so any window work that still arrives is
            // refused by OnUi rather than run.
            closed = true;
            if (listener != null) listener.Stop();
        }

        /// <summary>Work on Contours' window, and refuse when Contours is closing.</summary>
        internal T OnUi<T>(Func<T> work)
        {
            // The closed check is made inside the delegate, so it reflects the moment the work
            // actually reaches the window, not the moment it was queued.
            return host.OnUi(() =>
            {
                if (closed) throw new InvalidOperationException("Contours is closing.");
                return work();
            });
        }

        // ------------------------------------------------------------------
        // The tools.
        // ------------------------------------------------------------------

        public PushReply Handle(string tool, JsonObject arguments)
        {
            // Timed around the whole answer, including window work and waits, so the log shows how
            // long Claude waited.
            Stopwatch timer = Stopwatch.StartNew();
            // A tool called without arguments gets an empty object, so the tools' argument reads
            // can assume a JsonObject.
            arguments = arguments ?? new JsonObject();
            PushReply reply;
            try
            {
                // Any exception from a tool, including OnUi's "Contours is closing.", becomes an
                // error reply here instead of reaching the listener.
                reply = Answer(tool, arguments);
            }
            catch (Exception e)
            {
                Log.Warn("Push: " + tool + " failed", e);
                reply = PushReply.Error("Contours couldn't answer: " + e.Message);
            }
            // Every request is logged, with how it ended.
            string about = Text(arguments, "name") ?? Text(arguments, "show");
            Log.InfoFormat(CultureInfo.InvariantCulture, "Push: {0}{1}: {2}{3}, {4} ms",
                           tool, about != null ? " \"" + about + "\"" : "",
                           reply.IsError ? "refused or failed: " : "answered",
                           reply.IsError ? FirstLine(reply.Text) : "",
                           timer.ElapsedMilliseconds);
            // For refusals the log carries only the reply's first line, cut at 160 characters by
            // FirstLine.
            return reply;
        }

        /// <summary>
        /// The order matters: the two always-answered tools come first, then the version check,
        /// then Refusal, and only then the tool's own checks.
        /// </summary>
        private PushReply Answer(string tool, JsonObject arguments)
        {
            // Answered in any state, even while Contours is busy or doesn't accept Claude.
            if (tool == "contours_status") return OnUi(Status);
            // Stops whatever is playing, in any state.
            if (tool == "stop_show") return OnUi(StopShow);
            // The Contours extension answers start_contours itself; here Contours is already running.
            if (tool == "start_contours") return PushReply.Error("start_contours is answered by the Contours extension: Contours is already running.");

            // A tool the extension offers but this Contours doesn't list in PushProtocol.Tools is
            // named in the error with this Contours' version.
            if (!PushProtocol.Tools.Any(t => t.Name == tool))
                return PushReply.Error("Contours " + host.ContoursVersion + " has no tool \"" + tool
                                       + "\": the Contours extension is newer than Contours. Update Contours.");

            // Every other tool needs Claude accepted and a project open, and more as Refusal says.
            string refusal = OnUi(() => Refusal(tool));
            if (refusal != null) return PushReply.Error(refusal);
            // Tools that only read or validate run here off the window and call OnUi for their
            // parts; new_project and set_axis run wholly on the window.
            switch (tool)
            {
                case "get_project": return GetProject();
                case "get_show": return GetShow(Text(arguments, "show"), Text(arguments, "path"));
                case "check_show": return Check(arguments, null);
                case "simulate_show": return SimulateShow(arguments);
                case "run_show": return RunShow(arguments);
                case "new_project": return OnUi(NewProject);
                case "open_project": return OpenProject(Text(arguments, "path"));
                case "save_project": return SaveProject(Text(arguments, "path"));
                case "set_axis": return OnUi(() => SetAxis(arguments));
                case "push_rig":
                case "push_model":
                case "get_model":
                case "check_rig":
                case "get_model_picture":
                case "get_rig_format":
                    return models.Answer(tool, arguments);
                // Every remaining listed tool reaches this branch as push_show: a non-blank name
                // makes Check add the show under that trimmed name.
                default:
                    string name = Text(arguments, "name");
                    if (String.IsNullOrWhiteSpace(name))
                        return PushReply.Error("push_show needs the new show's name.");
                    return Check(arguments, name.Trim());
            }
        }

        /// <summary>
        /// Returns null when the tool may go ahead, or the refusal text; the checks go from
        /// broadest to narrowest, so the first one failing is the one Claude hears about.
        /// </summary>
        private string Refusal(string tool)
        {
            if (!host.Accepting)
                return "This Contours doesn't accept requests from Claude yet. In Contours, open Options, tick"
                       + " \"Let Claude desktop send shows and models to Contours\" on the AI tab, and press Save."
                       + " Then ask again.";
            Project project = host.Project;
            if (project == null) return "No project is open in Contours.";
            // The run permission is a second option on top of Accepting, so a Contours that
            // accepts shows can still refuse runs.
            if (tool == "run_show" && !host.AcceptingRuns)
                return "This Contours doesn't let Claude run shows on the motors. In Contours, open Options, tick"
                       + " \"Let Claude run shows on the motors\" on the AI tab, and press Save. Then ask again."
                       + " Simulate plays a show on screen without it.";
            // Only run_show is refused while a run question is open; other tools go on while the
            // person decides.
            string asking = tool == "run_show" ? AskingAbout() : null;
            if (asking != null) return AlreadyAsking(asking);
            // Tools not listed in NeedNoAxes (the show tools, for one) are refused on a project
            // with no axes.
            if (!NeedNoAxes.Contains(tool) && project.Axes.Count == 0)
                return "The project \"" + project.Name + "\" has no axes yet:"
                       + " add them with set_axis, or in Contours' Axes tab.";
            // Tools outside Changes only read, so a busy Contours still answers them.
            if (!Changes.Contains(tool)) return null;
            string busy = host.BusyReason;
            // BusyReason wins when set; the Simulate reason is used only when Contours is
            // otherwise idle.
            if (busy == null && host.Simulating && StoppedBySimulate.Contains(tool))
                busy = "Simulate is playing a show (stop_show stops it)";
            return busy == null ? null
                : "Contours can't do that now: " + busy + ". Ask again once that is done.";
        }

        /// <summary>
        /// Runs on the window through OnUi; it reports even when Claude isn't accepted or no
        /// project is open, which is why Answer sends it before Refusal.
        /// </summary>
        private PushReply Status()
        {
            Project project = host.Project;
            StringBuilder text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, "Contours {0} (process {1}, protocol {2})\n",
                              host.ContoursVersion, Process.GetCurrentProcess().Id, 3);
            if (project == null)
            {
                text.Append("Project: none open\n");
            }
            else
            {
                // A project that was never saved has no file, shown as "never saved" here and in
                // get_project.
                string file = host.ProjectFile;
                text.AppendFormat("Project: \"{0}\" ({1}){2}\n", project.Name,
                                  String.IsNullOrEmpty(file) ? "never saved" : file,
                                  host.HasUnsavedChanges ? ", with unsaved changes" : "");
                text.AppendFormat(CultureInfo.InvariantCulture, "Axes: {0}. Shows: {1}.\n",
                                  project.Axes.Count, project.Shows.Count);
            }
            text.Append(host.Accepting
                        ? "Accepts requests from Claude: yes\n"
                        : "Accepts requests from Claude: no (in Contours' Options, AI tab, tick"
                          + " \"Let Claude desktop send shows and models to Contours\")\n");
            text.Append(host.AcceptingRuns
                        ? "Lets Claude run shows on the motors: yes (the person at Contours agrees to each run)\n"
                        : "Lets Claude run shows on the motors: no (in Contours' Options, AI tab, tick"
                          + " \"Let Claude run shows on the motors\")\n");
            string busy = host.BusyReason;
            text.Append("Busy: ").Append(busy ?? "no").Append('\n');
            // Either the open question with its age, or the last question's outcome, or nothing
            // when no run was ever asked in this session.
            string question = RunQuestionLine();
            if (question != null) text.Append(question).Append('\n');
            text.Append("Playing: ").Append(host.Playing ?? "nothing");
            return PushReply.Ok(text.ToString());
        }

        /// <summary>The show Claude is already asking about, while that question could still be answered.</summary>
        private string AskingAbout()
        {
            // An entry older than RunQuestionLifetime is treated as gone even if Answered hasn't
            // cleared it yet, so a lost continuation can't block runs for good.
            lock (runLock)
                return runAsking != null && DateTime.UtcNow - runAskedAt < RunQuestionLifetime ? runAsking : null;
        }

        /// <summary>
        /// Static text used both by Refusal and by RunShow's own check under the lock.
        /// </summary>
        private static string AlreadyAsking(string show)
        {
            return "Contours is already asking the person at Contours whether to run \"" + show + "\":"
                   + " that is answered first. contours_status says how it ended. Nothing moved.";
        }

        /// <summary>contours_status's part about Contours' run question, or null when none was asked.</summary>
        private string RunQuestionLine()
        {
            // The same lifetime test as AskingAbout, so status and refusals agree on whether a
            // question is open.
            lock (runLock)
            {
                // For example, asked 42.3 s ago gives "asked 42 s ago"; the closing time shown is
                // 165 − 15 = 150 s, the bound RunShow passes to AskToRun.
                if (runAsking != null && DateTime.UtcNow - runAskedAt < RunQuestionLifetime)
                    return String.Format(CultureInfo.InvariantCulture,
                                         "Run question: Contours is asking the person at Contours whether to run"
                                         + " \"{0}\" (asked {1:0} s ago; it closes as Cancel {2} s after it was asked)",
                                         runAsking, (DateTime.UtcNow - runAskedAt).TotalSeconds,
                                         (int)(RunQuestionLifetime.TotalSeconds - 15));
                // Null when nothing was ever asked, and Status then leaves the line out.
                return runLast != null ? "Last run question: " + runLast : null;
            }
        }

        /// <summary>The show Claude named, or null when the project has none by that name.</summary>
        private static Show ShowNamed(Project project, string name)
        {
            // A blank name matches no show rather than a show with an empty name.
            if (String.IsNullOrWhiteSpace(name)) return null;
            // Both names are trimmed and compared ignoring case; with two such shows, the first in
            // the project's list is taken.
            return project.Shows.FirstOrDefault(s => String.Equals((s.Name ?? "").Trim(), name.Trim(),
                                                                   StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Item3 carries the refusal, and when it is set Item1 is null and Item2 is 0; callers
        /// check Item3 first.
        /// </summary>
        private Tuple<Show, double, string> ShowAndFrom(JsonObject arguments, string tool)
        {
            string name = Text(arguments, "show");
            if (String.IsNullOrWhiteSpace(name))
                return Tuple.Create((Show)null, 0.0, tool + " needs the show's name, as get_project lists it.");
            // A missing or blank from means the start of the show.
            double from = 0;
            string text = Text(arguments, "from");
            // "from" must parse as an invariant-culture float, be finite and not negative; "1,5"
            // or "-2" is refused before the window is touched.
            if (!String.IsNullOrWhiteSpace(text) && (!Double.TryParse(text, NumberStyles.Float,
                                                    CultureInfo.InvariantCulture, out from) || Double.IsNaN(from)
                                                    || Double.IsInfinity(from) || from < 0))
                return Tuple.Create((Show)null, 0.0, "from must be a time in seconds, 0 or more.");

            // The show lookup and its length are read on the window, since the project may change
            // between requests.
            return OnUi(() =>
            {
                Show show = ShowNamed(host.Project, name);
                if (show == null)
                    return Tuple.Create((Show)null, 0.0, "The project has no show called \"" + name.Trim()
                                        + "\". Its shows are listed by get_project.");
                // A show with no profile holding data can't be played, so it is refused before its
                // length is used.
                if (!show.Profiles.Any(p => p.HasData()))
                    return Tuple.Create((Show)null, 0.0, "The show \"" + show.Name + "\" has no takes yet.");
                double end = show.MaxX;
                // From must be inside the show: for a 30 s show, from 30 is refused and from 29.9
                // is accepted.
                if (from >= end)
                    return Tuple.Create((Show)null, 0.0, String.Format(CultureInfo.InvariantCulture,
                                        "The show \"{0}\" is {1} long: from must be less than that.",
                                        show.Name, RunAxis.Seconds(end)));
                return Tuple.Create(show, from, (string)null);
            });
        }

        /// <summary>
        /// Plays the show on screen only; no question is asked because no motor moves.
        /// </summary>
        private PushReply SimulateShow(JsonObject arguments)
        {
            Tuple<Show, double, string> asked = ShowAndFrom(arguments, "simulate_show");
            if (asked.Item3 != null) return PushReply.Error(asked.Item3);
            Show show = asked.Item1;
            double from = asked.Item2;
            // Host.Simulate returns null when it started, or the reason it didn't.
            string problem = OnUi(() => host.Simulate(show, from));
            if (problem != null) return PushReply.Error("Contours couldn't simulate \"" + show.Name + "\": " + problem);
            return PushReply.Ok(String.Format(CultureInfo.InvariantCulture,
                                "Simulating \"{0}\" from {1} ({2} long) on Contours' Shows tab: the time cursor, the 3-D model pane"
                                + " and the video follow. No motor moves. It stops at the show's end, or with stop_show.",
                                show.Name, RunAxis.Seconds(from), RunAxis.Seconds(show.MaxX)));
        }

        private PushReply StopShow()
        {
            // Host.Stop returns the name of what it stopped, or null when nothing was playing.
            string stopped = host.Stop();
            return PushReply.Ok(stopped != null ? "Stopped " + stopped + "." : "Nothing is playing in Contours.");
        }

        /// <summary>
        /// Runs a show on the motors, and only after the person at Contours presses Run on Contours'
        /// question, which names what will move and how far.
        ///
        /// The push waits a while for the answer; past that it says the question is still open, and
        /// contours_status says how it ended. The question closes as Cancel on its own, so the show
        /// never runs without someone agreeing.
        /// </summary>
        private PushReply RunShow(JsonObject arguments)
        {
            // ShowAndFrom has already checked the name, the takes and that from is inside the
            // show.
            Tuple<Show, double, string> asked = ShowAndFrom(arguments, "run_show");
            if (asked.Item3 != null) return PushReply.Error(asked.Item3);
            Show show = asked.Item1;
            // Seconds become whole milliseconds, rounded: from 2.5 gives 2500.
            int fromMs = (int)Math.Round(asked.Item2 * 1000);

            // The motors' positions are only readable on the window's thread.
            List<RunAxis> axes = OnUi(() => RunAxis.For(show, fromMs, host.MotorOf));
            // Axes that can't play (each with its WhyNot) are kept in axes for the question and
            // the reply, while playing is what StartRun gets.
            List<RunAxis> playing = axes.Where(a => a.Plays).ToList();
            if (playing.Count == 0)
                return PushReply.Error("No motor can play \"" + show.Name + "\": " + (axes.Count == 0
                        ? "it has no takes."
                        : string.Join("; ", axes.Select(a => a.Name + ": " + a.WhyNot)) + ".") + " Nothing moved.");

            // The question text is built before the lock, so the lock is held only for the check
            // and the claim.
            string question = RunQuestion(show, fromMs, axes);
            Task<PushReply> asking;
            // The check and the claim are made together under the lock, so two run_show calls
            // arriving at once can't both ask; Refusal's earlier check only gives the early
            // answer.
            lock (runLock)
            {
                if (runAsking != null && DateTime.UtcNow - runAskedAt < RunQuestionLifetime)
                    return PushReply.Error(AlreadyAsking(runAsking));
                runAsking = show.Name;
                runAskedAt = DateTime.UtcNow;
            }
            try
            {
                // AskToRun's own bound is 150 s, less than RunQuestionLifetime, so the question
                // has closed as Cancel before the claim expires. TaskScheduler.Default runs
                // Answered on the thread pool whatever thread AskToRun completes on.
                asking = host.AskToRun(question, TimeSpan.FromSeconds(150))
                             .ContinueWith(t => Answered(t, show, fromMs, axes, playing), CancellationToken.None,
                                           TaskContinuationOptions.None, TaskScheduler.Default);
            }
            catch (Exception e)
            {
                // Asking failed before a question existed, so the claim is dropped at once and
                // Claude may ask again.
                lock (runLock) runAsking = null;
                return PushReply.Error("Contours couldn't ask: " + e.Message + ". Nothing moved.");
            }

            // Answered catches its own exceptions, so Result here gives the reply built from the
            // person's answer rather than throwing.
            if (asking.Wait(RunReplyWithin))
                return asking.Result;   // answered in time: Run, Cancel, or the window was busy

            // The person is deciding: do not hold the call. Claude checks with contours_status, and
            // the question closes as Cancel on its own, so the show never runs behind Claude's back.
            return PushReply.Ok(String.Format(CultureInfo.InvariantCulture,
                "Contours is still asking the person at Contours whether to run \"{0}\" from {1} ({2} long) on {3}."
                + " Nothing moves until they press Run, and the question closes as Cancel {4} s after it was asked."
                + " Tell the user to look at Contours, then call contours_status: its Run question line says how it"
                + " was answered, and Playing names the show once it runs.",
                show.Name, RunAxis.Seconds(fromMs / 1000.0), RunAxis.Seconds(show.MaxX), Names(playing.Select(a => a.Name).ToList()),
                (int)(RunQuestionLifetime.TotalSeconds - 15)));
        }

        /// <summary>
        /// What became of a question, in Claude's words, and the motors after Contours answered.
        /// The push can give up waiting before the question is answered, so the answer is also
        /// logged and left in contours_status. Never throws: it runs after the question, and a run
        /// that can't start is Claude's to hear about too.
        /// </summary>
        private PushReply Answered(Task<bool?> asked, Show show, int fromMs, IList<RunAxis> axes, IList<RunAxis> playing)
        {
            // Whatever AfterAnswer does, the claim below is always cleared and the outcome
            // recorded.
            PushReply reply;
            try { reply = AfterAnswer(asked, show, fromMs, axes, playing); }
            catch (Exception e) { reply = PushReply.Error("The run didn't start: " + e.Message + ". Nothing moved."); }
            // Only the first line of the reply is kept, so contours_status shows a one-line
            // outcome.
            string outcome = reply.Text.Split('\n')[0];
            lock (runLock)
            {
                // Cleared here, after the question ended, even when RunShow already returned
                // "still asking" to Claude.
                runAsking = null;
                // Local time, to the second, in front of the show name and outcome, e.g. a time,
                // then "\"Intro\": The person at Contours pressed Cancel. Nothing moved."
                runLast = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + ", \"" + show.Name + "\": " + outcome;
            }
            Log.Info("Push: the run question for \"" + show.Name + "\" ended: " + outcome);
            return reply;
        }

        /// <summary>
        /// Maps the question's task to a reply: fault, Cancel or timeout mean nothing moved; Run
        /// starts the show after a fresh check.
        /// </summary>
        private PushReply AfterAnswer(Task<bool?> asked, Show show, int fromMs, IList<RunAxis> axes, IList<RunAxis> playing)
        {
            if (asked.IsFaulted)
                return PushReply.Error("Contours couldn't ask: " + asked.Exception.GetBaseException().Message + ". Nothing moved.");
            // A cancelled task reads as no answer, the same as a question that timed out; Result
            // is only read when the task neither faulted nor was cancelled.
            bool? chose = asked.IsCanceled ? null : asked.Result;
            if (chose == false) return PushReply.Error("The person at Contours pressed Cancel. Nothing moved.");
            if (chose == null)
                return PushReply.Error(String.Format(CultureInfo.InvariantCulture,
                    "Nobody answered Contours' question within {0} s, so it closed as Cancel. Nothing moved.",
                    150));

            // The person pressed Run: the settings, Contours' state and the show are checked again,
            // since they may have changed while the question was open.
            string problem = OnUi(() =>
            {
                // The check and StartRun are in one window call, so nothing can change between
                // them.
                if (!host.Accepting || !host.AcceptingRuns)
                    return "Contours no longer lets Claude run shows (Options, AI tab)";
                string busy = host.BusyReason;
                if (busy != null) return busy;
                // The show object itself must still be in the project; a show deleted, or a
                // different project opened, while the question was open stops the run.
                if (!host.Project.Shows.Contains(show))
                    return "the show is no longer in the open project";
                // StartRun returns null when the motors started, or the reason they didn't, which
                // becomes the error below.
                return host.StartRun(show, fromMs, playing);
            });
            if (problem != null) return PushReply.Error("The run didn't start: " + problem + ". Nothing moved.");

            List<string> lines = new List<string>();
            lines.Add(String.Format(CultureInfo.InvariantCulture,
                "The person at Contours pressed Run: \"{0}\" runs on the motors from {1} ({2} long): {3}.",
                show.Name, RunAxis.Seconds(fromMs / 1000.0), RunAxis.Seconds(show.MaxX),
                Names(playing.Select(a => a.Name).ToList())));
            // Axes not at their start position travel there first; the reply says so, so Claude
            // doesn't report a delay as a fault.
            List<RunAxis> away = playing.Where(a => a.Away).ToList();
            // The wait is the slowest axis's MoveTime rounded up: 3.2 s and 5.4 s give 6 s; the
            // verbs follow the count, one axis "moves … its start … it is".
            if (away.Count > 0)
                lines.Add(String.Format(CultureInfo.InvariantCulture, "{0} first {1} to {2} start (about {3});"
                    + " the show starts once {4} there.", Names(away.Select(a => a.Name).ToList()),
                    away.Count == 1 ? "moves" : "move", away.Count == 1 ? "its" : "their",
                    RunAxis.Seconds(Math.Ceiling(away.Max(a => a.MoveTime.TotalSeconds))),
                    away.Count == 1 ? "it is" : "all are"));
            // Axes that can't play are listed with their reasons, so Claude can tell the user what
            // stayed still.
            List<RunAxis> silent = axes.Where(a => !a.Plays).ToList();
            if (silent.Count > 0)
                lines.Add("Not playing: " + string.Join("; ", silent.Select(a => a.Name + " (" + a.WhyNot + ")")) + ".");
            lines.Add("stop_show stops it; contours_status says what is playing.");
            return PushReply.Ok(string.Join("\n", lines));
        }

        /// <summary>Contours' question, in its own words: what will move and how far to travel.</summary>
        internal static string RunQuestion(Show show, int fromMs, IList<RunAxis> axes)
        {
            // The text shown to the person at Contours: a headline, a blank line, then one line
            // per axis that won't move, must travel first, or will be enabled.
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(CultureInfo.InvariantCulture, "Claude asks to run the show \"{0}\" on the motors,"
                                 + " from {1} ({2} long).", show.Name, RunAxis.Seconds(fromMs / 1000.0),
                                 RunAxis.Seconds(show.MaxX));
            builder.AppendLine().AppendLine();
            // Names joins the playing axes as "A, B and C", or "none" if no axis plays; RunShow
            // has already refused when none plays.
            builder.Append("Will move: ").Append(Names(axes.Where(a => a.Plays).Select(a => a.Name).ToList())).Append('.');
            foreach (RunAxis skipped in axes.Where(a => !a.Plays))
            {
                builder.AppendLine().Append("Won't move: ").Append(skipped.Name).Append(", ").Append(skipped.WhyNot).Append('.');
            }
            // Only playing axes away from their start are listed; an axis that won't play is
            // listed once, above, with its reason.
            foreach (RunAxis traveling in axes.Where(a => a.Plays && a.Away))
            {
                builder.AppendLine().Append(traveling.Name).Append(" is ").Append(traveling.DistanceText)
                       .Append(" from its start: it moves there first at its Run To speed.");
            }
            // Playing axes whose motor is disabled are named here; the person agrees to their
            // enabling when pressing Run.
            foreach (RunAxis disabled in axes.Where(a => a.Plays && a.Disabled))
            {
                builder.AppendLine().Append(disabled.Name).Append("'s motor is disabled: Contours enables it.");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Runs on the window through OnUi, so the unsaved check and the new project happen without
        /// a gap.
        /// </summary>
        private PushReply NewProject()
        {
            // Same rule as every other tool that replaces the open project: never throw work away.
            if (host.HasUnsavedChanges)
                return PushReply.Error("The project \"" + host.Project.Name + "\" has unsaved changes."
                                       + SaveFirst);
            // The unsaved-changes check above keeps this from replacing work that wasn't saved.
            host.NewProject();
            return PushReply.Ok("A new, empty project is open in Contours: no axes yet (add them with set_axis),"
                                + " no shows, never saved (save_project with a path saves it).");
        }

        /// <summary>
        /// The path is checked off the window; the unsaved check and the open run together on it.
        /// </summary>
        private PushReply OpenProject(string path)
        {
            string problem;
            // mustExist is true: the file must already exist, end in .cntp and be given with its
            // drive.
            string file = ProjectPath(path, true, out problem);
            if (file == null) return PushReply.Error(problem);
            string error = OnUi(() =>
            {
                if (host.HasUnsavedChanges)
                    return "The project \"" + host.Project.Name + "\" has unsaved changes."
                           + SaveFirst;
                string why;
                // Host.OpenProject reports failure with an optional reason; on failure the message
                // says the open project stays as it was.
                if (!host.OpenProject(file, out why))
                    return "Contours couldn't open " + file + (why != null ? ": " + why : "")
                           + ". The open project is unchanged.";
                return null;
            });
            if (error != null) return PushReply.Error(error);
            // After opening, Claude gets the same description as get_project, so it can go on
            // without another call.
            return GetProject();
        }

        /// <summary>
        /// With no path, saves to the project's own file; with a path, to that file, which must not
        /// be another file that already exists.
        /// </summary>
        private PushReply SaveProject(string path)
        {
            // Null means no path was given; a path that fails ProjectPath is refused before the
            // window is touched.
            string file = null;
            if (!String.IsNullOrWhiteSpace(path))
            {
                string problem;
                file = ProjectPath(path, false, out problem);
                if (file == null) return PushReply.Error(problem);
            }
            Tuple<string, string> saved = OnUi(() =>
            {
                string current = host.ProjectFile;
                // A given path wins over the project's current file.
                string target = file ?? current;
                if (String.IsNullOrWhiteSpace(target))
                    return Tuple.Create((string)null, "The project has never been saved: give a path, the full"
                                        + " path of a .cntp file on this PC.");
                // Saving onto the project's own file is allowed; any other existing file is
                // refused so nothing else is overwritten.
                if (file != null && File.Exists(file) && !SamePath(file, current))
                    return Tuple.Create((string)null, file + " already exists. Contours never overwrites"
                                        + " another file for Claude: give another name.");
                string why;
                if (!host.SaveProject(target, out why))
                    return Tuple.Create((string)null, "Contours couldn't save to " + target
                                        + (why != null ? ": " + why : "") + ".");
                // Item1 is the file saved to, Item2 the refusal; exactly one is set.
                return Tuple.Create(target, (string)null);
            });
            if (saved.Item2 != null) return PushReply.Error(saved.Item2);
            // The reply names the project after the saved file name without its extension.
            return PushReply.Ok("Saved the project \"" + Path.GetFileNameWithoutExtension(saved.Item1)
                                + "\" to " + saved.Item1 + ".");
        }

        /// <summary>
        /// Compares two paths after making them full and ignoring case, so different spellings of
        /// the project's own file count as the same.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            // A blank path, such as a project never saved, is never the same path as anything.
            if (String.IsNullOrWhiteSpace(a) || String.IsNullOrWhiteSpace(b)) return false;
            try
            {
                return String.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The full path of the .cntp project file a tool names, on this PC: `mustExist` for a file
        /// to open, else its folder must exist. Null, with the reason, when it can't be used.
        /// </summary>
        internal static string ProjectPath(string path, bool mustExist, out string why)
        {
            // Why is null whenever a path is returned.
            why = null;
            if (String.IsNullOrWhiteSpace(path))
            {
                why = "Give the full path of a .cntp project file on this PC.";
                return null;
            }
            // Surrounding spaces and double quotes are removed, so a path pasted in quotes still
            // works.
            string trimmed = path.Trim().Trim('"');
            string full;
            // GetFullPath runs first so a path with bad characters is refused with the system's
            // own message.
            try { full = Path.GetFullPath(trimmed); }
            catch (Exception e) { why = "\"" + path + "\" isn't a path Contours can use: " + e.Message; return null; }
            // A relative path would be resolved against Contours' current folder, so only a path
            // with its drive or root is taken.
            if (!Path.IsPathRooted(trimmed))
            {
                why = "Give the full path of the file, starting with its drive (C:\\...).";
                return null;
            }
            // The extension is checked on the full path, ignoring case, so ".CNTP" passes.
            if (!String.Equals(Path.GetExtension(full), ".cntp", StringComparison.OrdinalIgnoreCase))
            {
                why = "A Contours project file ends in .cntp.";
                return null;
            }
            // Opening needs the file; saving needs only its folder, since the file is made by the
            // save.
            if (mustExist && !File.Exists(full))
            {
                why = "There is no file " + full + " on this PC.";
                return null;
            }
            if (!mustExist && !Directory.Exists(Path.GetDirectoryName(full)))
            {
                why = "There is no folder " + Path.GetDirectoryName(full) + " on this PC.";
                return null;
            }
            return full;
        }

        /// <summary>
        /// Adds an axis to the open project, or changes one: its name, unit, gearing (motor turns to
        /// distance), invert, decimal places and description. Everything else stays as it was. A
        /// motor is linked afterwards, in Contours.
        /// </summary>
        private PushReply SetAxis(JsonObject arguments)
        {
            // Runs on the window through OnUi; every check comes before the first change, so a
            // refused call leaves the axis as it was.
            Project project = host.Project;
            // Names are trimmed, so "Turret " never becomes a second axis.
            string name = (Text(arguments, "name") ?? "").Trim();
            if (name.Length == 0) return PushReply.Error("set_axis needs the axis's name.");
            // A blank new_name is kept as "" after trimming, so the check below refuses it instead
            // of treating it as absent.
            string rename = Text(arguments, "new_name");
            rename = rename != null ? rename.Trim() : null;
            string unit = Text(arguments, "unit");
            unit = unit != null ? unit.Trim() : null;
            // The description is trimmed only when it is set, below.
            string description = Text(arguments, "description");

            double? turns, distance;
            int? decimals;
            bool? invert;
            string why;
            // The checks stop at the first bad argument, so why holds that argument's reason.
            if (!NumberArg(arguments, "motor_turns", out turns, out why)
                || !NumberArg(arguments, "distance", out distance, out why)
                || !IntArg(arguments, "decimals", out decimals, out why)
                || !BoolArg(arguments, "invert", out invert, out why))
                return PushReply.Error(why);
            // motor_turns and distance set the gearing together: that many motor turns move the axis that far.
            if ((turns.HasValue) != distance.HasValue)
                return PushReply.Error("Give motor_turns and distance together: motor_turns motor turns"
                                       + " move the axis distance units.");
            // Direction is set with invert, not with a negative gearing, so both numbers must be
            // positive.
            if (turns.HasValue && (turns.Value <= 0 || distance.Value <= 0))
                return PushReply.Error("motor_turns and distance must both be more than 0;"
                                       + " invert makes positive the motor's other way.");
            // The same 0 to 6 range MotorLine clamps to when it shows a position.
            if (decimals.HasValue && (decimals.Value < 0 || decimals.Value > 6))
                return PushReply.Error("decimals must be 0 to 6.");
            if (rename != null && rename.Length == 0) return PushReply.Error("new_name can't be blank.");
            if (unit != null && unit.Length > 20) return PushReply.Error("unit is a short unit name, such as mm or deg.");

            // The axis to change is found by trimmed name, ignoring case; none found means a new
            // axis with that name.
            Axis axis = project.Axes.FirstOrDefault(a => String.Equals((a.Name ?? "").Trim(), name,
                                                                       StringComparison.OrdinalIgnoreCase));
            // The name the axis ends up with: the new name, else its current name, else the name
            // given for a new axis.
            string finalName = rename ?? (axis != null ? axis.Name : name);
            // Two axes may not share a name ignoring case; the axis itself is left out, so
            // "turret" can be renamed "Turret".
            if (project.Axes.Any(a => a != axis && String.Equals((a.Name ?? "").Trim(), finalName,
                                                                 StringComparison.OrdinalIgnoreCase)))
                return PushReply.Error("The project already has an axis called \"" + finalName + "\".");

            // A take is kept in its axis's unit and gearing, so a change that would rescale one is
            // refused; the list then carries what else changed.
            List<string> rescaled = new List<string>();

            if (axis != null)
            {
                AxisProperties now = axis.AxisProperties;
                // The unit is compared exactly, so "MM" against "mm" counts as a change; gearing
                // given while the gear is on always counts, since setting it turns the gear off;
                // values within 1e-12 count as equal.
                bool changesScale = (unit != null && !String.Equals(unit, (now.UnitName ?? "").Trim(), StringComparison.Ordinal))
                                    || (turns.HasValue && (now.GearEnabled || Math.Abs(now.UnitTurns - turns.Value) > 1e-12
                                                           || Math.Abs(now.UnitAmount - distance.Value) > 1e-12))
                                    || (invert.HasValue && invert.Value != now.InvertDirection);
                if (changesScale)
                    rescaled = project.Shows.Where(s => s.Profiles.Any(x => x.AxisId.Equals(axis.Id) && x.HasData()))
                                            .Select(s => s.Name).ToList();
                if (rescaled.Count > 0)
                    return PushReply.Error("\"" + axis.Name + "\" has a take in " + Names(rescaled.Select(s => "\"" + s + "\"").ToList())
                        + ", so its unit, gearing and invert stay as they are: changing them would rescale its takes."
                        + " Its name, decimals and description can change. To change its gearing, change it in"
                        + " Contours' Axis Setup.");
            }
            // The list is empty from here on; for a changed axis it collects notes such as the
            // rename for the reply.
            bool added = axis == null;

            if (axis == null)
            {
                // A new axis starts from the project's AxisProperties and is added to the project
                // only after its settings below are applied.
                axis = new Axis(name, project.AxisProperties);
            }
            AxisProperties props = axis.AxisProperties;
            // The rename is compared exactly, so changing only the case renames; the note records
            // the name it had before.
            if (rename != null && !String.Equals(rename, axis.Name, StringComparison.Ordinal))
            {
                if (!added) rescaled.Add("renamed from \"" + axis.Name + "\"");
                axis.Name = rename;
            }
            if (unit != null) props.UnitName = unit;
            // Setting motor_turns and distance switches the gear off, so the two numbers alone
            // give the gearing.
            if (turns.HasValue)
            {
                props.GearEnabled = false;
                props.UnitTurns = turns.Value;
                props.UnitAmount = distance.Value;
            }
            if (invert.HasValue) props.InvertDirection = invert.Value;
            if (decimals.HasValue) axis.PositionDecimalPoints = decimals.Value;
            if (description != null) axis.Description = description.Trim();
            // Host.AddAxis adds the new axis; a changed axis is already in the project.
            if (added) host.AddAxis(axis);

            // EditScope works out the axis's default range, used for the table row shown below.
            EditAxis result = EditScope.For(project, null, null, host.ChartRange).Axes
                                 .FirstOrDefault(a => a.Id == axis.Id);
            List<string> lines = new List<string>();
            lines.Add((added ? "Added the axis \"" : "Changed the axis \"") + axis.Name + "\""
                      + (rescaled.Count > 0 ? " (" + String.Join(", ", rescaled) + ")" : "") + ". "
                      + GearingText(axis) + " The project now has unsaved changes.");
            // The table row is left out if EditScope doesn't list the axis.
            if (result != null)
            {
                lines.Add("");
                lines.AddRange(ShowPrompt.AxesTable(new List<GenerateAxis> { GenerateAxis.Of(result.Axis, result.DefaultRange, null, null) }, false));
            }
            // A new axis has no motor, so the reply says where the user links one.
            if (added) lines.Add("No motor is linked to it yet:"
                                 + " the user links one in Contours' Connections panel.");
            return PushReply.Ok(string.Join("\n", lines));
        }

        /// <summary>
        /// What Contours says about the change, in its own words: which motor turns move the axis,
        /// either directly or through the gear.
        /// </summary>
        internal static string GearingText(Axis axis)
        {
            // Describes the gearing for replies; an axis without a unit name is said to move in
            // "units".
            AxisProperties properties = axis.AxisProperties;
            string unit = String.IsNullOrWhiteSpace(properties.UnitName) ? "units" : properties.UnitName.Trim();
            // With the gear on, the gearbox ratio comes first, then the output turns and distance;
            // without it, with UnitTurns 1 the words are "turn" and "moves", otherwise "turns" and
            // "move".
            string text = properties.GearEnabled
                ? String.Format(CultureInfo.InvariantCulture, "A {0}:{1} gearbox, and {2} output turns move it {3} {4}.",
                                ShowPrompt.Number(properties.GearMotorTurns), ShowPrompt.Number(properties.GearOutputTurns),
                                ShowPrompt.Number(properties.UnitTurns), ShowPrompt.Number(properties.UnitAmount), unit)
                : String.Format(CultureInfo.InvariantCulture, "{0} motor {1} {2} it {3} {4}.",
                                ShowPrompt.Number(properties.UnitTurns), properties.UnitTurns == 1 ? "turn" : "turns",
                                properties.UnitTurns == 1 ? "moves" : "move", ShowPrompt.Number(properties.UnitAmount), unit);
            // Inversion replaces the closing full stop with ", inverted."
            return properties.InvertDirection ? text.TrimEnd('.') + ", inverted." : text;
        }

        /// <summary>A number argument; null when it isn't given, false with the reason when it isn't a number.</summary>
        private static bool NumberArg(JsonObject arguments, string name, out double? value, out string why)
        {
            // Values are reset first, so a missing argument gives null and true, and a bad one
            // false with its reason.
            value = null;
            why = null;
            // Text gives a JSON number as its JSON text, so 2.5 and "2.5" parse alike.
            string text = Text(arguments, name);
            if (String.IsNullOrWhiteSpace(text)) return true;
            double number;
            // Parsed with the invariant culture: "2.5" is 2.5 on any PC, and NaN or infinity are
            // refused.
            if (!Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                || Double.IsNaN(number) || Double.IsInfinity(number))
            {
                why = name + " must be a number.";
                return false;
            }
            value = number;
            return true;
        }

        /// <summary>A whole-number argument: a fraction is refused.</summary>
        private static bool IntArg(JsonObject arguments, string name, out int? value, out string why)
        {
            value = null;
            double? number;
            if (!NumberArg(arguments, name, out number, out why)) return false;
            if (number == null) return true;
            // A value within 1e-9 of a whole number is taken as that number: 3.0 gives 3, 2.5 is
            // refused.
            if (Math.Abs(number.Value - Math.Round(number.Value)) > 1e-9)
            {
                why = name + " must be a whole number.";
                return false;
            }
            value = (int)Math.Round(number.Value);
            return true;
        }

        /// <summary>
        /// A boolean argument; null when it isn't given, false with the reason when it isn't true
        /// or false.
        /// </summary>
        private static bool BoolArg(JsonObject arguments, string name, out bool? value, out string why)
        {
            value = null;
            why = null;
            // A JSON true arrives as the text "true"; Boolean.TryParse also accepts "True" or
            // "FALSE", but not "1" or "yes".
            string text = Text(arguments, name);
            if (String.IsNullOrWhiteSpace(text)) return true;
            bool b;
            if (!Boolean.TryParse(text, out b))
            {
                why = name + " must be true or false.";
                return false;
            }
            value = b;
            return true;
        }

        // ------------------------------------------------------------------
        // get_project
        // ------------------------------------------------------------------

        private PushReply GetProject()
        {
            // Read on Contours' window; the rigged model is waited for off it.
            var info = OnUi(() =>
            {
                // All reads from the project, settings and motors happen in this one window call,
                // so the description is of one moment.
                Project project = host.Project;
                EditScope scope = EditScope.For(project, null, null, host.ChartRange);
                return new
                {
                    Name = project.Name,
                    File = host.ProjectFile,
                    Unsaved = host.HasUnsavedChanges,
                    Scope = scope,
                    Shows = project.Shows.Select(ShowLine).ToList(),
                    Motors = project.Axes.Select(a => MotorLine(a, host.MotorOf(a))).ToList(),
                    Model = host.ModelInfo()
                };
            });
            // The model task is waited on here, off the window, for at most ModelWait; if it
            // doesn't finish, the project is described without the model.
            ShowModelInfo model = Wait(info.Model);
            // Each axis gets its default range from EditScope and, when known, what the rigged
            // model says about it.
            List<GenerateAxis> axes = info.Scope.Axes.Select(a => GenerateAxis.Of(a.Axis, a.DefaultRange, null, model)).ToList();

            List<string> lines = new List<string>();
            // The first line names the project, this Contours' version, and its file or "never
            // saved", with unsaved changes noted.
            lines.Add(String.Format("Project \"{0}\" in Contours {1} ({2}{3}).", info.Name, host.ContoursVersion,
                                    String.IsNullOrEmpty(info.File) ? "never saved" : info.File,
                                    info.Unsaved ? ", with unsaved changes" : ""));
            lines.Add("");
            if (axes.Count == 0)
            {
                lines.Add("The project has no axes yet: they are added in Contours' Axes tab.");
            }
            else
            {
                lines.Add("Axes (a show's CSV names these exactly; the default range is the size and centre to use"
                          + " when the user gives none):");
                lines.Add("");
                lines.AddRange(ShowPrompt.AxesTable(axes, false));
                lines.Add("");
                // 0.1 s is the interval the reply tells Claude to use for a new show; IntervalOf
                // also falls back to 100 ms.
                lines.Add(String.Format(CultureInfo.InvariantCulture, "A new show is made at {0} s a row unless"
                                                                      + " the user asks for another interval"
                                                                      + " (whole milliseconds, at least 0.01 s).",
                                        ShowPrompt.Number(0.1)));
                // EditScope's refusal, when it has one, is passed on as a note rather than failing
                // the call.
                if (info.Scope.Refusal != null) lines.Add("Note: " + info.Scope.Refusal);
            }
            if (model != null && !String.IsNullOrWhiteSpace(model.Section))
            {
                lines.Add("");
                // The model's section is given with "\n" line ends, like the rest of the reply.
                lines.Add(model.Section.Replace("\r\n", "\n"));
            }
            // Null when ShowPrompt has nothing to say about the axes, and then the section is left
            // out.
            string meanings = ShowPrompt.Meanings(axes);
            if (meanings != null)
            {
                lines.Add("");
                lines.Add(meanings);
            }
            if (info.Motors.Count > 0)
            {
                lines.Add("");
                lines.Add("Motors (the user links a motor to an axis in Contours' Connections panel):");
                lines.AddRange(info.Motors);
            }
            lines.Add("");
            if (info.Shows.Count == 0) lines.Add("Shows: none yet.");
            else { lines.Add("Shows:"); lines.AddRange(info.Shows); }
            return PushReply.Ok(string.Join("\n", lines));
        }

        /// <summary>
        /// One axis of a project, for Claude: the motor Contours links to it, whether it is
        /// connected and enabled, and where it is in the axis's own unit.
        /// </summary>
        internal static string MotorLine(Axis axis, PushMotor motor)
        {
            // One line per axis, each stopping at the first thing missing: no motor, then not
            // connected.
            string line = "- " + axis.Name + ": ";
            if (motor == null || String.IsNullOrEmpty(motor.Serial))
                return line + "no motor linked";

            line += "motor " + motor.Serial;
            if (!motor.Connected) return line + ", not connected";

            // Decimals are clamped to 0 to 6: with 2, position 12.3456 is shown as "12.35".
            int decimals = Math.Max(0, Math.Min(6, axis.PositionDecimalPoints));
            string unit = (axis.AxisProperties.UnitName ?? "").Trim();
            line += ", connected, " + (motor.Enabled ? "enabled" : "disabled") + ", at "
                    + Math.Round(motor.Position, decimals).ToString("F" + decimals, CultureInfo.InvariantCulture)
                    + (unit.Length > 0 ? " " + unit : "");
            // The program note is added only for a connected motor, since the line returns before
            // for the others.
            if (motor.NoProgram) line += ", no Contours program in bank 1 (it plays nothing until it is loaded"
                                         + " on the Axes tab's Motor tab)";
            return line;
        }

        /// <summary>
        /// One line of get_project's show list: its length, its interval, and the axes with takes.
        /// </summary>
        private static string ShowLine(Show show)
        {
            // Only profiles with recorded samples count as takes here.
            List<Profile> takes = show.Profiles.Where(p => p.RecordedSample != null && p.RecordedSample.Count > 0).ToList();
            if (takes.Count == 0) return "- \"" + show.Name + "\": no takes yet";

            // The interval shown is the one most takes share; on a tie, the interval of the
            // earliest take in the show's order is used.
            int interval = takes.GroupBy(p => PointTiming.IntervalMs(p.RecordedSample.Interval))
                                .OrderByDescending(g => g.Count()).First().Key;
            // A take's length is its sample count minus one, times its interval: 301 samples at
            // 100 ms give 30 s; the show's length is its longest take.
            double longest = takes.Max(p => (p.RecordedSample.Count - 1) * PointTiming.IntervalMs(p.RecordedSample.Interval) / 1000.0);
            // A take whose profile has no axis is named after the profile.
            List<string> axes = takes.Select(p => p.Axis != null ? p.Axis.Name : p.Name).ToList();
            return string.Format(CultureInfo.InvariantCulture, "- \"{0}\": {1} s at {2} s a row, takes on {3}",
                                 show.Name, ShowPrompt.Number(longest), ShowPrompt.Number(interval / 1000.0), Names(axes));
        }

        // ------------------------------------------------------------------
        // get_show
        // ------------------------------------------------------------------

        private PushReply GetShow(string name, string path)
        {
            // The show's name is required; path is optional and, when given, the CSV is written
            // there instead of being returned.
            if (String.IsNullOrWhiteSpace(name))
                return PushReply.Error("get_show needs the show's name, as get_project lists it.");

            string file = null;
            if (!String.IsNullOrWhiteSpace(path))
            {
                string problem;
                // mustExist is false: the folder must exist, and the file itself is checked just
                // before writing.
                file = CsvPath(path, false, out problem);
                if (file == null) return PushReply.Error(problem);
            }

            var found = OnUi(() =>
            {
                Project project = host.Project;
                // The same trimmed, case-insensitive lookup as ShowNamed.
                Show show = project.Shows.FirstOrDefault(s => String.Equals((s.Name ?? "").Trim(), name.Trim(),
                                                                            StringComparison.OrdinalIgnoreCase));
                // Null returns the "no show" error below; Names in the result is not used by the
                // rest of this method.
                if (show == null) return null;
                return new
                {
                    Show = show,
                    Scope = EditScope.For(project, show, null, host.ChartRange),
                    Names = project.Shows.Select(s => s.Name).ToList()
                };
            });
            if (found == null)
                return PushReply.Error("The project has no show called \"" + name.Trim()
                                       + "\". Its shows are listed by get_project.");

            EditScope scope = found.Scope;
            // One column per axis with a take in this show, resampled by EditScope to the show's
            // interval.
            List<KeyValuePair<string, IList<double>>> columns = scope.Axes.Where(a => a.HasTake)
                .Select(a => new KeyValuePair<string, IList<double>>(a.Name, a.TakeAtInterval)).ToList();
            if (columns.Count == 0) return PushReply.Ok("The show \"" + found.Show.Name + "\" has no takes yet.");

            IList<string> held;
            // Held lists the columns shorter than the longest take, which TakesCsv fills with
            // their last value.
            string csv = TakesCsv.Write(columns, scope.IntervalMs, out held);
            // Rows counts the longest column: 301 rows at 100 ms span 0 to 30 s.
            int rows = columns.Max(c => c.Value.Count);
            List<string> lines = new List<string>();
            lines.Add(string.Format(CultureInfo.InvariantCulture, "The show \"{0}\": {1} rows, a row every {2} s from 0 to {3} s,"
                                    + " with columns {4}.", found.Show.Name, rows, ShowPrompt.Number(scope.IntervalMs / 1000.0),
                                    ShowPrompt.Number((rows - 1) * scope.IntervalMs / 1000.0), Names(columns.Select(c => c.Key).ToList())));
            // EditScope's per-axis notes are passed on line by line.
            lines.AddRange(scope.Axes.Where(a => a.Note != null).Select(a => a.Note));
            if (held.Count > 0) lines.Add(Names(held) + " hold their last value to the end, being shorter than the longest take.");
            List<string> undone = scope.Axes.Where(a => !a.HasTake).Select(a => a.Name).ToList();
            if (undone.Count > 0) lines.Add(Names(undone) + (undone.Count == 1 ? " has" : " have") + " no take in this show.");

            if (file != null)
            {
                // An existing file is never replaced; the check is made here, just before writing.
                if (File.Exists(file))
                    return PushReply.Error(file + " already exists. Contours never overwrites"
                                           + " another file for Claude: give another name.");
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(file, csv, new UTF8Encoding(false));
                lines.Add("Written to " + file + ".");
                return PushReply.Ok(string.Join("\n", lines));
            }
            // The description lines, a blank line, then the CSV itself.
            string text = string.Join("\n", lines) + "\n\n" + csv;
            // Checked on the whole reply, since the MaxTextChars bound is on a message; a longer
            // show must be written to a file instead.
            if (text.Length > MaxTextChars)
                return PushReply.Error(string.Format(CultureInfo.InvariantCulture,
                                       "The show \"{0}\" is too long to send as text ({1:N0} characters). Ask again with a"
                                       + " path, a .csv file on this PC, and Contours writes it there.", found.Show.Name, text.Length));
            return PushReply.Ok(text);
        }

        // ------------------------------------------------------------------
        // check_show (check_show without name) and push_show
        // ------------------------------------------------------------------

        private PushReply Check(JsonObject arguments, string addAs)
        {
            string problem;
            // The CSV comes from the csv text or a file; without either the tool is refused before
            // the window is touched.
            string csv = CsvOf(arguments, out problem);
            if (csv == null) return PushReply.Error(problem);

            // The project is read once, on Contours' window: the axes, the room each is in, and the
            // rigged model, whose wait is bounded because it can be slow.
            var state = OnUi(() =>
            {
                // The scope's Refusal is checked just below, before the model is waited for.
                EditScope scope = EditScope.For(host.Project, null, null, host.ChartRange);
                return new
                {
                    Scope = scope,
                    Rooms = scope.Axes.ToDictionary(a => a.Id, a => host.RoomOf(a.Axis)),
                    Model = host.ModelInfo()
                };
            });
            if (state.Scope.Refusal != null) return PushReply.Error(state.Scope.Refusal);
            // Waits for the rigged model off the window, for at most ModelWait; without it the
            // checks go on with what the axes alone give.
            ShowModelInfo model = Wait(state.Model);
            List<GenerateAxis> axes = state.Scope.Axes.Select(a => GenerateAxis.Of(a.Axis, a.DefaultRange, null, model)).ToList();

            List<string> problems = new List<string>();
            string intervalProblem;
            // A bad interval is a problem like the others, but checking goes on with IntervalOf's
            // fallback so every problem is listed at once.
            int intervalMs = IntervalOf(csv, out intervalProblem);
            if (intervalProblem != null) problems.Add(intervalProblem);
            problems.AddRange(GeneratedShowCheck.Problems(csv, axes, intervalMs, CancellationToken.None));

            // Notes are worked out only when there are no problems, so a CSV with problems gets
            // only its problems.
            IList<string> notes = problems.Count != 0 ? new List<string>() as IList<string>
                : GeneratedShowCheck.Notes(csv, axes, intervalMs, id => state.Rooms[id]);

            string described = Describe(csv, intervalMs);
            if (problems.Count > 0)
                return new PushReply((addAs != null ? "Contours didn't add the show. Fix these and push it again:" : "Problems (push_show would refuse it):")
                                     + "\n" + Bullets(problems), addAs != null, null);
            if (addAs == null)
                return PushReply.Ok("No problems: push_show would add it. " + described
                                    + (notes.Count > 0 ? "\n\nNotes (they don't stop a push):\n" + Bullets(notes) : ""));

            // Added on Contours' window, after checking again that it may be.
            var added = OnUi(() =>
            {
                // Contours is checked again on the window, since it may have become busy or
                // stopped accepting while the CSV was checked.
                string stopped = host.BusyReason ?? (host.Simulating ? "Simulate is playing a show (stop_show stops it)" : null);
                if (stopped != null) return new { Show = (Show)null, Why = "Contours can't add a show now: " + stopped + ". Ask again once that is done." };
                if (!host.Accepting) return new { Show = (Show)null, Why = "Contours no longer accepts requests from Claude (Options, AI tab)." };
                Project project = host.Project;
                // The CSV and name go in as version 1 of a generated show, with empty usage and
                // zero counts, and the interval IntervalOf found.
                ShowVersion version = new ShowVersion(1, "Pushed from Claude desktop",
                    new GeneratedShow(csv, addAs, null, new List<string>(), new ModelUsage(), 0, TimeSpan.Zero, 0, null, null),
                    null, intervalMs, null);
                VersionWriter writer = new VersionWriter(project, null, host.InChartUpdate);
                List<string> skipped = new List<string>();
                // Put writes each column to the axis of that name, listing columns it couldn't
                // write in skipped; it returns null when none could be written.
                Show show = writer.Put(version, null,
                    axes.Select(a => new KeyValuePair<Guid, string>(a.Id, a.Name)).ToList(), intervalMs, skipped, null);
                if (show == null)
                    return new
                    {
                        Show = (Show)null,
                        Why = "Contours couldn't write any of the columns" + (skipped.Count > 0 ? ":\n" + Bullets(skipped) : ".")
                    };
                // Host.Added makes the new show known to Contours and passes the description of
                // the change.
                host.Added(show, "Claude added the show " + show.Name);
                return new { Show = show, Why = (string)null };
            });
            if (added.Show == null) return PushReply.Error(added.Why);

            // The show is only added and selected; running it stays with the user or run_show.
            string reply = string.Format("Added the show \"{0}\" to the open project as a new show. {1} It is selected"
                                         + " in Contours' Shows list and hasn't been run: the user starts it. The project"
                                         + " now has unsaved changes.", added.Show.Name, described);
            if (notes.Count > 0) reply += "\n\nNotes:\n" + Bullets(notes);
            return PushReply.Ok(reply);
        }
        /// <summary>The CSV the tool was given: text, or a file on this PC.</summary>
        private static string CsvOf(JsonObject arguments, out string why)
        {
            why = null;
            string text = Text(arguments, "csv");
            string path = Text(arguments, "path");
            if (!String.IsNullOrWhiteSpace(text)) return text;
            if (String.IsNullOrWhiteSpace(path))
            {
                why = "Give the show as csv (text), or as path (a .csv file on this PC).";
                return null;
            }
            // The file must exist and end in .csv, .tsv or .txt.
            string file = CsvPath(path, true, out why);
            if (file == null) return null;
            // The size is checked before the file is read, so a huge file is refused without
            // loading it.
            long size = new FileInfo(file).Length;
            if (size > MaxFileBytes)
            {
                why = String.Format(CultureInfo.InvariantCulture, "{0} is {1:N0} bytes, over Contours' 32 MB limit.", file, size);
                return null;
            }
            // Read with File.ReadAllText, which uses a byte-order mark when present and UTF-8
            // otherwise.
            return File.ReadAllText(file);
        }

        /// <summary>Full path of a .csv/.tsv/.txt; `mustExist` for a read, else for a written file.</summary>
        internal static string CsvPath(string path, bool mustExist, out string why)
        {
            why = null;
            string full;
            // Like ProjectPath, quotes and spaces are removed and GetFullPath runs first, so bad
            // characters are refused with the system's message.
            try { full = Path.GetFullPath(path.Trim().Trim('"')); }
            catch (Exception e) { why = "\"" + path + "\" isn't a path Contours can use: " + e.Message; return null; }
            // A relative path is refused, since it would resolve against Contours' current folder.
            if (!Path.IsPathRooted(path.Trim().Trim('"')))
            {
                why = "Give the full path of the file, starting with its drive (C:\\...).";
                return null;
            }
            // The extension is lowercased, so ".CSV" passes.
            string extension = Path.GetExtension(full).ToLowerInvariant();
            if (extension != ".csv" && extension != ".tsv" && extension != ".txt")
            {
                why = "The file must be a .csv, .tsv or .txt file.";
                return null;
            }
            // For reading the file must exist; for writing only its folder, and GetShow refuses an
            // existing file itself.
            if (mustExist && !File.Exists(full))
            {
                why = "There is no file " + full + " on this PC.";
                return null;
            }
            if (!mustExist && !Directory.Exists(Path.GetDirectoryName(full)))
            {
                why = "There is no folder " + Path.GetDirectoryName(full) + " on this PC.";
                return null;
            }
            return full;
        }

        /// <summary>A show's row interval in milliseconds, from its first two times: first column the time in seconds.</summary>
        internal static int IntervalOf(string csv, out string problem)
        {
            // The header row is skipped because its first cell doesn't parse as a number; only the
            // first two rows that do are used.
            problem = null;
            List<double> times = new List<double>();
            foreach (string line in csv.Split('\n'))
            {
                string row = line.Trim();
                if (row.Length == 0) continue;
                // The first cell may end at a comma, tab or semicolon, and quotes around it are
                // removed.
                string first = row.Split(new[] { ',', '\t', ';' })[0].Trim().Trim('"');
                double t;
                if (Double.TryParse(first, NumberStyles.Float, CultureInfo.InvariantCulture, out t)) times.Add(t);
                if (times.Count == 2) break;
            }
            // With fewer than two timed rows there is no interval to read, so 100 ms is taken.
            if (times.Count < 2) return 100;
            // Rows at 0 and 0.1 give 100.0, whole milliseconds; 0 and 0.0125 give 12.5, which
            // isn't, so a problem is set and the rounded 12 is returned.
            double raw = (times[1] - times[0]) * 1000;
            int rounded = (int)Math.Round(raw);
            // An interval under 10 ms is a problem too; the value returned is then at least 10, so
            // later checks still get a usable interval.
            if (Math.Abs(raw - rounded) > 1e-3 || rounded < 10)
            {
                problem = String.Format(CultureInfo.InvariantCulture,
                    "The rows are {0} s apart; Contours needs whole milliseconds, at least 0.01 s.",
                    ShowPrompt.Number(raw / 1000));
                return Math.Max(10, rounded);
            }
            return rounded;
        }

        /// <summary>
        /// A one-sentence summary for replies; rows[0] is taken as the header and the rows after it
        /// as samples.
        /// </summary>
        private static string Describe(string csv, int intervalMs)
        {
            // Blank lines are dropped and "\r" ends trimmed, so a CSV with Windows line ends
            // counts the same.
            List<string> rows = csv.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (rows.Count == 0) return "";
            // Header cells are split on commas only, after the first (time) column, without
            // quotes, skipping empty ones.
            List<string> columns = rows[0].Split(',').Skip(1).Select(c => c.Trim().Trim('"')).Where(c => c.Length > 0).ToList();
            // 301 lines including the header give 300 rows; at 100 ms that is 299 × 0.1 = 29.9 s
            // long.
            int samples = rows.Count - 1;
            return string.Format(CultureInfo.InvariantCulture, "{0} rows, a row every {1} s ({2} s long), columns {3}.",
                samples, ShowPrompt.Number(intervalMs / 1000.0), ShowPrompt.Number(Math.Max(0, samples - 1) * intervalMs / 1000.0),
                Names(columns));
        }
        /// <summary>
        /// Waits for the rigged model for at most ModelWait: null when there is none, it takes
        /// longer, or it fails.
        /// </summary>
        private static ShowModelInfo Wait(Task<ShowModelInfo> model)
        {
            if (model == null) return null;
            try
            {
                // A task that doesn't finish in time is left running; only its result is not used.
                return model.Wait(ModelWait) ? model.Result : null;
            }
            catch (Exception e)
            {
                // Logged, and the tool goes on without the model.
                Log.Info("Push: the rigged model couldn't be worked out: " + e.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// An argument as text, or null when it is missing or JSON null.
        /// </summary>
        private static string Text(JsonObject arguments, string name)
        {
            JsonNode node;
            if (arguments == null || !arguments.TryGetPropertyValue(name, out node) || node == null) return null;
            JsonValue value = node as JsonValue;
            string text;
            // A JSON value that isn't a string, such as 2.5 or true, is returned as its JSON text
            // ("2.5", "true"), and an object or array as its JSON.
            if (value == null || !value.TryGetValue(out text))
                return node.ToJsonString();   // not a string: keep whatever was sent, for the message
            return text;
        }

        private static string Bullets(IEnumerable<string> lines)
        {
            // Each line gets "- " in front; the lines are joined with "\n" and nothing follows the
            // last.
            return string.Join("\n", lines.Select(l => "- " + l));
        }

        /// <summary>
        /// Names a list in English: none gives "none", one gives it alone, three give "a, b and c".
        /// </summary>
        private static string Names(IList<string> names)
        {
            if (names.Count == 0) return "none";
            if (names.Count == 1) return names[0];
            return string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1];
        }

        /// <summary>
        /// The first line of a reply for the log, cut to 160 characters with "..." after.
        /// </summary>
        private static string FirstLine(string text)
        {
            string line = (text ?? "").Split('\n')[0];
            return line.Length <= 160 ? line : line.Substring(0, 160) + "...";
        }
    }
}
