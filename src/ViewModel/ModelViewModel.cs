/*
 * Handles the model editor's rig-editing actions: ticked part rows, making bodies and joints, user
 * part groups, the mate list with its search, mate overrides, and the texts for assembling and
 * building. Most edits to the rig are wrapped in BeginBatch and EndBatch, and many then record a
 * chosenIdentity such as "body:{id}", "joint:{id}", "usergroup:{id}" or "ground" and pass it to
 * Choose after EndBatch. The hangFrom field is set by NoteHangFrom from the tree node the user
 * picks, and HangFrom, read through it, decides where a new body hangs and where ticked parts are
 * added. The mate list is built from mateNodes, one node per mate key, and filtered by
 * matesSearch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CyreNia.Model;

namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// Re-raises every property and command whose state depends on the ticked rows, so counts,
        /// the selection bar, the why-not hints and button enablement all update together. It also
        /// refreshes each body node and the add-ticked command of each user group.
        /// </summary>
        private void RaiseTicks()
        {
            RaisePropertyChanged(() => TickedCount);
            RaisePropertyChanged(() => HasTicked);
            RaisePropertyChanged(() => TickedText);
            RaisePropertyChanged(() => HasSelectionBar);
            RaisePropertyChanged(() => AddToWhyNot);
            RaisePropertyChanged(() => GroupWhyNot);
            RaisePropertyChanged(() => AddToText);
            NewBodyCommand.RaiseCanExecuteChanged();
            AddToBodyCommand.RaiseCanExecuteChanged();
            GroupCommand.RaiseCanExecuteChanged();
            foreach (BodyNode node in nodes.Values.OfType<BodyNode>()) node.Refresh();
            foreach (PartGroupNode group in groupNodes.Where(g => g.IsUserGroup))
                group.AddTickedCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Unticks every ticked row, working over a ToList snapshot of the ticked rows.
        /// </summary>
        private void ClearTicks()
        {
            foreach (ModelPartRow row in Parts.Where(p => p.IsSelected).ToList()) row.IsSelected = false;
        }

        /// <summary>
        /// Drops the show-only filter and un-hides hidden parts. RefreshShown is called here only
        /// when nothing was hidden and a filter was on; when hidden parts exist, clearing them is
        /// the only further step.
        /// </summary>
        internal void ShowAll()
        {
            if (rig == null) return;
            var wasFiltered = showingOnly != null;
            DropShowingOnly();
            if (rig.HiddenParts.Count > 0) rig.HiddenParts.Clear();
            else if (wasFiltered) RefreshShown();
        }

        /// <summary>
        /// True when there is something for ShowAll to undo: hidden parts or an active show-only
        /// filter.
        /// </summary>
        private bool CanShowAll { get { return rig != null && (rig.HiddenParts.Count > 0 || showingOnly != null); } }

        /// <summary>
        /// Moves one part into a body inside a batch and unticks its row, so the part doesn't stay
        /// ticked after it has been placed.
        /// </summary>
        internal void MovePart(string key, RigBody body)
        {
            if (rig == null) return;
            BeginBatch();
            rig.MovePart(key, body);
            var row = Parts.FirstOrDefault(r => r.Key == key);
            if (row != null) row.IsSelected = false;
            EndBatch();
        }

        /// <summary>
        /// The label for where a part sits: its body's name, else the name of the drive whose mates
        /// move it (movedBy), else "Ground".
        /// </summary>
        internal string PartPlace(string key)
        {
            var body = rig != null ? rig.BodyOf(key) : null;
            if (body != null) return body.Name;
            MateDriveInfo info;
            return movedBy.TryGetValue(key, out info) ? DriveName(info.Key) : "Ground";
        }

        internal Brush PartDot(string key)
        {
            var body = rig != null ? rig.BodyOf(key) : null;
            // The palette colour is picked by body index modulo the palette length; with 8 colours
            // the ninth body (index 8) takes colour 0. Math.Max turns an index of -1 into 0.
            if (body != null) return new SolidColorBrush(BodyPalette[Math.Max(0, rig.Bodies.IndexOf(body)) % BodyPalette.Length]);
            MateDriveInfo info;
            // Parts in no body and moved by no mate get no dot (null).
            if (!movedBy.TryGetValue(key, out info)) return null;
            var drive = nodes.Values.OfType<DriveNode>().FirstOrDefault(n => n.Info == info);
            if (drive != null) return drive.Dot;
            // Without a drive node, a joint mate borrows the colour of the child body of the rig
            // joint with that JointId; if there is no such joint or body, there is no dot.
            var joint = info.IsJoint && rig != null ? rig.Joints.FirstOrDefault(j => j.Id == info.Mate.JointId) : null;
            var carried = joint != null ? rig.Body(joint.ChildBody) : null;
            if (carried == null) return null;
            return new SolidColorBrush(BodyPalette[Math.Max(0, rig.Bodies.IndexOf(carried)) % BodyPalette.Length]);
        }

        public ObservableCollection<ModelChoice> BodyChoices { get; private set; }

        private bool HasRig() { return rig != null; }
        private bool CanNewBody() { return rig != null && !aiBusy; }

        /// <summary>
        /// Returns hangFrom only while the rig still holds that body, so a deleted body stops being
        /// the parent without the field being cleared.
        /// </summary>
        internal RigBody HangFrom
        {
            get { return hangFrom != null && rig != null && rig.Bodies.Contains(hangFrom) ? hangFrom : null; }
        }

        /// <summary>
        /// Body and joint nodes set the target body. A part node sets it only when the part is
        /// already in a body, otherwise the previous target stays. A group node or null leaves it
        /// unchanged, and any other node resets it to the ground. Dependants are raised only on a
        /// real change.
        /// </summary>
        private void NoteHangFrom(RigTreeNode node)
        {
            var previous = hangFrom;
            var body = node as BodyNode;
            var joint = node as JointNode;
            var part = node as PartNode;
            if (body != null) hangFrom = body.Body;
            else if (joint != null) hangFrom = joint.Body;
            else if (part != null)
            {
                var was = rig != null ? rig.BodyOf(part.Row.Key) : null;
                if (was != null) hangFrom = was;
            }
            else if (node != null && !(node is PartGroupNode)) hangFrom = null;
            if (hangFrom != previous) RaiseHangFrom();
        }

        /// <summary>
        /// Refreshes everything that names or uses the target body, then re-highlights it.
        /// </summary>
        private void RaiseHangFrom()
        {
            RaisePropertyChanged(() => NewBodyText);
            RaisePropertyChanged(() => NewBodyWhere);
            RaisePropertyChanged(() => AddToText);
            RaisePropertyChanged(() => TargetChoice);
            RaisePropertyChanged(() => AddToWhyNot);
            AddToBodyCommand.RaiseCanExecuteChanged();
            Highlight();
        }

        public string NewBodyText { get { var under = HangFrom; return under == null ? "New body" : "New body under " + under.Name; } }
        public string NewBodyWhere { get { var under = HangFrom; return under == null ? "on the ground" : "under " + under.Name; } }

        /// <summary>
        /// Uses the ticked rows. The body is named after the first ticked part, or "Frame" when
        /// nothing is ticked, in which case an empty body is made.
        /// </summary>
        private void NewBody()
        {
            if (rig == null) return;
            var keys = Ticked;
            MakeBody(keys.Select(p => p.Key).ToList(), keys.Count > 0 ? keys[0].Name : "Frame", keys);
        }

        /// <summary>
        /// Keeps only distinct keys of known parts that CanMovePart allows. With 5 keys of which 2
        /// are moved by mates, the body gets 3 parts and the log says "2 the mates move left out".
        /// That difference also counts unknown and duplicate keys.
        /// </summary>
        internal void NewBodyFrom(IList<string> keys, string name)
        {
            if (rig == null || aiBusy || keys == null) return;
            var known = new HashSet<string>(Parts.Select(p => p.Key));
            var movable = keys.Where(k => known.Contains(k) && CanMovePart(k)).Distinct().ToList();
            if (movable.Count == 0)
            {
                // Nothing is made when no key survives the filter; the status explains why
                // instead.
                Status = "Every part of " + name + " is moved by the mates: switch the mates off to rig it yourself.";
                return;
            }
            MakeBody(movable, name, null);
            Log.Info("Model: New body " + name + " from " + movable.Count + " part(s)"
                + (movable.Count < keys.Count ? ", " + (keys.Count - movable.Count) + " the mates move left out" : ""));
        }

        internal bool CanNewBodyFrom(IEnumerable<string> keys)
        {
            // Doesn't check whether the keys can be moved, so a call that passes here can still
            // end in NewBodyFrom's status message.
            return rig != null && !aiBusy && keys != null && keys.Any();
        }

        private void MakeBody(IList<string> keys, string name, IEnumerable<ModelPartRow> untick)
        {
            // HangFrom is read before the rig changes, so the parent is the target as it was when
            // the command ran.
            var parent = HangFrom;
            BeginBatch();
            var body = new RigBody(BodyNameFor(name));
            rig.Bodies.Add(body);
            // Parts are moved into the body before its joint is made, so NewJointFor centres the
            // joint on them.
            foreach (var key in keys) rig.MovePart(key, body);
            if (untick != null) foreach (var row in untick) row.IsSelected = false;
            var joint = NewJointFor(body);
            if (parent != null)
            {
                // With a parent the joint hangs from it, and the parent is expanded so the new
                // body shows in the tree; otherwise ParentBody keeps the value the joint was made
                // with.
                joint.ParentBody = parent.Id;
                expanded.Add("body:" + parent.Id);
            }
            rig.Joints.Add(joint);
            expanded.Add("body:" + body.Id);
            chosenIdentity = "body:" + body.Id;
            EndBatch();
            // Choose runs after EndBatch and selects the new body by its identity string.
            Choose(chosenIdentity);
        }

        /// <summary>
        /// Drops the last " (…)" suffix and then numbers the name until it is free: "Arm (2)"
        /// becomes "Arm", and if "Arm" exists, "Arm 2", then "Arm 3". A name that starts with " ("
        /// keeps the bracket, since only bracket &gt; 0 is cut.
        /// </summary>
        private string BodyNameFor(string partName)
        {
            var name = partName;
            var bracket = name.LastIndexOf(" (", StringComparison.Ordinal);
            if (bracket > 0) name = name.Substring(0, bracket);
            var unique = name;
            var n = 2;
            while (rig.Bodies.Any(b => b.Name == unique)) unique = name + " " + n++;
            return unique;
        }

        /// <summary>
        /// A new joint is a rotate joint at the centre of the body's parts, with its axis along the
        /// model's up direction, (0,0,1) for Z-up and (0,1,0) otherwise. It is placed at the origin
        /// when the parts have no bounds.
        /// </summary>
        private RigJoint NewJointFor(RigBody body)
        {
            var joint = new RigJoint(body.Name) { ChildBody = body.Id, Kind = RigJointKind.Rotate };
            var at = CentreOf(body.Parts.ToList()) ?? new Point3D();
            if (Up == ModelUp.Z) joint.Place(at.X, at.Y, at.Z, 0, 0, 1);
            else joint.Place(at.X, at.Y, at.Z, 0, 1, 0);
            return joint;
        }

        /// <summary>Adds a joint to a body: its first when nothing moves it yet, otherwise a passive
        /// one named after the body.</summary>
        internal void AddJoint(RigBody body)
        {
            if (rig == null || body == null) return;
            if (rig.JointMoving(body.Id) == null)
            {
                // A first joint keeps the name NewJointFor gives it and isn't passive.
                BeginBatch();
                var first = NewJointFor(body);
                rig.Joints.Add(first);
                chosenIdentity = "joint:" + first.Id;
                EndBatch();
                Choose(chosenIdentity);
                return;
            }
            BeginBatch();
            var joint = NewJointFor(body);
            // Extra joints are numbered after those the body already has: a body "Arm" with one
            // joint gets "Arm joint 2".
            joint.Name = body.Name + " joint " + (rig.JointsOf(body.Id).Count + 1);
            joint.Passive = true;
            rig.Joints.Add(joint);
            expanded.Add("body:" + body.Id);
            chosenIdentity = "joint:" + joint.Id;
            EndBatch();
            Choose(chosenIdentity);
        }

        /// <summary>A joint's type. Fixed ends any axis picking or jogging of the joint first. A
        /// pin-and-slot or a universal needs a second direction that is not parallel to the first,
        /// so one across it is put down when it has none.</summary>
        internal void SetJointType(RigJoint joint, RigJointType type)
        {
            if (joint == null || joint.Type == type) return;
            BeginBatch();
            // Making a joint fixed first ends any axis picking or jog on it, so neither keeps
            // acting on a joint that no longer moves.
            if (type == RigJointType.Fixed)
            {
                if (joint == pickingAxisFor) EndPicking();
                if (IsJogging(RigConstraints.JointKey(joint.Id))) EndJog();
                CyreNia.Generate.ModelBuilder.RigSpec.MakeFixed(joint);
            }
            joint.Type = type;
            // The second direction is checked only when the first direction is non-zero; a zero
            // first axis leaves the second as it is.
            if ((joint.IsPinSlot || joint.IsUniversal)
                && new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ).Length > 1e-12)
            {
                var first = new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ);
                var second = new Vector3D(joint.SecondX, joint.SecondY, joint.SecondZ);
                // |a×b| < sin(1°)|a||b| means the two directions are within one degree of parallel
                // or anti-parallel, which counts as too close, as does a zero second direction.
                if (second.Length < 1e-12 || Vector3D.CrossProduct(first, second).Length
                        < Math.Sin(Math.PI / 180) * first.Length * second.Length)
                {
                    // The new second direction crosses the first with X, or with Y when the first
                    // lies mostly along X (|x| ≥ 0.9 of its length). For a first axis of (0,0,1)
                    // this gives (0,1,0).
                    var at = Vector3D.CrossProduct(first, Math.Abs(first.X) < 0.9 * first.Length
                        ? new Vector3D(1, 0, 0) : new Vector3D(0, 1, 0));
                    at.Normalize();
                    joint.PlaceSecond(at.X, at.Y, at.Z);
                }
            }
            EndBatch();
        }

        /// <summary>Deletes a joint and chooses the body it moved.</summary>
        internal void DeleteJoint(RigJoint joint)
        {
            if (rig == null || joint == null) return;
            BeginBatch();
            // Picking and jogging on the joint are ended before it is removed, and the body it
            // moved becomes the choice.
            if (joint == pickingAxisFor) EndPicking();
            if (IsJogging(RigConstraints.JointKey(joint.Id))) EndJog();
            rig.RemoveJoint(joint);
            chosenIdentity = "body:" + joint.ChildBody;
            EndBatch();
            Choose(chosenIdentity);
        }

        internal string BodyName(Guid id)
        {
            // Guid.Empty, an unknown id or no rig all read as "Ground", the same label the
            // Guid.Empty entry has in BodyChoices.
            var body = rig != null && id != Guid.Empty ? rig.Body(id) : null;
            return body == null ? "Ground" : body.Name;
        }

        /// <summary>
        /// Adding to a body needs a target body, at least one ticked part and no AI run in
        /// progress.
        /// </summary>
        private bool CanAddToChosenBody() { return HangFrom != null && TickedCount > 0 && !aiBusy; }
        private void AddToChosenBody() { if (HangFrom != null) AddTickedTo(HangFrom); }

        public string AddToText
        {
            get
            {
                var under = HangFrom;
                if (under == null) return "Add to a body";
                // A body with an empty name is shown as "(no name)" on the button.
                return "Add to " + (under.Name.Length > 0 ? under.Name : "(no name)");
            }
        }

        internal void AddTickedTo(RigBody body)
        {
            // Each ticked part is moved into the body and unticked, inside one batch.
            if (rig == null || body == null) return;
            BeginBatch();
            foreach (var row in Ticked)
            {
                rig.MovePart(row.Key, body);
                row.IsSelected = false;
            }
            EndBatch();
        }

        internal void DeleteBody(RigBody body)
        {
            if (rig == null || body == null) return;
            BeginBatch();
            // If any joint of the body is being picked or jogged, both picking and jogging are
            // ended before the body goes, even when only one of them applied.
            foreach (var joint in rig.JointsOf(body.Id))
                if (joint == pickingAxisFor || IsJogging(RigConstraints.JointKey(joint.Id)))
                {
                    EndPicking();
                    EndJog();
                }
            rig.RemoveBody(body);
            // With the body gone, the ground is chosen.
            chosenIdentity = "ground";
            EndBatch();
            Choose("ground");
        }

        /// <summary>The point a joint that carries these parts sits: the middle of their bounding box,
        /// in millimetres, where the symbol draws.</summary>
        private Point3D? CentreOf(IList<string> keys)
        {
            if (scene == null) return null;
            var box = Rect3D.Empty;
            // Unions the bounds of the scene parts whose keys are listed; keys with no scene part
            // add nothing. The result is null when none match, and NewJointFor then falls back to
            // the origin.
            foreach (var part in scene.Parts.Where(p => keys.Contains(p.Key))) box.Union(part.Bounds);
            if (box.IsEmpty) return null;
            return new Point3D((box.X + box.SizeX / 2) * Mm, (box.Y + box.SizeY / 2) * Mm,
                (box.Z + box.SizeZ / 2) * Mm);
        }

        private void RefreshBodyChoices()
        {
            BodyChoices.Clear();
            // "Ground" is always first, with Guid.Empty as its id.
            BodyChoices.Add(new ModelChoice(Guid.Empty, "Ground"));
            if (rig != null) foreach (var body in rig.Bodies) BodyChoices.Add(new ModelChoice(body.Id, body.Name));
        }

        public ObservableCollection<ModelChoice> GroupChoices { get; private set; }

        private void RefreshGroupChoices()
        {
            GroupChoices.Clear();
            // "None" with Guid.Empty comes first. Blank or whitespace-only group names show as
            // "(no name)", and part rows are refreshed so they show group names as they now are.
            GroupChoices.Add(new ModelChoice(Guid.Empty, "None"));
            if (rig != null) foreach (var group in rig.PartGroups)
                GroupChoices.Add(new ModelChoice(group.Id, group.Name.Trim().Length > 0 ? group.Name : "(no name)"));
            foreach (var node in PartRows) node.Refresh();
        }

        private bool CanGroupTicked() { return rig != null && TickedCount > 0; }

        private void GroupTicked()
        {
            if (rig == null) return;
            var keys = Ticked;
            if (keys.Count == 0) return;
            string name = null;
            var number = 1;
            // Takes the first "Group n" that no group uses, compared without case: with "Group 1"
            // and "group 2" taken, the name is "Group 3".
            while (name == null || rig.PartGroups.Any(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                name = "Group " + number;
                number++;
            }
            var group = new RigPartGroup(name);
            BeginBatch();
            foreach (var row in keys)
            {
                // Each part is taken out of any group it is in before being added to the new
                // group, and the group joins the rig after all its parts are in.
                rig.MoveToGroup(row.Key, null);
                group.Parts.Add(row.Key);
                row.IsSelected = false;
            }
            rig.PartGroups.Add(group);
            chosenIdentity = "usergroup:" + group.Id;
            EndBatch();
            // The parts list is shown and the new group's node is asked to take name focus after
            // EndBatch; if no node matches the group, no focus is requested.
            ShowsParts = true;
            var node = groupNodes.FirstOrDefault(g => g.UserGroup == group);
            if (node != null) node.TakesNameFocus = true;
            Choose(chosenIdentity);
            Log.Info("Model: group " + name + " made of " + group.Parts.Count + (group.Parts.Count == 1 ? " part" : " parts"));
        }

        internal void AddTickedToGroup(RigPartGroup group)
        {
            if (rig == null || group == null) return;
            BeginBatch();
            foreach (var row in Ticked)
            {
                // Each ticked part is moved into the group and unticked, inside one batch.
                rig.MoveToGroup(row.Key, group);
                row.IsSelected = false;
            }
            EndBatch();
        }

        internal void MoveToGroup(string key, RigPartGroup group)
        {
            if (rig == null) return;
            BeginBatch();
            // A null group takes the part out of its group, the same call GroupTicked uses for
            // that.
            rig.MoveToGroup(key, group);
            EndBatch();
        }

        /// <summary>Every mate of the assembly, in its own order, for the mate list under the tree.</summary>
        public ObservableCollection<MateNode> MateList { get; private set; }

        /// <summary>The overrides that can't all hold, so the list can tell the user where.</summary>
        public ObservableCollection<MateOverrideIssue> OverrideIssues { get; private set; }
        public bool HasOverrideIssues { get { return OverrideIssues.Count > 0; } }

        public string MatesSearch
        {
            get { return matesSearch; }
            set
            {
                // A null value is stored as an empty string, and an unchanged value returns before
                // the list is rebuilt.
                if (matesSearch == (value ?? string.Empty)) return;
                matesSearch = value ?? string.Empty;
                RaisePropertyChanged(() => MatesSearch);
                RefreshMateList();
            }
        }

        /// <summary>The mate the list has open; setting it chooses that mate, which is what a row click
        /// does. Null when a part or body is what is chosen.</summary>
        public MateNode SelectedMateRow
        {
            get { return selectedNode as MateNode; }
            // Null is ignored, so clearing the list's selection doesn't unchoose the mate.
            set { if (value != null) Choose((RigTreeNode)value); }
        }

        private void MakeMateNodes()
        {
            mateNodes.Clear();
            // One node per mate key; when keys repeat, the first mate with that key keeps the
            // node.
            if (matesSet != null) foreach (var mate in matesSet.Mates)
                    if (!mateNodes.ContainsKey(mate.Key)) mateNodes[mate.Key] = new MateNode(this, mate);
            RefreshMateList();
        }

        private void RefreshMateList()
        {
            MateList.Clear();
            // The search is trimmed, and a blank search lists every mate; otherwise each node
            // decides through Matches.
            var query = matesSearch.Trim();
            foreach (var node in mateNodes.Values)
                if (query.Length == 0 || node.Matches(query)) MateList.Add(node);
            RaisePropertyChanged(() => MateListText);
        }

        public string MateListText
        {
            // "12 mates" when nothing is filtered out, "3 of 12 mates" when the search hides some.
            get { return MateList.Count == mateNodes.Count ? mateNodes.Count + " mates"
                : MateList.Count + " of " + mateNodes.Count + " mates"; }
        }

        /// <summary>Redoes the mate nodes' text and the joints' words after the overrides or the
        /// changed mates move, without rebuilding the tree.</summary>
        private void RefreshMateNodes()
        {
            foreach (var node in mateNodes.Values) node.Refresh();
            foreach (var node in nodes.Values.OfType<DriveNode>()) node.Refresh();
            // Raised by name for two properties.
            foreach (var name in new[] { "MatesCountText", "HasOverrideIssues" }) RaisePropertyChanged(name);
            var group = nodes.Values.OfType<MatesNode>().FirstOrDefault();
            if (group != null) group.Refresh();
        }

        private void SetOverrideIssues(IList<MateOverrideIssue> issues)
        {
            OverrideIssues.Clear();
            // The list is replaced as a whole, and HasOverrideIssues is raised so bindings see the
            // new count.
            foreach (var issue in issues) OverrideIssues.Add(issue);
            RaisePropertyChanged(() => HasOverrideIssues);
        }

        /// <summary>The mate's node, or null when there is none for the key.</summary>
        internal MateNode MateNodeOf(string key)
        {
            MateNode node;
            return key != null && mateNodes.TryGetValue(key, out node) ? node : null;
        }

        internal void ChooseMate(string key) { Choose("mate:" + key); }

        internal Mate SolidWorksMate(string key) { return matesSet != null ? matesSet.Find(key) : null; }

        /// <summary>The part a mate reference points at, in a label a person can follow in SolidWorks.</summary>
        internal string SolidWorksPartName(int part)
        {
            // Indexes outside matesSet.Parts, negative ones included, read as "the assembly".
            if (part < 0 || matesSet == null || part >= matesSet.Parts.Count) return "the assembly";
            var view = matesSet.Parts[part];
            return view.IsFrame ? view.Name + "'s own planes" : view.Name;
        }

        /// <summary>The mate's override when one is set and has no issue, otherwise nothing.</summary>
        internal MateOverride AppliedOverride(string key)
        {
            var value = rig != null ? rig.MateOverride(key) : null;
            // An override counts as applied only when no issue refers to this same override object
            // (ReferenceEquals).
            return value != null && !value.IsEmpty
                && !OverrideIssues.Any(i => ReferenceEquals(i.Override, value)) ? value : null;
        }

        internal MateOverrideIssue OverrideIssueOf(string key)
        {
            return OverrideIssues.FirstOrDefault(i => i.Key == key);
        }

        /// <summary>Sets the mate's override through the editor: a new override of the mate's own kind the
        /// first time; an override left empty is removed.</summary>
        internal void ChangeOverride(Mate mate, Action<MateOverride> change)
        {
            // Joint mates take no override; the call returns without opening a batch.
            if (rig == null || mate == null || mate.IsJoint) return;
            BeginBatch();
            try
            {
                var value = rig.MateOverride(mate.Key);
                var isNew = value == null;
                if (isNew) value = new MateOverride(mate.Key, mate.Type, mate.IsLimit);
                // ByBuild is cleared before the change runs.
                value.ByBuild = false;
                change(value);
                // A new override left empty is never added to the rig; an existing one left empty
                // is removed.
                if (value.IsEmpty)
                {
                    if (!isNew) rig.MateOverrides.Remove(value);
                }
                else if (isNew)
                {
                    rig.MateOverrides.Add(value);
                    Log.Info("Model mates: " + mate.Key + " overridden in the project");
                }
            }
            finally
            {
                // EndBatch runs in finally, so the batch closes even when the change throws.
                EndBatch();
            }
        }

        internal void ClearOverride(string key)
        {
            // Removes the mate's override outside any batch; a mate with no override is left
            // untouched.
            var value = rig != null ? rig.MateOverride(key) : null;
            if (value == null) return;
            rig.MateOverrides.Remove(value);
            Log.Info("Model mates: " + key + " back to SolidWorks");
        }

        private void RemoveOverride(MateOverrideIssue issue)
        {
            // Removes the override the issue points at.
            if (issue != null && rig != null) rig.MateOverrides.Remove(issue.Override);
        }

        /// <summary>The mate's current value from the solver, NaN when there is none.</summary>
        internal double MateNow(string key)
        {
            if (solver == null) return double.NaN;
            // The mate is looked up in the solver's own set by key, and a key the solver doesn't
            // know gives NaN.
            var mate = solver.Set.Mates.FirstOrDefault(x => x.Key == key);
            return mate != null ? solver.ValueOf(mate) : double.NaN;
        }

        /// <summary>The mates that place any of a part's meshes, for the part's card.</summary>
        internal IList<MateNode> MatesOn(string partKey)
        {
            var result = new List<MateNode>();
            if (matesSet == null) return result;
            // mateMeshes maps a mate's part reference to a mesh key; every reference mapped to
            // this part is collected first.
            var references = mateMeshes.Where(kv => kv.Value == partKey).Select(kv => kv.Key).ToList();
            if (references.Count == 0) return result;
            // A mate is listed when either side refers to one of those references and it has a
            // node.
            foreach (var mate in matesSet.Mates)
                if (references.Contains(mate.A.Part) || references.Contains(mate.B.Part))
                {
                    var node = MateNodeOf(mate.Key);
                    if (node != null) result.Add(node);
                }
            return result;
        }

        /// <summary>
        /// Yields up to two mesh keys, one for each side of the mate that maps to a mesh; both can
        /// be the same key.
        /// </summary>
        private IEnumerable<string> MeshesOf(MateNode node)
        {
            string key;
            if (mateMeshes.TryGetValue(node.Mate.A.Part, out key)) yield return key;
            if (mateMeshes.TryGetValue(node.Mate.B.Part, out key)) yield return key;
        }

        public string AssembleText
        {
            get
            {
                var after = solver != null ? solver.Assembled : null;
                if (after == null) return string.Empty;
                // When the overrides can't hold, the text gives how far off the mates are;
                // otherwise it gives how many parts moved and the largest move.
                if (!after.Holds)
                    return string.Format(CultureInfo.CurrentCulture,
                        "The overrides can't all hold: the mates are {0:0.###} mm off. Check their values.", ShownLength(after.AfterMm));
                return string.Format(CultureInfo.CurrentCulture, "Re-assembled for the overrides: {0} {1} moved, up to {2:0.###} {3}.",
                    after.PartsMoved, after.PartsMoved == 1 ? "part" : "parts", ShownLength(after.MostMm), LengthUnitText);
            }
        }

        public bool HasAssembleText { get { return AssembleText.Length > 0; } }

        /// <summary>
        /// Building needs mates in use, a loaded scene and no build already running; going back
        /// needs a saved state from before the build.
        /// </summary>
        private bool CanBuild() { return UsesMates && scene != null && !building; }
        private bool CanGoBackToMates() { return beforeBuild != null && !building; }

        public bool IsBuilding { get { return building; } }
        public string BuildText { get { return buildText; } }
        public bool HasBuildText { get { return buildText.Length > 0; } }
        public bool CanUndoBuild { get { return beforeBuild != null; } }

        public string BuildHelp
        {
            get
            {
                return "Makes bodies and joints of your own from the mates, so any of them can be changed on its card: another joint type, "
                    + "a parent, Follows, limits. Parts the mates hold together become a body, and the mates between two bodies a joint of "
                    + "the matching type; a limit mate that measures a joint's own motion gives it its limits and drive. The mates it replaces are "
                    + "switched off, and mates that make no joint stay mates.\n\n"
                    + "Built parts no longer follow a re-export's mates. A re-export still updates their shape and place in the file, and mates "
                    + "it adds come in as mates. It checks that the model poses as the mates did, and Back to the mates undoes it while the project is open.";
            }
        }

        /// <summary>
        /// Builds with a null argument to BuildFromMates.
        /// </summary>
        private void BuildAll() { BuildFromMates(null); }
    }
}
