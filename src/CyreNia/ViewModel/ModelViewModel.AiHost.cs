/*
 * Answers the AI side's requests against the model window: it prepares a proposed rig for solving,
 * summarises the rig's models and mates, and works out the model the show's AI is given. Each
 * entry point first copies what it needs of the window's state (scene, mates, part-to-mesh map,
 * rig) on the window's dispatcher thread, then works on those copies. Prepare picks a scene, mates
 * and mesh map for the proposal and hands them to PrepareWith, which builds the rig's constraints
 * and a prepared mate solver. ForShowAiAsync calls PrepareWith for each rig its check runs, and
 * reads the model from its file when the window shows a different one.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using log4net;

namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// Returns the proposal ready to solve, for the window's scene or for surface, a scene the
        /// caller passes, where surface is given; mmOn is used as surface's millimetres per unit
        /// only when it is above zero.
        /// </summary>
        CyreNia.Generate.ModelBuilder.PreparedRig IModelAiHost.Prepare(CyreNia.Model.ModelRig proposed, ModelScene surface, double mmOn)
        {
            // A rig asked of from the AI's tap runs on some other thread, while the window is being used the while.
            // The window's state is read into local copies, on the window's thread, that the tap then changes no more.
            ModelScene sceneNow = null;
            MateSet matesNow = null;
            Dictionary<int, string> meshesNow = null;
            double mm = 1;
            bool usesMates = false;
            CyreNia.Model.ModelRig live = null;
            List<ModelPiece> added = null;
            string firstName = null;
            ModelUp up = ModelUp.Y;
            List<ModelPiece> proposedPieces = null;
            ModelScene firstScene = null;
            MateSet firstMatesSet = null;

            // Each of these locals is written only inside this lambda, so all of them hold one
            // consistent reading of the window's fields.
            Action withWindow = () =>
            {
                sceneNow = scene;
                mm = Mm;
                up = Up;
                usesMates = UsesMates;
                matesNow = matesSet;
                // A copy, so the widened map built below never changes the window's own
                // dictionary.
                meshesNow = new Dictionary<int, string>(mateMeshes);
                live = rig != null ? CyreNia.Generate.ModelBuilder.RigSpec.Copy(rig) : null;
                // Where the window has models added to the rig, the added pieces are taken along with the first model's name.
                if (rig != null && rig.Models.Count > 0 && sceneNow != null && sceneNow.Groups.Any(g => g.IsModel))
                {
                    added = AddedPieces();
                    firstName = FirstModelName;
                }
                // Taken only where the proposal's models differ from the window's rig, compared by
                // number, file, unit, up and placement in SameModels, and the first model has been
                // read.
                if (rig != null && firstRead != null && !SameModels(proposed.Models, rig.Models))
                {
                    proposedPieces = PiecesFor(proposed.Models);
                    firstScene = firstRead;
                    firstMatesSet = firstMates;
                    firstName = FirstModelName;
                }
            };
            Application a = Application.Current;
            // Invoke blocks until the lambda has run, so every local is set before it is read
            // below; with no Application, or when already on the window's thread, the lambda runs
            // inline.
            if (a != null && !a.Dispatcher.CheckAccess()) a.Dispatcher.Invoke(withWindow);
            else withWindow();

            // A rig whose models differ from the window's: the first model's scene joined with the others, their mates with theirs.
            if (proposedPieces != null)
            {
                // changed holds only where the caller passed a surface other than the window's
                // scene; the surface then stands in for the first model's scene and, with mmOn
                // above zero, its unit too (mmOn 0 keeps the window's mm).
                bool changed = surface != null && !ReferenceEquals(surface, sceneNow);
                double mmJoin = changed && mmOn > 0 ? mmOn : mm;
                var joined = ModelJoin.Join(new ModelPiece
                {
                    Number = 1, Name = firstName, Scene = changed ? surface : firstScene,
                    Mates = firstMatesSet, Mm = mmJoin, Up = up
                }, proposedPieces);
                // Mates are used only if the window uses them and the join produced mates; a join
                // without a mesh map gives an empty one.
                return PrepareWith(proposed, live, joined.Scene, joined.Mates,
                    joined.Meshes ?? new Dictionary<int, string>(), mmJoin, usesMates && joined.Mates != null);
            }

            // Added models are joined onto a surface that still holds all of the first model's own parts.
            if (surface != null && !ReferenceEquals(surface, sceneNow) && added != null)
            {
                var keys = new HashSet<string>(surface.Parts.Select(p => p.Key));
                // Parts whose keys mark them as added are left out of the check, since they are
                // about to be joined back in from the added pieces.
                if (sceneNow.Parts.Where(p => !CyreNia.Model.RigModel.IsAddedKey(p.Key)).All(p => keys.Contains(p.Key)))
                {
                    var pieces = new List<ModelPiece> { new ModelPiece
                    {
                        // This first piece carries no mates, only the surface and its unit.
                        Number = 1, Name = firstName, Scene = surface, Mm = mmOn > 0 ? mmOn : mm, Up = up
                    } };
                    pieces.AddRange(added);
                    // The joined scene replaces surface, so the steps below compare and remap
                    // against the scene with the added models in it.
                    surface = ModelJoin.Join(pieces.First(), pieces.Skip(1).ToList()).Scene;
                }
            }

            // Reached with a surface that still differs from the window's scene, whether or not it
            // was joined above.
            if (surface != null && !ReferenceEquals(surface, sceneNow))
            {
                // Example: the window's parts keyed [a, b] and the surface's [c, a, b]; a mesh at
                // index 1 (b) moves to index 2, and the mates stay in use.
                if (sceneNow != null && sceneNow.Parts.Count > 0 && new HashSet<string>(surface.Parts.Select(p => p.Key)).IsSupersetOf(sceneNow.Parts.Select(p => p.Key)))
                {
                    // The same parts in a wider order: each part's mesh follows it.
                    var index = new Dictionary<string, int>();
                    for (int i = 0; i < surface.Parts.Count; i++) index[surface.Parts[i].Key] = i;
                    var widened = new Dictionary<int, string>();
                    foreach (var kv in meshesNow)
                        if (kv.Key >= 0 && kv.Key < sceneNow.Parts.Count && index.TryGetValue(sceneNow.Parts[kv.Key].Key, out int to))
                            widened[to] = kv.Value;
                    meshesNow = widened;
                }
                else
                {
                    // The surface lacks parts the mates were drawn against, so the mates and their meshes are left out.
                    usesMates = false;
                    meshesNow = new Dictionary<int, string>();
                }
                sceneNow = surface;
                mm = mmOn > 0 ? mmOn : mm;
            }
            // Without a usable surface, the window's own scene, mates and mesh map go through
            // unchanged.
            return PrepareWith(proposed, live, sceneNow, matesNow, meshesNow, mm, usesMates);
        }

        /// <summary>
        /// True only if both lists have the same count and each expected model has a match by
        /// Number with an equal file (case ignored) and equal unit, up, position and turn; doubles
        /// are compared exactly, so any change in placement counts as a difference.
        /// </summary>
        static bool SameModels(IList<CyreNia.Model.RigModel> expected, IList<CyreNia.Model.RigModel> asked)
        {
            if (expected.Count != asked.Count) return false;
            foreach (var m in expected)
            {
                var other = asked.FirstOrDefault(n => n.Number == m.Number);
                if (other == null ||
                    !string.Equals(m.File, other.File, StringComparison.OrdinalIgnoreCase) ||
                    m.LengthUnit != other.LengthUnit || m.Up != other.Up ||
                    m.X != other.X || m.Y != other.Y || m.Z != other.Z ||
                    m.TurnX != other.TurnX || m.TurnY != other.TurnY || m.TurnZ != other.TurnZ)
                    return false;
            }
            return true;
        }

        // A piece per model the rig names, with the scene and mates already read for it where the window has them.
        List<ModelPiece> PiecesFor(IEnumerable<CyreNia.Model.RigModel> models)
        {
            var pieces = new List<ModelPiece>();
            foreach (var m in models)
            {
                ModelScene shown = null;
                MateSet shownMates = null;
                // A read that was added to the window and had no problem wins; the rig's main
                // model file falls back to the first read; any other model gets a null scene and
                // null mates.
                if (addedReads.TryGetValue(m.File, out var read) && read.Problem == null)
                {
                    shown = read.Scene;
                    shownMates = read.Mates;
                }
                else if (rig != null && string.Equals(m.File, rig.ModelFile, StringComparison.OrdinalIgnoreCase))
                {
                    shown = firstRead;
                    shownMates = firstMates;
                }
                // Example: a model named "  " with file "arm.step" is named "arm".
                double mmModel = m.LengthUnit.ToMillimetres();
                pieces.Add(new ModelPiece
                {
                    Number = m.Number, Name = m.Name.Trim().Length > 0 ? m.Name.Trim() : Path.GetFileNameWithoutExtension(m.File),
                    Scene = shown, Mates = shownMates, Mm = mmModel, Up = m.Up,
                    Shift = new Vector3D(m.X, m.Y, m.Z), TurnDegrees = new Vector3D(m.TurnX, m.TurnY, m.TurnZ)
                });
            }
            return pieces;
        }

        // On the window's rig as on the rig the window has been asked to give its copy of: models taken off, the ones added, and the
        // rest carried with the unit and the placement asked for.
        void SyncModels(CyreNia.Model.ModelRig proposed)
        {
            // ToList takes a snapshot first, so removing models does not change the sequence being
            // walked.
            foreach (var m in rig.Models.Where(x => proposed.Model(x.Number) == null).ToList())
                rig.RemoveModel(m, CyreNia.Model.RigRemoval.None);
            foreach (var m in proposed.Models)
            {
                // A model missing from the window's rig is added; where AddModel gives back null,
                // the model is skipped.
                var p = rig.Model(m.Number) ?? rig.AddModel(m.Number, m.File, m.Name);
                if (p == null) continue;
                // Each property is written only where it differs from the proposal's value.
                if (!string.Equals(p.File, m.File, StringComparison.OrdinalIgnoreCase)) p.File = m.File;
                if (p.Name != m.Name) p.Name = m.Name;
                if (p.LengthUnit != m.LengthUnit) p.LengthUnit = m.LengthUnit;
                if (p.Up != m.Up) p.Up = m.Up;
                if (p.X != m.X) p.X = m.X;
                if (p.Y != m.Y) p.Y = m.Y;
                if (p.Z != m.Z) p.Z = m.Z;
                if (p.TurnX != m.TurnX) p.TurnX = m.TurnX;
                if (p.TurnY != m.TurnY) p.TurnY = m.TurnY;
                if (p.TurnZ != m.TurnZ) p.TurnZ = m.TurnZ;
            }
            // An added model's number is never given to another one.
            rig.LastModelNumber = proposed.LastModelNumber;
        }

        static CyreNia.Generate.ModelBuilder.PreparedRig PrepareWith(CyreNia.Model.ModelRig proposed, CyreNia.Model.ModelRig live,
            ModelScene sceneNow, MateSet matesNow, Dictionary<int, string> meshesNow, double mm, bool usesMates)
        {
            // The result is built on a copy, so the proposal passed in is not changed here.
            var copy = CyreNia.Generate.ModelBuilder.RigSpec.Copy(proposed);
            // The window's rig decides whether mates are used and which overrides apply; its mate drives are taken where the
            // proposal has none.
            if (live != null)
            {
                copy.UseMates = live.UseMates;
                // The proposal's own mate drives are kept where it has any; the window's mate
                // overrides always replace the proposal's.
                if (proposed.MateDrives.Count == 0)
                {
                    copy.MateDrives.Clear();
                    foreach (var d in live.MateDrives.ToList()) copy.MateDrives.Add(d);
                }
                copy.MateOverrides.Clear();
                foreach (var o in live.MateOverrides.ToList()) copy.MateOverrides.Add(o);
            }
            // Overrides are applied only where mates are both wanted by the caller and switched on
            // in the copy; otherwise no mate set reaches the constraints.
            var withMates = usesMates && copy.UseMates ? MateOverrides.Apply(matesNow, copy.MateOverrides, out _) : null;
            // altered marks a mate set the overrides actually changed: a different object back
            // from Apply and at least one override that is neither empty nor off.
            bool altered = withMates != null && !ReferenceEquals(withMates, matesNow) && copy.MateOverrides.Any(o => !o.IsEmpty && !o.Off);
            var constraints = RigConstraints.Build(copy, sceneNow, mm, withMates, meshesNow);
            // Mates whose drives have no axes are left alone by the solver, as are the
            // constraints' free mates; with no mates in use, only the free ones are.
            var alone = new HashSet<string>(withMates != null ? copy.MateDrives.Where(d => !d.DriveAxes().Any()).Select(d => d.MateKey) : Enumerable.Empty<string>());
            alone.UnionWith(constraints.Free);
            // Where several drives name one mate, the first of them is the one given.
            var given = withMates != null
                ? copy.MateDrives.GroupBy(d => d.MateKey).ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<string, CyreNia.Model.MateDrive>();
            // A drive with a blank name is shown under its mate key.
            var names = given.ToDictionary(kv => kv.Key, kv => kv.Value.Name.Trim().Length > 0 ? kv.Value.Name.Trim() : kv.Key);
            return new CyreNia.Generate.ModelBuilder.PreparedRig(constraints, MateSolver.Prepare(constraints.Set, alone, altered), given, names);
        }

        // The scene the window shows for this rig, or null where it shows another.
        internal ModelScene ShownSceneOf(CyreNia.Model.ModelRig of)
        {
            // The window's scene counts only while it was read for this very rig object and from
            // its current model file, compared with case ignored.
            if (scene == null || of == null || !ReferenceEquals(sceneRig, of) ||
                !string.Equals(sceneFile, of.ModelFile, StringComparison.OrdinalIgnoreCase)) return null;
            return scene;
        }

        /// <summary>
        /// Created on first use and kept for later calls of ForShowAi.
        /// </summary>
        private CyreNia.Generate.ShowModelSource showAi;

        // The model for the show's AI as the push bridge, the Generate window and the point editor's Ask wait for it:
        // worked out once while the project, its axes, its rig and the loaded model stay as they are.
        internal Task<CyreNia.Generate.ShowModelInfo> ForShowAi()
        {
            // The source is given two delegates: one reading the current project and scene, one
            // working the model out anew.
            showAi = showAi ?? new CyreNia.Generate.ShowModelSource(() => new CyreNia.Generate.ShowModelState(project, scene),
                () => ForShowAiAsync(CancellationToken.None));
            return showAi.Get();
        }

        // The model for the show's AI, or null where none has been loaded or no axis drives it.
        internal async Task<CyreNia.Generate.ShowModelInfo> ForShowAiAsync(CancellationToken token)
        {
            CyreNia.Model.ModelRig copy = null;
            ModelScene sceneNow = null;
            MateSet matesNow = null;
            Dictionary<int, string> meshesNow = null;
            IList<CyreNia.Generate.ModelBuilder.AxisInfo> axes = null;
            double mm = 1;
            Action read = () =>
            {
                // Returning here leaves copy null, so the method returns null: no project, no rig
                // or no model file.
                if (project == null || rig == null || rig.ModelFile.Length == 0) return;
                copy = CyreNia.Generate.ModelBuilder.RigSpec.Copy(rig);
                axes = project.Axes.Select(CyreNia.Generate.ModelBuilder.AxisInfo.Of).ToList();
                mm = Mm;
                // The window's scene, mates and meshes are reused only where it shows this rig's
                // model; otherwise they stay null and the model is read from its file below.
                var shown = ShownSceneOf(rig);
                if (shown != null)
                {
                    sceneNow = shown;
                    matesNow = matesSet;
                    meshesNow = new Dictionary<int, string>(mateMeshes);
                }
                else if (scene != null)
                    Log.Info("Show AI: the window holds another model while this project's loads; the model is read from its file");
            };
            Application a = Application.Current;
            if (a != null && !a.Dispatcher.CheckAccess()) a.Dispatcher.Invoke(read);
            else read();
            if (copy == null) return null;
            var ids = new HashSet<Guid>(axes.Select(x => x.Id));
            // Null when no joint that is neither passive nor following is driven by any project
            // axis, and no mate drive is either (mate drives count only while mates are in use).
            if (!copy.Joints.Any(j => !j.IsPassive && !j.IsFollowing && j.DriveAxes().Any(ids.Contains)) &&
                (!copy.UseMates || !copy.MateDrives.Any(d => d.DriveAxes().Any(ids.Contains))))
                return null;

            string file = copy.ModelFile;
            try
            {
                // The reading and checking run on the thread pool, so the window's thread is not
                // held by the file reads or the rig check.
                return await Task.Run(async () =>
                {
                    var started = Stopwatch.StartNew();
                    if (sceneNow == null)
                    {
                        string source = file;
                        // A STEP file is first converted to GLB, and the GLB is what is read.
                        if (StepConverter.IsStep(file))
                        {
                            var conversion = await StepConverter.GlbForAsync(file).ConfigureAwait(false);
                            if (conversion.Error != null)
                            {
                                Log.Warn("Show AI: the model " + file + " couldn't be read: " + conversion.Error);
                                return null;
                            }
                            source = conversion.Glb;
                        }
                        token.ThrowIfCancellationRequested();
                        sceneNow = GlbReader.TryRead(source, out var problem);
                        if (sceneNow == null)
                        {
                            Log.Warn("Show AI: the model " + file + " couldn't be read: " + problem);
                            return null;
                        }
                        // Mates are looked for beside the rig's MatesFrom file where that is set,
                        // otherwise beside the model file; with no such file the model is checked
                        // without mates.
                        var matesFile = MatesFile.Beside(copy.MatesFrom.Length > 0 ? copy.MatesFrom : file);
                        if (File.Exists(matesFile)) matesNow = LoadMates(matesFile, out _);
                        meshesNow = matesNow != null
                            ? MatePartMatch.Match(matesNow, sceneNow, mm, out _)
                            : new Dictionary<int, string>();
                    }
                    token.ThrowIfCancellationRequested();
                    var bounds = sceneNow.Bounds;
                    // The largest extent of the scene in millimetres; example: sizes 10, 40 and 25
                    // at 25.4 mm a unit give 1016; an empty scene gives 0.
                    double bound = bounds.IsEmpty ? 0 : Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)) * mm;
                    bool usesMates = matesNow != null && copy.UseMates;
                    // The check prepares each rig it tries through PrepareWith, with the rig copy
                    // standing in for the window's live rig.
                    var check = CyreNia.Generate.ModelBuilder.RigCheck.Run(copy, axes, bound,
                        r => PrepareWith(r, copy, sceneNow, matesNow, meshesNow, mm, usesMates), token);
                    var info = CyreNia.Generate.ShowModelInfo.Build(copy, axes, check,
                        Path.GetFileName(file), copy.Up, sceneNow, mm);
                    Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Show AI: the model for the show AI in {0:0} ms ({1} poses): {2}",
                        started.Elapsed.TotalMilliseconds, check.Poses, info.Section.Replace("\n", " | ")));
                    return info;
                }, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                Log.Warn("Show AI: the model couldn't be summed up: " + ex.Message);
                return null;
            }
        }

        IList<CyreNia.Generate.ModelBuilder.RigModelSummary> IModelAiHost.Models()
        {
            var result = new List<CyreNia.Generate.ModelBuilder.RigModelSummary>();
            // An empty list unless the rig has added models and the window's scene holds model
            // groups.
            if (rig == null || rig.Models.Count == 0 || scene == null || !scene.Groups.Any(g => g.IsModel)) return result;
            // The main model goes first as number 1, at no shift and no turn.
            if (rig.ModelFile.Length > 0)
                result.Add(new CyreNia.Generate.ModelBuilder.RigModelSummary(1, FirstModelName,
                    Path.GetFileName(rig.ModelFile), new Vector3D(), new Vector3D()));
            foreach (var m in rig.Models)
                result.Add(new CyreNia.Generate.ModelBuilder.RigModelSummary(m.Number, ModelNameOf(m.Number),
                    Path.GetFileName(m.File), new Vector3D(m.X, m.Y, m.Z), new Vector3D(m.TurnX, m.TurnY, m.TurnZ)));
            return result;
        }

        CyreNia.Generate.ModelBuilder.ModelMates IModelAiHost.Mates()
        {
            if (project == null) return null;
            // With mates not in use, only limit mates are summed up, and null where the window has
            // no mate set.
            if (!UsesMates)
            {
                if (matesSet == null) return null;
                return LimitMatesOf(matesSet);
            }
            if (solver == null) return null;
            var summaries = new List<CyreNia.Generate.ModelBuilder.MateDriveSummary>();
            // Joint drives are left out; each mate drive is summed up with its axes, offset and
            // the bodies it moves.
            foreach (var info in solver.Drives.Where(d => !d.IsJoint))
            {
                var given = rig.MateDrive(info.Key);
                var via = new List<KeyValuePair<string, double>>();
                if (given != null)
                {
                    // An axis id of Guid.Empty stands for no axis and is not listed.
                    if (given.AxisId != Guid.Empty)
                        via.Add(new KeyValuePair<string, double>(AxisNameOf(given.AxisId), given.Scale));
                    foreach (var d2 in given.Drives.Where(x => x.AxisId != Guid.Empty))
                        via.Add(new KeyValuePair<string, double>(AxisNameOf(d2.AxisId), d2.Scale));
                }
                // The bodies are the keys in movedBy whose value is this very drive.
                var bodies = movedBy.Where(kv => ReferenceEquals(kv.Value, info)).Select(kv => kv.Key).ToList();
                summaries.Add(new CyreNia.Generate.ModelBuilder.MateDriveSummary(info.Key, DriveName(info.Key),
                    info.Mate.TypeName, info.Mate.IsAngle, Shown(info.Mate, info.Mate.Minimum),
                    Shown(info.Mate, info.Mate.Maximum),
                    given != null ? given.Offset : 0, via, bodies));
            }
            // The count is of every mate in the set, not only the driven ones summed up.
            return new CyreNia.Generate.ModelBuilder.ModelMates(matesSet.Mates.Count, summaries);
        }

        CyreNia.Generate.ModelBuilder.ModelMates LimitMatesOf(MateSet set)
        {
            // A part index outside the set's parts is measured at the identity pose.
            Func<int, PartPose> poses = p => p >= 0 && p < set.Parts.Count ? set.Parts[p].Exported : PartPose.Identity;
            var usable = new List<CyreNia.Generate.ModelBuilder.LimitMateSummary>();
            foreach (var mate in set.Mates.Where(x => x.IsLimit))
                usable.Add(new CyreNia.Generate.ModelBuilder.LimitMateSummary(mate.Key, mate.TypeName,
                    mate.IsAngle, Shown(mate, mate.Minimum), Shown(mate, mate.Maximum), Shown(mate, mate.Measure(poses)),
                    MeshOf(mate.A.Part), MeshOf(mate.B.Part)));
            // Null where the set has no limit mates.
            return usable.Count == 0 ? null : CyreNia.Generate.ModelBuilder.ModelMates.NotInUse(set.Mates.Count, usable);
        }

        // The part's mesh, or null where the part has none.
        string MeshOf(int part)
        {
            // A negative part index gives null without looking it up.
            return part >= 0 && mateMeshes.TryGetValue(part, out string file) ? file : null;
        }

        string AxisNameOf(Guid id)
        {
            var z = project != null ? project.Axes.FirstOrDefault(x => x.Id == id) : null;
            // An axis no longer in the project, or no project at all, gives a fixed wording in
            // place of a name.
            return z != null ? z.Name : "an axis that is gone";
        }
    }
}
