using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using GalaSoft.MvvmLight.CommandWpf;
using log4net;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    /// <summary>View model for the rig's 3d model</summary>
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        #region Size
        /// <summary>The three sides of the model's view, as text; in the units it's shown in</summary>
        private string SizeTextOf(Rect3D b)
        {
            // An empty box gives an empty text, not "0 × 0 × 0".
            if (b.IsEmpty)
                return string.Empty;
            var mm = Mm;
            var sides = new[] { ShownLength(b.SizeX * mm), ShownLength(b.SizeY * mm), ShownLength(b.SizeZ * mm) };
            // With Z up the sides read x × y × z; with Y up they read x × z × y. For example, a
            // 0.1 × 0.2 × 0.3 m box with Y up shows "100 × 300 × 200 mm".
            var lengths = Up == ModelUp.Z
                ? new[] { sides[0], sides[1], sides[2] }
                : new[] { sides[0], sides[2], sides[1] };
            // Inches get up to two decimals, millimetres one.
            var format = ShowsInches ? "#,0.##" : "#,0.#";
            return string.Join(" × ", lengths.Select(
                s => s.ToString(format, System.Globalization.CultureInfo.CurrentCulture))) + " " + LengthUnitText;
        }

        /// <summary>A note for a model found to be taken in the wrong length unit</summary>
        public string UnitsNote
        {
            get
            {
                var n = UnitsNoteModel;
                // A model number of 0 means there is no note.
                if (n == 0)
                    return string.Empty;
                var name = ModelNameOf(n);
                // If the model has no name, the note stands alone.
                return name.Length > 0 ? name + " is " + ModelUnitsNote(n) : ModelUnitsNote(n);
            }
        }

        /// <summary>Whether there is a units note to show</summary>
        public bool HasUnitsNote
        {
            get { return UnitsNote.Length > 0; }
        }

        /// <summary>Opens the model whose units are wrong, ready to put right</summary>
        public RelayCommand ShowUnitsNoteModelCommand { get; private set; }

        /// <summary>Opens the model whose units are wrong, ready to put right</summary>
        private void ShowUnitsNoteModel()
        {
            var n = UnitsNoteModel;
            if (n == 0)
                return;
            ShowsRig = true;
            Choose("model:" + n);
        }

        /// <summary>Tells the views the model's size, and its note of it</summary>
        private void RaiseSize()
        {
            RaisePropertyChanged("SizeText");
            RaisePropertyChanged("UnitsNote");
            RaisePropertyChanged("HasUnitsNote");
            RefreshModelCards();
        }

        /// <summary>Whether the rig shows its lengths in inches</summary>
        private bool ShowsInches
        {
            get { return rig != null && rig.ShowsInches; }
        }

        /// <summary>The unit the rig's lengths are shown and taken in: millimetres or inches</summary>
        public string LengthUnitText
        {
            get { return ShowsInches ? "in" : "mm"; }
        }

        /// <summary>One of the rig's lengths, given in millimetres, in the unit it's shown in</summary>
        public double ShownLength(double mm)
        {
            // For example, 254 mm shows as 10 in.
            return ShowsInches ? mm / 25.4 : mm;
        }

        /// <summary>One of the rig's lengths, as shown, in millimetres</summary>
        public double StoredLength(double shown)
        {
            return ShowsInches ? shown * 25.4 : shown;
        }

        /// <summary>Whether the rig keeps its lengths in millimetres, in its current file</summary>
        public bool IsLengthsMm
        {
            get { return !ShowsInches; }
            set
            {
                // Setting false does nothing; the pair is switched by setting the other one true.
                if (value && rig != null)
                    rig.Lengths = RigLengths.Millimetres;
            }
        }

        /// <summary>Whether the rig keeps its lengths in inches, in its current file</summary>
        public bool IsLengthsIn
        {
            get { return ShowsInches; }
            set
            {
                if (value && rig != null)
                    rig.Lengths = RigLengths.Inches;
            }
        }

        /// <summary>The model's largest side in millimetres; 100 without a model</summary>
        public double ModelSizeMm
        {
            get
            {
                // Without a model or bounds, 100 is used as the size.
                if (scene == null || scene.Bounds.IsEmpty)
                    return 100;
                // For example, bounds of 0.2 × 0.5 × 0.1 in metres give 500.
                return Math.Max(scene.Bounds.SizeX, Math.Max(scene.Bounds.SizeY, scene.Bounds.SizeZ)) * Mm;
            }
        }

        /// <summary>The unit the model file is measured in</summary>
        public ModelLengthUnit Units
        {
            get { return rig == null ? ModelLengthUnit.Metres : rig.LengthUnit; }
            set
            {
                // The same unit, or no rig, changes nothing and so keeps the current view.
                if (rig == null || rig.LengthUnit == value)
                    return;
                rig.LengthUnit = value;
                ForgetView();
                RaiseLengths();
                // Mates are matched again because matching takes the unit's millimetres.
                MatchMates();
                Rebuild();
                ShowScene();
            }
        }

        /// <summary>Tells the views the model is measured in a new unit</summary>
        private void RaiseLengths()
        {
            foreach (var n in new[] { "Units", "SizeText", "UnitsNote", "HasUnitsNote", "LengthUnitText", "IsLengthsMm", "IsLengthsIn" })
                RaisePropertyChanged(n);
            RefreshNodes();
            RefreshModelCards();
        }

        /// <summary>Refreshes the cards of the models and of the part groups</summary>
        private void RefreshModelCards()
        {
            foreach (var m in nodes.Values.OfType<ModelRowNode>())
                m.Card.Refresh();
            foreach (var g in groupNodes.Where(g => g.Card != null))
                g.Card.Refresh();
        }

        /// <summary>Which way the model's up is taken to be</summary>
        public ModelUp Up
        {
            get { return rig == null ? ModelUp.Y : rig.Up; }
            set
            {
                // The same way up, or no rig, changes nothing and keeps the view.
                if (rig == null || rig.Up == value)
                    return;
                rig.Up = value;
                ForgetView();
                RaisePropertyChanged("Up");
                RaisePropertyChanged("IsUpY");
                RaisePropertyChanged("IsUpZ");
                RaiseSize();
                ShowScene();
            }
        }

        /// <summary>Whether the model is made to be looked at y up</summary>
        public bool IsUpY
        {
            get { return Up == ModelUp.Y; }
            // Setting false does nothing, as with the length pair.
            set { if (value) Up = ModelUp.Y; }
        }

        /// <summary>Whether the model is made to be looked at z up</summary>
        public bool IsUpZ
        {
            get { return Up == ModelUp.Z; }
            set { if (value) Up = ModelUp.Z; }
        }
        #endregion

        #region Camera
        /// <summary>The camera the chart uses</summary>
        public PathCamera Camera
        {
            get { return camera; }
            set
            {
                if (!Set(ref camera, value))
                    return;
                if (chart != null)
                    chart.Camera = value;
                KeepPreset();
            }
        }

        /// <summary>Keeps the chart's view in the rig while a model is shown; otherwise clears the rig's saved view</summary>
        private void KeepPreset()
        {
            // While a model is shown, the chart's view is kept in the rig; otherwise the rig's
            // saved view is cleared.
            if (chart != null && shownFile != null)
                KeepView();
            else if (rig != null)
                rig.View = null;
        }

        /// <summary>Fits the model in view, and keeps that view</summary>
        private void Fit()
        {
            if (chart == null)
                return;
            chart.FitView();
            KeepView();
        }

        /// <summary>Puts the chart's camera back, and keeps the view</summary>
        public void ResetCamera()
        {
            if (chart != null)
                chart.ApplyCamera();
            KeepPreset();
        }
        #endregion

        #region Loading
        /// <summary>One of the model's length units, in millimetres</summary>
        private double Mm
        {
            get { return Units.ToMillimetres(); }
        }

        /// <summary>Whether there's a model file to show</summary>
        private bool HasModelFile()
        {
            return rig != null && rig.ModelFile.Length > 0;
        }

        /// <summary>Whether any model is to be shown: the rig's own, or added models</summary>
        private bool HasAnyModel()
        {
            return rig != null && (rig.ModelFile.Length > 0 || rig.Models.Count > 0);
        }

        /// <summary>Whether a reload is worth asking for: there's a model to load, and the assistant isn't at work</summary>
        private bool CanReload()
        {
            return HasAnyModel() && !aiBusy;
        }

        /// <summary>Asks for a model file, and loads it</summary>
        private void OpenModel()
        {
            if (rig == null)
                return;
            var start = CyreNia.Properties.Settings.Default.ModelFolder;
            // Without a usable saved folder, the dialog starts in the current model's folder, or
            // with an empty start when the rig has no file.
            if (string.IsNullOrEmpty(start) || !Directory.Exists(start))
                start = rig.ModelFile.Length > 0 ? Path.GetDirectoryName(rig.ModelFile) : "";
            var file = dialogService.ShowOpenFileDialog(start, ModelFileFilter);
            if (string.IsNullOrWhiteSpace(file))
                return;
            // The chosen file's folder is remembered for the next dialog.
            CyreNia.Properties.Settings.Default.ModelFolder = Path.GetDirectoryName(file);
            CyreNia.Properties.Settings.Default.Save();
            OpenFirstModel(file);
        }

        /// <summary>Puts the model's file in the rig: it's taken in metres, its units guessed on reading unless it's a STEP file, and a new file forgets the last one's view</summary>
        private void OpenFirstModel(string file)
        {
            Log.Info("Model: open " + file);
            // The same pattern as in GuessUnits: unitsQuiet is held only while the unit is reset
            // to metres, and it is always cleared.
            unitsQuiet = true;
            try
            {
                rig.LengthUnit = ModelLengthUnit.Metres;
            }
            finally
            {
                unitsQuiet = false;
            }
            // STEP files never have their unit guessed. Only a load that follows OpenFirstModel of
            // another kind of file guesses, because LoadModel clears guessFirst after the first
            // read.
            guessFirst = !StepConverter.IsStep(file);
            // Paths are compared ignoring case, so reopening the same file keeps its saved view.
            if (!string.Equals(file, rig.ModelFile, StringComparison.OrdinalIgnoreCase))
                ForgetView();
            rig.ModelFile = file;
            RaiseLengths();
        }

        /// <summary>Loads the model again, from its file</summary>
        private void Reload()
        {
            LoadModel();
        }

        /// <summary>Reads the model in the background, and shows it when it's there; a new file read during the reading makes the reading give up</summary>
        private async void LoadModel()
        {
            // Each load takes a new generation. Every await below compares it with loadGeneration,
            // and a later LoadModel, Rejoin or UseReadModels raises that, so a read that has been
            // overtaken returns without touching the scene, mates or status.
            loadGeneration = ++loadGeneration;
            var generation = loadGeneration;
            var file = rig != null ? rig.ModelFile : string.Empty;
            RaisePropertyChanged("ModelName");
            RaisePropertyChanged("AddModelText");
            ReloadCommand.RaiseCanExecuteChanged();
            AddModelCommand.RaiseCanExecuteChanged();
            firstRead = null;
            firstMates = null;
            // loadingFirst stays true only while the rig's own file is being read. Rejoin checks
            // it so that it loads rather than joins.
            loadingFirst = file.Length > 0;
            // With no file of its own but with added models, only the join runs, and firstRead
            // stays null.
            if (file.Length == 0 && rig != null && rig.Models.Count > 0)
            {
                firstMatesPath = null;
                firstMatesError = null;
                ColourNote = string.Empty;
                Status = string.Empty;
                try
                {
                    await JoinModels(generation);
                }
                catch (Exception e)
                {
                    Log.Warn("Model: joining the models", e);
                }
                return;
            }
            if (file.Length == 0)
            {
                joinedMeshes = null;
                SetMates(null, null, null);
                SetScene(null);
                Status = "Open the rig's STEP or GLB file.";
                ColourNote = string.Empty;
                SettleUndo();
                return;
            }
            try
            {
                var glb = file;
                var note = string.Empty;
                if (StepConverter.IsStep(file))
                {
                    Status = "Converting the STEP file...";
                    var schema = await Task.Run(() => StepConverter.ReadSchema(file));
                    // The same overtaken-load check follows every await below.
                    if (generation != loadGeneration)
                        return;
                    if (StepConverter.CantHoldColours(schema))
                    {
                        note = Ap203Note;
                        Log.Info("Model: " + file + " is AP203 (" + schema + "), which has no colours");
                    }
                    var converted = await StepConverter.GlbForAsync(file);
                    if (generation != loadGeneration)
                        return;
                    if (converted.Error != null)
                    {
                        NotOpened(file, converted.Error);
                        return;
                    }
                    glb = converted.Glb;
                }
                Status = "Reading the model...";
                string error = null;
                var read = await Task.Run(() => GlbReader.TryRead(glb, out error));
                if (generation != loadGeneration)
                    return;
                if (read == null)
                {
                    NotOpened(file, error);
                    return;
                }
                // The mates file is looked for beside MatesFrom when that is set, otherwise beside
                // the model file.
                var matesPath = MatesFile.Beside(rig.MatesFrom.Length > 0 ? rig.MatesFrom : file);
                MateSet mates = null;
                string matesError = null;
                if (File.Exists(matesPath))
                {
                    Status = "Reading the mates...";
                    mates = await Task.Run(() => LoadMates(matesPath, out matesError));
                    if (generation != loadGeneration)
                        return;
                }
                Status = string.Empty;
                ColourNote = note;
                var guessed = guessFirst ? GuessUnits(Path.GetFileName(file), read, mates != null, rig.LengthUnit, u => rig.LengthUnit = u) : string.Empty;
                guessFirst = false;
                loadingFirst = false;
                firstRead = read;
                firstMates = mates;
                // The path is kept when a mates file was read or failed to read, so a failure can
                // be shown with its path. It is null when there was no mates file.
                firstMatesPath = mates != null || matesError != null ? matesPath : null;
                firstMatesError = matesError;
                // With added models, the join puts the scene up. The guessed-units note is added
                // only if this load is still the current one.
                if (rig.Models.Count > 0)
                {
                    await JoinModels(generation);
                    if (generation == loadGeneration)
                        AddNote(guessed);
                    return;
                }
                joinedMeshes = null;
                modelProblems.Clear();
                BeginBatch();
                // SetMates goes before SetScene, because SetScene calls MatchMates on the new
                // parts.
                SetMates(mates, firstMatesPath, matesError);
                SetScene(read);
                EndBatch();
                AddNote(guessed);
                Log.Info("Model: " + file + ": " + PartsText);
            }
            catch (Exception e)
            {
                // A failure from a load that has been overtaken is dropped, so it can't clear the
                // scene a newer load has put up.
                if (generation != loadGeneration)
                    return;
                loadingFirst = false;
                joinedMeshes = null;
                SetMates(null, null, null);
                SetScene(null);
                // ModelFileException messages are shown as they are; any other error gets a
                // prefix.
                Status = e is ModelFileException ? e.Message : "The model couldn't be opened: " + e.Message;
                ColourNote = string.Empty;
                SettleUndo();
                Log.Warn("Model: " + file + " not opened", e);
            }
        }

        /// <summary>Shows that the model couldn't be opened, and clears the model</summary>
        private void NotOpened(string file, string why)
        {
            loadingFirst = false;
            joinedMeshes = null;
            SetMates(null, null, null);
            SetScene(null);
            Status = why;
            ColourNote = string.Empty;
            SettleUndo();
            Log.Warn("Model: " + file + " not opened: " + why);
        }

        /// <summary>Uses models and mates already read elsewhere: the rig's own, and the added ones by file</summary>
        internal void UseReadModels(ModelScene first, MateSet firstMatesSet, IDictionary<string, System.Tuple<ModelScene, MateSet>> added)
        {
            // Raising the generation makes any load or join still in flight give up, so it can't
            // overwrite the reads handed in here.
            loadGeneration++;
            firstRead = first;
            firstMates = firstMatesSet;
            loadingFirst = false;
            foreach (var kv in added ?? new Dictionary<string, System.Tuple<ModelScene, MateSet>>())
                addedReads[kv.Key] = new AddedRead { Stamp = StampOf(kv.Key), Scene = kv.Value.Item1, Mates = kv.Value.Item2 };
        }

        /// <summary>Guesses a model's length unit from its size, takes it when it differs, and gives the note to show: the first model's in the rig's own unit, an added one's on its own</summary>
        private string GuessUnits(string fileName, ModelScene read, bool hasMates, ModelLengthUnit now, System.Action<ModelLengthUnit> apply)
        {
            var guessed = ModelUnitsCheck.GuessGlb(read, hasMates);
            if (guessed != now)
            {
                // This checks, before the unit changes, whether the rig still matches the undo
                // state last seen. Only then is the guessed unit amended into the current undo
                // snapshot, with undoSeen moved up to it.
                var onTheFile = undoSeen != null && rig != null && new ModelRigMemento(rig).Equals(undoSeen);
                // unitsQuiet is raised only around the change and lowered in finally, so an
                // exception in apply never leaves it set.
                unitsQuiet = true;
                try
                {
                    apply(guessed);
                }
                finally
                {
                    unitsQuiet = false;
                }
                if (onTheFile && !undoSettling)
                {
                    undo.Amend(UndoSnapshot(rig));
                    undoSeen = new ModelRigMemento(rig);
                    RaiseUndo();
                }
                Log.Info("Model: " + fileName + " taken in " + guessed.InWords() + ": in metres it would be over 10 m across");
            }
            return ModelUnitsCheck.GuessNote(fileName, read, guessed);
        }

        /// <summary>Adds a note to the status, unless the status already says it</summary>
        private void AddNote(string note)
        {
            if (string.IsNullOrEmpty(note) || Status.Contains(note))
                return;
            Status = Status.Length > 0 ? Status + " " + note : note;
        }

        /// <summary>Says, for one model in the unit the rig keeps it in, that none of what its mates file calls objects is in it in that unit while in another some are</summary>
        internal static string MatesUnitsNote(string name, ModelScene read, MateSet mates, ModelLengthUnit unit)
        {
            // There is no note without a read, without mates, or without parts, and none when any
            // part already matches in the rig's unit.
            if (read == null || mates == null || read.Parts.Count == 0)
                return string.Empty;
            List<string> _;
            if (MatePartMatch.Match(mates, read, unit.ToMillimetres(), out _).Count > 0)
                return string.Empty;
            // A unit replaces the best only with strictly more matches, so on a tie the earlier
            // unit in the list wins. If none match in any unit, no note is given.
            var best = 0;
            var bestUnit = unit;
            foreach (var other in new[] { ModelLengthUnit.Metres, ModelLengthUnit.Millimetres, ModelLengthUnit.Inches, ModelLengthUnit.Feet })
                if (other != unit)
                {
                    var matched = MatePartMatch.Match(mates, read, other.ToMillimetres(), out _).Count;
                    if (matched > best)
                    {
                        best = matched;
                        bestUnit = other;
                    }
                }
            if (best == 0)
                return string.Empty;
            // For example, if 0 of 12 parts match in metres and all 12 match in millimetres, the
            // note reads "... in millimetres all 12 do."
            return "None of " + name + "'s parts match its mates file in " + unit.InWords() + "; in " + bestUnit.InWords()
                + " " + (best == read.Parts.Count ? "all " : string.Empty) + best + " do. Its units are on its card in Models.";
        }

        /// <summary>A stamp of an added model's files' times: the file, its converted twin, and its mates file</summary>
        private static string StampOf(string file)
        {
            var glb = StepConverter.IsStep(file) ? StepConverter.CachePathFor(file) : file;
            var mates = MatesFile.Beside(file);
            // A missing or unnamed file counts as 0 ticks, so a file appearing or vanishing still
            // changes the stamp, giving something like "638.../0/0".
            Func<string, long> time = f => string.IsNullOrEmpty(f) || !File.Exists(f) ? 0L : File.GetLastWriteTimeUtc(f).Ticks;
            // The format is model ticks/converted ticks/mates ticks, so a change to any of the
            // three files forces a new read.
            return time(file) + "/" + time(glb) + "/" + time(mates);
        }

        /// <summary>Reads an added model, with its mates file: the one it was read last time, when its files are as they were</summary>
        private async Task<AddedRead> ReadAdded(string file)
        {
            var stamp = StampOf(file);
            AddedRead already;
            // A cached read that holds a Problem is never reused, so a file that failed is tried
            // again on every join.
            if (addedReads.TryGetValue(file, out already) && already.Stamp == stamp && already.Problem == null)
                return already;
            var read = new AddedRead { Stamp = stamp };
            try
            {
                if (!File.Exists(file))
                    read.Problem = "The file isn't there: " + file;
                else
                {
                    var glb = file;
                    if (StepConverter.IsStep(file))
                    {
                        var converted = await StepConverter.GlbForAsync(file);
                        if (converted.Error != null)
                            read.Problem = converted.Error;
                        glb = converted.Glb;
                    }
                    // A conversion error leaves Problem set, so the glb path that came with it is
                    // never read.
                    if (read.Problem == null)
                    {
                        string error = null;
                        read.Scene = await Task.Run(() => GlbReader.TryRead(glb, out error));
                        if (read.Scene == null)
                            read.Problem = error;
                    }
                    var matesPath = MatesFile.Beside(file);
                    // Mates are read only when the model itself read. A mates error is logged but
                    // doesn't become the model's Problem.
                    if (read.Problem == null && File.Exists(matesPath))
                    {
                        string matesError = null;
                        read.Mates = await Task.Run(() => LoadMates(matesPath, out matesError));
                        if (matesError != null)
                            Log.Warn("Model mates: " + matesPath + ": " + matesError);
                    }
                }
            }
            catch (Exception e)
            {
                read.Problem = e is ModelFileException ? e.Message : "The model couldn't be opened: " + e.Message;
                Log.Warn("Model: " + file + " not opened", e);
            }
            // The read is cached even when it failed, together with its stamp.
            addedReads[file] = read;
            return read;
        }

        /// <summary>Reads the rig's model and the models added to it, and puts them together: a file that won't read leaves its model out, with its problem on its own card</summary>
        private async Task JoinModels(int generation)
        {
            var pieces = new List<ModelPiece>();
            var problems = new Dictionary<int, string>();
            // The loop works on a copy, so a change to rig.Models during the awaits can't break
            // the enumeration.
            foreach (var m in rig.Models.ToList())
            {
                // The "Reading" status is shown only for files that have no cached read yet.
                if (m.File.Length > 0 && !addedReads.ContainsKey(m.File))
                    Status = "Reading " + ModelNameOf(m.Number) + "...";
                var read = m.File.Length == 0 ? new AddedRead { Problem = "It has no file." } : await ReadAdded(m.File);
                if (generation != loadGeneration)
                    return;
                if (read.Problem != null)
                {
                    problems[m.Number] = read.Problem;
                    Log.Warn("Model: model " + m.Number + " (" + m.File + ") not opened: " + read.Problem);
                }
                // Remove takes the number out whether or not the scene read, so each added model's
                // unit is guessed at most once.
                if (guessUnits.Remove(m.Number) && read.Scene != null)
                {
                    var model = m;
                    unitNotes.Add(GuessUnits(Path.GetFileName(m.File), read.Scene, read.Mates != null, m.LengthUnit, u => model.LengthUnit = u));
                }
                pieces.Add(new ModelPiece
                {
                    Number = m.Number, Name = ModelNameOf(m.Number), Scene = read.Scene, Mates = read.Mates,
                    Mm = m.LengthUnit.ToMillimetres(), Up = m.Up,
                    Shift = new Vector3D(m.X, m.Y, m.Z), TurnDegrees = new Vector3D(m.TurnX, m.TurnY, m.TurnZ)
                });
            }
            // The rig's own model is always piece 1, in the rig's unit and its way up.
            var first = new ModelPiece { Number = 1, Name = FirstModelName, Scene = firstRead, Mates = firstMates, Mm = Mm, Up = Up };
            var joined = RunInBackground ? await Task.Run(() => ModelJoin.Join(first, pieces)) : ModelJoin.Join(first, pieces);
            lastPieces = pieces;
            if (generation != loadGeneration)
                return;
            // A join that moved a model returns before anything is shown, since its parts would be
            // at the old place.
            if (PlaceBeside(joined))
                return;
            // forget the reads of files no model uses any more
            foreach (var k in addedReads.Keys.Where(k => rig.Models.All(m => !string.Equals(m.File, k, StringComparison.OrdinalIgnoreCase))).ToList())
                addedReads.Remove(k);
            // Problems are replaced as a whole, so a model that now reads loses its old problem.
            modelProblems.Clear();
            foreach (var kv in problems)
                modelProblems[kv.Key] = kv.Value;
            joinedMeshes = joined.Meshes;
            // The status is reset here, and the unit notes are added after it, so they aren't
            // wiped.
            Status = problems.Count == 0 ? string.Empty : string.Join(" ", problems.Select(kv => ModelNameOf(kv.Key) + " didn't open: " + kv.Value));
            // The label is the first model's mates path if it has one, otherwise a general name
            // when only added models brought mates.
            var mateFiles = firstMatesPath ?? (joined.Mates != null ? "the added models' mates files" : null);
            BeginBatch();
            SetMates(joined.Mates, mateFiles, firstMatesError);
            SetScene(joined.Scene);
            EndBatch();
            foreach (var note in unitNotes)
                AddNote(note);
            unitNotes.Clear();
            // The rig's own model is checked in the rig's unit, and each added model in its own
            // unit.
            AddNote(MatesUnitsNote(first.Name, first.Scene, first.Mates, rig.LengthUnit));
            foreach (var piece in pieces)
            {
                var r = rig.Model(piece.Number);
                if (r != null)
                    AddNote(MatesUnitsNote(piece.Name, piece.Scene, piece.Mates, r.LengthUnit));
            }
            RaisePropertyChanged("ModelName");
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Model: {0} joined with {1} model(s): {2}", rig.ModelFile, rig.Models.Count, PartsText)
                + (joined.Unmatched.Count > 0 ? "; not matched to their mates: " + joined.Unmatched.Count : string.Empty));
        }

        /// <summary>Moves each model waiting to be placed off to the side of the other models, beyond their box along x; true when one was moved</summary>
        private bool PlaceBeside(JoinedModel joined)
        {
            var moved = false;
            foreach (var number in placeOnLoad.ToList())
            {
                // The number is taken out before the checks, so a model that can't be placed isn't
                // tried again.
                placeOnLoad.Remove(number);
                var added = rig.Model(number);
                if (added == null || ModelProblem(number).Length > 0)
                    continue;
                var own = joined.Scene.Parts.Where(p => CyreNia.Model.RigModel.NumberOf(p.Key) == number).ToList();
                var parent = joined.Scene.Parts.Where(p => CyreNia.Model.RigModel.NumberOf(p.Key) != number).ToList();
                if (own.Count == 0 || parent.Count == 0)
                    continue;
                var box = Box(own);
                var parentBox = Box(parent);
                if (box.IsEmpty || parentBox.IsEmpty)
                    continue;
                // past the far end of the others, by a tenth of their width and at least 10 mm
                var beside = Math.Max(10, 0.1 * parentBox.SizeX * Mm);
                // Continuing that example, with the others' box starting at x = 0 and this model's
                // box at x = -0.5, the move is 2000 + 200 + 500 = 2700 mm. Both boxes are in the
                // joined scene's units and are scaled by the rig's Mm.
                var move = (parentBox.X + parentBox.SizeX) * Mm + beside - box.X * Mm;
                added.X += move;
                moved = true;
            }
            return moved;
        }

        /// <summary>The box round some parts</summary>
        private static Rect3D Box(IEnumerable<ModelPart> parts)
        {
            var box = Rect3D.Empty;
            foreach (var p in parts)
                box.Union(p.Bounds);
            return box;
        }

        /// <summary>Joins the model and added models again from what was read already: the rig's model changed: its file, or its size or way up</summary>
        private async void Rejoin()
        {
            if (rig == null)
                return;
            // with the first model not read yet, reading it joins the models
            if (loadingFirst || (firstRead == null && rig.ModelFile.Length > 0))
            {
                if (IsActive)
                    LoadModel();
                return;
            }
            RaisePropertyChanged("ModelName");
            // A new generation makes any join still in flight give up.
            var generation = ++loadGeneration;
            if (rig.Models.Count == 0)
            {
                joinedMeshes = null;
                lastPieces = null;
                modelProblems.Clear();
                Status = firstRead == null ? "Open the rig's STEP or GLB file." : string.Empty;
                BeginBatch();
                SetMates(firstMates, firstMatesPath, firstMatesError);
                SetScene(firstRead);
                EndBatch();
                return;
            }
            try
            {
                await JoinModels(generation);
            }
            catch (Exception e)
            {
                Log.Warn("Model: joining the models", e);
            }
        }

        /// <summary>Puts a model up: the first model's, all the rig's models joined, or nothing</summary>
        internal void SetScene(ModelScene value)
        {
            // The drag state and posed parts belong to the old scene, so they are reset before the
            // new one goes up.
            dragModel = 0;
            dragShift = new Vector3D();
            posedParts = new Dictionary<string, Matrix3D>();
            scene = value;
            sceneRig = value != null ? rig : null;
            sceneFile = value != null && rig != null ? rig.ModelFile : null;
            partEntries = BuildPartEntries();
            // Handlers are taken off the old rows before the list is cleared, so the dropped rows
            // don't keep calling back.
            foreach (var old in Parts)
                old.PropertyChanged -= PartRow_PropertyChanged;
            Parts.Clear();
            if (scene != null && rig != null)
                foreach (var part in scene.Parts)
                {
                    var row = new ModelPartRow(part, rig, IsDrawn, SetShown);
                    row.PropertyChanged += PartRow_PropertyChanged;
                    Parts.Add(row);
                }
            hiddenSet = null;
            foreach (var name in new[] { "HasModel", "PartsText", "SizeText", "UnitsNote", "HasUnitsNote", "ModelName", "ModelHelp", "PaneText", "PaneOffersSetUp", "HasStatusNote" })
                RaisePropertyChanged(name);
            // Mates are matched only after the part rows are built, and before the rebuild and
            // show that use them.
            MatchMates();
            RaiseTicks();
            Rebuild();
            ShowScene();
        }

        /// <summary>Puts the loaded model up, and puts the rig's own view onto the chart</summary>
        private void ShowScene()
        {
            if (chart == null)
                return;
            var file = scene != null && rig != null ? rig.ModelFile : null;
            // For the same file, the current view is kept first, so the rig's saved view restores
            // it after Show.
            if (file != null && file == shownFile)
                KeepView();
            // A showing-only set is dropped only when a different file goes up.
            var newFile = showingOnly != null && file != shownFile;
            if (newFile)
                DropShowingOnly();
            // showingScene is true only during Show and the view restore, and is always cleared in
            // finally.
            showingScene = true;
            try
            {
                chart.Show(scene, Mm, rig == null ? null : Hidden, Up);
                chart.Camera = camera;
                var view = file != null ? ModelSceneView.FromRig(rig.View) : null;
                if (view != null)
                    chart.RestoreView(view);
            }
            finally
            {
                showingScene = false;
            }
            // shownFile is updated only after the show, so the check at the top compares against
            // the file shown before.
            shownFile = file;
            KeepView();
            if (newFile)
                RefreshShown();
            ApplyPicking();
            ApplyTints();
            Highlight();
            poseDirty = true;
        }
        #endregion

        #region Choosing
        /// <summary>The tree's top rows</summary>
        public ObservableCollection<RigTreeNode> TreeRoots { get; private set; }

        /// <summary>The Parts pane's rows</summary>
        public ObservableCollection<PartNode> PartRows { get; private set; }

        /// <summary>The Part tab's list</summary>
        public ObservableCollection<RigTreeNode> PartList { get; private set; }

        /// <summary>The row chosen in the Part tab's list: a part, or a part group that can be chosen</summary>
        public object SelectedListRow
        {
            get
            {
                var group = selectedNode as PartGroupNode;
                return group != null && group.IsChoosable ? (object)group : selectedNode as PartNode;
            }
            set
            {
                var row = value as PartNode;
                if (row != null)
                    Choose(row);
                var group = value as PartGroupNode;
                if (group != null && group.IsChoosable)
                    Choose(group);
            }
        }

        /// <summary>The row chosen in the tree; null with nothing chosen</summary>
        public RigTreeNode SelectedNode
        {
            get { return selectedNode; }
        }

        /// <summary>The part chosen: null when another row, or nothing, is chosen</summary>
        public PartNode SelectedPart
        {
            get { return selectedNode as PartNode; }
            set { if (value != null) Choose(value); }
        }

        /// <summary>Chooses a row: the picking, jogging, moving and the highlight follow it</summary>
        internal void Choose(RigTreeNode node)
        {
            // Choosing the row already chosen raises nothing and ends nothing.
            if (selectedNode == node)
                return;
            var old = selectedNode;
            selectedNode = node;
            // Choosing null keeps chosenIdentity; ChooseNothing sets NoRow itself before choosing
            // nothing.
            if (node != null)
                chosenIdentity = node.Identity;
            NoteHangFrom(node);
            if (old != null && old.IsSelected)
                old.IsSelected = false;
            var joint = JointOf(node);
            // picking an axis for another joint ends
            if (pickingAxisFor != null && pickingAxisFor != joint)
                EndPicking();
            if (jogKey != null && jogKey != DriveKeyOf(node))
                EndJog();
            // Moving a model ends when any row other than that model's row is chosen.
            if (movingModel != 0 && (node == null || node.Identity != "model:" + movingModel))
                EndMoving();
            RaisePropertyChanged("SelectedNode");
            RaisePropertyChanged("SelectedPart");
            RaisePropertyChanged("SelectedListRow");
            RaisePropertyChanged("ChosenDrive");
            RaisePropertyChanged("HasChosenDrive");
            RaisePropertyChanged("ChosenDot");
            RaisePropertyChanged("NothingChosen");
            RaiseTicks();
            Highlight();
            poseDirty = true;
        }

        /// <summary>Whether a rig is open with no row chosen</summary>
        public bool NothingChosen
        {
            get { return rig != null && selectedNode == null; }
        }

        /// <summary>Chooses no row, and forgets what the chosen row hangs from</summary>
        internal void ChooseNothing()
        {
            // NoRow is set before Choose, which would otherwise keep the last identity.
            chosenIdentity = NoRow;
            if (hangFrom != null)
            {
                hangFrom = null;
                RaiseHangFrom();
            }
            Choose((RigTreeNode)null);
        }
        #endregion
    }
}
