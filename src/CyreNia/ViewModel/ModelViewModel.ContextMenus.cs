using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.CommandWpf;
using CyreNia.Model;
using CyreNia.View;
using System.Windows;


namespace CyreNia.ViewModel
{
    /// <summary>
    /// The model as a tree of bodies and joints and a list of parts. Selecting a body highlights its
    /// parts in the view.
    /// </summary>
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// Parts without a box add nothing, and when none of the keys has a box the camera stays
        /// where it is.
        /// </summary>
        internal void ZoomTo(IEnumerable<string> keys)
        {
            if (chart == null || keys == null) return;
            Rect3D box = Rect3D.Empty;
            foreach (string key in keys)
            {
                Rect3D r = chart.PartBox(key);
                if (!r.IsEmpty) box.Union(r);
            }
            if (!box.IsEmpty) chart.FitTo(box);
        }

        /// <summary>
        /// A part's own contextual menu: the items a right-click on a part offers, in the view or in
        /// the tree.
        /// </summary>
        internal IList<ModelMenuItem> PartMenu(string key, bool inView)
        {
            var items = new List<ModelMenuItem>();
            if (inView) items.Add(new ModelMenuItem("Show in Parts", "FormatListBulleted", () => ShowInParts(key)));
            items.Add(new ModelMenuItem("Zoom to", "MagnifyPlusOutline", () => ZoomTo(new[] { key })));
            // Moving a part is offered only on a loaded rig and only for parts CanMovePart allows.
            if (rig != null && CanMovePart(key))
            {
                items.Add(ModelMenuItem.Separator());
                items.Add(new ModelMenuItem("New body from this part", "ShapeOutline",
                    () => NewBodyOf(key)));
                var moveTo = new ModelMenuItem("Move to body", "ArrowRightBold", null);
                RigBody home = rig.BodyOf(key);
                foreach (RigBody body in rig.Bodies)
                {
                    // Each item's action holds its own body, so a click moves the part to the body
                    // that item names.
                    RigBody to = body;
                    moveTo.Items.Add(new ModelMenuItem(body.Name, null, () => MovePart(key, to))
                    { Dot = new SolidColorBrush(BodyPalette[Math.Max(0, rig.Bodies.IndexOf(to)) % BodyPalette.Length]), IsEnabled = to != home });
                }
                // Ground is offered only when the part is in a body; a part already on Ground has
                // nowhere lower to go.
                if (home != null) moveTo.Items.Add(new ModelMenuItem("Ground", "Earth", () => MovePart(key, null)));
                // The submenu is disabled when every entry in it is disabled, so it never opens
                // onto nothing clickable.
                moveTo.IsEnabled = moveTo.Items.Any(i => i.IsEnabled);
                items.Add(moveTo);
            }
            if (rig != null) items.Add(new ModelMenuItem("Make a cable from this part", "VectorPolyline",
                () => MakeCableFromPart(key)) { IsEnabled = CanEditCables });
            items.Add(ModelMenuItem.Separator());
            // When this is true the part is on a loaded rig and currently hidden, so the menu
            // offers Show; otherwise it offers Hide.
            bool drawn = rig != null && !IsDrawn(key);
            items.Add(drawn
                ? new ModelMenuItem("Show", "Eye", () => SetShown(new[] { key }, true))
                : new ModelMenuItem("Hide", "EyeOff", () => SetShown(new[] { key }, false)));
            items.Add(IsShowingOnly(new[] { key })
                ? new ModelMenuItem("Show the rest again", "EyeCircleOutline", ShowTheRest)
                : new ModelMenuItem("Show only this", "EyeCircleOutline",
                    () => ShowOnly(new[] { key }, PartName(key))));
            items.Add(new ModelMenuItem("Show all parts", "EyeOutline", ShowAll) { IsEnabled = CanShowAll });
            items.Add(ModelMenuItem.Separator());
            items.Add(new ModelMenuItem("Rename", "RenameOutline", () => RenamePart(key)));
            items.Add(new ModelMenuItem("Add to the AI request", "Creation", () => AddPartToAi(key)));
            // On a single-model rig this item stays out.
            if (rig != null && ModelNumbers().Count > 1)
                items.Add(new ModelMenuItem("Show its model (" + ModelNameOf(Math.Max(1, RigModel.NumberOf(key))) + ")", "CubeOutline",
                    () => ShowModelOf(key)));
            return items;
        }

