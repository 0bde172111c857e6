/*
 * Builds bodies and joints from the current mates and handles the clicks that place a joint's
 * axis, centre, plane, arc or slot. A build snapshots the rig as XML and does the work on copies
 * of that snapshot, on a background task when RunInBackground is set. The resulting plan is
 * applied to the live rig only if the mates set is still the same object. The snapshot is then
 * kept in beforeBuild so BackToMates can restore it. PickAxis and PickSecond record the joint and
 * stage in pickingAxisFor and pickingSecond and switch the chart into picking. Chart_Picked then
 * ends picking and sends the clicked part and triangle to the pick method for that joint's kind,
 * which fits the geometry, snaps directions onto other joints', places the joint inside a batch
 * and sets poseDirty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using CyreNia.Model;
using log4net;

namespace CyreNia.ViewModel
{
    public partial class ModelViewModel : MyViewModelBase, IModelAiHost
    {
        /// <summary>
        /// Everything the worker reads is captured here on the calling thread, so the work itself
        /// touches no view-model state. That covers the snapshot, the mates set, a copy of the mesh
        /// map, the scene, the scale, part names, part volumes, body names and active override
        /// keys.
        /// </summary>
        internal async void BuildFromMates(string onlyDrive)
        {
            if (rig == null || !CanBuild()) return;
            // Set before RaiseBuild so IsBuilding and the build commands' can-execute state update
            // at once.
            building = true;
            RaiseBuild();
            Status = onlyDrive == null ? "Building bodies and joints from the mates..." : "Building " + DriveName(onlyDrive) + "'s linkage...";
            var snapshot = RigXml(rig);
            // Kept by reference; ReferenceEquals against matesSet after the work tells whether a
            // new mates set arrived mid-build.
            var mates = matesSet;
            var meshes = new Dictionary<int, string>(mateMeshes);
            var model = scene;
            var mm = Mm;
            var names = Parts.ToDictionary(r => r.Key, r => r.Name);
            // Parts sharing a key are sized by the first one only.
            var sizes = model.Parts.GroupBy(p => p.Key).ToDictionary(g => g.Key, g => Volume(g.First()));
            var taken = rig.Bodies.Select(b => b.Name).ToList();
            // Only overrides that are neither empty nor switched off count as overridden mates.
            var overridden = new HashSet<string>(rig.MateOverrides.Where(o => !o.IsEmpty && !o.Off).Select(o => o.MateKey));
            MateRigPlan plan = null;
            MateRigCheck check = null;
            Exception failed = null;
            var watch = Stopwatch.StartNew();
            Action work = () =>
            {
                try
                {
                    // First of two independent copies: it supplies the constraints and stays
                    // unmodified as the before state for Check.
                    var mated = RigFromXml(snapshot);
                    HashSet<string> keys;
                    var constraints = MateRigBuilder.Units(mated, model, mm, mates, meshes, out keys);
                    // One drive per mate key; a duplicate key keeps the first drive.
                    var drives = mated.MateDrives.GroupBy(d => d.MateKey).ToDictionary(g => g.Key, g => g.First());
                    // A key missing from the captured maps falls back to the key itself as its
                    // name and to a size of 0.
                    plan = MateRigBuilder.Plan(constraints, keys, drives, overridden,
                        k => names.ContainsKey(k) ? names[k] : k,
                        k => sizes.ContainsKey(k) ? sizes[k] : 0.0,
                        taken, onlyDrive);
                    // An empty plan is not an error; its Problem text is shown once the work
                    // returns.
                    if (plan.IsEmpty) return;
                    // A second fresh copy, so applying the plan for the check leaves the
                    // constraint copy untouched.
                    var applied = RigFromXml(snapshot);
                    MateRigBuilder.Apply(applied, plan, mates);
                    check = MateRigBuilder.Check(mated, applied, plan, model, mm, mates, meshes);
                }
                catch (Exception ex)
                {
                    // Captured rather than thrown, so the failure is reported below after the
                    // await.
                    failed = ex;
                }
            };
            // With RunInBackground off, the work runs synchronously on the calling thread.
            if (RunInBackground) await Task.Run(work);
            else work();
            building = false;
            Status = string.Empty;
            if (failed != null || plan == null)
            {
                Log.Warn("Model: building from the mates", failed);
                SetBuildText("The build failed: " + (failed != null ? failed.Message : "no plan") + ".");
                return;
            }
            // Stops if the plan is empty, the mates were replaced during the build (the plan would
            // be stale), or the rig has gone.
            if (plan.IsEmpty || !ReferenceEquals(mates, matesSet) || rig == null)
            {
                SetBuildText(plan.IsEmpty ? plan.Problem : "The mates changed while it was building: build again.");
                return;
            }
            // Set only after a successful build; this is what lets BackToMates undo it.
            beforeBuild = snapshot;
            BeginBatch();
            MateRigBuilder.Apply(rig, plan, mates);
            EndBatch();
            // For example, 3 bodies, 1 joint and 4 mates give "Built 3 bodies and 1 joint from 4
            // mates".
            var text = string.Format(CultureInfo.CurrentCulture, "Built {0} {1} and {2} {3} from {4} {5}",
                plan.Bodies.Count, plan.Bodies.Count == 1 ? "body" : "bodies",
                plan.Joints.Count, plan.Joints.Count == 1 ? "joint" : "joints",
                plan.MatesOff.Count, plan.MatesOff.Count == 1 ? "mate" : "mates");
            // When Check says Same, only the worst distance is reported; otherwise the worst
            // distance, angle and where it occurs are added.
            if (check != null && check.Same)
                text += string.Format(CultureInfo.CurrentCulture, "; it poses as the mates did to within {0:0.###} {1}.", ShownLength(check.WorstMm), LengthUnitText);
            else if (check != null)
                text += string.Format(CultureInfo.CurrentCulture, ", but it doesn't pose quite as the mates did: up to {0:0.###} {1} and {2:0.##}° off ({3}). Back to the mates puts them back.", ShownLength(check.WorstMm), LengthUnitText, check.WorstDegrees, check.Where);
            if (plan.MatesKept.Count > 0)
            {
                // Duplicates are dropped and at most eight names are listed; with ten distinct
                // mates, eight names are followed by ", ...".
                var kept = plan.MatesKept.Distinct().ToList();
                text += " Kept as mates, the bodies they join making no joint Contours has: " + string.Join(", ", kept.Take(8)) + (kept.Count > 8 ? ", ..." : "") + ".";
            }
            SetBuildText(text);
            // The log uses invariant culture and writes NaN and 0 poses when there is no check.
            Log.InfoFormat(CultureInfo.InvariantCulture, "Model: built from the mates{0}: {1} bodies, {2} joints, {3} mates off, {4} kept, {5} limits taken; check {6:0.####} mm, {7:0.####} deg over {8} poses ({9}), {10} ms",
                onlyDrive != null ? " (" + onlyDrive + "'s linkage)" : "", plan.Bodies.Count, plan.Joints.Count, plan.MatesOff.Count, plan.MatesKept.Count, plan.Driven.Count,
                check != null ? check.WorstMm : double.NaN, check != null ? check.WorstDegrees : double.NaN, check != null ? check.Poses : 0, check != null ? check.Where : "", watch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Restores bodies, joints, overrides, drives and UseMates from the pre-build snapshot by
        /// clearing and refilling the live collections, not by replacing the rig object.
        /// </summary>
        private void BackToMates()
        {
            if (rig == null || beforeBuild == null) return;
            var before = RigFromXml(beforeBuild);
            // Cleared first, so a second call does nothing until another build succeeds.
            beforeBuild = null;
            BeginBatch();
            // Jogging and picking end before the joints they may refer to are removed.
            EndJog();
            EndPicking();
            // Joints are cleared before bodies.
            rig.Joints.Clear();
            rig.Bodies.Clear();
            foreach (var body in before.Bodies) rig.Bodies.Add(body);
            foreach (var joint in before.Joints) rig.Joints.Add(joint);
            rig.MateOverrides.Clear();
            foreach (var mateOverride in before.MateOverrides) rig.MateOverrides.Add(mateOverride);
            rig.MateDrives.Clear();
            foreach (var drive in before.MateDrives) rig.MateDrives.Add(drive);
            rig.UseMates = before.UseMates;
            chosenIdentity = "mates";
            EndBatch();
            SetBuildText("Back to the mates.");
            Log.Info("Model: back to the mates");
        }

        /// <summary>
        /// Null becomes an empty string, then every build-related binding is refreshed.
        /// </summary>
        private void SetBuildText(string text)
        {
            buildText = text ?? string.Empty;
            RaiseBuild();
        }

        /// <summary>
        /// Raises the four build properties and requeries the build, undo and each drive node's
        /// linkage command, since all of them depend on building and beforeBuild.
        /// </summary>
        private void RaiseBuild()
        {
            foreach (var name in new[] { "BuildText", "HasBuildText", "CanUndoBuild", "IsBuilding" })
                this.RaisePropertyChanged(name);
            BuildFromMatesCommand.RaiseCanExecuteChanged();
            BackToMatesCommand.RaiseCanExecuteChanged();
            foreach (var drive in nodes.Values.OfType<DriveNode>())
                drive.BuildLinkageCommand.RaiseCanExecuteChanged();
        }

        internal bool CanBuildLinkage { get { return CanBuild(); } }

        /// <summary>
        /// Bounding-box volume; for example, bounds of 10 by 20 by 5 give 1000. Empty bounds give
        /// 0.
        /// </summary>
        private static double Volume(ModelPart p)
        {
            var bounds = p.Bounds;
            return bounds.IsEmpty ? 0 : bounds.SizeX * bounds.SizeY * bounds.SizeZ;
        }

        /// <summary>
        /// Serializes the rig with DataContractSerializer; RigFromXml reads it back as a separate
        /// object graph, which the build uses as copies.
        /// </summary>
        private static string RigXml(ModelRig value)
        {
            var serializer = new DataContractSerializer(typeof(ModelRig));
            var text = new StringBuilder();
            using (var writer = XmlWriter.Create(text))
                serializer.WriteObject(writer, value);
            return text.ToString();
        }

        private static ModelRig RigFromXml(string xml)
        {
            var serializer = new DataContractSerializer(typeof(ModelRig));
            using (var reader = XmlReader.Create(new StringReader(xml)))
                return (ModelRig)serializer.ReadObject(reader);
        }

        /// <summary>
        /// If the selected node shows this group, chosenIdentity moves to "ground" before the group
        /// is removed.
        /// </summary>
        internal void Ungroup(RigPartGroup group)
        {
            if (rig == null || group == null) return;
            var groupNode = selectedNode as PartGroupNode;
            if (groupNode != null && ReferenceEquals(groupNode.UserGroup, group)) chosenIdentity = "ground";
            rig.PartGroups.Remove(group);
            Log.Info("Model: group " + group.Name + " ungrouped");
        }

        public ObservableCollection<ModelChoice> AxisChoices { get; private set; }

        /// <summary>
        /// Gives "(missing axis)" when there is no project or no axis with this id.
        /// </summary>
        public string AxisName(Guid axisId)
        {
            var axis = project != null ? project.Axes.FirstOrDefault(a => a.Id == axisId) : null;
            return axis != null ? axis.Name : "(missing axis)";
        }

        /// <summary>
        /// Gives an empty string when the axis, its properties or its unit name is missing.
        /// </summary>
        public string AxisUnit(Guid axisId)
        {
            var axis = project != null ? project.Axes.FirstOrDefault(a => a.Id == axisId) : null;
            return axis != null && axis.AxisProperties != null ? (axis.AxisProperties.UnitName ?? string.Empty) : string.Empty;
        }

        /// <summary>What the picking card says to do next.</summary>
        public CyreNia.Model.RigJoint PickingAxisFor { get { return pickingAxisFor; } }
        /// <summary>
        /// False whenever no joint is being picked, even if pickingSecond is still set.
        /// </summary>
        public bool PickingSecond { get { return pickingAxisFor != null && pickingSecond; } }
        public bool IsPickingAxis { get { return pickingAxisFor != null; } }
        /// <summary>
        /// The prompt follows the same order of joint flags that Chart_Picked uses to choose the
        /// pick method. When DriveName is empty, the wording says "the" instead of a possessive.
        /// </summary>
        public string PickingText
        {
            get
            {
                var j = pickingAxisFor;
                if (j == null) return string.Empty;
                var name = DriveName(RigConstraints.JointKey(j.Id));
                var thisJoint = name.Length > 0 ? name + "'s" : "the";
                if (pickingSecond)
                {
                    if (j.IsBallOnPlane) return "Click the flat face for " + thisJoint + " plane · Esc to cancel";
                    if (j.IsUniversal) return "Click this body's yoke pin or bore for " + thisJoint + " second axis · Esc to cancel";
                    if (j.IsArcSlot) return "Click the curved side of the arc slot for " + thisJoint + " arc · Esc to cancel";
                    if (j.IsPinSlot) return "Click a flat side of the slot for " + thisJoint + " slot · Esc to cancel";
                    return "Click a flat side of the slot or groove, or the rod it runs along, for " + thisJoint + " slot · Esc to cancel";
                }
                // A planar or universal ball joint falls through to its own prompt below.
                if (j.Kind == RigJointKind.Ball && !j.IsUniversal && !j.IsPlanar)
                    return "Click the ball or its socket for " + thisJoint + " centre · Esc to cancel";
                if (j.IsPlanar) return "Click the flat face for " + thisJoint + " plane · Esc to cancel";
                if (j.IsUniversal) return "Click the parent's yoke pin or bore for " + thisJoint + " first axis · Esc to cancel";
                if (j.IsPinSlot || j.IsArcSlot)
                    return "Click the pin or its bore for " + thisJoint + " pin · Esc to cancel";
                return "Click the pin, shaft or bore for " + thisJoint + " joint axis · Esc to cancel";
            }
        }

        /// <summary>Put the selected joint's axis on the part clicked.</summary>
        internal void PickAxis(RigJoint joint) { SetPicking(ReferenceEquals(pickingAxisFor, joint) && !pickingSecond ? null : joint, false); }
        /// <summary>
        /// Calling again for the joint already being picked in the same stage cancels picking
        /// instead.
        /// </summary>
        internal void PickSecond(RigJoint joint) { SetPicking(ReferenceEquals(pickingAxisFor, joint) && pickingSecond ? null : joint, true); }

        /// <summary>
        /// A null joint always clears the second stage. Setting the same joint and stage again
        /// raises nothing.
        /// </summary>
        private void SetPicking(RigJoint joint, bool second)
        {
            if (joint == null) second = false;
            if (ReferenceEquals(pickingAxisFor, joint) && pickingSecond == second) return;
            pickingAxisFor = joint;
            pickingSecond = second;
            this.RaisePropertyChanged("PickingAxisFor");
            this.RaisePropertyChanged("PickingSecond");
            this.RaisePropertyChanged("IsPickingAxis");
            this.RaisePropertyChanged("PickingText");
            ApplyPicking();
            // Body and joint nodes are refreshed because their display depends on which joint is
            // being picked.
            foreach (var node in nodes.Values)
                if (node is BodyNode || node is JointNode) node.Refresh();
        }

        private void CancelPick() { EndPicking(); }
        private void EndPicking() { SetPicking(null, false); }

        private void ApplyPicking()
        {
            // The chart takes clicks when it is in the window or when a joint is waiting for a
            // pick.
            if (chart != null) chart.Picking = InWindow || pickingAxisFor != null;
        }

        /// <summary>
        /// Routes a chart click either to the pending joint pick or, when in the window, to
        /// ClickedOn.
        /// </summary>
        private void Chart_Picked(object sender, ModelPickEventArgs e)
        {
            if (rig == null) return;
            if (pickingAxisFor != null)
            {
                var row = Parts.FirstOrDefault(p => p.Key == e.PartKey);
                // A click on an unknown part is ignored and picking stays on.
                if (row == null) return;
                // The joint and stage are copied before EndPicking clears them, so each click
                // places at most once.
                var joint = pickingAxisFor;
                var second = pickingSecond;
                EndPicking();
                // Second stage: universal joints take a second axis, arc slots an arc, and every
                // other joint a slide direction.
                if (second)
                {
                    if (joint.IsUniversal) { PickSecondAxisOn(joint, row, e.Triangle); return; }
                    if (joint.IsArcSlot) { PickArcOn(joint, row, e.Triangle); return; }
                    PickSlideOn(joint, row, e.Triangle);
                    return;
                }
                // First stage: planar joints take a plane, non-universal balls a centre, and the
                // rest an axis.
                if (joint.IsPlanar) { PickPlaneOn(joint, row, e.Triangle); return; }
                if (joint.Kind == RigJointKind.Ball && !joint.IsUniversal) { PickCentre(joint, row, e.Triangle); return; }
                PickAxisOn(joint, row, e.Triangle);
                return;
            }
            if (!InWindow) return;
            ClickedOn(e.PartKey, e.Control);
        }

        /// <summary>
        /// Fits a point and axis on the clicked surface at the current scale, snaps the direction
        /// onto other joints' directions, and moves both origin and direction.
        /// </summary>
        internal void PickAxisOn(RigJoint joint, ModelPartRow row, int triangle)
        {
            if (rig == null) return;

            Point3D point;
            Vector3D axis;

            if (!PartAxis.TryPick(row.Part, triangle, Mm, out point, out axis)) 
            {
                Status = "No axis found on " + row.Name + ".";
                return;
            }
            string followed;
            // followed holds the name of the direction snapped onto, and is empty when nothing was
            // snapped.
            var direction = AxisSnap.Snap(axis, SnapCandidates(joint), out followed);
            Status = string.Empty;
            BeginBatch();
            joint.Place(point.X, point.Y, point.Z, direction.X, direction.Y, direction.Z);
            joint.PickedPart = row.Key;
            EndBatch();
            Log.Info("Model: joint " + joint.Name + " on " + row.Name + " (triangle " + triangle + "): origin " + point + " mm, direction " + direction + (followed.Length > 0 ? " (fitted " + axis + ", snapped onto " + followed + ")" : ""));
            poseDirty = true;
        }

        /// <summary>
        /// Moves only the joint's origin to the fitted ball centre; the direction is kept and the
        /// radius is only logged.
        /// </summary>
        internal void PickCentre(RigJoint joint, ModelPartRow row, int triangle)
        {
            Point3D point;
            double radius;
            if (!PartAxis.TryPickCentre(row.Part, triangle, Mm, out point, out radius))
            {
                Status = "No ball found on " + row.Name + ".";
                return;
            }
            Status = string.Empty;
            BeginBatch();
            joint.Place(point.X, point.Y, point.Z, joint.DirectionX, joint.DirectionY, joint.DirectionZ);
            joint.PickedPart = row.Key;
            EndBatch();
            Log.Info(string.Format(CultureInfo.InvariantCulture, "Model: ball joint {0} on {1} (triangle {2}): centre {3} mm, radius {4:0.###} mm", joint.Name, row.Name, triangle, point, radius));
            poseDirty = true;
        }

        /// <summary>
        /// Lazily yields each other joint's main direction, unless that joint is a ball,
        /// ball-in-slot, ball-on-plane or fixed. It also yields the second direction of joints with
        /// a slot, a plane or a second axis, labelled accordingly.
        /// </summary>
        private IEnumerable<KeyValuePair<string, Vector3D>> SnapCandidates(RigJoint joint)
        {
            foreach (var other in rig.Joints.Where(j => !ReferenceEquals(j, joint)))
            {
                if (other.Type != RigJointType.Ball && !other.IsBallInSlot && !other.IsBallOnPlane && !other.IsFixed)
                    yield return new KeyValuePair<string, Vector3D>(other.Name, new Vector3D(other.DirectionX, other.DirectionY, other.DirectionZ));
                if (other.HasSlot || other.IsBallOnPlane || other.IsUniversal)
                    yield return new KeyValuePair<string, Vector3D>(other.Name + (other.IsBallOnPlane ? " plane" : other.IsUniversal ? " second axis" : " slot"), new Vector3D(other.SecondX, other.SecondY, other.SecondZ));
            }
        }

        /// <summary>
        /// Returns true when the second feature belongs on the parent body. A part on the child or
        /// parent decides the answer directly. A part on neither keeps the joint's existing
        /// SecondOnParent, and the status says so.
        /// </summary>
        private bool SideOf(RigJoint joint, ModelPartRow row, string what)
        {
            var body = rig.BodyOf(row.Key);
            var id = body != null ? body.Id : Guid.Empty;
            var on = id == joint.ChildBody || id == joint.ParentBody;
            var where = on ? id == joint.ParentBody : joint.SecondOnParent;
            Status = on ? string.Empty : row.Name + " isn't on " + BodyName(joint.ChildBody) + " or " + BodyName(joint.ParentBody) + ": the " + what + " stays on " + BodyName(where ? joint.ParentBody : joint.ChildBody) + ".";
            return where;
        }

        /// <summary>
        /// Rejects the click unless it is on a flat face that is not round, then replaces only the
        /// direction. The origin is kept.
        /// </summary>
        internal void PickPlaneOn(RigJoint joint, ModelPartRow row, int triangle)
        {
            if (rig == null) return;
            var part = row.Part;
            Vector3D normal, across;
            if (!PartAxis.TryPickFlat(part, triangle, out normal, out across) || PartAxis.IsRound(part, triangle))
            {
                Status = PartAxis.IsRound(part, triangle)
                    ? "That surface is round: click a flat face."
                    : "No flat face found on " + row.Name + ".";
                return;
            }
            string followed;
            var axis = AxisSnap.Snap(PartAxis.Positive(normal), SnapCandidates(joint), out followed);
            Status = string.Empty;
            BeginBatch();
            joint.Place(joint.OriginX, joint.OriginY, joint.OriginZ, axis.X, axis.Y, axis.Z);
            joint.PickedPart = row.Key;
            EndBatch();
            Log.Info("Model: plane of joint " + joint.Name + " on " + row.Name + " (triangle " + triangle + "): normal " + axis + (followed.Length > 0 ? " (picked " + normal + ", snapped onto " + followed + ")" : ""));
            poseDirty = true;
        }

        /// <summary>
        /// Needs the first axis already placed and the two axes at least 1° apart, since the cross
        /// product of the unit first axis and the second has length sin(angle).
        /// </summary>
        internal void PickSecondAxisOn(RigJoint joint, ModelPartRow row, int triangle)
        {
            if (rig == null) return;
            Point3D point;
            Vector3D axis;
            if (!PartAxis.TryPick(row.Part, triangle, Mm, out point, out axis))
            {
                Status = "No axis found on " + row.Name + ".";
                return;
            }
            string followed;
            var second = AxisSnap.Snap(axis, SnapCandidates(joint), out followed);
            var first = new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ);
            if (first.Length < 1e-12 || Vector3D.CrossProduct(first / first.Length, second).Length < Math.Sin(1.0 * Math.PI / 180.0))
            {
                Status = "A universal joint's axes cross: these are parallel.";
                return;
            }
            first.Normalize();
            var origin = new Point3D(joint.OriginX, joint.OriginY, joint.OriginZ);
            // Closest points of the two lines, treating both directions as unit vectors; denom is
            // 1 - cos² and is at least sin²1° after the check above. Example: the first axis is x
            // through (0,0,0) and the second is y through (5,0,1). Then a = 0, d = -5 and e = 0,
            // so the near points are (5,0,0) and (5,0,1), the centre is (5,0,0.5) and the miss is
            // 1, which triggers the warning.
            var w = origin - point;
            var a = Vector3D.DotProduct(first, second);
            var d = Vector3D.DotProduct(first, w);
            var e = Vector3D.DotProduct(second, w);
            var denom = 1 - a * a;
            var nearFirst = origin + first * ((a * e - d) / denom);
            var nearSecond = point + second * ((e - a * d) / denom);
            var centre = nearFirst + (nearSecond - nearFirst) / 2;
            var miss = (nearSecond - nearFirst).Length;
            Status = miss > 0.5 ? string.Format(CultureInfo.CurrentCulture, "The two axes miss each other by {0:0.##} mm: the centre is halfway between.", miss) : string.Empty;
            BeginBatch();
            // The origin moves to the midpoint and the first direction is stored normalized.
            joint.Place(centre.X, centre.Y, centre.Z, first.X, first.Y, first.Z);
            joint.PlaceSecond(second.X, second.Y, second.Z);
            joint.SecondPickedPart = row.Key;
            EndBatch();
            Log.InfoFormat(CultureInfo.InvariantCulture, "Model: second axis of joint {0} on {1} (triangle {2}): {3}, centre {4} mm, the axes {5:0.###} mm apart{6}",
                joint.Name, row.Name, triangle, second, centre, miss, followed.Length > 0 ? " (fitted " + axis + ", snapped onto " + followed + ")" : "");
            poseDirty = true;
        }

        /// <summary>
        /// Needs a cylinder whose axis is within 5° of the pin direction. Its centre is where the
        /// joint origin projects onto that cylinder's axis line.
        /// </summary>
        internal void PickArcOn(RigJoint joint, ModelPartRow row, int triangle)
        {
            if (rig == null) return;
            Point3D wallPoint;
            Vector3D wallNormal;
            var pin = new Vector3D(joint.DirectionX, joint.DirectionY, joint.DirectionZ);
            if (!PartAxis.TryPickCylinderAbout(row.Part, triangle, Mm, pin, 5.0, out wallPoint, out wallNormal))
            {
                Status = "That surface isn't round: click the curved side of the arc slot.";
                return;
            }
            if (pin.Length < 1e-12 || Math.Abs(Vector3D.DotProduct(pin / pin.Length, wallNormal)) < Math.Cos(5.0 * Math.PI / 180.0))
            {
                Status = "That surface is round about another direction: an arc slot's sides are round about the pin's.";
                return;
            }
            var origin = new Point3D(joint.OriginX, joint.OriginY, joint.OriginZ);
            // Example: with the origin at (0,0,0) and a wall axis along z through (30,0,5), the
            // centre is (30,0,0) and the radius is 30.
            var centre = wallPoint + wallNormal * Vector3D.DotProduct(origin - wallPoint, wallNormal);
            var radius = (origin - centre).Length;
            // A radius under 0.1 mm means the picked cylinder shares the pin's axis.
            if (radius < 0.1)
            {
                Status = "That's the pin's own hole: click the curved side of the arc slot.";
                return;
            }
            var where = SideOf(joint, row, "arc");
            BeginBatch();
            // Only the arc centre is placed; the pin's origin and direction are unchanged.
            joint.PlaceCentre(centre.X, centre.Y, centre.Z);
            joint.SecondPickedPart = row.Key;
            joint.SecondOnParent = where;
            EndBatch();
            Log.InfoFormat(CultureInfo.InvariantCulture, "Model: arc of joint {0} on {1} (triangle {2}): centre {3} mm, radius {4:0.###} mm, on {5}", joint.Name, row.Name, triangle, centre, radius, BodyName(where ? joint.ParentBody : joint.ChildBody));
            poseDirty = true;
        }

        /// <summary>
        /// Takes a slide direction or an error text from SlideFrom, snaps it, and stores it as the
        /// second direction on the side chosen by SideOf. The origin and main direction stay as
        /// they were.
        /// </summary>
        internal void PickSlideOn(RigJoint joint, ModelPartRow row, int triangle)
        {
            if (rig == null) return;
            Vector3D picked;
            string problem;
            if (!SlideFrom(joint, row, triangle, out picked, out problem))
            {
                Status = problem;
                return;
            }
            string followed;
            var direction = AxisSnap.Snap(picked, SnapCandidates(joint), out followed);
            var what = joint.IsBallOnPlane ? "plane" : "slot";
            var where = SideOf(joint, row, what);
            BeginBatch();
            joint.PlaceSecond(direction.X, direction.Y, direction.Z);
            joint.SecondPickedPart = row.Key;
            joint.SecondOnParent = where;
            EndBatch();
            Log.Info("Model: " + what + " of joint " + joint.Name + " on " + row.Name + " (triangle " + triangle + "): direction " + direction + ", on " + BodyName(where ? joint.ParentBody : joint.ChildBody) + (followed.Length > 0 ? " (picked " + picked + ", snapped onto " + followed + ")" : ""));
            poseDirty = true;
        }
    }
}
