/*
 * Builds the text the model builder's AI is sent: a system prompt and a Python toolkit loaded by
 * resource name, a first message describing the scene, axes, rig and notes, follow-ups that state
 * only what has changed, and short replies about units, saving, sent files and checks. Messages
 * are built as lists of lines joined with "\n", with empty strings as blank-line separators.
 * FirstMessage goes through ModelDescription, which shares AxesLine and RigText with FollowUp.
 * RigDoes and CheckAnswer turn a RigCheckResult into text through MotionLines, MovedBySeveral and
 * BodyText. The class holds no state beyond its constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace CyreNia.Generate.ModelBuilder
{
    public static class ModelBuilderPrompt
    {
        /// <summary>
        /// Resource names handed to PromptResource.Load; the prompt resource is the source
        /// RigFormat cuts its section from.
        /// </summary>
        private const string PromptResource_ = "CyreNia.Generate.ModelBuilder.ModelBuilderPrompt.md";
        private const string ToolkitResource = "CyreNia.Generate.ModelBuilder.contours_model.py";


        /// <summary>
        /// The order matches the sentence FirstMessage adds when pictures are sent: own colours
        /// first, then the id-tinted 3-D, front and top views.
        /// </summary>
        public static readonly string[] PictureFiles = { "view-3d.png", "ids-3d.png", "ids-front.png", "ids-top.png" };

        /// <summary>
        /// Names of the files placed in the container, which FirstMessage lists to the AI.
        /// </summary>
        public const string SceneFile = "scene.json", ToolkitFile = "contours_model.py",
            PreviousScriptFile = "previous_model.py";

        public const string NoModelLine = "No model yet: the Model window is empty. A model you make is in mm, up Z (a new model's mm_per_unit is 1).";

        /// <summary>
        /// Each of these fixed lines tells the AI when to set madeChange false rather than act, so
        /// their wording is part of the protocol with the prompt.
        /// </summary>
        public const string UnsavedLine = "The project isn't saved yet, so Contours can't keep a model you change or make (it saves them beside the project). Rig the model as it is. If the request needs the model changed or a new one made, set madeChange false and ask the user to save the project first.";

        public const string NoFirstModelLine = "The rig has no first model: its models are files the user added beside one that was removed, and you can't change them or make a model here. Rig them with rig.json only. If the request needs a model changed or made, set madeChange false and tell the user to open the model as the rig's first, or to add it as a file.";

        public const string SavedNowLine = "The project is saved now, so a model you change or make can be kept.";

        public const string CurrentModelNone = "Current model: none. The user went back to the empty Model window, before your first model.";

        /// <summary>
        /// The reason depends on noFirstModel, and an empty fileName reports no current model; for
        /// example ("add a gear", "arm.glb") gives "...wasn't kept: the project wasn't saved.
        /// Current model: arm.glb as it was; ...".
        /// </summary>
        public static string ModelNotKept(string request, string fileName, bool noFirstModel = false)
        {
            return "The model you saved for my request \"" + OneLine(request) + "\" wasn't kept: "
                + (noFirstModel ? "the rig has no first model for it to change. " : "the project wasn't saved. ")
                + (string.IsNullOrEmpty(fileName) ? "Current model: none." :
                    "Current model: " + fileName + " as it was; your rig.json was used on it where it fitted.");
        }

        public static string UnitsLine(SceneSummary scene)
        {
            // Returns null for a null scene, a scene without parts, or one whose size
            // ModelUnitsCheck does not find too big; callers add the line only when it is not
            // null.
            if (scene == null || scene.Parts.Count == 0 || !ModelUnitsCheck.LooksTooBig(scene.Size)) return null;
            var read = ModelUnitsCheck.UnitOf(scene.MmPerUnit);
            var likelier = ModelUnitsCheck.Likelier(read);
            var inv = CultureInfo.InvariantCulture;
            // Formats with the invariant culture so decimals always print with a dot; Size is
            // divided by 1000 to give metres, so a Size of 2500 prints "2.5 m across".
            string line = string.Format(inv,
                "Units: read in {0} (mm_per_unit {1}), the model is {2:0.#} m across, large for a mechanism, so its units may be wrong",
                read.InWords(), scene.MmPerUnit.ToString("0.###", inv), scene.Size / 1000d);
            // The size in mm is divided by the read unit's millimetres to get the model's own
            // numbers, then multiplied by the likelier unit's millimetres to show how big it would
            // be read that way.
            if (likelier.HasValue) line += string.Format(inv, " (read in {0} it would be {1:0.#} mm across)",
                likelier.Value.InWords(), scene.Size / read.ToMillimetres() * likelier.Value.ToMillimetres());
            return line + ". Before you rig or change anything, set madeChange false and ask the user to check the model's Units on its card (the Models folder in the Rig tree). Go on with it as it is only once they say this size is right.";
        }

        public static string System
        {
            // The prompt is loaded on each get; RigFormat depends on it having a "## rig.json"
            // heading.
            get { return PromptResource.Load(PromptResource_); }
        }

        public static byte[] Toolkit
        {
            // UTF8Encoding(false) writes no byte order mark; global:: is needed because inside
            // this class the name System resolves to the property above.
            get { return new global::System.Text.UTF8Encoding(false).GetBytes(PromptResource.Load(ToolkitResource)); }
        }

        public static string FirstMessage(SceneSummary scene, IList<AxisInfo> axes, JsonObject rig, bool pictures,
            IList<string> earlier, string request, ModelMates mates = null, bool previousScript = false,
            string rigDoes = null, bool unsaved = false, IList<string> modelFiles = null, bool noFirstModel = false)
        {
            // scene must not be null here because Parts is read directly, unlike in UnitsLine.
            bool hasModel = scene.Parts.Count > 0;
            var notes = new List<string>();
            string units = UnitsLine(scene);
            if (units != null) notes.Add(units);
            // With no first model and a model present, that note replaces the unsaved note rather
            // than joining it.
            if (noFirstModel && hasModel) notes.Add(NoFirstModelLine);
            else if (unsaved) notes.Add(UnsavedLine);
            var lines = ModelDescription(scene, axes, rig, mates, rigDoes, NoModelLine, notes);
            if (pictures)
                lines.AddRange(new[] { "", "Pictures, below: the model in its own colours, then each part tinted with its id printed: 3-D, front, top." });
            if (earlier != null && earlier.Count > 0)
            {
                lines.AddRange(new[] { "", "Earlier requests in this conversation, which made the current rig:" });
                lines.AddRange(earlier.Select(e => "- \"" + OneLine(e) + "\""));
            }
            var files = new List<string> { SceneFile, ToolkitFile };
            // The previous script is listed with an explanation instead of the bare
            // PreviousScriptFile name.
            if (previousScript) files.Add("previous_model.py (the script that made this model, in an earlier conversation)");
            if (modelFiles != null && modelFiles.Count > 0)
            {
                files.AddRange(modelFiles);
                // The instruction is appended to the last file name so it follows the list as one
                // sentence, ending where the "." added below closes it.
                files[files.Count - 1] += ". The user sent the model files: load them with cm.load to measure any part, and don't ask for the file with needsModel";
            }
            lines.AddRange(new[] { "", "In the container: " + string.Join(", ", files) + ".", "", "Request: " + request });
            return string.Join("\n", lines);
        }

        public static string FollowUp(string request, JsonObject rigNow, IList<AxisInfo> axesNow, string modelNow = null,
            string rigDoes = null, string namesNow = null, bool? savedNow = null)
        {
            var lines = new List<string>();
            // Each optional section is followed by an empty string so sections print separated by
            // a blank line.
            if (!string.IsNullOrEmpty(modelNow)) lines.AddRange(new[] { modelNow, "" });
            // A null savedNow means the saving state has not changed and nothing is said; true or
            // false picks the matching line.
            if (savedNow.HasValue) lines.AddRange(new[] { savedNow.Value ? SavedNowLine : UnsavedLine, "" });
            // A null rigNow means the rig is unchanged since the AI's last rig.json, so no rig is
            // repeated.
            if (rigNow != null) lines.AddRange(new[] { "The rig has changed since your last rig.json. Current rig: " + RigText(rigNow), "" });
            if (!string.IsNullOrEmpty(rigDoes)) lines.AddRange(new[] { rigDoes, "" });
            // Reuses AxesLine and rewrites its label, so this depends on AxesLine keeping the
            // exact text "in the project:".
            if (axesNow != null) lines.AddRange(new[] { AxesLine(axesNow).Replace("in the project:", "in the project now:"), "" });
            if (!string.IsNullOrEmpty(namesNow)) lines.AddRange(new[] { namesNow, "" });
            lines.Add("Request: " + request);
            return string.Join("\n", lines);
        }

        public static string ModelSent(string fileName, double mmPerUnit, ModelUp up, string request, bool firstModelOnly = false, bool unsaved = false)
        {
            string firstModel = firstModelOnly
                ? " It is the first model alone: the other models' parts aren't in it, and model.glb is a new version of it."
                : "";
            // The unsaved note is added whether or not the file is the first model alone.
            if (unsaved) firstModel += " The project isn't saved, so a model.glb you save can't be kept: measure the model, and rig it as it is.";
            // Any up other than ModelUp.Z is reported as "Y".
            return string.Format(CultureInfo.InvariantCulture,
                "The model file is in the container now: {0} (mm_per_unit {1}, up {2}).{3} Carry on with the request: \"{4}\"",
                fileName, SceneSummary.Num(mmPerUnit, 3), up == ModelUp.Z ? "Z" : "Y", firstModel, OneLine(request));
        }

        /// <summary>
        /// repeated adds a note that the same request was asked more than once, pointing the AI to
        /// the model saved the last time.
        /// </summary>
        public static string CurrentModelMade(string request, bool repeated)
        {
            return "Current model: the one you saved for my request \"" + OneLine(request) + "\""
                + (repeated ? " (the last time I asked it)" : "")
                + ", not the last one you saved. Use your copy of it in /tmp/models/, exactly as you saved it, as the current model for this request.";
        }

        public static string CurrentModelAsItWas(string fileName, bool inContainer)
        {
            return "Current model: " + fileName + " as it was before your changes, not the last one you saved"
                + (inContainer ? ": the file Contours put in the container." : ". Its file isn't in the container: ask for it with needsModel if you need it.");
        }

        /// <summary>
        /// Each problem becomes a "- " bullet under the header, and the AI is asked to save and
        /// reply again.
        /// </summary>
        public static string FixUp(IEnumerable<string> problems)
        {
            return "Contours applied your result and found:\n" + string.Join("\n", problems.Select(p => "- " + p))
                + "\n\nFix these, check again, save rig.json (and model.glb and model.py if you changed the model) again, and reply with the JSON again.";
        }

        public static string AxesLine(IList<AxisInfo> axes)
        {
            // An empty axis list reads "none yet."; each axis is shown as its name with its unit
            // in brackets.
            string names = "Motor axes in the project: " + (axes.Count > 0
                ? string.Join(", ", axes.Select(a => a.Name + " (" + a.Unit + ")")) : "none yet.");
            // Only axes with a non-empty description are listed; Description must not be null,
            // since its Length is read.
            var described = axes.Where(a => a.Description.Length > 0).ToList();
            if (described.Count == 0) return names;
            // Line breaks in a description are replaced by spaces so each stays on its own bullet.
            return names + "\nThe user's descriptions of the axes (theirs: never change them):\n"
                + string.Join("\n", described.Select(a => "- " + a.Name + ": " + a.Description.Replace("\r", " ").Replace("\n", " ")));
        }

        /// <summary>What running the rig makes the model do, as Contours' check measured it. No check gives none.</summary>
        public static string RigDoes(RigCheckResult check, bool withProblems = true, string whose = "the current rig")
        {
            // A null check gives null, which ModelDescription and FollowUp skip as empty.
            if (check == null) return null;
            var lines = new List<string>();
            string does = "What " + whose + " does: ";
            if (check.Motions.Count == 0) lines.Add(does + "no axis drives any of its joints yet.");
            else
            {
                lines.Add(does + "Contours moved each axis from the low end of its range to the high end (or as far as it reaches), the other axes at 0, and measured each body (and, with the mates, each part they move) that turns (degrees, about a direction in the model's frame, from the low end to the high end) or moves (the middle of its parts, in mm):");
                lines.AddRange(MotionLines(check.Motions).Select(l => "- " + l));
                // MovedBySeveral returns null when no body appears under more than one axis.
                string several = MovedBySeveral(check.Motions);
                if (several != null) lines.Add(several);
            }
            // CheckAnswer passes withProblems false because it lists the problems itself above.
            if (withProblems && check.Problems.Count > 0)
                lines.Add("Contours' check of it: " + string.Join(" ", check.Problems));
            return string.Join("\n", lines);
        }

        /// <summary>Contours' reply to a request for its check of the model the AI saved: what is still wrong, what the rig does, and what it moves to each pose asked for.</summary>
        public static string CheckAnswer(IList<string> problems, string failure, RigCheckResult check, IList<string> poses, IList<string> notes)
        {
            var lines = new List<string>();
            if (failure != null) lines.Add("Contours couldn't use what you saved: " + failure);
            // A null problems list is treated as empty.
            problems = problems ?? new List<string>();
            // "nothing wrong" is said only when there are no problems and no failure.
            lines.Add(problems.Count == 0 && failure == null ? "Contours' check found nothing wrong." : "Contours' check found:");
            lines.AddRange(problems.Select(p => "- " + p));
            if (check != null)
            {
                lines.AddRange(new[] { "", RigDoes(check, false, "the rig you saved") });
                if (check.Asked.Count > 0)
                {
                    lines.AddRange(new[] { "", "The poses you asked about, each reached from every axis at 0 a step at a time, with how far each body (and, with the mates, each part they move) has turned and moved since every axis was at 0:" });
                    for (int i = 0; i < check.Asked.Count; i++)
                    {
                        var pose = check.Asked[i];
                        // A pose without a matching entry in poses gets a 1-based label, so the
                        // third one becomes "pose 3".
                        string of = poses != null && i < poses.Count ? poses[i] : "pose " + (i + 1);
                        string how = pose.Bodies.Count == 0 ? "no body moves" : string.Join("; ", pose.Bodies.Select(BodyText));
                        if (pose.MoreParts > 0) how += "; and " + pose.MoreParts + " more part" + (pose.MoreParts == 1 ? "" : "s") + " the mates move less";
                        // Reached is a fraction of the way to the pose; below 1 it is shown as a
                        // percentage, so 0.5 gives "50%", followed by the reason and how far the
                        // bodies got.
                        lines.Add(pose.Reached >= 1
                            ? "- At " + of + ": " + how + "."
                            : "- At " + of + ": it gets " + SceneSummary.Num(pose.Reached * 100, 0) + "% of the way. " + pose.Why + " As far as it gets: " + how + ".");
                    }
                }
            }
            if (notes != null && notes.Count > 0) lines.AddRange(new[] { "" }.Concat(notes));
            return string.Join("\n", lines);
        }

        public static IList<string> MotionLines(IEnumerable<AxisMotion> motions)
        {
            return motions.Select(m =>
            {
                // An empty unit adds nothing, so no stray space follows the numbers.
                string unit = m.Unit.Length > 0 ? " " + m.Unit : "";
                string range = SceneSummary.Num(m.Low, 3) + " to " + SceneSummary.Num(m.High, 3) + unit;
                if (!m.Limited) range += ", tried: a joint it drives has no limits";
                // An axis that neither reaches its range nor moves gets a line saying nothing was
                // measured, without any bodies.
                if (!m.Reached && !m.Moves)
                    return m.Axis + " (" + range + "): it can't move from where the rig is modelled, so nothing was measured.";
                string how = m.Bodies.Count == 0 ? "no body moves" : string.Join("; ", m.Bodies.Select(BodyText));
                if (m.MoreParts > 0) how += "; and " + m.MoreParts + " more part" + (m.MoreParts == 1 ? "" : "s") + " the mates move less";
                // An axis that moves but falls short shows both the asked range and the span it
                // reached, with the bodies measured over that span.
                if (!m.Reached)
                    return m.Axis + " (" + range + ", but it only reaches "
                        + SceneSummary.Num(m.ReachedLow, 3) + " to " + SceneSummary.Num(m.ReachedHigh, 3) + unit + ", measured over that): " + how + ".";
                return m.Axis + " (" + range + "): " + how + ".";
            }).ToList();
        }

        public static string MovedBySeveral(IEnumerable<AxisMotion> motions)
        {
            // Pairs every body with the axis that moves it, groups by body name, and keeps only
            // bodies under more than one axis; a body "arm" turned 30° by A and moved 12 mm by B
            // gives "arm (A 30°, B 12 mm)".
            var by = (from m in motions from b in m.Bodies group new { m.Axis, Body = b } by b.Body into g where g.Count() > 1 select g.Key
                + " (" + string.Join(", ", g.Select(x => x.Axis + " " + Amount(x.Body))) + ")").ToList();
            return by.Count > 0 ? "Moved by more than one axis: " + string.Join("; ", by) + "." : null;
        }

        private static string Amount(BodyMotion b)
        {
            // Shows a single figure: the turn when it is at least 0.1°, otherwise the distance
            // moved.
            return b.TurnDegrees >= 0.1 ? SceneSummary.Num(b.TurnDegrees, 1) + "°" : SceneSummary.Num(b.MoveMm, 1) + " mm";
        }

        private static string BodyText(BodyMotion b)
        {
            var parts = new List<string>();
            // Turns and moves under 0.1 are left out; a body that both turns and moves says "its
            // middle moves" for the second part.
            if (b.TurnDegrees >= 0.1) parts.Add("turns " + SceneSummary.Num(b.TurnDegrees, 1)
                + "° about (" + SceneSummary.Num(b.About.X, 2) + ", " + SceneSummary.Num(b.About.Y, 2) + ", " + SceneSummary.Num(b.About.Z, 2) + ")");
            if (b.MoveMm >= 0.1) parts.Add((parts.Count > 0 ? "its middle moves " : "moves ") + SceneSummary.Num(b.MoveMm, 1) + " mm");
            return b.Body + " " + string.Join(" and ", parts);
        }

        /// <summary>Everything about the model a prompt can say: the scene, the parts ids, the axes, the rig, what it does.</summary>
        public static List<string> ModelDescription(SceneSummary scene, IList<AxisInfo> axes, JsonObject rig,
            ModelMates mates, string rigDoes, string noModel, IList<string> notes)
        {
            // Sections come in a fixed order: model line or noModel, notes, models, axes, rig,
            // what the rig does, mates, part table, names.
            bool hasModel = scene.Parts.Count > 0;
            var lines = new List<string> { hasModel ? scene.ModelLine() : noModel };
            if (notes != null) lines.AddRange(notes);
            string models = scene.ModelsText();
            if (models != null) lines.AddRange(new[] { "", models });
            lines.AddRange(new[] { "", AxesLine(axes), "", "Current rig: " + RigText(rig) });
            if (!string.IsNullOrEmpty(rigDoes)) lines.AddRange(new[] { "", rigDoes });
            // Mates are written using scene.IdOf, so their text refers to parts by the ids the
            // part table shows.
            if (mates != null) lines.AddRange(new[] { "", mates.Text(scene.IdOf) });
            if (hasModel) lines.AddRange(new[] { "", "Parts:", "", scene.PartTable() });
            string names = hasModel ? scene.NamesText() : null;   // no in-scene names without a model
            if (names != null) lines.AddRange(new[] { "", names });
            return lines;
        }

        /// <summary>The rig.json section of the prompt, the way its format is written.</summary>
        public static string RigFormat()
        {
            // Cuts the prompt from its "## rig.json" heading up to the next line starting "## ",
            // or to the end when none follows, and trims trailing whitespace.
            string p = System;
            int start = p.IndexOf("## rig.json", StringComparison.Ordinal);
            int end = start < 0 ? -1 : p.IndexOf("\n## ", start + 1, StringComparison.Ordinal);
            // A prompt with no rig.json section is treated as an error rather than returning empty
            // text.
            if (start < 0) throw new InvalidOperationException("The model builder's prompt has no rig.json section.");
            return (end > start ? p.Substring(start, end - start) : p.Substring(start)).TrimEnd();
        }

        private static string RigText(JsonObject rig)
        {
            // A null rig, or one without bodies and mateDrives, reads as "none"; otherwise the rig
            // is printed as fenced JSON through RigSpec.Pretty.
            var bodies = rig?["bodies"] as JsonArray;
            var mates = rig?["mateDrives"] as JsonArray;
            if ((bodies != null && bodies.Count > 0) || (mates != null && mates.Count > 0))
                return "\n```json\n" + RigSpec.Pretty(rig) + "\n```";
            return "none (no bodies yet).";
        }

        internal static string OneLine(string text)
        {
            // Null becomes empty; the text is split on CR and LF, each piece trimmed and joined
            // with single spaces, so "a\r\n  b " becomes "a b".
            return string.Join(" ", (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
        }
    }
}