        /// <summary>
        /// The menu a row offers on a right click: its eye's actions, Rename where there is something
        /// to rename, and the structure actions of its body or joint. A part row gets the part's menu.
        /// </summary>
        internal IList<ModelMenuItem> MenuFor(RigTreeNode node, bool inParts)
        {
            var items = new List<ModelMenuItem>();
            var part = node as PartNode;
            // A part row gets exactly the part's own menu. The view-only item is left out because
            // the row is already in the tree.
            if (part != null) return PartMenu(part.Row.Key, false);
            BodyNode body = node as BodyNode;
            JointNode joint = node as JointNode;
            PartGroupNode group = node as PartGroupNode;
            // A number above 0 marks a row that stands for a loaded model, which gets Rename, a
            // Zoom, and Remove at the end.
            int model = ModelOfRow(node);
            if (model > 0)
            {
                RigTreeNode rowNode = node;
                items.Add(new ModelMenuItem("Rename", "RenameOutline", () => Rename(rowNode)));
                if (node is ModelRowNode)
                    items.Add(new ModelMenuItem("Zoom to", "MagnifyPlusOutline", () => ZoomTo(PartKeysOfModel(model))) { IsEnabled = PartKeysOfModel(model).Any() });
            }
            if (body != null)
            {
                items.Add(new ModelMenuItem("Rename", "RenameOutline", () => Rename(body)));
                items.Add(new ModelMenuItem("Add joint", "Plus", () => AddJoint(body.Body)));
                items.Add(new ModelMenuItem("Zoom to", "MagnifyPlusOutline", () => ZoomTo(body.Body.Parts)) { IsEnabled = body.Body.Parts.Count > 0 });
            }
            else if (joint != null)
            {
                // A body's own joint is renamed through its body, so only extra joints get their
                // own Rename.
                if (!joint.IsOwn) items.Add(new ModelMenuItem("Rename", "RenameOutline", () => Rename(joint)));
                RigBody moved = joint.Body;
                items.Add(new ModelMenuItem("Zoom to its body", "MagnifyPlusOutline", () => ZoomTo(moved.Parts)) { IsEnabled = moved != null && moved.Parts.Count > 0 });
            }
            else if (group != null && !group.IsModel)
            {
                items.Add(new ModelMenuItem("Rename", "RenameOutline", () => Rename(group)));
                // The keys and title are copied when the menu opens, so the action uses the group
                // as it was then.
                var keysOf = group.PartKeys.ToList();
                string name = group.Title;
                items.Add(new ModelMenuItem("New body from these parts", "Plus", () => NewBodyFrom(keysOf, name)) { IsEnabled = CanNewBodyFrom(keysOf) });
            }
            // Eye actions for whatever a row carries (a part-less body takes none).
            IEnumerable<string> keys = node?.PartKeys;
            if (keys != null && keys.Any())
            {
                if (group != null)
                    items.Add(new ModelMenuItem("Zoom to", "MagnifyPlusOutline", () => ZoomTo(group.PartKeys)));
                // A separator goes in only after earlier items, so the menu never starts with one.
                if (items.Count > 0) items.Add(ModelMenuItem.Separator());
                RigTreeNode row = node;
                items.Add(row.Shown == true
                    ? new ModelMenuItem("Hide", "EyeOff", () => row.Shown = false)
                    : new ModelMenuItem("Show", "Eye", () => row.Shown = true));
                items.Add(IsShowingOnly(row.PartKeys)
                    ? new ModelMenuItem("Show the rest again", "EyeCircleOutline", ShowTheRest)
                    : new ModelMenuItem("Show only these", "EyeCircleOutline",
                        () => ShowOnly(row.PartKeys.ToList(), row.Title)));
            }
            // Ground, an empty click (no node) and any row with parts offer Show all. A body with
            // no parts does not.
            if (node is GroundNode || node == null || (keys != null && keys.Any()))
                items.Add(new ModelMenuItem("Show all parts", "EyeOutline", ShowAll) { IsEnabled = CanShowAll });
            if (group != null && group.IsUserGroup)
            {
                items.Add(ModelMenuItem.Separator());
                RigPartGroup dissolving = group.UserGroup;
                items.Add(new ModelMenuItem("Ungroup", "Ungroup", () => Ungroup(dissolving)));
            }
            if (model > 0)
            {
                items.Add(ModelMenuItem.Separator());
                items.Add(new ModelMenuItem("Remove from the rig", "DeleteOutline", () => RemoveModel(model))
                { IsEnabled = CanRemoveModel(model) });
            }
            // The structure actions: a body row deletes its body, a joint row that isn't its body's own
            // deletes its joint.
            if (body != null || (joint != null && !joint.IsOwn))
            {
                items.Add(ModelMenuItem.Separator());
                if (body != null)
                    items.Add(new ModelMenuItem("Delete body", "DeleteOutline", () => DeleteBody(body.Body)));
                else
                    items.Add(new ModelMenuItem("Delete joint", "DeleteOutline", () => DeleteJoint(joint.Joint.Joint)));
            }
            if (!inParts)
            {
                // The tree's own items are appended only outside the Parts list.
                if (items.Count > 0) items.Add(ModelMenuItem.Separator());
                items.Add(new ModelMenuItem("Expand all", "UnfoldMoreHorizontal", ExpandAll));
                items.Add(new ModelMenuItem("Collapse all", "UnfoldLessHorizontal", CollapseAll));
            }
            return items;
        }

