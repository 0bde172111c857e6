/*
 * Turns drive values into a posed scene and keeps the mates file's reading in step with the rig.
 * Pose asks the solver for a pose and records its timing. It then builds a motion map for each
 * mesh and hands the chart that map, the cable shapes and the selected joint's axis. SetMates and
 * MatesModeChanged reset the posing state inside a batch, make sure each limit mate has a drive,
 * match file parts to scene meshes and call Rebuild. Rebuild builds the constraints and prepares a
 * solver, on a worker task when RunInBackground is set, dropping stale results by a generation
 * counter. CheckMates looks for mate problems only when a stamp of its inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using log4net;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>
    /// A 3D model and a rig of bodies and joints made off it, posed by the
    /// plot's signals and the mates file read alongside the model.
    /// </summary>
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// Solves first and reports what couldn't be reached. It then refreshes the drive cards,
        /// jog and selected mate, and draws only when both a chart and a scene exist. Without a
        /// solver or a built rig nothing changes, so the view keeps its last pose.
        /// </summary>
        private void Pose(Dictionary<string, double> values)
        {
            if (solver == null || built == null) return;
            solveWatch.Restart();
            var result = solver.Pose(values);
            if (result.Pending) poseDirty = true;   // superseded mid-solve: catch up after
            solveWatch.Stop();
            NoteSolve(solveWatch.Elapsed.TotalMilliseconds);
            // DriveName runs before Distinct, so two keys that read the same name appear once in
            // the text.
            var unreached = result.Unreached.Count > 0
                ? "can't reach " + string.Join(", ", result.Unreached.Select(DriveName).Distinct())
                : string.Empty;
            // A limit hit is explained in preference to a locked linkage, and neither is added
            // unless something is unreached. Grouping by key keeps the first hit for each drive,
            // so drive A stuck at its top reads "can't reach A: A at its upper limit (...)".
            if (unreached.Length > 0 && result.AtLimit.Count > 0)
                unreached += ": "
                             + string.Join(", ", result.AtLimit
                                 .GroupBy(h => h.Key).Select(g => g.First()).Select(h =>
                                     DriveName(h.Key) + " at its " + (h.AtMaximum ? "upper" : "lower")
                                     + " limit (" + RigCheck.LimitText(h) + ")"));
            else if (unreached.Length > 0 && result.Locked)
                unreached += ": the linkage locks";
            // The last text is kept, so a problem that persists over many solves is logged once. A
            // change back to empty clears it without a log line.
            if (unreached != poseProblem)
            {
                poseProblem = unreached;
                // Logged once, only when it changes.
                if (unreached.Length > 0)
                    Log.Info("Model: " + unreached + " (the parts keep their last pose)");
            }
            // These refresh even with no chart, so the readouts follow every solve in either pane.
            foreach (var card in DriveCards()) card.RaiseNow();
            AxisJog.RaiseNow();
            if (selectedNode is MateNode mateNode) mateNode.RaiseNow();
            if (chart == null || scene == null) return;
            // InWindow picks which timing burst collects this pose's figures.
            TimingBurst burst = InWindow ? TimingBurst.ModelWindow : TimingBurst.ModelPane;
            burst.Beat();
            // NaN marks a timing that wasn't taken for this pose, and that timing is left out of
            // the burst.
            if (!double.IsNaN(afterCursorMs)) burst.Add("after the cursor's move", afterCursorMs);
            if (!double.IsNaN(queuedMs)) burst.Add("queued", queuedMs);
            burst.Add("solve", solveWatch.Elapsed.TotalMilliseconds);
            drawWatch.Restart();
            // Keyed by mesh name, with every mesh of a unit sharing the unit's matrix. Units that
            // didn't move are left out, so the map holds only moved meshes.
            var motion = new Dictionary<string, Matrix3D>();
            for (int u = 0; u < built.Meshes.Count; u++)
            {
                var moved = solver.MotionOf(u);
                if (moved.IsIdentity) continue;
                foreach (string mesh in built.Meshes[u]) motion[mesh] = moved;
            }
            // posedParts keeps the map without the drag, and WithDrag is applied only to what the
            // chart receives.
            posedParts = motion;
            chart.Pose(WithDrag(motion));
            // Cables are redrawn after the pose because their anchors ride on the bodies that just
            // moved.
            chart.SetCables(CableShapes());
            ShowJointAxis();
            burst.Add("draw", drawWatch.Elapsed.TotalMilliseconds);
        }

        /// <summary>The cables, every anchor carried by its body's current pose.</summary>
        internal IList<ModelSceneChart.CableShape> CableShapes()
        {
            var shapes = new List<ModelSceneChart.CableShape>();
            if (rig == null) return shapes;
            foreach (var cable in rig.Cables)
                shapes.Add(new ModelSceneChart.CableShape(CablePoints(cable, MotionOfBody),
                    cable.Radius, cable.Colour));
            return shapes;
        }

        /// <summary>A cable's anchors where each body's current motion puts them, in the
        /// order the anchors are wound.</summary>
        internal static IList<Point3D> CablePoints(RigCable cable, Func<Guid, Matrix3D> motionOf) =>
            cable.Anchors.Select(a => motionOf(a.Body).Transform(new Point3D(a.X, a.Y, a.Z))).ToList();

        /// <summary>
        /// Maps a body id to its solver unit through built.BodyUnits. Guid.Empty, no build, no
        /// solver or a body the build doesn't hold all give identity, so such an anchor stays at
        /// its own coordinates.
        /// </summary>
        private Matrix3D MotionOfBody(Guid body)
        {
            if (body == Guid.Empty || built == null || solver == null
                || !built.BodyUnits.TryGetValue(body, out int unit))
                return Matrix3D.Identity;
            return solver.MotionOf(unit);
        }

        /// <summary>Draw the selected joint's axis, slide or arc at its current pose.</summary>
        private void ShowJointAxis()
        {
            RigJoint joint = JointOf(selectedNode);
            // The axis is drawn only in the window and only with a joint selected; otherwise any
            // shown axis is hidden.
            if (!InWindow || joint == null) { chart.HideJointAxis(); return; }
            // JointOf gave a joint, so the selection is taken as a JointNode. Its body sets the
            // line's length and span.
            RigBody fixedBody = ((JointNode)selectedNode).Body;
            // The origin and axis ride on the parent's motion, except for a sided joint whose
            // second end is on the parent, where the child's motion carries them.
            Matrix3D parentMotion = MotionOfBody(joint.HasSide && joint.SecondOnParent
                ? joint.ChildBody : joint.ParentBody);
            Point3D origin = new Point3D(joint.OriginX, joint.OriginY, joint.OriginZ);
            Point3D worldOrigin = parentMotion.Transform(origin);
            Vector3D worldAxis = parentMotion.Transform(new Vector3D(
                joint.DirectionX, joint.DirectionY, joint.DirectionZ));
            // Kept in the joint's own coordinates here; only the Universal case carries it, by the
            // child's motion.
            Vector3D worldSecond = new Vector3D(joint.SecondX, joint.SecondY, joint.SecondZ);
            double length = AxisLength(fixedBody);
            AxisSpan span = SpanOf(fixedBody, worldOrigin, worldAxis);
            // The body carrying the second end: the parent when SecondOnParent, else the child.
            // For a sided joint this is the reverse of the choice above.
            Matrix3D slotMotion = MotionOfBody(
                joint.SecondOnParent ? joint.ParentBody : joint.ChildBody);
            switch (joint.Type)
            {
                case RigJointType.Fixed:
                    // Nothing between the parts to draw.
                    chart.HideJointAxis();
                    chart.HideSlide();
                    break;
                case RigJointType.Planar:
                    // The plane is what moves, so the plane is drawn.
                    chart.HideJointAxis();
                    chart.ShowSlide(worldOrigin, worldAxis, true, length);
                    break;
                case RigJointType.Universal:
                    // A turn about the axis, and a slide along the second direction at the
                    // child body's motion.
                    Matrix3D childMotion = MotionOfBody(joint.ChildBody);
                    chart.ShowJointAxis(worldOrigin, worldAxis, RigJointKind.Rotate, span);
                    chart.ShowSlide(childMotion.Transform(origin),
                        childMotion.Transform(worldSecond), false, length);
                    break;
                // Both show only the turn about the axis, and any slide drawn for an earlier
                // selection is hidden.
                case RigJointType.Cylindrical:
                case RigJointType.Screw:
                    chart.ShowJointAxis(worldOrigin, worldAxis, RigJointKind.Rotate, span);
                    chart.HideSlide();
                    break;
                case RigJointType.ArcSlot:
                    // The axis, and the arc's centre, axis and radius at the slot's motion,
                    // drawn between the joint's limits.
                    chart.ShowJointAxis(worldOrigin, worldAxis, RigJointKind.Rotate, span);
                    var arcCentre = new Point3D(joint.CentreX, joint.CentreY, joint.CentreZ);
                    // A side with no limit falls back to FoldSlack, so an unlimited arc runs from
                    // -FoldSlack to +FoldSlack.
                    double arcMin = joint.Minimum.HasValue ? joint.Minimum.Value : -FoldSlack;
                    double arcMax = joint.Maximum.HasValue ? joint.Maximum.Value : FoldSlack;
                    // The radius is the vector from centre to origin in the joint's frame. It is
                    // carried by the slot's motion like the centre and axis, so the arc turns with
                    // that body.
                    chart.ShowArc(slotMotion.Transform(arcCentre),
                        slotMotion.Transform(new Vector3D(
                            joint.DirectionX, joint.DirectionY, joint.DirectionZ)),
                        slotMotion.Transform(origin - arcCentre), arcMin, arcMax);
                    break;
                default:
                    // The joint's own axis; a slot or a ball on a plane also shows where
                    // the second end sits.
                    chart.ShowJointAxis(worldOrigin, worldAxis, joint.Kind, span);
                    // The break inside the if ends this case early for joints with neither a slot
                    // nor a ball on a plane.
                    if (!joint.HasSlot && !joint.IsBallOnPlane) { chart.HideSlide(); break; }
                    chart.ShowSlide(slotMotion.Transform(origin),
                        slotMotion.Transform(new Vector3D(
                            joint.SecondX, joint.SecondY, joint.SecondZ)),
                        joint.IsBallOnPlane, length);
                    break;
            }
        }

        /// <summary>How far an axis line reaches over a body: the corners of its parts'
        /// bounds, carried by the body's motion, in millimetres.</summary>
        private AxisSpan SpanOf(RigBody body, Point3D origin, Vector3D direction)
        {
            // Corners and reach are gathered over every part of the body. With no scene or no body
            // both stay empty and zero for AxisSpan.Of.
            var corners = new List<Point3D>();
            double reach = 0;
            if (scene != null && body != null)
            {
                Matrix3D motion = MotionOfBody(body.Id);
                // Mm scales the part bounds so corners and reach come out in millimetres.
                double mm = Mm;
                foreach (var part in scene.Parts.Where(p => body.Parts.Contains(p.Key)))
                {
                    Rect3D bounds = part.Bounds;
                    // A part with empty bounds adds neither reach nor corners.
                    if (bounds.IsEmpty) continue;
                    // reach ends as the largest edge of any single part, not of the body as a
                    // whole.
                    reach = Math.Max(reach, Math.Max(bounds.SizeX,
                        Math.Max(bounds.SizeY, bounds.SizeZ)) * mm);
                    // The three low bits of i pick the low or high side on each axis. i = 0 gives
                    // (X, Y, Z), and i = 5 (bits 1 and 4) gives (X + SizeX, Y, Z + SizeZ).
                    for (int i = 0; i < 8; i++)
                        corners.Add(motion.Transform(new Point3D(
                            (bounds.X + ((i & 1) != 0 ? bounds.SizeX : 0)) * mm,
                            (bounds.Y + ((i & 2) != 0 ? bounds.SizeY : 0)) * mm,
                            (bounds.Z + ((i & 4) != 0 ? bounds.SizeZ : 0)) * mm)));
                }
            }
            return AxisSpan.Of(origin, direction, corners, reach, ModelSizeMm);
        }

        /// <summary>The axis line's length: the body's own size, kept within a share of
        /// the model's.</summary>
        private double AxisLength(RigBody body)
        {
            double modelSize = ModelSizeMm;
            var bounds = Rect3D.Empty;
            // The union grows a local Rect3D over every part of the body, starting from Empty.
            if (scene != null)
                foreach (var part in scene.Parts.Where(p => body.Parts.Contains(p.Key)))
                    bounds.Union(part.Bounds);
            // A body with no bounds at all gets 40% of the model's size.
            if (bounds.IsEmpty) return 0.4 * modelSize;
            double span = Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)) * Mm;
            // 1.6 times the body's largest edge, clamped between 25% and 80% of the model. For a
            // 500 mm model, a 100 mm body gives 160 mm, a 20 mm body is raised to 125 mm, and a
            // 300 mm body is capped at 400 mm.
            return Math.Min(0.8 * modelSize, Math.Max(0.25 * modelSize, 1.6 * span));
        }

        /// <summary>Whether a mates file is read alongside the model.</summary>
        public bool HasMates => matesSet != null;

        /// <summary>Whether the file has a say on the build: read, and not switched off.</summary>
        public bool UsesMates => matesSet != null && rig != null && rig.UseMates;

        /// <summary>Whether the file's mates are used for the build, or the rig alone.</summary>
        public bool UseMates
        {
            get { return rig != null && rig.UseMates; }
            set
            {
                // With no rig, or with the value unchanged, nothing is written.
                if (rig == null || rig.UseMates == value) return;
                rig.UseMates = value;
            }
        }

        /// <summary>Whether the Mates panel is worth showing - there's a reading, or why
        /// there couldn't be.</summary>
        public bool ShowsMates => matesSet != null || !string.IsNullOrEmpty(matesStatus);

        public string MatesHelp =>
            "The mates file beside the model, written by the ExportStepForContours or "
            + "ExportGlbForContours SolidWorks macro. Its limit mates are drives, and the "
            + "bodies and joints built here work with them. Off: the bodies and joints "
            + "alone.\n\n"
            + "Geometry only, no physics: each pose starts from the last, so a linkage "
            + "stays the way it is assembled.";

        /// <summary>
        /// The file's name alone, without its folder.
        /// </summary>
        public string MatesFileName => matesFile == null ? string.Empty : Path.GetFileName(matesFile);

        /// <summary>
        /// "(no date)" stands in when the export time is missing, and the version clause appears
        /// only when one is recorded.
        /// </summary>
        public string MatesText => matesSet == null ? string.Empty
            : "Exported " + (matesSet.Exported ?? "(no date)")
              + (string.IsNullOrEmpty(matesSet.SolidWorks) ? string.Empty
                 : " from SolidWorks " + matesSet.SolidWorks);

        /// <summary>Why no mates file was used, as set by <see cref="SetMates"/>.</summary>
        public string MatesStatus => matesStatus ?? string.Empty;

        public bool HasMatesStatus => !string.IsNullOrEmpty(matesStatus);

        /// <summary>The file's mates, by how they entered the build - including the
        /// user's overrides.</summary>
        public string MatesCountText
        {
            get
            {
                if (matesSet == null) return string.Empty;
                // off counts mates an override switches off. changed counts mates with any other
                // applied override.
                int off = 0, changed = 0;
                foreach (var mate in matesSet.Mates)
                {
                    var edit = AppliedOverride(mate.Key);
                    if (edit == null) continue;
                    if (edit.Off) off++; else changed++;
                }
                // Changed mates still count as used. For 10 mates with 2 off and 1 changed, and 3
                // left out, the text reads "8 used · 1 changed · 2 off · 3 left out".
                string text = (matesSet.Mates.Count - off).ToString() + " used";
                if (changed > 0) text += " · " + changed.ToString() + " changed";
                if (off > 0) text += " · " + off.ToString() + " off";
                return text + " · " + matesSet.LeftOut.Count.ToString() + " left out";
            }
        }

        public string MateTypesText
        {
            get
            {
                if (matesSet == null) return string.Empty;
                // Counts per type name, most common first, with names lower-cased. Three mates of
                // one type and one of another read as "3 first-type, 1 second-type".
                return string.Join(", ",
                    matesSet.Mates.GroupBy(m => m.TypeName)
                        .OrderByDescending(g => g.Count())
                        .Select(g => g.Count().ToString() + " " + g.Key.ToLowerInvariant()));
            }
        }

        public string RigidText => RigidTextOf(matesSet);
        public bool HasRigidText => RigidText.Length > 0;

        /// <summary>What a set holds rigid, in words: each subassembly's own part count
        /// (largest first), and the lock mates that hold parts together as one.
        /// Empty for a set with neither.</summary>
        internal static string RigidTextOf(MateSet set)
        {
            if (set == null) return string.Empty;
            var sentences = new List<string>();
            // Subassemblies with no parts are dropped, and the rest are sorted largest first.
            var rigidOnes = set.Rigid.Where(r => r.Parts > 0)
                .OrderByDescending(r => r.Parts).ToList();
            if (rigidOnes.Count > 0)
            {
                var culture = CultureInfo.CurrentCulture;
                // Only the first entry gets "part" or "parts" after its count, and fixed ones add
                // ", fixed". For A with 12 parts, fixed, and B with 3, the list reads "A (12
                // parts, fixed), B (3)".
                IEnumerable<string> described = rigidOnes.Select((r, i) =>
                    string.Format(culture, "{0} ({1:N0}{2}{3})",
                        r.Name, r.Parts, i == 0 ? (r.Parts == 1 ? " part" : " parts") : string.Empty,
                        r.Fixed ? ", fixed" : string.Empty));
                // Summed over the listed subassemblies only. A total of zero leaves out the
                // closing sentence.
                int internalMates = rigidOnes.Sum(r => r.MatesInside);
                sentences.Add((rigidOnes.Count == 1
                        ? "Rigid in SolidWorks, solved as one piece: "
                        : "Rigid in SolidWorks, each solved as one piece: ")
                    + string.Join(", ", described) + "."
                    + (internalMates > 0 ? string.Format(culture,
                        " {0} {1:N0} {2} SolidWorks' own.",
                        rigidOnes.Count == 1 ? "Its" : "Their", internalMates,
                        internalMates == 1 ? "mate is" : "mates are") : string.Empty));
            }
            // Welds make a sentence of their own, with a separate wording for exactly one.
            if (set.Welds.Count > 0)
                sentences.Add(set.Welds.Count == 1
                    ? "1 lock mate holds two parts together as one."
                    : set.Welds.Count.ToString() + " lock mates hold parts together as one.");
            // Sentences are joined by a space, so a set with neither rigid parts nor welds gives
            // the empty string.
            return string.Join(" ", sentences);
        }

        /// <summary>
        /// The posing's own working: the drives, how many groups the solver works in and
        /// their sizes, and how many parts are held.
        /// </summary>
        public string GroupsText
        {
            get
            {
                if (solver == null) return string.Empty;
                int groups = solver.GroupCount;
                // Part counts of each solver group, as text in the user's culture, in group order.
                var sizes = Enumerable.Range(0, groups)
                    .Select(g => solver.GroupParts(g).Count.ToString(CultureInfo.CurrentCulture))
                    .ToList();
                // Counts every part of the solver's set that the solver reports as held.
                int held = Enumerable.Range(0, solver.Set.Parts.Count)
                    .Count(p => solver.IsHeld(p));
                string freedom = solver.Drives.Count.ToString()
                                 + (solver.Drives.Count == 1 ? " drive" : " drives");
                // With no groups the text stops after the drive count.
                if (groups == 0) return freedom + "; nothing moves.";
                // The last size is joined with "and". Sizes 4, 2 and 5 give "2 drives, solved in 3
                // groups of 4, 2 and 5 parts; 6 parts held." for two drives and six held parts.
                string divided = groups == 1
                    ? "1 group of " + sizes[0]
                    : groups.ToString() + " groups of " + string.Join(", ", sizes.Take(groups - 1))
                      + " and " + sizes[groups - 1];
                return freedom + ", solved in " + divided + " parts; " + held.ToString() + " parts held.";
            }
        }

        /// <summary>The posing itself; null while there's no rig or file to pose.</summary>
        internal MateSolver Solver => solver;

        /// <summary>The built rig as the solver has it.</summary>
        internal RigConstraints Constraints => built;

        /// <summary>What the file holds that didn't count as a mate, and why.</summary>
        public IList<LeftOutMate> LeftOutMates => matesSet == null
            ? (IList<LeftOutMate>)new List<LeftOutMate>()
            : matesSet.LeftOut;

        /// <summary>
        /// With no file, LeftOutMates hands back a fresh empty list, so this reads false.
        /// </summary>
        public bool HasLeftOutMates => LeftOutMates.Count > 0;

        public string SolveText => solveText ?? "Not solved yet.";

        public string TreeHelpText =>
            (UsesMates ? "The assembly's mates move the parts: link each mate drive to an "
                         + "axis. Tick parts on the ground for a body of your own, with its "
                         + "joint.\n\n" : string.Empty)
            + "Rig: the bodies, each with its joints (its own first), and the bodies "
            + "hanging from it; then the mates' drives and the ground. Parts: every part, "
            + "its body and its eye.\n\n"
            + "Tick parts in Parts, or click them in the view, then New body (under the "
            + "chosen body) or Add to. In the view a click chooses a part's body or drive, "
            + "or ticks it; drag to turn, the wheel zooms towards the pointer.";

        /// <summary>Read a mates file. Null and a reason to show when it won't read.</summary>
        private static MateSet LoadMates(string path, out string error)
        {
            try
            {
                // When TryRead returns null, its own error text goes out unchanged.
                var document = MatesFile.TryRead(path, out error);
                if (document == null) return null;
                var set = MateSet.From(document);
                // Logged in invariant culture, so the counts read the same on any machine.
                Log.Info(string.Format(CultureInfo.InvariantCulture,
                    "Model mates: {0}: {1} parts, {2} mates used, {3} left out",
                    path, set.Parts.Count, set.Mates.Count, set.LeftOut.Count));
                foreach (var rigid in set.Rigid)
                    Log.Info(string.Format(CultureInfo.InvariantCulture,
                        "Model mates: {0} is rigid in SolidWorks: its {1} parts are solved as one{2}, {3} mates inside it not",
                        rigid.Name, rigid.Parts, rigid.Fixed ? " (fixed)" : "", rigid.MatesInside));
                foreach (var weld in set.Welds)
                    Log.Info("Model mates: " + weld.Key + " (" + weld.Feature
                             + ") holds its two sides together as one");
                foreach (var left in set.LeftOut)
                    Log.Info("Model mates: left out " + left.Key + ": " + left.Reason);
                return set;
            }
            catch (Exception ex)
            {
                // Any exception while reading or converting becomes an error text and a null set,
                // with the exception logged as a warning.
                error = "The mates file couldn't be used: " + ex.Message;
                Log.Warn("Model mates: " + path, ex);
                return null;
            }
        }

        internal void SetMates(MateSet set, string file, string error)
        {
            // When nothing was set and nothing is being set, there is nothing to reset, so no
            // rebuild is started.
            if (matesSet == null && set == null && matesStatus == null && error == null)
                return;
            matesSet = set;
            // noteMatesProblems is set only when a set actually arrived.
            noteMatesProblems = set != null;
            MakeMateNodes();
            matesFile = file;
            matesStatus = error;
            lastValues = null;
            EndJog();
            poseProblem = string.Empty;
            // Clearing the solve figures makes SolveText read "Not solved yet." until the next
            // solve.
            solves = 0;
            solveMs = 0;
            solveText = null;
            BeginBatch();   // rebuild once after
            // Only a rig with no bodies, no joints and mates off is switched over. A rig with
            // content of its own keeps its choice.
            if (matesSet != null && rig != null && !rig.UseMates
                && rig.Bodies.Count == 0 && rig.Joints.Count == 0)
            {
                // No rig of its own: use the file's mates.
                Log.Info("Model mates: the rig has no bodies, so it uses the mates");
                rig.UseMates = true;
            }
            // Drives are made and parts matched before the rebuild, so the build finds a drive for
            // each limit mate and the matched meshes.
            EnsureMateDrives();
            MatchMates();
            // Raised by name, so a renamed property needs its string changed here too.
            foreach (string name in new[] { "HasMates", "UsesMates", "UseMates", "ShowsMates",
                    "MatesFileName", "MatesText", "MatesStatus", "HasMatesStatus",
                    "MatesCountText", "MateTypesText", "RigidText", "HasRigidText",
                    "LeftOutMates", "HasLeftOutMates", "SolveText", "TreeHelpText", "MatesHelp" })
                RaisePropertyChanged(name);
            // Inside the batch, Rebuild only sets rebuildWanted (see its first line).
            Rebuild();
            EndBatch();
            // poseDirty is set so the next pose pass catches up with the new build.
            poseDirty = true;
        }

        /// <summary>Toggle the file's use in building and posing.</summary>
        private void MatesModeChanged()
        {
            // Mirrors SetMates: it ends jogging and picking and makes drives before the rebuild.
            // lastValues is cleared with them.
            BeginBatch();
            EndJog();
            EndPicking();
            EnsureMateDrives();
            lastValues = null;
            foreach (string name in new[] { "UseMates", "UsesMates", "TreeHelpText" })
                RaisePropertyChanged(name);
            Rebuild();
            EndBatch();
            poseDirty = true;
        }

        /// <summary>Make sure the rig keeps a drive for every limit mate the build will
        /// use.</summary>
        private void EnsureMateDrives()
        {
            // UsesMates is true only with both a set and a rig, so the loop below may use both.
            if (!UsesMates) return;
            foreach (var mate in matesSet.Limits)
                MateDriveFor(mate);
        }

        /// <summary>A mate's drive on the rig, made the first time one is needed.</summary>
        internal MateDrive MateDriveFor(Mate mate)
        {
            // No rig, no mate, or a joint mate: no drive is made.
            if (rig == null || mate == null || mate.IsJoint)
                return null;
            // An existing drive is reused, so repeated calls never add a duplicate, and its offset
            // is left as the user set it.
            var existing = rig.MateDrive(mate.Key);
            if (existing != null) return existing;
            // A new drive's offset starts at the mate's minimum, as Shown gives it.
            var drive = new MateDrive(mate.Key) { Offset = Shown(mate, mate.Minimum) };
            rig.MateDrives.Add(drive);
            return drive;
        }

        private void MatchMates()
        {
            // Cleared first, so old matches vanish even when there is no set or scene.
            mateMeshes.Clear();
            if (matesSet == null || scene == null) return;
            // Joined meshes, when present, are taken as the matches and the search is skipped.
            if (joinedMeshes != null)
            {
                foreach (var pair in joinedMeshes) mateMeshes[pair.Key] = pair.Value;
                return;
            }
            List<string> unmatched;
            foreach (var pair in MatePartMatch.Match(matesSet, scene, Mm, out unmatched))
                mateMeshes[pair.Key] = pair.Value;
            Log.Info(string.Format(
                "Model mates: {0} of {1} model parts matched to the assembly's parts",
                mateMeshes.Count, scene.Parts.Count)
                + (unmatched.Count > 0 ? "; not matched (they stay where the file puts them): "
                   + string.Join(", ", unmatched.Take(10)) : string.Empty));
            // When no model part matched at all, a note is added, built from the model's name,
            // scene, set and the rig's length unit.
            if (mateMeshes.Count == 0 && rig != null)
                AddNote(MatesUnitsNote(FirstModelName, scene, matesSet, rig.LengthUnit));
        }

        /// <summary>The mate drives linked to no axis, and the ones the build leaves
        /// free.</summary>
        private HashSet<string> FreeDrives(RigConstraints next)
        {
            // A drive linked to no axis counts as free, and the build's own free drives are added.
            // With A linked, B unlinked and the build freeing C, the result is {B, C}.
            var free = new HashSet<string>(rig != null
                ? rig.MateDrives.Where(d => !d.DriveAxes().Any()).Select(d => d.MateKey)
                : Enumerable.Empty<string>());
            free.UnionWith(next.Free);
            return free;
        }

        private async void Rebuild()
        {
            // Inside a batch this only marks that a rebuild is wanted.
            if (batch > 0) { rebuildWanted = true; return; }
            rebuildWanted = false;
            // Each rebuild past the batch check takes a new generation, so a background setup that
            // finishes after a later rebuild is dropped at the check below.
            int generation = ++solveGeneration;
            // With no rig or scene, the solver and build are cleared.
            if (rig == null || scene == null) { Solved(null, null, 0); return; }
            // Released mates schedule their own rebuild.
            if (ReleaseBuiltMates()) return;
            EnsureMateDrives();
            IList<MateOverrideIssue> issues = new List<MateOverrideIssue>();
            // With mates off, mates stays null and issues stays an empty list.
            var mates = UsesMates ? MateOverrides.Apply(matesSet, rig.MateOverrides, out issues) : null;
            SetOverrideIssues(issues);
            // The solver assembles only when the overrides gave a new set and at least one
            // override is neither empty nor off.
            bool assemble = mates != null && !ReferenceEquals(mates, matesSet)
                            && rig.MateOverrides.Any(o => !o.IsEmpty && !o.Off);
            var next = RigConstraints.Build(rig, scene, Mm, mates, mateMeshes);
            var free = FreeDrives(next);
            freeAtBuild = free;
            var watch = Stopwatch.StartNew();
            // The inline path prepares, installs and checks in one pass.
            if (!RunInBackground)
            {
                Solved(next, MateSolver.Prepare(next.Set, free, assemble), watch.ElapsedMilliseconds);
                CheckMates(next, mates, free, assemble);
                return;
            }
            RebuildTree();   // safe here: this is the UI thread
            MateSolver setup;
            try
            {
                // The solver is prepared on a worker task. If that throws, the failure is logged
                // and the current solver stays in place.
                setup = await System.Threading.Tasks.Task.Run(
                    () => MateSolver.Prepare(next.Set, free, assemble));
            }
            catch (Exception ex)
            {
                Log.Warn("Model: setting the solver up", ex);
                return;
            }
            if (generation != solveGeneration) return;
            Solved(next, setup, watch.ElapsedMilliseconds);
            CheckMates(next, mates, free, assemble);
        }

        /// <summary>Put back the mates the build had switched off whose joint or bodies
        /// are gone. Returns whether any were put back: the rebuild that schedules is
        /// the one to use.</summary>
        private bool ReleaseBuiltMates()
        {
            // Released overrides are looked up only while mates are in use.
            if (!UsesMates || matesSet == null) return false;
            var released = MateRigBuilder.Released(rig, matesSet, mateMeshes);
            if (released.Count == 0) return false;
            Log.Info("Model mates: " + released.Count.ToString() + " the build had switched off "
                     + (released.Count == 1 ? "is" : "are") + " on again (their joint or bodies are gone): "
                     + string.Join(", ", released.Select(o => o.MateKey)));
            BeginBatch();
            try
            {
                // Each released override is turned back on and loses the build's mark. One left
                // empty is removed from the rig.
                foreach (var edit in released)
                {
                    edit.ByBuild = false;
                    edit.Off = false;
                    if (edit.IsEmpty) rig.MateOverrides.Remove(edit);
                }
            }
            finally { rebuildWanted = true; EndBatch(); }
            // true makes the caller stop, so the build runs once on the restored overrides rather
            // than on the old ones.
            return true;
        }

        /// <summary>Work out what's wrong with the mates as they stand, off the UI thread,
        /// only when the set, the free drives or the overrides have changed.</summary>
        private async void CheckMates(RigConstraints next, MateSet mates,
            ICollection<string> free, bool assemble)
        {
            // The stamp combines the set's identity hash, the free drive keys in ordinal order and
            // every override's fields. The same inputs in any order give the same text, and an
            // unchanged stamp skips the check.
            string stamp = null;
            if (mates != null)
                stamp = string.Concat(RuntimeHelpers.GetHashCode(matesSet).ToString(), "|",
                    string.Join(";", free.OrderBy(k => k, StringComparer.Ordinal)), "|",
                    string.Join(";", rig.MateOverrides.Select(o =>
                        string.Join(",", new object[] { o.MateKey, o.Off, o.Minimum, o.Maximum,
                            o.Value, o.Flip }))));
            // Without mates the stamp is null, so repeated calls with mates off clear the problems
            // only once.
            if (stamp == checkedMates) return;
            checkedMates = stamp;
            // Like the solve generation, this drops a check that a newer one has overtaken.
            int generation = ++checkGeneration;
            if (mates == null)
            {
                SetMatesProblems(null, false);
                return;
            }
            Func<RigConstraints, MateSolver, IList<MatesProblem>> run = MatesCheckFor(mates);
            IList<MatesProblem> found;
            if (!RunInBackground) found = run(next, MateSolver.Prepare(next.Set, free, assemble));
            else
            {
                try
                {
                    // The check prepares a solver of its own on the worker task, so the one
                    // installed for posing isn't shared with it.
                    found = await System.Threading.Tasks.Task.Run(
                        () => run(next, MateSolver.Prepare(next.Set, free, assemble)));
                }
                catch (Exception ex)
                {
                    Log.Warn("Model mates check failed", ex);
                    return;
                }
            }
            if (generation != checkGeneration) return;
            // Only the newest check's findings are shown.
            SetMatesProblems(found, solvedWithMates: true);
        }

    }
}
