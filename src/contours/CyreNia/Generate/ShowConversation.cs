using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Anthropic.Exceptions;
using CyreNia.Model;

namespace CyreNia.Generate
{
    // One conversation about this machine's show: the setup it was started with, the files it
    // sent for that, each version of the show it has made, and mechanically where each of those
    // stands with the model. The model has remembered that setup - by replay, or by still being
    // there - until now; so one turn, "make it wave", is a whole conversation rather than a
    // sentence in a vacuum.
    //
    // Where the model has not seen the version a request goes back to, it is started again with
    // that version at the start of the turn, not told as a correction after it has done wrong. A
    // container or file that is gone gets the conversation started again once, from the chain of
    // versions on disk, and it keeps going.
    public sealed class ShowConversation
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ShowConversation));

        // How many earlier turns go into the first message when the model is started again -
        // the last ones, verbatim. The chain on disk is where the whole of them are.
        public const int EarlierShown = 10;

        private readonly IShowModel model;
        private readonly ConversationSetup setup;
        private readonly string costLog;
        private readonly FileJanitor janitor;
        private readonly List<string> fileIds = new List<string>();

        // Every version of the show this far: the saved ones the conversation started with, then
        // those made here.
        private readonly List<ShowVersion> versions = new List<ShowVersion>();

        // The version whose takes the model was last handed as current_takes.csv.
        private ShowVersion attached;
        private ShowVersion current;

        // The files the turns this far have sent, in the order they went: a conversation started
        // again sends them again.
        private readonly List<AttachedFile> sentFiles = new List<AttachedFile>();
        private readonly List<ModelUpload> mounted = new List<ModelUpload>();
        private List<ModelUpload> mountedNow = new List<ModelUpload>();
        private string toldModel;
        private string toldModelNow;
        private readonly List<string> heard = new List<string>();
        private ModelTurn lastGood;
        private readonly HashSet<ShowVersion> known = new HashSet<ShowVersion>();
        private bool reseeded;
        private bool startedAfresh;
        /// <summary>
        /// This stays replaceable inside the assembly, so the restart can be exercised without real
        /// errors.
        /// </summary>
        internal Func<Exception, bool> LostContainerOrFile = IsLostContainerOrFile;

        // Started from the takes on the machine now: they become version 0, after any saved
        // versions.
        public ShowConversation(IShowModel model, ConversationSetup setup,
            string costLog = null, FileJanitor janitor = null)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (setup == null) throw new ArgumentNullException("setup");

            this.model = model;
            this.setup = setup;
            this.costLog = costLog;
            this.janitor = janitor;

            // The id is the first 8 hex digits of a new GUID.
            Id = Guid.NewGuid().ToString("N").Substring(0, 8);
            versions.AddRange(setup.Saved ?? new List<ShowVersion>());

            if (setup.TakesCsv != null)
            {
                // The takes on the machine are "version 0": the same shape a saved chain's
                // versions have, so older versions are reachable the same way.
                var show = new GeneratedShow(setup.TakesCsv, setup.ShowName ?? "Generated show", null,
                    new List<string>(), new ModelUsage(), 0, TimeSpan.Zero, 0, setup.Script);
                // Version 0's parent is the last saved version, or none when nothing was saved.
                var first = new ShowVersion(0, null, show, versions.LastOrDefault(), setup.IntervalMs);
                versions.Add(first);
                attached = first;
                known.Add(first);
                Current = first;
                LastSaved = first;
            }
        }

        public string Id { get; private set; }
        public ConversationSetup Setup { get { return setup; } }

        public int Requests { get; private set; }
        public bool HasStarted { get { return lastGood != null; } }
        public IList<ShowVersion> Versions { get { return versions.AsReadOnly(); } }

        // The version the conversation stands on now - the one the next request goes back to.
        public ShowVersion Current
        {
            get { return current; }
            set
            {
                // Only versions held by this conversation are accepted. Current stays null if the
                // conversation started without takes.
                if (value == null || !versions.Contains(value))
                    throw new ArgumentException("not a version of this conversation", "value");
                current = value;
            }
        }

        public ShowVersion LastSaved { get; private set; }

        // The rigged model changed under a conversation that is still open: later turns are told
        // the new one.
        public void UseModel(IList<GenerateAxis> axes, string model)
        {
            // The new axes must match the conversation's axes one for one, by name and in the same
            // order.
            if (axes == null || axes.Count != setup.Axes.Count
                || axes.Where((a, i) => a.Name != setup.Axes[i].Name).Any())
                throw new ArgumentException("not the conversation's axes", "axes");
            setup.Refresh(axes, model);
            Log.Info("Generate: conversation " + Id + ": the rigged model is "
                     + (model == null ? "gone" : "worked out again"));
        }

        private string ModelStateNow() { return ShowPrompt.ModelState(setup.Axes, setup.Model); }

        // Files this conversation's requests have left in the container that should expire with
        // them.
        public IList<string> FileIds { get { lock (fileIds) return fileIds.ToList().AsReadOnly(); } }

        private void FileSaved(string id)
        {
            // Blank ids are ignored, and an id already held is neither added again nor passed to
            // the janitor a second time.
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (fileIds)
            {
                if (fileIds.Contains(id)) return;
                fileIds.Add(id);
            }
            if (janitor != null) janitor.Remember(new[] { id });
        }

        // The one way to ask for a change. The request goes "on the previous version", so the
        // model sees the show it is changing; the request's words are carried over even when it
        // has to be started again and is handed the versions instead.
        public Task<TurnResult> Send(string request, CancellationToken token)
        {
            return Send(request, null, token);
        }

        // With the files that go with the request: photos of plastic to hold against, a drawing
        // of a part, a diagram of the difference you want. They are shown to the model and saved
        // with the show when it is made.
        public Task<TurnResult> Send(string request, IList<AttachedFile> files, CancellationToken token)
        {
            return Send(request, files, token, null);
        }

        public async Task<TurnResult> Send(string request, IList<AttachedFile> files,
            CancellationToken token, IProgress<GenerateActivity> progress)
        {
            files = files ?? new List<AttachedFile>();
            request = (request ?? "").Trim();

            // The request number is taken before anything can fail, so failed requests use numbers
            // too.
            int number = ++Requests;
            ShowVersion basis = Current;
            Log.Info(string.Format("Generate: conversation {0}, request {1} to {2}: \"{3}\" on {4} at {5} ms{6}{7}{8}",
                Id, number, model.ModelName, request, AxesText(setup.Axes), setup.IntervalMs,
                lastGood == null ? FirstText() : "",
                basis == LastSaved ? "" : ", going back to version " + basis.Number,
                files.Count > 0 ? ", with " + string.Join(", ", files.Select(f => f.Name + " (" + f.Bytes.Length + " bytes)")) : ""));

            var usage = new ModelUsage();
            TimeSpan elapsed = TimeSpan.Zero;
            int turns = 0;
            var watch = Stopwatch.StartNew();
            string ended = "error", name = null;
            try
            {
                startedAfresh = false;
                // The files mounted as of the last good turn: this turn adds to them, and they
                // stand only if it succeeds.
                mountedNow = mounted.ToList();
                ModelTurn first = await FirstTurnOf(request, basis, files, token, progress).ConfigureAwait(false);
                turns = 1;
                Record(first, 1, usage, ref elapsed);

                // The checks' progress reported so far: the fix-up carries on from here rather
                // than starting over at zero.
                byte[] trace = first.TraceBytes;
                int steps = first.CodeRuns;
                Report(progress, GenerateActivityKind.Checking, steps);

                Outcome outcome = Assess(first, token);
                // A show is compared with the basis only when the turn could be fixed at all.
                ShowVersion same = outcome.Fixable ? SameShow(first, basis) : null;

                // There is at most one fix-up. It is skipped when the show matches the basis,
                // since another attempt could only repeat it, and also for declines, answers and
                // fatal stop reasons, whose Fixable is false.
                if (same == null && outcome.Fixable && outcome.Problems.Count > 0)
                {
                    // One fix-up with everything it found, rather than one feature at a time.
                    Log.Info("Generate: the checks found " + string.Join("; ", outcome.Problems) + ". Asking for a fix");
                    first = await model.Continue(first, ShowPrompt.FixUp(outcome.Problems),
                                                 Remount(first, null), token, InFixUp(progress, steps), FileSaved).ConfigureAwait(false);
                    turns = 2;
                    Record(first, turns, usage, ref elapsed);
                    // A fix-up that returns no trace keeps the first turn's trace.
                    if (first.TraceBytes != null) trace = first.TraceBytes;
                    // steps accumulates, so the progress of the fix-up continues from the count
                    // reached by the first turn.
                    steps += first.CodeRuns;
                    Report(progress, GenerateActivityKind.Checking, steps, true);
                    outcome = Assess(first, token);
                    same = outcome.Fixable ? SameShow(first, basis) : null;
                }
                // Failure is set only for a fatal stop reason or a missing show file. Problems
                // found by the checks do not stop the version; it is saved as still failing.
                if (same == null && outcome.Failure != null)
                {
                    Log.Warn("Generate: no show: " + outcome.Failure + Totals(usage, elapsed));
                    throw new GenerateException(outcome.Failure);
                }

                // The model now knows the request and what came of it: the next one over this
                // conversation is a follow-up. A restart carried the earlier requests away with it.
                lastGood = first;
                mounted.Clear();
                mounted.AddRange(mountedNow);
                // This is committed only on success. A follow-up that fails leaves toldModel as it
                // was, so the next follow-up states the model change again.
                toldModel = toldModelNow;
                // A restart hands the model only the basis and the requests leading to it.
                // Requests heard before and versions it knew no longer count, and the basis
                // becomes the last version saved, so the next follow-up needs no going-back line.
                if (startedAfresh)
                {
                    heard.Clear();
                    known.Clear();
                    attached = basis;
                    if (basis != null) known.Add(basis);
                    LastSaved = basis;
                }
                heard.Add(ShowPrompt.OneLine(request));
                sentFiles.AddRange(files);

                ShowReply reply = outcome.Reply;
                if (outcome.Declined)
                {
                    ended = "declined";
                    Log.Info("Generate: declined: " + (reply != null ? reply.Summary : "")
                             + Totals(usage, elapsed));
                    return Priced(new TurnResult(number, request, null, reply)
                    {
                        Declined = true,
                    }, usage);
                }
                if (outcome.Answered)
                {
                    ended = "answered";
                    Log.Info("Generate: answered: " + (reply != null ? reply.Summary : "")
                             + Totals(usage, elapsed));
                    return Priced(new TurnResult(number, request, null, reply), usage);
                }

                // The same show it was made from, as far as the check says: nothing new has
                // been saved, so the last version still stands and the next request goes on.
                if (same != null)
                {
                    // The matching version becomes LastSaved, so the next follow-up builds on it
                    // without a going-back line.
                    LastSaved = same;
                    ended = "same as version " + same.Number;
                    Log.Info("Generate: the show it saved is version " + same.Number
                             + " unchanged, so no new version: " + (reply != null ? reply.Summary : "no reply")
                             + Totals(usage, elapsed));
                    return Priced(new TurnResult(number, request, null, reply) { SameAs = same }, usage);
                }

                // The reply's name is used only when it is not empty.
                name = reply != null && reply.ShowName.Length > 0 ? reply.ShowName : "Generated show";
                ended = outcome.Problems.Count > 0 ? "made, still failing checks" : "made";
                var made = new GeneratedShow(
                    GeneratedShowCheck.Text(first.CsvBytes), name, reply,
                    outcome.Problems, usage,
                    usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, 0.1),
                    elapsed, turns, GeneratedShowCheck.Text(first.ScriptBytes),
                    trace ?? (basis != null ? basis.Show.TraceImage : null));
                var version = new ShowVersion(
                    versions.Count == 0 ? 1 : versions.Max(v => v.Number) + 1,
                    request, made, basis, setup.IntervalMs)
                {
                    Asked = heard.Count(h => h == heard[heard.Count - 1]),
                };
                versions.Add(version);
                known.Add(version);
                LastSaved = version;
                Current = version;
                Log.Info(string.Format("Generate: made version {0}, {1} ({2}){3}{4}",
                    version.Number, name, reply != null ? reply.Summary : "no reply",
                    outcome.Problems.Count > 0 ? "; still failing: " + string.Join("; ", outcome.Problems) : "",
                    Totals(usage, elapsed)));
                return Priced(new TurnResult(number, request, version, reply), usage);
            }
            catch (GenerateException ex)
            {
                ended = "no show: " + ex.Message;
                throw;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                ended = "cancelled";
                throw;
            }
            catch (Exception ex)
            {
                ended = "error: " + GenerateErrors.Describe(ex);
                throw;
            }
            finally
            {
                // Every request gets a cost line, whether it made a show, failed or threw. watch
                // covers uploads and checks as well, while elapsed adds up only the model's own
                // turn times.
                CostLog.Append(costLog, new CostEntry
                {
                    Time = DateTime.Now,
                    Description = request,
                    Model = usage.ModelText(model.ModelName),
                    Outcome = ended,
                    Turns = turns,
                    Usage = usage,
                    InputCostUsd = usage.InputCostUsd(model.InputPerMillion, 0.1),
                    OutputCostUsd = usage.OutputCostUsd(model.OutputPerMillion),
                    Elapsed = watch.Elapsed,
                    Show = name,
                    Conversation = Id,
                    RequestNumber = number,
                });
            }
        }

        // The conversation is over: its files go. Quietly - a file that cannot be removed is one
        // that expires on its own.
        public async Task End()
        {
            List<string> ids;
            lock (fileIds)
            {
                // The list is emptied before deleting. Ids whose deletion throws are dropped from
                // it, though the janitor, which was never told to forget them, still has them.
                ids = fileIds.Distinct().ToList();
                fileIds.Clear();
            }
            if (ids.Count == 0) return;
            try
            {
                IList<string> left = await model.Delete(ids, CancellationToken.None).ConfigureAwait(false);
                // The janitor forgets only the files that were actually deleted, so the ones left
                // stay with it.
                if (janitor != null) janitor.Forget(ids.Except(left));
                Log.Info(string.Format("Generate: conversation {0} ended; deleted {1} of {2} file(s)",
                    Id, ids.Count - left.Count, ids.Count));
            }
            catch (Exception ex)
            {
                Log.Warn("Generate: conversation " + Id + " ended, but its files couldn't be deleted: "
                         + GenerateErrors.Describe(ex));
            }
        }

        private async Task<ModelTurn> FirstTurnOf(string request, ShowVersion basis,
            IList<AttachedFile> files, CancellationToken token, IProgress<GenerateActivity> progress)
        {
            if (lastGood != null)
            {
                // A follow-up is possible only when the model has seen the basis. Otherwise, or
                // when there is no good turn yet, the conversation starts afresh.
                if (basis == null || known.Contains(basis))
                {
                    try
                    {
                        // A follow-up on top of the last request, shown what it produced.
                        var uploads = new List<ModelUpload>();
                        if (files.Count > 0) Report(progress, GenerateActivityKind.Sending, 0);
                        foreach (var f in files)
                            uploads.Add(await Upload(f, token).ConfigureAwait(false));
                        var carried = Remount(lastGood, uploads);
                        // Only uploads that live in the container stay mounted for later turns.
                        // Images among them go again as plain files.
                        mountedNow.AddRange(uploads.Where(u => u.InContainer).Select(InContainerOnly));
                        toldModelNow = ModelStateNow();
                        string changed = null;
                        // The model is told of a change only when its stated state differs from
                        // what it was last told after a good turn.
                        if (toldModelNow != toldModel)
                        {
                            changed = ShowPrompt.ModelChanged(setup.Axes, setup.Model);
                            Log.Info("Generate: the rigged model has changed since the AI was last told it; this follow-up says it again");
                        }
                        return await model.Continue(lastGood, ShowPrompt.FollowUp(request, GoBackLine(basis), files, changed),
                                                  carried, token, progress, FileSaved).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!reseeded && LostContainerOrFile(ex))
                    {
                        reseeded = true;
                        Log.Warn("Generate: the conversation's container or a file is gone (" + GenerateErrors.Describe(ex)
                                 + "); starting again from " + (basis != null ? "version " + basis.Number : "the start"));
                    }
                }
                else
                {
                    Log.Info("Generate: version " + basis.Number
                             + " was made before the conversation started again; starting again from it");
                }
            }

            // The model has not been started, has not seen the version the request goes back to,
            // or has lost its container: it is started again, handed the earlier requests and that
            // version's takes.
            return await StartAfresh(request, basis, files, token, progress).ConfigureAwait(false);
        }

        private static void Report(IProgress<GenerateActivity> progress, GenerateActivityKind kind, int steps,
            bool fixingUp = false)
        {
            if (progress != null)
                progress.Report(new GenerateActivity(kind, steps, fixingUp));
        }

        private static IProgress<GenerateActivity> InFixUp(IProgress<GenerateActivity> progress, int before)
        {
            return progress == null ? null
                : new RelayProgress<GenerateActivity>(a => progress.Report(a.InFixUp(before)));
        }

        // The show the turn made, when what it made is the show already saved - so there is
        // nothing for another fix-up to improve and asking for one only produces a new version
        // that is no different.
        private ShowVersion SameShow(ModelTurn turn, ShowVersion basis)
        {
            // A turn without a show file, or a request with no basis, can never match.
            if (basis == null || turn.CsvBytes == null) return null;
            return SameShow(GeneratedShowCheck.Text(turn.CsvBytes), basis, setup.IntervalMs) ? basis : null;
        }

        // Every column of the new show matches one of the version's, by name and by values.
        internal static bool SameShow(string csv, ShowVersion basis, int intervalMs)
        {
            var cols = VersionWriter.Columns(csv, intervalMs, new List<string>());
            var before = basis.Full(intervalMs);
            // An empty show never counts as the same. Each new column has to match some column of
            // the basis by name and by values.
            return cols.Count > 0 && cols.All(c => before.Any(b => ColumnMatch.SameName(b.Key, c.Key) && ColumnMatch.Same(c.Value, b.Value)));
        }

        // What a follow-up says when it does not build on the last version saved.
        private string GoBackLine(ShowVersion basis)
        {
            // Building on the last saved version needs no extra words. The version last attached
            // as current_takes.csv is named as that attachment, and any other version is
            // identified by its request and how often it was asked.
            if (basis == null || basis == LastSaved) return null;
            if (basis != attached) return ShowPrompt.GoBackTo(basis.Request, basis.Asked);
            return "Current version: the takes I attached as current_takes.csv, not the last one you saved. Use them, exactly as attached, as the current show for this request.";
        }

        // The files the turn sends: the takes themselves - which may be exactly what the model
        // made before, because the version that came of it wasn't the one to build on - the
        // previous show, and any files attached to the request. An axis the version has no take
        // for is named, so the model builds it from the others.
        private async Task<ModelTurn> StartAfresh(string request, ShowVersion basis,
            IList<AttachedFile> files, CancellationToken token, IProgress<GenerateActivity> progress)
        {
            startedAfresh = true;
            // The setup's earlier requests come first, then the requests along the basis's chain.
            var earlier = setup.Earlier.Concat(
                (basis == null ? new List<AiHistoryEntry>() : basis.Path())).ToList();
            // Only the last EarlierShown entries are kept. For example, 14 earlier entries skip
            // the first 4.
            earlier = earlier.Skip(Math.Max(0, earlier.Count - EarlierShown)).ToList();

            // Version 0's takes go as they were given. Later versions send their full CSV at the
            // conversation's interval.
            string takes = basis == null ? null
                : (basis.Number == 0 ? basis.Show.CsvText : basis.FullCsv(setup.IntervalMs));
            // For a numbered version, the missing axes are those with no column in its full set.
            // For version 0 they come from the setup, and with no basis there are none. They are
            // only passed on when takes are sent.
            IList<string> without = basis != null && basis.Number != 0
                ? setup.Axes.Where(a => !basis.Full(setup.IntervalMs).Any(c => ColumnMatch.SameName(c.Key, a.Name)))
                    .Select(a => a.Name).ToList()
                : basis != null ? (setup.AxesWithoutTake ?? new List<string>()) : new List<string>();
            // Without a basis the setup's script is used. A basis with an empty script sends none.
            string script = basis == null
                ? setup.Script
                : (string.IsNullOrEmpty(basis.Show.Script) ? null : basis.Show.Script);
            // Every file from earlier successful turns is sent again, followed by this request's
            // files.
            var all = sentFiles.Concat(files).ToList();

            var uploads = new List<ModelUpload>();
            if (takes != null || script != null || all.Count > 0)
                Report(progress, GenerateActivityKind.Sending, 0);
            if (takes != null)
                uploads.Add(new ModelUpload(await Upload("current_takes.csv",
                    new UTF8Encoding(false).GetBytes(takes), "text/csv", token).ConfigureAwait(false), false));
            if (script != null)
                uploads.Add(new ModelUpload(await Upload("previous_show.py",
                    new UTF8Encoding(false).GetBytes(script), "text/plain", token).ConfigureAwait(false), false));
            foreach (var f in all)
                uploads.Add(await Upload(f, token).ConfigureAwait(false));
            // The ones sent to a container this machine made are live in it for the whole
            // conversation: the conversation's containers are reused.
            mountedNow = uploads.Where(u => u.InContainer).Select(InContainerOnly).ToList();
            toldModelNow = ModelStateNow();

            string prompt = ShowPrompt.FirstMessage(setup.Axes, setup.IntervalMs, earlier,
                takes != null ? without : null, script != null, request, all, setup.Model);
            return await model.Start(ShowPrompt.System, prompt, uploads, token, progress, FileSaved).ConfigureAwait(false);
        }

        // The files to send with a turn: the ones handed to it, and - when the last turn started
        // no container - the ones mounted before, which nothing holds now.
        private IList<ModelUpload> Remount(ModelTurn previous, IList<ModelUpload> extra)
        {
            extra = extra ?? new List<ModelUpload>();
            var carried = new List<ModelUpload>();
            // With a container, the files mounted there are still live, so only the extra ones go.
            if (previous == null || string.IsNullOrEmpty(previous.ContainerId))
            {
                // Files already among the extra ones, matched by file id, are left out so the same
                // file is not mounted twice.
                carried.AddRange(mountedNow.Where(m => !extra.Any(e => e.FileId == m.FileId)));
                if (carried.Count > 0)
                    Log.Info("Generate: the last turn started no container; its " + carried.Count + " file(s) go again");
            }
            carried.AddRange(extra);
            return carried;
        }

        // An upload as it stays mounted in the container: an image goes again as a plain file.
        private static ModelUpload InContainerOnly(ModelUpload upload)
        {
            return upload.IsImage ? new ModelUpload(upload.FileId, false) : upload;
        }

        private async Task<ModelUpload> Upload(AttachedFile file, CancellationToken token)
        {
            return new ModelUpload(await Upload(file.Name, file.Bytes, file.MediaType, token).ConfigureAwait(false),
                                   file.IsImage);
        }

        private async Task<string> Upload(string name, byte[] bytes, string mediaType, CancellationToken token)
        {
            string id = await model.Upload(name, bytes, mediaType, token).ConfigureAwait(false);
            FileSaved(id);
            Log.Info(string.Format("Generate: uploaded {0} ({1} bytes) as {2}", name, bytes.Length, id));
            return id;
        }

        // Whether an error says the conversation's container or one of its files is gone,
        // rather than something about the model.
        internal static bool IsLostContainerOrFile(Exception ex)
        {
            // Errors about the model are never treated as a lost container, even when they are
            // NotFound or mention a file.
            if (GenerateErrors.IsAboutTheModel(ex)) return false;
            if (ex is AnthropicNotFoundException) return true;
            // Only a bad request whose message contains "container" or "file", ignoring case,
            // counts.
            if (!(ex is AnthropicBadRequestException)) return false;
            string m = GenerateErrors.MessageOf(ex);
            return m.IndexOf("container", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("file", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // What a completed turn means, put back the way the caller put the request over it.
        private sealed class Outcome
        {
            public ShowReply Reply;
            public List<string> Problems = new List<string>();
            public bool Fixable;
            public bool Answered;
            public bool Declined;
            public string Failure;

            public static Outcome Fatal(string failure)
            {
                // Fixable is left false, so a fatal outcome gets neither a fix-up nor a comparison
                // with the basis.
                return new Outcome { Failure = failure };
            }
        }

        private Outcome Assess(ModelTurn turn, CancellationToken token)
        {
            // The container stops a turn that takes too long: what it returns has no show yet,
            // and "again" is the answer - the next turn starts from where this machine stands.
            switch (turn.StopReason)
            {
                case "refusal":
                    return Outcome.Fatal("The model declined this request. Try describing the motion another way.");
                case "max_tokens":
                    return Outcome.Fatal("The model used all its room for one reply before it finished. Try again, or ask for the change in smaller steps.");
                case "pause_turn":
                    return Outcome.Fatal("The model didn't finish in time. Try again, or a simpler request.");
            }

            var outcome = new Outcome { Fixable = true };
            string replyProblem;
            outcome.Reply = ShowReply.Parse(turn.ReplyText, out replyProblem);
            // Declined and MadeShow are compared with true and false. A reply that leaves them
            // unset is treated as a show.
            if (outcome.Reply != null && outcome.Reply.Declined == true)
            {
                outcome.Declined = true;
                outcome.Fixable = false;   // a second opinion on "no" is no answer
                return outcome;
            }
            if (outcome.Reply != null && outcome.Reply.MadeShow == false)
            {
                outcome.Answered = true;
                outcome.Fixable = false;   // the checks are about the show, and there isn't one
                return outcome;
            }
            // An unreadable reply does not end the turn. The show file is still checked, and the
            // parse problem goes into the fix-up.
            if (outcome.Reply == null)
                outcome.Problems.Add("your reply isn't the JSON asked for: " + replyProblem);
            if (turn.CsvBytes == null)
            {
                outcome.Problems.Add("there is no show.csv in $OUTPUT_DIR this turn");
                // Fixable stays true here, so the fix-up is still asked for. The failure is thrown
                // only if the fix-up also produces no show.
                outcome.Failure = "The model didn't make a show file. Try again, or describe the motion another way.";
                return outcome;
            }

            outcome.Problems.AddRange(GeneratedShowCheck.Problems(turn.CsvBytes, setup.Axes, setup.IntervalMs, token));
            // The length check runs only when the setup gives a row count.
            string resolution = setup.Rows != null ? GeneratedShowCheck.ShortOf(turn.CsvBytes, setup.Rows.Value, setup.IntervalMs) : null;
            if (resolution != null) outcome.Problems.Add(resolution);
            return outcome;
        }

        private void Record(ModelTurn turn, int number, ModelUsage usage, ref TimeSpan elapsed)
        {
            usage.Add(turn.Usage);
            elapsed += turn.Elapsed;
            // Files the model wrote in the turn are registered here so the conversation's end can
            // delete them.
            if (turn.OutputFileIds.Count > 0)
            {
                foreach (var id in turn.OutputFileIds)
                    FileSaved(id);
            }
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "Generate: turn {0} by {1}: {2}, {3} code run(s), {4} input + {5} cache read + {6} cache write + {7} output tokens, {8}, {9:0.0} s, file {10}{11}",
                number, turn.Model, turn.StopReason, turn.CodeRuns,
                turn.Usage.InputTokens, turn.Usage.CacheReadTokens, turn.Usage.CacheWriteTokens, turn.Usage.OutputTokens,
                AiModels.CostText(turn.Usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, 0.1)),
                turn.Elapsed.TotalSeconds,
                turn.CsvBytes != null ? turn.CsvName + ", " + turn.CsvBytes.Length + " bytes" : "none",
                turn.ScriptBytes != null ? ", script " + turn.ScriptBytes.Length + " bytes" : ""));
        }

        private string Totals(ModelUsage usage, TimeSpan elapsed)
        {
            return string.Format(CultureInfo.InvariantCulture, " (in all {0} in tokens, {1:0.0} s)",
                AiModels.CostText(usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, 0.1)),
                elapsed.TotalSeconds);
        }

        private TurnResult Priced(TurnResult result, ModelUsage usage)
        {
            // When usage names no model, the result reports the configured model instead.
            result.Models = usage.Models.Count > 0 ? usage.Models.ToList() : new List<string> { model.ModelName };
            result.CostUsd = usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, 0.1);
            return result;
        }

        private string FirstText()
        {
            var parts = new List<string>();
            if (setup.TakesCsv != null) parts.Add("with the current takes");
            if (setup.Script != null) parts.Add("the previous script");
            if (setup.Earlier != null && setup.Earlier.Count > 0) parts.Add(setup.Earlier.Count + " earlier request(s)");
            return parts.Count > 0 ? ", " + string.Join(", ", parts) : "";
        }

        private static string AxesText(IList<GenerateAxis> axes)
        {
            return string.Join(", ", axes.Select(a => string.Format("{0} ({1} {2} to {3}, top {4})",
                a.Name, a.Unit, ShowPrompt.Number(a.Min), ShowPrompt.Number(a.Max),
                a.TopSpeed != null ? ShowPrompt.Number(a.TopSpeed.Value) + "/s" : "unknown")));
        }
    }
}