        // A new body from one part: the other ticks are set aside, this part alone makes the body,
        // then the others are ticked again.
        internal void NewBodyOf(string key)
        {
            ModelPartRow row = Parts.FirstOrDefault(p => p.Key == key);
            if (rig == null || row == null || !CanMovePart(key)) return;
            // NewBody builds from the ticked rows, so the other ticks are stashed and cleared.
            // This part is then the only tick, and the others are restored afterwards.
            var others = Ticked.Where(p => p.Key != key).ToList();
            ClearTicks();
            row.IsSelected = true;
            NewBody();
            foreach (ModelPartRow other in others) other.IsSelected = true;
        }

        private void RenamePart(string key)
        {
            ShowInParts(key);
            RaiseRename();
        }
        private void Rename(RigTreeNode node)
        {
            // The node is selected only when it isn't already selected, so an already-selected row
            // doesn't raise its selection again.
            if (!ReferenceEquals(selectedNode, node)) node.IsSelected = true;
            Choose(node);
            RaiseRename();
        }
        private void RaiseRename() => RenameRequested?.Invoke(this, EventArgs.Empty);

        internal void AddPartToAi(string key)
        {
            CardAi = true;
            Ai.AddToRequest(PartName(key));
        }

        // The undo ledger: a snapshot stack of the rig's setup, restored through TakeSetupFrom.
        public RelayCommand UndoCommand { get; private set; }
        public RelayCommand RedoCommand { get; private set; }
        /// <summary>
        /// While an AI request is running, Undo and Redo stay off.
        /// </summary>
        private bool CanUndo() => rig != null && !aiBusy && undo.CanUndo;
        private bool CanRedo() => rig != null && !aiBusy && undo.CanRedo;
        private void RaiseUndo()
        {
            UndoCommand.RaiseCanExecuteChanged();
            RedoCommand.RaiseCanExecuteChanged();
        }
        private void ResetUndo()
        {
            // The ledger starts again from the current setup. With no rig it holds nothing, and
            // undoSeen is cleared too.
            undo.Reset(rig != null ? UndoSnapshot(rig) : null);
            undoSeen = rig != null ? new ModelRigMemento(rig) : null;
            RaiseUndo();
        }
        // The setup as the ledger holds it: the serialized rig minus the view's camera and the AI
        // history (not an edit).
        private static string UndoSnapshot(ModelRig value)
        {
            // The rig is copied through its XML so that clearing View and AiHistory never touches
            // the live rig. A camera move or an AI turn alone therefore never records a step.
            ModelRig copy = RigFromXml(RigXml(value));
            copy.View = null; copy.AiHistory = null;
            return RigXml(copy);
        }
        private void SettleUndo()
        {
            // This runs once per settling period: the flag is cleared before the ledger restarts.
            if (!undoSettling) return;
            undoSettling = false;
            ResetUndo();
        }

        private void UndoTimer_Tick(object sender, EventArgs e)
        {
            // No step is recorded while a snapshot is being applied or while the ledger is
            // settling, so a restore never records itself as an edit.
            if (rig == null || restoring || undoSettling) return;
            var memento = new ModelRigMemento(rig);
            // The memento comparison skips serializing when nothing has changed since the last
            // recorded step.
            if (undoSeen != null && memento.Equals(undoSeen)) return;
            undoSeen = memento;
            undo.Record(UndoSnapshot(rig));
            RaiseUndo();
        }

