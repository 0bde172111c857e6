/*
 * Runs one conversation between the user and the model-building AI, and checks every reply before
 * keeping it. Send is the entry point. Before each request it copies the conversation's committed
 * state into per-request "Now" fields. FirstTurnOf either continues the last good turn with a
 * follow-up that names only what changed, or calls Start, which uploads the scene, toolkit,
 * scripts, model files and pictures and opens a new conversation. Each reply goes through Assess.
 * That may lead to one upload of the model file the AI asked for and to at most one fix-up turn.
 * Only a request that ends with a result copies its "Now" fields back. Every request writes a cost
 * log line, and End deletes all the file ids gathered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using CyreNia.Model;
using log4net;

namespace CyreNia.Generate.ModelBuilder
{
    /// <summary>
    /// One conversation with the model builder: the scene once, and after that only what changed.
    ///
    /// Every reply is checked before it is kept: the AI's rig (and its model, if it made one) is run
    /// through Contours' checks. If the checks find a problem, the AI gets it back as another turn of
    /// the same conversation. The AI can also check its rig itself with the check_rig_in_contours
    /// tool. The checking and fix-up passes report through the IProgress parameter.
    /// </summary>
    public sealed class ModelBuilderConversation
    {
        /// <summary>
        /// Eight hex characters taken from a new GUID. They tag this conversation in the log and
        /// the cost log.
        /// </summary>
        public string Id { get; private set; }

        public SceneSummary Scene { get { return scene; } }

        /// <summary>
        /// Goes up at the start of every Send, before anything can fail, so failed and cancelled
        /// requests also take a number.
        /// </summary>
        public int Requests { get; private set; }
        /// <summary>
        /// Becomes true only after a request has ended with a result, because lastGood is set only
        /// once the assessment has passed.
        /// </summary>
        public bool HasStarted { get { return lastGood != null; } }

        /// <summary>
        /// Every change the AI made, in order.
        /// </summary>
        public IList<ModelVersion> Versions { get { return versions.AsReadOnly(); } }

        /// <summary>
        /// The path of the model file committed as already in the container. Send and ModelLineFor
        /// compare it, ignoring case, with the context's file to avoid a second upload.
        /// </summary>
        public string ModelInContainer { get { return modelInContainer; } }

        /// <summary>
        /// Every file id the conversation uploaded or the AI saved: what End deletes.
        /// </summary>
        public IList<string> FileIds { get { lock (fileIds) { return fileIds.ToList().AsReadOnly(); } } }

        /// <summary>
        /// Thrown by Send when the AI asks for the model file but the request came without a
        /// ModelContext, so whether models can be saved isn't known.
        /// </summary>
        public const string SaveFirstText = "Save the project first: the AI's models are saved beside it.";

        /// <summary>
        /// Added to the result's notes when the AI's model is dropped because the context can't
        /// save models.
        /// </summary>
        public const string ModelNotKeptNote =
            "The AI changed the model, but the project isn't saved, so the changed model wasn't kept. "
            + "Its rig went in where it fitted the model shown. "
            + "Save the project and ask again to keep a changed model.";

        /// <summary>
        /// Added instead of ModelNotKeptNote when the context reports no first model.
        /// </summary>
        public const string NoFirstModelNote =
            "The AI made a model, but the rig has no first model for it to change, so it wasn't kept. "
            + "Its rig went in where it fitted the models shown.";

        /// <summary>
        /// The cap PosesAsked puts on the poses taken from one check call; any poses after it only
        /// add a note.
        /// </summary>
        private const int MaxPoses = 4;

        private readonly IShowModel model;
        /// <summary>
        /// Prepares a rig against a given model scene and mm per unit. It is required, and
        /// RigDoesNow and the assessment both use it.
        /// </summary>
        private readonly Func<ModelRig, ModelScene, double, PreparedRig> prepare;
        /// <summary>
        /// Makes the opening pictures from the context and the part ids; null means no pictures are
        /// ever sent.
        /// </summary>
        private readonly Func<ModelContext, IDictionary<string, int>, CancellationToken, Task<IList<byte[]>>> makePictures;
        /// <summary>
        /// Passed to every cost calculation as the price of a cache read relative to the input
        /// price.
        /// </summary>
        private readonly double cacheReadFactor;
        private readonly string costLog;
        /// <summary>
        /// Optional. Remember is called with each new file id, and Forget with the ids End managed
        /// to delete.
        /// </summary>
        private readonly FileJanitor janitor;

        // What was sent about the scene, kept while the model is unchanged.
        private SceneSummary scene;
        /// <summary>
        /// The ModelScene the current summary was built from. Start compares it by reference with
        /// the context's scene to decide whether to summarise again.
        /// </summary>
        private ModelScene summarised;
        /// <summary>
        /// Pictures cached across starts; they are cleared only when the scene is summarised again.
        /// </summary>
        private IList<byte[]> pictures;

        /// <summary>
        /// Guarded by a lock wherever it is read or changed. FileSaved keeps each id only once.
        /// </summary>
        private readonly List<string> fileIds = new List<string>();
        private readonly List<ModelVersion> versions = new List<ModelVersion>();

        // The turn the next request continues, and what the AI knows about the scene and its rig.
        private ModelTurn lastGood;
        /// <summary>
        /// Requests the next Start should mention. Remember and each successful Send add to it, and
        /// Start empties it once the first message is built.
        /// </summary>
        private readonly List<string> heard = new List<string>();
        /// <summary>
        /// JSON of the rig spec the AI last knew. A follow-up sends the rig again only when the
        /// current spec's JSON differs from it.
        /// </summary>
        private string knownRig;
        /// <summary>
        /// AxesKey of the axes the AI last knew; a follow-up sends the axes only when the key
        /// differs.
        /// </summary>
        private string knownAxes;
        /// <summary>
        /// The rig description last sent. A follow-up repeats the description only when RigDoesNow
        /// gives different text.
        /// </summary>
        private string toldRigDoes;
        /// <summary>
        /// The scene's NamesKey when the part names were last told; null means never told.
        /// </summary>
        private string toldNames;
        /// <summary>
        /// The names key for the request in progress, committed to toldNames on success.
        /// </summary>
        private string toldNamesNow;
        /// <summary>
        /// Committed copy of inContainerNow.
        /// </summary>
        private string modelInContainer;
        /// <summary>
        /// The version whose model the AI last knew as current; null when that model wasn't made by
        /// a version.
        /// </summary>
        private ModelVersion knownModel;
        /// <summary>
        /// Set on the first restart after a lost container or file and never cleared, so a
        /// conversation restarts that way at most once.
        /// </summary>
        private bool reseeded;
        /// <summary>
        /// Replaced on every Send and read by RigDoesNow, Start and Assess.
        /// </summary>
        private ModelMates mates;
        // What the current request learned, committed only when it ends well.
        private string inContainerNow;
        /// <summary>
        /// Working copy of knownModel, set by Start or the follow-up to the context's MadeBy.
        /// </summary>
        private ModelVersion knownNow;
        /// <summary>
        /// Set by Start. On success it makes Send clear held, so only versions made after the
        /// restart remain.
        /// </summary>
        private bool startedNow;
        /// <summary>
        /// Working copy of toldRigDoes.
        /// </summary>
        private string toldNow;

        // The versions whose model this conversation made since it last started, and the save
        // state the AI was last told.
        private readonly HashSet<ModelVersion> held = new HashSet<ModelVersion>();
        /// <summary>
        /// The save state last told to the AI; null until Start tells it while the save state is
        /// known.
        /// </summary>
        private bool? toldSaved;
        /// <summary>
        /// The request whose model was last dropped, so the next follow-up can say so; null once
        /// told.
        /// </summary>
        private string notKept;
        /// <summary>
        /// Working copy of toldSaved.
        /// </summary>
        private bool? toldSavedNow;
        /// <summary>
        /// Working copy of notKept.
        /// </summary>
        private string notKeptNow;
        /// <summary>
        /// True for the request in progress only when Send was given a ModelContext.
        /// </summary>
        private bool saveStateKnown;

        // The check the current request's turns can call.
        private ClientToolHandler toolsNow;

        // The reply a check_rig_in_contours call is assessed as: a change made with the files the AI saved.
        private const string CheckReply = "{\"madeChange\":true,\"declined\":false,\"needsModel\":false,\"summary\":\"\",\"assumptions\":[],\"warnings\":[]}";

        /// <summary>
        /// Files to mount again when a turn comes back without a container. Start fills it with the
        /// uploads made before the pictures, so pictures are never remounted. Send adds the model
        /// file when it uploads it later.
        /// </summary>
        private readonly List<ModelUpload> mounted = new List<ModelUpload>();

        // A model file sent when the conversation starts: the first model's file or an added one,
        // with the models it holds.
        internal sealed class SentModelFile
        {
            /// <summary>
            /// Holds one model file to upload at the start, the name it gets in the container, and
            /// whether it is the first model's file. Models gains one entry for every added model
            /// read from that path.
            /// </summary>
            internal SentModelFile(string path, string name, bool isFirst)
            {
                Path = path;
                Name = name;
                IsFirst = isFirst;
                // Each tuple is an entry of the context's AddedFiles: model number, file path and
                // mm per unit, in the order FileText and CopiesText read them.
                Models = new List<Tuple<int, string, double>>();
            }

            public string Path { get; private set; }
            public string Name { get; private set; }
            public bool IsFirst { get; private set; }
            public IList<Tuple<int, string, double>> Models { get; private set; }
        }

        /// <summary>
        /// Decides which exceptions from a follow-up count as a lost container or file and so lead
        /// FirstTurnOf to start the conversation again. It is a settable field, so it can be
        /// swapped out.
        /// </summary>
        internal Func<Exception, bool> LostContainerOrFile = ShowConversation.IsLostContainerOrFile;

        /// <summary>
        /// Log lines all start with "Model AI:" and carry the conversation id where it matters.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(ModelBuilderConversation));

        /// <param name="scene">The scene as summarised now.</param>
        /// <param name="sceneOf">The model the scene was summarised from, or null.</param>
        /// <param name="prepare">Prepares a rig against the given model at the given mm per unit.</param>
        /// <param name="pictures">The pictures of the opening turn of the conversation; null makes none.</param>
        /// <param name="cacheReadFactor">What a cache read costs, as a fraction of the input rate.</param>
        /// <param name="costLog">The file each request ends in a line on.</param>
        /// <param name="janitor">Told of every file id the conversation saves and deletes.</param>
        public ModelBuilderConversation(IShowModel model, SceneSummary scene, ModelScene sceneOf,
                                        Func<ModelRig, ModelScene, double, PreparedRig> prepare,
                                        Func<ModelContext, IDictionary<string, int>, CancellationToken, Task<IList<byte[]>>> pictures,
                                        double cacheReadFactor = 0.05, string costLog = null, FileJanitor janitor = null)
        {
            // Only model, scene and prepare are required; pictures, costLog and janitor may be
            // null.
            if (model == null) throw new ArgumentNullException("model");
            if (scene == null) throw new ArgumentNullException("scene");
            if (prepare == null) throw new ArgumentNullException("prepare");
            this.model = model;
            this.scene = scene;
            this.summarised = sceneOf;
            this.prepare = prepare;
            this.makePictures = pictures;
            this.cacheReadFactor = cacheReadFactor;
            this.costLog = costLog;
            this.janitor = janitor;
            // Only eight characters of the GUID's hex form are kept, which is enough to tell
            // conversations apart in the logs.
            Id = Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// For callers whose rig preparation and pictures don't depend on the model.
        /// </summary>
        public ModelBuilderConversation(IShowModel model, SceneSummary scene,
                                        Func<ModelRig, PreparedRig> prepare, Func<CancellationToken, Task<IList<byte[]>>> pictures,
                                        double cacheReadFactor = 0.05, string costLog = null, FileJanitor janitor = null)
            : this(model, scene, null,
                   prepare == null ? null : new Func<ModelRig, ModelScene, double, PreparedRig>(
                       (r, s, mm) => prepare(r)),
                   pictures == null ? null : new Func<ModelContext, IDictionary<string, int>, CancellationToken, Task<IList<byte[]>>>(
                       (c, ids, t) => pictures(t)),
                   cacheReadFactor, costLog, janitor)
        { }

        /// <summary>Requests made outside this conversation, for its next start to mention.</summary>
        public void Remember(IEnumerable<string> requests)
        {
            // A null sequence counts as empty. Blank requests are skipped, and each kept one is
            // squeezed to one line before it is stored in heard.
            foreach (string request in requests ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(request)) heard.Add(ModelBuilderPrompt.OneLine(request));
            }
        }

        /// <summary>
        /// Makes one request and returns the resulting version, or an answer with no version. It
        /// throws GenerateException when no usable result came back. Committed state changes only
        /// on success, so after any exception the next Send continues from the last good turn. The
        /// turns used per request vary: one first turn, possibly a turn after uploading the model,
        /// and possibly one fix-up turn.
        /// </summary>
        public async Task<ModelBuilderResult> Send(string request, ModelRig rig, IList<AxisInfo> axes, CancellationToken token,
                                                   IProgress<GenerateActivity> progress = null, ModelMates mates = null, ModelContext context = null)
        {
            request = (request ?? "").Trim();
            axes = axes ?? new List<AxisInfo>();
            rig = rig ?? new ModelRig();
            // A missing context means the save state is unknown. Then SaveFirstText is thrown if
            // the AI asks for the model, and the first message says nothing about saving.
            saveStateKnown = context != null;
            // Without a context, one is built from the summarised scene with the summary's units
            // and up axis, and with CanSaveModels false.
            context = context ?? new ModelContext(summarised, "", "", scene.MmPerUnit, scene.Up, null, null, false,
                                                  new Func<byte[]>(() => null), null);
            this.mates = mates;
            int number = ++Requests;
            // Every "Now" field starts from its committed value. FirstTurnOf and Start overwrite
            // them, and they are copied back only once the request has a result, so a failure
            // leaves the AI's known state untouched.
            inContainerNow = modelInContainer;
            knownNow = knownModel;
            startedNow = false;
            toldNow = toldRigDoes;
            toldNamesNow = toldNames;
            toldSavedNow = toldSaved;
            notKeptNow = notKept;
            var notes = new List<string>();
            // A new tool handler is made for each request, so check_rig_in_contours calls are
            // assessed against this request's rig, axes and context.
            ModelContext checkContext = context;
            toolsNow = new ClientToolHandler((call, t) => CheckTool(call, rig, axes, checkContext, t));
            Log.Info(string.Format("Model AI: conversation {0}, request {1} to {2}: \"{3}\" on {4} ({5} parts{6}), {7} bodies, {8} joints, axes {9}",
                Id, number, model.ModelName, request,
                context.HasModel ? context.FileName : "no model",
                context.HasModel ? context.Scene.Parts.Count : 0,
                context.MadeBy == null ? "" : ", version " + context.MadeBy.Number,
                rig.Bodies.Count, rig.Joints.Count, string.Join(", ", axes.Select(a => a.Name))));
            var usage = new ModelUsage();
            TimeSpan elapsed = TimeSpan.Zero;
            int turns = 0;
            var wall = Stopwatch.StartNew();
            // Stays "error" unless a later step sets it. The finally block writes it into the cost
            // log.
            string ended = "error";
            try
            {
                // Worked out before the first turn, so both a follow-up and a fresh start can
                // include what the rig does now.
                string rigDoes = await RigDoesNow(rig, axes, context, progress, token);
                ModelTurn turn = await FirstTurnOf(request, rig, axes, rigDoes, context, token, progress).ConfigureAwait(false);
                turns = 1;
                Record(turn, 1, usage, ref elapsed);
                // Code runs are added up across turns and passed on as the progress step count.
                int steps = turn.CodeRuns;
                Report(progress, GenerateActivityKind.Checking, steps);
                RigOutcome outcome = Assess(turn, rig, axes, context, token);
                // The AI asked for the model file instead of answering. Assess raises this only
                // when a model exists and the reply carries no model.glb.
                if (outcome.NeedsModel)
                {
                    if (!saveStateKnown) throw new GenerateException(SaveFirstText);
                    var uploads = new List<ModelUpload>();
                    // Uploads only when the container doesn't already hold this file. After a
                    // restart that sent the model, inContainerNow already matches.
                    if (!string.Equals(inContainerNow, context.File, StringComparison.OrdinalIgnoreCase))
                    {
                        Report(progress, GenerateActivityKind.SendingModel, steps);
                        var upload = new ModelUpload(await Upload(context.FileName, context.ReadGlb(), "model/gltf-binary", token).ConfigureAwait(false), false, true);
                        uploads.Add(upload);
                        // Added to mounted, so a later turn that comes back without a container
                        // gets this file again.
                        mounted.Add(upload);
                        inContainerNow = context.File;
                    }
                    Log.Info("Model AI: the model asked for the model file; "
                        + (uploads.Count > 0 ? "sent " + context.FileName : "it is already in the container"));
                    // InFixUp shifts the step count, so progress continues from the steps already
                    // reported.
                    turn = await model.Continue(turn,
                        ModelBuilderPrompt.ModelSent(context.FileName, context.MmPerUnit, context.Up, request, context.Models.Count > 1, !context.CanSaveModels),
                        Remount(turn, uploads), token, InFixUp(progress, steps), FileSaved, toolsNow).ConfigureAwait(false);
                    turns++;
                    Record(turn, turns, usage, ref elapsed);
                    steps += turn.CodeRuns;
                    Report(progress, GenerateActivityKind.Checking, steps);
                    outcome = Assess(turn, rig, axes, context, token);
                    // A second request for the model is not served. It is turned into a problem
                    // line, and the outcome stays non-fixable, so no further turn follows.
                    if (outcome.NeedsModel)
                    {
                        outcome.NeedsModel = false;
                        outcome.Problems.Add("you asked for the model file again: it is in the container, " + context.FileName);
                    }
                }
                // At most one fix-up turn. Whatever problems remain after it are kept on the
                // version.
                if (outcome.Fixable && outcome.Problems.Count > 0)
                {
                    Log.Info("Model AI: the checks found " + string.Join(" | ", outcome.Problems) + ". Asking for a fix");
                    // Keeps the model the AI made before the fix-up, so a fix-up that only saves
                    // rig.json still comes with that model.
                    byte[] modelBefore = outcome.Model != null ? outcome.ModelBytes : null;
                    byte[] scriptBefore = outcome.Model != null ? outcome.ScriptBytes : null;
                    turn = await model.Continue(turn, ModelBuilderPrompt.FixUp(outcome.Problems), Remount(turn, null), token,
                        InFixUp(progress, steps), FileSaved, toolsNow).ConfigureAwait(false);
                    turns++;
                    Record(turn, turns, usage, ref elapsed);
                    steps += turn.CodeRuns;
                    Report(progress, GenerateActivityKind.Checking, steps, true);
                    // Restores model.glb, and model.py if the fix-up didn't write a new one, only
                    // when the fix-up saved no model of its own.
                    if (modelBefore != null && !turn.Files.ContainsKey("model.glb"))
                    {
                        turn.Files["model.glb"] = modelBefore;
                        if (scriptBefore != null && !turn.Files.ContainsKey("model.py")) turn.Files["model.py"] = scriptBefore;
                        Log.Info("Model AI: the fix-up saved no model.glb; the model the turn before made is kept");
                    }
                    outcome = Assess(turn, rig, axes, context, token);
                }
                // A model the AI made is dropped when the context can't save models or has no
                // first model. Its rig is then checked against the model shown.
                bool modelNotKept = outcome.Model != null && (!context.CanSaveModels || context.NoFirstModel);
                if (modelNotKept)
                {
                    // Removing both files and assessing again makes the rig fit the current model
                    // rather than the dropped one.
                    turn.Files.Remove("model.glb");
                    turn.Files.Remove("model.py");
                    outcome = Assess(turn, rig, axes, context, token);
                    // Remembered so the next follow-up can tell the AI its model wasn't kept.
                    notKeptNow = request;
                    notes.Add(context.NoFirstModel ? NoFirstModelNote : ModelNotKeptNote);
                    Log.Info(context.NoFirstModel
                        ? "Model AI: the rig has no first model, so the model the AI made isn't kept; its rig is checked on the models shown"
                        : "Model AI: the project has no file, so the model the AI made isn't kept; its rig is checked on the model shown");
                }
                // Throws only when nothing was applied. A dropped model is exempt, so the user
                // still gets the note instead of an error.
                if (outcome.Failure != null && outcome.Applied == null && !modelNotKept)
                {
                    Log.Warn("Model AI: no result: " + outcome.Failure + Totals(usage, elapsed));
                    throw new GenerateException(outcome.Failure);
                }
                // From here on the request counts as done. The "Now" state becomes the committed
                // state, and the next request continues from this turn.
                lastGood = turn;
                heard.Add(ModelBuilderPrompt.OneLine(request));
                knownAxes = AxesKey(axes);
                // After a restart, versions from before it can't be continued from, so only
                // versions made from here on are held.
                if (startedNow) held.Clear();
                modelInContainer = inContainerNow;
                knownModel = knownNow;
                toldRigDoes = toldNow;
                toldNames = toldNamesNow;
                toldSaved = toldSavedNow;
                notKept = notKeptNow;
                ModelReply reply = outcome.Reply;
                JsonObject rigNow = RigSpec.ToSpec(rig, scene.IdOf, axes);
                // A declined request returns no version and no notes. knownRig is filled only if
                // it was still unset, which keeps what the AI last knew.
                if (outcome.Declined)
                {
                    ended = "declined";
                    knownRig = knownRig ?? rigNow.ToJsonString();
                    Log.Info("Model AI: declined: " + (reply != null ? reply.Summary : "") + Totals(usage, elapsed));
                    return Priced(new ModelBuilderResult(number, request, null, reply, null) { Declined = true }, usage);
                }
                // The AI answered without a change, or its model was dropped with nothing applied.
                // The notes carry the not-kept message if there is one.
                if (outcome.Applied == null)
                {
                    ended = modelNotKept ? "model not kept: no project file" : "answered";
                    knownRig = knownRig ?? rigNow.ToJsonString();
                    Log.Info("Model AI: answered: " + (reply != null ? reply.Summary : "") + Totals(usage, elapsed));
                    return Priced(new ModelBuilderResult(number, request, null, reply, notes), usage);
                }
                ended = outcome.Problems.Count > 0 ? "made, still failing checks" : "made";
                // Version numbers run 1, 2, 3 in the order versions are added. With two versions
                // already kept, this one becomes number 3.
                var version = new ModelVersion(versions.Count + 1, request, outcome.RigJson, outcome.Applied, outcome.Problems, reply);
                if (outcome.Model != null)
                {
                    version.ModelBytes = outcome.ModelBytes;
                    version.ScriptBytes = outcome.ScriptBytes;
                    version.Scene = outcome.Model;
                    version.IsNewModel = outcome.IsNewModel;
                    version.MmPerUnit = outcome.ModelMm;
                    version.Up = outcome.ModelUp;
                    // Marked as made in this conversation since its last start, so a later request
                    // on this model can continue instead of restarting.
                    held.Add(version);
                    knownModel = version;
                }
                versions.Add(version);
                // The AI now knows the rig as it applied it, with its new axes. The next follow-up
                // sends the rig only when the user's rig differs from that.
                knownRig = RigSpec.ToSpec(outcome.Applied.Rig, scene.IdOf, axes.Concat(outcome.Applied.NewAxes).ToList()).ToJsonString();
                Log.Info(string.Format("Model AI: made version {0}: {1}{2} bodies, {3} joints{4} ({5}){6}{7}",
                    version.Number,
                    version.HasModel
                        ? (version.IsNewModel ? "a new model of " : "a changed model of ") + version.Scene.Parts.Count + " parts, "
                        : "",
                    outcome.Applied.Rig.Bodies.Count,
                    outcome.Applied.Rig.Joints.Count,
                    outcome.Applied.NewAxes.Count > 0
                        ? ", new axes " + string.Join(", ", outcome.Applied.NewAxes.Select(a => a.Name + " (" + a.Unit + ")"))
                        : "",
                    reply != null ? reply.Summary : "no reply",
                    outcome.Problems.Count > 0 ? "; still failing: " + string.Join(" | ", outcome.Problems) : "",
                    Totals(usage, elapsed)));
                return Priced(new ModelBuilderResult(number, request, version, reply, notes), usage);
            }
            catch (GenerateException ex)
            {
                ended = "no result: " + ex.Message;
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
                // Runs on success and on failure alike. The context is never null here because it
                // was filled in before the try.
                CostLog.Append(costLog, new CostEntry
                {
                    Time = DateTime.Now,
                    Description = request,
                    Model = usage.ModelText(model.ModelName),
                    Outcome = ended,
                    Turns = turns,
                    Usage = usage,
                    InputCostUsd = usage.InputCostUsd(model.InputPerMillion, cacheReadFactor),
                    OutputCostUsd = usage.OutputCostUsd(model.OutputPerMillion),
                    Elapsed = wall.Elapsed,
                    Show = context.HasModel ? context.FileName : scene.HasModel ? scene.ModelName : "(no model)",
                    Conversation = Id,
                    RequestNumber = number
                });
            }
        }

        /// <summary>
        /// Deletes every file id the conversation gathered. The list is emptied first, so a second
        /// End does nothing, and ids that failed to delete are not tried again.
        /// </summary>
        public async Task End()
        {
            List<string> ids;
            lock (fileIds)
            {
                // Copied and cleared under the lock. Distinct guards against the same id appearing
                // twice.
                ids = fileIds.Distinct().ToList();
                fileIds.Clear();
            }
            if (ids.Count == 0) return;
            try
            {
                // Delete returns the ids it couldn't remove. Only the others are taken off the
                // janitor's list.
                var remaining = await model.Delete(ids, CancellationToken.None).ConfigureAwait(false);
                if (janitor != null) janitor.Forget(ids.Except(remaining));
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Model AI: conversation {0} ended; deleted {1} of {2} file(s)", Id, ids.Count - remaining.Count, ids.Count));
            }
            catch (Exception ex) { Log.Warn("Model AI: conversation " + Id + " ended, but its files couldn't be deleted: " + GenerateErrors.Describe(ex)); }
        }

        /// <summary>
        /// The callback used for every uploaded or saved file id: it ignores blank ids and records
        /// each id once, then tells the janitor.
        /// </summary>
        private void FileSaved(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (fileIds)
            {
                if (fileIds.Contains(id)) return;
                fileIds.Add(id);
            }
            if (janitor != null) janitor.Remember(new[] { id });
        }

        /// <summary>
        /// Continues the last good turn when there is one and the current model isn't from an
        /// earlier start; otherwise it calls Start. A lost container or file during the follow-up
        /// also leads to Start, but only once per conversation.
        /// </summary>
        private async Task<ModelTurn> FirstTurnOf(string request, ModelRig rig, IList<AxisInfo> axes, string rigDoes,
                                                  ModelContext context, CancellationToken token, IProgress<GenerateActivity> progress)
        {
            // The current model was made by a version from before the last start, so the
            // conversation that made it can't be continued from.
            bool unkept = context.MadeBy != null && !held.Contains(context.MadeBy);
            if (lastGood != null && !unkept)
            {
                try
                {
                    JsonObject now = RigSpec.ToSpec(rig, scene.IdOf, axes);
                    // Sent only when the rig changed since the AI last saw it. When knownRig is
                    // null nothing is sent.
                    JsonObject changed = knownRig != null && now.ToJsonString() != knownRig ? now : null;
                    IList<AxisInfo> newAxes = knownAxes != null && AxesKey(axes) != knownAxes ? axes : null;
                    string modelLine = ModelLineFor(context);
                    // When the model line has nothing new to say, a model dropped by the last
                    // request is mentioned instead.
                    if (modelLine == null && notKeptNow != null)
                        modelLine = ModelBuilderPrompt.ModelNotKept(notKeptNow, context.HasModel && !context.NoFirstModel ? context.FileName : null, context.NoFirstModel);
                    // Cleared because the follow-up below says it. A restart in the catch clears
                    // it too.
                    notKeptNow = null;
                    // The save state goes into the follow-up only when it is known, was told
                    // before, and has changed since.
                    bool? saved = saveStateKnown && toldSaved.HasValue && toldSaved.Value != context.CanSaveModels ? (bool?)context.CanSaveModels : null;
                    if (saveStateKnown) toldSavedNow = context.CanSaveModels;
                    string doesTold = rigDoes != null && rigDoes != toldRigDoes ? rigDoes : null;
                    string primaryNames = scene.NamesKey;
                    // The names text is sent when the names key differs from the one last told; a
                    // never-told key counts as empty. If the scene has no names text, the AI is
                    // told there are none now.
                    string names = primaryNames != (toldNames ?? "")
                        ? (scene.NamesText() ?? "The user's own names for parts: none now.")
                        : null;
                    // These are recorded before the call. If the call fails, Send discards them
                    // along with the rest of the request.
                    knownNow = context.MadeBy; toldNow = rigDoes; toldNamesNow = primaryNames;
                    var fu = ModelBuilderPrompt.FollowUp(request, changed, newAxes, modelLine, doesTold, names, saved);
                    return await model.Continue(lastGood, fu,
                        Remount(lastGood, null), token, progress, FileSaved, toolsNow);
                }
                catch (Exception ex) when (!reseeded && LostContainerOrFile(ex))
                {
                    reseeded = true;
                    Log.Warn("Model AI: the conversation's container or a file is gone (" + GenerateErrors.Describe(ex)
                        + "); starting again from the current model and rig");
                }
            }
            else if (unkept && lastGood != null)
            {
                Log.Info("Model AI: version " + context.MadeBy.Number
                    + " was made before the conversation last started; starting again from it");
            }
            // Reached on the first request, after a model from an earlier start, or after a lost
            // container.
            return await Start(request, rig, axes, rigDoes, context, token, progress).ConfigureAwait(false);
        }

        /// <summary>
        /// What the rig does now over the current working model. Null when there's nothing to check.
        /// </summary>
        private async Task<string> RigDoesNow(ModelRig rig, IList<AxisInfo> axes, ModelContext context,
                                              IProgress<GenerateActivity> progress, CancellationToken token)
        {
            // Mates count as movement only when they are in use and some drive has axes.
            bool linked = mates != null && mates.InUse && mates.Drives.Any(d => d.Axes.Count > 0);
            // Returns null with no prepare function, or when nothing can move: no joints and no
            // linked drives.
            if (prepare == null || (rig.Joints.Count == 0 && !linked)) return null;
            Report(progress, GenerateActivityKind.Preparing, 0);
            var on = context.HasModel ? context.Scene : null;
            double mm = context.MmPerUnit;
            // Measures the context's model when there is one, and otherwise uses the size from the
            // scene summary.
            double size = context.HasModel ? SizeOf(context.Scene, context.MmPerUnit) : scene.Size;
            try
            {
                // Runs on a pool thread. The prepare closure pins the model and mm per unit to
                // those of this context.
                var result = await Task.Run(() => RigCheck.Run(rig, axes, size, r => prepare(r, on, mm), token, null), token).ConfigureAwait(false);
                string doesNow = ModelBuilderPrompt.RigDoes(result, true, "the current rig");
                Log.Info(string.Format(CultureInfo.InvariantCulture, "Model AI: what the rig does now ({0} poses in {1:0} ms): {2}",
                    result.Poses, result.Elapsed.TotalMilliseconds, doesNow.Replace("\n", " | ")));
                return doesNow;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Warn("Model AI: what the rig does couldn't be worked out: " + ex.Message);
                return null;
            }
        }

        /// <summary>What the AI is told about the current model, when that changed.</summary>
        private string ModelLineFor(ModelContext context)
        {
            // The same version object as the one last known (including null for both) means
            // nothing changed, so there is no line to send.
            if (ReferenceEquals(context.MadeBy, knownNow)) return null;
            if (context.MadeBy != null)
            {
                // Counted as redone when more than one version with a model came from the same
                // request text.
                bool redone = versions.Count(v => v.HasModel && v.Request == context.MadeBy.Request) > 1;
                return ModelBuilderPrompt.CurrentModelMade(context.MadeBy.Request, redone);
            }
            if (!context.HasModel)
                return "Current model: none. The user went back to the empty Model window, "
                     + "before your first model.";
            // Tells the AI whether the model file it is told about is already in its container.
            bool inContainer = string.Equals(inContainerNow, context.File, StringComparison.OrdinalIgnoreCase);
            return ModelBuilderPrompt.CurrentModelAsItWas(context.FileName, inContainer);
        }

        /// <summary>
        /// Opens a new conversation. It summarises the scene again if the model changed, uploads
        /// the files the AI works from, builds the first message, and resets the per-request record
        /// of what the AI knows.
        /// </summary>
        private async Task<ModelTurn> Start(string request, ModelRig rig, IList<AxisInfo> axes, string rigDoes,
                                            ModelContext context, CancellationToken token, IProgress<GenerateActivity> progress)
        {
            // Compared by reference. A different ModelScene object is summarised again, and the
            // cached pictures are thrown away.
            if (!ReferenceEquals(context.Scene, summarised))
            {
                Report(progress, GenerateActivityKind.Preparing, 0);
                var sceneNow = context.Scene;
                scene = context.HasModel
                    ? await Task.Run(() => SceneSummary.Of(sceneNow, context.MmPerUnit, context.Up, context.FileName, token), token)
                    : SceneSummary.Empty();
                summarised = context.Scene;
                pictures = null;
            }
            // Models and part names are applied on every start, even when the summary itself is
            // reused.
            scene.UseModels(context.Models);
            scene.UseNames(context.PartNames);
            // A scene can be summarised with a model even when the context has none, as with a
            // summary passed to the constructor.
            bool withModel = context.HasModel || (context.Scene == null && scene.HasModel);
            if (pictures == null && makePictures != null && withModel)
            {
                Report(progress, GenerateActivityKind.Preparing, 0);
                // A failed or null picture set becomes an empty list and is cached, so it isn't
                // tried again until the scene changes.
                try { pictures = await makePictures(context, scene.IdOf, token).ConfigureAwait(false) ?? new List<byte[]>(); }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    Log.Warn("Model AI: the pictures couldn't be made: " + ex.Message);
                    pictures = new List<byte[]>();
                }
            }
            IList<byte[]> shots = !withModel ? new List<byte[]>() : (pictures ?? new List<byte[]>());
            var rigNow = RigSpec.ToSpec(rig, scene.IdOf, axes);
            Report(progress, GenerateActivityKind.Sending, 0);
            var uploads = new List<ModelUpload>();
            // The scene goes up as UTF-8 without a byte order mark.
            uploads.Add(new ModelUpload(await Upload("scene.json",
                new UTF8Encoding(false).GetBytes(scene.SceneJson(axes, rigNow, mates, rig.LastModelNumber)),
                "application/json", token).ConfigureAwait(false), false, true));
            uploads.Add(new ModelUpload(await Upload("contours_model.py", ModelBuilderPrompt.Toolkit, "text/x-python", token).ConfigureAwait(false), false, true));
            var script = context.HasModel ? context.Script : null;
            // The current model's script goes up only when it has bytes.
            if (script != null && script.Length > 0)
                uploads.Add(new ModelUpload(await Upload("previous_model.py", script, "text/x-python", token).ConfigureAwait(false), false, true));
            bool sentFirst = false;
            var modelFiles = new List<string>();
            // Send files only when the context asks for it and has a model. The first model's file
            // goes first, under the context's file name.
            if (context.SendFiles && context.HasModel)
            {
                Report(progress, GenerateActivityKind.SendingModel, 0);
                uploads.Add(new ModelUpload(await Upload(context.FileName, context.ReadGlb(), "model/gltf-binary", token).ConfigureAwait(false), false, true));
                sentFirst = true;
                var sentFiles = FilesToSend(context);
                var firstSaved = sentFiles.FirstOrDefault(f => f.IsFirst);
                // With several models, the label also lists the other models saved in the first
                // model's file, if any.
                modelFiles.Add(context.FileName + (context.Models.Count > 1
                    ? " (the first model's file" + (firstSaved != null ? CopiesText(firstSaved.Models, context.MmPerUnit) : "") + ")"
                    : " (the model file)"));
                // The first model's own entry was already sent above, so only separate added files
                // are uploaded here.
                foreach (var file in sentFiles.Where(f => !f.IsFirst))
                {
                    uploads.Add(new ModelUpload(
                        await Upload(file.Name, File.ReadAllBytes(file.Path), "model/gltf-binary", token).ConfigureAwait(false), false, true));
                    modelFiles.Add(file.Name + " (" + FileText(file.Models) + ")");
                }
            }
            // Pictures are added only after mounted is filled, so a remount never sends them
            // again.
            mounted.Clear();
            mounted.AddRange(uploads);
            // Sends no more pictures than there are picture file names.
            for (int i = 0; i < shots.Count && i < ModelBuilderPrompt.PictureFiles.Length; i++)
                uploads.Add(new ModelUpload(
                    await Upload(ModelBuilderPrompt.PictureFiles[i], shots[i], "image/png", token).ConfigureAwait(false), true, false));
            string first = ModelBuilderPrompt.FirstMessage(scene, axes, rigNow, shots.Count > 0, heard,
                request, mates, script != null && script.Length > 0, rigDoes,
                saveStateKnown && !context.CanSaveModels, modelFiles, context.NoFirstModel);
            // Those requests are now in the first message.
            heard.Clear();
            toldSavedNow = saveStateKnown ? (bool?)context.CanSaveModels : null;
            notKeptNow = null;
            toldNow = rigDoes; toldNamesNow = scene.NamesKey;
            knownRig = rigNow.ToJsonString();
            knownAxes = AxesKey(axes);
            startedNow = true;
            // The model counts as in the container only if it was sent just now. Files left from
            // an earlier container are not counted.
            inContainerNow = sentFirst ? context.File : null;
            knownNow = context.MadeBy;
            return await model.Start(ModelBuilderPrompt.System, first, uploads, token, progress, FileSaved, toolsNow).ConfigureAwait(false);
        }

        /// <summary>
        /// The model files to send when the conversation starts: the first model's file and every
        /// added model's file that exists, each once, with the models it holds.
        /// </summary>
        internal static IList<SentModelFile> FilesToSend(ModelContext context)
        {
            // Groups the context's added models by the full path of their file. The first model's
            // path is matched too, so models saved in its file are listed under it.
            string firstPath = FullPath(context.Glb);
            var byPath = new Dictionary<string, SentModelFile>(StringComparer.OrdinalIgnoreCase);
            // The first model's file name is taken first, so an added file with the same name gets
            // a numbered one.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { context.FileName };
            var files = new List<SentModelFile>();
            foreach (var added in context.AddedFiles)
            {
                string path = FullPath(added.Item2);
                SentModelFile file;
                if (!byPath.TryGetValue(path, out file))
                {
                    // The first model's own file is kept even if it isn't found on disk. Any other
                    // missing file is skipped.
                    bool isFirst = firstPath.Length > 0 && string.Equals(path, firstPath, StringComparison.OrdinalIgnoreCase);
                    if (!isFirst && !File.Exists(added.Item2)) continue;
                    file = new SentModelFile(added.Item2, isFirst ? context.FileName : UniqueName(Path.GetFileName(added.Item2), taken), isFirst);
                    byPath[path] = file;
                    files.Add(file);
                }
                // Every model goes on its file's entry. Two models read from one path give one
                // file holding two models.
                file.Models.Add(added);
            }
            return files;
        }

        /// <summary>
        /// An empty path gives "". A path that GetFullPath rejects is used as it stands.
        /// </summary>
        private static string FullPath(string file) { if (string.IsNullOrEmpty(file)) return ""; try { return Path.GetFullPath(file); } catch (Exception) { return file; } }

        /// <summary>
        /// Adds the name to the taken set and returns it, or tries numbered names until one is
        /// free. With "arm.glb" and "arm-2.glb" taken, "arm.glb" becomes "arm-3.glb".
        /// </summary>
        private static string UniqueName(string name, ISet<string> taken)
        {
            if (taken.Add(name)) return name;
            string root = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            for (int n = 2; ; n++) { string candidate = root + "-" + n + ext; if (taken.Add(candidate)) return candidate; }
        }

        /// <summary>
        /// Describes one added file's models for the first message: their numbers, mm per unit and
        /// part key prefixes. A file with models 2 and 3 reads "the file of models 2 and 3, …".
        /// </summary>
        internal static string FileText(IList<Tuple<int, string, double>> models) { return models.Count == 1
            ? "model " + models[0].Item1 + "'s file, mm_per_unit " + SceneSummary.Num(models[0].Item3, 3) + ", in its own frame: each part's key is \""
              + RigModel.PrefixOf(models[0].Item1) + "\" and its key in the file"
            : "the file of models " + Numbers(models) + Units(models) + ", in its own frame: each part's key is "
              + Prefixes(models) + " and its key in the file"; }

        /// <summary>
        /// Like FileText, but for the other models stored in the first model's file. Units are
        /// named only when some model's mm per unit differs from the first model's.
        /// </summary>
        internal static string CopiesText(IList<Tuple<int, string, double>> models, double firstMm)
        {
            string units = models.All(m => Math.Abs(m.Item3 - firstMm) < 1e-9) ? "" : Units(models);
            return models.Count == 1
                ? ", and model " + models[0].Item1 + "'s too" + units + ": its parts' keys are \""
                  + RigModel.PrefixOf(models[0].Item1) + "\" and their key in the file"
                : ", and that of models " + Numbers(models) + units + ": their parts' keys are "
                  + Prefixes(models) + " and their key in the file";
        }

        /// <summary>
        /// Joins the model numbers in invariant culture, with "and" before the last. 3, 5 and 7
        /// give "3, 5 and 7".
        /// </summary>
        private static string Numbers(IList<Tuple<int, string, double>> models)
        {
            var numbers = models.Select(m => m.Item1.ToString(CultureInfo.InvariantCulture)).ToList();
            return numbers.Count == 1 ? numbers[0] : string.Join(", ", numbers.Take(numbers.Count - 1)) + " and " + numbers[numbers.Count - 1];
        }

        /// <summary>
        /// Quotes each model's prefix and puts "or" before the last, since a part's key takes one
        /// of them.
        /// </summary>
        private static string Prefixes(IList<Tuple<int, string, double>> models)
        {
            var quoted = models.Select(m => "\"" + RigModel.PrefixOf(m.Item1) + "\"").ToList();
            return quoted.Count == 1 ? quoted[0] : string.Join(", ", quoted.Take(quoted.Count - 1)) + " or " + quoted[quoted.Count - 1];
        }

        /// <summary>
        /// One shared mm per unit is given once. Otherwise each model gets its own, and values
        /// within 1e-9 count as equal.
        /// </summary>
        private static string Units(IList<Tuple<int, string, double>> models)
        {
            if (models.All(m => Math.Abs(m.Item3 - models[0].Item3) < 1e-9)) return ", mm_per_unit " + SceneSummary.Num(models[0].Item3, 3);
            return " (" + string.Join(", ", models.Select(m => "model " + m.Item1 + " mm_per_unit " + SceneSummary.Num(m.Item3, 3))) + ")";
        }

        /// <summary>
        /// The container files to send with a request: all those mounted again when the previous
        /// turn started no container, and the extra ones.
        /// </summary>
        private IList<ModelUpload> Remount(ModelTurn previous, IList<ModelUpload> extra)
        {
            // A turn with no container id means the next turn starts without the files, so
            // everything in mounted goes again.
            var files = new List<ModelUpload>();
            if (previous == null || string.IsNullOrEmpty(previous.ContainerId))
            {
                files.AddRange(mounted);
                if (mounted.Count > 0)
                    Log.Info("Model AI: the last turn started no container; its " + mounted.Count + " file(s) go again");
            }
            foreach (var u in extra ?? new List<ModelUpload>())
            {
                // Extra files already present, compared by file id, are not added twice.
                if (!files.Any(x => x.FileId == u.FileId)) files.Add(u);
            }
            return files;
        }

        /// <summary>
        /// Every upload goes through here, so each id is registered for End to delete.
        /// </summary>
        private async Task<string> Upload(string name, byte[] bytes, string mediaType, CancellationToken token)
        {
            string id = await model.Upload(name, bytes, mediaType, token).ConfigureAwait(false);
            FileSaved(id);
            Log.Info(string.Format("Model AI: uploaded {0} ({1} bytes) as {2}", name, bytes.Length, id));
            return id;
        }

        /// <summary>
        /// Answers the AI's check_rig_in_contours calls during a turn. It runs the files the call
        /// saved through the same assessment as a full reply, with the poses the call asks for, and
        /// returns the problems as text.
        /// </summary>
        private async Task<string> CheckTool(ClientToolCall call, ModelRig rig, IList<AxisInfo> axes, ModelContext context, CancellationToken token)
        {
            if (call.Name != "check_rig_in_contours") return "Contours has no tool called " + call.Name + ".";
            // A call with neither rig.json nor model.glb saved is sent back with instructions
            // instead of being assessed.
            if (!call.Files.ContainsKey("rig.json") && !call.Files.ContainsKey("model.glb"))
                return "You haven't saved rig.json (or model.glb) in $OUTPUT_DIR this turn. Save it, then call check_rig_in_contours again.";
            var notes = new List<string>();
            var asked = PosesAsked(call.InputJson, notes);
            // The probe turn carries CheckReply, so Assess takes the saved files as a made change
            // and checks them.
            var probe = new ModelTurn { ReplyText = CheckReply, StopReason = "end_turn" };
            foreach (var file in call.Files) probe.Files[file.Key] = file.Value;
            // Assessed on a pool thread with the poses asked for. Any pose notes from the
            // assessment are added after the parsing notes.
            RigOutcome outcome = await Task.Run(() => Assess(probe, rig, axes, context, token, asked), token).ConfigureAwait(false);
            notes.AddRange(outcome.PoseNotes);
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Model AI: the AI checked its rig with Contours: {0} problem(s){1}",
                outcome.Problems.Count, outcome.Problems.Count > 0 ? ": " + string.Join(" | ", outcome.Problems) : ""));
            return ModelBuilderPrompt.CheckAnswer(outcome.Problems, outcome.Failure, outcome.Check, outcome.PoseLabels, notes);
        }

        /// <summary>The poses a check call asks for, at most four, each axis name with its value.</summary>
        internal static IList<IDictionary<string, double>> PosesAsked(string inputJson, IList<string> notes)
        {
            // Reads an optional "poses" array of objects that map axis names to numbers. Names are
            // matched ignoring case, entries that aren't numbers are noted and skipped, and poses
            // left empty are dropped.
            var poses = new List<IDictionary<string, double>>();
            JsonNode input;
            // Blank input counts as an empty object, so it asks for no poses.
            try { input = JsonNode.Parse(string.IsNullOrWhiteSpace(inputJson) ? "{}" : inputJson); }
            catch (JsonException)
            {
                notes.Add("Your call's input wasn't JSON, so no poses were tried.");
                return poses;
            }
            // No "poses" array means no poses, and no note.
            var list = input?["poses"] as JsonArray;
            if (list == null) return poses;
            foreach (JsonNode item in list)
            {
                // With six poses asked for, the first four are kept and a note says so.
                if (poses.Count == MaxPoses)
                {
                    notes.Add("Only the first " + MaxPoses + " poses were tried.");
                    break;
                }
                var pose = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var values = item as JsonObject;
                if (values != null)
                {
                    foreach (var entry in values)
                    {
                        var value = entry.Value as JsonValue;
                        double number;
                        if (value != null && value.TryGetValue(out number)) pose[entry.Key] = number;
                        else notes.Add("In a pose, " + entry.Key + "'s value isn't a number, so it was left at 0.");
                    }
                }
                // A pose with no usable value is dropped, so it doesn't take up one of the four
                // places.
                if (pose.Count > 0) poses.Add(pose);
            }
            return poses;
        }

        /// <summary>
        /// Turns a turn into a RigOutcome. Unfinished stop reasons are fatal. A declined reply, a
        /// request for the model, and a reply without a change each return early and can't be
        /// fixed. Everything else is checked by RigAssessment against the scene, the mates and the
        /// rig from before.
        /// </summary>
        private RigOutcome Assess(ModelTurn turn, ModelRig rigBefore, IList<AxisInfo> axes, ModelContext context,
                                  CancellationToken token, IList<IDictionary<string, double>> asked = null)
        {
            // These stop reasons mean the reply didn't finish, so there is nothing to check and no
            // fix-up is asked for.
            switch (turn.StopReason)
            {
                case "refusal":
                    return RigOutcome.Fatal("The model declined this request. Try describing it another way.");
                case "max_tokens":
                    return RigOutcome.Fatal("The model used all its room for one reply before it finished. Try again, or ask for less at a time.");
                case "pause_turn":
                    return RigOutcome.Fatal("The model didn't finish in time. Try again, or a simpler request.");
                case "tool_use":
                    return RigOutcome.Fatal("The model kept checking its rig and didn't finish. Try again.");
            }
            // Fixable unless a case below rules it out; only fixable outcomes get a fix-up turn.
            var outcome = new RigOutcome { Fixable = true };
            string parseError;
            outcome.Reply = ModelReply.Parse(turn.ReplyText, out parseError);
            if (outcome.Reply != null && outcome.Reply.Declined == true)
            {
                outcome.Declined = true;
                outcome.Fixable = false;
                return outcome;
            }
            byte[] rigJson, glb, script;
            turn.Files.TryGetValue("rig.json", out rigJson);
            turn.Files.TryGetValue("model.glb", out glb);
            // Counts as asking for the model only when the AI saved no model of its own and a
            // first model exists to send.
            if (outcome.Reply != null && outcome.Reply.NeedsModel == true && glb == null && context.HasModel && !context.NoFirstModel)
            {
                outcome.NeedsModel = true;
                outcome.Fixable = false;
                return outcome;
            }
            // An answer without a change goes back as it is, with nothing to check.
            if (outcome.Reply != null && outcome.Reply.MadeChange == false)
            {
                outcome.Fixable = false;
                return outcome;
            }
            // A reply that couldn't be parsed is still checked, and the parse error is added as a
            // problem the fix-up can address.
            if (outcome.Reply == null) outcome.Problems.Add("your reply isn't the JSON asked for: " + parseError);
            turn.Files.TryGetValue("model.py", out script);
            return RigAssessment.Assess(outcome, rigJson, glb, script, scene, mates, prepare, context, rigBefore, axes, token, asked, null, null);
        }

        private static double SizeOf(ModelScene model, double mmPerUnit)
        {
            return RigAssessment.SizeOf(model, mmPerUnit);
        }

        /// <summary>
        /// Adds the turn's tokens and time to the request's totals, registers the files the turn
        /// produced for deletion, and logs one line for the turn.
        /// </summary>
        private void Record(ModelTurn turn, int number, ModelUsage usage, ref TimeSpan elapsed)
        {
            usage.Add(turn.Usage);
            elapsed += turn.Elapsed;
            foreach (string id in turn.OutputFileIds) FileSaved(id);
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "Model AI: turn {0} by {1}: {2}, {3} code run(s), {4} input + {5} cache read + {6} cache write + {7} output tokens, {8}, {9:0.0} s, rig.json {10}, model.glb {11}",
                number, turn.Model, turn.StopReason, turn.CodeRuns,
                turn.Usage.InputTokens, turn.Usage.CacheReadTokens, turn.Usage.CacheWriteTokens, turn.Usage.OutputTokens,
                AiModels.CostText(turn.Usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, cacheReadFactor)),
                turn.Elapsed.TotalSeconds, SizeText(turn, "rig.json"), SizeText(turn, "model.glb")));
        }

        /// <summary>
        /// "none" covers both a missing file and a null entry.
        /// </summary>
        private static string SizeText(ModelTurn turn, string name)
        {
            byte[] bytes;
            if (!turn.Files.TryGetValue(name, out bytes) || bytes == null) return "none";
            return bytes.Length + " bytes";
        }

        /// <summary>
        /// The request's running cost and model time, added to the end of its log lines.
        /// </summary>
        private string Totals(ModelUsage usage, TimeSpan elapsed)
        {
            return string.Format(CultureInfo.InvariantCulture, " (in all {0} in tokens, {1:0.0} s)",
                AiModels.CostText(usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, cacheReadFactor)), elapsed.TotalSeconds);
        }

        /// <summary>
        /// Fills in the models used and the total cost on a result. If no turn reported a model,
        /// the configured model's name is listed.
        /// </summary>
        private ModelBuilderResult Priced(ModelBuilderResult result, ModelUsage usage)
        {
            result.Models = usage.Models.Count > 0 ? usage.Models.ToList() : new List<string> { model.ModelName };
            result.CostUsd = usage.CostUsd(model.InputPerMillion, model.OutputPerMillion, cacheReadFactor);
            return result;
        }

        /// <summary>
        /// One line per axis with its name, unit and description separated by tabs. Any change to
        /// an axis or to their order gives a different key.
        /// </summary>
        private static string AxesKey(IList<AxisInfo> axes)
        {
            return string.Join("\n", axes.Select(a => a.Name + "\t" + a.Unit + "\t" + a.Description));
        }

        /// <summary>
        /// Does nothing when no progress was given.
        /// </summary>
        private static void Report(IProgress<GenerateActivity> progress, GenerateActivityKind kind, int steps, bool fixingUp = false)
        {
            if (progress != null) progress.Report(new GenerateActivity(kind, steps, fixingUp));
        }

        /// <summary>
        /// Wraps the progress so that a later turn's activities report their steps after the steps
        /// already counted before it.
        /// </summary>
        private static IProgress<GenerateActivity> InFixUp(IProgress<GenerateActivity> progress, int before)
        {
            if (progress == null) return null;
            return new RelayProgress<GenerateActivity>(a => progress.Report(a.InFixUp(before)));
        }
    }
}
