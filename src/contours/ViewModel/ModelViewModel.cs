using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using CyreNia.Model;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Import;

namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(ModelViewModel));

        /// Puts a proposed rig in place of the current one, resolving the axes it lists by name
        /// and making those the project doesn't have yet. Returns the proposal's axis ids mapped
        /// to the project's.
        System.Collections.Generic.IDictionary<System.Guid, System.Guid> IModelAiHost.PutRig(CyreNia.Model.ModelRig proposed, System.Collections.Generic.IList<CyreNia.Generate.ModelBuilder.AxisInfo> newAxes)
        {
            var mapped = new System.Collections.Generic.Dictionary<System.Guid, System.Guid>();
            // Without a rig or a project, nothing is changed and the mapping is empty.
            if (rig == null) return mapped;
            var project = this.project;
            if (project == null) return mapped;
            // Picking and jogging are ended before the rig is replaced underneath them.
            EndPicking();
            EndJog();
            bool madeAxis = false;
            // Resolve or make each axis it listed, FIRST and BY NAME - so an existing axis keeps its
            // colour, unit and saved control data.
            foreach (CyreNia.Generate.ModelBuilder.AxisInfo made in newAxes ?? new System.Collections.Generic.List<CyreNia.Generate.ModelBuilder.AxisInfo>())
            {
                // Names match without regard to case, and the first project axis with the name
                // wins. Two listed entries with the same name resolve to the same axis.
                var existing = project.Axes.FirstOrDefault(a => string.Equals(a.Name, made.Name, System.StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    // A new axis starts from the project's axis properties. The listed unit
                    // overrides them only when it isn't blank.
                    existing = new CyreNia.Model.Axis(made.Name, project.AxisProperties);
                    if (!string.IsNullOrWhiteSpace(made.Unit)) existing.AxisProperties.UnitName = made.Unit;
                    // Axes added earlier in this loop are already in the project, so each new axis
                    // gets a colour different from theirs.
                    existing.Color = AxisColours.NextFor(project.Axes.Select(a => a.Color));
                    project.Axes.Add(existing);
                    madeAxis = true;
                    Log.Info("Model AI: made the axis " + made.Name + " (" + made.Unit + ")");
                }
                // If two entries share a proposal id, the later one decides the mapping.
                mapped[made.Id] = existing.Id;
            }
            // THE PROPOSAL'S OWN IDs FOLLOW IT: every joint and drive is pointed at the axis its
            // name resolved to.
            foreach (var joint in proposed.Joints)
            {
                // Ids that aren't in the mapping are left as the proposal had them.
                if (mapped.TryGetValue(joint.AxisId, out var real)) joint.AxisId = real;
                foreach (var drive in joint.Drives)
                    if (mapped.TryGetValue(drive.AxisId, out real)) drive.AxisId = real;
            }
            foreach (var drive in proposed.MateDrives)
            {
                if (mapped.TryGetValue(drive.AxisId, out var real)) drive.AxisId = real;
                foreach (var more in drive.Drives)
                    if (mapped.TryGetValue(more.AxisId, out real)) more.AxisId = real;
            }

            // One batch for the whole put.
            BeginBatch();
            try
            {
                // The flag is on only for the model sync. It is cleared in `finally` even if the
                // sync throws.
                placingAsIs = true;
                try { SyncModels(proposed); }
                finally { placingAsIs = false; }

                // Cables, drives, bodies and joints, by being SWAPPED INTO the live rig.
                rig.Cables.Clear();
                // The proposal's cable objects themselves go into the rig. The list is copied
                // first so the enumeration is stable.
                foreach (var cable in proposed.Cables.ToList()) rig.Cables.Add(cable);
                // MATE DRIVES: updated in place where the rig has them, made where it hasn't.
                foreach (var drive in proposed.MateDrives)
                {
                    // Mate drives that the rig has but the proposal doesn't list are kept. Nothing
                    // here removes them.
                    var current = rig.MateDrive(drive.MateKey);
                    if (current == null)
                        rig.MateDrives.Add(current = new CyreNia.Model.MateDrive(drive.MateKey));
                    if (current.AxisId != drive.AxisId) current.AxisId = drive.AxisId;
                    if (current.Scale != drive.Scale) current.Scale = drive.Scale;
                    if (current.Offset != drive.Offset) current.Offset = drive.Offset;
                    if (current.Name != drive.Name) current.Name = drive.Name;
                    if (current.Meaning != drive.Meaning) current.Meaning = drive.Meaning;
                    // Sub-drives compare by axis and scale in order, so a reorder counts as a
                    // change. They are rebuilt as new `RigDrive` objects rather than reusing the
                    // proposal's.
                    if (!current.Drives.Select(d => Tuple.Create(d.AxisId, d.Scale)).SequenceEqual(
                            drive.Drives.Select(d => Tuple.Create(d.AxisId, d.Scale))))
                    {
                        current.Drives.Clear();
                        foreach (var more in drive.Drives)
                            current.Drives.Add(new CyreNia.Model.RigDrive { AxisId = more.AxisId, Scale = more.Scale });
                    }
                }
                // Joints are removed before bodies, so no joint is left referring to a removed
                // body.
                foreach (var joint in rig.Joints.ToList()) rig.RemoveJoint(joint);
                foreach (var body in rig.Bodies.ToList()) rig.RemoveBody(body);
                // Each body and joint is taken out of the proposal before it goes into the rig, so
                // it belongs to one rig only. `ToList` keeps the enumeration valid while the
                // source changes.
                foreach (var body in proposed.Bodies.ToList()) { proposed.Bodies.Remove(body); rig.Bodies.Add(body); }
                foreach (var joint in proposed.Joints.ToList()) { proposed.Joints.Remove(joint); rig.Joints.Add(joint); }
                chosenIdentity = null;
            }
            finally { EndBatch(); }
            // A made axis changes the connections, so that is announced.
            if (madeAxis)
                MessengerInstance.Send(new ConnectionsChangedMessage());
            Log.Info($"Model AI: put a rig in: {rig.Bodies.Count} bodies, {rig.Joints.Count} joints");
            poseDirty = true;
            return mapped;
        }
        string IModelAiHost.ModelFile => rig != null ? rig.ModelFile : "";
        /// The file the viewer draws: a STEP's converted copy in the cache, else the model file
        /// itself.
        string IModelAiHost.ModelGlb
        {
            get
            {
                string file = rig != null ? rig.ModelFile : "";
                return file.Length > 0 && StepConverter.IsStep(file) ? StepConverter.CachePathFor(file) : file;
            }
        }
        string IModelAiHost.ProjectFile => projectFile?.Invoke() ?? "";
        bool IModelAiHost.HasMatesFile => matesSet != null;

        /// Write what the assistant produced - a model and its script - NEXT TO the project,
        /// under a name that isn't taken yet.
        string IModelAiHost.SaveModel(byte[] glb, byte[] script, string stem)
        {
            var project = ((IModelAiHost)this).ProjectFile;
            // Without a project file or a model, nothing is written and null is returned.
            if (project.Length == 0 || glb == null) return null;
            var folder = ModelFiles.FolderFor(project);
            Directory.CreateDirectory(folder);
            var file = ModelFiles.NextFree(folder, stem, null);
            File.WriteAllBytes(file, glb);
            if (script != null && script.Length > 0)
                File.WriteAllBytes(Path.ChangeExtension(file, ".py"), script);
            Log.Info($"Model AI: wrote {file} ({glb.Length} bytes){(script != null && script.Length > 0 ? " and its script" : "")}");
            return file;
        }

        /// Open a model, put its rig in, and return the axis mapping the way `PutRig` does.
        System.Collections.Generic.IDictionary<System.Guid, System.Guid> IModelAiHost.PutModel(ModelState model, CyreNia.Model.ModelRig proposed, System.Collections.Generic.IList<CyreNia.Generate.ModelBuilder.AxisInfo> newAxes)
        {
            // This returns the same empty mapping as `PutRig` when there is nothing to put the
            // model into.
            if (rig == null || project == null || model == null)
                return new System.Collections.Generic.Dictionary<System.Guid, System.Guid>();
            Log.Info($"Model AI: put the model {model.File} in ({model.Unit}, up {model.Up}{(model.MatesFrom.Length > 0 ? ", mates from " + model.MatesFrom : "")})");

            // A model that turns a different way up or comes in another unit forgets the view.
            if (model.Up != rig.Up || model.Unit != rig.LengthUnit) ForgetView();
            rig.MatesFrom = model.MatesFrom;
            rig.LengthUnit = model.Unit;
            rig.Up = model.Up;
            rig.ModelFile = model.File;
            RaiseLengths();
            return ((IModelAiHost)this).PutRig(proposed, newAxes);
        }

        /// The versions the assistant has kept with the rig.
        CyreNia.Model.RigAiHistory IModelAiHost.KeptVersions()
        {
            return rig?.AiHistory;
        }
        void IModelAiHost.KeepVersion(CyreNia.Model.RigAiVersion version)
        {
            if (rig == null || version == null) return;
            // With no history kept yet, the version starts a new one.
            rig.AiHistory = (rig.AiHistory ?? new CyreNia.Model.RigAiHistory()).With(version);
        }

        string IModelAiHost.PickModelFile()
        {
            if (rig == null) return null;
            var folder = Properties.Settings.Default.ModelFolder;
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = rig.ModelFile.Length > 0 ? Path.GetDirectoryName(rig.ModelFile) : "";
            var picked = dialogService.ShowOpenFileDialog(folder, ModelFileFilter);
            if (string.IsNullOrWhiteSpace(picked)) return null;
            // The folder is remembered only when a file was actually picked.
            Properties.Settings.Default.ModelFolder = Path.GetDirectoryName(picked);
            Properties.Settings.Default.Save();
            return picked;
        }

        /// How long adding a model waits for it to arrive in the scene.
        internal static readonly TimeSpan AddModelWait = TimeSpan.FromMinutes(3);

        /// Add a model - opening it when the rig has none yet - and wait until it is in the
        /// scene. Returns null, or why it isn't there.
        async Task<string> IModelAiHost.AddModelAsync(string file, System.Threading.CancellationToken token)
        {
            if (rig == null) return "There is no project to add it to.";
            if (!File.Exists(file)) return "There is no file " + file + ".";
            int number;
            if (rig.ModelFile.Length == 0)
            {
                Log.Info($"Model: open {file} from the AI card");
                // A STEP file opened as the first model sets the rig to metres.
                if (StepConverter.IsStep(file)) rig.LengthUnit = ModelLengthUnit.Metres;
                ForgetView();
                rig.ModelFile = file;
                RaiseLengths();
                number = 1;
            }
            else number = AddModel(file).Number;
            // WAITING FOR THE MODEL TO LAND IN THE SCENE, NOT ONLY FOR OPENING. A problem reported
            // for an added model ends the wait too.
            var until = DateTime.UtcNow + AddModelWait;
            bool looked = false;
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(100, token);
                // Cancellation throws out of the wait rather than returning a reason.
                token.ThrowIfCancellationRequested();
                if (number > 1)
                {
                    var problem = ModelProblem(number);
                    if (problem.Length > 0) return problem;
                    // An added model counts as arrived once any scene part carries its number and
                    // no first load is under way.
                    if (scene != null && solver != null && !loadingFirst
                        && scene.Parts.Any(p => CyreNia.Model.RigModel.NumberOf(p.Key) == number))
                        return null;
                    continue;
                }
                // The first model: one look passes before a clear `loadingFirst` is believed, so
                // a parse has time to begin.
                if (!loadingFirst && looked)
                {
                    if (scene != null && scene.Parts.Count > 0 && solver != null) return null;
                    // A load that ended without a scene reports the status, or a general reason
                    // when the status is empty.
                    if (scene == null) return Status.Length > 0 ? Status : "The model couldn't be opened.";
                }
                looked = true;
            }
            // This is reached after `AddModelWait`, about 1800 looks at 100 ms each.
            return "It took too long to open " + Path.GetFileName(file) + ".";
        }

        /// While the assistant works, moving stops and the model commands check again whether
        /// they can run.
        void IModelAiHost.SetBusy(bool busy)
        {
            aiBusy = busy;
            // Going busy stops any moving. Going idle only re-announces it.
            if (busy) EndMoving(); else RaiseMoving();
            RaisePropertyChanged(nameof(NewBodyWhyNot));
            RaisePropertyChanged(nameof(AddToWhyNot));
            OpenModelCommand.RaiseCanExecuteChanged();
            AddModelCommand.RaiseCanExecuteChanged();
            ReloadCommand.RaiseCanExecuteChanged();
            NewBodyCommand.RaiseCanExecuteChanged();
            AddToBodyCommand.RaiseCanExecuteChanged();
        }


        /// The colours bodies are given, in turn.
        private static readonly Color[] BodyPalette =
        {
            Color.FromRgb(0x6F, 0xA8, 0xDC), Color.FromRgb(0x93, 0xC4, 0x7D),
            Color.FromRgb(0xC2, 0x7B, 0xA0), Color.FromRgb(0x95, 0x75, 0xCD),
            Color.FromRgb(0x76, 0xC7, 0xC0), Color.FromRgb(0xB4, 0xA7, 0xD6),
            Color.FromRgb(0xA4, 0xC2, 0xF4), Color.FromRgb(0xB6, 0xD7, 0xA8),
        };
        /// A neutral colour for the ground.
        private static readonly Color GroundDot = Color.FromRgb(0x9E, 0x9E, 0x9E);

        private static readonly HashSet<string> JointShape = new HashSet<string>
        {
            "Kind", "ParentBody", "ChildBody", "OriginX", "OriginY", "OriginZ",
            "DirectionX", "DirectionY", "DirectionZ", "Minimum", "Maximum", "Passive", "Type",
            "SecondX", "SecondY", "SecondZ", "SecondOnParent", "CentreX", "CentreY", "CentreZ",
            "Lead", "FollowsJoint", "FollowRatio",
        };
        private static readonly HashSet<string> DriveMapping = new HashSet<string>
        {
            "AxisId", "Scale", "Offset", "Invert", "Drives", "Passive", "FollowsJoint", "FollowRatio",
        };

        /// One for a part that isn't in a body yet, nought otherwise.
        private int UnboundCount(PartNode p)
        {
            // Summed over parts, this gives the number of unbound parts. With no rig, every part
            // counts as 0.
            if (rig == null || rig.BodyOf(p.Row.Key) != null) return 0;
            return 1;
        }

        private sealed class AddedRead
        {
            public string Stamp;
            public ModelScene Scene;
            public MateSet Mates;
            public string Problem;
        }

        /// Where the model is shown.
        internal enum ModelHost { None, Window, Pane }

        /// Where a model is placed and which way is up.
        private struct ModelPlace
        {
            public Vector3D Shift;
            public Vector3D Turn;
            public ModelUp Up;
        }

        /// What the Parts list is sorted by.
        internal enum PartsOrder { File, Name, Body }
    }
}
