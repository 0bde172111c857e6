using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using log4net;
using Model = CyreNia.Model;
using GalaSoft.MvvmLight.Command;
using System.IO;
using CyreNia.Generate;
using CyreNia.Generate.ModelBuilder;
using CyreNia.Model;
using CyreNia.Properties;

namespace CyreNia.ViewModel {
    // The 3D view of the assembly: the bodies the exported parts were grouped into, animated
    // by the mechanism's recorded channels.
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost {
        // A cable pulls its two connected things together.
        private void Cables_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null)
                foreach (object o in e.OldItems)
                    ((Model.RigCable)o).PropertyChanged -= new PropertyChangedEventHandler(Cable_PropertyChanged);
            if (e.NewItems != null)
                foreach (object o in e.NewItems)
                    ((Model.RigCable)o).PropertyChanged += new PropertyChangedEventHandler(Cable_PropertyChanged);
            // On Reset OldItems is null, so the handlers can't be taken off item by item. Every
            // cable still in the rig is taken off and put back, which leaves each with exactly one
            // handler.
            if (e.Action == NotifyCollectionChangedAction.Reset && rig != null)
                foreach (Model.RigCable c in rig.Cables) {
                    c.PropertyChanged -= new PropertyChangedEventHandler(Cable_PropertyChanged);
                    c.PropertyChanged += new PropertyChangedEventHandler(Cable_PropertyChanged);
                }
            // Any change to the set of cables changes the pose, so it is marked for a re-pose
            // before the tree is rebuilt.
            poseDirty = true;
            RebuildTree();
        }

        private void Cable_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            poseDirty = true;
            Model.RigCable cable = sender as Model.RigCable;
            RigTreeNode node;
            // Both the cable's own node and the "cables" group node are refreshed; either may be
            // absent from the tree.
            if (cable != null && nodes.TryGetValue("cable:" + cable.Id.ToString(), out node))
                node.Refresh();
            if (nodes.TryGetValue("cables", out node))
                node.Refresh();
        }

        public bool CanEditCables { get { return rig != null && !aiBusy; } }

        // A new cable between two points in front of the model, to be moved about in the
        // Properties card.
        internal void NewCable() {
            if (!CanEditCables) return;
            Point3D middle = ModelMiddle();
            // Each anchor sits this far from the middle, and never less than 10. For example, a
            // ModelSizeMm of 300 puts them 30 either side, 60 apart.
            double reach = Math.Max(10d, ModelSizeMm / 10d);
            Model.RigCable cable = new Model.RigCable("Cable " + (rig.Cables.Count + 1).ToString()) { Colour = unchecked((int)0xff4fc3f7) };
            cable.SetAnchors(new Model.RigCableAnchor[] {
                new Model.RigCableAnchor(Guid.Empty, middle.X - reach, middle.Y, middle.Z),
                new Model.RigCableAnchor(Guid.Empty, middle.X + reach, middle.Y, middle.Z)
            });
            // This is set before the Add, because the Add's collection change is what rebuilds the
            // tree.
            chosenIdentity = "cable:" + cable.Id.ToString();
            rig.Cables.Add(cable);
            Log.Info("Model: new cable " + cable.Name);
        }

        internal void DeleteCable(Model.RigCable cable) {
            if (!CanEditCables || cable == null) return;
            // The cable's own node is going away, so the choice moves to the group node before the
            // Remove rebuilds the tree.
            chosenIdentity = "cables";
            rig.Cables.Remove(cable);
            Log.Info("Model: deleted cable " + cable.Name);
        }

        // The path a part's tube sweeps was written down at export, as the control points the
        // sketch drew; so a cable can follow it exactly.
        internal MatePath ExportedPathOf(string key) {
            if (matesSet == null || matesSet.Paths.Count == 0 || string.IsNullOrEmpty(key))
                return null;
            // Several part indices may map to the same mesh key. The first one whose part has an
            // exported path wins, and indices outside matesSet.Parts are skipped.
            foreach (KeyValuePair<int, string> pair in mateMeshes) {
                if (pair.Value != key || pair.Key < 0 || pair.Key >= matesSet.Parts.Count)
                    continue;
                string name = matesSet.Parts[pair.Key].Name;
                // Paths are matched to parts by component name. If two paths share a name, the
                // first one is used.
                MatePath path = matesSet.Paths.FirstOrDefault(p => p.Component == name);
                if (path != null) return path;
            }
            return null;
        }

        // The mesh parts the exported sweeps tell us to make into cables: every one of them
        // that is shown in the model, in mesh order.
        internal IList<string> SweptParts() {
            List<string> keys = new List<string>();
            if (matesSet == null || matesSet.Paths.Count == 0 || scene == null)
                return keys;
            if (rig == null) return keys;
            HashSet<string> drawn = new HashSet<string>(matesSet.Paths.Select(p => p.Component));
            HashSet<string> parts = new HashSet<string>(scene.Parts.Select(p => p.Key));
            // Ordering by part index keeps the result stable. A mesh reached from several indices
            // is listed once.
            foreach (KeyValuePair<int, string> pair in mateMeshes.OrderBy(kv => kv.Key)) {
                if (pair.Key < 0 || pair.Key >= matesSet.Parts.Count) continue;
                if (!drawn.Contains(matesSet.Parts[pair.Key].Name)) continue;
                // Parts not in the scene or hidden by the rig are left out, so only what is shown
                // becomes a cable.
                if (!parts.Contains(pair.Value) || rig.HiddenParts.Contains(pair.Value)) continue;
                if (!keys.Contains(pair.Value)) keys.Add(pair.Value);
            }
            return keys;
        }

        // One part becomes a cable, traced along its own length (or along the sweep the
        // sketch drew).
        internal void MakeCableFromPart(string key) {
            MakeCables(new[] { key });
        }

        // Every mesh part a sweep touched becomes a cable: them all at once.
        internal void MakeCablesFromSweeps() {
            MakeCables(SweptParts());
        }

        // Every part given becomes a cable of its own, traced along its own length, and the
        // parts are put away.
        private void MakeCables(IList<string> keys) {
            // A null or empty list does nothing, and Status is left as it was.
            if (!CanEditCables || scene == null || keys == null || keys.Count == 0) return;
            List<Model.RigCable> made = new List<Model.RigCable>();
            List<string> done = new List<string>();
            List<string> notes = new List<string>();
            // The parts being turned into cables together are left out of each other's holds,
            // since they are about to be hidden.
            HashSet<string> allKeys = new HashSet<string>(keys);
            foreach (string key in keys) {
                ModelPart part = scene.Parts.FirstOrDefault(p => p.Key == key);
                if (part == null) continue;
                string note;
                Model.RigCable cable = CableOf(part, allKeys, out note);
                if (cable == null) {
                    notes.Add(PartName(key) + " can't become a cable: " + note);
                    continue;
                }
                if (!string.IsNullOrEmpty(note)) notes.Add(note);
                made.Add(cable);
                done.Add(key);
            }
            if (made.Count > 0) {
                // Only the parts that became cables are hidden. Parts that failed stay shown, with
                // their note in Status.
                SetShown(done, false);
                // This is chosen before the Adds, like NewCable: a single cable is selected
                // itself, and several select the group node.
                chosenIdentity = (made.Count == 1) ? "cable:" + made[0].Id.ToString() : "cables";
                foreach (Model.RigCable cable in made)
                    rig.Cables.Add(cable);
            }
            // Status is always replaced, and cleared when there were no notes.
            Status = string.Join(" ", notes);
        }

        // One part as one cable: the run its tube sweeps (or, failing that, its own length),
        // held wherever it touches other parts.
        private Model.RigCable CableOf(ModelPart part, ICollection<string> leaveOut, out string note) {
            note = null;
            double radius;
            string traced;
            IList<Point3D> path;
            MatePath drawn = ExportedPathOf(part.Key);
            if (drawn != null) {
                // A closed sweep repeats its first point at the end so the cable returns to its
                // start. For example, 4 points become 5. Two points or fewer are never closed.
                path = !drawn.Closed || drawn.Points.Count <= 2
                    ? drawn.Points
                    : drawn.Points.Concat(new[] { drawn.Points[0] }).ToList();
                radius = drawn.Radius;
                traced = "the sweep " + drawn.Feature + "'s path";
                double tubeRadius;
                string why;
                // The exported radius is missing here, so the traced tube's radius is borrowed.
                // The path stays the sweep's.
                if (radius <= 0 && TubePath.Trace(part, Mm, out tubeRadius, out why) != null)
                    radius = tubeRadius;
            } else {
                string why;
                path = TubePath.Trace(part, Mm, out radius, out why);
                if (path == null) {
                    note = why;
                    return null;
                }
                traced = "traced from the part";
            }
            // With no radius from either source, 1 is used so that CableMaker always gets a
            // positive radius.
            if (radius <= 0) radius = 1;
            // The box around the path, together with the reach for this radius, is what
            // PartProximity is given to search within.
            double x0 = path.Min(p => p.X), y0 = path.Min(p => p.Y), z0 = path.Min(p => p.Z);
            Rect3D span = new Rect3D(x0, y0, z0, path.Max(p => p.X) - x0, path.Max(p => p.Y) - y0, path.Max(p => p.Z) - z0);
            // Both bodies and loose parts can hold a cable's end.
            PartProximity near = new PartProximity(scene.Parts.Where(p => p.Key != part.Key
                && !leaveOut.Contains(p.Key) && (!rig.HiddenParts.Contains(p.Key) || rig.BodyOf(p.Key) != null)), Mm, span, CableMaker.ReachFor(radius));
            Func<Point3D, CableHold> hold = q => {
                double at;
                string key = near.Nearest(q, out at);
                // With nothing near, the point is held by nothing and stays on the ground.
                if (key == null) return CableHold.None;
                Model.RigBody body = rig.BodyOf(key);
                return new CableHold(key, body != null ? body.Id : Guid.Empty);
            };
            double wanted;
            IList<CablePoint> points = CableMaker.Make(path, radius, hold, out wanted);
            // Fewer than two points can't make a cable, so the part is reported and left as it is.
            if (points.Count < 2) {
                note = "its path is too short.";
                return null;
            }
            // The radius is rounded to 3 decimals. For example, 1.23456 becomes 1.235.
            Model.RigCable made = new Model.RigCable(PartName(part.Key)) { Radius = Math.Round(radius, 3), Colour = ColourOf(part) };
            made.SetAnchors(points.Select(p => p.Anchor));
            List<string> held = points.Where(p => p.Part != null).Select(p => p.Part).Distinct().ToList();
            // These holders are moved by mates but belong to no body, so the cable points they
            // hold won't follow them.
            List<string> outside = held.Where(k => rig.BodyOf(k) == null && movedBy.ContainsKey(k)).Select(PartName).ToList();
            if (outside.Count > 0)
                note = made.Name + ": " + string.Join(", ", outside) + (outside.Count == 1 ? " is" : " are") +
                    " moved by the assembly's mates but in no body, so the cable stays put there. Build from the mates, or put " + (outside.Count == 1 ? "it" : "them") + " in a body.";
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Model: cable {0} from {1}: {2} points, radius {3:0.###} mm, within {4:0.###} mm of the path; held by {5}", made.Name, traced,
                points.Count, made.Radius, wanted, held.Count == 0 ? "nothing (on the ground)" : string.Join(", ", held.Select(k => PartName(k) + " (" + (rig.BodyOf(k) != null ? rig.BodyOf(k).Name : "ground") + ")"))));
            return made;
        }

        // The colour most of this part's triangles have, made opaque, as a 0xAARRGGBB: how
        // the export painted it.
        private static int ColourOf(ModelPart part) {
            if (part.Colors == null || part.Colors.Length == 0) return unchecked((int)0xff4fc3f7);
            // Ties go to the colour seen first. Alpha is forced to opaque: 0x00336699 becomes
            // 0xff336699.
            return part.Colors.GroupBy(c => c).OrderByDescending(g => g.Count()).First().Key | unchecked((int)0xff000000);
        }

        internal Point3D ModelMiddle() {
            // With no scene or empty bounds, the middle is the origin.
            if (scene == null || scene.Bounds.IsEmpty) return new Point3D();
            Rect3D b = scene.Bounds;
            // Bounds are in scene units and are scaled by Mm into the cable's units.
            return new Point3D((b.X + b.SizeX / 2) * Mm, (b.Y + b.SizeY / 2) * Mm, (b.Z + b.SizeZ / 2) * Mm);
        }

        private void MateDrives_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null)
                foreach (object o in e.OldItems)
                    ((Model.MateDrive)o).PropertyChanged -= new PropertyChangedEventHandler(MateDrive_PropertyChanged);
            if (e.NewItems != null)
                foreach (object o in e.NewItems)
                    ((Model.MateDrive)o).PropertyChanged += new PropertyChangedEventHandler(MateDrive_PropertyChanged);
            poseDirty = true;
            RefreshNodes();
        }

        private void MateDrive_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != "Name")
                poseDirty = true;                           // a rename moves nothing
            Model.MateDrive d = (Model.MateDrive)sender;
            if (DriveMapping.Contains(e.PropertyName) && IsJogging(d.MateKey))
                EndJog();                               // the mapping was changed under us
            if (e.PropertyName == "AxisId" || e.PropertyName == "Drives") {
                if (UsesMates && d.DriveAxes().Any() == freeAtBuild.Contains(d.MateKey)) {
                    Rebuild();              // rigidity follows whether anything moves it now
                    return;
                }
            }
            RefreshNodes();
        }

        private void MateOverrides_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null)
                foreach (object o in e.OldItems)
                    ((Model.MateOverride)o).PropertyChanged -= new PropertyChangedEventHandler(MateOverride_PropertyChanged);
            if (e.NewItems != null)
                foreach (object o in e.NewItems)
                    ((Model.MateOverride)o).PropertyChanged += new PropertyChangedEventHandler(MateOverride_PropertyChanged);
            OverridesChanged();
        }

        private void MateOverride_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            OverridesChanged();
        }

        private void OverridesChanged() {
            poseDirty = true;
            lastValues = null;                             // the verifying re-pose will not be a no-op
            if (UsesMates) Rebuild();
            RefreshMateNodes();
        }
        private void GroupNames_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            foreach (PartGroupNode node in groupNodes.Where(g => g.IsSubassembly))
                node.Refresh();                              // they read the name where they join
        }

        private void PartGroups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            if (e.OldItems != null)
                foreach (RigPartGroup g in e.OldItems) DetachPartGroup(g);
            if (e.NewItems != null)
                foreach (RigPartGroup g in e.NewItems) AttachPartGroup(g);
            RefreshGroupChoices();
            RebuildTree();
        }

        private void AttachPartGroup(RigPartGroup g) {
            g.PropertyChanged += new PropertyChangedEventHandler(PartGroup_PropertyChanged);
            g.Parts.CollectionChanged += new NotifyCollectionChangedEventHandler(PartGroupParts_CollectionChanged);
        }

        private void DetachPartGroup(RigPartGroup g) {
            g.PropertyChanged -= new PropertyChangedEventHandler(PartGroup_PropertyChanged);
            g.Parts.CollectionChanged -= new NotifyCollectionChangedEventHandler(PartGroupParts_CollectionChanged);
        }

        private void PartGroup_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != "Name") return;
            RefreshGroupChoices();
            foreach (PartGroupNode node in groupNodes.Where(n => n.UserGroup == sender))
                node.Refresh();
        }

        private void PartGroupParts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            RebuildTree();               // a drag may have moved parts between groups (and reset calls it per part)
        }

        private void HiddenParts_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            // The cached set is dropped on every change, even the ones made while settingShown is
            // non-zero.
            hiddenSet = null;
            if (settingShown == 0) RefreshShown(); // the host toggling it is asking us to know
        }

        private void Axes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) {
            RefreshAxisChoices();
            RefreshNodes();
        }

        private void RefreshAxisChoices() {
            AxisChoices.Clear();
            // The "(none)" choice with Guid.Empty comes first so an axis can be unset.
            AxisChoices.Add(new ModelChoice(Guid.Empty, "(none)"));
            if (project != null)
                foreach (Model.Axis a in project.Axes)
                    AxisChoices.Add(new ModelChoice(a.Id, a.Name));
        }

        private void OnEditedTake(EditedTakeMessage m) {
            editProfileId = m.ProfileId;
            // The markers are copied, so later changes to the message's list don't reach the
            // edited take.
            editMarkers = (m.Markers != null) ? m.Markers.ToArray() : null;
            editIntervalMs = m.IntervalMs;
            tracksDirty = true;          // a new markers set on a dressed profile re-sends the tracks
        }

        private void OnRecordingComplete(RecordingCompleteMessage m) {
            tracksDirty = true;          // a fresh take reaches the model on the next worker send
        }

        private void ClearEditedTake() {
            // With no edited take there is nothing to re-send, so tracksDirty is left alone.
            if (editProfileId == Guid.Empty) return;
            editProfileId = Guid.Empty;
            editMarkers = null;
            tracksDirty = true;
        }

        public override void Cleanup() {
            timer.Stop();
            timer.Tick -= new EventHandler(Timer_Tick);
            AppTheme.Changed -= new EventHandler(AppTheme_Changed);
            // A pending background save is written now, before its tick is unhooked.
            if (backgroundSave.IsEnabled)
                BackgroundSave_Tick(null, EventArgs.Empty);
            backgroundSave.Tick -= new EventHandler(BackgroundSave_Tick);
            playTimer.Stop();
            // The play timer shares Timer_Tick with the main timer, so it is unhooked the same
            // way.
            playTimer.Tick -= new EventHandler(Timer_Tick);
            FineClock.Release(this);
            if (AxisJog != null) AxisJog.Release();
            cursor.CursorMoved -= new EventHandler(Cursor_CursorMoved);
            dataService.PropertyChanged -= new PropertyChangedEventHandler(DataService_PropertyChanged);
            if (pane != null)
                pane.PropertyChanged -= new PropertyChangedEventHandler(Pane_PropertyChanged);
            LogSolves();                   // the last playback the pane timer never got to (its solves are cheap)
            Ai.PropertyChanged -= new PropertyChangedEventHandler(Ai_PropertyChanged);
            Ai.Cleanup();
            AttachProject(null);
            UnwatchShows();
            DisposeChart();
            base.Cleanup();
        }

        // Only one card docks at a time: opening the AI from the rail's "AI" tile shuts Properties,
        // and the rail's "Properties" tile shuts the AI.
        // The Ai drawer: the edit box, the Send button, the send-and-undo, the conversation save.
        public ModelAiViewModel Ai { get; private set; }

        // The rail's two stacked tiles are one decision, the card this flag holds. Open one
        // shuts the other (one card at a time).
        public bool CardProperties {
            // Properties shows whenever the AI is closed. Setting either flag to false does
            // nothing; only opening one switches the card.
            get { return !Ai.IsOpen; }
            set { if (value) Ai.IsOpen = false; }
        }

        public bool CardAi {
            get { return Ai.IsOpen; }
            set { if (value) Ai.IsOpen = true; }
        }

        private void Ai_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName != "IsOpen") return;
            // IsOpen drives all four of these properties, so each one is raised.
            RaisePropertyChanged("AiOpen");
            RaisePropertyChanged("CardRailText");
            RaisePropertyChanged("CardProperties");
            RaisePropertyChanged("CardAi");
        }

        public bool AiOpen { get { return Ai.IsOpen; } }

        // Cables only ever read the scene: editing them freezes while a push is in flight.
        private bool NotAiBusy() { return !aiBusy; }

        ModelScene IModelAiHost.Scene { get { return scene; } }

        internal bool HasModelForClaude {  get { return rig != null && HasAnyModel(); } }

        // For Claude waiting on a loaded model.
        internal bool ModelLoadedForClaude { get { return scene != null && !loadingFirst; } }

        // For Claude: what the model pane says when there is no model (an exception, a missing
        // viewer, no exported files), so a failure it caused reports itself instead of timing out.
        // Null while loading or when there is a model.
        internal string ModelProblemForClaude {
            get {
                // The result is null while a model is shown, with no rig, or when there are no
                // exported files to show.
                if (scene != null || rig == null || !HasAnyModel()) return null;
                string problem = EmptyViewTitle;
                // An "Opening…" title means loading is still under way, which is not a problem.
                if (problem.StartsWith("Opening", StringComparison.Ordinal)) return null;
                return problem + (EmptyViewText.Length > 0 ? ": " + EmptyViewText : "");
            }
        }

        internal bool AiBusyForClaude { get { return aiBusy; } }

        internal Task<IList<byte[]>> PicturesForClaude(IDictionary<string, int> idOf, CancellationToken token) {
            List<ModelSceneChart.CableShape> ropes = rig == null ? null : rig.Cables
                .Select(c => new ModelSceneChart.CableShape(CablePoints(c, b => Matrix3D.Identity), c.Radius, c.Colour)).ToList();
            return ModelPictures.MakeAsync(scene, Mm, Up, idOf, token, ropes);
        }

        double IModelAiHost.Mm { get { return Mm; } }
        ModelUp IModelAiHost.Up { get { return rig == null ? ModelUp.Y : rig.Up; } }

        string IModelAiHost.ModelName {
            // ModelFile is used when it is set or when there are no models. Otherwise the first
            // model's file is used.
            get { return rig == null ? ""
                : rig.ModelFile.Length > 0 || rig.Models.Count == 0 ? Path.GetFileName(rig.ModelFile)
                    : Path.GetFileName(rig.Models[0].File); }
        }

        string IModelAiHost.ConversationKey {
            // The key joins the project id (32 hex digits, no dashes) and the lower-cased model
            // file. Casing of the path therefore doesn't split a conversation, and a missing part
            // leaves its side of the "|" empty.
            get { return (project != null ? project.Id.ToString("N") : "") + "|" + (rig != null ? rig.ModelFile.ToLowerInvariant() : ""); }
        }

        /// <summary>
        /// The host always gets a rig it can change: a copy, or an empty rig when none is loaded.
        /// </summary>
        Model.ModelRig IModelAiHost.CopyRig() { return rig == null ? new Model.ModelRig() : RigSpec.Copy(rig); }

        IList<AxisInfo> IModelAiHost.Axes() {
            return project == null ? new List<AxisInfo>() : project.Axes.Select(AxisInfo.Of).ToList(); }
    }
}