        private void Undo()
        {
            // Any edit made since the last tick is recorded first. Otherwise Undo would step past
            // it and that edit would be lost.
            UndoTimer_Tick(this, EventArgs.Empty);
            string snapshot = undo.Undo();
            if (snapshot != null) Restore(snapshot);
        }
        private void Redo()
        {
            string snapshot = undo.Redo();
            if (snapshot != null) Restore(snapshot);
        }
        private void Restore(string xml)
        {
            ModelRig snapshot;
            // A snapshot that fails to parse is logged and skipped. The rig and the ledger stay as
            // they were.
            try { snapshot = RigFromXml(xml); }
            catch (Exception ex) { Log.Warn("Model: undo couldn't read a step", ex); return; }
            // Every change TakeSetupFrom makes goes through while restoring is set, and the flag
            // is cleared even if applying throws.
            restoring = true;
            try
            {
                // Picking and jogging end before the setup is swapped, and the batch groups all
                // the resulting change notices into one refresh.
                EndPicking();
                EndJog();
                BeginBatch();
                rig.TakeSetupFrom(snapshot);
                EndBatch();
            }
            finally { restoring = false; }
            // The current step is replaced with the rig's own serialization after the restore.
            // undoSeen is matched to it, so the next tick sees no change.
            undo.Amend(UndoSnapshot(rig));
            undoSeen = new ModelRigMemento(rig);
            RaiseUndo();
        }

        // Records the rig's current setup as a step when it has changed.
        internal void NoteUndoStep()
        {
            UndoTimer_Tick(this, EventArgs.Empty);
        }

        public RelayCommand ShowClickedInPartsCommand { get; private set; }
        public RelayCommand ClearClickedPartCommand { get; private set; }
        public RelayCommand AddClickedToAiCommand { get; private set; }

        // The part clicked in the view. It is a pick, not part of the Parts ticks.
        private void NoteClicked(string partKey)
        {
            clickedPart = partKey;
            RaiseClicked();
        }
        private void RaiseClicked()
        {
            foreach (string property in new[] { "HasClickedPart", "ClickedPartName", "ClickedPartPlace", "HasSelectionBar" })
                RaisePropertyChanged(property);
        }
        /// <summary>
        /// A clicked key no longer among the loaded parts counts as no click.
        /// </summary>
        public bool HasClickedPart => InWindow && clickedPart != null && Parts.Any(p => p.Key == clickedPart);
        public string ClickedPartName => clickedPart == null ? string.Empty : PartName(clickedPart);
        public string ClickedPartPlace => clickedPart == null ? string.Empty : PlaceText(clickedPart);
        // The picked part's key.
        internal string ClickedPart => clickedPart;
        private void ClearClickedPart() => NoteClicked(null);
        private void ShowClickedInParts() => ShowInParts(clickedPart);

