using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;
using CyreNia.ViewModel;

namespace CyreNia.Push
{
    /// <summary>
    /// Push's front on the Model window: it answers Claude's model tools - the rig's format, the
    /// model's summary and pictures, checking and putting in rigs, and bringing in model files.
    ///
    /// The rig work itself lives in the Generate layer (RigCheck, RigOutcome, RigAssessment,
    /// ModelBuilderPrompt); this class reads the model on the UI thread, hands it over and says the
    /// result to Claude.
    /// </summary>
    internal sealed class PushModels
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(PushModels));

        /// <summary>How long a model is given to open: a STEP converts on the first open.</summary>
        public static TimeSpan LoadWait = TimeSpan.FromSeconds(120);

        /// <summary>How often the model is asked, while it opens.</summary>
        public static TimeSpan LoadPoll = TimeSpan.FromMilliseconds(250);

        /// <summary>How long a picture is given: the model as it is there.</summary>
        public static TimeSpan PictureWait = TimeSpan.FromSeconds(60);

        /// <summary>
        /// The largest picture sent as it comes, a PNG; a bigger one is sent as a JPEG.
        /// </summary>
        public const int PngLimit = 512000;

        /// <summary>The answer when the Model window's model is clear: the first model is to come before the rig does.</summary>
        public const string NoModelText = "No model is open in this project: push_model with mode replace brings in its first model.";

        /// <summary>The views get_model_picture can be asked for, in the order the pictures are drawn.</summary>
        public static readonly string[] Views = {"model", "ids", "front", "top"};

        readonly IPushHost host;
        readonly PushService ui;

        ModelScene summarised;            // the scene the summary was made of
        double summarisedMm;
        ModelUp summarisedUp;
        SceneSummary summary;             // the model, by its size, its parts and their extremes
        ModelScene pictured;              // the model the pictures were drawn of, and the cables on it in another
        string picturedCables;
        IList<byte[]> pictures;

        public PushModels(IPushHost host, PushService ui)
        {
            this.host = host;
            this.ui = ui;
        }

        IPushModelHost Models { get { return host.Models; } }

        /// <summary>
        /// Answers a model tool; any tool not named here is taken as push_model.
        /// </summary>
        public PushReply Answer(string tool, JsonObject arguments)
        {
            // Every tool needs the Model window, get_rig_format included.
            if (Models == null) return PushReply.Error("This Contours has no Model window to work with.");

            switch (tool)
            {
                case "get_rig_format":    return PushReply.Ok(RigFormatText());
                case "get_model":         return GetModel(Text(arguments, "path"));
                case "get_model_picture": return Picture(Text(arguments, "view"));
                case "check_rig":         return CheckRig(arguments);
                case "push_rig":          return PushRig(arguments);
                // Any tool name not listed, misspelt ones included, runs push_model.
                default:                  return PushModel(arguments);
            }
        }

        // the rig's format ------------------------------------------------------------------

        /// <summary>
        /// What a rig is, written for Claude rather than the user: how to name parts and which tools
        /// to use, then the rig's written format. Fixed text, no need of a model.
        /// </summary>
        internal static string RigFormatText()
        {
            return "In Claude desktop: name parts by the ids get_model lists (they stay the same while the same model is loaded), or by key; check a rig with check_rig, then put it in with push_rig. scene.json is what get_model writes with a path. The toolkit (cm.copy_point and the rest) comes with the Contours skill; without it, work the points out yourself.\n\n" + ModelBuilderPrompt.RigFormat();
        }

        // the model window ------------------------------------------------------------------

        /// <summary>
        /// Makes sure the project's model is loaded in the Model window, opening the window when
        /// asked or when the model isn't loaded, and waiting while it opens. Null when the model is
        /// there (or there is none and noneIsFine); a reason for the user otherwise.
        /// </summary>
        string EnsureModel(bool noneIsFine, bool openWindow)
        {
            var now = ui.OnUi(delegate
            {
                if (host.Project == null) return "No project is open in Contours.";
                if (!Models.HasModel) return noneIsFine ? "" : NoModelText;
                if (openWindow || !Models.ModelLoaded) Models.OpenModelWindow();
                return Models.ModelLoaded ? "" : null;
            });
            // The UI call answers in three ways: "" when the model is there (or there is none and
            // noneIsFine), a message to stop with, or null when the model is still opening. Only
            // null falls through to the poll below.
            if (now != null) return now.Length > 0 ? now : null;

            // With the defaults, 120 s at a 250 ms poll is about 480 asks before giving up. The
            // sleep runs on this thread, never inside OnUi, so the window keeps drawing meanwhile.
            var until = DateTime.UtcNow + LoadWait;
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(LoadPoll);
                // ModelProblem stays null while the model is opening, so null keeps the loop
                // going. A text ends it: "" means it loaded, anything else is why it couldn't.
                var state = ui.OnUi(delegate { return Models.ModelLoaded ? "" : Models.ModelProblem; });
                if (state != null) return state.Length > 0 ? "The model couldn't be opened: " + state : null;
            }
            return "The model is still opening in Contours' Model window after " + LoadWait.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s (a STEP converts on its first open). Ask again in a moment.";
        }

        /// <summary>The model and its rig, read on the UI thread - an empty rig when there is none.</summary>
        Snapshot Snap()
        {
            return ui.OnUi(delegate
            {
                var model = Models.Model;
                // An empty rig stands in for none, so callers never test the rig for null.
                var rig = model.CopyRig() ?? new ModelRig();
                var names = new Dictionary<string, string>();
                // A key named twice keeps its last name.
                foreach (var n in rig.PartNames) names[n.Key] = n.Name;

                return new Snapshot
                {
                    Scene = model.Scene, Mm = model.Mm, Up = model.Up, Name = model.ModelName,
                    Rig = rig, Axes = model.Axes(), Mates = model.Mates(),
                    ModelList = model.Models(),
                    File = model.ModelFile ?? "", Glb = model.ModelGlb ?? "", ProjectFile = model.ProjectFile ?? "",
                    HasMatesFile = model.HasMatesFile,
                    Names = names.Count > 0 ? names : null,
                };
            });
        }

        /// <summary>The model summarised, rebuilt only when the scene, the unit or the up changed (Summarise reads every mesh's spans).</summary>
        SceneSummary Summary(Snapshot s)
        {
            if (!s.HasModel) return SceneSummary.Empty();

            // The summary is remade only when the scene is another object, the unit moved by more
            // than 1e-12, or the up changed. A scene edited in place under the same reference
            // keeps the old summary.
            if (!ReferenceEquals(s.Scene, summarised) || Math.Abs(s.Mm - summarisedMm) > 1e-12 || s.Up != summarisedUp || summary == null)
            {
                summary = SceneSummary.Of(s.Scene, s.Mm, s.Up, s.Name, CancellationToken.None);
                summarised = s.Scene; summarisedMm = s.Mm; summarisedUp = s.Up;
            }
            // These run on every call, the cached summary included, since the rig's models and
            // names can change without the scene changing.
            summary.UseModels(s.ModelList);       // the rig's models with their names
            summary.UseNames(s.Names);
            return summary;
        }

        static ModelContext ContextOf(Snapshot s)
        {
            // NoFirstModel says a rig with models but no first one can be pushed
            return new ModelContext(s.Scene, s.File, s.Glb, s.Mm, s.Up, null, null, s.ProjectFile.Length > 0, null, s.ModelList)
            {
                NoFirstModel = s.NoFirstModel,
                PartNames = s.Names,
            };
        }

        // reading the model -----------------------------------------------------------------

        PushReply GetModel(string path)
        {
            string file = null;
            if (!string.IsNullOrWhiteSpace(path))
            {
                string why;
                // mustExist is false because scene.json is written here; only its folder has to
                // exist.
                file = FilePath(path, new[] {".json"}, false, out why);
                if (file == null) return PushReply.Error(why);
            }

            // get_model also answers when the project has no model, and it doesn't bring the
            // window forward.
            var problem = EnsureModel(true, false);
            if (problem != null) return PushReply.Error(problem);

            var s = Snap();
            var sum = Summary(s);
            var spec = RigSpec.ToSpec(s.Rig, sum.IdOf, s.Axes);
            var notes = new List<string>();
            string units = UnitsNote(sum);
            if (units != null) notes.Add(units);
            if (s.NoFirstModel) notes.Add("The rig has no first model: its models are files added beside one that was removed. push_rig rigs them; push_model with mode replace brings in a first model.");

            var lines = ModelBuilderPrompt.ModelDescription(sum, s.Axes, spec, s.Mates, RigDoes(s, sum), NoModelText, notes);
            lines.Add("");
            lines.Add("Part ids stay the same while this model is loaded; after the model changes or is reloaded, ask get_model again. get_rig_format says how to write rig.json; check_rig checks one, and push_rig puts it in.");
            if (file != null)
            {
                // UTF8Encoding(false) writes no byte-order mark at the start of scene.json.
                File.WriteAllText(file, sum.SceneJson(s.Axes, spec, s.Mates, s.Rig.LastModelNumber), new UTF8Encoding(false));
                lines.Add("scene.json (every part's cylinders and holes) is written to " + file + ".");
            }

            string reply = string.Join("\n", lines);
            // Past 120000 characters the answer isn't sent. With a path, scene.json is already
            // written and Claude is pointed to it; without one, Claude is asked to give one.
            return reply.Length > 120000
                ? file != null
                    ? PushReply.Ok("The model has " + sum.Parts.Count + " parts, too many to list in one answer (" + reply.Length.ToString("N0", CultureInfo.InvariantCulture) + " characters). scene.json (every part's cylinders and holes) is written to " + file + ": read it from there.")
                    : PushReply.Error("The model has " + sum.Parts.Count + " parts, too many to list in one answer (" + reply.Length.ToString("N0", CultureInfo.InvariantCulture) + " characters). Ask again with path, a .json file on this PC, and read scene.json from there.")
                : PushReply.Ok(reply);
        }

        /// <summary>
        /// What the rig does as it is now, or null where it has nothing that moves or it can't be
        /// worked out - the model shouldn't lose its summary over that.
        /// </summary>
        string RigDoes(Snapshot s, SceneSummary sum)
        {
            // Mate drives count only when the mates are in use and a drive has at least one axis.
            bool drives = s.Mates != null && s.Mates.InUse && s.Mates.Drives.Any(d => d.Axes.Count > 0);
            if (s.Rig.Joints.Count == 0 && !drives) return null;

            try
            {
                // With no model shown the size comes from the summary, and Prepare gets a null
                // scene.
                double size = s.HasModel ? RigAssessment.SizeOf(s.Scene, s.Mm) : sum.Size;
                var on = s.HasModel ? s.Scene : null;
                var check = RigCheck.Run(s.Rig, s.Axes, size, r => Models.Model.Prepare(r, on, s.Mm), CancellationToken.None, null);   // the current rig, on the model now
                return ModelBuilderPrompt.RigDoes(check, true, "the current rig");
            }
            catch (Exception e)
            {
                Log.Warn("Push: what the rig does couldn't be worked out: " + e.Message);
                return null;
            }
        }

        static string UnitsNote(SceneSummary sum)
        {
            // An empty model gets no note. Size is taken in mm, so 2500 reads as "2.5 m".
            if (sum.Parts.Count == 0 || !ModelUnitsCheck.LooksTooBig(sum.Size)) return null;
            return "Units: the model is " + (sum.Size / 1000).ToString("0.#", CultureInfo.InvariantCulture) + " m across as its units are set, large for a mechanism, so they may be wrong. The user sets a model's units on its card in the Model window; say so before rigging it.";
        }

        // the model's picture ---------------------------------------------------------------

        /// <summary>The model as its file has it: in its own colours for the overview, each part tinted and labelled by id in the other views.</summary>
        PushReply Picture(string view)
        {
            view = string.IsNullOrWhiteSpace(view) ? "ids" : view.Trim().ToLowerInvariant();
            // The view's place in Views is its place in the drawn set. Reordering Views without
            // the drawing code sends the wrong picture.
            int look = Array.IndexOf(Views, view);
            if (look < 0) return PushReply.Error("view is one of " + string.Join(", ", Views) + ".");

            var problem = EnsureModel(false, false);
            if (problem != null) return PushReply.Error(problem);

            var s = Snap();
            if (!s.HasModel) return PushReply.Error(NoModelText);
            var sum = Summary(s);

            // the pictures are drawn again only when the scene or the rig's cables change
            string cables = CablesKey(s.Rig);
            // The pictures are cached against the scene's reference and the cables key. After a
            // timeout neither is updated, so the next call draws again.
            if (!ReferenceEquals(pictured, s.Scene) || picturedCables != cables || pictures == null)
            {
                // The drawing is started on the UI thread but waited for here, outside the UI
                // call, so the wait doesn't hold up the thread that draws.
                var work = ui.OnUi(() => Models.Pictures(sum.IdOf, CancellationToken.None));
                try
                {
                    if (!work.Wait(PictureWait)) return PushReply.Error("Contours took too long to draw the model. Ask again.");
                    pictures = work.Result;
                    pictured = s.Scene;
                    picturedCables = cables;
                }
                catch (AggregateException e)
                {
                    // The scene and cables stay as they were, so a null set forces a fresh draw
                    // next time.
                    pictures = null;          // a half-drawn set is none: ask again
                    return PushReply.Error("Contours couldn't draw the model: " + e.GetBaseException().Message);
                }
            }

            // A set shorter than Views, or an empty entry, is refused for that view only.
            if (pictures == null || pictures.Count <= look || pictures[look] == null || pictures[look].Length == 0)
                return PushReply.Error("Contours couldn't draw that view of the model.");

            var png = Smaller(pictures[look]);
            var named = view == "model" ? "in its own colours, in 3-D" : "with each part tinted and its id printed, " + (view == "ids" ? "in 3-D" : "from the " + view);
            return new PushReply("The model \"" + s.Name + "\" as its file has it, " + named + ".", false, new List<PushImage> {png});
        }

        /// <summary>What a set of rendered pictures stands for: the rig's cables show on the pictures, so a change to a rig's cables is a new set.</summary>
        static string CablesKey(ModelRig rig)
        {
            // "R" gives round-trip numbers, so any change to a radius or an anchor makes another
            // key. A cable "a" of radius 0.5 with one anchor on body b at 1, 2, 3 reads
            // "a|0.5|…|b@1 2 3", with the colour's text in the gap.
            return string.Join(";", rig.Cables.Select(c => c.Name + "|" + c.Radius.ToString("R", CultureInfo.InvariantCulture) + "|" + c.Colour.ToString() + "|" + string.Join(",", c.Anchors.Select(a => a.Body + "@" + a.X.ToString("R", CultureInfo.InvariantCulture) + " " + a.Y.ToString("R", CultureInfo.InvariantCulture) + " " + a.Z.ToString("R", CultureInfo.InvariantCulture)))));
        }

        /// <summary>
        /// A rendering to send: the PNG as it comes when it is no bigger than <see cref="PngLimit"/>
        /// bytes, the same view as a JPEG at quality 85 when it is.
        /// </summary>
        internal static PushImage Smaller(byte[] png)
        {
            // 512000 bytes is 500 KiB. A PNG of up to that size goes out unchanged.
            if (png.Length <= PngLimit) return new PushImage("image/png", png);

            try
            {
                using (var input = new MemoryStream(png))
                using (var image = Image.FromStream(input))
                using (var output = new MemoryStream())
                {
                    // First throws InvalidOperationException when no JPEG encoder is installed.
                    // The filter below turns that into sending the PNG.
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (var set = new EncoderParameters(1))
                    {
                        set.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
                        image.Save(output, jpeg, set);
                    }
                    return new PushImage("image/jpeg", output.ToArray());
                }
            }
            catch (Exception e) when (e is ArgumentException || e is ExternalException || e is InvalidOperationException)
            {
                // the PNG as it is beats nothing
                return new PushImage("image/png", png);
            }
        }

        // rigs --------------------------------------------------------------------------------

        /// <summary>The rig's text off a question: rig (Claude's own JSON text), or path (a .json file on this PC).</summary>
        static byte[] RigOf(JsonObject arguments, bool required, out string why, bool pathIsRig = true)
        {
            why = null;
            string text = Text(arguments, "rig");
            // The path is read as the rig only when there is no "rig" member at all and pathIsRig
            // is set. ReplaceModel passes false because its path is the GLB. A blank "rig" also
            // shuts the path out.
            string path = arguments.ContainsKey("rig") || !pathIsRig ? null : Text(arguments, "path");

            if (!string.IsNullOrWhiteSpace(text)) return new UTF8Encoding(false).GetBytes(text);
            if (string.IsNullOrWhiteSpace(path))
            {
                if (required) why = "Give the rig as rig (the rig.json), or as path (a .json file on this PC).";
                return null;
            }
            string file = FilePath(path, new[] {".json"}, true, out why);
            return file == null ? null : File.ReadAllBytes(file);
        }

        /// <summary>The poses a check is asked at: the question's "poses" member, read as the Generate layer reads them (ModelBuilderConversation.PosesAsked).</summary>
        static IList<IDictionary<string, double>> PosesOf(JsonObject arguments, IList<string> notes)
        {
            JsonNode poses;
            if (!arguments.TryGetPropertyValue("poses", out poses) || poses == null) return null;

            var spec = new JsonObject();
            // A JsonNode can have only one parent, so the member is cloned before it goes into the
            // wrapper. The wrapper { "poses": … } lets the Generate layer's own reader parse it.
            spec["poses"] = poses.DeepClone();
            return ModelBuilderConversation.PosesAsked(spec.ToJsonString(), notes);
        }

        /// <summary>Reads and checks a rig, with a model new to the rig when one is given.</summary>
        RigOutcome Assess(Snapshot s, SceneSummary sum, byte[] rigBytes, byte[] modelBytes, IList<IDictionary<string, double>> asked, double? newModelMm = null, ModelUp? newModelUp = null)
        {
            return RigAssessment.Assess(new RigOutcome {Fixable = true}, rigBytes, modelBytes, null, sum, s.Mates,
                Models.Model.Prepare, ContextOf(s), s.Rig, s.Axes,
                CancellationToken.None, asked, newModelMm, newModelUp);
        }

        PushReply CheckRig(JsonObject arguments)
        {
            string problem;
            var rigBytes = RigOf(arguments, true, out problem);
            if (rigBytes == null) return PushReply.Error(problem);

            var stop = EnsureModel(false, false);
            if (stop != null) return PushReply.Error(stop);

            var s = Snap();
            var sum = Summary(s);
            var notes = new List<string>();
            var outcome = Assess(s, sum, rigBytes, null, PosesOf(arguments, notes));
            notes.AddRange(outcome.PoseNotes);
            Log.Info("Push: check_rig: " + outcome.Problems.Count + " problem(s)" + (outcome.Problems.Count > 0 ? ": " + string.Join(" | ", outcome.Problems) : ""));
            return PushReply.Ok(ModelBuilderPrompt.CheckAnswer(outcome.Problems, outcome.Failure, outcome.Check, outcome.PoseLabels, notes));
        }

        /// <summary>Why the Model window's model can't change right now, or null.</summary>
        string ChangeRefusal()
        {
            if (Models.AiBusy) return "the Model window's AI is working on the rig";
            return host.BusyReason;
        }

        PushReply PushRig(JsonObject arguments)
        {
            string problem;
            var rigBytes = RigOf(arguments, true, out problem);
            if (rigBytes == null) return PushReply.Error(problem);

            // Unlike check_rig, pushing opens the Model window, so the user sees the change.
            var stop = EnsureModel(false, true);
            if (stop != null) return PushReply.Error(stop);

            // busy says so before the rig is checked, and again when it goes in
            var busy = ui.OnUi(ChangeRefusal);
            if (busy != null) return PushReply.Error("Contours can't change the rig now: " + busy + ". Ask again once that is done.");

            var s = Snap();
            var sum = Summary(s);
            var outcome = Assess(s, sum, rigBytes, null, null);

            var refused = Refused(outcome, Flag(arguments, "accept_problems"), "the rig");
            if (refused != null) return refused;

            string refusal = ui.OnUi(delegate
            {
                // This is tested on the UI thread in the same call that puts the rig in, so
                // nothing can start in between.
                var busyNow = ChangeRefusal();
                if (busyNow != null) return "Contours can't change the rig now: " + busyNow + ".";

                // The rig change sits between two undo marks. The reply tells the user Undo takes
                // it back.
                Models.NoteUndoStep();
                // a copy: the model keeps a rig of its own
                Models.Model.PutRig(RigSpec.Copy(outcome.Applied.Rig), outcome.Applied.NewAxes);
                Models.NoteUndoStep();
                host.Notify("Claude changed the model's rig: " + Counts(outcome.Applied.Rig));
                return null;
            });
            if (refusal != null) return PushReply.Error(refusal);

            Log.Info("Push: push_rig put in " + Counts(outcome.Applied.Rig) + (outcome.Problems.Count > 0 ? ", with " + outcome.Problems.Count + " problem(s) accepted" : ""));
            return PushReply.Ok(PutText(outcome, "Put the rig into Contours' Model window"));
        }

        /// <summary>The refusal for a rig that can't go in, or null to let it go in (problems only when accept_problems is set).</summary>
        static PushReply Refused(RigOutcome outcome, bool acceptProblems, string what)
        {
            // A failure, or no rig to apply, is refused even with accept_problems set. That flag
            // only lets through the problems listed.
            if (outcome.Failure != null || outcome.Applied == null)
                return PushReply.Error("Contours didn't change " + what + ": " + (outcome.Failure ?? "the rig couldn't be read") + (outcome.Problems.Count > 0 ? "\n" + string.Join("\n", outcome.Problems.Select(p => "- " + p)) : ""));

            if (outcome.Problems.Count > 0 && !acceptProblems)
                return PushReply.Error("Contours didn't change " + what + ". Fix these and push it again; only when the user wants a problem kept, set accept_problems.\n\n" + ModelBuilderPrompt.CheckAnswer(outcome.Problems, null, outcome.Check, outcome.PoseLabels, null));

            return null;
        }

        /// <summary>What a push that went in replies with: what now moves, the problems kept, and the check.</summary>
        static string PutText(RigOutcome outcome, string lead)
        {
            var lines = new List<string> {lead + ": " + Counts(outcome.Applied.Rig) + ". The user can undo it in the Model window (Undo, Ctrl+Z)."};
            if (outcome.Applied.NewAxes.Count > 0)
                lines.Add("New axes added to the project: " + string.Join(", ", outcome.Applied.NewAxes.Select(a => a.Name + " (" + a.Unit + ")")) + ".");
            if (outcome.Problems.Count > 0)
            {
                lines.Add("Kept with these problems, as asked:");
                lines.AddRange(outcome.Problems.Select(p => "- " + p));
            }
            if (outcome.Check != null)
            {
                lines.Add("");
                lines.Add(ModelBuilderPrompt.RigDoes(outcome.Check, false, "the rig as it is now"));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Joints are counted as the rig's axes. One body, two joints and three cables read "1
        /// body, 2 joints, 3 cables".
        /// </summary>
        static string Counts(ModelRig rig)
        {
            int axes = rig.Joints.Count;
            string text = rig.Bodies.Count + " " + (rig.Bodies.Count == 1 ? "body" : "bodies") + ", " + axes + " " + (axes == 1 ? "joint" : "joints");
            if (rig.Cables.Count > 0) text += ", " + rig.Cables.Count + " cable" + (rig.Cables.Count == 1 ? "" : "s");
            // Mate drives count only when the rig uses mates.
            if (rig.UseMates && rig.MateDrives.Count > 0) text += ", " + rig.MateDrives.Count + " mate drive" + (rig.MateDrives.Count == 1 ? "" : "s");
            return text;
        }

        // the model's file --------------------------------------------------------------------

        PushReply PushModel(JsonObject arguments)
        {
            string mode = (Text(arguments, "mode") ?? "replace").Trim().ToLowerInvariant();
            if (mode != "replace" && mode != "add") return PushReply.Error("mode is replace or add.");

            string problem;
            // replace takes only a .glb; add also takes STEP, which Contours converts on opening.
            string file = FilePath(Text(arguments, "path"), mode == "add" ? new[] {".glb", ".step", ".stp"} : new[] {".glb"}, true, out problem);
            if (file == null) return PushReply.Error(problem + (mode == "replace" ? " (replace takes a .glb; add takes a .glb or a STEP file)" : ""));

            var projectFile = ui.OnUi(delegate { return host.ProjectFile; });
            // The model is copied into a folder beside the project file, so an unsaved project
            // can't take one.
            if (string.IsNullOrEmpty(projectFile)) return PushReply.Error("The project has never been saved, and a model goes beside it (in its models folder): save_project first.");

            // A project with no model may still take one, and the window is opened for it.
            var stop = EnsureModel(true, true);
            if (stop != null) return PushReply.Error(stop);

            var busy = ui.OnUi(ChangeRefusal);
            if (busy != null) return PushReply.Error("Contours can't change the model now: " + busy + ". Ask again once that is done.");

            return mode == "add" ? AddModel(file, projectFile) : ReplaceModel(arguments, file);
        }

        PushReply ReplaceModel(JsonObject arguments, string file)
        {
            // a GLB that shares no part with the model now is a new model: its unit and up are
            // guessed unless given; a new version of the model keeps the rig's
            byte[] bytes = File.ReadAllBytes(file);
            ModelScene scene;
            // The bytes are kept after reading, since the same bytes are assessed and saved into
            // the project.
            try { using (var stream = new MemoryStream(bytes)) scene = GlbReader.Read(stream); }
            catch (Exception e) { return PushReply.Error(Path.GetFileName(file) + " can't be read as a GLB: " + e.Message); }

            string problem;
            var rigBytes = RigOf(arguments, false, out problem, false);                // optional: replace may leave the rig as it is
            if (problem != null) return PushReply.Error(problem);

            var s = Snap();
            var sum = Summary(s);
            // Parts of added models are left out, so only the first model's keys decide whether
            // the GLB is a version of it.
            var keysNow = s.HasModel ? new HashSet<string>(s.Scene.Parts.Select(p => p.Key).Where(k => !RigModel.IsAddedKey(k))) : new HashSet<string>();
            // The GLB is a new model when nothing is open or none of its part keys is among the
            // current ones. A single shared key makes it a new version.
            bool newModel = keysNow.Count == 0 || !scene.Parts.Any(p => keysNow.Contains(p.Key));

            string unitArg = Text(arguments, "units");
            ModelLengthUnit unit;
            if (!string.IsNullOrWhiteSpace(unitArg))
            {
                if (!TryUnit(unitArg, out unit)) return PushReply.Error("units is mm, m, in or ft.");
            }
            else unit = newModel ? ModelUnitsCheck.GuessGlb(scene, false) : s.Rig.LengthUnit;

            string upArg = (Text(arguments, "up") ?? "").Trim().ToLowerInvariant();
            if (upArg.Length > 0 && upArg != "y" && upArg != "z") return PushReply.Error("up is y or z.");
            // A given up wins. Otherwise a new model is taken as Y up and a version keeps the
            // current up.
            var up = upArg == "z" ? ModelUp.Z : upArg == "y" ? ModelUp.Y : newModel ? ModelUp.Y : s.Up;

            // The new model's size and up go to the check, so the rig is tested as the model will
            // stand.
            var outcome = Assess(s, sum, rigBytes, bytes, null, ModelUnitsExtensions.ToMillimetres(unit), up);
            var refused = Refused(outcome, Flag(arguments, "accept_problems"), "the model");
            if (refused != null) return refused;

            // This is counted before the change, for the reply's note on the models taken out with
            // a new one.
            int readyCount = s.Rig.Models.Count;
            var done = ui.OnUi(delegate
            {
                var busyNow = ChangeRefusal();
                if (busyNow != null) return Tuple.Create<string, string>(null, "Contours can't change the model now: " + busyNow + ".");

                var model = Models.Model;
                string name = ModelFiles.Clean(Path.GetFileNameWithoutExtension(file));
                // A file name that cleans to nothing is saved as "Model".
                string saved = model.SaveModel(bytes, null, name.Length > 0 ? name : "Model");
                // A null from SaveModel is read as an unsaved project, even though the project
                // file was seen set before the checks.
                if (saved == null) return Tuple.Create<string, string>(null, "The project has never been saved: save_project first.");

                // a new model starts without mates; a new version keeps the unit, the up and the
                // mates of the one before (its own file's when it has a mates file)
                var before = ModelState.Of(s.Rig);
                // A version is stored with the unit and up of the one before, whatever units or up
                // were given. Its mates come from the earlier MatesFrom, else from the old file
                // when it had a mates file, else none.
                var state = outcome.IsNewModel
                    ? new ModelState(saved, unit, up, "")
                    : new ModelState(saved, before.Unit, before.Up,
                        before.MatesFrom.Length > 0 ? before.MatesFrom : (s.HasMatesFile ? before.File : ""));
                Models.NoteUndoStep();
                model.PutModel(state, RigSpec.Copy(outcome.Applied.Rig), outcome.Applied.NewAxes);
                Models.NoteUndoStep();
                host.Notify("Claude brought in the model " + Path.GetFileName(saved));
                return Tuple.Create(saved, (string) null);
            });
            if (done.Item2 != null) return PushReply.Error(done.Item2);

            Log.Info("Push: push_model replace: " + file + " saved as " + done.Item1 + (outcome.IsNewModel ? ", a new model" : ", a version keeping every part"));
            var lead = (outcome.IsNewModel
                ? "Brought in " + Path.GetFileName(file) + " as the project's model (a new model: it shares no part with the one before" + (readyCount > 0 ? ", and the rig's other " + readyCount + " model" + (readyCount == 1 ? " was" : "s were") + " taken out with it" : "") + "), in " + UnitText(unit) + " with " + (up == ModelUp.Z ? "Z" : "Y") + " up"
                : "Brought in " + Path.GetFileName(file) + " as a new version of the project's model, keeping every part") + ". It was copied to " + done.Item1 + "; the file itself is unchanged. Its rig";
            return PushReply.Ok(PutText(outcome, lead) + "\n\nAsk get_model for its parts and their ids.");
        }

        /// <summary>
        /// A model added: copied into the project's models folder with its .mates.json, then opened
        /// beside the rig's models in the Model window. Placing and naming it is push_rig's, once
        /// its parts are known.
        /// </summary>
        PushReply AddModel(string file, string projectFile)
        {
            string copy;
            try
            {
                string folder = ModelFiles.FolderFor(projectFile);
                Directory.CreateDirectory(folder);
                // FreeName finds a name not in use, so the File.Copy below, which doesn't
                // overwrite, doesn't fail on a name clash.
                copy = FreeName(folder, Path.GetFileName(file));
                File.Copy(file, copy);

                // a CAD model's mates travel with it (its .mates.json beside its file)
                string source = MatesFile.Beside(file);
                if (source != null && File.Exists(source))
                {
                    string twin = MatesFile.Beside(copy);
                    // A mates file already beside the copy is kept, never overwritten.
                    if (!File.Exists(twin)) File.Copy(source, twin);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return PushReply.Error("Contours couldn't copy " + file + " into the project's models folder: " + e.Message);
            }

            // the busy test is the same on the UI thread, where it belongs
            var opening = ui.OnUi(delegate
            {
                var busyNow = ChangeRefusal();
                // Both branches give a Task<string>, where a null result means the model opened
                // and a text is why it didn't.
                if (busyNow != null) return Task.FromResult<string>("Contours can't change the model now: " + busyNow + ".");

                Models.NoteUndoStep();
                return Models.Model.AddModelAsync(copy, CancellationToken.None);
            });

            // a STEP converts before it can open: minutes over a big one
            string trouble;
            // 150 s is longer than LoadWait, since a STEP converts before it opens. A fault inside
            // the task arrives as an AggregateException and is reported by its base message.
            try { trouble = opening.Wait(TimeSpan.FromSeconds(150)) ? opening.Result : "It took too long to open " + Path.GetFileName(copy) + "."; }
            catch (AggregateException e) { trouble = e.GetBaseException().Message; }
            if (trouble != null) return PushReply.Error("Contours couldn't add the model: " + trouble);

            // the rig's last model is the one just added; none when it became the first model
            var added = ui.OnUi(delegate
            {
                Models.NoteUndoStep();
                host.Notify("Claude added the model " + Path.GetFileName(copy));
                var rig = Models.Model.CopyRig();
                // When the rig has no models, the added file became the first model and the reply
                // says so.
                return rig == null ? null : rig.Models.LastOrDefault();
            });

            Log.Info("Push: push_model add: " + file + " copied to " + copy);

            if (added == null)
                return PushReply.Ok("Opened " + Path.GetFileName(file) + " as the project's first model, copied to " + copy + "; the file itself is unchanged. Ask get_model for its parts and their ids.");

            return PushReply.Ok("Added " + Path.GetFileName(file) + " to the rig as model " + added.Number + " (\"" + (added.Name.Length > 0 ? added.Name : Path.GetFileNameWithoutExtension(copy)) + "\"), copied to " + copy + "; the file itself is unchanged. It is placed beside the rig at (" + string.Join(", ", new[] {added.X, added.Y, added.Z}.Select(v => SceneSummary.Num(v, 1))) + ") mm; push_rig's models place it (number " + added.Number + "). Its parts are \"@" + added.Number + "/\" followed by their keys: ask get_model for their ids. The user can undo it in the Model window.");
        }

        // shared text helpers -----------------------------------------------------------------

        /// <summary>"name (2).ext" beside the name where the plain one is taken, so a copy never overwrites a file there.</summary>
        static string FreeName(string folder, string name)
        {
            string root = Path.GetFileNameWithoutExtension(name), ext = Path.GetExtension(name);
            string candidate = Path.Combine(folder, name);
            // "arm.glb" with arm.glb and "arm (2).glb" taken gives "arm (3).glb".
            int number = 2;
            while (File.Exists(candidate)) candidate = Path.Combine(folder, root + " (" + number++ + ")" + ext);
            return candidate;
        }

        static bool TryUnit(string text, out ModelLengthUnit unit)
        {
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "mm": unit = ModelLengthUnit.Millimetres; return true;
                case "m": unit = ModelLengthUnit.Metres; return true;
                case "in": unit = ModelLengthUnit.Inches; return true;
                case "ft": unit = ModelLengthUnit.Feet; return true;
                default: unit = ModelLengthUnit.Millimetres; return false;
            }
        }

        static string UnitText(ModelLengthUnit unit)
        {
            switch (unit)
            {
                case ModelLengthUnit.Metres: return "metres";
                case ModelLengthUnit.Inches: return "inches";
                case ModelLengthUnit.Feet: return "feet";
                default: return "mm";
            }
        }

        /// <summary>The full path a question names, or null with why: a rooted path on this PC, of a kind, that exists (must) or whose folder does (when not).</summary>
        internal static string FilePath(string path, string[] extensions, bool mustExist, out string why)
        {
            why = null;
            if (string.IsNullOrWhiteSpace(path))
            {
                why = "Give the full path of a " + string.Join(" or ", extensions) + " file on this PC.";
                return null;
            }

            // Quotes around a pasted path are dropped. "\"C:\\a b.json\"" becomes C:\a b.json.
            string trimmed = path.Trim().Trim('"');
            string full;
            // GetFullPath throws on characters or forms a path can't hold. The message says why
            // the path can't be used.
            try { full = Path.GetFullPath(trimmed); }
            catch (Exception e) { why = "\"" + path + "\" isn't a path Contours can use: " + e.Message; return null; }

            // The test is on the path as given: GetFullPath would make a relative path absolute
            // against the current folder and hide it.
            if (!Path.IsPathRooted(trimmed))
            {
                why = "Give the full path of the file, starting with its drive (C:\\...).";
                return null;
            }
            // Extensions are compared ignoring case, so .GLB passes for .glb.
            if (!extensions.Any(e => string.Equals(Path.GetExtension(full), e, StringComparison.OrdinalIgnoreCase)))
            {
                why = "The file must be a " + string.Join(" or ", extensions) + " file.";
                return null;
            }
            if (mustExist && !File.Exists(full))
            {
                why = "There is no file " + full + " on this PC.";
                return null;
            }
            // A file about to be written needs only its folder to exist.
            if (!mustExist && !Directory.Exists(Path.GetDirectoryName(full)))
            {
                why = "There is no folder " + Path.GetDirectoryName(full) + " on this PC.";
                return null;
            }
            return full;
        }

        static bool Flag(JsonObject arguments, string name)
        {
            bool value;
            // A JSON true reaches here as the text "true" through Text, so a boolean or the string
            // "true" both set the flag. Anything else, "yes" included, leaves it off.
            return bool.TryParse(Text(arguments, name) ?? "", out value) && value;
        }

        static string Text(JsonObject arguments, string name)
        {
            JsonNode node;
            if (arguments == null || !arguments.TryGetPropertyValue(name, out node) || node == null) return null;
            var value = node as JsonValue;
            string text;
            // A JSON string comes back as its plain text. Any other value comes back as its JSON,
            // so the number 2 gives "2" and true gives "true".
            return value != null && value.TryGetValue(out text) ? text : node.ToJsonString();
        }

        sealed class Snapshot
        {
            public ModelScene Scene;
            public double Mm;
            public ModelUp Up;
            public string Name;
            public ModelRig Rig;                          // copied: reads no live collection
            public IList<AxisInfo> Axes;                 // the project's, with their units
            public ModelMates Mates;
            public IList<RigModelSummary> ModelList;      // the rig's models, by number
            public string File, Glb, ProjectFile;
            public bool HasMatesFile;
            public IDictionary<string, string> Names;     // the rig's written names, for the summary

            public bool HasModel { get { return Scene != null && Scene.Parts.Count > 0; } }
            /// <summary>
            /// Parts are shown but no model file is set: the rig has only added models.
            /// </summary>
            public bool NoFirstModel { get { return string.IsNullOrEmpty(File) && HasModel; } }
        }
    }
}
