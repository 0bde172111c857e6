using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Media.Media3D;
using log4net;
using CyreNia.Model;

namespace CyreNia.Generate.ModelBuilder
{

    /// <summary>
    /// Prepares a <see cref="RigOutcome"/>: reads the model's model.glb, checks the rig it wrote, and reports what its rig would do.
    /// </summary>
    internal static class RigAssessment
    {
        /// <summary>
        /// Reads the model's files and checks the rig.
        ///
        /// Three cases, and they must not be confused:
        /// nothing saved at all (a turn that saved no parts must not be reported as
        /// a model), the model saved wearing the model's keys (a change, unless any of them isn't
        /// there), and a model saved not wearing them (a new model with its own part keys).
        /// </summary>
        public static RigOutcome Assess(RigOutcome outcome, byte[] rigBytes, byte[] modelBytes, byte[] scriptBytes, SceneSummary scene, ModelMates mates, Func<ModelRig, ModelScene, double, PreparedRig> prepare, ModelContext context, ModelRig rigBefore, IList<AxisInfo> axes, CancellationToken token, IList<IDictionary<string, double>> asked = null, double? newModelMm = null, ModelUp? newModelUp = null)
        {
            // Only both files missing counts as saving nothing. A rig.json alone is checked
            // against the model now in Contours, and a model.glb alone gets a default rig further
            // down.
            if (rigBytes == null && modelBytes == null)
            {
                outcome.Problems.Add("you saved no rig.json or model.glb in $OUTPUT_DIR this turn");
                outcome.Failure = "The model didn't save a rig or a model. Try again, or describe it another way.";
                return outcome;
            }

            // The model's parts now: if its model.glb is about to replace them, they're not in it.
            var knownKeys = context.HasModel ? context.Scene.Parts.Select(p => p.Key).Where(k => !RigModel.IsAddedKey(k)).ToList() : context.Scene == null ? scene.Keys.ToList() : new List<string>();
            // The size the rig's limits are measured against - the drawn size, since that's what a mover swings.
            var size = context.HasModel ? SizeOf(context.Scene, context.MmPerUnit) : scene.Size;
            // Assigned only after the rig is applied, once the rig's own new axes are known.
            List<AxisInfo> axes_out;
            List<IDictionary<Guid, double>> poses;

            RigCheckResult check;
            if (modelBytes != null)
            {
                ModelScene parsed = null;
                try
                { using (var stream = new MemoryStream(modelBytes)) parsed = GlbReader.Read(stream); }
                catch (Exception ex)
                { outcome.Problems.Add("model.glb can't be read: " + ex.Message); }

                // A model.glb with no parts is not kept as the outcome's Model. With no rig.json
                // it gets past the check below and ends at the Applied test with a problem but no
                // Failure.
                if (parsed != null && parsed.Parts.Count == 0)
                {
                    outcome.Problems.Add("model.glb has no parts");
                }
                else if (parsed != null)
                {
                    var save = new HashSet<string>(parsed.Parts.Select(p => p.Key));
                    // Any one known key in the save makes this a change. With known keys {a, b,
                    // c}, a save of {a, x} is a change that lost b and c, while a save of {x, y}
                    // is a new model.
                    outcome.IsNewModel = knownKeys.Count == 0 || !knownKeys.Any(save.Contains);
                    if (!outcome.IsNewModel)
                    {
                        var lost = knownKeys.Where(k => !save.Contains(k)).ToList();
                        // Names at most five lost parts, then ", ...". Each one shows its id as
                        // well when the scene knows one.
                        if (lost.Count > 0)
                            outcome.Problems.Add(string.Format(CultureInfo.InvariantCulture, "model.glb has lost {0} of the model's parts (Contours knows parts by their keys): {1}{2}. Keep every part; change only colours, and add parts",
                                lost.Count, string.Join(", ", lost.Take(5).Select(k => scene.IdOf.TryGetValue(k, out var id) ? id.ToString() + " " + k : k)), lost.Count > 5 ? ", ..." : ""));
                    }
                    outcome.Model = parsed;
                    outcome.ModelBytes = modelBytes;
                    outcome.ScriptBytes = scriptBytes;
                    // A new model takes its scale from the caller, or 1 mm per unit when none was
                    // given. A change keeps the scale of the model now in Contours.
                    outcome.ModelMm = outcome.IsNewModel ? (newModelMm ?? 1d) : context.MmPerUnit;
                    outcome.ModelUp = outcome.IsNewModel ? (newModelUp ?? ModelUp.Z) : context.Up;
                    // The limits are now measured against the saved geometry, not the model now in
                    // Contours.
                    size = SizeOf(parsed, outcome.ModelMm);
                    // The saved keys replace the old list, so the rig is checked against what was
                    // actually saved. For a change, the added-key parts of the current scene are
                    // put back, since the save didn't drop those.
                    knownKeys = parsed.Parts.Select(p => p.Key).ToList();
                    if (!outcome.IsNewModel && context.HasModel)
                        knownKeys.AddRange(context.Scene.Parts.Select(p => p.Key).Where(RigModel.IsAddedKey));
                    Log.Info(string.Format("Model AI: model.glb, {0} bytes: {1} parts, {2}{3}",
                        modelBytes.Length, parsed.Parts.Count, outcome.IsNewModel ? "a new model" : "a change keeping " + (context.HasModel ? context.Scene.Parts.Count : 0) + " parts", scriptBytes == null ? ", no model.py" : ""));
                }
                // Only an unreadable model.glb with no rig.json ends the turn here. With a
                // rig.json, the rig is still checked against the model now in Contours.
                if (parsed == null && rigBytes == null)
                {
                    outcome.Failure = "The model's model.glb couldn't be read. Try again.";
                    return outcome;
                }
            }

            if (rigBytes != null)
            {
                outcome.RigJson = GeneratedShowCheck.Text(rigBytes);
                JsonNode rigNode;
                try { rigNode = JsonNode.Parse(outcome.RigJson); }
                catch (JsonException ex)
                {
                    outcome.Problems.Add("rig.json isn't JSON: " + ex.Message);
                    // This is fatal only when no model was kept. Otherwise the outcome returns
                    // with the model and a problem, but with no Applied.
                    if (outcome.Model == null) outcome.Failure = "The model's rig couldn't be read. Try again.";
                    return outcome;
                }
                var check_keys = new HashSet<string>(knownKeys);
                // With no model saved, the rig may still name the current scene's added-key parts.
                // After a saved change, they are already in knownKeys.
                if (outcome.Model == null && context.HasModel) check_keys.UnionWith(context.Scene.Parts.Select(p => p.Key).Where(RigModel.IsAddedKey));
                // Which drive key each mate's own name belongs to - how the rig says a mate's limits.
                // A new model has no mates, and none carries over, so there's nothing to match here.
                Dictionary<string, string> mateKeyOf = null;
                // Keys go in first and names only fill gaps, all case-insensitively, so a drive's
                // key always wins. If drive A is named "lift" and drive B's key is "lift", then
                // "lift" maps to B.
                if (mates != null && mates.InUse && !outcome.IsNewModel)
                {
                    mateKeyOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var d in mates.Drives) mateKeyOf[d.Key] = d.Key;
                    foreach (var d in mates.Drives.Where(x => !mateKeyOf.ContainsKey(x.Name)))
                        mateKeyOf[d.Name] = d.Key;
                }
                // A new model is passed no earlier rig, so none of the old rig's bodies or joints
                // carry over.
                outcome.Applied = RigSpec.Apply(rigNode, scene.KeyOf, check_keys, axes, outcome.IsNewModel ? null : rigBefore, mateKeyOf);
                outcome.Problems.AddRange(outcome.Applied.Problems);
            }
            // A model with no rig: a change keeps a copy of the working rig, a new model gets an empty one.
            else if (outcome.Model != null)
            {
                // The copy means the working rig isn't shared with this outcome's rig.
                var fresh_rig = outcome.IsNewModel ? new ModelRig() : RigSpec.Copy(rigBefore);
                outcome.Applied = new RigSpecResult(fresh_rig, new List<string>(), new List<AxisInfo>());
            }
            // Applied is null only when there was no rig.json and no model was kept.
            if (outcome.Applied == null) return outcome;