        // A part's own row in the list, selected and scrolled into view. When the row isn't listed,
        // the search is cleared and the collapsed groups are opened first.
        internal void ShowInParts(string key)
        {
            // Only keys with a "part:" node can be shown. A null or unknown key does nothing.
            if (key == null || !nodes.TryGetValue("part:" + key, out var node)) return;
            var part = (PartNode)node;
            ShowsParts = true;
            // The list filters as you type: to make the one that was asked for visible, the filter has
            // to clear first.
            if (!PartList.Contains(part) && partsSearch.Length > 0) PartsSearch = string.Empty;
            if (!PartList.Contains(part))
                foreach (var group in groupNodes.Where(g => !g.IsExpanded).ToList()) group.IsExpanded = true;
            SelectedPart = part;
            // The view scrolls once the selection has moved.
            ScrollToRow?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when the selected part's row should be scrolled into view.
        /// </summary>
        public event EventHandler ScrollToRow;
        private void AddClickedToAi()
        {
            if (clickedPart == null) return;
            // One part's name, like adding a row from the list.
            Ai.AddToRequest(PartName(clickedPart));
        }

        /// <summary>
        /// Which parts are off. Normally straight out of rig.HiddenParts; while Show only these has parts
        /// on, rig.HiddenParts is left alone and this is the complement within the loaded parts.
        /// </summary>
        private HashSet<string> Hidden
        {
            get
            {
                // The set is cached until RefreshShown clears it, so every change to the hidden
                // state must go through RefreshShown.
                if (hiddenSet != null) return hiddenSet;
                if (rig == null) return hiddenSet = new HashSet<string>();
                if (showingOnly != null)
                    return hiddenSet = new HashSet<string>(Parts.Select(p => p.Key).Where(k => !showingOnly.Contains(k)));
                return hiddenSet = new HashSet<string>(rig.HiddenParts);
            }
        }
        internal bool IsDrawn(string key) => !Hidden.Contains(key);

        /// <summary>
        /// The state of a node's eye over the parts its row drives: true when all of them are drawn (or
        /// there are none), false when all are hidden, null when it's a mix.
        /// </summary>
        internal bool? ShownState(IEnumerable<string> keys)
        {
            // With no keys, hidden stays false and the result is true. The loop returns as soon as
            // both kinds have been seen.
            bool drawn = false, hidden = false;
            HashSet<string> off = Hidden;
            foreach (string key in keys)
            {
                if (off.Contains(key)) hidden = true; else drawn = true;
                if (drawn && hidden) return null;
            }
            return !hidden;
        }

        internal void SetShown(IEnumerable<string> keys, bool shown)
        {
            if (rig == null) return;
            // The keys are read once into a list because they are used twice, once for
            // rig.HiddenParts and once for showingOnly.
            var changed = keys.ToList();
            settingShown++;
            try
            {
                foreach (string key in changed)
                {
                    // The Contains check keeps a key from entering HiddenParts twice.
                    if (shown) rig.HiddenParts.Remove(key);
                    else if (!rig.HiddenParts.Contains(key)) rig.HiddenParts.Add(key);
                }
                // In Show only mode the kept set is updated along with HiddenParts, so leaving
                // that mode shows the same choices.
                if (showingOnly != null)
                {
                    if (shown) showingOnly.UnionWith(changed);
                    else showingOnly.ExceptWith(changed);
                }
            }
            finally { settingShown--; }
            RefreshShown();
        }
        private void SetShown(string key, bool shown) => SetShown(new[] { key }, shown);

        /// <summary>
        /// The Ground body's parts: the parts that belong to no body and are moved by no mate drive, in
        /// the list's own order.
        /// </summary>
        internal IEnumerable<string> GroundPartKeys() => rig == null
            ? Enumerable.Empty<string>()
            : Parts.Where(r => rig.BodyOf(r.Key) == null && !movedBy.ContainsKey(r.Key))
                   .Select(r => r.Key).ToList();
        private void RefreshShown()
        {
            hiddenSet = null;
            // While rows refresh, their IsShown changes don't each reach the chart. The whole set
            // is applied once just after.
            refreshingShown = true;
            try { foreach (ModelPartRow row in Parts) row.Refresh(); }
            finally { refreshingShown = false; }
            if (chart != null && rig != null) chart.ApplyHidden(Hidden);
            // Every eye is built from the set, so every row redraws its own.
            foreach (RigTreeNode node in nodes.Values) node.RefreshEye();
            // Every group title is built from its rows' state, so every group redraws its own.
            foreach (var group in groupNodes) group.RefreshEye();
            RaisePropertyChanged("ShowsOnlySome");
            RaisePropertyChanged("ShowingOnlyText");
        }

        // The first body node in the tree, or the ground row when there is none.
        private string FirstRow()
        {
            BodyNode body = nodes.Values.OfType<BodyNode>().FirstOrDefault();
            return body != null ? body.Identity : "ground";
        }

        // One body and, nested under it, its joints and its child bodies.
        private void AddBody(RigBody body, RigTreeNode parent)
        {
            int index = rig.Bodies.IndexOf(body);
            // A body not found in rig.Bodies takes the first colour. Otherwise the colours cycle:
            // with 8 colours, body 10 takes colour 2.
            Color color = BodyPalette[Math.Max(0, index) % BodyPalette.Length];
            var node = new BodyNode(this, body, color);
            Add(node, parent);
            foreach (string key in body.Parts)
                if (nodes.TryGetValue("part:" + key, out RigTreeNode part)) { node.Parts.Add((PartNode)part); ((PartNode)part).BodyRoot = node; }
            // MissingCount is the number of body keys with no part row, for example 5 parts listed
            // and 3 rows gives 2. It stays 0 while the first load runs.
            node.MissingCount = loadingFirst ? 0 : body.Parts.Count - node.Parts.Count;
            // The joint rides with the body it moves; its row stays even when that body carries no parts.
            RigJoint moving = rig.JointMoving(body.Id);
            if (moving != null)
            {
                node.OwnJoint = new JointNode(this, moving, body, color);
                Add(node.OwnJoint, node);
                // How many parts this joint's own drive carries, counted the same way MovedRows reads them.
                MateDriveInfo ownDrive = node.OwnJoint.Drive != null && solver != null
                    ? solver.Drives.FirstOrDefault(d => d.Key == node.OwnJoint.Drive.Key) : null;
                // CarriedCount is set only when the own joint has a drive that the solver lists.
                if (ownDrive != null) node.CarriedCount = MovedRows(ownDrive).Count();
            }
            else
                node.MovingAxes = AxesMovingThroughMates(body);
            // The rest of its links, each its own row.
            foreach (RigJoint extraJoint in rig.ExtraJoints(body.Id))
                Add(new JointNode(this, extraJoint, body, color), node);
            // Its child bodies hang under it, with theirs.
            foreach (RigBody child in RigTree.ChildrenOf(rig, body.Id)) AddBody(child, node);
        }

        /// <summary>
        /// The axes the mate drives move this body through, each named once. Null when the body has no
        /// solved unit or no drive moves it.
        /// </summary>
        internal string AxesMovingThroughMates(RigBody body)
        {
            if (body == null || built == null || solver == null || !built.BodyUnits.TryGetValue(body.Id, out int unit)) return null;
            var drives = solver.Drives.Where(d => d.Moves.Contains(unit)).ToList();
            if (drives.Count == 0) return null;
            var names = new List<Guid>();
            // Axes are kept in the order first seen, each named once across all the drives.
            foreach (MateDriveInfo drive in drives) foreach (Guid axis in AxesOf(drive)) if (!names.Contains(axis)) names.Add(axis);
            var words = names.Select(AxisName).ToList();
            // One axis is itself; two or three are named in full; four and up are two of them and
            // how many more.
            if (words.Count <= 1) return words.FirstOrDefault() ?? string.Empty;
            if (words.Count > 3) return string.Join(", ", words.Take(2)) + " and " + (words.Count - 2) + " more";
            return string.Join(", ", words.Take(words.Count - 1)) + " and " + words[words.Count - 1];
        }
        private IEnumerable<Guid> AxesOf(MateDriveInfo drive)
        {
            if (!drive.IsJoint)
            {
                MateDrive mate = rig.MateDrive(drive.Key);
                return mate != null ? mate.DriveAxes() : Enumerable.Empty<Guid>();
            }
            // A driven joint moves its own axes, and when it follows another joint it moves its leader's,
            // to the end of the chain (a loop stops where it repeats).
            RigJoint joint = rig.Joints.FirstOrDefault(j => j.Id == drive.Mate.JointId), current = joint;
            var seen = new HashSet<Guid>();
            // seen.Add returns false on a repeated joint, so a following loop stops instead of
            // running forever.
            while (current != null && current.IsFollowing && seen.Add(current.Id))
            {
                Guid leader = current.FollowsJoint;
                current = rig.Joints.FirstOrDefault(j => j.Id == leader);
            }
            // The axes returned are those of the last joint reached. A missing or passive joint
            // gives none.
            return current == null || current.IsPassive ? Enumerable.Empty<Guid>() : current.DriveAxes();
        }

        private IEnumerable<ModelPartRow> MovedRows(MateDriveInfo drive)
            => Parts.Where(r => movedBy.TryGetValue(r.Key, out MateDriveInfo d) && ReferenceEquals(d, drive));

        // A node already listed keeps its first place.
        private void Add(RigTreeNode node, RigTreeNode parent)
        {
            // A node whose identity is already listed is ignored: its parent, depth and place stay
            // as first added.
            if (nodes.ContainsKey(node.Identity)) return;
            nodes[node.Identity] = node;
            parents[node] = parent;
            node.TreeDepth = parent == null ? 0 : parent.TreeDepth + 1;
            if (parent == null) TreeRoots.Add(node);
            else parent.Children.Add(node);
        }

        // After any change that can alter a body's make-up, every node and the readings built from
        // them are told to re-read.
        private void RefreshNodes()
        {
            foreach (RigTreeNode node in nodes.Values) node.Refresh();
            RefreshAxisJog();
            RefreshTargetChoices();
            RaisePropertyChanged("AddToText");
            RaisePropertyChanged("NewBodyText");
            RaisePropertyChanged("NewBodyWhere");
            RaisePropertyChanged("ChosenDot");
        }

        // The selection bar shows while a part is clicked or ticked.
        public bool HasSelectionBar => InWindow && (HasClickedPart || HasTicked);
        // The bar's X clears the whole current selection: the ticks and the clicked part.
        public RelayCommand ClearSelectionCommand { get; private set; }
        private void ClearSelection()
        {
            ClearTicks();
            NoteClicked(null);
        }

        // The body picker, Ground first, then the bodies in body order.
        public ObservableCollection<BodyChoice> TargetChoices { get; private set; }
        public BodyChoice TargetChoice
        {
            get
            {
                // Guid.Empty stands for Ground in the picker.
                Guid id = HangFrom != null ? HangFrom.Id : Guid.Empty;
                return TargetChoices.FirstOrDefault(c => c.Id == id);
            }
            set
            {
                // A value set by the picker while its list is being refilled is ignored, and so is
                // choosing the body already chosen.
                if (value == null || refillingTargets || rig == null) return;
                RigBody body = value.Id == Guid.Empty ? null : rig.Body(value.Id);
                if (ReferenceEquals(body, HangFrom)) return;
                hangFrom = body;
                RaiseHangFrom();
            }
        }
        private void RefreshTargetChoices()
        {
            refillingTargets = true;
            try
            {
                TargetChoices.Clear();
                // Ground is always the first choice. Body colours follow the index-modulo-palette
                // rule used by the tree.
                TargetChoices.Add(new BodyChoice(Guid.Empty, "Ground", GroundDot));
                if (rig != null)
                    for (int i = 0; i < rig.Bodies.Count; i++)
                        TargetChoices.Add(new BodyChoice(rig.Bodies[i].Id,
                            rig.Bodies[i].Name.Trim().Length > 0 ? rig.Bodies[i].Name : "(no name)",
                            BodyPalette[i % BodyPalette.Length]));
            }
            finally { refillingTargets = false; }
            // This is raised after the refill so the picker reselects the current body among the
            // new items.
            RaisePropertyChanged("TargetChoice");
        }

        // Why New body is off, or null when it's on: a running AI request is the only condition.
        public string NewBodyWhyNot => aiBusy ? BusyWhy : null;
        /// <summary>Why Add to body is off, or null. The order matters: a busy AI request first, then
        /// an empty selection, then the two states with their own instructions.</summary>
        public string AddToWhyNot
        {
            get
            {
                // Each check is reached only when the earlier ones pass, so the message names the
                // first thing that blocks the action.
                if (aiBusy) return BusyWhy;
                if (TickedCount == 0) return NothingTickedWhy;
                if (rig == null || rig.Bodies.Count == 0) return "No body yet: make one with New body.";
                if (HangFrom == null) return "Choose the body to add them to in the list.";
                return null;
            }
        }
        /// <summary>Why New group is off, or null.</summary>
        public string GroupWhyNot => TickedCount > 0 ? null : NothingTickedWhy;

        /// <summary>
        /// The rig's parts as rows of the Parts list.
        /// </summary>
        public ObservableCollection<ModelPartRow> Parts { get; private set; }
        public int TickedCount => Parts.Count(p => p.IsSelected);
        public bool HasTicked => TickedCount > 0;
        public string TickedText => TickedCount + (TickedCount == 1 ? " part ticked" : " parts ticked");
        private IList<ModelPartRow> Ticked => Parts.Where(p => p.IsSelected).ToList();
        private void PartRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var row = (ModelPartRow)sender;
            // This is skipped during RefreshShown, which applies the whole hidden set to the chart
            // in one call.
            if (e.PropertyName == "IsShown" && chart != null && !refreshingShown) chart.SetHidden(row.Key, !row.IsShown);
            if (e.PropertyName == "IsSelected")
            {
                RaiseTicks();
                Highlight();
            }
        }
    }
}
