using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using log4net;
using CyreNia.Model;
using CyreNia.Properties;
using CyreNia.Services;

namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        public bool PanelsShown { get { return !PanelsFolded; } }

        /// <summary>The rig of record — when set it owns the model: bodies, joints, colours, cables and
        /// snapshots. The scene is the geometry it carries, played onto the chart.</summary>
        public ModelRig Rig { get { return rig; } }

        /// <summary>
        /// A scene with no parts counts as no model.
        /// </summary>
        public bool HasModel { get { return scene != null && scene.Parts.Count > 0; } }

        /// <summary>The rig's title: the first model's name, and how many more models the rig has.</summary>
        public string ModelName
        {
            get
            {
                if (!HasAnyModel()) { return "No model"; }
                int others = rig.Models.Count;
                // With no rig file, the first entry in Models leads and is not counted again.
                // Example: three models give "name + 2 models".
                if (rig.ModelFile.Length == 0) { return ModelNameOf(rig.Models[0].Number) + (others == 1 ? "" : " + " + (others - 1) + (others == 2 ? " model" : " models")); }
                // With a rig file, every entry in Models is an extra. Example: the file plus two
                // entries give "name + 2 models".
                return (rig.FirstName.Length > 0 ? rig.FirstName : Path.GetFileName(rig.ModelFile)) + (others == 0 ? "" : " + " + others + (others == 1 ? " model" : " models"));
            }
        }

        /// <summary>The first model's own name, alone, where <see cref="ModelName"/> is the rig's. Empty before
        /// there is a rig.</summary>
        public string FirstModelName { get { return ModelNameOf(1); } }

        /// <summary>What a model calls itself: the first model takes the rig's stored name and, failing that,
        /// its file's; the others take their own name and, failing that, their file's.</summary>
        public string ModelNameOf(int number)
        {
            if (rig == null) { return string.Empty; }
            if (number <= 1)
            {
                return rig.FirstName.Trim().Length > 0 ? rig.FirstName.Trim()
                    : Path.GetFileNameWithoutExtension(rig.ModelFile);
            }
            RigModel extra = rig.Model(number);
            if (extra == null) { return string.Empty; }
            return extra.Name.Trim().Length > 0 ? extra.Name.Trim() : Path.GetFileNameWithoutExtension(extra.File);
        }

        /// <summary>The parts list's entries, the first model's under its name, with the rig's part groups.</summary>
        private IList<PartListEntry> BuildPartEntries()
        {
            string name = null;
            // The parts list gets a model 1 heading only when model 1 is among the cards.
            // Otherwise the name stays null.
            if (scene != null && ModelNumbers().Contains(1))
            {
                name = ModelNameOf(1);
                // A model 1 with neither a name nor a file name still gets a heading.
                if (name.Length == 0) { name = "Model"; }
            }
            return PartGroups.Build(scene, rig != null ? rig.PartGroups : null, name);
        }

        /// <summary>Tells everything that shows a model's name that the names changed.</summary>
        private void RaiseModelNames()
        {
            RaisePropertyChanged("ModelName");
            RaisePropertyChanged("FirstModelName");
            RefreshNodes(); // Rows under a model's row and the parts list use the names too.
            foreach (PartGroupNode node in groupNodes.Where(g => g.IsModel)) { node.Refresh(); }
            // Rejoin runs only when there are added models.
            if (rig != null && rig.Models.Count > 0) { Rejoin(); }
        }

        /// <summary>Models can be opened, added or removed while there is a rig and no AI answer is being
        /// worked on.</summary>
        public bool CanChangeModels { get { return rig != null && !aiBusy; } }
        private bool CanAddModel() { return CanChangeModels; }

        /// <summary>One button: adds a model, or opens the first while there is none.</summary>
        private void AddOrOpenModel()
        {
            if (HasAnyModel()) { AddModel(); return; }
            OpenModel();
        }

        /// <summary>The button's text: open while there is no model, add once there is.</summary>
        public string AddModelText { get { return HasAnyModel() ? "Add model..." : "Open a model..."; } }

        /// <summary>The first model's file browse: opens a model in its place.</summary>
        internal void ChangeFirstFile() { OpenModel(); }

        /// <summary>STEP or GLB files dropped on the window or the chart: with no model yet the first is opened
        /// as the rig's, the rest are added as models. Other files are named in the status.</summary>
        internal void DropModels(IList<string> paths)
        {
            if (!CanChangeModels || paths == null) { return; }
            List<string> files = paths.Where(ModelAiViewModel.IsModelFile).ToList();
            // Only names are kept for the status, not full paths.
            List<string> others = paths.Where(p => !ModelAiViewModel.IsModelFile(p)).Select(Path.GetFileName).ToList();
            Log.Info("Model: dropped " + string.Join(", ", paths.Select(Path.GetFileName)));
            foreach (string file in files)
            {
                // Once the first file is opened as the rig's, HasAnyModel holds, so the remaining
                // files are added as models.
                if (HasAnyModel()) { AddModel(file); } else { OpenFirstModel(file); }
            }
            if (others.Count > 0) { Status = "Only STEP or GLB files can be dropped here: " + string.Join(", ", others) + "."; }
        }

        /// <summary>The card for model <paramref name="number"/>; models past the first carry their entry in
        /// the rig.</summary>
        internal ModelCard ModelCardFor(int number)
        {
            // Model 1's card has no rig entry and reads the rig itself.
            return new ModelCard(this, number, number <= 1 || rig == null ? null : rig.Model(number));
        }

        /// <summary>Why a model didn't open, for its header to say instead of its parts. Empty when it
        /// opened — or was never opened.</summary>
        public string ModelProblem(int number)
        {
            string problem;
            return modelProblems.TryGetValue(number, out problem) ? problem : string.Empty;
        }

        /// <summary>How many parts the model's file brought to the scene, 'Not opened' for a file that failed.
        /// Empty before there is a scene.</summary>
        public string ModelPartsText(int number)
        {
            if (scene == null) { return string.Empty; }
            if (ModelProblem(number).Length > 0) { return "Not opened"; }
            // Model 1's parts carry no number in their key, so NumberOf gives 0 for them.
            int n = scene.Parts.Count(p => RigModel.NumberOf(p.Key) == (number <= 1 ? 0 : number));
            return n + (n == 1 ? " part" : " parts");
        }

        /// <summary>The numbers a rig's cards run from: the first model, when the rig has its file or its parts
        /// are among the scene's — then the extras', in order. Empty with no rig.</summary>
        internal IList<int> ModelNumbers()
        {
            List<int> numbers = new List<int>();
            if (rig == null) { return numbers; }
            // Model 1 counts when the rig names a file or the scene holds any part whose key isn't
            // an added model's key.
            if (rig.ModelFile.Length > 0 || (scene != null && scene.Parts.Any(p => !RigModel.IsAddedKey(p.Key))))
            { numbers.Add(1); }
            numbers.AddRange(rig.Models.Select(m => m.Number));
            return numbers;
        }

        /// <summary>The keys of the parts that came from model <paramref name="number"/>'s file.</summary>
        internal IEnumerable<string> PartKeysOfModel(int number)
        {
            return PartsOf(number).Select(p => p.Key).ToList();
        }

        /// <summary>The scene's parts that came from model <paramref name="number"/>'s file. Model 1
        /// is the rig's own scene — parts without the number in their key. May be empty: a file can load nothing.</summary>
        private IEnumerable<ModelPart> PartsOf(int number)
        {
            if (scene == null) { return Enumerable.Empty<ModelPart>(); }
            int n = number <= 1 ? 0 : number;
            return scene.Parts.Where(p => RigModel.NumberOf(p.Key) == n);
        }

        /// <summary>Model <paramref name="number"/>'s own size, read from its parts.</summary>
        public string ModelSizeText(int number) { return SizeTextOf(Box(PartsOf(number))); }

        /// <summary>Model <paramref name="number"/>'s own unit read from its size: empty with no rig
        /// or no parts and where the size reads as that unit already. Model 1 is the rig's own unit.</summary>
        public string ModelUnitsNote(int number)
        {
            if (rig == null) { return string.Empty; }
            Rect3D box = Box(PartsOf(number));
            if (box.IsEmpty) { return string.Empty; }
            RigModel add = number <= 1 ? null : rig.Model(number);
            if (number > 1 && add == null) { return string.Empty; }
            // The check reads the longest side in millimetres. An added model is judged by its own
            // unit, model 1 by the rig's.
            return ModelUnitsCheck.Note(Math.Max(box.SizeX, Math.Max(box.SizeY, box.SizeZ)) * Mm, add != null ? add.LengthUnit : rig.LengthUnit);
        }

        /// <summary>The first model with a unit-check note. 0 when no model reads as a wrong unit — which
        /// includes a file whose parts the chart hasn't drawn yet.</summary>
        public int UnitsNoteModel { get { return ModelNumbers().FirstOrDefault(n => ModelUnitsNote(n).Length > 0); } }

        private void AddModel()
        {
            if (rig == null) { return; }
            string dir = Settings.Default.ModelFolder;
            // A stored folder that is gone falls back to the rig file's folder, or to none.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            { dir = rig.ModelFile.Length > 0 ? Path.GetDirectoryName(rig.ModelFile) : ""; }
            string file = dialogService.ShowOpenFileDialog(dir, ModelFileFilter);
            if (string.IsNullOrWhiteSpace(file)) { return; }
            Settings.Default.ModelFolder = Path.GetDirectoryName(file); // A dropped file leaves this as it was.
            Settings.Default.Save();
            AddModel(file);
        }

        /// <summary>Adds <paramref name="file"/> as a new model of the rig, with the rig's up direction, and
        /// chooses its card.</summary>
        internal RigModel AddModel(string file)
        {
            BeginBatch();
            EndPicking();
            EndJog(); // A jog prepared against the rig being added to is put away first.
            // A rig must already be set: callers reach this only through a rig check or
            // CanChangeModels.
            RigModel inRig = rig.NewModel(file, null);
            inRig.LengthUnit = ModelLengthUnit.Metres; // A raw STEP carries no units, so the new model starts as metres.
            inRig.Up = rig.Up;
            // These numbers are noted before the model joins rig.Models.
            placeOnLoad.Add(inRig.Number); // Placed once its file is read.
            if (!StepConverter.IsStep(file)) { guessUnits.Add(inRig.Number); } // A file that isn't STEP has its unit guessed once its parts arrive.
            chosenIdentity = "model:" + inRig.Number; // The card opens for what was just put on screen, not for the rig.
            Log.Info("Model: added " + file + " as model " + inRig.Number);
            rig.Models.Add(inRig);
            EndBatch();
            return inRig;
        }

        /// <summary>Removes <paramref name="model"/>, asking first what goes with it. Undo puts it back.</summary>
        internal void RemoveModel(RigModel model)
        {
            if (rig == null || model == null) { return; }
            RemoveModel(model.Number);
        }

        /// <summary>Model <paramref name="number"/>, any of them — model 1 the rig's own file. Removing
        /// model 1 promotes the next into its place (<see cref="ModelRig.RemoveFirstModel"/>). What goes with
        /// the model is asked first.</summary>
        internal void RemoveModel(int number)
        {
            // This is checked again here because the command can arrive after the state has
            // changed.
            if (!CanChangeModels || !ModelNumbers().Contains(number)) { return; }
            RigRemoval taken = rig.RemovalOf(number, InsideModel(number));
            if (!dialogService.ConfirmDialog(RemoveQuestion(number, taken), "Remove", "Cancel", MessageKind.Warning)) { return; }
            BeginBatch();
            EndPicking();
            EndJog(); // A jog prepared against the model being removed is put away first.
            if (movingModel == number) { EndMoving(); }
            if (number <= 1)
            {
                string removedFile = rig.ModelFile;
                guessFirst = false; // The removed file's unit needs no guess any more.
                // The flag is reset in finally, so a throw from RemoveFirstModel can't leave unit
                // questions silenced.
                unitsQuiet = true;
                try { rig.RemoveFirstModel(taken); }
                finally { unitsQuiet = false; } // The next file open asks afresh.
                Log.Info("Model: removed the first model (" + removedFile + ")");
            }
            else
            {
                RigModel extra = rig.Model(number);
                string removedFile = extra.File;
                rig.RemoveModel(extra, taken);
                placeOnLoad.Remove(number); // Nothing left to place once the file's gone.
                guessUnits.Remove(number);
                modelProblems.Remove(number); // And with it what it didn't open with: nothing is left to say that.
                Log.Info("Model: removed model " + number + " (" + removedFile + ")");
            }
            // The numbers are re-read rather than assumed: removing model 1 promoted the next past it, so the
            // chosen card's number is 'model:1' now, not what the question was asked about.
            IList<int> rest = ModelNumbers();
            // With no model left, the ground's card is chosen.
            chosenIdentity = rest.Count > 0 ? "model:" + rest[0] : "ground";
            EndBatch();
        }

        /// <summary>Says what removing <paramref name="number"/> takes with it — the parts, the mates, and the
        /// bodies, joints, cables and groups made of them.</summary>
        private string RemoveQuestion(int number, RigRemoval removal)
        {
            System.Func<string, bool> its = ModelRig.KeysOfModel(number);
            int parts = PartsOf(number).Count();
            // Mates counted are both the placed ones and those left out. Without a mates set there
            // are none to count.
            int mates = matesSet == null ? 0
                      : matesSet.Mates.Count(m => its(m.Key)) + matesSet.LeftOut.Count(l => its(l.Key));
            List<string> made = new List<string>();
            if (parts > 0) { made.Add(Counted(parts, "part")); }
            if (mates > 0) { made.Add(Counted(mates, "mate")); }
            List<string> taken = new List<string>();
            if (removal.Bodies.Count > 0) { taken.Add(Counted(removal.Bodies.Count, "body", "bodies")); }
            if (removal.Joints.Count > 0) { taken.Add(Counted(removal.Joints.Count, "joint")); }
            if (removal.Cables.Count > 0) { taken.Add(Counted(removal.Cables.Count, "cable")); }
            if (removal.Groups.Count > 0) { taken.Add(Counted(removal.Groups.Count, "group")); }
            string text = "Remove " + ModelNameOf(number) + " from the rig?";
            if (made.Count > 0) { text += " Its " + AndList(made) + " are deleted with it"; }
            // Example: "Remove X from the rig? Its 3 parts and 2 mates are deleted with it, along
            // with 1 body made of them. The other models stay where they are. Undo puts it back."
            if (taken.Count > 0) { text += (made.Count > 0 ? ", along with " : " Deleted with it: ") + AndList(taken) + " made of them"; }
            if (made.Count > 0 || taken.Count > 0) { text += "."; }
            // The model hasn't been removed yet, so a count of 1 means it is the rig's last.
            return text + (ModelNumbers().Count == 1
                    ? " Then the rig has no model until you open one."
                    : " The other models stay where they are.")
                + " Undo puts it back.";
        }

        /// <summary>
        /// Example: Counted(2, "body", "bodies") gives "2 bodies", and Counted(1, "joint") gives "1
        /// joint".
        /// </summary>
        private static string Counted(int n, string one, string many = null) { return n + " " + (n == 1 ? one : many ?? (one + "s")); }

        /// <summary>
        /// Example: ["a", "b", "c"] gives "a, b and c". One item stands alone, and an empty list
        /// gives "".
        /// </summary>
        private static string AndList(IList<string> items)
        {
            return items.Count <= 1 ? string.Join(", ", items)
                : string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
        }

        /// <summary>Whether a cable's stored position lay on model <paramref name="number"/>'s own bounds,
        /// padded by 2% of its size but at least a millimetre. Null when the model has nothing loaded.</summary>
        private System.Func<RigCableAnchor, bool> InsideModel(int number)
        {
            Rect3D box = Rect3D.Empty;
            foreach (ModelPart part in PartsOf(number)) { box.Union(part.Bounds); }
            // With no parts loaded, null is returned rather than a test that would accept nothing.
            if (box.IsEmpty) { return null; }
            double mm = Mm;
            // Part bounds are scaled by Mm into millimetres, the same units as the anchors they
            // are tested against.
            box = new Rect3D(box.X * mm, box.Y * mm, box.Z * mm, box.SizeX * mm, box.SizeY * mm, box.SizeZ * mm);
            // Example: a model 300 mm on its longest side pads by 6 mm, while one 20 mm long pads
            // by the 1 mm floor.
            double pad = Math.Max(1.0, 0.02 * Math.Max(box.SizeX, Math.Max(box.SizeY, box.SizeZ)));
            return a => a.X >= box.X - pad && a.X <= box.X + box.SizeX + pad
                     && a.Y >= box.Y - pad && a.Y <= box.Y + box.SizeY + pad
                     && a.Z >= box.Z - pad && a.Z <= box.Z + box.SizeZ + pad;
        }

        /// <summary>Whether model <paramref name="number"/> can be removed now.</summary>
        internal bool CanRemoveModel(int number)
        {
            return CanChangeModels && ModelNumbers().Contains(number);
        }

        /// <summary>Which model is on Move: the one the cards' switch reads, and the one a drag in the
        /// chart carries — only one at a time.</summary>
        public int MovingModel { get { return movingModel; } }

        /// <summary>Only models past the first move, while the pane is in the window, no AI answer is being
        /// worked on and the model opened.</summary>
        internal bool CanMoveModel(int number)
        {
            return number > 1 && rig != null && rig.Model(number) != null && !aiBusy && InWindow
                && ModelProblem(number).Length == 0; // A model that didn't open has nothing to move.
        }

        /// <summary>The card's Move switch: on for this model, off all the way, or off for what it was on for.
        /// One at a time; the chart lets a model be dragged only while the pane is in the window.</summary>
        internal void SetMoving(int number, bool on)
        {
            // Turning on moves this model, or clears Move when it can't move. Turning off clears
            // Move only if it was on this model, and otherwise keeps whatever was moving.
            int next = on ? (CanMoveModel(number) ? number : 0) : movingModel == number ? 0 : movingModel;
            // Even with nothing to change, the card is refreshed so its switch snaps back to the
            // real state.
            if (next == movingModel) { RaiseMoving(); return; } // Refresh a card whose state changed behind its back.
            movingModel = next;
            // The chart allows dragging only while the pane is in the window; elsewhere it gets 0
            // even though movingModel keeps the number.
            if (chart != null) { chart.MovableModel = InWindow ? movingModel : 0; }
            Log.Info(next > 0 ? "Model: Move on for " + ModelNameOf(next) : "Model: Move off");
            RaiseMoving();
        }

        /// <summary>
        /// This does nothing while no model is on Move.
        /// </summary>
        private void EndMoving() { if (movingModel != 0) { SetMoving(movingModel, false); } }

        private void RaiseMoving()
        {
            RaisePropertyChanged("MovingModel");
            ModelCard card = ChosenCard();
            if (card != null) { card.RaiseMoving(); }
        }

        /// <summary>The card the Model tab is showing, whether its node or the parts list is the selection.</summary>
        private ModelCard ChosenCard()
        {
            ModelRowNode row = selectedNode as ModelRowNode;
            if (row != null) { return row.Card; }
            PartGroupNode group = selectedNode as PartGroupNode;
            return group == null ? null : group.Card;
        }

        private void Chart_PlanesShownChanged(object sender, EventArgs e)
        {
            bool on = ((ModelSceneChart)sender).PlanesShown;
            Settings.Default.ModelPlanesShown = on;
            Settings.Default.Save();
            Log.Info("Model: the X, Y and Z planes " + (on ? "shown" : "hidden")); // Toggled from inside the chart.
        }

        private void Chart_ModelDragged(object sender, ModelDragEventArgs e)
        {
            Dragged(e.Number, e.Shift, e.Done);
        }

        /// <summary>A drag that carries a model: each step only draws the model's parts shifted
        /// (<c>DrawDrag</c>); the release writes the model's place once. A drag that comes back round to where
        /// it began writes nothing, an undo step nobody asked for.</summary>
        internal void Dragged(int number, Vector3D shift, bool done)
        {
            // Mid-drag only the drawing changes; the model's stored place is untouched until
            // release.
            if (!done) { dragModel = number; dragShift = shift; DrawDrag(); return; }
            RigModel model = rig == null ? null : rig.Model(number);
            // Rounded to hundredths of a millimetre, so the write and the readout that answers it agree.
            double newX = model == null ? 0d : Math.Round(model.X + shift.X, 2);
            double newY = model == null ? 0d : Math.Round(model.Y + shift.Y, 2);
            double newZ = model == null ? 0d : Math.Round(model.Z + shift.Z, 2);
            // A drag that rounds back to the model's own place writes nothing. Clearing the shift
            // and redrawing returns the parts to the posed place.
            if (model == null || (newX == model.X && newY == model.Y && newZ == model.Z)) { dragModel = 0; dragShift = new Vector3D(); DrawDrag(); return; }
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Model: {0} dragged from ({1:0.##}, {2:0.##}, {3:0.##}) to ({4:0.##}, {5:0.##}, {6:0.##}) mm",
                ModelNameOf(number), model.X, model.Y, model.Z, newX, newY, newZ));
            dragModel = number;
            dragShift = shift;
            // The batch wraps the three writes, so X, Y and Z change together as one step.
            BeginBatch();
            model.X = newX;
            model.Y = newY;
            model.Z = newZ;
            EndBatch();
            // A card whose numbers read the dragged model shows its new place.
            ModelCard card = ChosenCard();
            if (card != null) { card.RaisePlace(); }
        }

        /// <summary>Plays the drag over the model's own parts (<see cref="WithDrag"/>).</summary>
        private void DrawDrag()
        {
            if (chart == null || scene == null) { return; }
            chart.Pose(WithDrag(posedParts));
        }

        /// <summary>The model's drag as a shift. Zero outside a drag.</summary>
        internal Vector3D DragShown { get { return dragShift; } }

        /// <summary>The pose the chart plays, with the dragged model's parts shifted by the drag; the pose
        /// itself is left as it is.</summary>
        private IDictionary<string, Matrix3D> WithDrag(Dictionary<string, Matrix3D> byPart)
        {
            // With no drag in play the same dictionary is returned, not a copy.
            if (dragModel == 0 || dragShift.LengthSquared == 0 || scene == null) { return byPart; }
            Dictionary<string, Matrix3D> shown = new Dictionary<string, Matrix3D>(byPart);
            foreach (ModelPart part in scene.Parts)
            {
                if (RigModel.NumberOf(part.Key) != dragModel) { continue; }
                Matrix3D matrix;
                // A part missing from the pose starts from identity, so it still takes the shift.
                if (!byPart.TryGetValue(part.Key, out matrix)) { matrix = Matrix3D.Identity; }
                // Matrix3D is a struct, so the translation changes the local copy, appended after
                // the part's own transform.
                matrix.Translate(dragShift);
                shown[part.Key] = matrix;
            }
            return shown;
        }

        /// <summary>Where a model sits: its shift, turn and up direction.</summary>
        private static ModelPlace PlaceOf(RigModel model)
        {
            return new ModelPlace
            {
                Shift = new Vector3D(model.X, model.Y, model.Z),
                Turn = new Vector3D(model.TurnX, model.TurnY, model.TurnZ),
                Up = model.Up
            };
        }

        /// <summary>Remembers every model's place, for telling what a later change of one moved.</summary>
        private void NotePlaces()
        {
            places.Clear();
            if (rig == null) { return; }
            foreach (RigModel model in rig.Models) { places[model] = PlaceOf(model); }
        }

        private static bool IsPlaceName(string name)
        {
            return name == "X" || name == "Y" || name == "Z" || name == "TurnX" || name == "TurnY" || name == "TurnZ" || name == "Up";
        }

        /// <summary>A model's place changed: what is fixed to it moves with it, unless a snapshot is being put
        /// back or the model is placed where it already lay.</summary>
        private void FollowPlace(RigModel model)
        {
            ModelPlace now = PlaceOf(model);
            ModelPlace was;
            // A model seen for the first time only has its place recorded. Nothing is carried
            // until there is an earlier place to move from.
            if (places.TryGetValue(model, out was) && !restoring && !placingAsIs) { CarryRig(model.Number, was, now); }
            places[model] = now;
        }

        /// <summary>Moves the joints and cable points on model <paramref name="number"/>'s own bodies from its
        /// old place to its new one. Joints to a body of another model stay where they are.</summary>
        private void CarryRig(int number, ModelPlace was, ModelPlace now)
        {
            if (rig == null) { return; }
            // Each place's rotation is its own turn composed with the turn from its up direction
            // to the rig's. Both sides must be built the same way, or an unchanged model would
            // still move its joints.
            Rotation3 from = ModelJoin.TurnOf(was.Turn) * ModelJoin.UpTurn(was.Up, rig.Up);
            Rotation3 to = ModelJoin.TurnOf(now.Turn) * ModelJoin.UpTurn(now.Up, rig.Up);
            System.Func<Vector3D, Vector3D> turn = v => to.Apply(from.ApplyTransposed(v));
            // A point goes back by the old shift, is turned back out of the old turn (a rotation's
            // transpose undoes it) and into the new one, then takes the new shift. With no turn
            // change and the shift going from (0,0,0) to (10,0,0), a point at (5,0,0) lands at
            // (15,0,0).
            System.Func<Point3D, Point3D> carry = p => new Point3D() + now.Shift + turn(p - new Point3D() - was.Shift);
            // Only bodies made entirely of this model's parts count. A body with no parts, or one
            // mixing models, is left where it is.
            HashSet<Guid> mine = new HashSet<Guid>(rig.Bodies
                .Where(b => b.Parts.Count > 0 && b.Parts.All(k => RigModel.NumberOf(k) == number))
                .Select(b => b.Id));
            if (mine.Count == 0) { return; }
            int joints = 0;
            int points = 0;
            BeginBatch();
            foreach (RigJoint joint in rig.Joints.ToList())
            {
                if (!mine.Contains(joint.ChildBody)) { continue; }
                // A joint whose parent is another model's body stays put. A joint with no parent
                // (Guid.Empty) moves with its child.
                if (joint.ParentBody != Guid.Empty && !mine.Contains(joint.ParentBody)) { continue; }
                Point3D origin = carry(new Point3D(joint.OriginX, joint.OriginY, joint.OriginZ));
                Vector3D direction = turn(new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ));
                // Directions are only turned, never shifted. Origins and centres are points and
                // take the shift too.
                Vector3D second = turn(new Vector3D(joint.SecondX, joint.SecondY, joint.SecondZ));
                joint.OriginX = origin.X;
                joint.OriginY = origin.Y;
                joint.OriginZ = origin.Z;
                joint.DirectionX = direction.X;
                joint.DirectionY = direction.Y;
                joint.DirectionZ = direction.Z;
                joint.SecondX = second.X;
                joint.SecondY = second.Y;
                joint.SecondZ = second.Z;
                // Only arc slots carry a centre, and it is a point like the origin.
                if (joint.Type == RigJointType.ArcSlot)
                {
                    Point3D centre = carry(new Point3D(joint.CentreX, joint.CentreY, joint.CentreZ));
                    joint.CentreX = centre.X;
                    joint.CentreY = centre.Y;
                    joint.CentreZ = centre.Z;
                }
                joints++;
            }
            foreach (RigCable cable in rig.Cables.ToList())
            {
                IList<RigCableAnchor> anchors = cable.Anchors;
                if (!anchors.Any(a => mine.Contains(a.Body))) { continue; }
                List<RigCableAnchor> moved = new List<RigCableAnchor>();
                foreach (RigCableAnchor anchor in anchors)
                {
                    // Anchors on other bodies are kept as they were and in their order, so the
                    // cable's path keeps its sequence.
                    if (!mine.Contains(anchor.Body)) { moved.Add(anchor); continue; }
                    Point3D at = carry(new Point3D(anchor.X, anchor.Y, anchor.Z));
                    moved.Add(new RigCableAnchor(anchor.Body, at.X, at.Y, at.Z));
                    points++;
                }
                cable.SetAnchors(moved);
            }
            EndBatch();
            if (joints + points > 0)
            {
                Log.Info("Model: " + joints + " joint(s) and " + points + " cable point(s) moved with " + ModelNameOf(number));
            }
        }

        /// <summary>Folds or unfolds both panels.</summary>
        private void Fold()
        {
            PanelsFolded = !PanelsFolded;
        }

        /// <summary>The rig tree and the properties card fold on their own; both folded is what
        /// <see cref="PanelsFolded"/> was. The folds are remembered in the settings.</summary>
        public bool TreeFolded
        {
            get { return treeFolded; }
            set { SetFolds(value, cardFolded); }
        }

        public bool CardFolded
        {
            get { return cardFolded; }
            set { SetFolds(treeFolded, value); }
        }

        public bool TreeShown { get { return !treeFolded; } }
        public bool CardShown { get { return !cardFolded; } }

        /// <summary>The rail's states, told apart for the hover colours.</summary>
        public bool TreeRail { get { return treeFolded && !cardFolded; } }
        public bool CardRail { get { return cardFolded && !treeFolded; } }
        public bool OneRail { get { return treeFolded && cardFolded; } }

        /// <summary>What the folded rails read.</summary>
        public string TreeRailText { get { return ShowsParts ? "PARTS" : "RIG"; } }
        public string CardRailText { get { return AiOpen ? "AI" : "PROPERTIES"; } }

        private void SetFolds(bool tree, bool card)
        {
            // An unchanged pair neither saves the settings nor raises events.
            if (tree == treeFolded && card == cardFolded) { return; }
            treeFolded = tree;
            cardFolded = card;
            Settings d = Settings.Default;
            d.ModelTreeFolded = tree;
            d.ModelCardFolded = card;
            // The combined setting reads as folded only when both are.
            d.ModelPanelsFolded = tree && card; // The old setting, of both cards together.
            d.Save();
            foreach (string name in new[] { "TreeFolded", "CardFolded", "PanelsFolded", "PanelsShown",
                                            "TreeShown", "CardShown", "TreeRail", "CardRail", "OneRail" })
            { RaisePropertyChanged(name); }
        }
        private void FoldTree() { TreeFolded = !TreeFolded; }
        private void FoldCard() { CardFolded = !CardFolded; }

        /// <summary>Whether the tree column shows the parts list rather than the rig tree.</summary>
        public bool ShowsParts { get { return showsParts; } set { if (!value || showsParts) { return; } showsParts = true; RaisePropertyChanged("ShowsParts"); RaisePropertyChanged("ShowsRig"); RaisePropertyChanged("TreeRailText"); } }
        public bool ShowsRig { get { return !showsParts; } set { if (!value || !showsParts) { return; } showsParts = false; RaisePropertyChanged("ShowsParts"); RaisePropertyChanged("ShowsRig"); RaisePropertyChanged("TreeRailText"); } }

        /// <summary>The pane's status line.</summary>
        public string Status
        {
            get { return status ?? string.Empty; }
            private set
            {
                // Dependents are raised only when the text really changed.
                if (!Set(ref status, value)) { return; }
                foreach (string name in new[] { "PaneText", "HasStatus", "HasStatusNote", "EmptyViewText", "EmptyViewTitle" })
                { RaisePropertyChanged(name); }
            }
        }

        public bool HasStatus { get { return !string.IsNullOrEmpty(status); } }

        /// <summary>The footer shows the status only with a model in hand; without one the empty view says it.</summary>
        public bool HasStatusNote { get { return HasModel && HasStatus; } }

        public string EmptyViewText
        {
            // A missing file is named before any status, and the status before the default prompt.
            get { return ModelFileMissing ? rig.ModelFile + "\nPut the file back and Reload, or open the model's file where it is now."
                : string.IsNullOrEmpty(Status) ? "Open the rig's STEP or GLB file." : status; }
        }

        public string EmptyViewTitle
        {
            // Order matters: with no rig file the extras' state decides, and a first load in
            // progress outranks a missing file.
            get { return !HasAnyModel() ? "No model yet"
                : !HasModelFile() ? (modelProblems.Count <= 0 ? "Opening the models..." : "The models couldn't be opened")
                : loadingFirst ? "Opening the model..."
                : ModelFileMissing ? "The model file isn't there"
                : "The model couldn't be opened"; }
        }

        /// <summary>A file the rig comes from and that isn't there, so an empty chart can say what the matter
        /// is rather than sit waiting for a load that isn't coming.</summary>
        private bool ModelFileMissing { get { return HasModelFile() && !loadingFirst && !File.Exists(rig.ModelFile); } }

        private void ClearStatus() { Status = string.Empty; }

        public string ModelHelp
        {
            get { return (rig != null && rig.ModelFile.Length > 0 ? rig.ModelFile + "\n" + (HasModel ? PartsText + "\n\n" : "\n") : string.Empty)
                    + "A STEP (.step, .stp) or GLB of the assembly. Export it at its zero pose, every axis at 0: each body then moves from where it is in the file. Drop STEP or GLB files on the window to open or add them."
                + (HasColourNote ? "\n\n" + ColourNote : string.Empty); }
        }

        public string ColourNote { get { return colourNote ?? string.Empty; } private set { if (Set(ref colourNote, value)) { RaisePropertyChanged("HasColourNote"); RaisePropertyChanged("ModelHelp"); } } }
        public bool HasColourNote { get { return !string.IsNullOrEmpty(colourNote); } }

        public string PartsText
        {
            get { return scene == null ? string.Empty : scene.Parts.Count + (scene.Parts.Count == 1 ? " part · " : " parts · ")
                    + scene.TriangleCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " triangles"; }
        }

        public string SizeText { get { return scene == null ? string.Empty : SizeTextOf(scene.Bounds); } }
    }
}