            // A part can't be in a body and driven by a mate at the same time.
            if (mates != null && !outcome.IsNewModel)
            foreach (var body in outcome.Applied.Rig.Bodies)
                foreach (var part in body.Parts)
                    if (mates.MoverOf(part) is MateDriveSummary driver)
                        outcome.Problems.Add("body '" + body.Name + "': part " + (scene.IdOf.TryGetValue(part, out var id) ? id.ToString(CultureInfo.InvariantCulture) : part) + " is moved by the mate drive '" + driver.Name + "', so it can't be in a body");

            // Cancellation is checked before the poses are built and the solver runs.
            token.ThrowIfCancellationRequested();
            // The geometry and size the check works against: the model just saved if there was one, else the one now in Contours.
            var check_model = outcome.Model ?? (context.HasModel ? context.Scene : null);
            // The scale goes with the geometry chosen just above, so the saved model's scale is
            // never applied to the current one.
            var check_mm = outcome.Model != null ? outcome.ModelMm : context.MmPerUnit;
            // The axes the check moves - this model's, plus the ones the rig it saved just asked for.
            axes_out = axes.Concat(outcome.Applied.NewAxes).ToList();
            // The poses asked for, one per row.
            // Values come in by axis name and go out by the Guid the check works in.
            poses = null;
            if (asked != null && asked.Count > 0)
            {
                poses = new List<IDictionary<Guid, double>>();
                foreach (var doc in asked)
                {
                    var row = new Dictionary<Guid, double>();
                    var labelled = new List<string>();
                    foreach (var kv in doc)
                    {
                        // The model's axes come before the rig's new ones, so an existing axis
                        // wins a name clash.
                        var axis = axes_out.FirstOrDefault(a => string.Equals(a.Name, kv.Key, StringComparison.OrdinalIgnoreCase));
                        if (axis == null) { outcome.PoseNotes.Add("There is no axis called " + kv.Key + ", so it was left out of the pose."); continue; }
                        row[axis.Id] = kv.Value;
                        labelled.Add(axis.Name + " " + SceneSummary.Num(kv.Value, 3) + (axis.Unit.Length > 0 ? " " + axis.Unit : ""));
                    }
                    // A row that matched no axis is dropped, along with its label, so PoseLabels
                    // stays one-to-one with poses.
                    if (row.Count == 0) continue;
                    poses.Add(row);
                    outcome.PoseLabels.Add(string.Join(", ", labelled));
                }
            }
            // check_model can be null when nothing was saved and Contours has no model. prepare
            // receives it as it is.
            check = RigCheck.Run(outcome.Applied.Rig, axes_out, size, r => prepare(r, check_model, check_mm), token, poses);

            outcome.Check = check;
            outcome.Problems.AddRange(check.Problems);
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Model AI: checked the rig: {0} bodies, {1} joints, {2} poses in {3:0} ms, {4} problem(s)",
                outcome.Applied.Rig.Bodies.Count, outcome.Applied.Rig.Joints.Count, check.Poses, check.Elapsed.TotalMilliseconds, outcome.Problems.Count));
            if (check.Motions.Count > 0)
                Log.Info("Model AI: what the rig it saved does: " + string.Join(" | ", ModelBuilderPrompt.MotionLines(check.Motions)));
            return outcome;
        }

        /// <summary>Drawn size of a model in its saved units - what a rig's limits are measured against.</summary>
        public static double SizeOf(ModelScene model, double mmPerUnit)
        {
            var b = model.Bounds;
            // Empty bounds give 0. Otherwise the longest side is scaled: 40 × 10 × 5 units at 2.5
            // mm per unit gives 100.
            return b.IsEmpty ? 0 : Math.Max(b.SizeX, Math.Max(b.SizeY, b.SizeZ)) * mmPerUnit;
        }

        static readonly ILog Log = LogManager.GetLogger(typeof(RigAssessment));
    }

}
